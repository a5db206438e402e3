/*
 * Connects the main window to in-place text editing: the spell checker and its saved user words,
 * the discard prompt, the frame corner of an edited text, the font list, the live preview and the
 * text ribbon with its style and height controls. WireEditor subscribes PreviewInPlaceText to
 * GaZ.PreviewRequested. From then on each preview clones _textEditTarget, puts in the typed text
 * and any pending adjustments, and passes the clone to GaW.ShowPreview. Ribbon controls such as
 * the height field write into GaZ.Request.Adjustments and then call RefreshPreview, so the preview
 * picks up the new values from the same request. _settings, _document, _editor and _textEditTarget
 * are read here as shared window state.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.App.Commands;
using JalteTia.App.Controls;
using JalteTia.App.Services;
using JalteTia.Rendering.Settings;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Editor.Input;
using JalteTia.Editor.Spelling;
using SystemFonts = JalteTia.Rendering.Text.SystemFonts;

namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost
{
    /// <summary>
    /// Creates the spell checker from the editing settings: the chosen dictionary, if it can be
    /// loaded, and the user's own words. Changes to the user words are saved back to the settings.
    /// </summary>
    private SpellChecker CreateSpelling()
    {
        // A null path means no dictionary was found, so the checker is built with no dictionary
        // and no path.
        string path = SpellChecker.FindDictionary(_settings.Editing.SpellDictionary);
        HunspellDictionary dictionary = null;
        if (path != null)
        {
            // Only I/O, access and format errors are caught and logged; any other exception leaves
            // this method. Clearing the path keeps the checker from being handed a file that
            // failed to load.
            try { dictionary = HunspellDictionary.Load(path); }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or FormatException)
            {
                AppLog.Error(Strings.AppMainWindowInvalidDictionary + path, ex);
                path = null;
            }
        }
        // The checker starts from the user words kept in the editing settings.
        SpellChecker checker = new SpellChecker(dictionary, _settings.Editing.SpellUserWords, path);
        // Every change to the user words writes the whole editing section again through
        // SaveUserWords.
        checker.UserWordsChanged += SaveUserWords;
        return checker;
    }

    /// <summary>
    /// Writes the editing section (with the user words) to the settings file. A save failure is
    /// logged and reported; the words stay in memory.
    /// </summary>
    private void SaveUserWords()
    {
        // When the settings came with a load error, nothing is written and the words stay only in
        // memory.
        if (_settings.LoadError != null) return;
        try
        {
            // Only the editing section is written, and to the writable path, not to any other
            // settings source.
            JalteTiaSettings.SaveSection(_settings.WritablePath, Strings.EditingSectionName, _settings.Editing);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // The failure is logged and also shown in the command output with the path and the
            // exception message. Exception types outside the filter are not caught.
            AppLog.Error(Strings.AppMainWindowSaveUserWordsFailed + _settings.WritablePath, ex);
            WriteLine(Strings.TextEdit_SpellUserWordsNotSaved + _settings.WritablePath + Strings.Generic_Dot + ex.Message);
        }
    }

    /// <summary>
    /// Has to run before editing starts so that previews, the discard question and pointer presses
    /// reach this window.
    /// </summary>
    private void WireEditor()
    {
        GaZ.PreviewRequested += PreviewInPlaceText;
        GaZ.ConfirmDiscard = AskDiscardChanges;
        // The settings choose the starting state; runtime toggles belong to the session.
        GaZ.ShowRuler = _settings.Editing.TextRuler;
        GaZ.SpellCheck = _settings.Editing.SpellCheck;
        // Tunnel routing with handledEventsToo set to true lets Canvas_PointerPressed see presses
        // before child controls do, even when something has already handled them.
        GaW.AddHandler(InputElement.PointerPressedEvent, Canvas_PointerPressed, RoutingStrategies.Tunnel, true);
    }

    /// <summary>
    /// Asks before closing a frame whose text was edited. <b>null</b> means back into the
    /// unfinished edit; <b>true</b> commits; <b>false</b> closes without.
    /// </summary>
    private async Task<bool?> AskDiscardChanges()
    {
        ((IPromptStatus)Editor).SetPromptOverride(Strings.Exec_PromptWaitingForInput);
        // The waiting prompt stays up for as long as the dialog is open. The finally block clears
        // it even when showing the dialog throws.
        RefreshPrompt();
        try
        {
            Dialogs.MessageBoxResult answer = await Dialogs.DismissableMessageBox.ShowYesNoCancel(this,
                Strings.TextEdit_DiscardTitle, Strings.TextEdit_DiscardQuestion);
            // Yes maps to true and No to false; any other result, such as cancelling or
            // dismissing, maps to null.
            return answer == Dialogs.MessageBoxResult.Yes ? true : answer == Dialogs.MessageBoxResult.No ? false : null;
        }
        finally
        {
            ((IPromptStatus)Editor).SetPromptOverride(null);
            RefreshPrompt();
        }
    }

    /// <summary>
    /// Top-left corner of a text entity's frame, from its drawn extents where available.
    /// </summary>
    private Vector3d TextFrameTopLeft(Entity entity)
    {
        // Extents stay empty when there is no document or no editor session, and the fallbacks
        // below then apply.
        BoundingBox3d extents = BoundingBox3d.Empty;
        Document document = _document;
        if (document != null)
        {
            EditorSession session = _editor;
            if (session != null)
            {
                // The geometry is built with the identity matrix into a sink that only gathers
                // bounds, so the extents are in the coordinates BuildGeometry emits.
                ExtentsSink sink = new ExtentsSink(session.TextMeasurer);
                entity.BuildGeometry(new GeometryContext(document, session.TextMeasurer), Matrix3d.Identity, sink);
                extents = sink.Extents;
            }
        }

        if (entity is MText mtext)
        {
            // Attachment values run from 1 across a 3-by-3 grid, so subtracting 1 gives column =
            // value % 3 and row = value / 3. For example, attachment 5 gives 4, which is column 1
            // and row 1, and attachment 9 gives column 2 and row 2.
            int column = ((int)mtext.Attachment - 1) % 3;
            int row = ((int)mtext.Attachment - 1) / 3;
            // With a fixed rectangle width, each column moves the left edge by half the width.
            // With width 10 and insert X 100, column 0 gives 100, column 1 gives 95 and column 2
            // gives 90. Without a width, the drawn left edge is used, or the insert X when there
            // are no extents.
            double x = mtext.RectangleWidth > 0
                ? mtext.InsertPoint.X - mtext.RectangleWidth * column / 2
                : extents.IsEmpty ? mtext.InsertPoint.X : extents.Min.X;
            // For the top row the insert point is already the top edge. Other rows use the top of
            // the extents, or fall back to the insert Y.
            double y = row == 0 || extents.IsEmpty ? mtext.InsertPoint.Y : extents.Max.Y;
            return new Vector3d(x, y, 0);
        }

        // Any other entity with extents uses min X and max Y as its top-left corner.
        if (!extents.IsEmpty)
            return new Vector3d(extents.Min.X, extents.Max.Y, 0);

        // A Text with no extents is approximated from its insert point, mapped through the object
        // coordinate system of its normal and then raised by its height.
        if (entity is Text text)
            return Ocs.ToWorld(text.Normal).Transform(text.InsertPoint) + new Vector3d(0, text.Height, 0);

        // An entity that is neither text kind and has no extents gives the origin.
        return Vector3d.Zero;
    }

    /// <summary>
    /// An SHX style yields its font file, marked with true. Otherwise the TrueType family is used,
    /// or the family looked up from the font file. Null comes back when neither gives a name.
    /// </summary>
    private static EditorFont FontOf(TextStyle style)
    {
        if (style.IsShx)
        {
            string file = style.FontFile;
            if (string.IsNullOrEmpty(file)) return null;
            return new EditorFont(file, true);
        }
        string family = style.TrueTypeFamily;
        if (string.IsNullOrEmpty(family))
            family = SystemFonts.FamilyOf(style.FontFile);
        if (string.IsNullOrEmpty(family)) return null;
        return new EditorFont(family, false);
    }

    /// <summary>
    /// Fonts offered by the text editor: those of the drawing's text styles first, then the
    /// installed families (or the built-in fallback list).
    /// </summary>
    private List<EditorFont> EditorFonts()
    {
        // Styles come first, in drawing order. Null fonts, empty names and duplicates are skipped;
        // the duplicate check uses EditorFont equality through Contains.
        List<EditorFont> fonts = new List<EditorFont>();
        IEnumerable<TextStyle> styles = _document?.TextStyles;
        foreach (TextStyle style in styles ?? Enumerable.Empty<TextStyle>())
        {
            EditorFont font = FontOf(style);
            if (font != null && font.Name.Length > 0 && !fonts.Contains(font))
                fonts.Add(font);
        }

        IReadOnlyList<string> families = SystemFonts.Families;
        // A null or empty list of installed families is replaced by fZw.
        if (families == null || families.Count <= 0)
            families = fZw;
        foreach (string family in families)
        {
            EditorFont font = new EditorFont(family, false);
            // A family already added from a style keeps its earlier place instead of appearing
            // twice.
            if (!fonts.Contains(font))
                fonts.Add(font);
        }
        return fonts;
    }

    private void PreviewInPlaceText(string text)
    {
        // The preview works on a clone, so previewing never changes the target entity. With no
        // target nothing is shown.
        Entity preview = _textEditTarget?.Clone();
        if (preview == null) return;

        if (preview is MText mtext)
        {
            mtext.Value = text;
            // The pending adjustments are applied to the clone so that the preview shows them
            // before they reach the entity.
            TextEditRequest request = GaZ.Request;
            if (request != null)
                request.Adjustments.ApplyTo(mtext);
        }
        else if (preview is Text single)
        {
            single.Value = text;
            EditorSession session = _editor;
            // A single-line Text moves its insert point to match its alignment for the new text.
            // This step is skipped when there is no editor session to measure with.
            if (session != null)
                single.UpdateInsertPointFromAlignment(session.TextMeasurer);
        }
        // The preview always holds exactly one entity.
        GaW.ShowPreview(new SingleItemList<Entity>(preview));
    }

    private MText EditingMText
    {
        get
        {
            // Null unless a multiline edit is running on an MText. The style buttons and the
            // height field use this to decide whether they are enabled.
            if (!GaZ.IsEditing || !GaZ.IsMultiline) return null;
            return _textEditTarget as MText;
        }
    }

    private void RefreshPreview()
    {
        // Outside an edit this does nothing. During an edit it redraws the preview with the
        // current raw text, so adjustments changed elsewhere become visible.
        if (GaZ.IsEditing)
            PreviewInPlaceText(GaZ.RawText);
    }

    /// <summary>
    /// Builds eight panels. Checked states and Extra builders are passed as method groups, not
    /// values, so they are evaluated when the ribbon calls them rather than when this array is
    /// built.
    /// </summary>
    private RibbonPanelDef[] TextEditRibbonPanels()
    {
        return new RibbonPanelDef[]
        {
            new RibbonPanelDef(Strings.TextRibbon_Panel1, Array.Empty<RibbonItem>(), new RibbonItem[]
            {
                RibbonButton(Strings.TextRibbon_P1Item1Label, Strings.TextRibbon_P1Item1Command, Strings.TextRibbon_P1Item1Icon, Strings.TextRibbon_P1Item1Tip),
                EditingItem(RibbonButton(Strings.TextRibbon_P1Item2Label, Strings.TextRibbon_P1Item2Command, Strings.TextRibbon_P1Item2Icon, Strings.TextRibbon_P1Item2Tip) with { Checked = IsBackgroundMaskOn }),
            }, Array.Empty<RibbonItem>())
            {
                // BuildStylePanel runs when the ribbon calls it, so the style buttons and the
                // height reflect the edit state at that moment.
                Extra = BuildStylePanel,
            },
            new RibbonPanelDef(Strings.TextRibbon_Panel2, new RibbonItem[]
            {
                RibbonButton(Strings.TextRibbon_P2Item1Label, Strings.TextRibbon_P2Item1Command, Strings.TextRibbon_P2Item1Icon, Strings.TextRibbon_P2Item1Tip),
            }, new RibbonItem[]
            {
                EditingItem(RibbonButton(Strings.TextRibbon_P2Item2Label, Strings.TextRibbon_P2Item2Command, Strings.TextRibbon_P2Item2Icon, Strings.TextRibbon_P2Item2Tip)),
                EditingItem(RibbonButton(Strings.TextRibbon_P2Item3Label, Strings.TextRibbon_P2Item3Command, Strings.TextRibbon_P2Item3Icon, Strings.TextRibbon_P2Item3Tip)),
                EditingItem(RibbonButton(Strings.TextRibbon_P2Item4Label, Strings.TextRibbon_P2Item4Command, Strings.TextRibbon_P2Item4Icon, Strings.TextRibbon_P2Item4Tip)),
                EditingItem(RibbonButton(Strings.TextRibbon_P2Item5Label, Strings.TextRibbon_P2Item5Command, Strings.TextRibbon_P2Item5Icon, Strings.TextRibbon_P2Item5Tip)),
                EditingItem(RibbonButton(Strings.TextRibbon_P2Item6Label, Strings.TextRibbon_P2Item6Command, Strings.TextRibbon_P2Item6Icon, Strings.TextRibbon_P2Item6Tip)),
                EditingItem(RibbonButton(Strings.TextRibbon_P2Item7Label, Strings.TextRibbon_P2Item7Command, Strings.TextRibbon_P2Item7Icon, Strings.TextRibbon_P2Item7Tip)),
                EditingItem(RibbonButton(Strings.TextRibbon_P2Item8Label, Strings.TextRibbon_P2Item8Command, Strings.TextRibbon_P2Item8Icon, Strings.TextRibbon_P2Item8Tip)),
                RibbonButton(Strings.TextRibbon_P2Item9Label, Strings.TextRibbon_P2Item9Command, Strings.TextRibbon_P2Item9Icon, Strings.TextRibbon_P2Item9Tip),
                RibbonButton(Strings.TextRibbon_P2Item10Label, Strings.TextRibbon_P2Item10Command, Strings.TextRibbon_P2Item10Icon, Strings.TextRibbon_P2Item10Tip),
            }, Array.Empty<RibbonItem>())
            {
                // Like the first panel, this panel's combo content is produced on demand by the
                // method given here.
                Extra = BuildStyleFontAndHeightCombos,
                OverflowExtra = FormattingOverflowExtra,
                SmallIconsOnly = true,
            },
            new RibbonPanelDef(Strings.TextRibbon_Panel3, new RibbonItem[]
            {
                EditingItem(RibbonButton(Strings.TextRibbon_P3Item1Label, Strings.TextRibbon_P3Item1Command, Strings.TextRibbon_P3Item1Icon, Strings.TextRibbon_P3Item1Tip) with
                {
                    Variants = AttachmentLabels.Select(entry => AttachmentVariant(entry)).ToArray(),
                    SplitKey = Strings.TextRibbon_P3Item1SplitKey,
                }),
            }, new RibbonItem[]
            {
                EditingItem(RibbonButton(Strings.TextRibbon_P3Item2Label, Strings.TextRibbon_P3Item2Command, Strings.TextRibbon_P3Item2Icon, Strings.TextRibbon_P3Item2Tip) with
                {
                    Variants = new RibbonItem[]
                    {
                        RibbonButton(Strings.TextRibbon_P3Item2Label, Strings.TextRibbon_P3Item2Variant1Command, Strings.TextRibbon_P3Item2Variant1Icon, null),
                        RibbonButton(Strings.TextRibbon_P3Item2Label, Strings.TextRibbon_P3Item2Command, Strings.TextRibbon_P3Item2Variant2Icon, null),
                        RibbonButton(Strings.TextRibbon_P3Item2Label, Strings.TextRibbon_P3Item2Variant3Command, Strings.TextRibbon_P3Item2Variant3Icon, null),
                        RibbonButton(Strings.TextRibbon_P3Item2Label, Strings.TextRibbon_P3Item2Variant4Command, Strings.TextRibbon_P3Item2Variant4Icon, null),
                    },
                    SplitKey = Strings.TextRibbon_P3Item2SplitKey,
                }),
                EditingItem(RibbonButton(Strings.TextRibbon_P3Item3Label, Strings.TextRibbon_P3Item3Command, Strings.TextRibbon_P3Item3Icon, Strings.TextRibbon_P3Item3Tip) with
                {
                    Variants = LineSpacingFactors.Select(value => FactorVariant(value)).ToArray(),
                    SplitKey = Strings.TextRibbon_P3Item3SplitKey,
                }),
                EditingItem(RibbonButton(Strings.TextRibbon_P3Item4Label, Strings.TextRibbon_P3Item4Command, Strings.TextRibbon_P3Item4Icon, Strings.TextRibbon_P3Item4Tip)),
                EditingItem(RibbonButton(Strings.TextRibbon_P3Item5Label, Strings.TextRibbon_P3Item5Command, Strings.TextRibbon_P3Item5Icon, Strings.TextRibbon_P3Item5Tip)),
                EditingItem(RibbonButton(Strings.TextRibbon_P3Item6Label, Strings.TextRibbon_P3Item6Command, Strings.TextRibbon_P3Item6Icon, Strings.TextRibbon_P3Item6Tip)),
                EditingItem(RibbonButton(Strings.TextRibbon_P3Item7Label, Strings.TextRibbon_P3Item7Command, Strings.TextRibbon_P3Item7Icon, Strings.TextRibbon_P3Item7Tip)),
                EditingItem(RibbonButton(Strings.TextRibbon_P3Item8Label, Strings.TextRibbon_P3Item8Command, Strings.TextRibbon_P3Item8Icon, Strings.TextRibbon_P3Item8Tip)),
            }, Array.Empty<RibbonItem>())
            {
                // Only small icons are used for this panel's items.
                SmallIconsOnly = true,
            },
            new RibbonPanelDef(Strings.TextRibbon_Panel4, new RibbonItem[]
            {
                RibbonButton(Strings.TextRibbon_P4Item1Label, Strings.TextRibbon_P4Item1Command, Strings.TextRibbon_P4Item1Icon, Strings.TextRibbon_P4Item1Tip),
                RibbonButton(Strings.TextRibbon_P4Item2Label, Strings.TextRibbon_P4Item2Command, Strings.TextRibbon_P4Item2Icon, Strings.TextRibbon_P4Item2Tip) with
                {
                    Variants = LabelPairs.Select((entry, index) => IndexedVariant(entry, index)).ToArray(),
                    SplitKey = Strings.TextRibbon_P4Item2SplitKey,
                },
                RibbonButton(Strings.TextRibbon_P4Item3Label, Strings.TextRibbon_P4Item3Command, Strings.TextRibbon_P4Item3Icon, Strings.TextRibbon_P4Item3Tip) with
                {
                    Variants = new RibbonItem[]
                    {
                        RibbonButton(Strings.TextRibbon_P4Item3Label, Strings.TextRibbon_P4Item3Command, Strings.TextRibbon_P4Item3Variant1Icon, null),
                        RibbonButton(Strings.TextRibbon_P4Item3Label, Strings.TextRibbon_P4Item3Variant2Command, Strings.TextRibbon_P4Item3Variant2Icon, null),
                        RibbonButton(Strings.TextRibbon_P4Item3Label, Strings.TextRibbon_P4Item3Variant3Command, Strings.TextRibbon_P4Item3Variant3Icon, null),
                    },
                    SplitKey = Strings.TextRibbon_P4Item3SplitKey,
                },
            }, Array.Empty<RibbonItem>(), Array.Empty<RibbonItem>()),
            new RibbonPanelDef(Strings.TextRibbon_Panel5, new RibbonItem[]
            {
                RibbonButton(Strings.TextRibbon_P5Item1Label, Strings.TextRibbon_P5Item1Command, Strings.TextRibbon_P5Item1Icon, Strings.TextRibbon_P5Item1Tip) with { Checked = SpellCheckChecked },
                RibbonButton(Strings.TextRibbon_P5Item2Label, Strings.TextRibbon_P5Item2Command, Strings.TextRibbon_P5Item2Icon, Strings.TextRibbon_P5Item2Tip),
            }, Array.Empty<RibbonItem>(), Array.Empty<RibbonItem>()),
            new RibbonPanelDef(Strings.TextRibbon_Panel6, new RibbonItem[]
            {
                RibbonButton(Strings.TextRibbon_P6Item1Label, Strings.TextRibbon_P6Item1Command, Strings.TextRibbon_P6Item1Icon, Strings.TextRibbon_P6Item1Tip),
            }, Array.Empty<RibbonItem>(), new RibbonItem[]
            {
                RibbonButton(Strings.TextRibbon_P6Item2Label, Strings.TextRibbon_P6Item2Command, Strings.TextRibbon_P6Item2Icon, Strings.TextRibbon_P6Item2Tip),
            }),
            new RibbonPanelDef(Strings.TextRibbon_Panel7, Array.Empty<RibbonItem>(), new RibbonItem[]
            {
                RibbonButton(Strings.TextRibbon_P7Item1Label, Strings.TextRibbon_P7Item1Command, Strings.TextRibbon_P7Item1Icon, Strings.TextRibbon_P7Item1Tip),
                EditingItem(RibbonButton(Strings.TextRibbon_P7Item2Label, Strings.TextRibbon_P7Item2Command, Strings.TextRibbon_P7Item2Icon, Strings.TextRibbon_P7Item2Tip) with { Checked = RulerChecked }),
                RibbonButton(Strings.TextRibbon_P7Item3Label, Strings.TextRibbon_P7Item3Command, Strings.TextRibbon_P7Item3Icon, Strings.TextRibbon_P7Item3Tip),
                RibbonButton(Strings.TextRibbon_P7Item4Label, Strings.TextRibbon_P7Item4Command, Strings.TextRibbon_P7Item4Icon, Strings.TextRibbon_P7Item4Tip),
            }, Array.Empty<RibbonItem>()),
            Panel(Strings.TextRibbon_Panel8, new RibbonItem[]
            {
                RibbonButton(Strings.TextRibbon_P8Item1Label, Strings.TextRibbon_P8Item1Command, Strings.TextRibbon_P8Item1Icon, Strings.TextRibbon_P8Item1Tip),
            }, Array.Empty<RibbonItem>(), null),
        };
    }

    /// <summary>
    /// Returns false when no multiline MText is being edited. A background set in the request
    /// overrides the entity's own background, and the mask counts as on whenever the chosen value
    /// differs from the default.
    /// </summary>
    private bool IsBackgroundMaskOn()
    {
        MText mtext = EditingMText;
        if (mtext == null) return false;
        MTextBackground? background = GaZ.Request?.Adjustments.Background;
        return (background ?? mtext.Background) != default(MTextBackground);
    }

    /// <summary>
    /// Extra content of the first text ribbon panel: buttons for the first two text styles and
    /// the text height field.
    /// </summary>
    private Control BuildStylePanel()
    {
        // A null document gives an empty list, so no style buttons are made.
        List<TextStyle> styles = _document?.TextStyles.ToList() ?? new List<TextStyle>();
        // The style in the pending adjustments takes precedence, then the style of the target
        // MText or Text. The result may be null, and then no button is checked.
        string currentStyle = GaZ.Request?.Adjustments.Style?.Name
            ?? (_textEditTarget as MText)?.Style?.Name ?? (_textEditTarget as Text)?.Style?.Name;

        StackPanel styleButtons = new StackPanel
        {
            Name = Strings.TextRibbon_StylesPanelName,
            Orientation = Orientation.Horizontal,
        };
        // Only the first two text styles of the drawing get buttons.
        foreach (TextStyle style in styles.Take(2))
        {
            ToggleButton button = new ToggleButton { Name = Strings.TextRibbon_StyleButtonNamePrefix + style.Name };
            button.Classes.Add(Strings.TextRibbon_StyleButtonClass);
            button.Classes.Add(Strings.TextRibbon_StyleButtonClass2);
            // Names are matched case-insensitively, so a style whose name differs only by case
            // still shows as checked.
            button.IsChecked = string.Equals(style.Name, currentStyle, StringComparison.OrdinalIgnoreCase);
            // The buttons are usable only while a multiline MText is being edited, the same
            // condition as the height field.
            button.IsEnabled = EditingMText != null;

            StackPanel content = new StackPanel { Spacing = 3 };
            Border swatch = new Border();
            swatch.Classes.Add(Strings.TextRibbon_StyleSwatchClass);
            TextBlock sample = new TextBlock { Text = Strings.TextRibbon_StyleSwatchSample };
            sample.Classes.Add(Strings.TextRibbon_StyleSwatchTextClass);
            swatch.Child = sample;
            content.Children.Add(swatch);
            TextBlock caption = new TextBlock { Text = style.Name };
            caption.Classes.Add(Strings.TextRibbon_StyleCaptionClass);
            // Long style names are cut at 80 units wide with an ellipsis, so the buttons stay a
            // fixed size.
            caption.MaxWidth = 80;
            caption.TextTrimming = TextTrimming.CharacterEllipsis;
            caption.HorizontalAlignment = HorizontalAlignment.Center;
            content.Children.Add(caption);
            button.Content = content;

            ToolTip.SetTip(button, Strings.TextRibbon_StyleButtonTipPrefix + style.Name);
            // A foreach loop creates a new variable on each pass, so each handler receives its own
            // style.
            button.Click += (_, _) => StyleButtonClicked(style);
            styleButtons.Children.Add(button);
        }

        // The adjusted height wins, then the target's own height. 2.5 is used when the target is
        // neither kind of text.
        double height = GaZ.Request?.Adjustments.Height ?? _textEditTarget switch
        {
            MText mtext => mtext.Height,
            Text text => text.Height,
            _ => 2.5,
        };

        TextBox heightBox = new TextBox { Name = Strings.TextRibbon_HeightBoxName };
        heightBox.Classes.Add(Strings.TextRibbon_HeightBoxClass);
        heightBox.Width = 99;
        // The invariant culture makes the number use a period as the decimal separator on any
        // system locale.
        heightBox.Text = height.ToString(Strings.TextRibbon_HeightFormat, CultureInfo.InvariantCulture);
        heightBox.IsEnabled = EditingMText != null;
        ToolTip.SetTip(heightBox, Strings.TextRibbon_HeightBoxTip);
        // Key presses are handed to HeightBoxKeyDown together with the box, so the handler can
        // read its text.
        heightBox.KeyDown += (_, e) => HeightBoxKeyDown(heightBox, e);

        StackPanel panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        panel.Children.Add(styleButtons);
        StackPanel heightRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        heightRow.VerticalAlignment = VerticalAlignment.Top;
        heightRow.Children.Add(new Icon { Kind = Strings.TextRibbon_HeightIcon });
        heightRow.Children.Add(heightBox);
        panel.Children.Add(heightRow);
        return panel;
    }

    /// <summary>
    /// Applies the height typed into the ribbon's height field to the edited text. With a
    /// selected passage only that passage is scaled; otherwise the height is stored with the
    /// edit and the preview is refreshed.
    /// </summary>
    internal void TextEditHeight(string text)
    {
        // A null text is parsed as empty and so fails as not a number.
        double? parsed = ParseNumber(text ?? string.Empty);
        // A value that is not a number, a height of zero or less, and the absence of an edit
        // request all produce the same message and change nothing.
        if (parsed is not double height || height <= 0 || GaZ.Request is not TextEditRequest request)
        {
            WriteLine(Strings.TextEdit_HeightNotANumber);
            return;
        }
        // A non-empty selection is scaled through GaZ.TextHeight alone. The request's height stays
        // unchanged and no preview refresh happens here.
        if (GaZ.ContentBox.SelectionStart != GaZ.ContentBox.SelectionEnd)
        {
            GaZ.TextHeight(height);
            return;
        }
        // The stored height is applied when RefreshPreview re-clones the target. Focus then goes
        // back to the content box so typing can carry on.
        request.Adjustments.Height = height;
        RefreshPreview();
        GaZ.ContentBox.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
    }
}
