using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.OpenGL;
using Avalonia.OpenGL.Controls;
using Avalonia.Rendering;
using Avalonia.Threading;
using SkiaSharp;
using JalteTia.Core.Terrain;
using JalteTia.Rendering.Gpu;
using JalteTia.Rendering.Gpu.Gl;
using JalteTia.Rendering.Gpu.Terrain3D;

namespace JalteTia.App.Controls.Terrain3D;

/// <summary>
/// GPU view of a terrain: mouse-orbit the terrain, fit, see — with the satellite image
/// draped as a texture.
/// </summary>
/// <remarks>
/// Input and the scene setters run on the UI thread; the setters only store their state,
/// which the renderer picks up at the start of the next frame.
/// </remarks>
public sealed class TerrainGlView : OpenGlControlBase, ICustomHitTest
{
    GlApi? _gl;
    TerrainLodRenderer? _renderer;
    GlFramebuffer? _screen, _offscreen;
    TerrainHeightfield? _field;

    bool _fieldDirty;
    (byte[] Rgba, int Width, int Height, double MinX, double MinY, double MaxX,
        double MaxY)? _pendingImage;

    TerrainOverlay3D? _overlay;
    bool _overlayDirty;
    TerrainWater? _water;
    bool _waterDirty;
    bool _waterAnimating;
    (TaskCompletionSource<(byte[] Pixels, int Width, int Height)> Done, int Width, int Height)? _rawCapture;

    /// <summary>The ditch mesh waiting to be handed to the renderer on the next frame.</summary>
    DitchMesh? _pendingDitches;

    bool _ditchesDirty;

    /// <summary>The simulate step's mesh waiting for the next frame, kept apart from <see cref="_pendingDitches"/>.</summary>
    DitchMesh? _pendingMovingDitches;

    bool _movingDitchesDirty;

    /// <summary>
    /// The water level field waiting for the next frame, or null when there is nothing
    /// new to hand over — see <see cref="SetDitchWater"/>.
    /// </summary>
    float[]? _pendingLevels;

    bool _hitTestEnabled = true;

    /// <summary>Drives inertia, the fly-to and the wheel momentum.</summary>
    readonly DispatcherTimer _timer;
    readonly Stopwatch _clock;
    int _frameCount;
    double _frameWindowStart;
    /// <summary>Set → the next frame draws into a scratch buffer and hands back the pixels.</summary>
    (TaskCompletionSource<byte[]> Done, int Width, int Height)? _pngCapture;

    /// <summary>Gesture state: the drag point, and the world point grabbed.</summary>
    Point? _dragStart;
    Point _dragLast;
    bool _dragged;
    /// <summary>The current gesture orbits about the point under the cursor (left / shift+middle drag).</summary>
    bool _orbiting;
    Vec3 _grab;
    double _grabDepth;
    (double U, double V) _orbitVelocity;
    /// <summary>Timestamp of the last orbit motion sample — a late release rests instead of coasting.</summary>
    long _lastOrbitSample;
    /// <summary>Timestamp of the last middle click that did not become a drag — a quick double fits.</summary>
    long _lastMiddleClickTime;
    /// <summary>Where that middle click landed.</summary>
    Point _lastMiddleClick;

    /// <summary>An in-flight fly-to: from → to over seconds, eased.</summary>
    (TerrainCamera From, TerrainCamera To, double Start, double Seconds)? _flight;

