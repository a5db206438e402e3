using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using SkiaSharp;
using JalteTia.App.Controls.Scene;
using JalteTia.App.Editing;
using JalteTia.App.Services;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Drafting;
using JalteTia.Editor.Input;
using JalteTia.Rendering;
using Point = Avalonia.Point;

namespace JalteTia.App.Controls;

/// <summary>
/// The canvas core the other parts share: the view, options, coordinate conversion, the layers'
/// render handshake and the state fields read across the partial files.
/// </summary>
public sealed partial class CadCanvas
{
    private List<int> _vertexHits = new();
    private int _vertexIndex;
    private (Vector3d, Vector3d)? _acquiredPath;
    private readonly GripSource _grips = new();
    private Point _panFrom;
    private bool _panning;
    private bool _panMode;
    private long _lastMoveTicks;
    private bool _moveQueued;
    private readonly DispatcherTimer _shortcutMenuTimer = new();
    private bool _shortcutMenuTimerFired;
    private Action<string>? _nextSceneFrame;
    private long _sceneRenderStarted;
    private int _previewReuseCount;
    private EventHandler? _zoomInLimitReached;
    private long _zoomLimitNotifiedTicks;
    private Action<int>? _divisionContext;
    private Action<int>? _divisionLineDoubleClicked;
    private Action? _displayListChanging;
    private Action? _displayListRebuilt;
    private double _zoomRemaining;
    private Point _zoomAnchor;
    private bool _zoomFrameArmed;
    private ViewTransition? _zoomTransition;
    private long _lastWheelTicks;
    private static int _orthoOverrideDelayMs;
    private readonly HashSet<Entity> _selectionSet = new();
    private readonly HashSet<Entity> _selectionHandleSet = new();
    private List<Entity> _selection => _pickedEntities;
    private int _renderBusy;
    private long _warmSceneUntil;
    private IReadOnlyList<PickHit> _pickHits = Array.Empty<PickHit>();
    private int _pickIndex;
    private bool _pickAnchored;
    private Action? _repaintPickFilter;
    private readonly DispatcherTimer _shiftTimer = new();
    private bool _shiftTimerReady;
    private bool _shiftUsedForTyping;
    private bool _rolloverTimerReady;
    private IReadOnlyCollection<Entity> _areaPreview = Array.Empty<Entity>();
    private readonly List<Entity> _previewScratch = new();
    private readonly List<Entity> _boxHits = new();
    private bool _liveViewSet;
    private object? _paneFramed;
    private object? _nearPaper;
    private Point? _selectionDrag;
    private bool _selectionDragMoved;
    private bool _rubberBand;
    private Point? _dragStart;
    private int _aperture;
    private bool _suppressHover;
    private int _prewarmGeneration;
    private bool _gpuProbeStarted;
    private bool _lassoing;
    private readonly List<Point> _lassoPoints = new();
    /// <summary>Each wheel notch zooms by this factor.</summary>
    private double WheelZoomFactor => 1d + ZoomFactor / 240d;
    private bool _gpuShareAvailable;

    /// <summary>The view: centre, scale and twist of the model shown.</summary>
    public Viewport Viewport { get; } = new();

    public RenderOptions Options => _options;

    public DraftingSettings Drafting
    {
        get => _drafting;
        set => _drafting = value;
    }

    public DisplayList? DisplayList => _displayList;

    public PreviewBuilder? PreviewBuilder
    {
        get => _previewBuilder;
        set => _previewBuilder = value;
    }

    /// <summary>Asked on right-click and hover: is a command running.</summary>
    public Func<bool>? IsCommandActive
    {
        get => _isCommandActive;
        set => _isCommandActive = value;
    }

    /// <summary>The frame probe while probing is on.</summary>
    internal FrameProbe? Probe => _probeEnabled ? _frameProbe ??= new FrameProbe() : null;

    /// <summary>Until this timestamp the GPU layer keeps redrawing to warm its caches.</summary>
    internal long WarmSceneUntil => _warmSceneUntil;

