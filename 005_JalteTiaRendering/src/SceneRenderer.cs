using System.Diagnostics;
using SkiaSharp;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;

namespace JalteTia.Rendering;

/// <summary>
/// Draws a <see cref="DisplayList"/> (model space, a block or paper space) onto a Skia canvas:
/// background, map underlay, the host's underlay (grid), pixel images and gradients, the render
/// batches in band/order sequence, then point symbols. Layouts draw the paper sheet, the model
/// through each viewport pane, then the paper-space entities.
/// </summary>
public sealed partial class SceneRenderer : IDisposable
{
    private readonly SKPaint _paint = new() { IsAntialias = true };
    private readonly List<RasterTileDraw> _tiles = new();

    public RenderOptions Options { get; set; } = new();

    /// <summary>Decoded raster images; without one, pixel images are drawn as their outline.</summary>
    public RasterImageCache? Images { get; set; }

    /// <summary>Map imagery drawn beneath everything else.</summary>
    public MapUnderlay? Map { get; set; }

    /// <summary>Drawn after the background and map, beneath the entities (the grid).</summary>
    public Action<SKCanvas, Viewport>? Underlay { get; set; }

    public FrameStats LastFrame { get; private set; }

    /// <summary>
    /// Renders <paramref name="list"/> through <paramref name="vp"/>, then the glow and white core
    /// over the <paramref name="selection"/>. With <paramref name="final"/> the raster images are
    /// asked for at least at full size (exports).
    /// </summary>
    public FrameStats Render(SKCanvas canvas, Viewport vp, DisplayList? list, Entity[]? selection = null, bool final = false)
    {
        var watch = Stopwatch.StartNew();
        canvas.Clear(Options.BackgroundSk);
        DrawMap(canvas, vp);
        Underlay?.Invoke(canvas, vp);
        var stats = list is null || list.IsDisposed ? default : DrawList(canvas, vp, list, selection, null, final);
        LastFrame = stats with { DrawTime = watch.Elapsed };
        return LastFrame;
    }

    /// <summary>Draws only the list's content (no background, map or underlay), e.g. live shapes.</summary>
    public FrameStats RenderContent(SKCanvas canvas, Viewport vp, DisplayList list) =>
        DrawList(canvas, vp, list, null, null, false);

    /// <summary>
    /// Renders a layout: the sheet, each viewport pane's model view clipped to the pane, then
    /// paper space (or paper first when <see cref="LayoutFrame.PaperFirst"/>). The printable area
    /// frame is the overlay's.
    /// </summary>
    public FrameStats RenderLayout(SKCanvas canvas, LayoutFrame frame, Viewport paper, Viewport? active = null, Entity[]? selection = null)
    {
        var watch = Stopwatch.StartNew();
        var saved = Options;
        var paperOptions = LayoutFrame.OnPaper(saved);
        var sheet = SheetRect(paper, frame.Layout);
        canvas.Clear(frame.ShowPaperBackground ? ToSk(saved.LayoutBackground) : paperOptions.BackgroundSk);
        if (frame.ShowPaperBackground)
        {
            if (frame.ShowPaperShadow)
            {
                _paint.Reset();
                _paint.Color = ToSk(saved.PaperShadowColor);
                canvas.DrawRect(LayoutFrame.ShadowRect(sheet), _paint);
            }
            _paint.Reset();
            _paint.Color = ToSk(saved.PaperColor);
            canvas.DrawRect(sheet, _paint);
        }
        var stats = default(FrameStats);
        Options = paperOptions;
        try
        {
            if (frame.PaperFirst && frame.Paper is { } first)
                stats = Add(stats, DrawList(canvas, paper, first, frame.Active is null ? selection : null, null, true));
            if (frame.Model is { } model)
            {
                foreach (var pane in frame.Panes(paper, active))
                {
                    canvas.Save();
                    canvas.ClipRect(pane.Clip, SKClipOperation.Intersect, true);
                    stats = Add(stats, DrawList(canvas, pane.View, frame.ModelFor(pane, model), frame.Active is not null ? selection : null, pane.Frozen, true));
                    canvas.Restore();
                }
            }
            if (!frame.PaperFirst && frame.Paper is { } last)
                stats = Add(stats, DrawList(canvas, paper, last, frame.Active is null ? selection : null, null, true));
        }
        finally
        {
            Options = saved;
        }
        LastFrame = stats with { DrawTime = watch.Elapsed };
        return LastFrame;
    }

