/*
 * Shows a resizable dialog where a lot label style is picked from clickable preview cards and then
 * tuned through content, type-size and side-length controls. The constructor clones the incoming
 * style into Current and builds the cards and three sections. Every checkbox, list and height box
 * feeds Changed, which copies the controls back into Current; Choose and Set edit Current from
 * outside. Each edit ends with Sync, which writes Current back into the controls under the Syncing
 * flag, and then RenderPreviews, which redraws every card. When lot extras are passed, an apply
 * section appears whose values are read only through LotExtras, and callers check Result after
 * closing before reading Style, LotExtras and SaveAsCompany.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using JalteTia.App.Controls;
using JalteTia.App.Services;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Assistant.Mcp.Tools;
using JalteTia.Core.Text;
using JalteTia.Editor.Lots;

namespace JalteTia.App.Dialogs;

/// <summary>Lot label style picker: one preview card per style kind, plus content, size/colour and side-length settings; OK accepts the chosen style.</summary>
public sealed class ReurbLabelStyleWindow : UmbrellaWindow
{
    /// <summary>
    /// Public so callers can see the size limits that the constructor also assigns to MinWidth and
    /// MinHeight.
    /// </summary>
    public const double MinimumWidth = 900;
    public const double MinimumHeight = 600;
    // The preview bitmaps' width.
    private const double CardLabelWidth = 204;
    // The preview image area's height.
    private const double PreviewImageHeight = 92;

    /// <summary>Shared label color palette (name, colour index); entry 0 = BYLAYER.</summary>
    private static readonly (string Name, int Color)[] Colors =
    [
        ("BYLAYER", 0), ("RED", 1), ("YELLOW", 2), ("GREEN", 3), ("CYAN", 4),
        ("BLUE", 5), ("MAGENTA", 6), ("WHITE", 7), ("LIGHTGRAY", 8), ("specific", 30),
    ];

    /// <summary>
    /// Measures label text for the previews; when the constructor gets null it uses
    /// ApproximateTextMeasurer.Instance.
    /// </summary>
    private readonly ITextMeasurer Measurer;
    /// <summary>
    /// Supplies the default text heights that Sync shows for a 0 height and that Value compares
    /// against when reading a height back.
    /// </summary>
    private readonly AnnotationHeights Heights;
    /// <summary>Kind -> its border and preview-image holders.</summary>
    private readonly Dictionary<string, (Border Border, Image Image)> Cards = [];
    /// <summary>Bitmaps backing the preview images, disposed on refresh.</summary>
    private readonly List<Bitmap> Bitmaps = [];

    /// <summary>
    /// The checkboxes and lists from here to SaveBox are wired to Changed in the constructor,
    /// except SaveBox, which is only read through SaveAsCompany.
    /// </summary>
    private readonly CheckBox AreaBox = new() { Name = "LabelStylePicker.Area", Content = Strings.ReurbDeedStyleAreaLabel };
    private readonly CheckBox PerimeterBox = new() { Name = "LabelStylePicker.Perimeter", Content = Strings.ReurbStylePerimeter };
    private readonly CheckBox QuadraBox = new() { Name = "LabelStylePicker.Quadra", Content = Strings.ReurbStyleQuadra };
    private readonly CheckBox OccupantBox = new() { Name = "LabelStylePicker.Occupant", Content = Strings.ReurbDeedStyleOccupant };
    private readonly CheckBox ZeroPadBox = new() { Name = "LabelStylePicker.ZeroPad", Content = Strings.ReurbDeedStylePad };
    /// <summary>
    /// Index 1 stands for ReurbQuadraFormAsk and index 0 for keep; Sync and Changed both rely on
    /// that order.
    /// </summary>
    private readonly ComboBox QuadraFormBox = new() { Name = "LabelStylePicker.QuadraForm", HorizontalAlignment = HorizontalAlignment.Stretch, ItemsSource = new[] { Strings.ReurbStyleKeep, Strings.ReurbStyleAsk } };
    /// <summary>
    /// Index 0 stands for SquareSign true; Changed treats any index other than 1, including -1, as
    /// true.
    /// </summary>
    private readonly ComboBox SquareBox = new() { Name = "LabelStylePicker.Square", HorizontalAlignment = HorizontalAlignment.Stretch, ItemsSource = new[] { Strings.ReurbStyleSquareSign, Strings.ReurbDeedStyleLeaveAccrossBy } };
    /// <summary>
    /// The selected index is the number of decimals, so the list order must stay "0" to "0.000".
    /// </summary>
    private readonly ComboBox AreaDecimalsBox = new() { Name = "LabelStylePicker.AreaDecimals", HorizontalAlignment = HorizontalAlignment.Stretch, ItemsSource = new[] { "0", "0.0", "0.00", "0.000" } };
    private readonly NumericUpDown NumberHeight = HeightBox("LabelStylePicker.NumberHeight");
    private readonly NumericUpDown AreaHeight = HeightBox("LabelStylePicker.AreaHeight");
    private readonly NumericUpDown SideHeight = HeightBox("LabelStylePicker.SideHeight");
    /// <summary>
    /// Both colour lists show the palette names in palette order, so a selected index doubles as an
    /// index into Colors.
    /// </summary>
    private readonly ComboBox NumberColor = new() { Name = "LabelStylePicker.NumberColor", HorizontalAlignment = HorizontalAlignment.Stretch, ItemsSource = Colors.Select(c => c.Name).ToList() };
    private readonly ComboBox AreaColor = new() { Name = "LabelStylePicker.AreaColor", HorizontalAlignment = HorizontalAlignment.Stretch, ItemsSource = Colors.Select(c => c.Name).ToList() };
    private readonly CheckBox SidesBox = new() { Name = "LabelStylePicker.Sides", Content = Strings.ReurbStyleLengths };
    private readonly ComboBox SideDecimalsBox = new() { Name = "LabelStylePicker.SideDecimals", HorizontalAlignment = HorizontalAlignment.Stretch, ItemsSource = new[] { "0", "0.0", "0.00", "0.000" } };
    private readonly CheckBox UnitsBox = new() { Name = "LabelStylePicker.Units", Content = Strings.ReurbStyleUnits };
    private readonly ComboBox PerSideBox = new() { Name = "LabelStylePicker.PerSide", HorizontalAlignment = HorizontalAlignment.Stretch, ItemsSource = new[] { Strings.ReurbStyleSharedOnce, Strings.ReurbDeedStyleRepeat } };
    private readonly CheckBox SaveBox = new() { Name = "LabelStylePicker.SaveAs", Content = Strings.ReurbStyleCatalogue, VerticalAlignment = VerticalAlignment.Center };
    // Informational line under the settings.
    private readonly TextBlock HintText = new() { Name = "LabelStylePicker.Hint", Classes = { "wrap", "bodyText" }, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    /// <summary>
    /// The controls from here to ColorIndex appear only in the lot variant and are not wired to
    /// Changed, so they never touch Current or the previews.
    /// </summary>
    private readonly CheckBox QuadraNamesBox = new() { Name = "LabelStylePicker.QuadraNames", Content = Strings.ReurbStyleQuadraNames };
    /// <summary>
    /// Shows the second element of each LoteamentoStyle.Colors entry; the selected index maps back
    /// to that entry's first element in LotExtras.
    /// </summary>
    private readonly ComboBox ColorBox = new() { Name = "LabelStylePicker.LotColor", HorizontalAlignment = HorizontalAlignment.Stretch, ItemsSource = LoteamentoStyle.Colors.Select(c => c.Item2).ToList() };
    /// <summary>
    /// Whole numbers from 1 to 255; it is enabled only while ColorBox selects the entry whose first
    /// element equals ReurbDeedStyleC002.
    /// </summary>
    private readonly NumericUpDown ColorIndex = new()
    {
        Name = "LabelStylePicker.Color",
        Minimum = 1,
        Maximum = 255,
        Increment = 1,
        FormatString = "0",
        ShowButtonSpinner = false,
        HorizontalAlignment = HorizontalAlignment.Stretch,
    };

    /// <summary>
    /// Kept so Sync can show or hide the quadra-form label and list together through Row.Parts.
    /// </summary>
    private readonly Row QuadraFormRow;
    /// <summary>True when lot-style extras were passed in (the lot-styling variant).</summary>
    private readonly bool SurfaceWide;
    /// <summary>
    /// The working copy that Changed, Choose and Set mutate; callers only ever get clones of it.
    /// </summary>
    private ReurbLabelStyle Current;
    /// <summary>Guards the change handlers while controls are populated programmatically.</summary>
    private bool Syncing;

    /// <summary>
    /// lots above 0 adds the lot count to the intro text; a non-null lot switches to the
    /// lot-styling variant.
    /// </summary>
    public ReurbLabelStyleWindow(ReurbLabelStyle style, ITextMeasurer? measurer = null, AnnotationHeights? heights = null, int lots = 0, LotStyleExtras? lot = null)
    {
        // Cloning keeps the caller's style untouched even when the dialog is cancelled.
        Current = style.Clone();
        SurfaceWide = lot != null;
        Measurer = measurer ?? ApproximateTextMeasurer.Instance;
        Heights = heights ?? AnnotationHeights.Default;

        Title = SurfaceWide ? Strings.ReurbStyleLotLabelsTitle : Strings.ReurbLabelStyleTitle;
        CanResize = true;
        Width = 940; Height = 750;
        MinWidth = MinimumWidth; MinHeight = MinimumHeight;
        ShowInTaskbar = false; WindowStartupLocation = WindowStartupLocation.CenterOwner;

        HelpCommand = SurfaceWide ? Help.Urbanism : Help.GenerateLabel;
        var lead = SurfaceWide ? Strings.ReurbStyleLotsLead : Strings.ReurbLabelStyleLead;

        // With no lots the intro is the start, lead and end strings; otherwise the lot count
        // formatted by ReurbText.Lots sits between the extra lot strings.
        var intro = new TextBlock
        {
            Name = "LabelStyleIntro",
            Text = lots <= 0
                ? Strings.ReurbStyleIntroStart + lead + Strings.ReurbStyleIntroEnd
                : $"{Strings.ReurbStyleIntroStart}{lead}{Strings.ReurbStyleIntroLots}{ReurbText.Lots(lots)}{Strings.ReurbStyleIntroLotsEnd}",
            Classes = { "wrap", "bodyText" },
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
        };

        var cards = new UniformGrid
        {
            Name = "LabelStylePicker",
            Columns = 4,
        };
        // One card per entry in LotLabelStyle.Kinds; each kind is the dictionary key that Sync and
        // RenderPreviews use to match the card with Current's kind.
        foreach (var (kind, title, tip) in LotLabelStyle.Kinds)
        {
            var image = new Image
            {
                Name = $"LabelStylePicker.{kind}",
                Stretch = Stretch.Uniform,
                Height = PreviewImageHeight,
            };

            var name = new TextBlock { Text = title, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 5, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
            var note = new TextBlock { Text = tip, Classes = { "wrap", "bodyText" }, TextTrimming = TextTrimming.CharacterEllipsis };
            ToolTip.SetTip(note, tip);

            // Backing behind the preview bitmap so it reads cleanly over either theme.
            var holder = new Border
            {
                ClipToBounds = true,
                CornerRadius = new(3),
                Child = image,
            };
            // A binding rather than a fixed brush, so the backing follows theme switches.
            holder.Bind(Border.BackgroundProperty, holder.GetResourceObservable(ThemeRes.PreviewPaper));

            var border = new Border
            {
                Name = $"LabelStyleCard.{kind}",
                BorderThickness = new(2),
                CornerRadius = new(5),
                Padding = new(6, 6, 6, 5),
                Margin = new(0, 0, 8, 8),
                Cursor = new(StandardCursorType.Hand),
                Background = Brushes.Transparent,
                Child = new StackPanel { Children = { holder, name, note } },
            };
            // Only the left button selects; other buttons are ignored.
            border.PointerPressed += (_, e) =>
            {
                if (e.GetCurrentPoint(border).Properties.IsLeftButtonPressed)
                {
                    Choose(kind);
                }
            };
            Cards[kind] = (border, image);
            cards.Children.Add(border);
        }

        QuadraFormRow = Field(QuadraFormBox, Strings.ReurbStyleQuadraForm);
        // The lot variant leaves the occupant checkbox out of its content section; Sync also keeps
        // it unchecked there.
        var contents = SurfaceWide
            ? Section(Strings.ReurbStyleContent, Strings.ReurbStyleContentDescription, AreaBox, PerimeterBox, QuadraBox, ZeroPadBox, QuadraFormRow)
            : Section(Strings.ReurbStyleContent, Strings.ReurbStyleContentDescription, AreaBox, PerimeterBox, QuadraBox, OccupantBox, ZeroPadBox, QuadraFormRow);

        var typeSize = Section(Strings.ReurbStyleTypeSize, Strings.ReurbStyleTypeSizeDescription,
            Field(SquareBox, Strings.ReurbStyleSquareRow, null, 110),
            Field(AreaDecimalsBox, Strings.ReurbStyleDecimalsRow, null, 110),
            Field(NumberHeight, Strings.ReurbStyleNumberHeight, "mm"),
            Field(AreaHeight, Strings.ReurbStyleAreaHeight, "mm"),
            Field(NumberColor, Strings.ReurbStyleNumberColor),
            Field(AreaColor, Strings.ReurbStyleAreaRow));

        var sides = Section(Strings.ReurbStyleSides, Strings.ReurbStyleSidesDescription,
            SidesBox, UnitsBox,
            Field(SideDecimalsBox, Strings.ReurbStyleSideDecimals, null, 110),
            Field(SideHeight, Strings.ReurbStyleSideHeight, "mm"),
            PerSideBox);

        // The three sections sit side by side in equal columns; the content section stays in
        // column 0 by default.
        var panel = new Grid
        {
            Name = "LabelStyleSections",
            ColumnDefinitions = new ColumnDefinitions("*,*,*"),
            Children = { contents, typeSize, sides },
        };
        Grid.SetColumn(typeSize, 1);
        Grid.SetColumn(sides, 2);
        typeSize.Margin = new Thickness(10, 0, 10, 0);
        panel.Margin = new Thickness(0, 0, 8, 0);

        ToolTip.SetTip(NumberHeight, Strings.ReurbStyleNumberHeightTooltip);
        ToolTip.SetTip(AreaHeight, Strings.ReurbStyleAreaHeightTooltip);
        ToolTip.SetTip(SideHeight, Strings.ReurbStyleSideHeightTooltip);
        ToolTip.SetTip(OccupantBox, Strings.ReurbStyleOccupantTooltip);
        ToolTip.SetTip(PerSideBox, Strings.ReurbStyleSharedTooltip);
        ToolTip.SetTip(SaveBox, Strings.ReurbStyleCatalogueTooltip);
        ToolTip.SetTip(SidesBox, Strings.ReurbStyleLengthsTooltip);

        // All panel edits funnel into Changed, which reads the whole panel back rather than only
        // the control that fired.
        foreach (var box in new[] { AreaBox, PerimeterBox, QuadraBox, OccupantBox, ZeroPadBox, SidesBox, UnitsBox })
        {
            box.IsCheckedChanged += (_, _) => Changed();
        }
        foreach (var list in new[] { QuadraFormBox, SquareBox, AreaDecimalsBox, NumberColor, AreaColor, SideDecimalsBox, PerSideBox })
        {
            list.SelectionChanged += (_, _) => Changed();
        }
        foreach (var height in new[] { NumberHeight, AreaHeight, SideHeight })
        {
            height.ValueChanged += (_, _) => Changed();
        }

        var page = new StackPanel { Name = "LabelStylePage", Margin = new(10, 10, 2, 10), Children = { intro, cards, panel } };
        // The apply section is filled from the extras once here; afterwards the dialog reads it
        // back only through LotExtras.
        if (lot != null)
        {
            var colors = LoteamentoStyle.Colors;
            QuadraNamesBox.IsChecked = lot.QuadraNames;
            // FindIndex returns -1 for a colour not in the list, which Math.Max turns into the
            // first entry.
            ColorBox.SelectedIndex = Math.Max(0, colors.ToList().FindIndex(c => c.Item1 == lot.Color));
            // An index outside 1 to 255 is replaced by 51 so the box starts inside its own limits.
            ColorIndex.Value = lot.ColorIndex is >= 1 and <= 255 ? lot.ColorIndex : 51;
            ColorIndex.IsEnabled = colors[ColorBox.SelectedIndex].Item1 == Strings.ReurbDeedStyleC002;
            // Math.Max covers a cleared selection (-1), which would otherwise index the colour
            // list out of range.
            ColorBox.SelectionChanged += (_, _) => ColorIndex.IsEnabled = colors[Math.Max(0, ColorBox.SelectedIndex)].Item1 == Strings.ReurbDeedStyleC002;
            ToolTip.SetTip(ColorBox, Strings.ReurbStyleColorTooltip);
            ToolTip.SetTip(ColorIndex, Strings.ReurbStyleColorIndexNote);
            var applyRow = Section(Strings.ReurbDeedStyleA001, Strings.ReurbStyleApply, QuadraNamesBox, Field(ColorBox, Strings.ReurbStyleColor), Field(ColorIndex, Strings.ReurbStyleColorIndex));
            applyRow.Margin = new Thickness(0, 6, 8, 0);
            applyRow.HorizontalAlignment = HorizontalAlignment.Left;
            page.Children.Add(applyRow);
        }
        page.Children.Add(HintText);

        var footer = new DialogFooter(Strings.Ok, Strings.Cancel, 88, true);
        // Result is set before closing so a caller that waits on the window sees true; Cancel
        // closes and leaves Result false.
        footer.Ok.Click += (_, _) =>
        {
            Result = true;
            Close(true);
        };
        footer.Cancel.Click += (_, _) => Close(false);
        if (!SurfaceWide)
        {
            // The save checkbox sits in the footer only in the plain dialog.
            footer.Actions.Children.Add(SaveBox);
        }
        Footer = footer;

        var root = new DockPanel { Name = "LabelStyleRoot" };
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(new ScrollViewer
        {
            Name = "LabelStyleScroll",
            Content = page,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        });
        Content = root;

        // The previews take their colours from theme resources, so a theme switch has to redraw
        // them.
        ActualThemeVariantChanged += (_, _) => RenderPreviews();
        // Sync runs after the handlers are attached; its Syncing flag keeps those handlers from
        // firing during this first fill.
        Sync();
        RenderPreviews();
    }

    /// <summary>The dialog footer (OK/Cancel row).</summary>
    public DialogFooter Footer { get; }

    /// <summary>True when the dialog closed with OK.</summary>
    public bool Result { get; private set; }

    /// <summary>The chosen style (a copy).</summary>
    public ReurbLabelStyle Style => Current.Clone();

    /// <summary>The lot-style extras chosen in the dialog.</summary>
    public LotStyleExtras LotExtras
    {
        // A fresh value from the apply controls on each read; in the plain variant these controls
        // were never filled, so it returns their defaults.
        get
        {
            var colors = LoteamentoStyle.Colors;
            // The selected index is clamped into the colour list, and an empty colour-index box
            // yields 51.
            return new(QuadraNamesBox.IsChecked == true, colors[Math.Clamp(ColorBox.SelectedIndex, 0, colors.Count - 1)].Item1, (int)ColorIndex.Value.GetValueOrDefault(51));
        }
    }

    /// <summary>The footer's save-as-company checkbox.</summary>
    public bool SaveAsCompany
    {
        get => SaveBox.IsChecked == true;
        set => SaveBox.IsChecked = value;
    }

    /// <summary>The clickable preview kinds.</summary>
    public IReadOnlyList<string> Kinds => [.. Cards.Keys];

    /// <summary>Selects a style by clicking its preview (parameter settings unchanged).</summary>
    public void Choose(string kind)
    {
        // WithKind changes only the kind, so counts, heights and colours set so far carry over to
        // the new style.
        Current = Current.WithKind(kind);

        Sync();
        RenderPreviews();
    }

    /// <summary>Applies an edit to the style and refreshes the panel/preview.</summary>
    public void Set(Action<ReurbLabelStyle> change)
    {
        // The action mutates Current directly and does not pass through Changed, so the panel is
        // refreshed here.
        change(Current);

        Sync();
        RenderPreviews();
    }

    /// <summary>Refreshes the panel from the current style.</summary>
    private void Sync()
    {
        Syncing = true;

        // The kind is derived from Current on each call rather than stored, so every check below
        // follows the style itself.
        var kind = Current.ToStyle().Kind;
        // When the kind equals ReurbDeedStyleA002, the area, perimeter and quadra boxes are shown
        // unchecked and disabled, and so are the area type controls.
        var configurable = kind == Strings.ReurbDeedStyleA002; // For this style every content toggle is fixed.

        AreaBox.IsChecked = Current.Area && !configurable;
        PerimeterBox.IsChecked = Current.Perimeter && !configurable;
        // For ReurbDeedStyleA001 the quadra box is shown checked whatever Current.Quadra holds.
        QuadraBox.IsChecked = (Current.Quadra || kind == Strings.ReurbDeedStyleA001) && !configurable; // inherent
        // Shown checked only for ReurbDeedStyleP2 outside the lot variant; Changed stores this
        // box, so an edit under any other kind clears Current.Occupant.
        OccupantBox.IsChecked = !SurfaceWide && Current.Occupant && kind == Strings.ReurbDeedStyleP2;
        ZeroPadBox.IsChecked = Current.ZeroPad;
        // Any form other than ReurbQuadraFormAsk shows as keep, and the next Changed writes
        // ReurbQuadraFormKeep back.
        QuadraFormBox.SelectedIndex = Current.QuadraForm == Strings.ReurbQuadraFormAsk ? 1 : 0;
        SquareBox.SelectedIndex = Current.SquareSign ? 0 : 1;
        // Clamped because the list has four entries; for example, 5 decimals shows "0.000" and is
        // stored back as 3.
        AreaDecimalsBox.SelectedIndex = Math.Clamp(Current.AreaDecimals, 0, 3);

        // Text heights (mm); a 0 falls back to the dialog default.
        NumberHeight.Value = Current.NumberMm > 0 ? (decimal)Current.NumberMm : (decimal)Heights.LotNumber;
        // A stored 0 means "use the default", so the box shows Heights.LotArea; Value turns that
        // same default back into 0.
        AreaHeight.Value = Current.AreaMm > 0 ? (decimal)Current.AreaMm : (decimal)Heights.LotArea;
        SideHeight.Value = Current.SideMm > 0 ? (decimal)Current.SideMm : (decimal)Heights.LotSides;

        // A colour code missing from the palette shows as BYLAYER (index 0), and the next Changed
        // stores 0.
        NumberColor.SelectedIndex = Math.Max(0, Array.FindIndex(Colors, c => c.Color == Current.NumberColor));
        AreaColor.SelectedIndex = Math.Max(0, Array.FindIndex(Colors, c => c.Color == Current.AreaColor));

        SidesBox.IsChecked = Current.Sides;
        SideDecimalsBox.SelectedIndex = Math.Clamp(Current.SideDecimals, 0, 3);
        UnitsBox.IsChecked = Current.SideUnit;
        PerSideBox.SelectedIndex = Current.SharedOnce ? 0 : 1;

        AreaBox.IsEnabled = PerimeterBox.IsEnabled = !configurable;
        QuadraBox.IsEnabled = !configurable && kind != Strings.ReurbDeedStyleA001;
        OccupantBox.IsEnabled = kind == Strings.ReurbDeedStyleP2;

        // The quadra-form row only applies to the quadra style.
        QuadraFormRow.IsVisible = kind == Strings.ReurbDeedStyleA001;

        SquareBox.IsEnabled = AreaDecimalsBox.IsEnabled = AreaHeight.IsEnabled = AreaColor.IsEnabled = !configurable;
        // The side-length controls follow the stored Sides flag, not the checkbox, which Sync has
        // just set to the same value anyway.
        UnitsBox.IsEnabled = SideDecimalsBox.IsEnabled = SideHeight.IsEnabled = PerSideBox.IsEnabled = Current.Sides;

        // Highlight the selected style's card.
        foreach (var (k, (border, _)) in Cards)
        {
            // The selected card gets the Card_Selected class and an accent border bound to the
            // theme; the others get a transparent border.
            border.Classes.Set(UI.Card_Selected, k == kind);
            if (k == kind)
            {
                border.Bind(Border.BorderBrushProperty, border.GetResourceObservable(ThemeRes.Accent));
            }
            else
            {
                border.BorderBrush = Brushes.Transparent;
            }
        }

        // One hint for occupant labels, another otherwise.
        HintText.Text = Current.Occupant && kind == Strings.ReurbDeedStyleP2 ? Strings.ReurbStyleKeptVerbatim : Strings.ReurbStyleAreaNotedNote;

        Syncing = false;
    }

    /// <summary>The user changed a checkbox, list or height: reads the panel back into the style and refreshes.</summary>
    private void Changed()
    {
        if (Syncing)
        {
            return;
        }

        // The kind is taken before the writes below, so the quadra rule uses the kind the panel
        // was last synced for.
        var kind = Current.ToStyle().Kind;
        Current.Area = AreaBox.IsChecked == true;
        Current.Perimeter = PerimeterBox.IsChecked == true;
        // For ReurbDeedStyleA001 the box is forced checked and disabled, so reading it would
        // overwrite the stored Quadra with true.
        if (kind != Strings.ReurbDeedStyleA001)
        {
            Current.Quadra = QuadraBox.IsChecked == true;
        }

        Current.Occupant = OccupantBox.IsChecked == true;
        Current.ZeroPad = ZeroPadBox.IsChecked == true;
        Current.QuadraForm = QuadraFormBox.SelectedIndex == 1 ? Strings.ReurbQuadraFormAsk : Strings.ReurbQuadraFormKeep;
        Current.SquareSign = SquareBox.SelectedIndex != 1;
        // Math.Max turns a cleared selection (-1) into 0 decimals.
        Current.AreaDecimals = Math.Max(0, AreaDecimalsBox.SelectedIndex);

        Current.NumberMm = Value(NumberHeight, Heights.LotNumber);
        Current.AreaMm = Value(AreaHeight, Heights.LotArea);
        Current.SideMm = Value(SideHeight, Heights.LotSides);

        // Clamping maps a cleared selection to BYLAYER; a valid index picks the palette code, for
        // example index 9 stores 30.
        Current.NumberColor = Colors[Math.Clamp(NumberColor.SelectedIndex, 0, Colors.Length - 1)].Color;
        Current.AreaColor = Colors[Math.Clamp(AreaColor.SelectedIndex, 0, Colors.Length - 1)].Color;
        Current.Sides = SidesBox.IsChecked == true;
        Current.SideDecimals = Math.Max(0, SideDecimalsBox.SelectedIndex);
        Current.SideUnit = UnitsBox.IsChecked == true;
        Current.SharedOnce = PerSideBox.SelectedIndex != 1;

        // Resyncing applies the enable, visible and highlight rules that depend on the values just
        // stored.
        Sync();
        RenderPreviews();
    }

    /// <summary>A height from its NumericUpDown; back at the dialog default (within 0.005 mm) it stays 0, so later default changes keep applying.</summary>
    private static double Value(NumericUpDown d, double fallback)
    {
        // An empty box counts as the fallback, so it yields 0.
        var mm = (double)(d.Value ?? (decimal)fallback);
        // With a fallback of 2.5, a box reading 2.503 differs by 0.003 and returns 0, while 3.147
        // returns 3.15.
        return Math.Abs(mm - fallback) < 0.005 ? 0 : Math.Round(mm, 2);
    }

    /// <summary>Re-draws every preview from the current style and theme (own for the active card, its kind for the others).</summary>
    private void RenderPreviews()
    {
        // The old bitmaps are disposed before new ones are made, so each card holds exactly one
        // live bitmap after a refresh.
        foreach (var b in Bitmaps)
        {
            b.Dispose();
        }
        Bitmaps.Clear();

        var theme = PreviewTheme();
        // Renders at the screen's scaling so the bitmaps stay sharp; 1 is used when no top level
        // is found.
        var dpi = (float)(TopLevel.GetTopLevel(this)?.RenderScaling ?? 1);
        var kind = Current.ToStyle().Kind;
        foreach (var (k, (_, image)) in Cards)
        {
            // The active card passes null so it draws Current as it is; each other card passes its
            // own kind to show how Current would look as that kind.
            var png = ReurbLabelPreview.Png(Current, Measurer, (float)CardLabelWidth, (float)PreviewImageHeight, theme, dpi, k == kind ? null : k);
            // The stream lasts for one iteration only; the Bitmap built from it is kept in Bitmaps
            // until the next refresh.
            using var stream = new MemoryStream(png);
            var bmp = new Bitmap(stream);
            Bitmaps.Add(bmp);
            image.Source = bmp;
        }
    }

    /// <summary>
    /// Four theme resources become the preview's paper, ink, dim and warning colours, each falling
    /// back to ReurbConfrontantPreview.LightTheme, plus a dark-theme flag.
    /// </summary>
    private ReurbPreviewTheme PreviewTheme()
    {
        var d = ReurbConfrontantPreview.LightTheme;
        return new ReurbPreviewTheme(
            Res(ThemeRes.CardBg, d.Paper), Res(ThemeRes.RowEnabled, d.Ink),
            Res(ThemeRes.DockToken, d.Dim), Res(ThemeRes.Warning, d.Warn), AppThemes.IsDark(ActualThemeVariant));
    }

    /// <summary>A themed preview colour (SkiaSharp), else its fixed default.</summary>
    private SkiaSharp.SKColor Res(string key, SkiaSharp.SKColor fallback) =>
        this.TryFindResource(key, ActualThemeVariant, out var value) && value is Color c ? new(c.R, c.G, c.B, c.A) : fallback;

    /// <summary>A height box: mm, one decimal, 0.8-12 in 0.1 steps, no spinner.</summary>
    private static NumericUpDown HeightBox(string name) =>
        new()
        {
            Name = name,
            Minimum = 0.8m,
            Maximum = 12m,
            Increment = 0.1m,
            FormatString = "F1",
            ShowButtonSpinner = false,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };

    /// <summary>A labelled section field with its optional unit and width.</summary>
    private static Row Field(Control field, string label, string? unit = null, double width = 0) =>
        new(field, label, unit, width);

    /// <summary>A section field with its optional label and unit; Parts collects what the section added for it, so IsVisible shows/hides them together.</summary>
    private sealed record Row(Control Field, string? Label = null, string? Unit = null, double Width = 0)
    {
        /// <summary>
        /// Filled by Section; setting IsVisible before the Row has gone through Section changes
        /// nothing.
        /// </summary>
        public List<Control> Parts { get; } = [];

        public bool IsVisible
        {
            set
            {
                foreach (var c in Parts)
                {
                    c.IsVisible = value;
                }
            }
        }
    }

    /// <summary>One section: a title with its description over a two-column field grid; a Row gets a label (with its unit), a bare control spans the line.</summary>
    private static SectionHeader Section(string title, string description, params object[] rows)
    {
        var grid = new FieldGrid(2) { RowSpacing = 4 };
        // Bare controls are wrapped in a label-less Row; an argument that is neither a Row nor a
        // Control throws InvalidCastException.
        foreach (var r in rows.Select(o => o as Row ?? new Row((Control)o)))
        {
            r.Parts.Add(r.Field);
            if (r.Label == null)
            {
                r.Field.VerticalAlignment = VerticalAlignment.Center;
                grid.AddFull(r.Field);
            }
            else
            {
                // An explicit width wins; otherwise numeric boxes get 110 and other fields 150.
                r.Field.Width = r.Width > 0 ? r.Width : r.Field is NumericUpDown ? 110 : 150;
                // The label part that grid.Add returns joins Parts, so IsVisible hides the label
                // with its field.
                r.Parts.Add(grid.Add(r.Unit == null ? r.Label : r.Label + Strings.Space + r.Unit + Strings.OpenParen, r.Field));
            }
        }
        return new SectionHeader(Strings.NationalReurbSubsection, title, description, null, grid, true) { VerticalAlignment = VerticalAlignment.Top };
    }
}
