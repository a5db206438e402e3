/*
 * Renders a proposed allotment (the gleba outline, study axes with an optional right-of-way band,
 * and designed block rings) offscreen into a PNG with SkiaSharp. Png checks the outline through
 * LotOutline, sizes the bitmap by a clamped pixel scale, and scales the canvas so Draw keeps
 * working in the logical width and height. Draw builds one PreviewTransform from the gleba's
 * extents, and every model point of every layer passes through its ToCanvas, so all layers share
 * the same fit. Layers are painted bottom to top: gleba fill and stroke, then each axis's corridor
 * under its dashed line, then block outlines.
 */
using SkiaSharp;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor.Input;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Loteamento;

/// <summary>
/// A offscreen sketch of a proposed allotment trace (gleba + study axes + designed blocks)
/// as a PNG, so the work can be seen before anything is written to the drawing. The shapes
/// are fit to the canvas, so only proportions are meaningful.
/// </summary>
public static class LoteamentoTracePreview
{
    /// <summary>
    /// The trace as a PNG, or <c>null</c> without a valid gleba. <paramref name="streetWidth"/>{=m}
    /// draws the axes' ROW CORRIDOR, 0 skips it; <paramref name="pixelScale"/> renders the same
    /// layout at a higher resolution.
    /// </summary>
    public static byte[]? Png(Document d, Polyline gleba,
        IReadOnlyList<(IReadOnlyList<Vector3d> Path, bool Open)> axes,
        IReadOnlyList<IReadOnlyList<Vector3d>> quadras,
        double streetWidth, float width, float height,
        ReurbPreviewTheme? theme = null, float pixelScale = 1f,
        FormPictureView? view = null)
    {
        // A null outline ends the call with null before any bitmap is allocated.
        var outline = LotOutline.FromPolyline(gleba, 0.01);
        if (outline is null) return null;
        var th = theme ?? ReurbConfrontantPreview.LightTheme;
        // The scale is clamped to 0.5–4, so 10 becomes 4; a 400×300 preview at scale 2 gives an
        // 800×600 bitmap, and Math.Max keeps each side at least 1 px.
        var scale = Math.Clamp(pixelScale, 0.5f, 4f);
        using var bitmap = new SKBitmap(Math.Max(1, (int)MathF.Round(width * scale)),
            Math.Max(1, (int)MathF.Round(height * scale)));
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(th.Paper);
            // Scaling after Clear lets Draw use unscaled coordinates; at scale 2 a 1.6 stroke
            // covers 3.2 pixels.
            canvas.Scale(scale);
            Draw(canvas, outline.Clockwise(), axes, quadras, streetWidth, width, height, th, view
                ?? FormPictureView.Fit);
        }
        // The canvas block has already closed here, so the pixels read include everything Draw
        // painted.
        using var pixmap = bitmap.PeekPixels();
        using var data = pixmap.Encode(new SKPngEncoderOptions(SKPngEncoderFilterFlags.NoFilters, 1));
        return data.ToArray();
    }

    private static void Draw(SKCanvas canvas, LotOutline outline,
        IReadOnlyList<(IReadOnlyList<Vector3d> Path, bool Open)> axes,
        IReadOnlyList<IReadOnlyList<Vector3d>> quadras,
        double streetWidth, float width, float height, ReurbPreviewTheme th,
        FormPictureView view)
    {
        var geometry = PreviewTransform.Create(outline, width, height, view);
        // With degenerate extents nothing is drawn, and Png still returns a paper-only image.
        if (geometry is not { } g) return;
        using var blocksFill = new SKPaint
        {
            Color = th.Dim.WithAlpha(40), IsAntialias = true, Style = SKPaintStyle.Fill
        };
        using var golden = new SKPaint
        {
            Color = th.Ink, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.6f
        };
        using var blocks = new SKPaint
        {
            Color = th.Ink.WithAlpha(180), IsAntialias = true, Style = SKPaintStyle.Stroke,
            StrokeWidth = 1.1f
        };
        using var corridorFill = new SKPaint
        {
            Color = th.Warn.WithAlpha(70), IsAntialias = true, Style = SKPaintStyle.Fill
        };
        using var planned = new SKPaint
        {
            Color = th.Warn, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.4f,
            PathEffect = SKPathEffect.CreateDash([6f, 4f], 0f)
        };
        // The gleba goes first so axes and blocks paint over its fill.
        using (var path = Path(g, outline.Vertices))
        {
            canvas.DrawPath(path, blocksFill);
            canvas.DrawPath(path, golden);
        }
        foreach (var axis in axes)
        {
            if (axis.Path.Count < 2) continue;
            // The ROW corridor first (under the line).
            if (streetWidth > 0)
            {
                // Buffer yields null when too few offset points survive, and then only the dashed
                // line is drawn.
                using var band = Buffer(g, axis.Path, streetWidth);
                if (band is not null) canvas.DrawPath(band, corridorFill);
            }
            using var p = new SKPath();
            p.MoveTo(g.ToCanvas(axis.Path[0].X, axis.Path[0].Y));
            for (var i = 1; i < axis.Path.Count; i++)
                p.LineTo(g.ToCanvas(axis.Path[i].X, axis.Path[i].Y));
            canvas.DrawPath(p, planned);
        }
        foreach (var quadra in quadras)
        {
            // Rings with fewer than three vertices cannot enclose an area and are skipped.
            if (quadra.Count < 3) continue;
            using var path = Path(g, quadra);
            canvas.DrawPath(path, blocks);
        }
    }

    /// <summary>
    /// Close adds the final edge, so a ring need not repeat its first vertex; ring[0] is read
    /// unconditionally, so the ring must not be empty.
    /// </summary>
    private static SKPath Path(PreviewTransform g, IReadOnlyList<Vector3d> ring)
    {
        var p = new SKPath();
        p.MoveTo(g.ToCanvas(ring[0].X, ring[0].Y));
        for (var i = 1; i < ring.Count; i++)
            p.LineTo(g.ToCanvas(ring[i].X, ring[i].Y));
        p.Close();
        return p;
    }

    /// <summary>
    /// A polyline's offset band: all its vertices' normal offsets - exact for the straight
    /// runs an allotment axis is.
    /// </summary>
    private static SKPath? Buffer(PreviewTransform g, IReadOnlyList<Vector3d> path, double width)
    {
        if (path.Count < 2) return null;
        var half = width / 2.0;
        var left = new List<SKPoint>();
        var right = new List<SKPoint>();
        // Each vertex's direction runs from its previous to its next neighbour, and the endpoints
        // use their single segment; for (0,0),(10,0) at width 4, half is 2, the normal is (0,2),
        // so the left side is (0,2),(10,2) and the right side is (0,-2),(10,-2).
        for (var i = 0; i < path.Count; i++)
        {
            // The perpendicular from the neighbouring vertices.
            var a = path[Math.Max(0, i - 1)];
            var b = path[Math.Min(path.Count - 1, i + 1)];
            var dx = b.X - a.X;
            var dy = b.Y - a.Y;
            var segment = Math.Sqrt(dx * dx + dy * dy);
            // Coincident neighbours give no direction, so that vertex contributes no offset point.
            if (segment < 1e-9) continue;
            var nx = -dy / segment * half;
            var ny = dx / segment * half;
            left.Add(g.ToCanvas(path[i].X + nx, path[i].Y + ny));
            right.Add(g.ToCanvas(path[i].X - nx, path[i].Y - ny));
        }
        if (left.Count < 2) return null;
        var p = new SKPath();
        p.MoveTo(left[0]);
        for (var i = 1; i < left.Count; i++) p.LineTo(left[i]);
        // The right side is walked backwards so left and right join into one closed band.
        for (var i = right.Count - 1; i >= 0; i--) p.LineTo(right[i]);
        p.Close();
        return p;
    }

    /// <summary>Model-to-canvas fit of the outline's extents, with a 10 px margin per side.</summary>
    private readonly record struct PreviewTransform(double MinX, double MinY, double Scale,
        double OriginX, double OriginY, float Width, float Height, FormPictureView View)
    {
        public static PreviewTransform? Create(LotOutline outline, float width, float height,
            FormPictureView view)
        {
            var xs = outline.Vertices.Select(v => v.X).ToList();
            var ys = outline.Vertices.Select(v => v.Y).ToList();
            var minX = xs.Min();
            var maxX = xs.Max();
            var minY = ys.Min();
            var maxY = ys.Max();
            var spanX = maxX - minX;
            var spanY = maxY - minY;
            // A zero span on either axis would divide the available size by zero in the scale
            // below, so such outlines get no transform.
            if (spanX <= 0 || spanY <= 0 || width <= 0 || height <= 0) return null;
            // Taking the smaller ratio keeps proportions: for 200×100 and spans 50×10, scale is
            // min(180/50, 80/10) = 3.6, giving origins of 10 and (100−36)/2 = 32, which centres
            // the shape.
            var scale = Math.Min((width - 20f) / spanX, (height - 20f) / spanY);
            return new PreviewTransform(minX, minY, scale, (width - spanX * scale) / 2.0,
                (height - spanY * scale) / 2.0, width, height, view);
        }

        public SKPoint ToCanvas(double x, double y)
        {
            var cx = OriginX + (x - MinX) * Scale;
            // Canvas Y grows downward, so model Y is flipped against the height.
            var cy = Height - OriginY - (y - MinY) * Scale;
            // The view mapping is applied last, after the fit has placed the point on the canvas.
            var (px, py) = View.Map(Width, Height, cx, cy);
            return new SKPoint((float)px, (float)py);
        }
    }
}
