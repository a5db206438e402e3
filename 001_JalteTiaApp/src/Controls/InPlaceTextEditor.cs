using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using JalteTia.Editor.Input;
using JalteTia.Editor.Spelling;

namespace JalteTia.App.Controls;

/// <summary>
/// The in-place text edit box: a <see cref="ContentBox"/> with a spelling underlay, under an
/// indent ruler, in a border. The MTEXT toolbar and ribbon call the same public edit
/// primitives this control's own handlers use.
/// </summary>
public sealed class InPlaceTextEditor : Border
{
    private readonly TextRuler indentRuler;
    private readonly SpellUnderlay underlay;
    private readonly List<(string Text, int Position, string? Hidden)> undoStack = [];
    private readonly List<(string Text, int Position, string? Hidden)> redoStack = [];
    private TaskCompletionSource<string?>? editor;
    private bool isApplying;
    private bool showRuler = true;
    private string committedText = string.Empty;
    private InPlaceEditOptions? options;
    private EditorFont? bigFontOverride;
    private bool spellCheck = true;
    private string? hiddenFormat;

    public InPlaceTextEditor()
    {
        ContentBox = new TextBox { Name = "InPlaceTextBox", TextWrapping = TextWrapping.Wrap, ClearSelectionOnLostFocus = false };
        ContentBox.Classes.Add("mtextEditorText");

        indentRuler = new TextRuler { Name = "IndentRuler" };
        indentRuler.WidthDragged += width =>
        {
            ContentBox.Width = width; // live
            if (Request is TextEditRequest request && options is { Scale: > 0 })
            {
                request.Adjustments.Width = width / options.Scale;
                NotifyText();
            }
        };

        ContentBox.AddHandler(InputElement.KeyDownEvent, OnBoxKeyDown, RoutingStrategies.Tunnel);

        ContentBox.TextChanged += OnTextChanged;
        ContentBox.ContextRequested += OnContextRequested;

        underlay = new SpellUnderlay { Name = "SpellUnderlay" };
        var field = new Grid();
        field.Children.Add(ContentBox);
        field.Children.Add(underlay);

        DockPanel.SetDock(indentRuler, Dock.Top);
        var stack = new DockPanel();
        stack.Children.Add(indentRuler);
        stack.Children.Add(field);
        Child = stack;

        ContentBox.LayoutUpdated += OnBoxLayoutUpdated;
        IsVisible = false;
        Classes.Add("mtextEditorBox");
    }

    /// <summary>The leading formatting prefix the editor hides - split off on load,
    /// re-prepended by <see cref="Full"/>.</summary>
    private static readonly Regex WholeFormatPattern = new(
        @"^(\{)?((?:\\[fF][^;]*;|\\[LlOoKk])+)(.*?)(\})?$", RegexOptions.Compiled | RegexOptions.Singleline);

    public TextBox ContentBox { get; }

    /// <summary>The indent ruler.</summary>
    public TextRuler Ruler => indentRuler;

    /// <summary>The pending request, so the host's preview can paint the same session.</summary>
    public TextEditRequest? Request { get; private set; }

    /// <summary>The style font, height and scale this box was measured from.</summary>
    public InPlaceEditOptions? Options => options;

    /// <summary>Whether this session takes the multi-line box rather than a line.</summary>
    public bool IsMultiline { get; private set; }

    /// <summary>What's in the box, as MTEXT: multi-line text converted back from the editor
    /// form, single-line text with its line ends turned into `\P`s.</summary>
    public string RawText => IsMultiline
        ? MTextEditorText.FromEditor(Full)
        : (ContentBox.Text ?? string.Empty).ReplaceLineEndings("\\P");

    /// <summary>True once the box holds anything new - what decides whether
    /// <see cref="CancelAsync"/> asks before discarding.</summary>
    public bool IsModified => Full != committedText || Request?.Adjustments.IsEmpty == false;

    /// <summary>The live session's hidden formatting prefix, for the host's preview.</summary>
    public string? HiddenFormat => hiddenFormat;

    /// <summary>The box's text with the hidden formatting prefix put back in front.</summary>
    private string Full =>
        (string.IsNullOrEmpty(hiddenFormat) ? string.Empty : "{" + hiddenFormat)
        + ContentBox.Text
        + (string.IsNullOrEmpty(hiddenFormat) ? string.Empty : "}");

