using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media.Imaging;
using JalteTia.App.Controls;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Model;
using JalteTia.Rendering;

namespace JalteTia.App.Dialogs;

/// <summary>
/// The stamp designer's parts use its fields and methods under decompiled names; GeoStampWindow.cs
/// declares the same fields under plain names (same type, same place in the declaration order).
/// Each line here joins one name to the other; the few members no part declares follow.
/// </summary>
public sealed partial class GeoStampWindow
{
    private readonly CheckBox _drawBox;
    private readonly CheckBox _gridRound;
    private readonly ToggleButton _colorToggle;
    private readonly Dictionary<string, ToggleButton> _glyphs;
    private readonly Button _create;
    private readonly Button _restore;
    private readonly Button _deleteButton;

    /// <summary>The sheet formats the preview offers, in series order.</summary>
    private static readonly string[] GoU = AbntSheet.Series.Select(s => s.Name).ToArray();

    /// <summary>Default height in mm of a row added to the layout.</summary>
    private const double RowHeight = 8;

    private Func<GeoStampModel, IReadOnlyDictionary<string, string>, (AbntSheet Sheet, bool Portrait), GeoStampPreview>? GPp;

    private static CultureInfo Got => Inv;
    private static GeoStampBoxStyle[] Gou => StyleOrder;
    private static (string, string)[] Gov => Presets;
    private static GeoStampOutline[] GoV => OutlineOrder;
    private HashSet<string> Gow => _styleMakers;
    private List<GeoStampModel> GoW => _models;
    private Dictionary<string, Image> Gox => _cardImages;
    private Func<GeoStampModel, Bitmap> GoX => _preview;
    private PreviewPane Goy => _previewPane;
    private ListBox GoY => _list;
    private ComboBox Goz => _style;
    private TextBox GoZ => _title;
    private NumberField GPA => _gap;
    private TextBlock GPa => _gapUnit;
    private NumberField GPB => _length;
    private ComboBox GPb => _scale;
    private CheckBox GPC => _drawBox;
    private CheckBox DefaultBox => _drawBox;
    private TextBox GPc => _block;
    private ComboBox GPD => _lineType;
    private NumberField GPd => _lineWeight;
    private NumberField GPE => _arrowScale;
    private NumberField GPe => _textHeight;
    private NumberField GPF => _textScale;
    private NumberField GPf => _textAngle;
    private NumberField GPG => _gridFactor;
    private CheckBox GPg => _gridRound;
    private PictogramChoice GPH => _gridIcon;
    private NumberField GPh => _textWeight;
    private WindowColorBox GPI => _color;
    private StackPanel GPi => _colorPanel;
    private ToggleButton GPj => _colorToggle;
    private ToggleButton TextView => _colorToggle;
    private ContentControl GPJ => _colorSlot;
    private PropertyList GPK => _attributes;
    private TextBlock GPk => _attributeError;
    private StackPanel GPL => _valuesPanel;
    private TextBlock GPl => _preview3d;
    private Border GPM => _occupancyBar;
    private Dictionary<string, ToggleButton> GPm => _glyphs;
    private TextBlock GPN => _occupancy;
    private Button GPn => _restore;
    private Button GPO => _deleteButton;
    private Dictionary<string, SectionHeader> GPo => _sectionHeads;
    private IDisposable? GPQ { get => _previewSubscription; set => _previewSubscription = value; }
    private IDisposable? GPq { get => _catalogueSubscription; set => _catalogueSubscription = value; }
    private (AbntSheet Item1, bool Item2) GPR { get => _sheet; set => _sheet = value; }
    private bool GPr { get => _syncingStyle; set => _syncingStyle = value; }
    private int GPS { get => _ready; set => _ready = value; }
    private int GPs { get => _scaleReady; set => _scaleReady = value; }
    private (int Row, int Column, Point At)? GPT { get => _columnDrag; set => _columnDrag = value; }
    private (int Row, double WasWidth, double Delta)? GPt { get => _columnDragPending; set => _columnDragPending = value; }
    private Func<WindowColor, Task<WindowColor?>>? GPZ { get => _pickColor; set => _pickColor = value; }
    private Func<string, Task<string?>>? GPz { get => _promptText!; set => _promptText = value!; }
    private Func<BrandSlot, string, Task<string?>>? GpA { get => _pickBrandAsset!; set => _pickBrandAsset = value!; }
    private Func<Window, Task>? Gpa { get => _showDialog; set => _showDialog = value; }
    private Func<string, string>? GpB { get => _resolveVariable; set => _resolveVariable = value; }
    private Dictionary<string, string> Gpb => _fieldValues;
    private string? GpC { get => _renderedKey; set => _renderedKey = value; }
    private string? Gpc { get => _pendingKey; set => _pendingKey = value; }
    private string? GpD { get => _lastError; set => _lastError = value; }
    private GeoStampPreview? Gpd { get => _lastPreview; set => _lastPreview = value; }
    private HashSet<string> GpE => _editedFields;
    private HashSet<string> Gpe => _collapsedSections;
    private string? GpF { get => _filter; set => _filter = value ?? string.Empty; }
    private IReadOnlyList<GeoStampFieldRow>? Gpf { get => _fieldRows; set => _fieldRows = value ?? Array.Empty<GeoStampFieldRow>(); }
    private IReadOnlyList<string> GpG { get => _signers; set => _signers = value; }

