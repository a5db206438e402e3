/*
 * Builds the two stacked font and height combo boxes for the formatting bar and runs
 * colon-separated editor commands against GaZ, the in-place editor. A command's second segment
 * picks the action and its optional third segment carries the argument. Text edits go straight to
 * the editor. Changes to request adjustments are followed by RefreshPreview. Spell check and ruler
 * toggles are written to _settings and saved. Commands that open a dialog or window return early,
 * and every other handled command ends by putting focus back in the editor's content box. The find
 * window is kept in textFindWindow so a second request reuses it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using JalteTia.App.Controls;
using JalteTia.App.Dialogs;
using JalteTia.Core.Entities;
using JalteTia.Editor.Input;

namespace JalteTia.App;

// Formatting-bar controls and command dispatch for the in-place MText editor.
public partial class MainWindow
{
    #region formatting bar

    // Two combo boxes stacked so font + height fit inside the formatting
    // bar. Font is on top.
    private Control BuildStyleFontAndHeightCombos()
    {
        // With no options loaded the font combo gets an empty array, so it still builds but has
        // nothing to pick.
        var fonts = GaZ.Options?.Fonts ?? System.Array.Empty<EditorFont>();
        // The combo is enabled only while an MText is being edited, and its selection starts from
        // the font stored in the options.
        var styleFontCombo = new ComboBox
        {
            Name = "StyleFontCombo",
            Classes = { "FormatCombo" },
            Width = formatComboWidth,
            ItemsSource = fonts,
            SelectedItem = GaZ.Options?.StyleFont,
            IsEnabled = EditingMText is not null,
            ItemTemplate = FontItems.Template,
            // Font files run a screenful; the user can scroll if they want all of them.
            MaxDropDownHeight = 420
        };
        ToolTip.SetTip(styleFontCombo, "MTEXT font");

        // The items are the label strings of StyleHeightChoices, not the choice objects, and the
        // first label is selected to begin with.
        var styleHeightCombo = new ComboBox
        {
            Name = "StyleHeightCombo",
            Classes = { "FormatCombo" },
            Width = formatComboWidth,
            ItemsSource = StyleHeightChoices.Select(c => c.Label).ToList(),
            SelectedIndex = 0,
            IsEnabled = EditingMText is not null
        };
        ToolTip.SetTip(styleHeightCombo, "MTEXT height");

        // Both handlers pass both combos, so a change in either one is handled with the current
        // font and height side by side.
        styleFontCombo.SelectionChanged += (_, _) => OnFormattingBarComboChanged(styleFontCombo, styleHeightCombo);
        styleHeightCombo.SelectionChanged += (_, _) => OnFormattingBarComboChanged(styleFontCombo, styleHeightCombo);

        return new StackPanel { Spacing = 2, Children = { styleFontCombo, styleHeightCombo } };
    }

    #endregion

    #region inline editor

    // Runs a "prefix:verb:argument" command against the open in-place editor. With no
    // editor open, editor commands are swallowed and everything else is left to the caller.
    internal bool HandleTextEditorCommand(string command)
    {
        // With no editor open nothing is dispatched, and the result comes only from a prefix test
        // on the command text.
        if (!GaZ.IsEditing)
        {
            return command.StartsWith("", StringComparison.Ordinal);
        }

        var editor = GaZ;
        // Only the first three segments are read. For "a:b:c:d" the verb is "b", the argument is
        // "c" and "d" is ignored.
        var parts = command.Split(':');
        // A command with no verb segment is not handled here and is left to the caller.
        if (parts.Length < 2)
        {
            return false;
        }
        var arg = parts.Length > 2 ? parts[2] : string.Empty;
        var verb = parts[1];

        if (verb == "")
        {
            editor.Finish(true);
            return true;
        }
        else if (verb == "")
        {
            editor.Finish(false);
            return true;
        }
        else if (verb == "" || verb == "")
        {
            // The font argument is null and only the two flags taken from the verb vary; a false
            // result is reported with a message line instead of throwing.
            if (!editor.StyleFont(null, verb == "", verb == ""))
            {
                WriteLine("");
            }
        }
        else if (verb == "")
        {
            editor.Wrap("");
        }
        else if (verb == "")
        {
            editor.Wrap("");
        }
        else if (verb == "")
        {
            editor.Wrap("");
        }
        else if (verb == "" || verb == "")
        {
            // The flag tells Script which of the two verbs was given; a false result only writes a
            // message line.
            if (!editor.Script(verb == ""))
            {
                WriteLine("");
            }
        }
        else if (verb == "" || verb == "")
        {
            editor.ChangeCase(verb == "");
        }
        else if (verb == "")
        {
            // Only a one-character argument is used, so "c" passes 'c', while an empty or longer
            // argument falls back to 'l'.
            editor.Align(arg.Length == 1 ? arg[0] : 'l');
        }
        else if (verb == "")
        {
            // The argument is parsed with the invariant culture and cast to the enum without a
            // range check; a non-numeric argument throws.
            editor.Bullets((MTextEditorText.BulletKind)int.Parse(arg, CultureInfo.InvariantCulture));
        }
        else if (verb == "")
        {
            // Adjustments live on the editor's request, so with no request nothing changes, but
            // the focus steps at the end still run.
            var request = editor.Request;
            if (request is not null)
            {
                request.Adjustments.Attachment = (MTextAttachment)int.Parse(arg, CultureInfo.InvariantCulture);
                RefreshPreview();
            }
        }
        else if (verb == "")
        {
            var request = editor.Request;
            if (request is not null)
            {
                // Parsing with the invariant culture means "1.5" is read the same way under every
                // UI culture.
                request.Adjustments.LineSpacingFactor = double.Parse(arg, CultureInfo.InvariantCulture);
                RefreshPreview();
            }
        }
        else if (verb == "")
        {
            var request = editor.Request;
            if (request is not null)
            {
                // The background is flipped from its current state; the canvas is repainted as
                // well as the preview because the background is drawn there.
                request.Adjustments.Background = EditorHasBackground() ? MTextBackground.None : MTextBackground.DrawingBackground;
                RefreshPreview();
                GaW.Refresh();
            }
        }
        else if (verb == "")
        {
            // The argument indexes editorSymbols and the second tuple item is inserted; an index
            // out of range throws.
            editor.Insert(editorSymbols[int.Parse(arg, CultureInfo.InvariantCulture)].Item2);
        }
        else if (verb == "")
        {
            string text;
            if (arg == "")
            {
                text = DateTime.Now.ToString("", CultureInfo.GetCultureInfo(""));
            }
            else if (arg == "")
            {
                // Only the file name is inserted, never the folder; a document with no saved path
                // falls back to a fixed string.
                var path = _document?.FilePath;
                text = path != null ? Path.GetFileName(path) : "";
            }
            else
            {
                text = DateTime.Now.ToString("", CultureInfo.GetCultureInfo(""));
            }
            editor.Insert(text);
        }
        else if (verb == "")
        {
            // Toggles are written to the settings and saved at once, so the choice carries over to
            // editors opened later.
            editor.SpellCheck = !editor.SpellCheck;
            _settings.Editing.SpellCheck = editor.SpellCheck;
            SaveOptions();
            GaW.Refresh();
        }
        else if (verb == "")
        {
            editor.ShowRuler = !editor.ShowRuler;
            _settings.Editing.TextRuler = editor.ShowRuler;
            SaveOptions();
            GaW.Refresh();
        }
        else if (verb == "")
        {
            // The dialog runs without being awaited, and the early return skips refocusing the
            // content box.
            _ = ShowEditorDialogAsync();
            return true;
        }
        else if (verb == "")
        {
            ShowFindWindow();
            return true;
        }
        else if (verb == "")
        {
            _ = ImportIntoEditorAsync();
            return true;
        }
        else if (verb == "")
        {
            editor.StripFormatting();
        }
        else if (verb == "")
        {
            editor.Undo();
        }
        else if (verb == "")
        {
            editor.Redo();
        }
        else
        {
            // An unknown verb returns false so the caller can try other handlers.
            return false;
        }

        // Focus is set now and again after pending UI work has run, so the content box keeps focus
        // even if queued work moves it.
        editor.ContentBox.Focus();
        Dispatcher.UIThread.Post(() => editor.ContentBox.Focus());
        return true;
    }

    // Shows the find window for the open editor, reusing the one already open. A
    // single-line selection seeds the search text.
    internal TextFindWindow ShowFindWindow()
    {
        // Only one find window exists at a time, and a second request just brings the open one
        // forward.
        var open = textFindWindow;
        if (open != null)
        {
            open.Activate();
            return open;
        }

        var window = new TextFindWindow(GaZ);
        var selected = GaZ.ContentBox.SelectedText;
        // A selection is copied into the search box only when it is non-empty and has no line
        // break.
        if (!string.IsNullOrEmpty(selected) && !selected.Contains('\n', StringComparison.Ordinal))
        {
            window.FindText.Text = selected;
        }
        // The Closed handler is hooked before the field is set and the window is shown owned by
        // the main window.
        window.Closed += OnTextFindWindowClosed;
        textFindWindow = window;
        window.Show(this);
        return window;
    }

    internal Func<SpellCheckWindow, Task>? SpellDialogShown { get; set; }

    #endregion
}
