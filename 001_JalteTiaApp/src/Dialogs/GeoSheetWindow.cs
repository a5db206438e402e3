/*
 * Implements a dialog for laying out a property plan's title-block sheets: sheet format,
 * orientation, scale, gleba, stamp model, print mode, extra marks and a property-info block. Every
 * control change calls UpdatePreview, which rebuilds a GeoSheetOptions record from the controls,
 * passes it to the planner delegate given to the constructor, and shows the resulting plan as a
 * summary, notes and one thumbnail per sheet. The constructor sets the loading flag while it fills
 * the controls, so the many selection and checkbox assignments there do not run the planner on a
 * half-built window. The caller reads Plan or Options once the window closes with true, and
 * CanApply is false whenever the last planner call threw.
 */
namespace JalteTia.App.Dialogs;

using Avalonia;
using Avalonia.Controls;
using System.Collections.Generic;
using System;
using JalteTia.App.Editors;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using JalteTia.Assistant.Engineering;
using Avalonia.Media;
using JalteTia.App.Controls;
using JalteTia.Core.Geometry;
using System.Linq;
using JalteTia.Core.Model;
using JalteTia.Rendering;

/// <summary>The title-block sheet dialog: sheet format, orientation, scale, gleba and stamp model,
/// with a preview of the computed sheets. It is purely visual: building the blocks happens when it
/// is accepted. Custom sheet size is in mm.</summary>
public sealed partial class GeoSheetWindow : UmbrellaWindow
{
    /// <summary>
    /// Key under which this dialog is identified to callers; the class itself never reads it.
    /// </summary>
    public const string DialogKey = "PlantaDoImovel";

    /// <summary>
    /// Thumbnail box in pixels; 300 by 212 is close to the √2 proportion of A-series sheets.
    /// </summary>
    private const double ThumbnailWidth = 300;
    private const double ThumbnailHeight = 212;
    /// <summary>
    /// Turns the current options into a plan; it may throw InvalidOperationException or
    /// ArgumentException, which UpdatePreview shows as a note instead of a plan.
    /// </summary>
    private readonly Func<GeoSheetOptions, GeoSheetPlan> planSheets;

    /// <summary>
    /// Outlines handed unchanged to every thumbnail so each sheet preview can draw them.
    /// </summary>
    private readonly IReadOnlyList<IReadOnlyList<Vector3d>> sheetOutlines;

    /// <summary>
    /// Item i of the scale combo maps to entry i − 1 here, because item 0 is the automatic entry
    /// that means scale 0.
    /// </summary>
    private readonly List<int> availableScales; // available scales, ascending

    /// <summary>
    /// Gleba names in the same order as the gleba combo, which has one extra leading entry meaning
    /// all glebas.
    /// </summary>
    private readonly IReadOnlyList<string> glebaNames;

    private readonly ComboBox formatBox;

    private readonly ComboBox orientationBox;

    private readonly ComboBox scaleBox;

    private readonly ComboBox glebaBox;

    private readonly ComboBox stampModelBox;

    /// <summary>
    /// Stamp models in the same order as the stamp combo, so a combo index is also an index into
    /// this list.
    /// </summary>
    private readonly IReadOnlyList<GeoStampModel> stampModelList;

    private readonly NumericUpDown widthBox;

    private readonly NumericUpDown heightBox;

    private readonly StackPanel customSizePanel;

    private readonly WrapPanel thumbnailPanel;

    private readonly TextBlock summaryBlock;

    private readonly TextBlock notesBlock;

    /// <summary>
    /// Block settings carried over from the initial options; Options copies it and replaces only
    /// the Enabled kinds.
    /// </summary>
    private readonly GeoBlockOptions blockOptions;

    private readonly ComboBox printModeBox;

    private readonly WindowColorBox infoColorBox;

    private readonly TextBox infoModelBox;

    /// <summary>
    /// Base record for Options, so any field the dialog has no control for keeps its initial value.
    /// </summary>
    private readonly GeoSheetOptions initialOptions;

    private readonly SectionHeader infoSection;

    /// <summary>
    /// True only while the constructor fills the controls; UpdatePreview returns at once while it
    /// is set.
    /// </summary>
    private bool loading;