    /// <summary>The grid to draw under the scene, or null while the grid is off.</summary>
    internal GridSpec? GridSpec() => _gridDisplay ? _gridSpec : null;

    /// <summary>SELECTIONPREVIEW bits: 1 while a command runs, 2 while none runs.</summary>
    private static class PointerMode
    {
        public const int HoverSelection = 2;
    }

    /// <summary>VTENABLE bits: which view changes are animated.</summary>
    private static class ViewTransitionMode
    {
        public const int ZoomCommand = 1;
    }

    /// <summary>The tip line of a point request: its prompt.</summary>
    private static CursorTips? PromptOf(CanvasInput input)
        => new(input.Request.Prompt, Array.Empty<DynamicInputField>(), string.Empty);

    /// <summary>A new list may come from another drawing: image paths resolve afresh.</summary>
    private void RebuildImages(DisplayList? list) => _images.ForgetPaths();

    /// <summary>Prepares the list on the scene layer, then redraws.</summary>
    private Task DisplaySceneAsync(DisplayList? list, bool commit)
    {
        _pendingPrepare = list is null ? Task.CompletedTask : PrepareDisplayListAsync(list);
        InvalidateScene();
        return _pendingPrepare;
    }

    private void ZoomToModelExtents()
    {
        if (_displayList is { } list && !list.Extents.IsEmpty)
            Viewport.ZoomToBox(list.Extents);
    }

    private void ZoomView(double cx, double cy, double width, double height)
        => Viewport.Fit(cx, cy, width, height, 0, 0, Viewport.Width, Viewport.Height);

    private void ZoomScreenWindow(double cx, double cy, double width, double height)
        => ZoomView(cx, cy, Math.Abs(width), Math.Abs(height));

    /// <summary>Zoom animations interpolate the view height on a log scale.</summary>
    private static double ScreenHeightScalar(double height) => Math.Log(Math.Max(height, 1e-300));

    /// <summary>The hovered entity's rollover tip waits for the cursor to settle on it.</summary>
    private void ComposeOverlay(Entity? entity) => RestartRolloverTimer(entity);

    /// <summary>Entities drawn highlighted with the selection, e.g. the lot a panel row points at.</summary>
    public void SetHighlight(IReadOnlyCollection<Entity> entities)
    {
        _highlighted = entities;
        _highlightRevision++;
        InvalidateScene();
    }

    public IReadOnlyList<Entity> Selection => _selection;

    /// <summary>Redraws the scene after the document changed under it.</summary>
    public void Refresh() => InvalidateScene();

    /// <summary>Passes a one-line hint to the status handler.</summary>
    public void SetHint(string text) => _status?.Invoke(text);

    public OverlayRenderer Overlay => _overlay;

    /// <summary>ZOOMFACTOR: the wheel zoom step, 3 to 100; 60 zooms by 1.25 a notch.</summary>
    public int ZoomFactor { get; set; } = 60;

    /// <summary>The LineTypeTextLimit setting, as the shell passes it on.</summary>
    public int LineTypeTextLimit { get; set; } = 200000;

    private void RefreshPickState()
    {
        if (_cursorWorld is { } world)
            UpdatePickHits(world);
    }

    /// <summary>During an entity pick the entity the pick would take is highlighted.</summary>
    private void UpdatePickHighlight()
    {
        if (_cursorCanvas is { } screen)
            RefreshHover(screen);
    }

    /// <summary>The request sets no constraint of its own beyond snap, tracking, ortho and polar.</summary>
    private static Vector3d ConstrainCursor(InputRequest request, Vector3d world, Vector3d raw) => world;

    /// <summary>The entity a double-click at the point lands on: the first hover hit.</summary>
    private Entity? DoubleClickTarget(Point screen)
    {
        if (_displayList is not { } list) return null;
        UpdateHoverHits(list, screen);
        return _hoverHits.Count > 0 ? _hoverHits[0] : null;
    }

