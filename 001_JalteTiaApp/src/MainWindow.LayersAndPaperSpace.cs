using System.Collections.Concurrent;
using Avalonia.Input;
using Avalonia.Interactivity;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Imagery;
using JalteTia.App.Commands;
using JalteTia.App.Controls;
using JalteTia.App.Dialogs;
using JalteTia.App.Docking;
using JalteTia.App.ViewModels;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Geo;
using JalteTia.Rendering;
using JalteTia.Rendering.Settings;

namespace JalteTia.App;

public partial class MainWindow
{
    /// <summary>
    /// The imagery the drawing can be traced against, or null with the reason in
    /// <paramref name="whyNot"/>.
    /// </summary>
    internal JalteTia.Assistant.Engineering.Imagery.IImagerySource? ImagerySource(
        JalteTia.Geo.MapKind preferred,
        out string? whyNot)
    {
        // Both the drawing's geo settings and a computed reference are needed. Either one alone is
        // not enough to place tiles.
        if (_document?.Settings.Geo is not { } geo || geoRef is not { } reference)
        {
            whyNot = Language.Noun("MAP_NO_GEOREFERENCE");
            return null;
        }

        // Images placed in the drawing need no network.
        var onDisk = new JalteTia.Assistant.Engineering.Imagery.OrthoImagery(_document);
        // Online imagery is offered when either a tile source or a maps key exists. A preferred
        // kind of None falls back to satellite tiles.
        var online = _geoTileSource is null && GoogleMapsKey is null ? null
            : new JalteTia.Assistant.Engineering.Imagery.TileImagery(
                GeoTileSource, preferred is MapKind.None ? MapKind.Aerial : preferred);

        // Images in the drawing, with the map behind them where they run out.
        if (onDisk.Images.Count > 0 && preferred is MapKind.None or MapKind.Aerial)
        {
            whyNot = null;
            // The online layer may be null here. The placed images are then returned with nothing
            // behind them.
            return new JalteTia.Assistant.Engineering.Imagery.LayeredImagery(onDisk, online);
        }

        if (online is null)
        {
            whyNot = Language.Noun("MAP_NO_IMAGERY");
            return null;
        }
        whyNot = null;
        return online;
    }

    /// <summary>
    /// Draws the drawing as an image, world-to-world with the view it traces under — so
    /// a found corner reads back as the point that was clicked.
    /// </summary>
    internal byte[]? TraceRender(int width, int height, BoundingBox3d view, MapUnderlay map)
    {
        var list = Canvas.DisplayList;
        if (list is null) return null;

        var viewport = new Viewport();
        viewport.SetSize(width, height);
        // A margin of zero keeps the view box exactly on the image edges. Any margin would shift
        // every traced pixel away from the world point it is read back as.
        viewport.ZoomToBox(view, marginFraction: 0);

        // The cache loads synchronously so that raster images are already drawn when the surface
        // is snapshotted, not filled in on a later frame.
        using var images = new RasterImageCache { Synchronous = true }; // memory only — this is a render, not a drawing
        using var renderer = new SceneRenderer { Options = Canvas.Options, Images = images, Map = map };
        using var surface = SkiaSharp.SKSurface.Create(
            new SkiaSharp.SKImageInfo(width, height, SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Premul));
        renderer.Render(surface.Canvas, viewport, list, null, true);
        using var img = surface.Snapshot();
        using var data = img.Encode(SkiaSharp.SKEncodedImageFormat.Png, 90);
        return data.ToArray();
    }

    /// <summary>
    /// Shows the trace dialog, waits for it, and returns whether the user accepted it.
    /// </summary>
    internal Func<ImageTraceWindow, Task<bool>>? ImageTraceDialog
    {
        get => _imageTraceDialog;
        set => _imageTraceDialog = value;
    }

    /// <summary>The dialog most recently opened by <see cref="TraceByImageAsync"/>.</summary>
    internal ImageTraceWindow? LastImageTraceWindow
    {
        get => _lastTraceWindow;
        private set => _lastTraceWindow = value;
    }

    /// <summary>The open layer manager window, if any.</summary>
    internal LayerManagerWindow? LayerManager => _layerManager;

    private void InitializeLayerPalette()
    {
        var palette = Gar;
        palette.OpenManager = () => ShowLayerPanel(true);
        palette.MakeObjectLayerCurrent = () => SetCurrentObjectLayer();
        palette.Report = WriteLine;
        palette.ShowList = _options.ShowLayerList;
        palette.ShowListChanged = SetShowLayerList;
    }

