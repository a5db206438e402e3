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
/// Fields and helpers of the stamp designer that its parts share, and the other names some of its
/// parts call a few members by.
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
    private static readonly string[] SheetFormats = AbntSheet.Series.Select(s => s.Name).ToArray();

    /// <summary>Default height in mm of a row added to the layout.</summary>
    private const double RowHeight = 8;

    private Func<GeoStampModel, IReadOnlyDictionary<string, string>, (AbntSheet Sheet, bool Portrait), GeoStampPreview>? _layoutPreview;

    private CheckBox DefaultBox => _drawBox;
    private ToggleButton TextView => _colorToggle;
    private string? GpF { get => _filter; set => _filter = value ?? string.Empty; }
    private IReadOnlyList<GeoStampFieldRow>? Gpf { get => _fieldRows; set => _fieldRows = value ?? Array.Empty<GeoStampFieldRow>(); }

    // Methods the parts call under another name or form.
    private void Change(Func<GeoStampModel, GeoStampModel> change, Scope scope) => Apply(change, scope);
    private void Change(int row, Func<GeoStampRow, GeoStampRow> change, Scope scope) => ApplyRow(row, change, scope);
    private void Report(string? text) => SetStatus(text);
    private void RefreshRows() => Refresh();
    private void RefreshRows(GeoStampModel model) => RefreshPreview(model);
    private void Refresh(string selectId) => RefreshList(selectId);
    private void RefreshList() => RefreshList(SelectedId ?? _models[0].Id);
    private void ShowStamp(GeoStampModel model) => RefreshPreview(model);
    private static string AccentKey(GeoStampAccent accent) => SideKey(accent.Side);
    private void InsertClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => CreateNew();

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
            CaptionHeight = _lineWeight.Value,
            TextHeight = _arrowScale.Value,
            Radius = _textHeight.Value,
            Gap = _textScale.Value,
            Shadow = _textAngle.Value,
            CaptionSpacing = _gridFactor.Value,
        }, Scope.Preview);
        ApplyAccents();
    }

    /// <summary>Adds a new stamp, a copy of the first built-in one under a free id.</summary>
    private void CreateNew()
    {
        GeoStampModel seed = GeoStampModels.Factory[0];
        AddModel(seed with { Id = GeoStampModels.FreeId(seed.Id, _models) });
    }

    /// <summary>Loads the selected stamp into the editors again.</summary>
    private void Open() => LoadSelected();

    /// <summary>The boxes of the selected row, or only the selected cell when one is selected.</summary>
    private bool IsSelected(GeoStampPreviewBox box) => box.Row == _selectedRow && (_selectedCell < 0 || box.Cell == _selectedCell);

    /// <summary>Draws a frame around an area of the preview (in image fractions) on the overlay.</summary>
    private void AddFrame(Canvas overlay, Rect area, string brush, double thickness, string name)
    {
        Point a = _previewPane.FromImage(area.TopLeft), b = _previewPane.FromImage(area.BottomRight);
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
    private bool IsOverRowEdge(double edge, Point point) => Math.Abs(point.Y - edge) * _previewPane.ImageRect.Height <= 4;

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
                Child = new TextBlock { Text = CellLabel(r.Cells[c], true), Classes = { "micro" } },
            };
            chip.Bind(Border.BorderBrushProperty, chip.GetResourceObservable(
                cell == _selectedCell ? UmbrellaResources.AccentBrushKey : UmbrellaResources.RaisedBackground));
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