    /// <summary>A closed screen path through the world points.</summary>
    private SKPath CreateLoopPath(IReadOnlyList<Vector3d> points, bool close) => CreatePolylinePath(points, close);

    /// <summary>A screen path through the world points, closed when asked.</summary>
    private SKPath CreatePolylinePath(IReadOnlyList<Vector3d> points, bool close)
    {
        var path = new SKPath();
        for (var i = 0; i < points.Count; i++)
        {
            var p = ToCanvas(points[i]);
            if (i == 0) path.MoveTo(p);
            else path.LineTo(p);
        }
        if (close && points.Count > 2) path.Close();
        return path;
    }

    /// <summary>A dynamic-input field: pending typed text wins over the measured text.</summary>
    private DynamicInputField DynamicField(int index, string text, SKPoint? at)
        => new(_dynInputTexts[index] ?? text, index == _dynInputField, _dynInputValues[index].HasValue) { At = at };

    /// <summary>DYNMODE bit 2: dimensional input fields are shown.</summary>
    private bool DynamicFieldsShown(InputRequest request) => (Drafting.DynMode & 2) != 0;

    /// <summary>The tracking line of the tips: the snap mode the cursor sits on.</summary>
    private string TrackingTip(CanvasInput input) => _snap is { } snap ? ModeName(snap.Mode) : string.Empty;

    /// <summary>Typed sizes take their sign from the cursor's side of the base point.</summary>
    private static double SideSign(double delta) => delta < 0 ? -1d : 1d;

    private const uint SPI_GETKEYBOARDDELAY = 0x0016;

    private static SKPoint ScreenPoint(Vector3d world, Viewport viewport)
    {
        var (x, y) = viewport.WorldToScreen(world.X, world.Y);
        return new SKPoint((float)x, (float)y);
    }

    /// <summary>A box or lasso is being dragged, so the entities it would take are previewed.</summary>
    private bool AreaPreviewActive => _dragStart is not null || _lassoing;

    private void ShiftTimerTick(object? sender, EventArgs e) => ShiftDelayElapsed();

    private void RolloverTimerTick(object? sender, EventArgs e) => ShowRollover();

    /// <summary>The marker stays on the picked point until the cursor moves on.</summary>
    private void PinMark(Vector3d point) => InvalidateOverlay();

    /// <summary>A point request with dynamic-input fields is pending.</summary>
    private bool DynamicInputActive => _input is { } input && DynamicModeFor(input.Request) is not null;

    /// <summary>While a hot grip is being dragged the tips follow its edit.</summary>
    private CursorTips? ActiveGripShellTips() => _hotGrip is not null ? CurrentTips : null;

    /// <summary>A request from a base point (move, copy, rotate...) shows its tips at the cursor.</summary>
    private CursorTips? TransformTips() => _input is { Request.BasePoint: not null } ? CurrentTips : null;

    /// <summary>Walks the large entities of the list in the background, counting the polylines
    /// warmed; a newer generation stops an older run.</summary>
    private Task PrewarmAsync(DisplayList list, List<Entity> big, int generation, TaskCompletionSource done)
    {
        try
        {
            foreach (var entity in big)
            {
                if (generation != _prewarmGeneration) break;
                if (entity is Polyline) PrewarmedPolylines++;
            }
        }
        finally
        {
            done.TrySetResult();
        }
        return Task.CompletedTask;
    }

    public void InvalidateOverlay() => _overlayLayer.InvalidateVisual();

    private void OnViewportChanged(object? sender, EventArgs e)
    {
        _sceneLayer.Invalidate();
        _viewChanged?.Invoke();
    }

    private void OnViewportChangedOverlay(object? sender, EventArgs e) => InvalidateOverlay();

    private void OnImagesChanged(object? sender, EventArgs e) => InvalidateScene();

    /// <summary>The dwell timer acquires the hovered snap point as a tracking point.</summary>
    private void OnTrackingTimerTick(object? sender, EventArgs e)
    {
        _trackingTimer.Stop();
        if (_snap is { } snap && OsnapTracking.Acquirable(snap.Mode))
            _tracking.HoverPoint(snap.Point, Stopwatch.GetElapsedTime(0));
        InvalidateOverlay();
    }