    // The block toggles by kind, the fold-mark, grid reference, signature-guide, limit-mark and info
    // toggles, and the Ok button.
    private readonly Dictionary<GeoBlockKind, CheckBox> blockBoxes;
    private readonly CheckBox foldMarksBox;
    private readonly CheckBox gridReferenceBox;
    private readonly CheckBox signatureGuidesBox;
    private readonly CheckBox limitMarksBox;
    private readonly CheckBox infoBox;
    private readonly Button okButton;


    /// <summary>Reference-grid toggle tooltip.</summary>
    public const string GridTip =
        "Folha ABNT com referência por malha: campos de 50 mm a partir do centro, letras A, B, C… (sem I e O) nos lados e números 1, 2, 3… em cima e embaixo, e marcas de centro (NBR 16752)";

    /// <summary>Confrontant-change step marks protruding beyond the boundary (toggle).</summary>
    public const string LimitMarksTip =
        "Traço curto para fora do imóvel em cada vértice onde o confrontante muda (na bissetriz do ângulo), com o comprimento das Opções › Georreferenciamento; vale no Modelo e na planta";

    /// <summary>Gov.br-signature area guides (toggle).</summary>
    public const string GuidesTip = "Guia tracejada \"Assinatura gov.br\" nas áreas de assinatura do carimbo: aparece na tela e no PDF de revisão (PDFREVISAO), nunca na plotagem final nem no PDF a assinar";

    /// <summary>
    /// Last plan from the planner, or null after the planner threw.
    /// </summary>
    private GeoSheetPlan currentPlan;

    /// <summary>
    /// Parameterless form for designers and tests: its planner always throws
    /// InvalidOperationException, so the window opens with the error text in the notes and Ok
    /// disabled.
    /// </summary>
    public GeoSheetWindow() : this(new GeoSheetOptions(AppStrings.Xf, null, 0, 0, 0, null, null), _ => throw new InvalidOperationException(AppStrings.D), GeoSheet.DefaultScales, Array.Empty<string>(), Array.Empty<IReadOnlyList<Vector3d>>(), false) {
    }

