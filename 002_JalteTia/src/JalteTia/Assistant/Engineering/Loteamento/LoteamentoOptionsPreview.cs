/*
 * Renders one subdivision option as PNG bytes with SkiaSharp, fitting the plot outline into the
 * requested size with a 10-unit margin and flipping Y so larger world Y appears higher. Png keeps
 * the base drawing in a single-entry cache guarded by a lock, then paints highlights and the ghost
 * outline on a fresh copy each call before encoding. Geometria computes the fit shared by the
 * drawing transform, ToWorld and MetersPerPixel, so all three agree on how world and image
 * coordinates correspond.
 */
using Localization;
using SkiaSharp;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Assistant.Mcp.Tools;
using JalteTia.Core.Colors;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Input;

namespace JalteTia.Assistant.Engineering.Loteamento;

/// <summary>
/// Renderiza uma opção de loteamento em PNG: gleba, quadras, zonas, ínsulas, lotes, eixos e guias,
/// mais as marcas (comércios, reprovadas, destaques e o contorno fantasma).
/// </summary>
public static class LoteamentoOptionsPreview
{
    /// <summary>
    /// Record-struct equality compares every field, so any change in shape, shop or rejected sets,
    /// size, scale, view or theme colours forces a redraw; Shops and Bad are typed as object and
    /// match through their own Equals.
    /// </summary>
    private readonly record struct PreviewCacheKey(
        LoteamentoOptionShape Shape,
        object Shops,
        object Bad,
        float Width,
        float Height,
        float Scale,
        FormPictureView View,
        SkiaSharp.SKColor Paper,
        SkiaSharp.SKColor Ink,
        bool Dark,
        SkiaSharp.SKColor Accent);

    // Bitmap da planta cacheado por chave (uma entrada).
    private static readonly object CacheLock = new object();
    /// <summary>
    /// Owned by this class, and replaced or disposed only while CacheLock is held.
    /// </summary>
    private static SKBitmap cachedBitmap;
    private static PreviewCacheKey cachedKey;

    private const float ReferenceScale = 10f;

    /// <summary>Miniatura PNG de uma opção de loteamento. A planta fica em cache de uma entrada;
    /// destaques e contorno fantasma de <paramref name="marks"/> são pintados por cima da cópia.</summary>
    public static byte[] Png(
        LoteamentoOptionShape shape,
        float width,
        float height,
        ReurbPreviewTheme theme,
        SKColor accent,
        float pixelScale = 1f,
        FormPictureView? view = null,
        LoteamentoPreviewMarks? marks = null)
    {
        // A plot outline with fewer than 3 vertices or a non-positive size gives null rather than
        // an image.
        if (shape.Gleba.Count < 3 || width <= 0 || height <= 0)
        {
            return null;
        }

        // For example, width 200 at pixelScale 1.5 gives a 300-pixel-wide bitmap; values outside
        // 0.5 to 4 are pulled to those limits.
        var scale = Math.Clamp(pixelScale, 0.5f, 4f);
        var lookView = view ?? FormPictureView.Fit;
        var marcas = marks ?? LoteamentoPreviewMarks.None;
        // Highlight and Ghost are left out of the key because they are painted on the copy after
        // the cache lookup.
        var key = new PreviewCacheKey(shape, marcas.Shops, marcas.Bad, width, height, scale, lookView, theme.Paper, theme.Ink, theme.Dark, accent);
        SKBitmap bitmap;
        lock (CacheLock)
        {
            if (cachedBitmap is null || cachedKey != key)
            {
                cachedBitmap?.Dispose();
                // Math.Max(1, …) stops a zero-sized bitmap when rounding gives 0, e.g. width 0.6
                // at scale 0.5 rounds 0.3 to 0.
                cachedBitmap = new SKBitmap(Math.Max(1, (int)MathF.Round(width * scale)), Math.Max(1, (int)MathF.Round(height * scale)), false);
                using var canvas = new SKCanvas(cachedBitmap);
                canvas.Clear(theme.Paper);
                // Scaling the canvas lets Draw work in logical width/height units while the bitmap
                // holds scaled pixels.
                canvas.Scale(scale);
                Draw(canvas, shape, width, height, theme, accent, lookView, marcas);
                cachedKey = key;
            }

            // The copy is made inside the lock so another call cannot dispose the cached bitmap
            // mid-copy, and the overlay below never alters the cached image.
            bitmap = cachedBitmap.Copy();
        }

        using (bitmap)
        {
            // Destaques e contorno fantasma pintados por cima, antes de codificar.
            if (marcas.Highlight.Count > 0 || marcas.Ghost is not null)
            {
                using var canvas = new SKCanvas(bitmap);
                canvas.Scale(scale);
                // The overload without a theme draws only the overlay marks.
                Draw(canvas, shape, width, height, accent, lookView, marcas);
            }

            using var pixmap = bitmap.PeekPixels();
            // PNG encoded with no row filters and zlib compression level 1.
            using var data = pixmap.Encode(new SKPngEncoderOptions(SKPngEncoderFilterFlags.NoFilters, 1));
            return data.ToArray();
        }
    }

