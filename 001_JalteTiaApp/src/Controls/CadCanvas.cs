/*
 * Holds the state and settings of the CAD drawing canvas and the members that decide when it
 * redraws. The constructor shares the render options and image cache with the renderers and
 * subscribes to viewport, image and timer events. It builds the overlay layer before picking a
 * scene layer. Setters that affect drawn geometry (map, line smoothing) call InvalidateScene,
 * which bumps the scene generation and redraws both layers. Setters for transient marks (geo
 * marker, start mark, attribution, UCS icon) redraw only the overlay. A shared render lock guards
 * scene access, and while a heavy update is flagged, TryEnterRenderLock gives up instead of
 * blocking.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using SkiaSharp;
using JalteTia.App.Controls.Scene;
using JalteTia.App.Editing;
using JalteTia.App.Services;
using JalteTia.Rendering;
using JalteTia.Rendering.Live;
using JalteTia.Core.Entities;
using Point = Avalonia.Point;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Drafting;
using JalteTia.Editor.Input;

namespace JalteTia.App.Controls;

/// <summary>
/// The drawing surface: the scene is drawn by a scene layer (GPU or software), the transient
/// markers, grips, snap glyphs and cursor by a separate overlay layer.
/// </summary>
public sealed partial class CadCanvas : Control
{
    private const double DragThreshold = 4d;
    internal const double PickPadding = 2d;
    internal const double GlyphSize = 24d;
    internal const int HoverEntityLimit = 20000;
    private const double TrackingMarkerSize = 4d;
    internal const int PopupDelayMs = 150;
    private const float TooltipPadding = 12f;
    private const float TooltipOffset = 30f;
    public const int AutoCadSnapTipDelayMs = 960;

    private readonly object _renderLock = new();
    /// <summary>
    /// The constructor hands this same instance to _scene, so any later change to these options
    /// reaches the main scene renderer without a reassignment.
    /// </summary>
    private readonly RenderOptions _options = new() { LineWeightPixelsPerMm = 9.08, LineWeightMaxPixels = 12.3 };
    private readonly JalteTia.Rendering.SceneRenderer _scene = new();
    private readonly OverlayRenderer _overlay = new();
    private readonly OverlayLayer _overlayLayer;
    /// <summary>
    /// Starts as null with the null-forgiving operator; ActiveRenderer, RendererDevice,
    /// GpuUnavailableReason and InvalidateScene all dereference it, so it must be assigned before
    /// any of them runs.
    /// </summary>
    private ISceneLayer _sceneLayer = null!;
    private RendererPreference _rendererPreference;
    /// <summary>
    /// Reported by GpuUnavailableReason only while the active scene layer is not a GpuSceneLayer.
    /// The RendererPreference setter clears it once a GPU attempt has been made.
    /// </summary>
    private string? _gpuUnavailableReason;
    private bool _layerInitialized;
    private bool _gpuAttempted;
    /// <summary>
    /// Incremented by every InvalidateScene call and exposed as SceneGeneration, so holders of an
    /// earlier value can tell that the scene has been invalidated since.
    /// </summary>
    private int _sceneGeneration;
    private bool _lineSmoothing;
    private double _viewAnimT;
    private Point _viewAnimFrom;
    private TimeSpan? _animLastFrame;
    private bool _animSubscribed;
    private ViewTransition _viewAnimKind;
    private readonly List<Entity> _rasterVisible = new();
    private readonly HashSet<Entity> _rasterVisibleSet = new();
    private readonly Stack<(double X, double Y, double Magnification)> _viewHistory = new();
    private readonly Queue<long> _frameTimes = new();
    private DisplayList? _displayList;
    private Point? _cursorCanvas;
    private bool _cursorOver;
    private Point _lastPointer;
    private bool _pointerInside;
    private Point? _pressPoint;
    private bool _pressActive;
    private long _frameCounter;
    private FrameStats _frameStats;
    private CanvasInput? _input;
    private Vector3d? _cursorWorld;
    private SnapResult? _snap;
    private IReadOnlyList<SnapResult> _snapCandidates = Array.Empty<SnapResult>();
    private int _snapIndex;
    private List<int> _gripIndices = new();
    private int _gripIndexVersion;
    private (Vector3d, Vector3d, Vector3d?)? _rubberband;
    private (Vector3d, Vector3d)? _selectionWindow;
    private SKPath? _previewPath;
    private Vector3d _previewOrigin;
    private IReadOnlyList<Entity>? _previewEntities;
    private SKPath? _dragPath;
    private Vector3d _dragOrigin;
    private IReadOnlyList<Entity>? _dragEntities;
    private SKPath? _ghostPath;
    private Vector3d _ghostOrigin;
    private IReadOnlyList<Entity>? _ghostEntities;
    private AssistantGhost? _assistantGhost;
    private IReadOnlyCollection<Entity> _highlighted = Array.Empty<Entity>();
    private readonly JalteTia.Rendering.SceneRenderer _previewScene = new();
    private long _highlightRevision;
    private bool _trackingEnabled;
    private readonly OsnapTracking _tracking = new();
    private readonly DispatcherTimer _trackingTimer = new();
    private readonly List<Point> _trackingPoints = new();
    private Entity? _hoverEntity;
    private int _ucsIcon = 3;
    private int _selectionPreview = 3;
    private bool _showSystemCursor;
    private Vector3d? _hoverGrip;
    private Vector3d? _hotGrip;
    private bool _gripHoverPending;
    private readonly DispatcherTimer _gripHoverTimer = new();
    private readonly RasterImageCache _images = new();
    /// <summary>
    /// Marked volatile so that a write through HeavyUpdate is seen by TryEnterRenderLock on another
    /// thread without either side holding _renderLock.
    /// </summary>
    private volatile bool _heavyUpdate;
    private bool _smoothWheelZoom;
    private int _viewTransitions = 3;
    private int _viewTransitionMs = 750;
    private bool _animationsEnabled = true;
    private SKColor? _crosshairColor;
    private bool _apertureBox;
    private int _trackPath;
    private int _pickAdd = 2;
    private int _pickAuto = 5;
    private int _pickDrag = 2;
    private int _shortcutMenu = 3;
    private int _shortcutMenuDuration = 250;
    private bool _combineZoomPan = true;
    private Vector3d? _geoMarker;
    private Vector3d? _startMark;
    private MapUnderlay? _map;
    private string? _mapAttribution;
    private bool _mapOnDarkImagery;
    private SKRect[] _mapObstacles = Array.Empty<SKRect>();
    private long _lastFrameTicks;
    private bool _probeEnabled;
    private FrameProbe? _frameProbe;
    private int _targetFps = 60;
    private JalteTia.Editor.Drafting.DraftingSettings _drafting = new();
    private GridSpec? _gridSpec;
    private bool _gridDisplay;
    private PreviewBuilder? _previewBuilder;
    private Func<bool>? _isCommandActive;
    private int _previewVersion;
    private LayoutFrame? _layoutFrame;
    private SKRect? _plotArea;
    private Func<Point, bool>? _hitTestOverride;
    private double _paperScale;
    private Func<List<Entity>, List<Entity>>? _selectionFilter;
    /// <summary>
    /// These static fields are shared by every CadCanvas instance, not kept per canvas.
    /// </summary>
    private static long s_menuOpenedTicks;
    private static long s_menuClosedTicks;
    private static readonly List<WeakReference<ContextMenu>> s_openMenus = new();
    private long _selectionRevision;
    private Action<string>? _status;
    private long _gripRevision;
    private DivisionPreview? _divisionPreview;
    private Action<int>? _divisionStarted;
    private Action<int, Vector3d, DivisionDragPhase>? _divisionDrag;
    private Action<int>? _divisionEnded;
    private Action<int>? _divisionCancelled;
    private int _divisionIndex = -1;
    public const int AdjustEntryAci = 3;
    public const int AdjustExitAci = 200;
    public const int AdjustBreakAci = 40;
    private readonly LiveRenderer _live = new();
    private readonly JalteTia.Rendering.SceneRenderer _flatScene = new();
    private LiveFrame? _liveFrame;
    private bool _liveDragging;
    private (double, double, double) _liveView;
    private Action? _viewChanged;
    private Action? _selectionChanged;
    private Action? _gripsChanged;
    private IReadOnlyList<Entity> _hoverHits = Array.Empty<Entity>();
    private int _hoverIndex;
    private bool _hoverCycleInitialized;
    private Action? _selectionRevisionFlush;
    private IReadOnlyCollection<Entity> _hoverCycleSet = Array.Empty<Entity>();
    private List<Entity> _hoverCycleOrder = new();
    private bool _hoverCycling;
    private Entity? _rolloverEntity;
    /// <summary>
    /// The interval is fixed from RolloverDelayMs (600 ms) when the field is initialised.
    /// </summary>
    private readonly DispatcherTimer _rolloverTimer = new() { Interval = TimeSpan.FromMilliseconds(RolloverDelayMs) };
    private bool _rolloverShown;
    public const int RolloverDelayMs = 600;
    /// <summary>
    /// Per-instance copy of HoverEntityLimit, so it starts at 20000.
    /// </summary>
    private int _hoverEntityLimit = HoverEntityLimit;
    private int _hoverMs;
    private bool _hoverEnabled = true;
    private int _cycleStart;
    private int _cycleCount;
    /// <summary>
    /// Starts as an already completed task, so awaiting it before any preparation has been queued
    /// returns at once.
    /// </summary>
    private Task _pendingPrepare = Task.CompletedTask;
    private bool _menuOpen;
    private bool _shiftDown;
    private bool _orthoOn;
    private bool _orthoShiftActive;
    private readonly DispatcherTimer _orthoOverrideTimer = new() { Interval = TimeSpan.FromMilliseconds(OrthoOverrideDelayMs) };
    private readonly List<Entity> _pickedEntities = new();
    private static Func<Entity, (string, IReadOnlyList<(string, string)>)?>? s_rolloverProvider;
    private static Func<Entity, Vector3d?, (string, IReadOnlyList<(string, string)>)?>? s_rolloverPointProvider;
    /// <summary>
    /// The three dynamic-input arrays have two slots each, one per input field, and share the index
    /// kept in _dynInputField.
    /// </summary>
    private readonly string?[] _dynInputTexts = new string?[2];
    private readonly double?[] _dynInputValues = new double?[2];
    private readonly string?[] _dynInputLabels = new string?[2];
    private int _dynInputField;
    private Func<double, string>? _formatDistance;
    private int _snapTipMs;
    private (Vector3d, OsnapModes)? _snapTip;
    private long _snapTipTicks;
    private DispatcherTimer? _snapTipTimer;

    /// <summary>
    /// Binds the wide-character Windows user32 entry point, so calling it only works when running
    /// on Windows.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW")]
    private static extern int SystemParametersInfo(uint action, uint param, out int value, uint winIni);

    /// <summary>
    /// Adds the fixed padding to the overlay's pick box. For example, a half size of 3 gives a hit
    /// half-width of 5 canvas units.
    /// </summary>
    internal double PickHalfSize => _overlay.PickBoxHalfSize + PickPadding;

    internal Point? CursorPosition => _cursorCanvas;

    public CadCanvas()
    {
        // Focusable so the canvas can receive keyboard input. The cursor is hidden because the
        // overlay layer draws its own cursor (see ShowSystemCursor).
        Focusable = true;
        ClipToBounds = true;
        Cursor = new Cursor(StandardCursorType.None);
        _scene.Options = _options;
        // Two separate handlers run on each viewport change, one for the scene and one for the
        // overlay.
        Viewport.Changed += OnViewportChanged;
        Viewport.Changed += OnViewportChangedOverlay;
        Images.Changed += OnImagesChanged;
        // The preview renderer draws from the same image cache that the canvas exposes.
        _previewScene.Images = Images;
        _trackingTimer.Tick += OnTrackingTimerTick;
        _gripHoverTimer.Tick += OnGripHoverTimerTick;
        // Must be created before ApplyRendererPreference, because the constructor ends there and
        // InvalidateScene already relies on _overlayLayer existing.
        _overlayLayer = new OverlayLayer(this);
        ApplyRendererPreference();
    }

    internal Vector3d? HotGrip => _hotGrip;

    internal Vector3d? HoverGrip => _hoverGrip;

    public void ClearHotGrip()
    {
        // Redraws only when a hot grip was actually set, so repeated calls cause no extra overlay
        // invalidations.
        if (_hotGrip.HasValue)
        {
            _hotGrip = null;
            InvalidateOverlay();
        }
    }

    public RasterImageCache Images => _images;

    internal object RenderLock => _renderLock;

    internal bool HeavyUpdate
    {
        get => _heavyUpdate;
        set => _heavyUpdate = value;
    }

    /// <summary>
    /// When no heavy update is flagged it blocks until the lock is free and always returns true.
    /// During a heavy update it returns false at once if another thread holds the lock. Callers
    /// must call ExitRenderLock only after a true result, because Monitor.Exit throws for a thread
    /// that does not own the lock.
    /// </summary>
    internal bool TryEnterRenderLock()
    {
        if (_heavyUpdate)
            return Monitor.TryEnter(_renderLock);
        Monitor.Enter(_renderLock);
        return true;
    }

    internal void ExitRenderLock() => Monitor.Exit(_renderLock);

    /// <summary>
    /// Does nothing when the active scene layer is not a GpuSceneLayer.
    /// </summary>
    internal void UploadDisplayList(DisplayList list)
        => (_sceneLayer as GpuSceneLayer)?.SyncEntities(list);

    /// <summary>
    /// Only a GPU layer with Layout null gets the navigation state; it returns that layer's
    /// Preparing task, or a completed task when none is pending. Every other case completes
    /// immediately.
    /// </summary>
    internal Task PrepareDisplayListAsync(DisplayList list)
    {
        if (_sceneLayer is GpuSceneLayer gpu && Layout is null)
        {
            gpu.ApplyNavigationState(list, DisplayViewport());
            return gpu.Preparing ?? Task.CompletedTask;
        }
        return Task.CompletedTask;
    }

    internal int SceneGeneration => _sceneGeneration;

    public RendererPreference RendererPreference
    {
        get => _rendererPreference;
        set
        {
            // Assigning the current value is ignored. A real change drops the remembered GPU
            // failure once a GPU attempt has happened, then re-runs layer selection.
            if (_rendererPreference == value)
                return;
            _rendererPreference = value;
            if (_gpuAttempted)
                _gpuUnavailableReason = null;
            ApplyRendererPreference();
        }
    }

    public string ActiveRenderer => _sceneLayer.RendererName;

    public string RendererDevice => _sceneLayer.Device;

    /// <summary>
    /// Returns null whenever a GPU layer is active, even if an earlier reason is still stored.
    /// </summary>
    public string? GpuUnavailableReason => _sceneLayer is GpuSceneLayer ? null : _gpuUnavailableReason;

    public bool LineSmoothing
    {
        get => _lineSmoothing;
        set
        {
            // Invalidates the scene on every assignment, even when the value does not change.
            _lineSmoothing = value;
            InvalidateScene();
        }
    }

    public bool SmoothWheelZoom
    {
        get => _smoothWheelZoom;
        set => _smoothWheelZoom = value;
    }

    public int ViewTransitions
    {
        get => _viewTransitions;
        set => _viewTransitions = value;
    }

    public int ViewTransitionMs
    {
        get => _viewTransitionMs;
        set => _viewTransitionMs = value;
    }

    public bool AnimationsEnabled
    {
        get => _animationsEnabled;
        set => _animationsEnabled = value;
    }

    public SKColor? CrosshairColor
    {
        get => _crosshairColor;
        set => _crosshairColor = value;
    }

    public bool ShowSystemCursor
    {
        get => _showSystemCursor;
        set
        {
            _showSystemCursor = value;
            // Switches between the platform arrow cursor and no cursor. With no cursor, only the
            // overlay's drawn cursor is visible.
            Cursor = new Cursor(value ? StandardCursorType.Arrow : StandardCursorType.None);
        }
    }

    public bool ApertureBox
    {
        get => _apertureBox;
        set => _apertureBox = value;
    }

    public int TrackPath
    {
        get => _trackPath;
        set => _trackPath = value;
    }

    public int PickAdd
    {
        get => _pickAdd;
        set => _pickAdd = value;
    }

    public int PickAuto
    {
        get => _pickAuto;
        set => _pickAuto = value;
    }

    public int PickDrag
    {
        get => _pickDrag;
        set => _pickDrag = value;
    }

    public int ShortcutMenu
    {
        get => _shortcutMenu;
        set => _shortcutMenu = value;
    }

    public int ShortcutMenuDuration
    {
        get => _shortcutMenuDuration;
        set => _shortcutMenuDuration = value;
    }

    public bool CombineZoomPan
    {
        get => _combineZoomPan;
        set => _combineZoomPan = value;
    }

    public event EventHandler? RepeatRequested;

    public Vector3d? GeoMarker
    {
        get => _geoMarker;
        set
        {
            _geoMarker = value;
            InvalidateOverlay();
        }
    }

    public Vector3d? StartMark
    {
        get => _startMark;
        set
        {
            _startMark = value;
            InvalidateOverlay();
        }
    }

    public MapUnderlay? Map
    {
        get => _map;
        set
        {
            // The map is drawn as part of the scene, so this bumps MapVersion and invalidates the
            // whole scene rather than only the overlay.
            _map = value;
            MapVersion++;
            InvalidateScene();
        }
    }

    internal int MapVersion { get; private set; }

    public string? MapAttribution
    {
        get => _mapAttribution;
        set
        {
            _mapAttribution = value;
            InvalidateOverlay();
            MapAttributionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool MapOnDarkImagery
    {
        get => _mapOnDarkImagery;
        set
        {
            _mapOnDarkImagery = value;
            InvalidateOverlay();
        }
    }

    public event EventHandler? MapAttributionChanged;

    public Rect MapAttributionRect { get; private set; }

    public OverlayRenderer.MapAttributionLayout? MapAttributionLayout
    {
        get
        {
            var text = _mapAttribution;
            // Returns null when there is no text, or when the width is zero, negative or NaN (NaN
            // also fails the comparison). Otherwise the layout is recomputed on every read from
            // the current bounds and obstacle rectangles.
            if (text == null || !(Bounds.Width > 0d))
                return null;
            return OverlayRenderer.LayoutMapAttribution((float)Bounds.Width, (float)Bounds.Height, text, _mapObstacles);
        }
    }

    public IReadOnlyList<Rect> MapAttributionObstacles
    {
        // Converts each SKRect from its left/top/right/bottom edges into an Avalonia Rect of
        // position and size. The setter converts back through Right and Bottom, so Rect(10, 20,
        // 30, 40) becomes SKRect(10, 20, 40, 60).
        get => [.. _mapObstacles.Select(r => new Rect(r.Left, r.Top, r.Width, r.Height))];
        set
        {
            var obstacles = value.Select(r => new SKRect((float)r.X, (float)r.Y, (float)r.Right, (float)r.Bottom)).ToArray();
            // An element-by-element equal list is ignored. A changed list is stored, but the
            // redraw and change event fire only while attribution text exists, since the obstacles
            // only affect where that text is placed.
            if (obstacles.AsSpan().SequenceEqual(_mapObstacles))
                return;
            _mapObstacles = obstacles;
            if (_mapAttribution != null)
            {
                InvalidateOverlay();
                MapAttributionChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public int UcsIcon
    {
        get => _ucsIcon;
        set
        {
            _ucsIcon = value;
            InvalidateOverlay();
        }
    }

    public int SelectionPreview
    {
        get => _selectionPreview;
        set
        {
            _selectionPreview = value;
            // Changing the preview mode clears any current hover through SetHover(null).
            SetHover(null);
        }
    }

    public Entity? HoverEntity => _hoverEntity;

    public event EventHandler<Point>? ContextMenuRequested;

    public void InvalidateScene()
    {
        // The generation is bumped first so that handlers of SceneInvalidated already see the new
        // value. The overlay is redrawn as well because it is drawn over the scene, and the event
        // is raised last.
        _sceneGeneration++;
        _sceneLayer.Invalidate();
        _overlayLayer.InvalidateVisual();
        SceneInvalidated?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? SceneInvalidated;
}