    /// <summary>Splits a whole-box formatting prefix off an editor string, when one is
    /// there, so the session shows the readable text while the prefix round-trips
    /// unchanged on commit.</summary>
    public static (string Hidden, string Visible)?
        SplitWholeFormat(string editorText)
    {
        var match = WholeFormatPattern.Match(editorText);
        // The prefix counts only when the outer braces come as a pair: both present or both
        // absent. A lone "{" or "}" means the match is rejected, so Full's re-wrapping in braces
        // cannot change the text's brace balance.
        return match.Success && match.Groups[1].Success == match.Groups[4].Success
            ? (match.Groups[2].Value, match.Groups[3].Value)
            : null;
    }

    /// <summary>The box's own font family, bold and italic, from the style font and the
    /// hidden prefix's `\f` code.</summary>
    private void ApplyBoxFontFamily()
    {
        var name = options?.StyleFont is { IsShx: false } style && !string.IsNullOrEmpty(style.Name)
            ? style.Name
            : null;
        var bold = false;
        var italic = false;
        // Only the first `\f` code in the prefix is read. Group 1 is the family before any "|",
        // and group 2 holds the "|b1|i1"-style arguments up to the ";".
        var overlay = Regex.Match(hiddenFormat ?? string.Empty, @"\\[fF]([^|;]*)([^;]*);");
        if (overlay.Success)
        {
            var bare = overlay.Groups[1].Value.Trim();
            // An SHX name from the prefix leaves the style font in place, because the box can only
            // render system families.
            if (bare.Length > 0 && !bare.EndsWith(".shx", StringComparison.OrdinalIgnoreCase))
                name = bare;
            var args = overlay.Groups[2].Value;
            bold = args.Contains("b1", StringComparison.OrdinalIgnoreCase);
            italic = args.Contains("i1", StringComparison.OrdinalIgnoreCase);
        }

        // With no usable name, the box falls back to the platform default family rather than
        // keeping the previous session's font.
        ContentBox.FontFamily = name is { Length: > 0 } ? new FontFamily(name) : FontFamily.Default;
        ContentBox.FontWeight = bold ? FontWeight.Bold : FontWeight.Regular;
        ContentBox.FontStyle = italic ? FontStyle.Italic : FontStyle.Normal;
    }

    /// <summary>Applies a code to the whole box through the hidden prefix, replacing any
    /// earlier code of the same kind.</summary>
    private void ApplyHiddenFormatOverlay(string overlay)
    {
        RememberState();
        // The code letter is the character after the backslash, upper-cased. For "\fArial|b1;"
        // that is 'F', so the pattern removes any earlier \f or \F code.
        var code = overlay.Length > 1 ? char.ToUpperInvariant(overlay[1]) : ' ';
        var current = hiddenFormat ?? string.Empty;
        // K, L and O are bare toggles with no argument. Every other code runs to a ';' and is
        // matched up to it.
        var isToggle = code is 'K' or 'L' or 'O';
        var pattern = isToggle
            ? @"\\[" + char.ToLowerInvariant(code) + code + "]"
            : @"\\[" + char.ToLowerInvariant(code) + code + @"][^;]*;";
        // The old code of the same kind is removed before the new one is appended, so repeated
        // picks replace each other instead of piling up in the prefix.
        hiddenFormat = Regex.Replace(current, pattern, string.Empty) + overlay;
        ApplyBoxFontFamily();
        ContentBox.Focus();
        NotifyText();
    }

    /// <summary>Raised with the box's current <see cref="RawText"/> while a session is open,
    /// so the canvas can preview the uncommitted text.</summary>
    public event Action<string>? PreviewRequested;

    /// <summary>For an Esc-initiated dismissal of a modified box, asked before this control
    /// cancels - `true` Save, `false` Don't Save, `null` Cancel (back to editing).</summary>
    public Func<Task<bool?>>? ConfirmDiscard { get; set; }

    /// <summary>Which spelling dictionary to check against; default None.</summary>
    public JalteTia.Editor.Spelling.SpellChecker Spelling { get; set; } = JalteTia.Editor.Spelling.SpellChecker.None;

    /// <summary>Whether a session is open.</summary>
    public bool IsEditing => editor is not null;

    /// <summary>Whether the ruler shows over multi-line sessions.</summary>
    public bool ShowRuler
    {
        get => showRuler;
        set
        {
            showRuler = value;
            indentRuler.IsVisible = value && IsMultiline;
        }
    }