    /// <summary>
    /// Uniform fit of the plot's bounding box into d by e with 10 units of margin per side.
    /// Example: X 0..100, Y 0..50, d 220, e 120 gives sc = min(200/100, 100/50) = 2, ox = (220 −
    /// 200)/2 = 10 and oy = (120 − 100)/2 = 10.
    /// </summary>
    private static (double sc, double ox, double oy, double minX, double minY) Geometria(
        IReadOnlyList<Vector3d> gleba,
        double d,
        double e)
    {
        var minX = gleba.Min(static p => p.X);
        var maxX = gleba.Max(static p => p.X);
        var minY = gleba.Min(static p => p.Y);
        var maxY = gleba.Max(static p => p.Y);
        // The 1e-9 floor keeps a zero extent, such as a plot with all vertices on one vertical
        // line, from dividing by zero.
        var sc = Math.Min((d - 20d) / Math.Max(1e-9, maxX - minX), (e - 20d) / Math.Max(1e-9, maxY - minY));
        var ox = (d - ((maxX - minX) * sc)) / 2d;
        var oy = (e - ((maxY - minY) * sc)) / 2d;
        return (sc, ox, oy, minX, minY);
    }

    /// <summary>Ponto de mundo (mesma convenção de <see cref="Draw(SKCanvas, LoteamentoOptionShape, float, float, ReurbPreviewTheme, SKColor, FormPictureView, LoteamentoPreviewMarks)"/>) do ponto
    /// da imagem <c>(x, y)</c>, pela vista <paramref name="view"/>.</summary>
    public static Vector3d ToWorld(
        IReadOnlyList<Vector3d> gleba,
        double width,
        double height,
        FormPictureView view,
        double x,
        double y)
    {
        var (sc, ox, oy, minX, minY) = Geometria(gleba, width, height);
        var ps = view.Scale;
        // Undoes the view's pan and then its scale about the image centre; with Scale 1 and no
        // pan, vx equals x.
        var vx = (x - (width / 2d) - view.PanX) / ps + (width / 2d);
        var vy = (y - (height / 2d) - view.PanY) / ps + (height / 2d);
        // Inverts the fit and the Y flip. With the Geometria example, x 10 maps to world X 0 and y
        // 110 maps to world Y (120 − 10 − 110)/2 = 0.
        return new Vector3d(minX + ((vx - ox) / sc), minY + ((height - oy - vy) / sc), 0d);
    }

    /// <summary>Unidades de mundo por pixel da miniatura na vista <paramref name="view"/>.</summary>
    public static double MetersPerPixel(IReadOnlyList<Vector3d> gleba, double width, double height, FormPictureView view)
    {
        var (sc, _, _, _, _) = Geometria(gleba, width, height);
        // With sc 2 and view Scale 1 this gives 0.5 world units per pixel; zooming in with view
        // Scale 2 halves it again.
        return 1d / (sc * view.Scale);
    }

    /// <summary>Cor ACI da paleta mapeada para SKColor.</summary>
    private static SKColor Aci(int aci, bool dark)
    {
        // Converts the palette colour for the dark or light theme into an opaque SKColor.
        var c = AciPalette.ToRgb(aci, dark);
        return new SKColor(c.R, c.G, c.B);
    }