    private static FrameStats Add(FrameStats a, FrameStats b) =>
        new(a.BatchesDrawn + b.BatchesDrawn, a.BatchesCulled + b.BatchesCulled, a.PointsDrawn + b.PointsDrawn, a.DrawTime + b.DrawTime);

    private static SKRect SheetRect(Viewport paper, Layout layout)
    {
        // An empty page setup falls back to the default page, as the printable-area overlay does.
        var page = layout.Page.IsEmpty ? PageSetup.Default() : layout.Page;
        return LayoutFrame.ScreenRect(paper, page.Sheet);
    }

    private FrameStats DrawList(SKCanvas canvas, Viewport vp, DisplayList list, Entity[]? selection,
                                IReadOnlySet<Layer>? frozen, bool final)
    {
        var visible = Rect2d.FromBox(vp.VisibleWorldBounds);
        bool dark = Options.IsDarkBackground && !Options.Plotting;
        int drawn = 0, culled = 0;

        foreach (var image in list.Images)
        {
            if (Shown(image.Visibility, frozen, vp))
                DrawImage(canvas, vp, list, image, dark, final);
        }

        foreach (var batch in list.Batches)
        {
            if (!Shown(batch.Visibility, frozen, vp)) continue;
            if (!DisplayList.WorldBounds(batch).Intersects(visible) && batch.Kind != BatchKind.WideStroke)
            {
                culled++;
                continue;
            }
            canvas.Save();
            canvas.SetMatrix(canvas.TotalMatrix.PreConcat(ViewMatrix(vp, batch.Origin)));
            SetupPaint(batch, vp, dark);
            canvas.DrawPath(batch.Path, _paint);
            canvas.Restore();
            drawn++;
        }

        int points = DrawPoints(canvas, vp, list, frozen, dark);
        if (selection is { Length: > 0 }) DrawSelection(canvas, vp, list, selection, frozen);
        return new FrameStats(drawn, culled, points, TimeSpan.Zero);
    }

    /// <summary>
    /// The selection: a 6 px glow in the selection colour at three quarters of its alpha, then a
    /// white 1.5 px core, over the strokes and fill outlines of the selected entities.
    /// </summary>
    private void DrawSelection(SKCanvas canvas, Viewport vp, DisplayList list, Entity[] selection, IReadOnlySet<Layer>? frozen)
    {
        var glow = Options.SelectionGlowColor;
        foreach (var (color, width) in new[] { (glow.WithAlpha((byte)(glow.Alpha * 0.75f)), 6f), (SKColors.White, 1.5f) })
        {
            _paint.Reset();
            _paint.IsAntialias = true;
            _paint.IsStroke = true;
            _paint.StrokeCap = SKStrokeCap.Round;
            _paint.StrokeJoin = SKStrokeJoin.Round;
            _paint.Color = color;
            _paint.StrokeWidth = width / (float)vp.Scale;
            foreach (var entity in selection)
            {
                if (!list.ByEntity.TryGetValue(entity, out var geometry)) continue;
                canvas.Save();
                canvas.SetMatrix(canvas.TotalMatrix.PreConcat(ViewMatrix(vp, geometry.Origin)));
                foreach (var part in geometry.Parts)
                {
                    if (!Shown(part.Visibility, frozen, vp)) continue;
                    if (!part.Stroke.IsEmpty) canvas.DrawPath(part.StrokePath, _paint);
                    if (!part.Fill.IsEmpty) canvas.DrawPath(part.FillPath, _paint);
                }
                canvas.Restore();
            }
        }
    }

    private bool Shown(VisibilityKey key, IReadOnlySet<Layer>? frozen, Viewport vp)
    {
        if (!key.ShownAt(vp.Scale)) return false;
        if (!(frozen is null ? key.IsVisible : key.IsVisibleIn(frozen))) return false;
        return !Options.Plotting || key.EffectiveLayer.IsPlottable;
    }

