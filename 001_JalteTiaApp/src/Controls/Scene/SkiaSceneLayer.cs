/*
 * Draws the scene through Skia when no OpenGL layer is used. Render captures a view and entity
 * snapshot plus an identity tuple and queues a custom draw operation carrying them. The operation
 * leases Skia from Avalonia and renders into an offscreen surface at the canvas's device scale,
 * GPU-backed when the lease has a GR context. It keeps a snapshot image keyed by the drawing
 * identity, pixel size, display options, map version and grid, then blits that image back at
 * logical size. If the cached image was made under a different GR context, the scene is drawn
 * directly onto the leased canvas each time instead.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using SkiaSharp;
using JalteTia.App.Services;
using JalteTia.Core.Entities;
using Point = Avalonia.Point;
using JalteTia.Rendering;

namespace JalteTia.App.Controls.Scene;

/// <summary>Skia scene layer (software fallback). Renders the scene through Avalonia's
/// <see cref="ISkiaSharpApiLease"/> into a cached surface, on the GPU context when there is one,
/// and blits it onto the device canvas.</summary>
internal sealed class SkiaSceneLayer : Control, ISceneLayer
{
    private readonly CadCanvas canvas;
    private readonly SceneRenderer renderer;
    private SKSurface? pane;
    private SKImage? cached;
    private object? cachedKey;
    private GRContext? cachedContext;
    private string device;

    public SkiaSceneLayer(CadCanvas canvas)
    {
        renderer = new SceneRenderer();
        device = Ui.Tr("video.cpu");
        this.canvas = canvas;
        IsHitTestVisible = false;
        // Images are assigned once here, while options and map are refreshed on every draw.
        renderer.Images = canvas.Images;
    }

    public Control Control => this;
    public string RendererName => UiText.VideoCpu;
    public string Device
    {
        get => device;
        private set => device = value;
    }

    public void Invalidate() => InvalidateVisual();

    public override void Render(DrawingContext context)
    {
        var (view, entities) = canvas.TransformSnapshot();

        // Identity of the drawing: scene generation, view and display-list version.
        var drawingID = (canvas.SceneGeneration, view.Snapshot(), view.Twist, view.Width, view.Height, canvas.DisplayList?.Version ?? -1);
        // The operation draws with the view and entities captured at this point.
        context.Custom(new DrawOperation(this, new Rect(Bounds.Size), view, entities, drawingID));
    }

    /// Draws through Avalonia.Skia's ISkiaSharpApiLease.
    private sealed class DrawOperation(SkiaSceneLayer owner, Rect bounds, Viewport view, Entity[] entities,
                                       object stamp) : ICustomDrawOperation
    {
        public Rect Bounds => bounds;
        public bool HitTest(Point p) => false;
        /// <summary>
        /// Never reports equality with another operation, so every queued operation is treated as a
        /// change.
        /// </summary>
        public bool Equals(ICustomDrawOperation? other) => false;
        public void Dispose() { }

        public void Render(ImmediateDrawingContext context)
        {
            using var lease = context.TryGetFeature<ISkiaSharpApiLeaseFeature>()?.Lease();
            if (lease is null)
            {
                return;
            }

            var canvas = lease.SkCanvas;

            // The scene is rendered at the canvas's device scale and blitted back down.
            var scaleY = Math.Max(canvas.TotalMatrix.ScaleX, 0.01f);
            var scale = scaleY;
            var width = Math.Max(1, (int)Math.Ceiling(Bounds.Width * scale));
            var height = Math.Max(1, (int)Math.Ceiling(Bounds.Height * scale));
            var grid = owner.canvas.GridSpec();

            // The cached image belongs to another GR context: draw straight onto the canvas.
            if (owner.cached is not null && !ReferenceEquals(lease.GrContext, owner.cachedContext))
            {
                canvas.Save();
                canvas.ClipRect(new SKRect(0, 0, (float)Bounds.Width, (float)Bounds.Height));
                // Takes the render lock but neither TryBeginRender nor PublishFrame, and leaves
                // the cache untouched, so this path repeats while the context differs.
                lock (owner.canvas.RenderLock)
                {
                    Draw(canvas, grid);
                }
                canvas.Restore();
                return;
            }

            var key = (stamp, width, height, owner.canvas.Options.Background,
                       owner.canvas.Options.ShowLineWeights, owner.canvas.Options.ViewColors, owner.canvas.MapVersion,
                       (grid));

            if (owner.cached is null || !Equals(owner.cachedKey, key))
            {
                owner.canvas.Probe?.Mark(ProbeMark.SceneStart);

                // The surface is rebuilt whenever its device size no longer matches the wanted
                // pixel size.
                if (owner.pane is null || owner.pane.Canvas.DeviceClipBounds.Width != width
                    || owner.pane.Canvas.DeviceClipBounds.Height != height)
                {
                    owner.pane?.Dispose();
                    var info = new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul);
                    // GPU-backed scene surface when the lease has a GR context, raster otherwise.
                    owner.pane = lease.GrContext is { } ctx
                        ? SKSurface.Create(ctx, false, info)
                        : null;
                    // Falls back to a raster surface when no GR context exists or GPU surface
                    // creation returns null.
                    owner.pane ??= SKSurface.Create(info);
                    // Device reports GPU or CPU from whether the lease carried a GR context.
                    owner.Device = lease.GrContext is null ? Ui.Tr("video.cpu") : Ui.Tr("video.gpu");
                }

                var paneCanvas = owner.pane.Canvas;
                paneCanvas.ResetMatrix();
                paneCanvas.Scale(scale);

                // If no render can start, the cache and its key stay as they were, so an older
                // image is blitted, or nothing when none exists yet.
                if (owner.canvas.TryBeginRender())
                {
                    try
                    {
                        owner.canvas.PublishFrame(Draw(paneCanvas, grid));
                    }
                    finally
                    {
                        owner.canvas.EndRender();
                    }

                    // Pending drawing is flushed before the snapshot is taken.
                    paneCanvas.Flush();

                    owner.cached?.Dispose();
                    owner.cached = owner.pane.Snapshot();
                    owner.cachedKey = key;
                    // Remembers the context that produced the image, for the context check above.
                    owner.cachedContext = lease.GrContext;
                }

                owner.canvas.Probe?.Mark(ProbeMark.SceneEnd);
            }

            if (owner.cached is null)
            {
                return;
            }

            // The scaled surface is blitted back onto the device canvas.
            canvas.Save();
            // Undoes the device scale so the pixel-sized image covers the logical bounds.
            canvas.Scale((float)(1 / scale));
            canvas.DrawImage(owner.cached, 0, 0);
            canvas.Restore();
        }

        /// Renders the scene, with the grid as underlay.
        private FrameStats Draw(SKCanvas canvas, GridSpec? grid)
        {
            owner.renderer.Options = owner.canvas.Options;
            owner.renderer.Map = owner.canvas.Map;
            // The grid is drawn by the canvas as the renderer's underlay, only when a grid spec
            // exists.
            owner.renderer.Underlay = grid is null ? null : (c, v) => owner.canvas.RenderGridTo(c, v, grid);

            // Same choice as the GPU layer: the plain view without an active viewport, otherwise
            // the paper viewport plus the current view.
            if (owner.canvas.Layout is { } layout)
                return owner.renderer.RenderLayout(canvas, layout,
                    layout.Active == null ? view : layout.PaperViewport(view.Width, view.Height),
                    layout.Active == null ? null : view, entities);

            return owner.renderer.Render(canvas, view, owner.canvas.DisplayList, entities, false);
        }
    }
}