    /// <summary>Whether misspelled words are underlined; on by default.</summary>
    public bool SpellCheck
    {
        get => spellCheck;
        set
        {
            spellCheck = value;
            UpdateUnderlay();
        }
    }

    /// <summary>The box's misspelled word ranges (an empty list while
    /// <see cref="SpellCheck"/> is off).</summary>
    public IReadOnlyList<(int Start, int Length, string Word)> Misspellings =>
        spellCheck ? Spelling.Misspelled(ContentBox.Text ?? string.Empty) : [];

    /// <summary>Opens the box with `request`'s text and returns at once - the task completes
    /// with the committed MTEXT, or `null` once cancelled.</summary>
    public Task<string?> EditAsync(TextEditRequest request, InPlaceEditOptions options)
    {
        // cancelling the old session first
        editor?.TrySetResult(null);
        // Any earlier session's task has already been completed with null just above, so a caller
        // awaiting it sees a cancel, not a hang.
        editor = new TaskCompletionSource<string?>();
        Request = request;
        this.options = options;
        bigFontOverride = null;
        IsMultiline = request.Multiline;
        indentRuler.IsVisible = showRuler && IsMultiline;
        // The ruler's tick spacing is one text height in raster pixels.
        indentRuler.TickSpacing = options.PixelHeight; // the ruler ticks in raster pixels
        ContentBox.AcceptsReturn = request.Multiline;
        // The cap height is treated as about 0.7 of the em size. For example, 14 px gives an em
        // size of 20, and the result is kept between 8 and 300.
        ContentBox.FontSize = Math.Clamp(options.PixelHeight / 0.7, 8, 300); // cap height → em size
        // NaN lets a single line or an unsized box grow with its content.
        ContentBox.Width = request.Multiline && options.PixelWidth > 0 ? options.PixelWidth : double.NaN;
        ContentBox.MinWidth = request.Multiline
            ? Math.Max(40, ContentBox.FontSize * 4)
            : Math.Max(12, ContentBox.FontSize);
        ContentBox.MinHeight = request.Multiline
            ? Math.Min(Math.Max(options.PixelBoxHeight, ContentBox.FontSize * 1.4), 2000)
            : 0;

        var editorText = request.Multiline ? MTextEditorText.ToEditor(request.Value) : request.Value;
        hiddenFormat = null;
        // Only multi-line text has a hidden prefix. Single-line values show exactly as stored.
        if (request.Multiline
            && SplitWholeFormat(editorText) is (var hidden, var visible))
        {
            hiddenFormat = hidden;
            editorText = visible;
        }

        ApplyBoxFontFamily();
        // isApplying keeps this programmatic load from clearing the redo stack in
        // NotifyTextChanged.
        isApplying = true;
        ContentBox.Text = editorText;
        isApplying = false;
        // The baseline for IsModified is taken after the prefix split, so an untouched session
        // compares equal to it.
        committedText = Full;
        undoStack.Clear();
        redoStack.Clear();
        ContentBox.CaretIndex = ContentBox.Text.Length;
        ContentBox.SelectAll();

        // holding the request's own position, the ruler above it without overlapping its text
        double boxHeight = request.Multiline && indentRuler.IsVisible ? indentRuler.Height : 0;
        // The 3 px offset clears the border, and Math.Max keeps the box from going to a negative
        // canvas coordinate.
        Canvas.SetLeft(this, Math.Max(0, options.Position.X - 3));
        Canvas.SetTop(this, Math.Max(0, options.Position.Y - boxHeight - 3));
        IsVisible = true;
        ContentBox.Focus();
        NotifyText();
        return editor.Task;
    }

    /// <summary>Ends the session with `accept`'s own RawText or a cancel.</summary>
    public void Finish(bool accept)
    {
        var pending = editor;
        if (pending is null)
            return;

        // The session is cleared before the task completes, so a continuation that reopens the
        // editor is not undone by this call.
        editor = null;
        IsVisible = false;
        // RawText is read before Request is cleared. The result is taken even on cancel but only
        // handed back on accept.
        var result = RawText;
        Request = null;
        pending.TrySetResult(accept ? result : null);
    }