    private void SetupPaint(RenderBatch batch, Viewport vp, bool dark)
    {
        _paint.Reset();
        _paint.IsAntialias = true;
        var color = ColorResolver.ToSkColor(Options.Shown(batch.Color), dark);
        if (Options.Plotting && !Options.PlotTransparency) color = color.WithAlpha(255);
        if (batch.Kind == BatchKind.MaskFill && batch.Color.Current.Method is not (ColorMethod.Index or ColorMethod.TrueColor))
            color = Options.BackgroundSk; // a wipeout hides what is behind with the background
        _paint.Color = Options.FadeLocked(color, batch.Visibility.EffectiveLayer);
        switch (batch.Kind)
        {
            case BatchKind.Stroke:
                _paint.IsStroke = true;
                _paint.StrokeWidth = LineWidthPixels(batch) / (float)vp.Scale;
                _paint.StrokeCap = SKStrokeCap.Round;
                _paint.StrokeJoin = SKStrokeJoin.Round;
                // A dash cycle shorter than a few pixels reads as a solid line.
                if (batch.DashEffect is { } dash && batch.DashPeriod * vp.Scale >= Options.MinDashPeriodPixels)
                    _paint.PathEffect = dash;
                break;
            case BatchKind.WideStroke:
                _paint.IsStroke = true;
                _paint.StrokeWidth = Math.Max(batch.WorldWidth, LineWidthPixels(batch) / (float)vp.Scale);
                _paint.StrokeJoin = SKStrokeJoin.Round;
                break;
            default:
                _paint.IsStroke = false;
                break;
        }
    }

    /// <summary>0 (hairline) unless line weights are shown or plotted.</summary>
    private float LineWidthPixels(RenderBatch batch)
    {
        if (!Options.ShowLineWeights && !Options.Plotting) return 0;
        var weight = batch.LineWeight;
        if (weight.IsByLayer) weight = batch.Visibility.EffectiveLayer.LineWeight;
        double mm = weight.Value >= 0 ? weight.Value / 100.0 : LineWeight.DefaultHundredthsMm / 100.0;
        if (mm <= 0) return 0;
        return Options.LineWeightPixels(mm * Options.LineWeightScale);
    }

    private int DrawPoints(SKCanvas canvas, Viewport vp, DisplayList list, IReadOnlySet<Layer>? frozen, bool dark)
    {
        int mode = list.Document.Settings.PointDisplayMode;
        if ((mode & 7) == 1 && (mode & 96) == 0) return 0;
        float half = (float)(PointHalfSize(vp, list) * vp.Scale);
        int count = 0;
        foreach (var batch in list.PointBatches)
        {
            if (!Shown(batch.Visibility, frozen, vp)) continue;
            _paint.Reset();
            _paint.IsAntialias = true;
            _paint.IsStroke = true;
            _paint.StrokeWidth = 1;
            _paint.Color = Options.FadeLocked(ColorResolver.ToSkColor(Options.Shown(batch.Color), dark), batch.Visibility.EffectiveLayer);
            foreach (var p in batch.Points)
            {
                var (sx, sy) = vp.WorldToScreen(p.X, p.Y);
                if (sx < -half || sy < -half || sx > vp.Width + half || sy > vp.Height + half) continue;
                var x = (float)sx;
                var y = (float)sy;
                switch (mode & 7)
                {
                    case 0: canvas.DrawPoint(x, y, _paint); break;
                    case 2: canvas.DrawLine(x - half, y, x + half, y, _paint); canvas.DrawLine(x, y - half, x, y + half, _paint); break;
                    case 3: canvas.DrawLine(x - half, y - half, x + half, y + half, _paint); canvas.DrawLine(x - half, y + half, x + half, y - half, _paint); break;
                    case 4: canvas.DrawLine(x, y, x, y - half, _paint); break;
                }
                if ((mode & 32) != 0) canvas.DrawCircle(x, y, half, _paint);
                if ((mode & 64) != 0) canvas.DrawRect(x - half, y - half, 2 * half, 2 * half, _paint);
                count++;
            }
        }
        return count;
    }

