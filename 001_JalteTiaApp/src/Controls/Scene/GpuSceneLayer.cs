/*
 * Hosts the OpenGL scene as an Avalonia OpenGL control and accepts only an OpenGL ES 3+ context.
 * On init it builds a GL API wrapper, an offscreen framebuffer and a GpuSceneRenderer that shares
 * the canvas's options, images and render lock. Each render sizes the framebuffer in device pixels
 * and takes a view and entity snapshot between TryBeginRender and EndRender. It then picks a grid
 * source (a cached raster or a cached Skia underlay image), renders the layout or the model view
 * offscreen and presents the result to Avalonia's framebuffer. While the canvas's warm window
 * lasts, it keeps requesting follow-up frames; the first exception marks the layer broken and
 * raises Failed on the UI thread.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.OpenGL;
using Avalonia.OpenGL.Controls;
using Avalonia.Threading;
using SkiaSharp;
using JalteTia.App.Services;
using JalteTia.Core.Entities;
using JalteTia.Rendering;
using JalteTia.Rendering.Gpu;
using JalteTia.Rendering.Gpu.Gl;

// Hardware scene layer. It owns the OpenGL scene for the current view: the vector panes plus the
// grid and the layout decorations, drawn onto the same surface through the grid raster / underlay
// and RenderLayout.
namespace JalteTia.App.Controls.Scene;

internal sealed class GpuSceneLayer : OpenGlControlBase, ISceneLayer
{
    /// <summary>
    /// Length of the window after the last view change in which follow-up frames are requested at
    /// once; after it they come through the timer, one every WarmPaintInterval milliseconds.
    /// </summary>
    internal const int WarmMilliseconds = 150;
    internal const int WarmPaintInterval = 22;
    /// <summary>
    /// When true, WarmFollowup requests an immediate frame no matter how long ago the view changed.
    /// </summary>
    private static readonly bool alwaysWarm;

    private readonly CadCanvas canvas;
    private GlApi? api;
    private GpuSceneRenderer? gpu;
    private GlFramebuffer? surface;
    /// <summary>
    /// Set only by Fail; once set, rendering and navigation preparation return early, and no shown
    /// code clears it.
    /// </summary>
    private bool broken;
    private string device = Ui.Tr("video.gpu");
    /// <summary>
    /// Half of long.MinValue keeps now minus this value inside the long range, so WarmFollowup sees
    /// a huge elapsed time rather than an overflow before the first view change.
    /// </summary>
    private long warmFrameStarted = long.MinValue / 2;
    /// <summary>
    /// Tuple of the last rendered view state, compared by value.
    /// </summary>
    private object? sceneStamp;

    public GpuSceneLayer(CadCanvas canvas)
    {
        this.canvas = canvas;
        // The layer only draws; pointer hits go to whatever lies beneath it.
        IsHitTestVisible = false;
    }

    public event Action<string>? Failed;

    public Control Control => this;
    public string RendererName => UiText.VideoGpu;
    public string Device
    {
        get => device;
        private set => device = value;
    }
    public GpuFrameInfo LastFrame => gpu?.LastFrame ?? default;

    public void Invalidate() => RequestNextFrameRendering();

    // Prepare the geometry at input time, at the scale the next frame will render with, so motion
    // frames find it ready.
    public void ApplyNavigationState(DisplayList frozenList, Viewport view)
    {
        var renderer = gpu;
        if (renderer is null || broken)
        {
            return;
        }

        // Uses the same scale the render pass will use, e.g. view scale 2 at 150% render scaling
        // prepares at 3.
        var top = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1.0;
        renderer.Prepare(frozenList, view.Scale * top);
    }

    protected override void OnOpenGlInit(GlInterface gl)
    {
        try
        {
            // Only an OpenGL ES 3+ context is accepted.
            if (GlVersion.Type == GlProfileType.OpenGLES
                && GlVersion.Major >= 3)
            {
                api = new GlApi(gl.GetProcAddress);
                Device = api.GetString(GlConsts.GL_RENDERER);
            }
            else
            {
                throw new GpuUnavailableException(
                    $"context is {GlVersion.Type} {GlVersion.Major}.{GlVersion.Minor}");
            }

            surface = new GlFramebuffer(api);
            gpu = new GpuSceneRenderer(api)
            {
                Options = canvas.Options,
                Images = canvas.Images,
                SyncRoot = canvas.RenderLock,
            };
            gpu.MeshReady += OnMeshReady;
            AppLog.Info(Ui.Trf("log.gpu.on", device));
        }
        catch (Exception ex)
        {
            Fail(Ui.Tr("video.notice.gpu.failed"), ex);
        }
    }

    // The renderer's background preparation, if any.
    internal Task? Preparing => gpu?.Preparing;

    // One committed update, handed to the live renderer.
    internal void SyncEntities(DisplayList list) => gpu?.PrepareUpdate(list);

    protected override void OnOpenGlDeinit(GlInterface gl)
    {
        // Avalonia owns the GL context's lifetime; these are derived resources valid only while the
        // context lives. The grid underlay image is released too.
        gpu?.Dispose();
        surface?.Dispose();
        underlay?.Dispose();
        underlay = null;
        gpu = null;
        surface = null;
        api = null;
    }

    protected override void OnOpenGlLost()
    {
        // The context is already gone; only drop references.
        gpu = null;
        surface = null;
        api = null;
    }

    protected override void OnOpenGlRender(GlInterface gl, int fb)
    {
        // Also covers the time before OnOpenGlInit succeeded and after the context was released or
        // lost.
        if (broken || gpu is null || surface is null || api is null)
        {
            return;
        }

        canvas.Probe?.Mark(ProbeMark.SceneStart);
        canvas.SceneRenderStarted = Stopwatch.GetTimestamp();
        try
        {
            var top = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1.0;
            // Example: 400x300 logical bounds at scaling 1.5 give a 600x450 framebuffer; Math.Max
            // keeps an empty control at 1x1.
            var pixel = PixelSize.FromSize(Bounds.Size, top);
            var width = Math.Max(1, pixel.Width);
            var height = Math.Max(1, pixel.Height);

            // Requests 4 samples when line smoothing is on and 0 otherwise.
            surface.Ensure(width, height, canvas.LineSmoothing ? 4 : 0);

            // When no render can start now, present the previous texture this once.
            if (!canvas.TryBeginRender())
            {
                surface.Present((uint)fb, width, height);
                // This return skips the SceneEnd mark and the warm follow-up scheduling below.
                return;
            }

            try
            {
            // Taken only after TryBeginRender succeeded; the finally block releases it even when
            // rendering throws.
            var (view, entities) = canvas.TransformSnapshot();

            // A changed view restarts the warm window.
            var stamp = (view.Snapshot(), view.Twist, view.Width, view.Height);
            // An unchanged stamp keeps the old start time, so a still view stops getting immediate
            // follow-ups 150 ms after it last moved.
            if (!Equals(stamp, sceneStamp))
            {
                warmFrameStarted = Environment.TickCount64;
            }
            sceneStamp = stamp;

            gpu.Options = canvas.Options;
            gpu.SmoothLines = canvas.LineSmoothing;
            gpu.Map = canvas.Map;

            // At most one of Grid and Underlay is set: the raster when the canvas can produce one,
            // otherwise a Skia-drawn underlay image.
            var grid = canvas.GridSpec();
            if (grid is null)
            {
                gpu.Grid = null;
                gpu.Underlay = null;
            }
            else if (TryGetGridRaster(grid, view, width, height, out var raster))
            {
                gpu.Grid = raster;
                gpu.Underlay = null;
            }
            else
            {
                gpu.Grid = null;
                gpu.Underlay = GridUnderlay(grid, view, width, height);
            }
            // The renderer draws into the offscreen surface; Present then copies it to Avalonia's
            // framebuffer.
            api.BindFramebuffer(GlConsts.GL_FRAMEBUFFER, surface.DrawFramebuffer);

            // Without an active layout viewport the layout is drawn with the plain view and no
            // inner view; with one it is drawn in the paper viewport sized from the view, and the
            // current view is passed for the active viewport.
            var frame = canvas.Layout is { } lay
                ? gpu.RenderLayout(lay, lay.Active == null ? view : lay.PaperViewport(view.Width, view.Height),
                                   lay.Active == null ? null : view, entities, width, height)
                : gpu.Render(view, canvas.DisplayList, entities, width, height);
            canvas.PublishFrame(frame);
            }
            finally
            {
                canvas.EndRender();
            }

            surface.Present((uint)fb, width, height);
        }
        catch (Exception ex)
        {
            Fail(Ui.Tr("video.notice.gpu.failed"), ex);
        }

        // Reached after a failed render too, since the catch does not return.
        canvas.Probe?.Mark(ProbeMark.SceneEnd);

        var now = Environment.TickCount64;
        // The canvas decides how long warm frames continue; past that moment no follow-up is
        // scheduled.
        if (now >= canvas.WarmSceneUntil)
        {
            return;
        }

        // Example: view changed at tick 1000; at 1100, 100 < 150 asks for a frame now, while at
        // 1200 the timer is used.
        if (WarmFollowup(now, warmFrameStarted, alwaysWarm))
        {
            Dispatcher.UIThread.Post(RequestNextFrameRendering, DispatcherPriority.Background);
        }
        else
        {
            // Settled view: the remaining warm frames follow on the timer.
            Dispatcher.UIThread.Post(ScheduleFallbackWarmFrame);
        }
    }

    // Timed follow-up frame for the rest of the warm window.
    private void ScheduleFallbackWarmFrame()
    {
        // Created once; each tick stops the timer, so a scheduling call yields a single frame.
        // Stop then Start restarts the interval, so calls in quick succession collapse into one
        // frame 22 ms after the last.
        fallbackWarm ??= new DispatcherTimer(
            TimeSpan.FromMilliseconds(WarmPaintInterval),
            DispatcherPriority.Render,
            (_, _) =>
            {
                fallbackWarm.Stop();
                RequestNextFrameRendering();
            });
        fallbackWarm.Stop();
        fallbackWarm.Start();
    }

    // Reused until the grid, the view, the size or the colours change.
    private object? gridKey;
    private GridRaster? grid;
    private SKImage? underlay;
    private object? underlayKey;

    /// <summary>
    /// The key holds both the view's size and the pixel size plus both colours, so any of them
    /// changing forces a new raster. When rasterizing fails the key is cleared, so the next frame
    /// tries again rather than reusing a stale raster.
    /// </summary>
    private bool TryGetGridRaster(GridSpec spec, Viewport view, int width, int height, out GridRaster? raster)
    {
        var key = (spec, view.Snapshot(), view.Twist, view.Width, view.Height, width, height,
                   canvas.Options.Background, canvas.CrosshairColor);
        if (gridKey is not null && Equals(key, gridKey))
        {
            raster = grid!;
            return true;
        }

        if (canvas.TryRasterizeGrid(view, spec, width, height, out var produced))
        {
            raster = produced!;
            grid = raster;
            gridKey = key;
            return true;
        }

        gridKey = null;
        raster = null;
        return false;
    }

    internal static bool WarmFollowup(long now, long lastScene, bool warmEnabled)
        => warmEnabled || now - lastScene < WarmMilliseconds;

    private SKImage GridUnderlay(GridSpec spec, Viewport view, int width, int height)
    {
        // Keyed like the raster cache but stored separately, so the two caches do not invalidate
        // each other.
        var key = (spec, view.Snapshot(), view.Twist, view.Width, view.Height, width, height,
                   canvas.Options.Background, canvas.CrosshairColor);
        if (underlay is not null && Equals(key, underlayKey))
        {
            return underlay;
        }

        using var pane = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul))!;
        pane.Canvas.Clear(SKColors.Transparent);
        // Maps view units to pixels, e.g. a 600-pixel surface over a 400-wide view scales by 1.5.
        pane.Canvas.Scale((float)(width / view.Width), (float)(height / view.Height));
        canvas.RenderGridTo(pane.Canvas, view, spec);

        // The old image is released only after the new grid has been drawn; the caller assigns the
        // returned image to the renderer in the same frame.
        underlay?.Dispose();
        underlay = pane.Snapshot();
        underlayKey = key;
        return underlay;
    }

    /// <summary>
    /// Only the first failure is logged and reported.
    /// </summary>
    private void Fail(string reason, Exception ex)
    {
        if (broken)
        {
            return;
        }

        broken = true;
        AppLog.Error("GPU scene failed: " + reason, ex);
        // Only the message string is captured for the posted callback.
        var detail = ex.Message;
        // Raise the host callback on the UI thread.
        Dispatcher.UIThread.Post(() => Failed?.Invoke(detail));
    }

    /// <summary>
    /// Mesh completion requests a frame through the UI dispatcher rather than calling
    /// RequestNextFrameRendering directly.
    /// </summary>
    private void OnMeshReady()
        => Dispatcher.UIThread.Post(RequestNextFrameRendering);

    private DispatcherTimer? fallbackWarm;
}
