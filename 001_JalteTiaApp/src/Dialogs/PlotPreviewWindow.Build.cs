/*
 * Builds the plot preview window entirely in code: a wrap panel of tool buttons docked on top, and
 * below it a scroll viewer holding a canvas with the paper and the rubber band. Pointer and wheel
 * events on the canvas, size changes of the viewer, and the window's key and open events go to
 * handlers kept elsewhere in the class. The toolbar and the canvas's context menu reach the same
 * actions. Construction ends by selecting pan mode and showing the first page.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;

namespace JalteTia.App.Dialogs;

public sealed partial class PlotPreviewWindow
{
    private readonly Button _prev;
    private readonly Button _next;
    private readonly Button _addPlot;
    private readonly MenuItem _plotMenu;
    private readonly CheckBox _dontAskAgain;
    /// <summary>
    /// Created by its field initializer, so it already exists when the constructor body calls
    /// ModeButton and SetMode.
    /// </summary>
    private readonly Dictionary<PlotPreviewMode, ToggleButton> _modes = new();

    /// <summary>
    /// The preview of <paramref name="pages"/> under <paramref name="title"/>: a tool row (plot,
    /// pan, zoom, window, fit, previous/next page), the sheet on a scrollable canvas with the
    /// window rubber band, and the same commands on the canvas's context menu. Without a
    /// <paramref name="plot"/> action the plot commands stay disabled.
    /// </summary>
    public PlotPreviewWindow(IReadOnlyList<PlotPreviewPage> pages, string title, Action? plot)
    {
        // Stored first, because ShowPage(0) at the end of the constructor reads the page list.
        _pages = pages;
        Name = "PlotPreviewWindow";
        Title = title;
        Width = 900;
        Height = 700;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // With Stretch.Fill the image takes whatever size the paper border is given, so the
        // sheet's shape on screen follows the border rather than the bitmap.
        _img = new Image { Name = "PreviewImage", Stretch = Stretch.Fill };
        _paper = new Border { Name = "PreviewPaper", Background = Brushes.White, Child = _img };
        // The band is hidden and not hit-testable, so while a window is being dragged it never
        // takes pointer events away from the canvas.
        _ruber = new Avalonia.Controls.Shapes.Rectangle { Name = "PreviewRubberBand", Stroke = Brushes.DodgerBlue, StrokeThickness = 1, IsVisible = false, IsHitTestVisible = false };
        // A transparent background, unlike none, lets empty canvas area receive pointer presses.
        // The band is added after the paper, so it draws on top of it.
        _canvas = new Canvas { Name = "PreviewCanvas", Background = Brushes.Transparent, Children = { _paper, _ruber } };
        _sv = new ScrollViewer { Name = "PreviewViewer", HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _canvas };
        _text = new TextBlock { Name = "PreviewPageText", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0) };

        _addPlot = Button("PreviewPlot", "Plot", "Plot", "Plot the sheets", Plot);
        _prev = Button("PreviewPrevious", "Previous", "Previous", "Previous sheet (Page Up)", ShowPreviousPage);
        _next = Button("PreviewNext", "Next", "Next", "Next sheet (Page Down)", ShowNextPage);
        _dontAskAgain = new CheckBox { Name = "PreviewDontAskAgain", Content = "Don't ask again", IsVisible = false, VerticalAlignment = VerticalAlignment.Center };
        var close = Button("PreviewClose", null, "Close", "Close the preview (Esc)", Close);
        var tools = new WrapPanel
        {
            Name = "PreviewTools",
            Margin = new Thickness(6),
            Children =
            {
                _addPlot,
                ModeButton("PreviewPan", "Pan", "Pan", "Drag to pan", PlotPreviewMode.Pan),
                ModeButton("PreviewZoom", "Zoom", "Zoom", "Drag up or down to zoom", PlotPreviewMode.Zoom),
                ModeButton("PreviewWindow", "ZoomWindow", "Window", "Drag a window to zoom to", PlotPreviewMode.Window),
                Button("PreviewFit", "ZoomExtents", "Fit", "Fit the sheet", Fit),
                _prev, _text, _next, _dontAskAgain, close,
            }
        };

        _plotMenu = Item("PreviewMenuPlot", "Plot", Plot);
        _canvas.ContextMenu = new ContextMenu
        {
            Items =
            {
                _plotMenu,
                Item("PreviewMenuPan", "Pan", UsePan),
                Item("PreviewMenuZoom", "Zoom", UseZoom),
                Item("PreviewMenuWindow", "Window", UseWindow),
                Item("PreviewMenuFit", "Fit", FitFromMenu),
                Item("PreviewMenuNext", "Next sheet", ShowNextFromMenu),
                Item("PreviewMenuPrevious", "Previous sheet", ShowPreviousFromMenu),
            }
        };
        // Assigned only after both plot commands, the button and the menu item, have been created.
        PlotAction = plot;

        _canvas.PointerPressed += OnPointerPressed;
        _canvas.PointerMoved += OnPointerMoved;
        _canvas.PointerReleased += OnPointerReleased;
        _canvas.PointerWheelChanged += OnPointerWheelChanged;
        _sv.SizeChanged += OnViewerSizeChanged;
        KeyDown += OnKeyDown;
        Opened += OnOpened;

        // The tool row is docked on top; the viewer, added last, fills the rest of the window.
        var root = new DockPanel();
        DockPanel.SetDock(tools, Dock.Top);
        root.Children.Add(tools);
        root.Children.Add(_sv);
        Content = root;
        SetMode(PlotPreviewMode.Pan);
        ShowPage(0);
    }
}