    /// <summary>
    /// Opens, brings forward, or closes the layer manager; with no argument a second
    /// call closes what the first one opened.
    /// </summary>
    public void ShowLayerPanel(bool? visible = null)
    {
        // With no argument this toggles: it shows when no manager is open and closes the one that
        // is.
        bool show = visible ?? _layerManager is null;
        if (!show) { _layerManager?.Close(); return; }
        if (_layerManager is not null)
        {
            _layerManager.Activate();
            return;
        }
        _layerManager = new LayerManagerWindow(CurrentDocument, IsCanvasDark, WriteLine);
        _layerManager.Closed += OnLayerManagerClosed;
        _layerManager.Show(this);
    }

    /// <summary>Shows or hides the docked layers palette (the ribbon's Layers button).</summary>
    public void ShowLayersPalette(bool? visible = null) =>
        // The layer list lives on the Layers tab of whichever palette floats.
        Docking.SetVisible(DockManager.Layers, visible ?? GetToggledVisibility(DockManager.Layers));

    private void AttachDocumentEvents(Document doc)
    {
        doc.LayersChanged += OnDocumentLayersChanged;
        doc.CurrentLayerChanged += OnCurrentLayerChanged;
        // Watch every layer's colour and name, wherever it is edited, and repaint.
        AttachLayerWatches(doc);
        Gar.Attach(doc, Canvas.Options.IsDarkBackground);
        _layerManager?.Reload();
        RefreshJogCommands();
    }

    private void DetachDocumentEvents(Document doc)
    {
        doc.LayersChanged -= OnDocumentLayersChanged;
        doc.CurrentLayerChanged -= OnCurrentLayerChanged;
        foreach (var layer in _watchedLayers)
        {
            layer.Changed -= OnWatchedLayerChanged;
            layer.AppearanceChanged -= OnWatchedLayerAppearanceChanged;
        }
        _watchedLayers.Clear();
    }

    private void AttachLayerWatches(Document doc)
    {
        // Drop the layers that left the table and subscribe the ones that joined it.
        var current = doc.Layers.ToHashSet();
        // The list is copied first because the loop removes items from the set it would otherwise
        // be enumerating.
        foreach (var gone in _watchedLayers.Where(layer => !current.Contains(layer)).ToList())
        {
            gone.Changed -= OnWatchedLayerChanged;
            gone.AppearanceChanged -= OnWatchedLayerAppearanceChanged;
            _watchedLayers.Remove(gone);
        }
        // HashSet.Add returns false for layers already watched, so only newly joined layers get
        // handlers. This keeps a layer from being subscribed twice. The filter runs lazily, inside
        // the foreach.
        foreach (var layer in current.Where(_watchedLayers.Add))
        {
            layer.Changed += OnWatchedLayerChanged;
            layer.AppearanceChanged += OnWatchedLayerAppearanceChanged;
        }
    }

    private void OnDocumentLayersChanged(object? sender, EventArgs e)
    {
        // Events from a drawing that is no longer the open one are ignored.
        if (sender != _document)
            return;
        AttachLayerWatches(_document);
        Gar.Reload();
        _layerManager?.Reload();
        RefreshJogCommands();
        RefreshPropertiesPanel();
    }

    private void OnCurrentLayerChanged(object? sender, EventArgs e)
    {
        SyncCurrentLayerSelection();
        RefreshPropertiesPanel();
    }

    /// <summary>A layer's colour changed: regenerate what the renderer has baked already.</summary>
    private void OnWatchedLayerAppearanceChanged(object? sender, EventArgs e) =>
        RegenAsync();

    /// <summary>
    /// Keeps the palette and manager honest about the current layer, by named layer — when
    /// anything but the panel set it (a command, or undo) — so nothing drifts out of step.
    /// </summary>
    private void SyncCurrentLayerSelection()
    {
        if (_document is null)
            return;
        // A count mismatch is the cheap sign that the layer table changed without a LayersChanged
        // event reaching this window.
        if (_document.Layers.Count != _watchedLayers.Count)
        {
            // A command added or removed a layer behind the panels' back.
            OnDocumentLayersChanged(_document, EventArgs.Empty);
            // The full reload already refreshes the list, the manager and the jog commands, so
            // nothing more is needed here.
            return;
        }
        Gar.RefreshItems();
        _layerManager?.RefreshItems();
        RefreshJogCommands();
    }

