/*
 * Shows a modal dialog that pairs two raster pixels with two known cadastral points (E/N) and
 * derives the raster's world placement from them. The constructor computes one uniform fit of the
 * raster into the 640×420 canvas. Click uses the inverse of that fit to turn canvas positions into
 * pixel coordinates, and SetPoint uses the forward fit to place a marker, so the two formulas must
 * stay consistent. Clicks fill slot 0 and slot 1 in turn through _nextSlot, while each slot's
 * combo box picks a known point by its index in the list passed in. World combines the slots only
 * when both pixels and two different points are set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using JalteTia.App.Controls;
using JalteTia.Assistant.Engineering;

namespace JalteTia.App.Dialogs;

/// <summary>Známý bod katastru s názvem a souřadnicemi E/N.</summary>
public sealed record GeoKnownPoint(string Name, double E, double N);

/// <summary>Malé modální okno pro georeferencování rastru dvěma body: pixel se zadá klikem na rastr,
/// souřadnice se vyberou z bodů KN.</summary>
public sealed partial class GeoImageGeorefWindow : UmbrellaWindow
{
    private const double CanvasWidth = 640d, CanvasHeight = 420d;
    private readonly IReadOnlyList<GeoKnownPoint> _knownPoints;
    /// <summary>
    /// Pixel position per slot as (column, row), with pixel centres at whole numbers; a slot stays
    /// null until it is clicked or set, and World stays null while either slot is empty.
    /// </summary>
    private readonly (double col, double row)?[] _pixels = new (double col, double row)?[2];
    private readonly ComboBox[] _vertexBoxes = new ComboBox[2];
    private readonly TextBlock[] _statusTexts = new TextBlock[2];
    private readonly Ellipse[] _markers = new Ellipse[2];
    private readonly Canvas _overlay;
    private readonly TextBlock _resultText;
    private readonly double _scale, _offsetX, _offsetY; // zoom & pan rastru na plátně (fit 640×420)
    /// <summary>
    /// Index (0 or 1) that the next canvas click writes to; SetPoint flips it to the other slot.
    /// </summary>
    private int _nextSlot;
    private readonly PixelSize _pixelSize;

    /// <summary>
    /// Uses no bitmap, a 100×100 size and an empty point list, so both combo boxes stay empty and
    /// World stays null.
    /// </summary>
    public GeoImageGeorefWindow() : this(null, new PixelSize(100, 100), Array.Empty<GeoKnownPoint>()) { }

    public GeoImageGeorefWindow(Bitmap? bitmap, PixelSize size, IReadOnlyList<GeoKnownPoint> known)
    {
        _overlay = new Canvas { Width = CanvasWidth, Height = CanvasHeight, IsHitTestVisible = false };
        _resultText = new TextBlock { Name = "GeoGeorefResult", TextWrapping = Avalonia.Media.TextWrapping.Wrap, Classes = { "hint" } };
        _confirmButton = new Button
        {
            Name = "GeoGeorefConfirm",
            Content = "Použít",
            MinWidth = 110,
            IsDefault = true,
            Classes = { "accent" }
        };
        _knownPoints = known;
        Name = "GeoImageGeorefWindow";
        Title = "Doplnit body katastru (klik na rastr)";
        Width = 680;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Each dimension is clamped to at least 1 so the scale below never divides by zero.
        _pixelSize = new PixelSize(Math.Max(1, size.Width), Math.Max(1, size.Height));
        // This is a uniform fit centred in the canvas, matching where Stretch.Uniform draws the
        // image when the bitmap has this size. Example: 1280×420 gives scale min(0.5, 1) = 0.5,
        // offsetX (640 − 640)/2 = 0 and offsetY (420 − 210)/2 = 105. It reads PixelSize, so it
        // must come after _pixelSize is assigned.
        _scale = Math.Min(CanvasWidth / PixelSize.Width, CanvasHeight / PixelSize.Height);
        _offsetX = (CanvasWidth - PixelSize.Width * _scale) / 2;
        _offsetY = (CanvasHeight - PixelSize.Height * _scale) / 2;
        var image = new Avalonia.Controls.Image { Name = "GeoGeorefImage", Source = bitmap, Stretch = Avalonia.Media.Stretch.Uniform, Width = CanvasWidth, Height = CanvasHeight };

        // Kliknutí do plátna uloží pixel rastru do aktuálního slotu.
        var plan = new Panel
        {
            Name = "GeoGeorefPlan",
            Width = CanvasWidth,
            Height = CanvasHeight,
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Cross),
            Children = { image, _overlay }
        };
        // The position is taken relative to plan, which is the same 640×420 space that Click
        // expects.
        plan.PointerPressed += (_, e) =>
        {
            var p = e.GetPosition(plan);
            Click(p.X, p.Y);
        };
        // One label list feeds both combo boxes in the same order as known, so a SelectedIndex
        // maps straight back to _knownPoints. Coordinates use Czech formatting with two decimals,
        // so E 1.5 is shown as 1,50.
        var names = known.Select(d => string.Create(CultureInfo.GetCultureInfo("cs-CZ"), $"{d.Name} ({d.E:0.00}, {d.N:0.00})")).ToList();
        var choices = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            RowSpacing = 4
        };
        for (var i = 0; i < 2; i++)
        {
            _statusTexts[i] = new TextBlock { Name = $"GeoGeorefStatus{i + 1}", Text = "klikem na rastr nebo volbou z KN", Classes = { "italic" }, MinWidth = 110, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0) };
            _vertexBoxes[i] = new ComboBox { Name = $"GeoGeorefVertex{i + 1}", ItemsSource = names, HorizontalAlignment = HorizontalAlignment.Stretch };
            _vertexBoxes[i].SelectionChanged += (_, _) => Refresh();
            _markers[i] = new Ellipse { Width = 10, Height = 10, StrokeThickness = 2, IsVisible = false };
            _markers[i].Bind(Avalonia.Controls.Shapes.Shape.StrokeProperty, _markers[i].GetResourceObservable("UI.Brush.AccentForeground"));
            _overlay.Children.Add(_markers[i]);
            var label = new TextBlock { Text = $"Bod {i + 1}", FontWeight = Avalonia.Media.FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            var src = new TextBlock { Text = "ze vzorku", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            // Puts the label, status, source text and combo box into columns 0–3 of row i.
            foreach (var (control, col) in new (Control c, int p)[] { (label, 0), (_statusTexts[i], 1), (src, 2), (_vertexBoxes[i], 3) })
            {
                Grid.SetRow(control, i); Grid.SetColumn(control, col);
                choices.Children.Add(control);
            }
        }
        // Preselects the first point and the point farthest from it, which gives a well-separated
        // pair. With a single known point both boxes get index 0, and World stays null because the
        // two points are equal.
        if (known.Count > 0)
        {
            _vertexBoxes[0].SelectedIndex = 0;
            _vertexBoxes[1].SelectedIndex = known.Count > 1 ? FarthestPoint(0) : 0;
        }
        _confirmButton.Click += OnConfirm;
        var cancel = new Button
        {
            Name = "GeoGeorefCancel",
            Content = "Zrušit",
            MinWidth = 88,
            IsCancel = true,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        cancel.Click += OnClose;
        var fit = new Border
        {
            BorderThickness = new Thickness(1),
            Child = plan,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        fit.Bind(Border.BorderBrushProperty, fit.GetResourceObservable("UI.Brush.OverlayBorder"));
        fit.Bind(Border.BackgroundProperty, fit.GetResourceObservable("UI.Brush.OverlayBackground"));
        var orientation = new Border
        {
            Name = "GeoLowConfidenceHintGeoGeoref",
            Classes = { "geoGeorefHint" },
            Padding = new Thickness(10, 8),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Child = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Spacing = 6,
                Children = { cancel, _confirmButton }
            }
        };
        orientation.Bind(Border.BorderBrushProperty, orientation.GetResourceObservable("UI.Brush.OverlayBorder"));
        var layout = new DockPanel { Margin = new Thickness(10, 8) };
        layout.Children.Add(new StackPanel
        {
            [DockPanel.DockProperty] = Dock.Bottom,
            Spacing = 6,
            Margin = new Thickness(0, 8, 0, 0),
            Children = { choices, _resultText }
        });
        layout.Children.Add(new StackPanel
        {
            Spacing = 6,
            Children =
            {
                new TextBlock { Text = "Klikem na obrázek bodu pokrok bodu 1 → 2; druhý klik přepočítá rezidua na aktuálním odsunu.", TextWrapping = Avalonia.Media.TextWrapping.Wrap, Classes = { "italic" } },
                fit
            }
        });
        // Docked to the bottom and added before layout, so the button bar sits at the bottom and
        // layout, as the last child, fills the rest.
        DockPanel.SetDock(orientation, Dock.Bottom);
        var content = new DockPanel();
        content.Children.Add(orientation);
        content.Children.Add(layout);
        Content = content;
        // Width stays at 680; only the height follows the content.
        SizeToContent = SizeToContent.Height;
        Refresh();
    }

    public PixelSize PixelSize => _pixelSize;

    /// <summary>Vypočtené umístění rastru ve světě, nebo null, dokud nejsou zadány oba pixely a dva různé body KN.</summary>
    public GeoWorld? World
    {
        get
        {
            if (_pixels[0] is not { } a || _pixels[1] is not { } b) { return null; }
            var pa = CurrentPoint(0); var pb = CurrentPoint(1);
            // Record equality compares Name, E and N, so two identical entries also count as the
            // same point and yield null.
            if (pa is null || pb is null || pa == pb) { return null; }
            return GeoSituationMap.FromTwoPoints(a, (pa.E, pa.N), b, (pb.E, pb.N));
        }
    }

    public string Status => _resultText.Text ?? string.Empty;

    /// <summary>Nastaví pixelovou polohu bodu n (i pro programové použití).</summary>
    public void SetPoint(int n, double col, double row)
    {
        _pixels[n] = (col, row);
        // The marker's centre goes to the pixel centre, (col + 0.5) × scale plus the offset, minus
        // 5 for the 10 px ellipse. In the 1280×420 example, col 639.5 gives left 0 + 640 × 0.5 − 5
        // = 315, so the centre is at 320, the canvas x that produced it.
        Avalonia.Controls.Canvas.SetLeft(_markers[n], _offsetX + (col + 0.5) * _scale - 5);
        Avalonia.Controls.Canvas.SetTop(_markers[n], _offsetY + (row + 0.5) * _scale - 5);
        _markers[n].IsVisible = true;
        _statusTexts[n].Text = string.Format(System.Globalization.CultureInfo.GetCultureInfo("cs-CZ"),
            "Pixel {0:0.0}, {1:0.0}", col, row);
        _statusTexts[n].Classes.Remove("italic");
        // Alternates slots: writing slot 0 sends the next click to slot 1, and writing slot 1
        // sends it back to 0, for programmatic calls too. Any n outside 0–1 throws from the array
        // access above.
        _nextSlot = n == 0 ? 1 : 0;
        Refresh();
    }

    /// <summary>Předvybere bod KN podle názvu ve slotu n.</summary>
    public void SetVertex(int n, string name)
    {
        // FindIndex returns −1 for an unknown name, which clears the selection so CurrentPoint
        // yields null; with duplicate names the first match wins.
        _vertexBoxes[n].SelectedIndex = _knownPoints.ToList().FindIndex(d => d.Name == name);
    }

    /// <summary>Klik v souřadnicích plátna; převede se na pixel rastru a uloží do aktuálního slotu.</summary>
    public void Click(double x, double y)
    {
        // Inverse of the fit used in SetPoint. With scale 0.5 and offsetY 105, canvas (320, 210)
        // gives col 320 / 0.5 − 0.5 = 639.5 and row (210 − 105) / 0.5 − 0.5 = 209.5.
        var col = (x - _offsetX) / _scale - 0.5;
        var row = (y - _offsetY) / _scale - 0.5;
        // Clicks outside the raster, such as in the letterbox margins, are ignored and leave
        // _nextSlot unchanged.
        if (col < -0.5 || row < -0.5 || col > PixelSize.Width - 0.5 || row > PixelSize.Height - 0.5) { return; }
        SetPoint(_nextSlot, col, row);
    }

    private GeoKnownPoint? CurrentPoint(int slot)
    {
        var selected = _vertexBoxes[slot].SelectedIndex;
        // Both −1 (no selection) and any index past the end of the list map to null.
        if (selected < 0 || selected >= _knownPoints.Count) { return null; }
        return _knownPoints[selected];
    }

    private int FarthestPoint(int slot)
    {
        // Returns the index with the largest squared E/N distance from _knownPoints[slot]; the
        // square root is skipped because it does not change the ordering. It is only called with
        // at least two points, since MaxBy over an empty range would throw.
        return Enumerable.Range(0, _knownPoints.Count)
            .MaxBy(d => Math.Pow(_knownPoints[d].E - _knownPoints[slot].E, 2) + Math.Pow(_knownPoints[d].N - _knownPoints[slot].N, 2));
    }

    /// <summary>
    /// The dialog result is true on confirm and false on cancel, so the caller can tell the two
    /// apart.
    /// </summary>
    private void OnConfirm(object? s, Avalonia.Interactivity.RoutedEventArgs e) => Close(true);
    private void OnClose(object? s, Avalonia.Interactivity.RoutedEventArgs e) => Close(false);
}
