/*
 * Shows rendered plot sheets one at a time on a scrollable canvas, where the user can pan, zoom,
 * drag a zoom window and step between sheets before choosing to plot. ShowPage renders and caches
 * a sheet's bitmap, then resets zoom. ApplyZoom sizes the canvas as a multiple of the viewport and
 * centres a paper border with the bitmap's aspect ratio. The pointer handlers share the press and
 * drag points and act according to the current mode, which SetMode also shows in the toggle
 * buttons and cursor. Plot records the request, closes the window and only then runs the caller's
 * action.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using JalteTia.App.Controls;
using JalteTia.App;
using System;
using System.Collections.Generic;
using System.IO;

namespace JalteTia.App.Dialogs;

/// <summary>Printer-page preview with Pan / Zoom / Window / Zoom-extents and
/// previous/next page navigation for multi-sheet plots.</summary>
public sealed partial class PlotPreviewWindow : UmbrellaWindow
{
    private readonly IReadOnlyList<PlotPreviewPage> _pages;
    /// <summary>
    /// Rendered bitmaps by page index; a null entry marks a page whose render returned nothing, so
    /// it is not rendered again.
    /// </summary>
    private readonly Dictionary<int, Bitmap?> _cache = new();
    private readonly Image _img;
    private readonly Border _paper;
    private readonly Canvas _canvas;
    private readonly Avalonia.Controls.Shapes.Rectangle _ruber;
    private readonly ScrollViewer _sv;
    private readonly TextBlock _text;
    private const double Fill = 0.92;
    private double _zoom = 1;
    private int _page;
    /// <summary>
    /// Last pointer position in scroll-viewer coordinates while the left button is held; null when
    /// no drag is active, which the move and release handlers check.
    /// </summary>
    private Point? _drag;
    /// <summary>
    /// Press point in canvas coordinates, used as the zoom anchor and the rubber-band corner.
    /// </summary>
    private Point _press;
    private Action? _plot;
    private PlotPreviewMode _mode = PlotPreviewMode.Pan;
    private bool _plotRequested;

    public Action? PlotAction
    {
        get => _plot;
        // The plot button and menu item are enabled only while there is an action to run.
        set { _plot = value; _addPlot.IsEnabled = value is not null; _plotMenu.IsEnabled = value is not null; }
    }
    public bool PlotRequested { get => _plotRequested; private set => _plotRequested = value; }

    public PlotPreviewWindow() : this(Array.Empty<PlotPreviewPage>(), Loc.Plot, null)
    {
    }

    private static object Glyph(string? icon, string label)
    {
        if (icon is null) return label;
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            Children = { new Controls.Icon { Kind = icon, VerticalAlignment = VerticalAlignment.Center }, new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center } }
        };
    }

    private static Button Button(string name, string? icon, string label, string tip, Action action)
    {
        var button = new Button { Name = name, Content = Glyph(icon, label), Margin = new Thickness(0, 0, 4, 0) };
        ToolTip.SetTip(button, tip);
        button.Click += (_, _) => action();
        return button;
    }

    private ToggleButton ModeButton(string name, string icon, string label, string tip, PlotPreviewMode mode)
    {
        var button = new ToggleButton { Name = name, Content = Glyph(icon, label), Margin = new Thickness(0, 0, 4, 0) }; button.Classes.Add("tool");
        ToolTip.SetTip(button, tip);
        button.Click += (_, _) => SetMode(mode);
        // Registers the button so SetMode can keep the matching mode button checked.
        _modes[mode] = button;
        return button;
    }

    /// <summary>
    /// Relabels the plot commands and shows the "don't ask again" box, whose state is read back
    /// through DontAskAgain.
    /// </summary>
    public void AskBeforeExport(string label)
    {
        _addPlot.Content = label;
        _plotMenu.Header = label;
        _dontAskAgain.IsVisible = true;
    }

    public int PageCount => _pages.Count;
    public int PageIndex => _page;
    public string PageText => _text.Text ?? string.Empty;
    public bool DontAskAgain
    {
        get => _dontAskAgain.IsChecked == true;
        set => _dontAskAgain.IsChecked = value;
    }
    public PlotPreviewMode Mode => _mode;
    public IBrush? PreviewBackground { get => _sv.Background; set => _sv.Background = value; }

    public bool HasImage => _img.Source is not null;
    public double Zoom => _zoom;
    public Bitmap? PageImage => _img.Source as Bitmap;

    public void ShowPage(int index)
    {
        // With no pages, shows a message, disables navigation and leaves the image as it is.
        if (_pages.Count == 0) { _text.Text = "No sheets"; _prev.IsEnabled = _next.IsEnabled = false; return; }
        // Clamping makes a step past the first or last page redisplay the current page.
        _page = Math.Clamp(index, 0, _pages.Count - 1);
        if (!_cache.TryGetValue(_page, out var bitmap))
        {
            // Render runs once per page; later visits use the cache.
            byte[]? bytes = _pages[_page].Render();
            bitmap = bytes is null ? null : new Bitmap(new MemoryStream(bytes));
            _cache[_page] = bitmap;
        }
        _img.Source = bitmap;
        _text.Text = $"{_page + 1} of {_pages.Count}";
        _prev.IsEnabled = _page > 0; _next.IsEnabled = _page < _pages.Count - 1;
        _prev.IsVisible = _next.IsVisible = _text.IsVisible = _pages.Count > 1;
        ToolTip.SetTip(_text, _pages[_page].Title);
        SetZoom(1);
    }

    public void SetMode(PlotPreviewMode mode)
    {
        _mode = mode;
        foreach (var (item, button) in _modes) button.IsChecked = item == mode;
        _canvas.Cursor = new Cursor(mode switch { PlotPreviewMode.Zoom => StandardCursorType.SizeNorthSouth, PlotPreviewMode.Window => StandardCursorType.Cross, _ => StandardCursorType.Hand });
    }

    public void Pan(double dx, double dy)
    {
        _sv.Offset = new Vector(_sv.Offset.X + dx, _sv.Offset.Y + dy);
    }

    public void SetZoom(double zoom)
    {
        ApplyZoom(zoom, null);
    }

    public void ZoomWindow(Rect rect)
    {
        var viewport = _sv.Bounds.Size;
        if (rect.Width < 4 || rect.Height < 4 || viewport.Width <= 0 || viewport.Height <= 0) return;
        // Scales so the whole selection fits: a 1000x600 viewport and a 200x100 selection give
        // min(5, 6) = 5.
        var ratio = Math.Min(viewport.Width / rect.Width, viewport.Height / rect.Height);
        double old = _zoom;
        ApplyZoom(_zoom * ratio, null);
        // Uses the zoom actually applied after clamping to 32, so the offset matches the new
        // canvas size.
        var scale = _zoom / old;
        // Centres the scaled selection centre in the viewport.
        _sv.Offset = new Vector(rect.Center.X * scale - viewport.Width / 2, rect.Center.Y * scale - viewport.Height / 2);
    }

    private void ApplyZoom(double zoom, Point? anchor)
    {
        double old = _zoom;
        // 1 is the fitted view, so the canvas never shrinks below the viewport.
        _zoom = Math.Clamp(zoom, 1, 32);
        var view = _sv.Bounds.Size;
        // Before layout the zoom is only stored; OnViewerSizeChanged applies it once the viewer
        // has a size.
        if (view.Width <= 0 || view.Height <= 0) return;
        double width = view.Width * _zoom, height = view.Height * _zoom;
        _canvas.Width = width;
        _canvas.Height = height;
        // The paper takes the bitmap's width-to-height ratio, or 1.414 when there is no image.
        double aspect = _img.Source is Bitmap b && b.PixelSize.Height > 0 ? (double)b.PixelSize.Width / b.PixelSize.Height : 1.414;
        // Largest paper that fits both ways: a 1000x600 canvas at aspect 1.414 gives min(920,
        // 552*1.414≈780.5), so a 780.5x552 paper at left 109.75, top 24.
        double paperWidth = Math.Min(width * Fill, height * Fill * aspect);
        double paperHeight = paperWidth / aspect;
        _paper.Width = paperWidth;
        _paper.Height = paperHeight;
        Canvas.SetLeft(_paper, (width - paperWidth) / 2);
        Canvas.SetTop(_paper, (height - paperHeight) / 2);
        if (anchor is { } p)
        {
            // Keeps the canvas point under the anchor at the same viewport position: it sat at p -
            // offset and moves to p * ratio.
            double ratio = _zoom / old;
            _sv.Offset = new Vector(p.X * ratio - (p.X - _sv.Offset.X), p.Y * ratio - (p.Y - _sv.Offset.Y));
        }
    }

    private void Plot()
    {
        var action = PlotAction;
        if (action is null) return;
        // Set before closing so the caller can read it once the window has closed; the action runs
        // after Close.
        PlotRequested = true;
        Close();
        action();
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(_canvas).Properties.IsLeftButtonPressed) return;
        _drag = e.GetPosition(_sv);
        _press = e.GetPosition(_canvas);
        if (_mode == PlotPreviewMode.Window)
        {
            // Window mode starts a zero-size rubber band at the press point.
            _ruber.IsVisible = true;
            Canvas.SetLeft(_ruber, _press.X);
            Canvas.SetTop(_ruber, _press.Y);
            _ruber.Width = _ruber.Height = 0;
        }
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_drag is not { } start) return;
        var point = e.GetPosition(_sv);
        switch (_mode)
        {
            // Content follows the pointer: dragging right by 10 reduces the horizontal offset by
            // 10.
            case PlotPreviewMode.Pan: Pan(start.X - point.X, start.Y - point.Y); break;
            // Zoom grows 1% per pixel dragged upward, anchored at the press point; 10 pixels up
            // multiplies it by 1.01^10 ≈ 1.105.
            case PlotPreviewMode.Zoom: ApplyZoom(_zoom * Math.Pow(1.01, start.Y - point.Y), _press); break;
            case PlotPreviewMode.Window:
                var drawn = e.GetPosition(_canvas);
                var ruber = new Rect(_press, drawn).Normalize();
                Canvas.SetLeft(_ruber, ruber.X);
                Canvas.SetTop(_ruber, ruber.Y);
                _ruber.Width = ruber.Width;
                _ruber.Height = ruber.Height;
                break;
        }
        // Each move is measured from the previous one, so pan and zoom apply step by step.
        _drag = point;
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_drag is null)
            return;
        _drag = null;
        if (_mode == PlotPreviewMode.Window)
        {
            _ruber.IsVisible = false;
            // Zooms to the released rubber band; ZoomWindow ignores rectangles under 4 pixels,
            // such as a plain click.
            ZoomWindow(new Rect(_press, e.GetPosition(_canvas)).Normalize());
        }
    }

    private void OnOpened(object? sender, EventArgs e)
    {
        // Adds a drop shadow to the paper only when the theme supplies a Color under that key.
        if (this.TryFindResource("UmbrellaShadow", ActualThemeVariant, out var shadow) && shadow is Color color)
            _paper.BoxShadow = new BoxShadows(new BoxShadow { OffsetX = 6, OffsetY = 6, Blur = 8, Color = color });
    }

    private void ShowPreviousPage() => ShowPage(_page - 1);

    private void ShowNextPage() => ShowPage(_page + 1);

    private void Fit() => SetZoom(1);

    private static MenuItem Item(string name, string header, Action action)
    {
        var item = new MenuItem { Name = name, Header = header };
        item.Click += (_, _) => action();
        return item;
    }

    private void UsePan() => SetMode(PlotPreviewMode.Pan);

    private void UseZoom() => SetMode(PlotPreviewMode.Zoom);

    private void UseWindow() => SetMode(PlotPreviewMode.Window);

    private void FitFromMenu() => SetZoom(1);

    private void ShowNextFromMenu() => ShowPage(_page + 1);

    private void ShowPreviousFromMenu() => ShowPage(_page - 1);

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
            case Key.Escape:
                // Enter and Escape both close without plotting.
                Close();
                break;
            case Key.PageDown:
                ShowPage(_page + 1);
                break;
            case Key.PageUp:
                ShowPage(_page - 1);
                break;
            default:
                // Other keys are left unhandled.
                return;
        }
        e.Handled = true;
    }

    private void OnViewerSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // Re-fits the canvas and paper to the new viewport at the current zoom.
        SetZoom(_zoom);
    }

    private void OnPointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        // Each wheel step scales zoom by 1.25 around the pointer, within the 1 to 32 range.
        ApplyZoom(e.Delta.Y > 0 ? _zoom * 1.25 : _zoom / 1.25, e.GetPosition(_canvas));
        e.Handled = true;
    }
}