    private void DrawImage(SKCanvas canvas, Viewport vp, DisplayList list, ImageItem image, bool dark, bool final)
    {
        canvas.Save();
        canvas.SetMatrix(canvas.TotalMatrix.PreConcat(ViewMatrix(vp, image.Origin)));
        canvas.ClipPath(image.Clip, SKClipOperation.Intersect, true);
        _paint.Reset();
        _paint.IsAntialias = true;
        if (image.Gradient is { } gradient)
        {
            var g = ResolveGradient(image, gradient, dark);
            _paint.Shader = g.Radial
                ? SKShader.CreateRadialGradient(g.P0, Math.Max(g.Radius, 1e-6f), g.Colors, g.Positions, SKShaderTileMode.Clamp)
                : SKShader.CreateLinearGradient(g.P0, g.P1, g.Colors, g.Positions, SKShaderTileMode.Clamp);
            canvas.DrawPath(image.Clip, _paint);
            _paint.Shader?.Dispose();
            _paint.Shader = null;
        }
        else if (image.Run is { } run)
        {
            var path = Images?.Resolve(run.FilePath, list.Document.FilePath) ?? run.FilePath;
            var screen = image.PixelToLocal.MapVector((float)run.PixelWidth, 0).Length * vp.Scale;
            var bitmap = Images?.Get(path, final ? Math.Max(screen, run.PixelWidth) : screen, out _);
            if (bitmap is not null)
            {
                var pixelToLocal = image.PixelToLocal;
                canvas.Concat(ref pixelToLocal);
                if (ImageAdjustment(run, Options.BackgroundSk) is var (scale, r, g, b))
                    _paint.ColorFilter = SKColorFilter.CreateColorMatrix([scale, 0, 0, 0, r, 0, scale, 0, 0, g, 0, 0, scale, 0, b, 0, 0, 0, 1, 0]);
                _paint.FilterQuality = Options.SmoothImages || Options.Plotting ? SKFilterQuality.Medium : SKFilterQuality.None;
                canvas.DrawImage(bitmap, new SKRect(0, 0, bitmap.Width, bitmap.Height),
                    new SKRect(0, 0, (float)run.PixelWidth, (float)run.PixelHeight), _paint);
                _paint.ColorFilter?.Dispose();
                _paint.ColorFilter = null;
            }
            else
            {
                // Not decoded (yet) or missing: the frame shows where it goes.
                _paint.IsStroke = true;
                _paint.Color = ColorResolver.ToSkColor(image.GradientColor, dark);
                canvas.DrawPath(image.Clip, _paint);
            }
        }
        canvas.Restore();
    }

    private void DrawMap(SKCanvas canvas, Viewport vp)
    {
        if (Map is not { } map) return;
        var background = Options.BackgroundSk;
        foreach (var tile in map.Tiles)
        {
            int cells = Math.Max(1, tile.Cells);
            if (tile.Positions.Length < (cells + 1) * (cells + 1)) continue;
            var screen = new SKPoint[tile.Positions.Length];
            if (!MapUnderlay.ToScreen(vp, tile, screen)) continue;
            var texs = new SKPoint[screen.Length];
            for (int row = 0; row <= cells; row++)
                for (int column = 0; column <= cells; column++)
                    texs[row * (cells + 1) + column] = new SKPoint(tile.Image.Width * column / (float)cells, tile.Image.Height * row / (float)cells);
            using var shader = tile.Image.ToShader(SKShaderTileMode.Clamp, SKShaderTileMode.Clamp);
            using var filter = SKColorFilter.CreateColorMatrix(map.ColorMatrix(background, tile.Alpha));
            _paint.Reset();
            _paint.IsAntialias = true;
            _paint.Shader = shader;
            _paint.ColorFilter = filter;
            using var vertices = SKVertices.CreateCopy(SKVertexMode.Triangles, screen, texs, null, MapUnderlay.Indices(cells));
            canvas.DrawVertices(vertices, SKBlendMode.Modulate, _paint);
            _paint.Shader = null;
            _paint.ColorFilter = null;
        }
    }

    private static SKColor ToSk(RgbColor c) => new(c.R, c.G, c.B);

    /// <summary>
    /// The matrix from entity-local coordinates (relative to <paramref name="origin"/>, y up) to
    /// screen pixels of <paramref name="vp"/>, twist included. Offsets are taken in double first.
    /// </summary>
    public static SKMatrix ViewMatrix(Viewport vp, Vector3d origin)
    {
        var (c, s) = vp.ToView(1, 0);
        double scale = vp.Scale;
        var (du, dv) = vp.ToView(origin.X - vp.CenterX, origin.Y - vp.CenterY);
        return new SKMatrix(
            (float)(scale * c), (float)(-scale * s), (float)(du * scale + vp.Width / 2),
            (float)(-scale * s), (float)(-scale * c), (float)(vp.Height / 2 - dv * scale),
            0, 0, 1);
    }