    // ---- Properties panel --------------------------------------------------

    private void PropertiesShowAllRows(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
        SetPropertiesRows(showMine: false);

    private void PropertiesShowMineRows(object? sender, Avalonia.Interactivity.RoutedEventArgs e) =>
        SetPropertiesRows(showMine: true);

    /// <summary>Switches the properties panel between all rows and the user's own list.</summary>
    internal void SetPropertiesRows(bool showMine)
    {
        PropertiesShowAll.IsChecked = !showMine;
        PropertiesShowMine.IsChecked = showMine;
        RefreshPropertiesPanel();
        // A user's list is not "off", merely empty: say what to do about an empty list.
        if (showMine && PropertiesTable.ItemsSource is List<PropertyRow> { Count: 0 })
            WriteLine(Language.Noun("PROPERTIES_NONE_MINE"));
    }

    private void PropertiesToggleOne(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if ((sender as Avalonia.Controls.Control)?.DataContext is not PropertyRow row) return;
        MyPropertiesToggle(row.Name, !row.IsMine);
    }

    /// <summary>Adds or drops one name from the shown list.</summary>
    internal void MyPropertiesToggle(string name, bool shown)
    {
        // Every case-insensitive match is removed before any add. Showing a name twice therefore
        // still leaves a single entry, and hiding it removes all its spellings.
        _options.MyProperties.RemoveAll(have =>
            string.Equals(have, name, StringComparison.OrdinalIgnoreCase));
        if (shown)
            _options.MyProperties.Add(name);
        // Store the list and redraw the panel.
        SaveOptions();
        RefreshPropertiesPanel();
    }

    private void InitializeInteraction()
    {
        Canvas.SpaceDoubleClick = RegenDoubleClickResets;
        Canvas.Viewport.Changed += (_, _) => ScheduleZoomRefresh();
        Canvas.SizeChanged += (_, _) => ScheduleZoomRefresh();
        // Tunnel routing with handledEventsToo lets the window see pointer input even when a child
        // control handles it first.
        Canvas.AddHandler(InputElement.PointerMovedEvent, OnOverlayPointerMoved, RoutingStrategies.Tunnel, handledEventsToo: true);
        Canvas.AddHandler(InputElement.PointerPressedEvent, OnCanvasPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    /// <summary>The layout frame currently bound to the canvas.</summary>
    public LayoutFrame? ActiveLayoutFrame => Canvas.Layout;

    /// <summary>Tracks layout/viewport switches made in the drawing.</summary>
    private void OnDocumentActiveChanged(object? sender, EventArgs e)
    {
        if (sender != _document || _document is null)
            return;
        _layerManager?.RefreshItems();
        // When the drawing brought its own settings, the full rebuild replaces the layout and
        // viewport sync below.
        if (ReloadDocumentSettings(_document))
        {
            // The drawing's own settings arrived with it: rebuild everything under them.
            RefreshAfterSettingsReload();
            RefreshPropertiesPanel();
            return;
        }
        // Changes this window makes itself raise this event too. The counter drops those echoes.
        // It is a counter rather than a flag so that nested switches stay suppressed until the
        // outermost one ends.
        if (_suppressActiveSync > 0)
            return;
        // The layout is matched first, so the viewport check below compares against the frame of
        // the right layout.
        if (_document.ActiveLayout != Canvas.Layout?.Layout)
            ApplyActiveLayout(_document.ActiveLayout, raiseCommand: false, enterSavedViewport: false);
        if (Canvas.Layout is { } lay && _document.ActiveViewport != lay.Active)
        {
            if (_document.ActiveViewport is { } vp)
                EnterViewport(vp, raiseCommand: false);
            else
                LeavePaperSpace(raiseCommand: false);
        }
    }

    /// <summary>Switches the drawing to the named layout tab (model / paper-space).</summary>
    public void ShowLayout(Layout layout) => ApplyActiveLayout(layout, raiseCommand: true);

    /// <summary>
    /// Makes <paramref name="layout"/> the drawing's active layout: remembers the outgoing
    /// layout's view and swaps the canvas to the incoming layout's display lists.
    /// </summary>
    private void ApplyActiveLayout(Layout layout, bool raiseCommand, bool enterSavedViewport = true)
    {
        var doc = _document;
        if (doc is null)
            return;
        var frame = Canvas.Layout;
        // Choosing the layout already shown only refreshes settings. The frame and its display
        // lists are kept.
        if (ReferenceEquals(layout, frame?.Layout))
        {
            SettingsChanged();
            return;
        }

        // Layouts cannot change while a block is being edited. The settings refresh still runs, so
        // controls bound to the layout snap back to it.
        if (doc.EditingBlock is not null)
        {
            WriteLine(Language.Noun("LAYOUT_NOT_WHILE_BLOCK_EDIT"));
            SettingsChanged();
            return;
        }

        if (raiseCommand)
            // Anything mid-drag belongs to the layout it was started on.
            _processor.Cancel();
        TryRestorePreferred(frame?.Layout, layout);

        // try/finally keeps the suppression counter balanced even if building the layout throws.
        _suppressActiveSync++;
        try
        {
            ShowLayoutBuilding(doc, frame, layout, enterSavedViewport);
        }
        finally
        {
            _suppressActiveSync--;
        }
        SettingsChanged();
        SetActiveToolFromLayout();
        AlignCommandToActiveLayout();
        RefreshPropertiesPanel();
    }

    private void ShowLayoutBuilding(Document doc, LayoutFrame? frame, Layout layout, bool enterSavedViewport)
    {
        // The outgoing layout's view is stored before anything is swapped, while the canvas still
        // shows it.
        if (frame is not null)
            StoreViewOf(frame);

        if (layout is null)
        {
            // Back to model space: show the model lists and drop the sheet's.
            var paper = frame.Paper;
            SwapDisplayLists(() => Canvas.SwapDisplayList(frame.Model!, _modelViewBeforeLayout)!);
            if (!ReferenceEquals(paper, frame.Model))
                paper?.Dispose();
            doc.SetActiveLayout(null);
            return;
        }

        // The model display list passes from frame to frame. Only the paper list is rebuilt for
        // each layout.
        var outgoingFrame = frame is null ? Canvas.DisplayList : frame.Model;
        var outgoingPaper = frame?.Paper;
        // Leaving model space: keep its view for the way back.
        if (frame is null)
            _modelViewBeforeLayout = Canvas.Viewport.Snapshot();
        SeedLayout(doc, layout, outgoingFrame);

        // This layout's page, over the model lists it shares with the outgoing one.
        var rebuilt = new LayoutFrame(layout) { Model = outgoingFrame };
        rebuilt.Paper = DisplayListBuilderFor(false).Build(doc, layout.Block);
        // The viewport line-type lists are created once and shared by every layout. They render
        // under the canvas's lock.
        rebuilt.LineTypeLists = _viewLineTypeLists ??= new JalteTia.Rendering.ViewportLineTypeLists(_textEngine, JalteTia.Assistant.Engineering.GeoPerimeter.ViewColor)
        {
            SyncRoot = Canvas.RenderLock,
        };

        var incoming = rebuilt;
        ApplyLayoutDecorationVisibility(incoming);
        // Each layout keeps its own visit record: the paper view it was left at and whether a
        // viewport was active. A first visit starts fitted to the sheet.
        var visit = _layoutVisits.GetOrCreateValue(layout);
        incoming.PaperView = visit.PaperView ?? StartingPaperView(layout);

        doc.SetActiveLayout(layout);
        SwapDisplayLists(() => ShowPaperList(rebuilt, rebuilt.Paper, incoming.PaperView));
        // The old paper list is disposed only when it is not the same list as the model list,
        // which lives on in the new frame.
        if (!ReferenceEquals(outgoingPaper, outgoingFrame))
            outgoingPaper?.Dispose();
        // A layout left while inside a viewport is re-entered through its default viewport, not
        // necessarily the one that was active before.
        if (enterSavedViewport && visit.InModelSpace && layout.DefaultViewport is { } home)
            EnterViewport(home, raiseCommand: false);
    }

    /// <summary>
    /// Enters the viewport's model space — raised by the user's own command, so any
    /// command in progress is cancelled first.
    /// </summary>
    public bool EnterModelSpace(PaperViewport? viewport = null) => EnterViewport(viewport, raiseCommand: true);

    private bool EnterViewport(PaperViewport? viewport, bool raiseCommand)
    {
        var frame = Canvas.Layout;
        if (frame is null || _document is null)
        {
            WriteLine(Language.Noun("ERROR_NO_PAPER_SPACE_FOR_VIEWPORTS"));
            return false;
        }
        var layout = frame.Layout;
        // No viewport named: the active one, else the layout's default.
        viewport ??= frame.Active ?? layout.DefaultViewport;
        if (viewport is null || !layout.CanActivate(viewport))
        {
            WriteLine(Language.Noun("ERROR_VIEWPORT_NOT_FOUND"));
            return false;
        }
        // Entering the viewport that is already active changes nothing and still counts as
        // success.
        if (ReferenceEquals(viewport, frame.Active))
            return true;

        // The first trip off the sheet: keep the view the sheet was left on, for the
        // way back.
        if (frame.Active is null)
            frame.PaperView = Canvas.Viewport.Snapshot();
        if (raiseCommand)
            _processor.Cancel();
        _suppressActiveSync++;
        try
        {
            frame.Active = viewport;
            _document.SetActiveViewport(viewport);
            // The display list is derived for this viewport from the paper viewport at the current
            // canvas size, then snapshotted before it is swapped in.
            var derived = LayoutFrame.Derive(LayoutViewport(frame), viewport).Snapshot();
            SwapDisplayLists(() => ShowPaperList(frame, frame.Model!, derived));
        }
        finally { _suppressActiveSync--; }
        SetActiveToolFromViewport();
        AlignCommandToActiveLayout();
        RefreshPropertiesPanel();
        return true;
    }

    /// <summary>
    /// Leaves the current viewport's model space back to paper space — the user's
    /// own request.
    /// </summary>
    public bool EnterPaperSpace() => LeavePaperSpace(raiseCommand: true);

    private bool LeavePaperSpace(bool raiseCommand)
    {
        if (Canvas.Layout is not { } frame || _document is null)
        {
            WriteLine(Language.Noun("ERROR_NO_PAPER_SPACE_FOR_VIEWPORTS"));
            return false;
        }
        if (frame.Active is null)
        {
            WriteLine(Language.Noun("ERROR_ALREADY_IN_PAPER_SPACE"));
            return false;
        }
        if (raiseCommand)
            _processor.Cancel();
        _suppressActiveSync++;
        try
        {
            frame.Active = null;
            _document.SetActiveViewport(null);
            SwapDisplayLists(() => ShowPaperList(frame, frame.Paper!, frame.PaperView));
        }
        finally { _suppressActiveSync--; }
        // The pane rectangle belongs to the viewport just left. Paper space has none.
        Canvas.PaneRect = null;
        AlignCommandToActiveLayout();
        RefreshPropertiesPanel();
        return true;
    }

    private void StoreViewOf(LayoutFrame frame)
    {
        var visit = _layoutVisits.GetOrCreateValue(frame.Layout);
        // While a viewport is active the canvas shows model space, so the paper view is taken from
        // the frame, not from the canvas.
        visit.PaperView = frame.Active is null ? Canvas.Viewport.Snapshot() : frame.PaperView;
        visit.InModelSpace = frame.Active is not null;
    }

    /// <summary>
    /// Swaps the canvas's display list without capturing the swapped-in list's view state.
    /// </summary>
    private void SwapDisplayLists(Func<DisplayList> swap)
    {
        // The flag stops the display-list change handler from recording view state for the
        // incoming list. The finally block resets it even if the swap throws.
        _suppressDisplayListStateCapture = true;
        try
        {
            swap();
        }
        finally
        {
            _suppressDisplayListStateCapture = false;
        }
    }

    /// <summary>The paper viewport of <paramref name="frame"/> at the canvas's size.</summary>
    private Viewport LayoutViewport(LayoutFrame frame) =>
        frame.PaperViewport(Canvas.Viewport.Width, Canvas.Viewport.Height);

    /// <summary>
    /// The view the pane shows while <paramref name="layout"/> is paper space: it fits
    /// the sheet.
    /// </summary>
    private (double X, double Y, double Height) StartingPaperView(Layout layout)
    {
        double width = Canvas.Viewport.Width;
        double height = Canvas.Viewport.Height;
        var sheet = layout.Page.Sheet;
        var fit = new Viewport();
        fit.SetSize(width, height);
        // The 0.05 margin fraction leaves a border around the sheet. For example, in an 800 by 600
        // pane the page is fitted to about 5% inside the edges.
        fit.ZoomToBox(new BoundingBox3d(
            new Vector3d(sheet.MinX, sheet.MinY, 0),
            new Vector3d(sheet.MaxX, sheet.MaxY, 0)), 0.05);
        return fit.Snapshot();
    }
}
