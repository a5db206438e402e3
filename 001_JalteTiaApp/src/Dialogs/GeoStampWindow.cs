/*
 * Builds a fixed-size dialog for choosing and editing title-block styles. The constructor creates
 * every editor control, stores each in a readonly field and wires its events. It then lays the
 * controls out as a three-column grid, holding a left view, a scrolling stack of collapsible
 * sections and a preview column, above a footer of action buttons. The model list, preview
 * rasterizer and purpose given to it are kept for the window's lifetime. The parameterless
 * constructor supplies the available models, the first factory model's id and the static preview
 * hooks. Setting Sheet updates the sheet glyph toggles and re-renders the selected style's
 * preview, and the occupancy figures are exposed read-only.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using JalteTia.App.Controls;
using JalteTia.App.Theming;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Model;
using JalteTia.Rendering;

namespace JalteTia.App.Dialogs;

/// <summary>
/// The dialog for placing a title block: a catalogue of title-block styles, the fields,
/// lines, text and attributes of the chosen style, and a preview of it on the current sheet
/// with its occupancy.
/// </summary>
public sealed partial class GeoStampWindow : UmbrellaWindow
{
    public const string DialogKey = "Carimbo";
    /// <summary>
    /// Size handed to the PreviewPane; PreviewWidth also caps the width of the summary text under
    /// the preview, so the two line up.
    /// </summary>
    public const double PreviewWidth = 400;
    public const double PreviewHeight = 470;
    /// <summary>
    /// User-facing Portuguese help text about the areas reserved for digital signatures and their
    /// minimum size on paper.
    /// </summary>
    public const string SignaturesHelp = "Áreas reservadas para a assinatura digital pelo gov.br: o selo da assinatura é carimbado no PDF e precisa de um espaço vazio. Cada assinante tem uma área de no mínimo 64 × 20 mm no papel (o selo do gov.br tem 58 × 16 mm), com o título em cima e o nome e o documento embaixo, fora do selo. A altura é calculada e fica travada: a área nunca diminui (se a folha ficar curta, o espaço livre encolhe e aparece um aviso). A guia tracejada \"Assinatura gov.br\" aparece só na tela e no PDF de revisão (PDFREVISAO), nunca no PDF a assinar.";

    /// <summary>
    /// Which flow the window serves (why the pane opened): designing and applying title-block
    /// styles, confirming the automatic title-block fill, changing the stamp of a drawing, or
    /// picking one.
    /// </summary>
    public enum Purpose { Options, AutoFill, Change, Pick }

    /// <summary>
    /// Filled with ToList, so adding or removing styles here never changes the caller's list.
    /// </summary>
    private readonly List<GeoStampModel> _models;
    /// <summary>
    /// Holds the id of every GeoStampModels.Factory entry, compared ordinally (case-sensitive).
    /// </summary>
    private readonly HashSet<string> _styleMakers;
    /// <summary>
    /// Turns a model into a Bitmap; the parameterless constructor passes BlankPreview when
    /// DefaultPreview is null.
    /// </summary>
    private readonly Func<GeoStampModel, Bitmap> _preview;
    /// <summary>
    /// Keyed ordinally, so ids that differ only in case get separate card images.
    /// </summary>
    private readonly Dictionary<string, Image> _cardImages = new(StringComparer.Ordinal);
    private readonly ListBox _list;
    private readonly PreviewPane _previewPane;
    private readonly TextBox _title;
    private readonly ComboBox _style;
    private readonly NumberField _gap;
    private readonly TextBlock _gapUnit;
    private readonly NumberField _length;
    private readonly ComboBox _scale;
    private readonly TextBox _block;
    private readonly ComboBox _lineType;
    private readonly NumberField _lineWeight;
    private readonly NumberField _arrowScale;
    private readonly NumberField _textHeight;
    private readonly NumberField _textScale;
    private readonly NumberField _textAngle;
    private readonly NumberField _gridFactor;
    private readonly PictogramChoice _gridIcon;
    private readonly NumberField _textWeight;
    private readonly WindowColorBox _color;
    private readonly StackPanel _colorPanel;
    private readonly ContentControl _colorSlot;
    private readonly PropertyList _attributes;
    private readonly TextBlock _attributeError;
    private readonly StackPanel _valuesPanel;
    private readonly TextBlock _preview3d;
    private readonly Border _occupancyBar;
    private readonly TextBlock _occupancy;
    private readonly Dictionary<string, SectionHeader> _sectionHeads = new(StringComparer.Ordinal);
    private readonly ScrollViewer _scroll;
    private IDisposable? _previewSubscription;
    private IDisposable? _catalogueSubscription;
    /// <summary>
    /// Starts as sheet A1 with the flag set; the Sheet setter replaces the whole pair and
    /// re-renders the preview.
    /// </summary>
    private (AbntSheet Item1, bool Item2) _sheet = (AbntSheet.Named("A1"), true);
    private bool _syncingStyle;
    private int _selectedRow;
    /// <summary>
    /// The selected cell of the selected row; -1 while no cell is selected.
    /// </summary>
    private int _selectedCell = -1;
    /// <summary>
    /// Null means no column drag is recorded.
    /// </summary>
    private (int Row, int Column, Point At)? _columnDrag;
    private (int Row, double WasWidth, double Delta)? _columnDragPending;
    /// <summary>
    /// Null means no occupancy drag is recorded.
    /// </summary>
    private (int Row, int Column, Point At)? _occupancyDrag;
    private (int Row, int Column, Grid Grid, double First)? _occupancyDragPending;
    /// <summary>
    /// Null means no row drag is recorded.
    /// </summary>
    private (int Row, double WasHeight)? _rowDrag;
    private readonly Purpose _purpose;
    private Func<WindowColor, Task<WindowColor?>>? _pickColor;
    private Func<string, Task<string>>? _promptText;
    private Func<BrandSlot, string, Task<string>>? _pickBrandAsset;
    private Func<Window, Task>? _showDialog;
    private Func<string, string>? _resolveVariable;
    private readonly Dictionary<string, string> _fieldValues = new(StringComparer.Ordinal);
    private string? _renderedKey;
    private string? _pendingKey;
    private string? _lastError;
    private GeoStampPreview? _lastPreview;
    /// <summary>
    /// Compared ordinally, like the other string-keyed collections in this class.
    /// </summary>
    private readonly HashSet<string> _editedFields = new(StringComparer.Ordinal);
    private readonly HashSet<string> _collapsedSections = new(StringComparer.Ordinal);
    private string _filter = string.Empty;
    /// <summary>
    /// Starts as an empty array rather than null, so enumerating it before any rows are loaded
    /// yields nothing instead of throwing.
    /// </summary>
    private IReadOnlyList<GeoStampFieldRow> _fieldRows = Array.Empty<GeoStampFieldRow>();
    /// <summary>
    /// Empty, not null, for the same reason as the field rows.
    /// </summary>
    private IReadOnlyList<string> _signers = Array.Empty<string>();

    /// <summary>A fresh window, showing the available models.</summary>
    public GeoStampWindow()
        : this(GeoStampModels.Available(null), GeoStampModels.Factory[0].Id, DefaultPreview ?? BlankPreview, Purpose.Options)
    {
        // Runs only after the chained constructor has finished, including its RefreshList call, so
        // that first refresh happens before LayoutPreview is assigned. Copying the static hook
        // means a later change to DefaultLayoutPreview does not reach this window.
        LayoutPreview = DefaultLayoutPreview;
    }

    /// <summary>Preview rasterizer the UI layer provides.</summary>
    public static Func<GeoStampModel, Bitmap>? DefaultPreview { get; set; }

    /// <summary>Layout preview (model and sheet) the UI layer provides.</summary>
    public static Func<GeoStampModel, IReadOnlyDictionary<string, string>, (AbntSheet, bool), GeoStampPreview>? DefaultLayoutPreview { get; set; }

    /// <summary>
    /// current names the style to select. When it is null, _models[0] is read, so models must then
    /// hold at least one entry or the indexer throws ArgumentOutOfRangeException.
    /// </summary>
    public GeoStampWindow(IReadOnlyList<GeoStampModel> models, string? current, Func<GeoStampModel, Bitmap> preview, Purpose purpose)
    {
        _styleMakers = new HashSet<string>(
            GeoStampModels.Factory.Select(model => model.Id), StringComparer.Ordinal);

        // Single selection, so one style at a time drives the editors and the preview.
        ListBox styleList = new ListBox { Name = "ListStyles", SelectionMode = SelectionMode.Single };
        _list = styleList;
        _previewPane = new PreviewPane("PreviewImage", PreviewWidth, PreviewHeight);
        TextBox title = new TextBox { Name = "TextTitle", Classes = { "form-control" } };
        _title = title;
        ComboBox combo = new ComboBox { Name = "ComboStyle", Classes = { "form-control" }, Width = 170 };
        _style = combo;
        // Created disabled; nothing in this constructor enables it.
        NumberField gap = new NumberField(UiText.GeoStampGapLabel, 0, 2000, 5, 1, UiText.TitleBlockNumberValidation, 90) { IsEnabled = false };
        _gap = gap;
        TextBlock gapUnit = new TextBlock { Name = "TextGapUnit", Classes = { "unit-label" }, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
        _gapUnit = gapUnit;
        NumberField length = new NumberField(UiText.GeoStampLengthLabel, 0, 100, 1, 1, UiText.TitleBlockNumberValidation, 90);
        _length = length;
        ComboBox annotationScale = new ComboBox { Name = "ComboGeoStampScale", Classes = { "form-control" }, Width = 170 };
        _scale = annotationScale;
        CheckBox drawBox = new CheckBox { Name = "CheckLengthBox", Content = UiText.GeoStampDrawBox };
        _drawBox = drawBox;
        TextBox blockName = new TextBox { Name = "TextArrowName", Classes = { "form-control" }, Width = 150, Watermark = UiText.GeoStampArrowBlockHint };
        _block = blockName;
        ComboBox lineType = new ComboBox { Name = "ComboLineType", Classes = { "form-control" }, Width = 150 };
        _lineType = lineType;
        NumberField lineWeight = new NumberField(UiText.GeoStampLineWeightLabel, 0.5, 10, 0.1, 2, UiText.TitleBlockNumberValidation, 90);
        _lineWeight = lineWeight;
        NumberField arrowScale = new NumberField(UiText.GeoStampArrowScaleLabel, 0.5, 20, 0.1, 2, UiText.TitleBlockNumberValidation, 90);
        _arrowScale = arrowScale;
        NumberField textHeight = new NumberField(UiText.GeoStampTextHeightLabel, 0, 10, 0.1, 2, UiText.TitleBlockNumberValidation, 90);
        _textHeight = textHeight;
        NumberField textScale = new NumberField(UiText.GeoStampTextScaleLabel, 0, 10, 0.1, 2, UiText.TitleBlockNumberValidation, 90);
        _textScale = textScale;
        NumberField textAngle = new NumberField(UiText.GeoStampTextAngleLabel, 0, 5, 0.1, 2, UiText.TitleBlockNumberValidation, 90);
        _textAngle = textAngle;
        // Unlike the other number fields here, it reports errors with the annotation-scale
        // validation message.
        NumberField gridFactor = new NumberField(UiText.GeoStampGridFactorLabel, 0, 1, 0.05, 2, UiText.AnnotationScaleValidation, 90);
        _gridFactor = gridFactor;
        CheckBox gridRound = new CheckBox { Name = "CheckGridRound", Content = UiText.GeoStampGridRound };
        _gridRound = gridRound;
        _gridIcon = SidePicker(UiText.GeoStampGridTypeLabel);
        NumberField guidesWeight = new NumberField(UiText.GeoStampGuidesWeightLabel, 0.05, 10, 0.05, 2, UiText.TitleBlockNumberValidation, 90);
        _textWeight = guidesWeight;
        WindowColorBox lineColor = ColorBox(UiText.GeoStampLineColorLabel, true);
        _color = lineColor;
        StackPanel colorControls = new StackPanel { Name = "PanelColorControls" };
        _colorPanel = colorControls;
        ContentControl colorEditor = new ContentControl { Name = "ContentColorEditor" };
        _colorSlot = colorEditor;
        ToggleButton colorToggle = new ToggleButton { Name = "ButtonToggleColor", Content = UiText.Edit, Classes = { "window-color-toggle" } };
        _colorToggle = colorToggle;
        PropertyList attributes = new PropertyList("TitleAttributes", 150);
        _attributes = attributes;
        TextBlock attributeError = new TextBlock { Name = "TitleAttributesError", Classes = { "caption" }, Margin = new Thickness(0, 4, 0, 0) };
        _attributeError = attributeError;
        StackPanel values = new StackPanel { Spacing = 4 };
        _valuesPanel = values;
        TextBlock preview3d = new TextBlock { Name = "TextCarimboSummary", TextWrapping = TextWrapping.Wrap, MaxWidth = PreviewWidth };
        _preview3d = preview3d;
        Border occupancyBar = new Border { Name = "OccupancyBar", Height = 6, HorizontalAlignment = HorizontalAlignment.Left };
        _occupancyBar = occupancyBar;
        _glyphs = new Dictionary<string, ToggleButton>(StringComparer.Ordinal);
        TextBlock occupancyMessage = new TextBlock { Name = "TextOccupancy", IsVisible = false, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 4) };
        _occupancy = occupancyMessage;
        _create = new Button { Name = "ButtonNewStyle", Content = UiText.Edit };
        _deleteButton = new Button { Name = "ButtonDeleteStyle", Content = UiText.Delete };

        _scroll = new ScrollViewer { Name = "ScrollSettings" };

        Name = "DialogGeoStamp";
        Title = UiText.GeoStampTitle;
        HelpCommand = UiHelpTopics.GeoStamp;
        // Fixed at 1240 × 790 with resizing off, so the Auto,*,Auto grid below has a known total
        // width.
        Width = 1240; Height = 790;
        CanResize = false; ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // The preview delegate and purpose are stored after the controls exist; the purpose also
        // picks the footer text below.
        _models = models.ToList();
        _preview = preview;
        _purpose = purpose;
        // Bound through a resource observable rather than read once, so the danger colour follows
        // theme changes.
        occupancyMessage.Bind(TextBlock.ForegroundProperty, occupancyMessage.GetResourceObservable("AppDanger"));

        WireGeneralFields();
        WireStyleFields();
        // Attached before RefreshList at the end of the constructor, so any selection made there
        // already reaches StampSelectionChanged.
        _list.SelectionChanged += StampSelectionChanged;
        _create.Click += NewInvoked;
        _deleteButton.Click += DeleteInvoked;
        // The text view changes the row editor's form, so the row editor is rebuilt.
        _colorToggle.IsCheckedChanged += (_, _) => Refresh();
        // Press, move and release on the overlay above the preview image make up a full pointer
        // drag.
        _previewPane.Overlay.PointerPressed += OnOverlayPointerPressed;
        _previewPane.Overlay.PointerMoved += OverlayPointerMoved;
        _previewPane.Overlay.PointerReleased += OverlayPointerReleased;

        // Only AutoFill changes the confirm button's text; the cancel text, width 116 and final
        // flag are the same for every purpose.
        bool planner = purpose == Purpose.AutoFill;
        var modal = planner
            ? new DialogFooter(UiText.UseOnDrawing, UiText.Cancel, 116, true)
            : new DialogFooter(UiText.Apply, UiText.Cancel, 116, true);
        modal.Ok.Click += AcceptInvoked;
        modal.Cancel.Click += CancelInvoked;
        // One expression both stores the button in _restore and keeps a local for wiring its
        // click.
        var repor = _restore = new Button { Name = "ButtonRepor", Content = UiText.Restore };
        repor.Click += (_, _) => RestoreFactory();
        var export = new Button { Name = "ButtonExport", Content = UiText.Export };
        export.Click += ExportAsync;
        var import = new Button { Name = "ButtonImport", Content = UiText.Import };
        ToolTip.SetTip(import, UiText.ReportBugHint);
        import.Click += LoadStyleAsync;
        // Adding order sets the footer order: new style, restore, export, import.
        modal.Actions.Children.Add(_create);
        modal.Actions.Children.Add(repor);
        modal.Actions.Children.Add(export);
        modal.Actions.Children.Add(import);
        import.IsVisible = false;
        // The import button is shown only if PickImport is already set when the window opens;
        // assigning it afterwards leaves the button hidden.
        Opened += (_, _) => import.IsVisible = PickImport != null;

        // Sections stack in this fixed order; each call's first argument is the section's key, and
        // the visible title, icon and help come from UiText.
        StackPanel sections = new StackPanel();
        sections.Children.Add(Section("Layout", UiText.GeoStampLayoutSection, UiText.GeoStampLayoutIcon, UiText.GeoStampLayoutHelp, BuildGeneralFields()));
        sections.Children.Add(Section("Lines", UiText.GeoStampLinesSection, UiText.GeoStampLinesIcon, UiText.GeoStampLinesHelp, BuildStyleFields()));
        sections.Children.Add(Section("Text", UiText.GeoStampTextSection, UiText.GeoStampTextIcon, UiText.GeoStampTextHelp, BuildRowsEditor()));
        sections.Children.Add(Section("Values", UiText.GeoStampValuesSection, UiText.GeoStampValuesIcon, UiText.GeoStampValuesHelp, _valuesPanel));
        // Keeps the attribute error text directly under the property list inside one section.
        StackPanel attributePanel = new StackPanel();
        attributePanel.Children.Add(_attributes);
        attributePanel.Children.Add(_attributeError);
        sections.Children.Add(Section("Attributes", UiText.GeoStampAttributesSection, UiText.GeoStampAttributesIcon, UiText.GeoStampAttributesHelp, attributePanel));
        _scroll.Content = sections;

        var column = new DockPanel();
        // Docked bottom and added before the scroll viewer, so the DockPanel gives the message its
        // space first and the scroll viewer, as the last child, fills what remains.
        DockPanel.SetDock(_occupancy, Dock.Bottom);
        column.Children.Add(_occupancy);
        column.Children.Add(_scroll);

        // The outer columns size to their content, and the middle settings column takes whatever
        // width is left.
        ColumnDefinitions columns = new ColumnDefinitions("Auto,*,Auto");
        Grid layout = new Grid { ColumnDefinitions = columns };
        // No column is set, so this view stays in column 0.
        layout.Children.Add(ScriptView());
        Grid.SetColumn(column, 1);
        layout.Children.Add(column);
        Control previewColumn = BuildPreviewColumn();
        Grid.SetColumn(previewColumn, 2);
        layout.Children.Add(previewColumn);

        DockPanel content = new DockPanel();
        // Same docking pattern: the footer takes the bottom and the layout grid, added last, fills
        // the rest.
        DockPanel.SetDock(modal, Dock.Bottom);
        content.Children.Add(modal);
        content.Children.Add(layout);
        Content = content;
        // Runs after all controls and sections exist, because refreshing the list can drive the
        // editors and the preview.
        RefreshList(current ?? _models[0].Id);
        // ShowSection waits for Opened, when the window and its scroll viewer are live, while
        // OnLoaded handles the Loaded event.
        Opened += (_, _) => ShowSection();
        Loaded += OnLoaded;
    }

    public Purpose Mode => _purpose;

    /// <summary>
    /// The pair is the sheet and its flag, the same shape DefaultLayoutPreview takes as its third
    /// argument.
    /// </summary>
    public (AbntSheet, bool) Sheet
    {
        get => _sheet;
        set
        {
            _sheet = value;
            // Every glyph is recomputed: for sheet "A3", the glyph keyed "A3" is checked and all
            // the others are cleared.
            foreach (var (name, glyph) in _glyphs)
                glyph.IsChecked = name == value.Item1.Name;
            // With no style selected the glyphs still update, but no preview is rendered.
            if (SelectedId != null)
                RefreshPreview(Selected);
        }
    }

    /// <summary>
    /// Returns the summary text shown under the preview, or an empty string when that text is null.
    /// </summary>
    public string Occupancy => _preview3d.Text ?? string.Empty;

    /// <summary>
    /// Read-only outside the class; changed only by this class's own code.
    /// </summary>
    public bool OccupancyOver { get; private set; }

    public double OccupancyFraction { get; private set; }

    /// <summary>
    /// Asynchronously yields a string for export when set; null means no export picker has been
    /// supplied.
    /// </summary>
    public Func<Task<string>>? PickExport { get; set; }

    /// <summary>
    /// Besides supplying the import string, whether it is set when the window opens decides if the
    /// import button is visible.
    /// </summary>
    public Func<Task<string>>? PickImport { get; set; }
}