    // Methods the parts call under another name or form.
    private void Change(Func<GeoStampModel, GeoStampModel> change, Scope scope) => Apply(change, scope);
    private void Change(int row, Func<GeoStampRow, GeoStampRow> change, Scope scope) => ApplyRow(row, change, scope);
    private void Map(Func<GeoStampModel, GeoStampModel> change, Scope scope) => Apply(change, scope);
    private void Map(int row, Func<GeoStampRow, GeoStampRow> change, Scope scope) => ApplyRow(row, change, scope);
    private void Report(string? text) => SetStatus(text);
    private void RefreshRows() => Refresh();
    private void RefreshRows(GeoStampModel model) => RefreshPreview(model);
    private void Refresh(string selectId) => RefreshList(selectId);
    private void RefreshList() => RefreshList(SelectedId ?? GoW[0].Id);
    private void ShowStamp(GeoStampModel model) => RefreshPreview(model);
    private string PaintCell(GeoStampCell cell, bool withWeight) => CellLabel(cell, withWeight);
    private static string AccentKey(GeoStampAccent accent) => SideKey(accent.Side);
    private void InsertClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => CreateNew();
    /// <summary>The control beside the insert button under the stamp list.</summary>
    private Control ExamplesList => _deleteButton;

    /// <summary>A blank card for when the host gives no rasterizer.</summary>
    private static Bitmap BlankPreview(GeoStampModel model)
        => new WriteableBitmap(new PixelSize(1, 1), new Vector(96, 96), Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Premul);

    /// <summary>Unit shown beside the millimetre fields.</summary>
    private const string MmUnit = "mm";

    /// <summary>Row heights typed in the row editor snap to this step, in mm.</summary>
    private const double GridUnit = 0.5;

    private static bool IsSignatureCell(GeoStampCell cell) => SignatureTokens.Contains(cell.Field);

    /// <summary>Writes the style fields (text sizes, radius, gap, shadow, spacing) and the accents
    /// back into the selected stamp.</summary>
    private void Recompute()
    {
        Apply(m => m with
        {
            CaptionHeight = GPd.Value,
            TextHeight = GPE.Value,
            Radius = GPe.Value,
            Gap = GPF.Value,
            Shadow = GPf.Value,
            CaptionSpacing = GPG.Value,
        }, Scope.Preview);
        ApplyAccents();
    }

    /// <summary>Adds a new stamp, a copy of the first built-in one under a free id.</summary>
    private void CreateNew()
    {
        GeoStampModel seed = GeoStampModels.Factory[0];
        AddModel(seed with { Id = GeoStampModels.FreeId(seed.Id, GoW) });
    }

    /// <summary>Loads the selected stamp into the editors again.</summary>
    private void Open() => LoadSelected();

