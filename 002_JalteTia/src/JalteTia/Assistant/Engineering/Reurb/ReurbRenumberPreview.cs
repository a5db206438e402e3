/*
 * Renders a renumbering plan to PNG bytes, showing each lot's outline with its new identifier and,
 * when it changed, the old one. All outlines share one uniform scale, fitted and centred inside a
 * fixed margin, and world Y is flipped so it grows upward. An empty plan still returns a valid
 * image filled with the theme's paper colour. Drawing happens in logical width/height units, and a
 * separate pixel scale sets the raster resolution.
 */
using SkiaSharp;
using JalteTia.Core.Geometry;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>Desenha o antes/depois do lote: perímetro, rótulo e (quando muda) o identificador antigo.</summary>
public static class ReurbRenumberPreview
{
    public static byte[] Png(ReurbRenumberPlan plan, float width = 420, float height = 320,
                             ReurbPreviewTheme? theme = null, float pixelScale = 1f)
    {
        var pal = theme ?? ReurbConfrontantPreview.LightTheme;
        // The bitmap is sized in pixels but the canvas is scaled back, so the layout below stays
        // in logical units: 420×320 at scale 2 gives an 840×640 PNG.
        float rasterScale = Math.Clamp(pixelScale, 0.5f, 4f);
        using var bmp = new SKBitmap(Math.Max(1, (int)MathF.Round(width * rasterScale)),
                                     Math.Max(1, (int)MathF.Round(height * rasterScale)), false);
        using var canvas = new SKCanvas(bmp);
        canvas.Clear(pal.Paper);
        canvas.Scale(rasterScale);
        if (plan.Items.Count == 0)
            return Encode(bmp);

        double minX = plan.Items.Min(i => i.Outline.Vertices.Min(v => v.X));
        double minY = plan.Items.Min(i => i.Outline.Vertices.Min(v => v.Y));
        double maxX = plan.Items.Max(i => i.Outline.Vertices.Max(v => v.X));
        double maxY = plan.Items.Max(i => i.Outline.Vertices.Max(v => v.Y));
        // A single point or collinear outlines would give a zero extent, and the scale division
        // below would then be by zero.
        double dx = Math.Max(1e-9, maxX - minX), dy = Math.Max(1e-9, maxY - minY);
        float margin = 22f;
        // Taking the smaller ratio keeps the aspect ratio. For dx=100 and dy=50 the ratios are
        // 376/100=3.76 and 276/50=5.52, so s=3.76.
        float s = (float)Math.Min((width - 2 * margin) / dx, (height - 2 * margin) / dy);
        // The leftover space on the looser axis is split evenly, which centres the drawing.
        float offX = (width - (float)dx * s) / 2f;
        float offY = (height - (float)dy * s) / 2f;
        float X(double x) => offX + (float)((x - minX) * s);
        float Y(double y) => height - offY - (float)((y - minY) * s);   // inverte (desenho Y-abaixo → Y-acima)

        using var fill = new SKPaint { Color = pal.Dim.WithAlpha((byte)(pal.Dark ? 24 : 28)), IsAntialias = true, Style = SKPaintStyle.Fill };
        using var fillChanged = new SKPaint { Color = pal.Ink.WithAlpha((byte)(pal.Dark ? 30 : 20)), IsAntialias = true, Style = SKPaintStyle.Fill };
        using var edge = new SKPaint { Color = pal.Dim.WithAlpha(210), IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1f };
        var face = DocLayout.Face(DocAssistStrings.FontPrimary, false, false);
        var bold = DocLayout.Face(DocAssistStrings.FontPrimary, true, false);
        foreach (var item in plan.Items)
        {
            // Changed lots get a stronger fill and bold ink-coloured text, so they stand out from
            // unchanged ones.
            bool changed = !string.Equals(item.From, item.To, StringComparison.Ordinal);
            using var path = new SKPath();
            var poly = item.Outline.Densify(0.01);
            for (int i = 0; i < poly.Count; i++)
            {
                if (i == 0) path.MoveTo(X(poly[i].X), Y(poly[i].Y));
                else path.LineTo(X(poly[i].X), Y(poly[i].Y));
            }
            path.Close();

            canvas.DrawPath(path, changed ? fillChanged : fill);
            canvas.DrawPath(path, edge);

            // texto do número NOVO (centro, ajustado ao lote) + antigo (só se mudou).
            float textWidth = path.Bounds.Width - 6f;
            using var txt = new SKPaint { Color = changed ? pal.Ink : pal.Dim, IsAntialias = true, SubpixelText = true, TextSize = 13f, Typeface = changed ? bold : face };
            while (txt.TextSize > 7f && txt.MeasureText(item.To) > textWidth) txt.TextSize -= 0.5f;
            float px = X(item.At.X), pyn = Y(item.At.Y);
            string from = "ant " + item.From;   // a palavra sai fora do campo em conjunto — nunca separada
            using var smallTxt = new SKPaint { Color = pal.Dim, IsAntialias = true, SubpixelText = true, TextSize = 9f, Typeface = face };
            // The old label needs the lot to be tall enough, over 34 logical units, to stack a
            // second line.
            bool drawFrom = changed && smallTxt.MeasureText(from) <= textWidth && path.Bounds.Height > 34f;
            // With two lines, the new label sits just above the anchor and the old one 11 below.
            // Otherwise the 0.36×size offset roughly centres it vertically.
            canvas.DrawText(item.To, px - txt.MeasureText(item.To) / 2f, pyn + (drawFrom ? -1f : txt.TextSize * 0.36f), txt);
            if (drawFrom)
                canvas.DrawText(from, px - smallTxt.MeasureText(from) / 2f, pyn + 11f, smallTxt);
        }
        return Encode(bmp);
    }

    private static byte[] Encode(SKBitmap bmp)
    {
        using var img = SKImage.FromBitmap(bmp);
        // PNG is lossless, so the quality argument does not affect the output.
        using var data = img.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }
}