    /// <summary>Resolved gradient brush of a gradient hatch, in entity-local coordinates.</summary>
    public readonly record struct GradientPaint(bool Radial, SKPoint P0, SKPoint P1, float Radius, SKColor[] Colors, float[] Positions);

    public static GradientPaint ResolveGradient(ImageItem image, GradientRun gradient, bool dark)
    {
        var spec = gradient.Gradient;
        var bounds = image.Clip.Bounds;
        var c1 = ColorResolver.ToSkColor(spec.Color1, dark);
        // A single-colour gradient runs from the colour to its tint (towards white at tint 1).
        var c2 = spec.SingleColor
            ? Tint(c1, spec.Tint)
            : ColorResolver.ToSkColor(spec.Color2, dark);
        var name = spec.Name.ToUpperInvariant();
        bool inverted = name.StartsWith("INV", StringComparison.Ordinal);
        if (inverted) (c1, c2) = (c2, c1);
        var center = new SKPoint(bounds.MidX, bounds.MidY);
        float half = Math.Max(bounds.Width, bounds.Height) / 2;
        if (name.Contains("SPHERICAL", StringComparison.Ordinal) || name.Contains("HEMISPHERICAL", StringComparison.Ordinal))
        {
            var focus = spec.Centered ? center : new SKPoint(center.X - half / 2, center.Y + half / 2);
            return new GradientPaint(true, focus, focus, half * 1.42f, [c2, c1], [0f, 1f]);
        }
        // Linear kinds run across the boundary along the gradient angle.
        double angle = gradient.ToWorld.TransformVector(new Vector3d(Math.Cos(spec.Angle), Math.Sin(spec.Angle), 0)) is var d && d.Length > 0
            ? Math.Atan2(d.Y, d.X) : spec.Angle;
        var dir = new SKPoint((float)Math.Cos(angle) * half, (float)Math.Sin(angle) * half);
        var p0 = center - dir;
        var p1 = center + dir;
        if (name.Contains("CYLINDER", StringComparison.Ordinal))
            return new GradientPaint(false, p0, p1, 0, [c1, c2, c1], [0f, 0.5f, 1f]);
        return new GradientPaint(false, p0, p1, 0, [c1, c2], [0f, 1f]);
    }

    private static SKColor Tint(SKColor c, double tint)
    {
        float t = (float)Math.Clamp(tint, 0, 1);
        return new SKColor((byte)(c.Red + (255 - c.Red) * t), (byte)(c.Green + (255 - c.Green) * t), (byte)(c.Blue + (255 - c.Blue) * t), c.Alpha);
    }

    /// <summary>
    /// Colour adjustment of a raster image as (scale, red, green, blue offsets), the same as the
    /// map underlay's; null when brightness, contrast and fade are at their neutral values.
    /// </summary>
    public static (float, float, float, float)? ImageAdjustment(ImageRun run, SKColor background)
    {
        if (run.Brightness == 50 && run.Contrast == 50 && run.Fade == 0) return null;
        var adjust = new MapUnderlay { Tiles = [], Brightness = run.Brightness, Contrast = run.Contrast, Fade = run.Fade }
            .Adjustment(background);
        return (adjust.Scale, adjust.BlackX, adjust.BlackY, adjust.BlackZ);
    }

    /// <summary>
    /// Half the point symbol size in world units: PDSIZE when positive, a percentage of the view
    /// height when negative, 5% of the view height when zero.
    /// </summary>
    public static float PointHalfSize(Viewport vp, DisplayList list)
    {
        double size = list.Document.Settings.PointDisplaySize;
        double viewHeight = vp.Height / Math.Max(vp.Scale, Viewport.MinScale);
        double world = size > 0 ? size : size < 0 ? -size / 100 * viewHeight : 0.05 * viewHeight;
        return (float)(world / 2);
    }

    /// <summary>Entities whose selection is shown as a tint over their area rather than a glow.</summary>
    public static bool IsTinted(Entity entity) => entity is Hatch or Solid or RasterImage;

    public void Dispose()
    {
        _paint.Dispose();
        _tiles.Clear();
    }
}