    /// <summary>
    /// Builds the controls first, then sets loading, stores the inputs and fills selections from
    /// initial, and only at the end clears loading and runs one preview.
    /// </summary>
    public GeoSheetWindow(
        GeoSheetOptions initial,
        Func<GeoSheetOptions, GeoSheetPlan> planner,
        IReadOnlyList<int> scales,
        IReadOnlyList<string> glebas,
        IReadOnlyList<IReadOnlyList<Vector3d>> outlines,
        bool edit,
        IReadOnlyList<GeoStampModel>? stampModels = null) {
        this.formatBox = CreateComboBox(AppStrings.Wj);
        this.orientationBox = CreateComboBox(AppStrings.Sd);
        this.scaleBox = CreateComboBox(AppStrings.Pi);
        this.glebaBox = CreateComboBox(AppStrings.Ri);
        this.stampModelBox = CreateComboBox(AppStrings.Ii);
        this.widthBox = CreateSizeBox(AppStrings.Hf);
        this.heightBox = CreateSizeBox(AppStrings.Qd);
        WrapPanel thumbnails = new() { Name = AppStrings.Oi, Orientation = Orientation.Horizontal };
        this.thumbnailPanel = thumbnails;
        TextBlock summary = new() { Name = AppStrings.SummaryName, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.SemiBold };
        this.summaryBlock = summary;
        TextBlock notes = new() { Name = AppStrings.Kk, TextWrapping = TextWrapping.Wrap };
        notes.Classes.Add(AppStrings.PO);
        this.notesBlock = notes;
        this.blockBoxes = new Dictionary<GeoBlockKind, CheckBox>();
        CheckBox foldMarks = new() { Name = AppStrings.Mo, Content = AppStrings.Rg, Margin = new Thickness(0, 0, 14, 0) };
        this.foldMarksBox = foldMarks;
        CheckBox gridReference = new() { Name = AppStrings.Ul, Content = AppStrings.KK, Margin = new Thickness(0, 0, 14, 0) };
        this.gridReferenceBox = gridReference;
        CheckBox signatureGuides = new() { Name = AppStrings.Gs, Content = AppStrings.Cl, Margin = new Thickness(0, 0, 14, 0) };
        this.signatureGuidesBox = signatureGuides;
        CheckBox limitMarks = new() { Name = AppStrings.SJ, Content = AppStrings.Kj, Margin = new Thickness(0, 0, 14, 0) };
        this.limitMarksBox = limitMarks;
        ComboBox printMode = new() { Name = AppStrings.PrintModeName, ItemsSource = PrintModes, MinWidth = 180 };
        this.printModeBox = printMode;
        CheckBox info = new() { Name = AppStrings.InfoName, Content = AppStrings.Fo, Margin = new Thickness(0, 0, 14, 0) };
        this.infoBox = info;
        this.infoColorBox = new WindowColorBox(AppStrings.InfoColorName) { Default = WindowColor.FromAci(1), DefaultLabel = AppStrings.InfoColorDefault, Width = 200 };
        TextBox infoModel = new() { Name = AppStrings.InfoModelName, AcceptsReturn = true, TextWrapping = TextWrapping.NoWrap, MinHeight = 96, Width = 420 };
        this.infoModelBox = infoModel;
        // Set before any SelectedIndex or IsChecked assignment below, since those raise the events
        // wired to UpdatePreview.
        this.loading = true;
        this.planSheets = planner;
        this.initialOptions = initial;
        // With no explicit list the models come from GeoStampModels.Available(null).
        this.stampModelList = stampModels ?? GeoStampModels.Available(null);
        this.sheetOutlines = outlines;
        this.glebaNames = glebas;
        // Adds the initial scale even if it is not a standard one, drops non-positive values and
        // duplicates, and sorts ascending; for scales 500 and 1000 with an initial 750 the list is
        // 500, 750, 1000.
        this.availableScales = scales.Append(initial.Scale).Where(s => s > 0).Distinct().Order().ToList();
        this.Name = AppStrings.GeoSheetName;
        this.Title = edit ? AppStrings.EditGeoSheetTitle : AppStrings.NewGeoSheetTitle;
        this.HelpCommand = AppStrings.GeoSheetHelp;
        this.Width = 900;
        this.Height = 480;
        this.AllowMaximize = true;
        this.ShowInTaskbar = false;
        this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Items are the automatic label, then every ABNT series name in order, then the custom
        // label, so the custom entry sits at Series.Count + 1.
        this.formatBox.ItemsSource = new List<string> { AppStrings.AutoFormatLabel }.Concat(AbntSheet.Series.Select(x => x.Name)).Append(AppStrings.CustomFormatLabel).ToList();
        // Automatic format selects 0, a known series name its series position plus one, a custom
        // format the last item, and any other name falls back to automatic.
        this.formatBox.SelectedIndex = initial.AutoFormat
                                ? 0
                                : AbntSheet.Named(initial.Format) is { } sheet
                                    ? AbntSheet.Series.ToList().IndexOf(sheet) + 1
                                    : GeoSheet.IsCustom(initial.Format) ? AbntSheet.Series.Count + 1 : 0;
        this.orientationBox.ItemsSource = new[] { AppStrings.Pk, AppStrings.JY, AppStrings.Jf };
        // Index 1 means landscape, 2 portrait and 0 leaves it to the planner, matching the
        // Landscape property.
        this.orientationBox.SelectedIndex = initial.Landscape is true ? 1 : initial.Landscape is false ? 2 : 0;
        this.scaleBox.ItemsSource = new[] { AppStrings.Pk }.Concat(this.availableScales.Select(b => AppStrings.En + ProjectScale.Format(b))).ToList();
        // A positive initial scale is always present in availableScales because of the Append
        // above, so IndexOf never returns −1 here.
        this.scaleBox.SelectedIndex = initial.Scale > 0 ? this.availableScales.IndexOf(initial.Scale) + 1 : 0;
        this.glebaBox.ItemsSource = new[] { AppStrings.ND }.Concat(glebas).ToList();
        // Preselects a gleba only when exactly one is given and it is found in the list; none,
        // several or an unknown name select the all-glebas entry.
        this.glebaBox.SelectedIndex = initial.Glebas is { Count: 1 } one && glebas.ToList().IndexOf(one[0]) is var sel && sel >= 0 ? sel + 1 : 0;
        this.stampModelBox.ItemsSource = this.stampModelList.Select(b => b.Name).ToList();
        // Falls back to the user default model id when initial has none; an id not in the list
        // gives −1, which Math.Max turns into the first model.
        this.stampModelBox.SelectedIndex = Math.Max(0, this.stampModelList.ToList().FindIndex(m => m.Id == (initial.StampModel ?? GeoStampModels.UserDefault)));
        // Non-positive custom sizes show 500 × 700 mm instead; the box limits set in CreateSizeBox
        // still apply.
        this.widthBox.Value = (decimal)(initial.CustomWidth > 0 ? initial.CustomWidth : 500);
        this.heightBox.Value = (decimal)(initial.CustomHeight > 0 ? initial.CustomHeight : 700);
        // W × H on the same row.
        StackPanel customSize = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        customSize.Children.Add(this.widthBox);
        customSize.Children.Add(new TextBlock { Text = AppStrings.Gh, VerticalAlignment = VerticalAlignment.Center });
        customSize.Children.Add(this.heightBox);
        customSize.Children.Add(new TextBlock { Text = AppStrings.Millimetres, VerticalAlignment = VerticalAlignment.Center });
        this.customSizePanel = customSize;

        // Wired before the later selections are made, which is harmless only because loading is
        // still true.
        foreach (ComboBox cb in new[] { this.formatBox, this.orientationBox, this.scaleBox, this.glebaBox, this.stampModelBox }) cb.SelectionChanged += (_, _) => this.UpdatePreview();
        this.widthBox.ValueChanged += (_, _) => this.UpdatePreview();
        this.heightBox.ValueChanged += (_, _) => this.UpdatePreview();

        // A null initial Blocks gets default block options, whose Has decides each checkbox's
        // first state.
        this.blockOptions = initial.Blocks ?? new GeoBlockOptions();
        WrapPanel toggles = new WrapPanel { Orientation = Orientation.Horizontal };
        // Each checkbox shows or hides one panel.
        foreach (GeoBlockKind kind in GeoSheetBlocks.Kinds) {
            CheckBox box = new() {
                Name = AppStrings.LD + GeoSheetBlocks.Key(kind),
                Content = GeoSheetBlocks.Label(kind),
                IsChecked = this.blockOptions.Has(kind),
                Margin = new Thickness(0, 0, 14, 0)
            };
            box.IsCheckedChanged += (_, _) => this.UpdatePreview();
            this.blockBoxes[kind] = box;
            toggles.Children.Add(box);
        }
        this.foldMarksBox.IsChecked = initial.FoldMarks;
        ToolTip.SetTip(this.foldMarksBox, AppStrings.oW);
        this.foldMarksBox.IsCheckedChanged += (_, _) => this.UpdatePreview();
        toggles.Children.Add(this.foldMarksBox);
        this.gridReferenceBox.IsChecked = initial.GridReference;
        ToolTip.SetTip(this.gridReferenceBox, AppStrings.PM);
        this.gridReferenceBox.IsCheckedChanged += (_, _) => this.UpdatePreview();
        toggles.Children.Add(this.gridReferenceBox);
        // No change handler is attached to the signature-guide and limit-mark boxes; their state
        // is read only when Options is built.
        this.signatureGuidesBox.IsChecked = initial.SignatureGuides;
        ToolTip.SetTip(this.signatureGuidesBox, AppStrings.RQ);
        toggles.Children.Add(this.signatureGuidesBox);
        this.limitMarksBox.IsChecked = initial.LimitMarks;
        ToolTip.SetTip(this.limitMarksBox, AppStrings.oV);
        toggles.Children.Add(this.limitMarksBox);

        // Info toggle goes first in the row.
        this.infoBox.IsChecked = initial.Info;
        ToolTip.SetTip(this.infoBox, AppStrings.Pf);
        // Inserted at position 0 after the other toggles were added, so it leads the row.
        toggles.Children.Insert(0, this.infoBox);
        // Sets the colour before ColorChanged is subscribed, and loading is still true either way.
        this.SetInfoColor(initial.InfoColor);
        // An empty model shows the default text AppStrings.Q, which InfoModelText later maps back
        // to null.
        this.infoModelBox.Text = initial.InfoModel ?? AppStrings.Q;
        this.infoBox.IsCheckedChanged += (_, _) => this.UpdatePreview();
        this.infoColorBox.ColorChanged += (_, _) => this.UpdatePreview();
        this.infoModelBox.TextChanged += (_, _) => this.UpdatePreview();

        FieldGrid infoGrid = new FieldGrid(2);
        infoGrid.Add(AppStrings.Th, this.infoColorBox, AppStrings.GZA, AppStrings.Jg);
        infoGrid.Add(AppStrings.Ly, this.infoModelBox, AppStrings.BbR, AppStrings.Nh);
        // Lists the template variables the info model accepts, each wrapped in AppStrings.Cj and
        // AppStrings.Kd, joined with commas.
        infoGrid.Add(string.Empty, new TextBlock {
            Name = AppStrings.Nc,
            Text = AppStrings.Ok + string.Join(", ", GeoPropertyInfo.Variables.Select(v => AppStrings.Cj + v + AppStrings.Kd)),
            TextWrapping = TextWrapping.Wrap,
            Classes = { AppStrings.N }
        });
        // The Ok caption depends on whether an existing sheet is being edited or a new one
        // created.
        DialogFooter footer = new(edit ? AppStrings.Applies : AppStrings.Criar);
        this.okButton = footer.Ok;
        this.okButton.Name = AppStrings.OkName;
        // Closes with true for Ok and false for Cancel; the caller reads Plan and Options after a
        // true result.
        this.okButton.Click += (_, _) => this.Close(true);
        footer.Cancel.Name = AppStrings.AC;
        footer.Cancel.Click += (_, _) => this.Close(false);

        ToolTip.SetTip(this.formatBox, AppStrings.SJV);
        FieldGrid sheetGrid = new FieldGrid(2);
        sheetGrid.Add(AppStrings.Sg, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { this.formatBox, this.customSizePanel } }, AppStrings.PlanoA2ESC, AppStrings.Sc);
        sheetGrid.Add(AppStrings.Ra, this.orientationBox, AppStrings.Retrato, AppStrings.NC);
        sheetGrid.Add(AppStrings.Um, this.scaleBox, AppStrings.Planta, AppStrings.RS);
        // Multiple glebas: pick one, or all.
        if (glebas.Count > 1) sheetGrid.Add(AppStrings.UO, this.glebaBox, AppStrings.Ck, AppStrings.PB);
        sheetGrid.Add(AppStrings.Is, this.stampModelBox, AppStrings.MF, AppStrings.Ov);
        // Print mode index 1 is monochrome and 0 coloured, in the order of PrintModes.
        this.printModeBox.SelectedIndex = initial.Monochrome ? 1 : 0;
        this.printModeBox.SelectionChanged += (_, _) => this.UpdatePreview();
        sheetGrid.Add(AppStrings.AD, this.printModeBox, AppStrings.Gn, AppStrings.PC);
        StackPanel resultPanel = new StackPanel { Spacing = 4, Children = { this.summaryBlock, this.notesBlock } };
        // Kept in a field so ShowInfo and InfoExpanded can reach it; unlike the other sections it
        // is not created expanded.
        this.infoSection = new SectionHeader(AppStrings.Oj, AppStrings.Format, AppStrings.Fo, AppStrings.Ck, infoGrid) { HelpTopic = AppStrings.Fo };
        StackPanel sections = new StackPanel {
            Children = {
                new SectionHeader(AppStrings.Oj, AppStrings.Model, AppStrings.Fk, AppStrings.AH, sheetGrid, expanded: true) { HelpTopic = AppStrings.Bv },
                new SectionHeader(AppStrings.Oj, AppStrings.Extra, AppStrings.Fc, AppStrings.Ay, toggles, expanded: true) { HelpTopic = AppStrings.Bv },
                this.infoSection,
                new SectionHeader(AppStrings.Oj, AppStrings.Tipo, AppStrings.Fe, AppStrings.BbR, resultPanel, expanded: true) { HelpTopic = AppStrings.Bv }
            }
        };