    public TerrainGlView()
    {
        _clock = Stopwatch.StartNew();
        _camera = new TerrainCamera();
        _look = new TerrainLook();
        // Device is empty until GL init reads the renderer string.
        _device = string.Empty;
        _animateViews = true;
        base.Focusable = true;
        // About 15 ms per tick, at render priority, drives fly-to, wheel momentum and coasting.
        _timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(15) };
        _timer.Tick += OnTick;
    }

    public TerrainCamera Camera { get => _camera; private set => _camera = value; }
    TerrainCamera _camera;
    public TerrainLook Look { get => _look; private set => _look = value; }
    TerrainLook _look;

    /// <summary>Coast on release.</summary>
    public bool Inertia { get => _inertia; set => _inertia = value; }
    bool _inertia = true;

    /// <summary>Render every frame instead of on request — for the diagnostic only.</summary>
    public bool Continuous { get => _continuous; set => _continuous = value; }
    bool _continuous;

    public double FramesPerSecond { get => _framesPerSecond; private set => _framesPerSecond = value; }
    double _framesPerSecond;
    public double LastFrameMs { get => _lastFrameMs; private set => _lastFrameMs = value; }
    double _lastFrameMs;
    public TerrainFrameStats Stats { get => _stats; private set => _stats = value; }
    TerrainFrameStats _stats;

    /// <summary>The GL renderer string, once known.</summary>
    public string Device { get => _device; private set => _device = value; }
    string _device;

    /// <summary>
    /// The terrain field as uploaded. Exposed so the scene controller can interpolate a
    /// height from the field the renderer actually draws rather than re-deriving one.
    /// Null until a field is set.
    /// </summary>
    public TerrainHeightfield? Field => _field;

    /// <summary>Raised when GL initialization or a frame fails — the panel keeps its HUD.</summary>
    public event Action<string>? Failed;
    /// <summary>Raised after a frame presents — for a frame-rate readout without polling.</summary>
    public event Action? FrameDrawn;
    /// <summary>Raised whenever the camera moves, so a host can re-project its own overlays.</summary>
    public event Action? CameraChanged;
    /// <summary>Raised once per left click that does not become a drag, with the hit on the skin or null on a miss.</summary>
    public event Action<TerrainHit?>? Picked;

    // -- scene facts ---------------------------------------------------------------------------

    double SceneRadius
    {
        get
        {
            TerrainHeightfield? @field = _field;
            // With no field, a fixed 1000 stands in so projection still has a range.
            if (@field is null) return 1000;
            // A generous depth bound for projection: ground radius plus the full scaled relief
            // plus the target's offset from the origin, so a target panned away still keeps the
            // scene inside the range.
            return @field.Radius + (@field.MaxZ - @field.MinZ) * Look.Exaggeration + Camera.Target.Length;
        }
    }

    (double W, double H) ViewSize => (Math.Max(Bounds.Width, 1), Math.Max(Bounds.Height, 1));

    /// <summary>The framing a fresh terrain earns: front azimuth, gentle elevation, the terrain in view.</summary>
    public TerrainCamera HomeCamera
    {
        get
        {
            TerrainHeightfield? @field = _field;
            if (@field is null) return new TerrainCamera();
            (double w, double h) = ViewSize;
            double span = @field.MaxZ - @field.MinZ;
            double scale = span * Look.Exaggeration;
            var seed = new TerrainCamera { Azimuth = 35, Elevation = 35 };
            // The camera fits a sphere centred halfway up the exaggerated relief, with a radius
            // combining the ground radius and half the scaled height; for example, ground radius
            // 300 and scaled height 80 give √(300² + 40²) ≈ 302.7.
            return seed.Fit(new Vec3(0, 0, scale / 2), Math.Sqrt(@field.Radius * @field.Radius + scale * scale / 4), w / h);
        }
    }

    // -- scene API (UI thread) -----------------------------------------------------------------

    /// <summary>Install a terrain and frame it.</summary>
    public void SetField(TerrainHeightfield field)
    {
        _field = field;
        _fieldDirty = true;
        // A new terrain resets to its home framing.
        Camera = HomeCamera;
        CameraChanged?.Invoke();
        RequestNextFrameRendering();
    }

    /// <summary>
    /// Whether camera moves animate — fly-to, fit, home, zoom ease.
    /// Off, every move snaps.
    /// </summary>
    public bool AnimateViews { get => _animateViews; set => _animateViews = value; }
    bool _animateViews = true;

    /// <summary>Frame new pose — animated (a fly-to) when <paramref name="animate"/> says so and <see cref="AnimateViews"/> is on.</summary>
    public void SetCamera(TerrainCamera camera, bool animate = false)
    {
        if (animate && AnimateViews)
        {
            // Fly-tos last 0.28 s, and starting one cancels any coast.
            _flight = (Camera, camera, _clock.Elapsed.TotalSeconds, 0.28);
            _orbitVelocity = default;
            _timer.Start();
        }
        else
        {
            _flight = null;
            Camera = camera;
            CameraChanged?.Invoke();
            RequestNextFrameRendering();
        }
    }

    public void SetLook(TerrainLook look)
    {
        // Rescale the target's height by the new/old exaggeration ratio so the camera keeps aiming
        // at the same ground point as the relief stretches; for example, a target at Z 30 under
        // exaggeration 2 moves to Z 45 under 3. The ratio is skipped when the old exaggeration is
        // zero, which would divide by zero.
        if (Math.Abs(look.Exaggeration - Look.Exaggeration) > 1e-9 && Look.Exaggeration > 0)
            Camera = Camera with { Target = Camera.Target with { Z = Camera.Target.Z * look.Exaggeration / Look.Exaggeration } };
        Look = look;
        RequestNextFrameRendering();
    }

    public void SetImage(byte[] rgba, int width, int height, double minX, double minY, double maxX, double maxY)
    {
        _pendingImage = (rgba, width, height, minX, minY, maxX, maxY);
        RequestNextFrameRendering();
    }

    /// <summary>
    /// An overlay draped over the relief. One set at a time; the renderer uploads it next frame.
    /// </summary>
    public void SetOverlay(TerrainOverlay3D overlay)
    {
        _overlay = overlay;
        _overlayDirty = true;
        RequestNextFrameRendering();
    }

    /// <summary>
    /// Install the shallow-water surface, or null to clear. Handed to the renderer
    /// on the next frame, like a field swap.
    /// </summary>
    public void SetWater(TerrainWater? water)
    {
        _water = water;
        _waterDirty = true;
        RequestNextFrameRendering();
    }

    /// <summary>
    /// Show ditch water as a surface, or clear it with null. The mesh and its
    /// water are installed together and handed to the renderer on the next frame.
    /// </summary>
    public void SetDitches(DitchMesh? mesh)
    {
        Ditches = mesh;
        // With no mesh, the level field is empty rather than null.
        DitchWater = mesh?.Water ?? Array.Empty<float>();
        _pendingDitches = mesh;
        // The mesh changed: drop any pending level field and let the next simulate step
        // supply one — a stale field would seat the faces at the wrong levels.
        _pendingLevels = null;
        _ditchesDirty = true;
        RequestNextFrameRendering();
    }

    /// <summary>The ditch mesh last installed.</summary>
    public DitchMesh? Ditches { get; private set; }

    /// <summary>
    /// The simulate step's ditch mesh, handed to the renderer on the next frame.
    /// </summary>
    public void SetMovingDitches(DitchMesh? mesh)
    {
        MovingDitches = mesh;
        _pendingMovingDitches = mesh;
        _movingDitchesDirty = true;
        RequestNextFrameRendering();
    }

    /// <summary>The simulate step's ditch mesh last installed.</summary>
    public DitchMesh? MovingDitches { get; private set; }

    /// <summary>
    /// Install the water level field for the ditch surface, handed to the renderer on
    /// the next frame. Null leaves the renderer's installed field as it is.
    /// </summary>
    public void SetDitchWater(float[]? water)
    {
        DitchWater = water ?? Array.Empty<float>();
        _pendingLevels = water;
        RequestNextFrameRendering();
    }

    /// <summary>The level field the view last installed.</summary>
    public float[] DitchWater { get; private set; } = [];

    /// <summary>
    /// A frozen water clock, or null while the water animates off the view's own clock.
    /// </summary>
    public double? WaterClockOverride { get; set; }

    /// <summary>Animate the water surface — keep requesting frames while on, since the view idles between pointer events.</summary>
    public bool WaterAnimating
    {
        get => _waterAnimating;
        set { _waterAnimating = value; if (value) RequestNextFrameRendering(); }
    }

    /// <summary>Render the current view into a buffer of the given size and return its pixels as read back — the publish pipeline's source.</summary>
    public Task<(byte[] Pixels, int Width, int Height)> CaptureRawAsync(int width, int height)
    {
        var done = new TaskCompletionSource<(byte[], int, int)>(TaskCreationOptions.RunContinuationsAsynchronously);
        _rawCapture = (done, width, height);
        RequestNextFrameRendering();
        return done.Task;
    }

    /// <summary>Animate to a named compass view — the model's side elevation, end elevation or plan.</summary>
    public void GoTo(double azimuth, double elevation)
    {
        TerrainCamera home = HomeCamera;
        var to = Camera with { Azimuth = azimuth, Elevation = elevation, Target = home.Target };
        to = to with { Distance = (Camera with { Azimuth = azimuth, Elevation = elevation }).Fit(home.Target, Radius3D, ViewSize.W / ViewSize.H).Distance };
        SetCamera(to, animate: true);
    }

    /// <summary>The framing-circle radius, without drawing — the bounding sphere, see <see cref="Fit"/>.</summary>
    double Radius3D
    {
        get
        {
            TerrainHeightfield? @field = _field;
            if (@field is null) return 1000;
            double scaledZ = (@field.MaxZ - @field.MinZ) * Look.Exaggeration;
            return Math.Sqrt(@field.Radius * @field.Radius + scaledZ * scaledZ / 4);
        }
    }

    /// <summary>Re-enclose the terrain, keeping heading and pitch.</summary>
    public void Fit()
    {
        (double w, double h) = ViewSize;
        // Enclose the relief's bounding sphere, not its ground radius.
        SetCamera(Camera.Fit(HomeCamera.Target, Radius3D, w / h), animate: true);
    }

    /// <summary>Back to the framing the terrain was opened on, keeping the current lens mode.</summary>
    public void Home() => SetCamera(HomeCamera with { FieldOfView = Camera.FieldOfView }, animate: true);

    /// <summary>Perspective or orthographic, at apparently the same size — flipping never resizes the model.</summary>
    public void SetPerspective(bool perspective)
    {
        // Already in the requested mode: nothing to change.
        if (perspective == !Camera.IsOrthographic) return;
        double halfHeight = Camera.HalfHeight;
        var to = Camera with { FieldOfView = perspective ? 40 : 0 };
        // Keep the current half-height: perspective frames it at a 20° half angle,
        // orthographic keeps a distance derived from it. The change snaps.
        SetCamera(to with { Distance = perspective ? halfHeight / Math.Tan(20 * Math.PI / 180) : halfHeight / 0.4 }, animate: false);
    }

    /// <summary>Ask for a frame without changing the scene — exaggeration slider, water timer.</summary>
    public void Redraw() => RequestNextFrameRendering();

    /// <summary>
    /// The next frame, encoded as PNG — the source of screenshots.
    /// Pass a size to render the capture at that resolution regardless of the
    /// window's backbuffer; zero keeps the displayed size.
    /// </summary>
    public Task<byte[]> CaptureAsync(int width = 0, int height = 0)
    {
        var done = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pngCapture = (done, width, height);
        RequestNextFrameRendering();
        return done.Task;
    }

    /// <summary>
    /// Where the scene-frame ray through the cursor meets the skin, or null past the horizon.
    /// </summary>
    public Vec3? PickScene(Point p)
    {
        TerrainHeightfield? field = _field;
        if (field is null) return null;
        (double w, double h) = ViewSize;
        (Vec3 eye, Vec3 dir) = Camera.Ray(p.X, p.Y, w, h);
        // The pick ray's reach scales with camera distance and terrain size, so a low grazing view
        // still finds distant ground; orthographic gets a longer reach.
        double far = (Camera.IsOrthographic ? Camera.Distance * 8 : Camera.Distance * 6) + field.Radius * 4;
        return TerrainLod.Pick(field, eye, dir, Look.Exaggeration, far);
    }

    /// <summary>The same ray, handed back in the field's own coordinates.</summary>
    public TerrainHit? PickTerrain(Point p)
    {
        TerrainHeightfield? field = _field;
        if (field is null || PickScene(p) is not { } v) return null;
        // The pick runs in the scene frame, centred on the field; add the centre back to get field
        // coordinates, then re-sample the height so the hit reports the real, unexaggerated Z.
        double x = v.X + field.CenterX, y = v.Y + field.CenterY;
        double z = field.HeightAt(x, y);
        // NaN from HeightAt means no height there, so it is reported as a miss.
        return double.IsNaN(z) ? null : new TerrainHit(x, y, z);
    }

    // -- OpenGL lifecycle (render thread — this instance's context) ----------------------------

    protected override void OnOpenGlInit(GlInterface gl)
    {
        try
        {
            _gl = new GlApi(gl.GetProcAddress);
            Device = _gl.GetString(0x1F01); // GL_RENDERER
            _screen = new GlFramebuffer(_gl);
            _offscreen = new GlFramebuffer(_gl);
            _renderer = new TerrainLodRenderer(_gl) { TileReady = OnTileReady };
            // A field set before GL came up gets uploaded on the first frame.
            _fieldDirty = _field is not null;
        }
        catch (Exception ex)
        {
            Services.AppLog.Warn("Terrain 3D: " + ex.Message);
            Failed?.Invoke(ex.Message);
        }
    }

    protected override void OnOpenGlDeinit(GlInterface gl)
    {
        _timer.Stop();
        _renderer?.Dispose();
        _screen?.Dispose();
        _offscreen?.Dispose();
        _renderer = null;
        _screen = null;
        _offscreen = null;
        _gl = null;
    }

    protected override void OnOpenGlRender(GlInterface gl, int fb)
    {
        if (_renderer is null || _screen is null || _gl is null) return;
        TaskCompletionSource<(byte[] Pixels, int Width, int Height)>? rawDone = null;
        TaskCompletionSource<byte[]>? pngDone = null;
        try
        {
            // Hand every pending scene change to the renderer on the render thread before drawing.
            // The setters only store state on the UI thread, so GL work stays on this context.
            if (_fieldDirty && _field is not null)
            {
                _renderer.SetField(_field);
                _fieldDirty = false;
            }
            if (_pendingImage is { } img)
            {
                _renderer.SetImage(img.Rgba, img.Width, img.Height, img.MinX, img.MinY, img.MaxX, img.MaxY);
                _pendingImage = null;
            }
            if (_overlayDirty)
            {
                _renderer.SetOverlay(_overlay);
                _overlayDirty = false;
            }
            if (_waterDirty)
            {
                _renderer.SetWater(_water);
                _waterDirty = false;
            }
            if (_ditchesDirty)
            {
                _renderer.SetDitches(_pendingDitches);
                _ditchesDirty = false;
            }
            if (_movingDitchesDirty)
            {
                _renderer.SetMovingDitches(_pendingMovingDitches);
                _movingDitchesDirty = false;
            }
            // Levels are applied after the ditch meshes so a mesh and its matching level field
            // installed in the same frame land in that order.
            if (_pendingLevels is { } levels)
            {
                _renderer.SetDitchWater(levels);
                _pendingLevels = null;
            }

            double scaling = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
            PixelSize size = PixelSize.FromSize(Bounds.Size, scaling);
            int width = Math.Max(1, size.Width), height = Math.Max(1, size.Height);
            // Advance the water clock only when something draws water, slowed by 1.4 against real
            // seconds; an override freezes it.
            TerrainLook look = Look.ShowWaterPaths || DitchWater.Length > 0
                ? Look with { WaterClock = WaterClockOverride ?? _clock.Elapsed.TotalSeconds / 1.4 }
                : Look;
            _renderer.Look = look;
            if (_rawCapture is { } req && _offscreen is not null)
            {
                // Clear the request before rendering, so a throw leaves no request behind to retry
                // every frame.
                _rawCapture = null;
                rawDone = req.Done;
                // Captures are clamped to 16–8192 pixels per side to keep the offscreen buffer
                // within a sane size.
                int w = Math.Clamp(req.Width, 16, 8192), h = Math.Clamp(req.Height, 16, 8192);
                _offscreen.Ensure(w, h, 4);
                _gl.BindFramebuffer(0x8D40 /* GL_FRAMEBUFFER */, _offscreen.DrawFramebuffer);
                _renderer.Render(Camera, w, h);
                req.Done.TrySetResult((_offscreen.ReadPixels(), w, h));
            }
            if (_pngCapture is { } shot && _offscreen is not null)
            {
                _pngCapture = null;
                pngDone = shot.Done;
                // A zero or negative requested size means the displayed backbuffer size.
                int w = shot.Width > 0 ? Math.Clamp(shot.Width, 16, 8192) : width;
                int h = shot.Height > 0 ? Math.Clamp(shot.Height, 16, 8192) : height;
                _offscreen.Ensure(w, h, 4);
                _gl.BindFramebuffer(0x8D40 /* GL_FRAMEBUFFER */, _offscreen.DrawFramebuffer);
                _renderer.Render(Camera, w, h);
                byte[] pixels = _offscreen.ReadPixels();
                using var bitmap = new SKBitmap(w, h, SKColorType.Rgba8888, SKAlphaType.Premul);
                // The readback is taken as tightly packed RGBA rows of w×h, copied straight into
                // the bitmap's pixel memory.
                System.Runtime.InteropServices.Marshal.Copy(pixels, 0, bitmap.GetPixels(), pixels.Length);
                using SKData encoded = bitmap.Encode(SKEncodedImageFormat.Png, 95);
                shot.Done.TrySetResult(encoded.ToArray());
            }

            long t0 = Stopwatch.GetTimestamp();
            _screen.Ensure(width, height, 4);
            // Captures rebind the offscreen buffer, so the screen buffer must be rebound before
            // the on-screen render.
            _gl.BindFramebuffer(0x8D40 /* GL_FRAMEBUFFER */, _screen.DrawFramebuffer);
            _renderer.Render(Camera, width, height);
            Stats = _renderer.LastFrame;
            _screen.Present((uint)fb, width, height);
            // Finish only in continuous mode, so the frame time measures GPU completion for the
            // diagnostic rather than just submission.
            if (Continuous) _gl.Finish();
            LastFrameMs = Stopwatch.GetElapsedTime(t0).TotalMilliseconds;

            _frameCount++;
            double now = _clock.Elapsed.TotalSeconds;
            // Frame rate is averaged over windows of at least one second.
            if (now - _frameWindowStart >= 1)
            {
                FramesPerSecond = _frameCount / (now - _frameWindowStart);
                _frameCount = 0;
                _frameWindowStart = now;
            }
            FrameDrawn?.Invoke();
        }
        catch (Exception ex)
        {
            Services.AppLog.Warn("Terrain 3D: " + ex.Message);
            rawDone?.TrySetException(ex);
            pngDone?.TrySetException(ex);
            Failed?.Invoke(ex.Message);
        }

        // Keep frames coming while tiles stream in, water animates or the diagnostic runs;
        // otherwise the view renders only on request and would freeze mid-load.
        if (Continuous || _renderer.Loading || _waterAnimating) RequestNextFrameRendering();
    }

    /// <summary>True while the orbit coasts on after release.</summary>
    public bool Coasting => _dragStart is null && _flight is null && Inertia && (Math.Abs(_orbitVelocity.U) > 0.05 || Math.Abs(_orbitVelocity.V) > 0.05);

    /// <summary>
    /// Step input and fly-to to now — the timer's work, public so a render-metered
    /// caller (the offscreen exporter) can advance the scene once per captured frame
    /// instead of waiting on a dispatcher tick.
    /// </summary>
    public void Advance() => Step();

    /// <summary>World point (scene frame) → view pixels, or null past the horizon.</summary>
    public (double X, double Y)? Project(Vec3 scenePoint)
    {
        (double w, double h) = ViewSize;
        return Camera.ToScreen(scenePoint, w, h, SceneRadius);
    }

    /// <summary>Project against explicit pixel dimensions, for offscreen exports sized differently from the view.</summary>
    public (double X, double Y)? ProjectTo(Vec3 scenePoint, double width, double height)
        => Camera.ToScreen(scenePoint, width, height, SceneRadius);

    void OnTick(object? sender, EventArgs e) => Step();

    void Step()
    {
        // A fly-to owns the camera for its span; everything else waits.
        if (_flight is var (from, to, start, seconds))
        {
            // t runs from 0 to past 1; the final pose is snapped on completion so rounding cannot
            // leave the camera short of the target.
            double t = (_clock.Elapsed.TotalSeconds - start) / seconds;
            Camera = TerrainCamera.Interpolate(from, to, t);
            if (t >= 1)
            {
                Camera = to;
                _flight = null;
            }
            CameraChanged?.Invoke();
            RequestNextFrameRendering();
            return;
        }

        // Wheel as momentum: each tick spends a share of the pending zoom, and the
        // last small remainder at once.
        if (Math.Abs(_wheelPending) > 0.0001)
        {
            // Spend 35% of the pending log-zoom per tick, and the last sliver under 0.01 at once
            // so the momentum ends instead of shrinking forever; for example, a pending 0.1 steps
            // 0.035, then about 0.023, and so on.
            double step = Math.Abs(_wheelPending) < 0.01 ? _wheelPending : _wheelPending * 0.35;
            _wheelPending -= step;
            // Exponentiate because the pending amount is a log of the zoom factor: sums of logs
            // compose as products of factors.
            ZoomBy(Math.Exp(step), _wheelFocus);
            return;
        }
        // Below the threshold, clear the residue so a tiny leftover never holds the timer on.
        _wheelPending = 0;

        // Otherwise the orbit coasts on release while inertia is on: decay the angular
        // velocity and sweep the view. Cancelled by the next press: Coasting goes false.
        if (Coasting)
        {
            Camera = Camera.OrbitAbout(_orbitVelocity.U, _orbitVelocity.V, _grab);
            // Inertia decays by 10% per tick; Coasting stops once both components fall to 0.05 or
            // below.
            _orbitVelocity = (_orbitVelocity.U * 0.90, _orbitVelocity.V * 0.90);
            CameraChanged?.Invoke();
            RequestNextFrameRendering();
        }
        else
        {
            _orbitVelocity = default;
            // Nothing left to animate: stop the timer so idle views cost nothing.
            _timer.Stop();
        }
    }

    void ZoomBy(double factor, Vec3 focus)
    {
        // The zoom is clamped between about two grid cells (at least 0.5) close in and 40 terrain
        // radii (at least 1000) far out.
        double unit = Math.Max((_field?.Cell ?? 1) * 2, 0.5);
        Camera = Camera.ZoomAt(factor, focus, unit, Math.Max((_field?.Radius ?? 1000) * 40, 1000));
        CameraChanged?.Invoke();
        RequestNextFrameRendering();
    }

    /// <summary>
    /// Keyboard navigation — the arrows orbit, plus and minus zoom about the target.
    /// No letter binds: they must not fight the CAD command line.
    /// </summary>
    public bool Navigate(Key key)
    {
        switch (key)
        {
            case Key.Left: Orbit(12.5, 0); return true;
            case Key.Right: Orbit(-12.5, 0); return true;
            // The vertical step equals 12.5 × 4/3, so up/down moves a larger angle than
            // left/right.
            case Key.Up: Orbit(0, 16.666666666666668); return true;
            case Key.Down: Orbit(0, -16.666666666666668); return true;
            case Key.Add or Key.OemPlus: StopMotion(); ZoomBy(0.8, Camera.Target); return true;
            case Key.Subtract or Key.OemMinus: StopMotion(); ZoomBy(1.25, Camera.Target); return true;
            default: return false;
        }
    }

    void Orbit(double degreesRight, double degreesUp)
    {
        StopMotion();
        Camera = Camera.OrbitAbout(degreesRight, degreesUp, Camera.Target);
        CameraChanged?.Invoke();
        RequestNextFrameRendering();
    }

    void StopMotion()
    {
        _flight = null;
        _orbitVelocity = default;
        _wheelPending = 0;
    }

    /// <summary>
    /// Tiles finish off the UI thread, so the frame request is posted back to the dispatcher.
    /// </summary>
    void OnTileReady() => Dispatcher.UIThread.Post(RequestNextFrameRendering, DispatcherPriority.Render);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Only unmodified keys navigate, leaving shortcuts with modifiers to the host.
        if (!e.Handled && e.KeyModifiers == KeyModifiers.None && Navigate(e.Key)) e.Handled = true;
    }

    // The GL canvas's whole bounds answer hits, so an empty click still reaches the
    // pointer handlers. A host can switch it off to let pointer input pass to what
    // lies behind the view.
    internal bool HitTestEnabled { get => _hitTestEnabled; set => _hitTestEnabled = value; }

    /// <summary>
    /// The whole rectangle answers hits, even where nothing is drawn.
    /// </summary>
    bool ICustomHitTest.HitTest(Point point) => HitTestEnabled && new Rect(Bounds.Size).Contains(point);

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        PointerPoint pp = e.GetCurrentPoint(this);
        Point p = pp.Position;
        Focus();
        StopMotion();

        // Middle button: a quick repeat on the same point fits the whole terrain.
        if (pp.Properties.IsMiddleButtonPressed)
        {
            long now = Stopwatch.GetTimestamp();
            // A double middle click needs under 400 ms between presses and under 6 px of Manhattan
            // distance.
            bool repeat = _lastMiddleClickTime != 0 && Stopwatch.GetElapsedTime(_lastMiddleClickTime, now).TotalMilliseconds < 400
                && Math.Abs(p.X - _lastMiddleClick.X) + Math.Abs(p.Y - _lastMiddleClick.Y) < 6;
            _lastMiddleClick = p;
            if (repeat)
            {
                // Reset after firing so a third click does not fit again.
                _lastMiddleClickTime = 0;
                Fit();
                return;
            }
            _lastMiddleClickTime = now;
        }
        else
        {
            _lastMiddleClickTime = 0;
        }

        _dragStart = p;
        _dragLast = p;
        _dragged = false;

        // A left drag or shift+middle drag orbits around the point under the cursor;
        // a plain middle drag pans in the screen plane.
        _orbiting = pp.Properties.IsLeftButtonPressed
            || (pp.Properties.IsMiddleButtonPressed && e.KeyModifiers.HasFlag(KeyModifiers.Shift));

        // Pan/orbit draw on the terrain, not the plane: a drag starting over a mountain
        // stays under the cursor instead of sliding at a height that may be far away.
        (double w, double h) = ViewSize;
        _grab = PickScene(p) ?? Camera.OnTargetPlane(p.X, p.Y, w, h);
        // The depth is floored at 1% of the camera distance, so a grab near or behind the eye
        // cannot make pan speed zero or negative.
        _grabDepth = Math.Max((_grab - Camera.Eye).Dot(Camera.Forward), Camera.Distance * 0.01);
        e.Pointer.Capture(this);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_dragStart is not { } start) return;
        Point p = e.GetPosition(this);
        Vector step = p - _dragLast;
        _dragLast = p;
        // Movement under 3 px Manhattan distance from the press still counts as a click.
        if (!_dragged && Math.Abs(p.X - start.X) + Math.Abs(p.Y - start.Y) < 3) return;
        _dragged = true;
        _lastMiddleClickTime = 0; // a drag: the next middle click starts a fresh sequence

        if (_orbiting)
        {
            // Orbit: exact, anchored at the point grabbed.
            Camera = Camera.OrbitAbout(step.X, step.Y, _grab);
            // Smoothed motion estimate, stamped so a late release does not start a spin.
            _orbitVelocity = (_orbitVelocity.U * 0.5 + step.X * 0.5, _orbitVelocity.V * 0.5 + step.Y * 0.5);
            _lastOrbitSample = Stopwatch.GetTimestamp();
        }
        else
        {
            (double w, double h) = ViewSize;
            (Vec3 right, Vec3 up, Vec3 _) = Camera.Basis;
            double unit = Camera.IsOrthographic
                ? 2 * Camera.HalfHeight / h
                : 2 * _grabDepth * Math.Tan(Camera.FieldOfView * Math.PI / 360) / h;
            // The sign of the up term is positive because screen Y grows downward.
            Camera = Camera with { Target = Camera.Target - right * (step.X * unit) + up * (step.Y * unit) };
        }
        CameraChanged?.Invoke();
        RequestNextFrameRendering();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_dragStart is not { } start) return;
        _dragStart = null;
        e.Pointer.Capture(null);
        if (!_dragged)
        {
            // A click (no drag): hand the ray back to the host for a selection pick.
            if (e.InitialPressMouseButton == MouseButton.Left)
                Picked?.Invoke(PickTerrain(start));
            return;
        }
        // Coast only when the hand was still moving at the release: a drag that went
        // quiet before letting go rests.
        if (_orbiting && Inertia && Stopwatch.GetElapsedTime(_lastOrbitSample).TotalMilliseconds < 60)
        {
            _timer.Start();
        }
        else
        {
            _orbitVelocity = default;
        }
    }

    /// <summary>Wheel zoom (log scale) still unspent — the momentum the wheel hands over.</summary>
    double _wheelPending;
    /// <summary>The focus that zoom turns on, captured at the wheel event — so a late
    /// momentum step cannot re-pick the surface under a point that has since moved.</summary>
    Vec3 _wheelFocus;

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        Point p = e.GetPosition(this);
        (double w, double h) = ViewSize;
        // The wheel cancels any fly-to or coast so the two motions do not fight over the camera.
        _flight = null;
        _orbitVelocity = default;

        // Zoom about the point under the cursor, so the feature being inspected stays put;
        // off the skin, the target plane stands in.
        Vec3 focus = PickScene(p) ?? Camera.OnTargetPlane(p.X, p.Y, w, h);
        // Animated, the wheel adds to the pending zoom that the timer spends;
        // otherwise it zooms at once.
        double move = e.Delta.Y * Math.Log(0.85);
        if (AnimateViews)
        {
            // The focus is stored only here, so all pending momentum zooms about the latest wheel
            // point.
            _wheelFocus = focus;
            _wheelPending += move;
            _timer.Start();
        }
        else
        {
            ZoomBy(Math.Exp(move), focus);
        }
        e.Handled = true;
    }
}