    /// <summary>The Escape route: a modified box asks <see cref="ConfirmDiscard"/> first when
    /// there is one; otherwise the session just cancels.</summary>
    public async Task CancelAsync()
    {
        if (IsModified && ConfirmDiscard is not null)
        {
            var save = await ConfirmDiscard();
            // A null answer means "back to editing": the session stays open and focus returns to
            // the box.
            if (save is null)
                ContentBox.Focus();
            else if (save.Value)
                Finish(true);
            else Finish(false);
        }
        else
        {
            Finish(false);
        }
    }

    /// <summary>Wraps the box's selection with `code` - or, when the whole plain multi-line
    /// box is selected, applies it to the whole box through the hidden prefix.</summary>
    public void Wrap(string code)
    {
        var (start, length) = NormalizedSelection;
        var text = ContentBox.Text ?? string.Empty;
        // The prefix route is taken only when the whole multi-line box is selected and holds no
        // codes or braces. Otherwise the selection is wrapped inline.
        if (IsMultiline && length > 0 && start == 0 && length == text.Length
            && text.IndexOfAny(['\\', '{', '}']) < 0)
        {
            ApplyHiddenFormatOverlay(code);
        }
        else
        {
            ApplyResult(MTextEditorText.Wrap(ContentBox.Text ?? string.Empty, start, length, code));
        }
    }

    /// <summary>Wraps the selection with a bold/italic font code for `chosen`, else the last
    /// picked <see cref="Font"/>, else the session's style font; `false` for SHX fonts.</summary>
    public bool StyleFont(EditorFont? chosen, bool bold = false, bool italic = false)
    {
        // A chosen SHX font falls through to the last picked font, then to the style font.
        var font = chosen is { IsShx: false }
            ? chosen
            : bigFontOverride is { IsShx: false } ? bigFontOverride : options?.StyleFont;
        if (font is null || font.IsShx)
            return false; // shx styles don't take `\f`

        Wrap(MTextEditorText.FontCode(font.Name, false, bold, italic));
        return true;
    }

    /// <summary>Wraps the selection with `font`'s code and remembers it for
    /// <see cref="StyleFont"/>.</summary>
    public void Font(EditorFont font)
    {
        // The font is remembered even when it is SHX; StyleFont skips it in that case.
        bigFontOverride = font;
        Wrap(MTextEditorText.FontCode(font.Name, font.IsShx, false, false));
    }

    /// <summary>Wraps the selection with a `\H` height code.</summary>
    public void TextHeight(double height)
    {
        Wrap(MTextEditorText.HeightCode(height));
    }

    /// <summary>Wraps the selection with a colour code for the given colour index.</summary>
    public void Color(int index)
    {
        Wrap(MTextEditorText.ColorCode(index));
    }

    /// <summary>Folds an `a/b` in the selection into a `\S` stack; `false` with nothing to
    /// stack.</summary>
    public bool Stack()
    {
        var (start, length) = NormalizedSelection;
        EditResult result;
        if (MTextEditorText.Stack(ContentBox.Text ?? string.Empty, start, length) is { } found)
        {
            result = found;
        }
        else
        {
            return false;
        }

        ApplyResult(result);
        return true;
    }

    /// <summary><see cref="MTextEditorText.Script"/> - superscript or subscript for the
    /// selection; `false` when there is nothing to change.</summary>
    public bool Script(bool superscript)
    {
        var (start, length) = NormalizedSelection;
        EditResult result;
        if (MTextEditorText.Script(ContentBox.Text ?? string.Empty, start, length, superscript) is { } found)
        {
            result = found;
        }
        else
        {
            return false;
        }

        ApplyResult(result);
        return true;
    }

    public void ChangeCase(bool upper) =>
        ApplyResult(MTextEditorText.ChangeCase(
            ContentBox.Text ?? string.Empty, NormalizedSelection.Start, NormalizedSelection.Length, upper));

    public void Align(char alignment) =>
        // the paragraph is where the caret sits
        ApplyResult(MTextEditorText.AlignParagraph(
            ContentBox.Text ?? string.Empty, ContentBox.CaretIndex, alignment));

    /// <summary>Inserts `value` in place of the selection, or at the caret with none.</summary>
    public void Insert(string value) =>
        ApplyResult(MTextEditorText.Insert(
            ContentBox.Text ?? string.Empty, NormalizedSelection.Start, NormalizedSelection.Length, value));