    /// <summary>Transformação unidades → pixel do desenho (Y invertido), aplicando a vista.</summary>
    private static Func<Vector3d, SKPoint> MakeTransform(LoteamentoOptionShape shape, float width, float height, FormPictureView view)
    {
        var (sc, ox, oy, minX, minY) = Geometria(shape.Gleba, width, height);
        return p =>
        {
            var px = ox + ((p.X - minX) * sc);
            // Subtracting from height flips Y, so the plot's lowest world Y lands oy units above
            // the bottom edge.
            var py = height - oy - ((p.Y - minY) * sc);
            // The view mapping (pan and zoom) is applied after the fit, in image units.
            var (vx, vy) = view.Map(width, height, px, py);
            return new SKPoint((float)vx, (float)vy);
        };
    }

    /// <summary>
    /// Builds a path through the transformed points; an empty list gives an empty path, and cf
    /// false leaves it open, as for curbs.
    /// </summary>
    private static SKPath PolyPath(
        Func<Vector3d, SKPoint> t,
        IReadOnlyList<Vector3d> pts,
        bool cf = true)
    {
        var path = new SKPath();
        if (pts.Count == 0)
        {
            return path;
        }

        path.MoveTo(t(pts[0]));
        for (var i = 1; i < pts.Count; i++)
        {
            path.LineTo(t(pts[i]));
        }

        if (cf)
        {
            path.Close();
        }

        return path;
    }

    /// <summary>Pinta por cima os destaques (preenchidos e contornados) e o contorno fantasma
    /// (preenchido de leve e tracejado).</summary>
    private static void Draw(
        SKCanvas canvas,
        LoteamentoOptionShape shape,
        float width,
        float height,
        SKColor accent,
        FormPictureView view,
        LoteamentoPreviewMarks marks)
    {
        var t = MakeTransform(shape, width, height, view);

        using var quadraFill = new SKPaint { Color = accent.WithAlpha(70), IsAntialias = true, Style = SKPaintStyle.Fill };
        using var quadraStroke = new SKPaint
        {
            Color = accent,
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 2.4f,
        };
        // The ghost uses lighter fill alpha and a dashed, thinner stroke so it reads as secondary
        // to the highlights.
        using var preteridaFill = new SKPaint { Color = accent.WithAlpha(45), IsAntialias = true, Style = SKPaintStyle.Fill };
        using var preteridaStroke = new SKPaint
        {
            Color = accent,
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1.6f,
            PathEffect = SKPathEffect.CreateDash(new[] { 6f, 4f }, 0f),
        };

        foreach (var h in marks.Highlight)
        {
            // Each highlight is filled and then outlined.
            using var path = PolyPath(t, h);
            canvas.DrawPath(path, quadraFill);
            canvas.DrawPath(path, quadraStroke);
        }

        var ghost = marks.Ghost;
        // A ghost with fewer than 3 points is skipped, since it cannot enclose an area.
        if (ghost is not null && ghost.Count >= 3)
        {
            using var path = PolyPath(t, ghost, true);
            canvas.DrawPath(path, preteridaFill);
            canvas.DrawPath(path, preteridaStroke);
        }
    }