    /// <summary>The boxes of the selected row, or only the selected cell when one is selected.</summary>
    private bool IsSelected(GeoStampPreviewBox box) => box.Row == GPS && (GPs < 0 || box.Cell == GPs);

    /// <summary>Draws a frame around an area of the preview (in image fractions) on the overlay.</summary>
    private void AddFrame(Canvas overlay, Rect area, string brush, double thickness, string name)
    {
        Point a = Goy.FromImage(area.TopLeft), b = Goy.FromImage(area.BottomRight);
        var frame = new Avalonia.Controls.Shapes.Rectangle
        {
            Name = name,
            Width = Math.Max(1, b.X - a.X),
            Height = Math.Max(1, b.Y - a.Y),
            StrokeThickness = thickness,
            IsHitTestVisible = false,
        };
        frame.Bind(Avalonia.Controls.Shapes.Shape.StrokeProperty, frame.GetResourceObservable(brush));
        Canvas.SetLeft(frame, a.X);
        Canvas.SetTop(frame, a.Y);
        overlay.Children.Add(frame);
    }

    /// <summary>The bottom edge (image fraction) of every row whose height can be dragged.</summary>
    private IEnumerable<double> RowEdges() => TextRows().Select(r => r.Bottom);

    /// <summary>Within 4 pixels of a row edge.</summary>
    private bool IsOverRowEdge(double edge, Point point) => Math.Abs(point.Y - edge) * Goy.ImageRect.Height <= 4;

    /// <summary>The row's fields as chips; clicking one selects it.</summary>
    private Control BuildCellList(int row, GeoStampRow r)
    {
        var list = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        for (int c = 0; c < r.Cells.Count; c++)
        {
            int cell = c;
            var chip = new Border
            {
                Tag = (row, cell),
                Padding = new Thickness(4, 1),
                Margin = new Thickness(0, 0, 3, 3),
                CornerRadius = new CornerRadius(2),
                BorderThickness = new Thickness(1),
                Child = new TextBlock { Text = PaintCell(r.Cells[c], true), Classes = { "micro" } },
            };
            chip.Bind(Border.BorderBrushProperty, chip.GetResourceObservable(
                cell == GPs ? UmbrellaResources.AccentBrushKey : UmbrellaResources.RaisedBackground));
            chip.PointerPressed += (_, _) => SelectCell(row, cell);
            list.Children.Add(chip);
        }
        return list;
    }

    /// <summary>The selected field's editor: weight, caption, free text, and removal.</summary>
    private Control BuildCellEditor(int row, int cell, GeoStampCell c)
    {
        var grid = new FieldGrid(4);
        var weight = new NumberField("Peso", 0.1, 20, 0.1, 2, string.Empty, 90) { Value = c.Weight };
        weight.ValueChanged += (_, e) => SetCell(row, cell, x => x with { Weight = e });
        grid.Add("Peso", weight);
        var caption = new TextBox { Text = c.Caption ?? string.Empty, Width = 170 };
        caption.LostFocus += (_, _) => SetCell(row, cell, x => x with { Caption = caption.Text is { Length: > 0 } t ? t : null });
        grid.Add("Legenda", caption);
        if (c.Field == Strings.gA())
        {
            var text = new TextBox { Text = c.Text ?? string.Empty, Width = 170 };
            text.LostFocus += (_, _) => SetCell(row, cell, x => x with { Text = text.Text ?? string.Empty });
            grid.Add("Texto", text);
        }
        var remove = new Button { Content = cpk.iqh.aii() };
        remove.Click += (_, _) => RemoveCell(row, cell);
        grid.Add(string.Empty, remove);
        return grid;
    }

    /// <summary>Adds a field to the row, picked from the stamp's fields.</summary>
    private Control BuildRowActions(int row, GeoStampRow r)
    {
        var fields = new ComboBox { Width = 220, ItemsSource = GeoStamp.Fields.Select(f => f.Label).ToList() };
        fields.SelectionChanged += (_, _) =>
        {
            if (fields.SelectedIndex >= 0) AddField(row, GeoStamp.Fields[fields.SelectedIndex].Key);
        };
        var grid = new FieldGrid(2);
        grid.Add("Campo", fields);
        return grid;
    }
}