    /// <summary>Removes formatting from the selection - <see cref="MTextEditorText.StripFormatting"/>;
    /// with no selection or the whole box selected, also drops the hidden prefix.</summary>
    public void StripFormatting()
    {
        var (start, length) = NormalizedSelection;
        // The prefix is dropped as its own undo step, and then the inline strip below records
        // another one.
        if (hiddenFormat is not null && (length == 0
            || (start == 0 && length == (ContentBox.Text ?? string.Empty).Length)))
        {
            RememberState();
            hiddenFormat = null;
            ApplyBoxFontFamily();
            NotifyText();
        }

        ApplyResult(MTextEditorText.StripFormatting(ContentBox.Text ?? string.Empty, start, length));
    }

    /// <summary><see cref="MTextEditorText.Bullets"/> for the selected paragraphs.</summary>
    public void Bullets(MTextEditorText.BulletKind kind)
    {
        var (start, length) = NormalizedSelection;
        var result = MTextEditorText.Bullets(ContentBox.Text ?? string.Empty, start, length, kind);
        ApplyResult(result);
    }

    /// <summary>Whether the box has anything to step back to.</summary>
    public bool CanUndo => undoStack.Count > 0;

    /// <summary>The redo counterpart of <see cref="CanUndo"/>.</summary>
    public bool CanRedo => redoStack.Count > 0;

    public void Undo()
    {
        ApplyHistory(undoStack, redoStack);
    }

    public void Redo()
    {
        ApplyHistory(redoStack, undoStack);
    }

    /// <summary>Selects the next match of `query` after the selection; returns `false` with
    /// no further match.</summary>
    public bool FindNext(string query, bool matchCase, bool wholeWord)
    {
        var value = ContentBox.Text ?? string.Empty;
        var (start, length) = NormalizedSelection;
        var found = MTextEditorText.FindNext(value, query, start + length, matchCase, wholeWord);
        if (found < 0)
            return false;

        ContentBox.SelectionStart = found;
        ContentBox.SelectionEnd = found + query.Length;
        return true;
    }

    /// <summary>Replaces the selected match in place (if any), then finds the next one;
    /// `false` once there's no more match.</summary>
    public bool ReplaceNext(string query, string replacement, bool matchCase, bool wholeWord)
    {
        var value = ContentBox.Text ?? string.Empty;
        var (start, length) = NormalizedSelection;
        // The selection is compared to the query before replacing, so a stale or moved selection
        // is never overwritten.
        var current = value[start..(start + length)];
        if (length == query.Length
            && string.Equals(current, query, matchCase ? StringComparison.Ordinal : StringComparison.CurrentCultureIgnoreCase))
        {
            ApplyResult(MTextEditorText.Insert(value, start, length, replacement));
        }

        return FindNext(query, matchCase, wholeWord);
    }

    /// <summary>Replaces every match of `query` in the box and returns the count.</summary>
    public int ReplaceAll(string query, string replacement, bool matchCase, bool wholeWord)
    {
        var (text, count) = MTextEditorText.ReplaceAll(ContentBox.Text ?? string.Empty, query, replacement, matchCase, wholeWord);
        if (count > 0)
        {
            // The caret index is clamped because the replaced text may be shorter than before.
            ApplyResult(new EditResult(text, Math.Min(ContentBox.CaretIndex, text.Length), 0));
        }
        return count;
    }

    /// <summary>Swaps the word at `start`..+`length` for `replacement`.</summary>
    public void ReplaceWord(int start, int length, string replacement)
    {
        ApplyResult(MTextEditorText.Insert(ContentBox.Text ?? string.Empty, start, length, replacement));
    }

    /// <summary>The spelling menu for the misspelled word at `index` - suggestions, then
    /// add-to-dictionary and ignore; `null` when no misspelled word is there.</summary>
    public Avalonia.Controls.ContextMenu? SpellMenuAt(int index)
    {
        // The end is inclusive, so a click just after the word's last letter still finds it.
        var misspelling = Misspellings.FirstOrDefault(m => index >= m.Start && index <= m.Start + m.Length);
        // A default tuple has a null Word, which means no hit.
        if (misspelling.Word is null)
            return null;

        var items = new List<Avalonia.Controls.Control>();
        var suggestions = Spelling.Suggest(misspelling.Word, 8);
        foreach (var suggestion in suggestions)
        {
            // Each item copies the suggestion into its own local, so each Click handler replaces
            // with its own word.
            var replacement = suggestion;
            var item = new MenuItem { Header = replacement, FontWeight = FontWeight.SemiBold };
            item.Click += (_, _) => ReplaceWord(misspelling.Start, misspelling.Length, replacement);
            items.Add(item);
        }

        if (suggestions.Count == 0)
        {
            items.Add(new MenuItem { Header = "(no suggestions)", IsEnabled = false });
        }

        items.Add(new Separator());
        var add = new MenuItem { Header = "Add to Dictionary" };
        add.Click += (_, _) => { Spelling.AddUserWord(misspelling.Word); RefreshSpelling(); };
        var ignore = new MenuItem { Header = "Ignore all" };
        ignore.Click += (_, _) => { Spelling.Ignore(misspelling.Word); RefreshSpelling(); };
        items.Add(add);
        items.Add(ignore);
        return new Avalonia.Controls.ContextMenu { Name = "SpellContextMenu", ItemsSource = items };
    }