    /// <summary>After the hover delay the grip under the cursor turns hot.</summary>
    private void OnGripHoverTimerTick(object? sender, EventArgs e)
    {
        _gripHoverTimer.Stop();
        if (!_gripHoverPending) return;
        _gripHoverPending = false;
        _hotGrip = _hoverGrip;
        InvalidateOverlay();
    }

    /// <summary>Builds the scene layer the preference asks for; Auto tries the GPU first.</summary>
    private void ApplyRendererPreference()
    {
        var old = _sceneLayer;
        ISceneLayer layer;
        if (_rendererPreference == RendererPreference.Skia)
            layer = new SkiaSceneLayer(this);
        else
        {
            _gpuAttempted = true;
            var gpu = new GpuSceneLayer(this);
            gpu.Failed += OnGpuFailed;
            layer = gpu;
        }
        if (old is not null)
        {
            VisualChildren.Remove(old.Control);
            LogicalChildren.Remove(old.Control);
        }
        if (_layerInitialized)
            VisualChildren.Remove(_overlayLayer);
        _sceneLayer = layer;
        VisualChildren.Add(layer.Control);
        LogicalChildren.Add(layer.Control);
        VisualChildren.Add(_overlayLayer);
        _layerInitialized = true;
        InvalidateScene();
        RendererChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>A failed GPU layer hands the scene to the software layer; the preference stays.</summary>
    private void OnGpuFailed(string reason)
    {
        _gpuUnavailableReason = reason;
        if (_sceneLayer is not GpuSceneLayer) return;
        var keep = _rendererPreference;
        _rendererPreference = RendererPreference.Skia;
        ApplyRendererPreference();
        _rendererPreference = keep;
    }

    public event EventHandler? RendererChanged;

    public event EventHandler? SoftwareFallback;

    private void RequestRepaint() => InvalidateScene();

    private SKPoint ToScreen(Vector3d world)
    {
        var (x, y) = DisplayViewport().WorldToScreen(world.X, world.Y);
        return new SKPoint((float)x, (float)y);
    }

    private SKPoint ToCanvas(Vector3d world) => ToScreen(world);

    /// <summary>TRACKPATH bits: which tracking paths are hidden.</summary>
    private static class PathMode
    {
        public const int Tracking = 1;
        public const int AcquiredPaths = 2;
    }

    /// <summary>Lists with at least this many leaves get their GPU mesh seeded ahead of the frame.</summary>
    private const int WindowLeafThreshold = 4096;

    /// <summary>A new document or space starts loading into the canvas.</summary>
    public event Action? LoadingStarted;

    /// <summary>A new list of the same document and space replaced the shown one.</summary>
    public event Action? VisualCommitted;

    /// <summary>Preview paths are built relative to the view centre to keep float precision.</summary>
    private Vector3d PreviewOrigin() => new(Viewport.CenterX, Viewport.CenterY, 0d);

    private void SetPreview(SKPath? path, Vector3d origin)
    {
        SKPath? old;
        lock (_renderLock)
        {
            old = _previewPath;
            _previewPath = path;
            _previewOrigin = origin;
        }
        if (!ReferenceEquals(old, path)) old?.Dispose();
        InvalidateOverlay();
    }

    private Point? CanvasPointer() => _cursorCanvas;

    /// <summary>Scene layers call this before drawing; false while another frame holds the lock.</summary>
    internal bool TryBeginRender()
    {
        if (Interlocked.CompareExchange(ref _renderBusy, 1, 0) != 0) return false;
        if (TryEnterRenderLock()) return true;
        Interlocked.Exchange(ref _renderBusy, 0);
        return false;
    }

    internal void EndRender()
    {
        ExitRenderLock();
        Interlocked.Exchange(ref _renderBusy, 0);
    }

    /// <summary>The view and the selection a scene layer draws, taken together.</summary>
    internal (Viewport View, Entity[] Entities) TransformSnapshot()
    {
        lock (_renderLock)
            return (DisplayViewport().Clone(), _selection.Concat(_highlighted).ToArray());
    }

    internal void PublishFrame(FrameStats stats) => RecordFrame(stats);

    internal void RenderGridTo(SKCanvas canvas, Viewport view, GridSpec grid)
    {
        if (!_overlay.DrawGrid(canvas, view, grid))
            GridBecameTooDense?.Invoke(this, EventArgs.Empty);
    }

    internal bool TryRasterizeGrid(Viewport view, GridSpec grid, int width, int height, out GridRaster? raster)
    {
        var ok = _overlay.TryRasterizeGrid(view, grid, width, height, out raster, out var tooDense);
        if (tooDense) GridBecameTooDense?.Invoke(this, EventArgs.Empty);
        return ok;
    }

    public event EventHandler? GridBecameTooDense;

    /// <summary>Shows the frame statistics line in the overlay's top-left corner.</summary>
    public bool ShowDebugOverlay { get; set; }

    /// <summary>Overlay text size and margin, in pixels.</summary>
    private const float overlayInset = 12f;

    /// <summary>Alpha of the overlay's backgrounds and of previews drawn on paper space.</summary>
    private const int overlayAlpha = 160;

    public event EventHandler<CursorWorldEventArgs>? CursorWorldMoved;
    public event EventHandler<PointPickedEventArgs>? PointPicked;
    public event EventHandler? TemporarySnapMenuRequested;
    public event EventHandler? HoverGripChanged;
    public event EventHandler? SelectionChanged;
    public event EventHandler? EnterRequested;
    public event EventHandler<GripClickedEventArgs>? GripClicked;
    public event EventHandler<Entity>? EntityDoubleClicked;

    /// <summary>Per-entity grip points and the grip hit-test on screen.</summary>
    private sealed class GripSource
    {
        public Func<Entity, IEnumerable<Vector3d>>? GripPoints { get; set; }

        /// <summary>Draws the grips of the given entities: blue, the hovered one green, the hot one red.</summary>
        public void DrawGrips(SKCanvas canvas, Viewport view, IEnumerable<Entity> entities, Vector3d? hover, Vector3d? hot, DisplayList? list)
        {
            const float half = 4f;
            using var fill = new SKPaint { Style = SKPaintStyle.Fill, IsAntialias = false };
            using var edge = new SKPaint { Style = SKPaintStyle.Stroke, Color = SKColors.White, StrokeWidth = 1f };
            foreach (var entity in entities)
            {
                foreach (var p in GripPoints?.Invoke(entity) ?? entity.GetGripPoints())
                {
                    var (sx, sy) = view.WorldToScreen(p.X, p.Y);
                    fill.Color = hot is { } h && h.Equals(p) ? SKColors.Red
                        : hover is { } o && o.Equals(p) ? SKColors.LimeGreen
                        : new SKColor(0, 120, 255);
                    var r = new SKRect((float)sx - half, (float)sy - half, (float)sx + half, (float)sy + half);
                    canvas.DrawRect(r, fill);
                    canvas.DrawRect(r, edge);
                }
            }
        }

        /// <summary>The grip of the given entities within the pick box of (x, y), if any.</summary>
        public Vector3d? GripAt(Viewport view, IEnumerable<Entity> entities, double x, double y, DisplayList? list)
        {
            var tolerance = CadCanvas.GlyphSize / 4d;
            Vector3d? best = null;
            var bestDistance = double.MaxValue;
            foreach (var entity in entities)
            {
                var points = GripPoints?.Invoke(entity) ?? entity.GetGripPoints();
                foreach (var p in points)
                {
                    var (sx, sy) = view.WorldToScreen(p.X, p.Y);
                    var d = Math.Max(Math.Abs(sx - x), Math.Abs(sy - y));
                    if (d <= tolerance && d < bestDistance)
                    {
                        best = p;
                        bestDistance = d;
                    }
                }
            }
            return best;
        }
    }
}
