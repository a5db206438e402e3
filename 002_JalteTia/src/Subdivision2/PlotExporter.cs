/*
 * Renders plot sheets to PNG bytes and tiles several PNG pages into one numbered contact-sheet
 * image. RenderPlotToPng picks a DPI so the sheet's longer side comes out near the requested pixel
 * count. ComposeContactSheet lays pages in up to three columns with 8-pixel gaps.
 */
using JalteTia.Rendering.Plotting;
using SkiaSharp;

namespace Subdivision2;

internal static class PlotExporter
{
    public const int DefaultCellSize = 240;
    public const int CellMargin = 8;

    public static byte[] RenderPlotToPng(PlotSheet sheet, int size)
    {
        PlotPlacement p = PlotRenderer.Place(sheet);
        // Pixels over sheet inches: 240 px across a 297 mm side gives 240*25.4/297 ≈ 20.5 dpi; the
        // floor of 1 mm avoids dividing by zero.
        double dpi = size * 25.4 / Math.Max(1.0, Math.Max(p.SheetWidthMm, p.SheetHeightMm));
        return PlotRenderer.Png(sheet, dpi, null);
    }

    public static byte[] ComposeContactSheet(IReadOnlyList<byte[]> pages, int cell)
    {
        int cols = Math.Min(3, Math.Max(1, pages.Count));
        // Ceiling division: 7 pages in 3 columns give 3 rows.
        int rows = (pages.Count + cols - 1) / cols;
        using SKSurface s = SKSurface.Create(new SKImageInfo(cols * cell + (cols + 1) * 8, rows * cell + (rows + 1) * 8));
        SKCanvas c = s.Canvas;
        c.Clear(SKColors.Gray);
        using var border = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        using var number = new SKFont(SKTypeface.Default, 18);
        using var text = new SKPaint { Color = SKColors.White, IsAntialias = true };
        for (int i = 0; i < pages.Count; i++)
        {
            using var bmp = SKBitmap.Decode(pages[i]);
            float x = 8 + (i % cols) * (cell + 8), y = 8 + (i / cols) * (cell + 8);
            if (bmp != null)
            {
                // The smaller ratio fits the whole page inside the cell, which is then centred;
                // pages that fail to decode still get their number box.
                double ratio = Math.Min((double)cell / bmp.Width, (double)cell / bmp.Height);
                float w = (float)(bmp.Width * ratio), h = (float)(bmp.Height * ratio);
                c.DrawBitmap(bmp, SKRect.Create(x + (cell - w) / 2, y + (cell - h) / 2, w, h));
            }
            c.DrawRect(SKRect.Create(x, y, 30, 26), border);
            c.DrawText((i + 1).ToString(global::System.Globalization.CultureInfo.InvariantCulture), x + 8, y + 20, number, text);
        }
        using SKImage img = s.Snapshot();
        using SKData data = img.Encode(SKEncodedImageFormat.Png, 90);
        return data.ToArray();
    }
}