    /// <summary>Repaints the misspelling underlines.</summary>
    public void RefreshSpelling() => UpdateUnderlay();

    private void OnContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        // Without a presenter or a point, the event is left unhandled so the default menu can
        // show.
        if (FindPresenter() is not TextPresenter presenter || !e.TryGetPosition(presenter, out var point))
            return;

        var hit = presenter.TextLayout.HitTestPoint(point);
        var menu = SpellMenuAt(hit.TextPosition) ?? EditMenu();
        menu.Open(ContentBox);
        e.Handled = true;
    }

    /// <summary>The box's right-click menu: Stack, Strip Formatting, Select All, Undo and
    /// Redo.</summary>
    public Avalonia.Controls.ContextMenu EditMenu()
    {
        var (_, length) = NormalizedSelection;
        var selected = (ContentBox.Text ?? string.Empty)[NormalizedSelection.Start..(NormalizedSelection.Start + length)];

        var menu = new Avalonia.Controls.ContextMenu { Name = "MtextContextMenu", ItemsSource = new Avalonia.Controls.Control[]
        {
            MenuItem("Stack …", () => Stack(), enabled: IsMultiline && selected.IndexOfAny(['/', '#', '^']) > 0),
            MenuItem("Strip Formatting", () => StripFormatting(), enabled: IsMultiline),
            new Separator(),
            MenuItem("Select All", () => ContentBox.SelectAll()),
            MenuItem("Undo", () => Undo(), enabled: CanUndo),
            MenuItem("Redo", () => Redo(), enabled: CanRedo)
        }};

        return menu;
    }

    internal static MenuItem MenuItem(string header, System.Action action, bool enabled = true)
    {
        var item = new MenuItem { Header = header, IsEnabled = enabled };
        item.Click += (_, _) => action();
        return item;
    }

    private void OnTextChanged(object? sender, TextChangedEventArgs e)
    {
        NotifyTextChanged();
    }

    private void OnBoxLayoutUpdated(object? sender, EventArgs e)
    {
        UpdateUnderlay();
    }

    /// <summary>After a text change: a user edit drops the redo history, the preview is
    /// refreshed and the underlines are repainted once layout has caught up.</summary>
    private void NotifyTextChanged()
    {
        // Only user typing clears redo. Undo, redo and loads set isApplying so their own history
        // survives.
        if (!isApplying && editor is not null)
            redoStack.Clear();

        NotifyText();

        // The underlay is repainted at background priority because hit-testing needs the new
        // text's layout first.
        Dispatcher.UIThread.Post(UpdateUnderlay, DispatcherPriority.Background);
    }

    /// <summary>Snapshots the state about to be replaced onto the undo stack, dropping the
    /// oldest once past 200 entries.</summary>
    private void RememberState()
    {
        undoStack.Add((ContentBox.Text ?? string.Empty, ContentBox.CaretIndex, hiddenFormat));
        // The history is capped at 200 snapshots. The oldest is dropped first.
        if (undoStack.Count > 200)
            undoStack.RemoveAt(0);
        redoStack.Clear(); // a fresh edit invalidates anything the caller undid past
    }

    private void OnBoxKeyDown(object? sender, KeyEventArgs e)
    {
        var ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        if (e.Key == Key.Escape)
        {
            // The tunnel handler sees keys before the TextBox does, so Escape and Enter are
            // consumed here. The task is not awaited, so the key event returns at once.
            _ = CancelAsync();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && (!IsMultiline || ctrl)) // Enter commits a single line,
        {                                                      // Ctrl+Enter a multi-line box
            Finish(true);
            e.Handled = true;
        }
        else if (ctrl && e.Key == Key.Z)
        {
            Undo();
            e.Handled = true;
        }
        else if (ctrl && e.Key == Key.Y)
        {
            Redo();
            e.Handled = true;
        }
        else if (ctrl && IsMultiline && (e.Key == Key.B || e.Key == Key.I))
        {
            StyleFont(null, bold: e.Key == Key.B, italic: e.Key == Key.I);
            e.Handled = true;
        }
        else if (ctrl && IsMultiline && e.Key == Key.U)
        {
            Wrap("\\L");
            e.Handled = true;
        }
        else if (!ctrl && e.KeySymbol is { Length: > 0 } typed && !char.IsControl(typed[0])
            || e.Key == Key.Back || e.Key == Key.Delete
            || e.Key == Key.Enter && IsMultiline)
        {
            // The snapshot is taken before the TextBox applies the key, so undo returns to the
            // text before this keystroke. Each character is its own undo step.
            RememberState(); // typed/deleted text and new lines are undoable
        }
    }

    /// <summary>The one path every toolbar/ribbon/context-menu edit funnels through: snapshot
    /// for undo, then the new text and selection.</summary>
    private void ApplyResult(EditResult result)
    {
        RememberState();
        ContentBox.Text = result.Text;
        ContentBox.SelectionStart = result.SelectionStart;
        ContentBox.SelectionEnd = result.SelectionStart + result.SelectionLength;
        ContentBox.Focus();
    }

    /// <summary>Steps one state from `from` to `to` - shared by <see cref="Undo"/> and
    /// <see cref="Redo"/>.</summary>
    private void ApplyHistory(
        List<(string Text, int Position, string? Hidden)> from,
        List<(string Text, int Position, string? Hidden)> to)
    {
        if (from.Count == 0)
            return;

        // The current state, including the prefix, is pushed to the opposite stack so the step can
        // be reversed.
        to.Add((ContentBox.Text ?? string.Empty, ContentBox.CaretIndex, hiddenFormat));
        var step = from[^1];
        from.RemoveAt(from.Count - 1);
        hiddenFormat = step.Hidden;
        ApplyBoxFontFamily();

        isApplying = true;
        ContentBox.Text = step.Text;
        isApplying = false;
        NotifyText();
        // The caret is restored only after the text is set, and clamped to the restored length.
        ContentBox.CaretIndex = Math.Min(step.Position, step.Text.Length);
        ContentBox.Focus();
    }

    /// <summary>The box's current selection as start and length, in either drag direction.</summary>
    private (int Start, int Length) NormalizedSelection
    {
        get
        {
            var min = Math.Min(ContentBox.SelectionStart, ContentBox.SelectionEnd);
            var max = Math.Max(ContentBox.SelectionStart, ContentBox.SelectionEnd);
            return (min, max - min);
        }
    }

    /// <summary>Fires <see cref="PreviewRequested"/>, once a session's actually open.</summary>
    private void NotifyText()
    {
        if (editor is not null)
        {
            PreviewRequested?.Invoke(RawText);
        }
    }

    /// <summary>Hit-tests the live text layout for the misspelled ranges and hands them to
    /// the <see cref="SpellUnderlay"/>.</summary>
    private void UpdateUnderlay()
    {
        // A hidden box shows no underlines, and the misspelling check is skipped while it is
        // hidden.
        IReadOnlyList<(int Start, int Length, string Word)> words = IsVisible
            ? Misspellings
            : [];
        if (words.Count == 0 || FindPresenter() is not { } presenter)
        {
            if (underlay.Ranges.Count > 0)
                underlay.Ranges = [];
            return;
        }

        var ranges = new List<Rect>();
        foreach (var word in words)
            foreach (var rect in presenter.TextLayout.HitTestTextRange(word.Start, word.Length))
                if (presenter.TranslatePoint(rect.TopLeft, underlay) is { } origin)
                    ranges.Add(new Rect(origin, rect.Size));

        // Ranges are reassigned only on change, because this runs on every LayoutUpdated and a
        // needless set would repaint again.
        if (!ranges.SequenceEqual(underlay.Ranges))
            underlay.Ranges = ranges;
    }

    private TextPresenter? FindPresenter() =>
        ContentBox.GetVisualDescendants().OfType<TextPresenter>().FirstOrDefault();
}