        ScrollViewer previewScroll = new ScrollViewer { Content = this.thumbnailPanel, Width = 330, Margin = new Thickness(8) };
        // Sections scroll in column 0 and the thumbnails in column 1.
        Grid body = new Grid { ColumnDefinitions = new ColumnDefinitions(AppStrings.BN) };
        body.Children.Add(new ScrollViewer { Content = sections });
        Grid.SetColumn(previewScroll, 1);
        body.Children.Add(previewScroll);
        DockPanel root = new DockPanel();
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(body);
        this.Content = root;
        // Clearing the flag and then previewing once gives the first plan, summary and thumbnails.
        this.loading = false;
        this.UpdatePreview();
    }

    /// <summary>
    /// Null while the current options cannot be planned; the setter is used only by UpdatePreview.
    /// </summary>
    public GeoSheetPlan Plan { get => this.currentPlan; private set => this.currentPlan = value; }

    /// <summary>Summary shown under the preview.</summary>
    public string SummaryText => this.summaryBlock.Text ?? string.Empty;

    /// <summary>Notes/warnings.</summary>
    public string NotesText => this.notesBlock.Text ?? string.Empty;

    /// <summary>
    /// Tracks the last preview: true after a successful plan, false after the planner threw.
    /// </summary>
    public bool CanApply => this.okButton.IsEnabled;

    /// <summary>How many sheet thumbnails the preview shows (one per computed sheet).</summary>
    public int Thumbnails => this.thumbnailPanel.Children.Count;

    /// <summary>AbntSheet series name, or custom; reads the dropdown (first item = auto).</summary>
    public string Format {
        // Index 0 (or nothing selected) reads as AppStrings.Xf, series items read as their ABNT
        // name, and the last item reads as AppStrings.Li, the value UpdatePreview compares against
        // to show the size boxes.
        get => this.formatBox.SelectedIndex <= 0 ? AppStrings.Xf
            : this.formatBox.SelectedIndex <= AbntSheet.Series.Count ? AbntSheet.Series[this.formatBox.SelectedIndex - 1].Name
            : AppStrings.Li;
        // Matches AppStrings.Xf ignoring case; any name that is neither that nor an ABNT series
        // selects the custom entry.
        set => this.formatBox.SelectedIndex = string.Equals(value, AppStrings.Xf, StringComparison.OrdinalIgnoreCase)
            ? 0
            : AbntSheet.Named(value) is { } sheet ? AbntSheet.Series.ToList().IndexOf(sheet) + 1 : AbntSheet.Series.Count + 1;
    }

    /// <summary>
    /// Inverse mappings of the orientation combo: null stands for the automatic entry.
    /// </summary>
    public bool? Landscape { get => this.orientationBox.SelectedIndex switch { 1 => true, 2 => false, _ => null }; set => this.orientationBox.SelectedIndex = value switch { true => 1, false => 2, _ => 0 }; }

    public int Scale {
        // Index 0 reads as scale 0; any other index i reads availableScales[i − 1].
        get => this.scaleBox.SelectedIndex <= 0 ? 0 : this.availableScales[this.scaleBox.SelectedIndex - 1];
        // Values not in availableScales select the automatic entry, since the setter cannot add
        // new scales.
        set => this.scaleBox.SelectedIndex = value > 0 && this.availableScales.IndexOf(value) is var i && i >= 0 ? i + 1 : 0;
    }

    /// <summary>The chosen options ("glebas" null = all; format "custom" adds W/H).</summary>
    public GeoSheetOptions Options => this.initialOptions with {
        Format = this.Format,
        Landscape = this.Landscape,
        Scale = this.Scale,
        CustomWidth = (double)(this.widthBox.Value ?? 0),
        CustomHeight = (double)(this.heightBox.Value ?? 0),
        Glebas = this.glebaBox.SelectedIndex > 0 && this.glebaBox.SelectedIndex <= this.glebaNames.Count ? [this.glebaNames[this.glebaBox.SelectedIndex - 1]] : null,
        StampModel = this.StampModel,
        Blocks = this.blockOptions with { Enabled = [.. GeoSheetBlocks.Kinds.Where(this.IsBlockChecked)] },
        FoldMarks = this.foldMarksBox.IsChecked == true,
        GridReference = this.gridReferenceBox.IsChecked == true,
        SignatureGuides = this.signatureGuidesBox.IsChecked == true,
        Monochrome = this.printModeBox.SelectedIndex == 1,
        LimitMarks = this.limitMarksBox.IsChecked == true,
        Info = this.infoBox.IsChecked == true,
        InfoColor = GeoTextStylesEditor.ColorText(this.infoColorBox),
        InfoModel = this.InfoModelText,
        Positions = null
    };

    /// <summary>Info model text, or null for the default when empty/unchanged.</summary>
    private string? InfoModelText {
        // Removes every AppStrings.Nz occurrence and trims; an empty result or the default text
        // AppStrings.Q gives null, so an untouched model is stored as the default.
        get {
            string text = (this.infoModelBox.Text ?? string.Empty).Replace(AppStrings.Nz, string.Empty, StringComparison.Ordinal).Trim();
            return text.Length > 0 && text != AppStrings.Q ? text : null;
        }
    }

    /// <summary>Expands the info section.</summary>
    public void ShowInfo() => this.infoSection.IsExpanded = true;

    public bool InfoExpanded => this.infoSection.IsExpanded;

    /// <summary>Turns info on or off; optionally sets its colour and model.</summary>
    public void SetInfo(bool on, string? color = null, string? model = null) {
        // The checkbox and text changes raise their own preview updates through the events wired
        // in the constructor; the colour branch asks for one explicitly.
        this.infoBox.IsChecked = on;
        if (color is not null) { this.SetInfoColor(color); this.UpdatePreview(); }
        if (model is not null) this.infoModelBox.Text = model;
    }

    /// <summary>Info colour from a colour string; null/empty sets the info default.</summary>
    private void SetInfoColor(string? d) {
        // Blank or whitespace shows the colour box's default instead of parsing.
        if (string.IsNullOrWhiteSpace(d)) { this.infoColorBox.ShowDefault(); return; }
        JalteTia.Core.Colors.CadColor band = GeoPropertyInfo.BandColor(d);
        // True colours are copied as RGB; any other colour method is shown by its ACI index.
        this.infoColorBox.Color = band.Method == JalteTia.Core.Colors.ColorMethod.TrueColor
            ? WindowColor.FromRgb(band.Rgb.R, band.Rgb.G, band.Rgb.B)
            : WindowColor.FromAci((int)band.Index);
    }

    /// <summary>Fold marks on or off (toggle).</summary>
    public void SetFoldMarks(bool on) => this.foldMarksBox.IsChecked = on;

    /// <summary>Reference grid on or off (toggle).</summary>
    public void SetGridReference(bool on) => this.gridReferenceBox.IsChecked = on;

    /// <summary>Gov.br-signature guides on or off (toggle).</summary>
    public void SetSignatureGuides(bool on) => this.signatureGuidesBox.IsChecked = on;

    /// <summary>Confrontant-change marks on or off (toggle).</summary>
    public void SetLimitMarks(bool on) => this.limitMarksBox.IsChecked = on;

    /// <summary>Monochrome print (no colours) or coloured.</summary>
    public bool Monochrome { get => this.printModeBox.SelectedIndex == 1; set => this.printModeBox.SelectedIndex = value ? 1 : 0; }

    /// <summary>Turn one panel on or off.</summary>
    public void SetBlock(GeoBlockKind kind, bool on) => this.blockBoxes[kind].IsChecked = on;

    public string? StampModel {
        // Out-of-range or missing selection reads as null.
        get => this.stampModelBox.SelectedIndex >= 0 && this.stampModelBox.SelectedIndex < this.stampModelList.Count ? this.stampModelList[this.stampModelBox.SelectedIndex].Id : null;
        // An unknown or null id selects the first model rather than leaving the combo empty.
        set => this.stampModelBox.SelectedIndex = Math.Max(0, this.stampModelList.ToList().FindIndex(m => m.Id == value));
    }

    /// <summary>
    /// Rebuilds the whole preview from the current controls; called from every wired change event
    /// and once at the end of construction.
    /// </summary>
    private void UpdatePreview() {
        if (this.loading) {
            return;
        }

        // Width and height boxes are shown only while the custom entry is selected.
        this.customSizePanel.IsVisible = this.Format == AppStrings.Li;
        // Cleared first, so a failing plan leaves no thumbnails from the previous one.
        this.thumbnailPanel.Children.Clear();
        GeoSheetPlan plan;
        // Only InvalidOperationException and ArgumentException are caught; any other exception
        // from the planner propagates out of the event handler.
        try { this.Plan = this.planSheets(this.Options); plan = this.Plan; }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException) {
            // On failure the message goes to the notes, the summary is blanked and Ok is disabled
            // until a later change produces a plan.
            this.Plan = null;
            this.summaryBlock.Text = string.Empty;
            this.notesBlock.Text = e.Message;
            this.okButton.IsEnabled = false;
            return;
        }

        // Tests the options inside the plan, so the extra text AppStrings.hB appears whenever
        // automatic format or automatic scale was involved.
        this.summaryBlock.Text = plan.Summary + (plan.Options.AutoFormat || plan.Options.Scale == 0 ? AppStrings.hB
                                                            : string.Empty);
        // With warnings, warnings then notes are joined by AppStrings.BM and nothing is appended;
        // without warnings, any notes are joined and followed by a separator, then AppStrings.NJ
        // is added, so no notes gives just AppStrings.NJ.
        this.notesBlock.Text = plan.Warnings.Count > 0 ? string.Join(AppStrings.BM, plan.Warnings.Concat(plan.Notes))
            : (plan.Notes.Count > 0 ? string.Join(AppStrings.BM, plan.Notes) + AppStrings.BM : string.Empty) + AppStrings.NJ;
        this.okButton.IsEnabled = true;

        // Sheet numbers are 1-based and run through plan.Sheets, giving exactly one thumbnail
        // panel per sheet.
        for (int sheet = 1; sheet <= plan.Sheets; sheet++) {
            int number = sheet;
            StackPanel panel = new StackPanel { Margin = new Thickness(6), Spacing = 4 };
            panel.Children.Add(this.CreateThumbnail(plan, number));
            // Caption is the sheet number and total in SheetNumberFormat, then a suffix: one for
            // sheet 1, one for sheets holding a table, one for the rest.
            panel.Children.Add(new TextBlock {
                Text = AppStrings.Bw + number.ToString(AppStrings.SheetNumberFormat) + AppStrings.nt + plan.Sheets.ToString(AppStrings.SheetNumberFormat)
                    + (number == 1 ? AppStrings.aN : plan.Tables.Any(t => t.Sheet == number) ? AppStrings.YJ : AppStrings.bp),
                Classes = { AppStrings.N }
            });
            this.thumbnailPanel.Children.Add(panel);
        }
    }

    /// <summary>Sheet thumbnail through the shared builder.</summary>
    private Control CreateThumbnail(GeoSheetPlan plan, int sheet) {
        // Each thumbnail is named AppStrings.Va plus its sheet number; only the Paper control of
        // the built result is shown.
        return GeoSheetThumbnail.Create(plan, sheet, this.sheetOutlines, ThumbnailWidth, ThumbnailHeight, AppStrings.Va + sheet).Paper;
    }

    /// <summary>
    /// Shared look for the dialog's combos: fixed width 200 and the AppStrings.Qg style class.
    /// </summary>
    private static ComboBox CreateComboBox(string name) {
        ComboBox box = new ComboBox { Name = name, Width = 200 };
        box.Classes.Add(AppStrings.Qg);
        return box;
    }

    private static NumericUpDown CreateSizeBox(string name) {
        // Custom sheet sizes are limited to 148–5000 mm in 10 mm steps.
        NumericUpDown box = new NumericUpDown { Name = name, Minimum = 148, Maximum = 5000, Increment = 10, FormatString = AppStrings.K, Width = 96 };
        box.Classes.Add(AppStrings.Qg);
        return box;
    }

    /// <summary>
    /// Order matters: index 0 is coloured and index 1 monochrome, as read by Monochrome and
    /// Options.
    /// </summary>
    public static readonly IReadOnlyList<string> PrintModes = [AppStrings.Tinted, AppStrings.Colora];
    /// <summary>
    /// A kind with no checkbox counts as enabled; every kind in GeoSheetBlocks.Kinds gets a box in
    /// the constructor.
    /// </summary>
    private bool IsBlockChecked(GeoBlockKind kind) => this.blockBoxes.TryGetValue(kind, out CheckBox? box) ? box.IsChecked == true : true;
}
