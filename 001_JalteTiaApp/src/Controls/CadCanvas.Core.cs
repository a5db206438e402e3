using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using SkiaSharp;
using JalteTia.App.Controls.Scene;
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
    private const double WheelZoomFactor = 1.25;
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
            layer = new GpuSceneLayer(this);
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
    }

    public event EventHandler? SoftwareFallback;

    private void RequestRepaint() => InvalidateScene();

    public Point ToScreen(Vector3d world)
    {
        var (x, y) = DisplayViewport().WorldToScreen(world.X, world.Y);
        return new Point(x, y);
    }

    private SKPoint ToCanvas(Vector3d world)
    {
        var (x, y) = DisplayViewport().WorldToScreen(world.X, world.Y);
        return new SKPoint((float)x, (float)y);
    }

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
            return (DisplayViewport().Clone(), _selection.ToArray());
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