    /// <summary>Desenha a planta da opção: gleba, quadras, zonas, ínsulas, comércios, lotes,
    /// reprovadas, eixos, guias e a divisa da gleba.</summary>
    private static void Draw(
        SKCanvas canvas,
        LoteamentoOptionShape shape,
        float width,
        float height,
        ReurbPreviewTheme theme,
        SKColor accent,
        FormPictureView view,
        LoteamentoPreviewMarks marks)
    {
        var t = MakeTransform(shape, width, height, view);

        var aci3 = Aci(3, theme.Dark);
        var aci30 = Aci(30, theme.Dark);
        using var gleba = new SKPaint { Color = theme.Dim.WithAlpha(60), IsAntialias = true, Style = SKPaintStyle.Fill };
        using var stroke = new SKPaint { Color = theme.Ink, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.6f };
        using var fill = new SKPaint { Color = theme.Paper, IsAntialias = true, Style = SKPaintStyle.Fill };
        using var hair = new SKPaint { Color = theme.Ink.WithAlpha(200), IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.1f };
        using var hairFine = new SKPaint { Color = theme.Ink.WithAlpha(90), IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 0.6f };
        using var primaryZone = new SKPaint { Color = aci3.WithAlpha(110), IsAntialias = true, Style = SKPaintStyle.Fill };
        using var pubZone = new SKPaint { Color = accent.WithAlpha(110), IsAntialias = true, Style = SKPaintStyle.Fill };
        using var draftZone = new SKPaint { Color = theme.Warn.WithAlpha(70), IsAntialias = true, Style = SKPaintStyle.Fill };
        using var shopFill = new SKPaint { Color = aci30.WithAlpha(80), IsAntialias = true, Style = SKPaintStyle.Fill };
        using var warnZone = new SKPaint { Color = theme.Warn.WithAlpha(60), IsAntialias = true, Style = SKPaintStyle.Fill };
        using var island = new SKPaint { Color = new SKColor(96, 170, 92), IsAntialias = true, Style = SKPaintStyle.Fill };
        using var islandRim = new SKPaint { Color = new SKColor(52, 110, 54), IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = .7f };
        using var centerGuide = new SKPaint { Color = theme.Warn, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.4f };
        using var curb = new SKPaint { Color = theme.Dim.WithAlpha(190), IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = .7f };
        using var axis = new SKPaint
        {
            Color = theme.Dim, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = .8f,
            PathEffect = SKPathEffect.CreateDash(new[] { 5f, 3f }, 0f),
        };

        // Layer order matters: the plot is filled first, and each later layer paints over the
        // earlier ones.
        using (var path = PolyPath(t, shape.Gleba))
        {
            canvas.DrawPath(path, gleba);
        }

        foreach (var quadra in shape.Quadras)
        {
            using var path = PolyPath(t, quadra);
            // Blocks are filled with the paper colour so they stand out against the tinted plot.
            canvas.DrawPath(path, fill);
        }

        foreach (var (kind, pts) in shape.Zones)
        {
            using var path = PolyPath(t, pts);
            // Zone kinds are matched against localized strings; any kind that matches none of the
            // three gets the draft fill.
            var color = kind == StringTable.alN() ? primaryZone
                : kind == StringTable.alm() ? pubZone
                : kind == StringTable.aln() ? warnZone
                : draftZone;
            canvas.DrawPath(path, color);
            // Only zones of the third kind also receive an outline in the guide colour.
            if (kind == StringTable.aln()) canvas.DrawPath(path, centerGuide);
        }

        foreach (var pts in shape.Islands)
        {
            using var path = PolyPath(t, pts);
            canvas.DrawPath(path, island);
            canvas.DrawPath(path, islandRim);
        }

        // comércios
        foreach (var shop in marks.Shops)
        {
            using var path = PolyPath(t, shop);
            canvas.DrawPath(path, shopFill);
        }

        // lotes
        foreach (var lote in shape.Lots)
        {
            using var path = PolyPath(t, lote);
            // Lot outlines use the faintest hairline.
            canvas.DrawPath(path, hairFine);
        }

        foreach (var quadra in shape.Quadras)
        {
            using var path = PolyPath(t, quadra);
            // Blocks are stroked again after the lots, so block edges stay heavier than the lot
            // lines drawn inside them.
            canvas.DrawPath(path, hair);
        }

        // reprovadas
        foreach (var bad in marks.Bad)
        {
            using var path = PolyPath(t, bad);
            // Rejected shapes are outlined only, in the guide colour, without a fill.
            canvas.DrawPath(path, centerGuide);
        }

        // eixos pontilhados
        foreach (var axes in shape.Axes.Where(a => a.Count >= 2))
        {
            // Axes are built as open polylines; only those with at least 2 points reach this loop.
            using var path = new SKPath();
            path.MoveTo(t(axes[0]));
            for (var i = 1; i < axes.Count; i++)
            {
                path.LineTo(t(axes[i]));
            }

            canvas.DrawPath(path, axis);
        }

        // guias
        foreach (var poly in shape.Curbs.Where(static c => c.Count >= 2))
        {
            using var path = PolyPath(t, poly, false);
            canvas.DrawPath(path, curb);
        }

        // divisa (gleba)
        using (var path = PolyPath(t, shape.Gleba))
        {
            // The plot boundary is stroked last so it stays on top of every other layer.
            canvas.DrawPath(path, stroke);
        }
    }
}
