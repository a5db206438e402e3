using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Rendering.Plotting;
using JalteTia.Rendering.Text;
using SkiaSharp;
using UglyToad.PdfPig;

namespace JalteTia.Rendering.Tests;

public class RenderingJobTests
{
    // The embedded stroke font's data is not in the repository, so text uses a tiny SHX font.
    private static readonly string Font = TestFonts.WriteTinyFont();

    private static readonly SKColor Red = new(255, 0, 0), Yellow = new(255, 255, 0), Green = new(0, 255, 0), Blue = new(0, 0, 255);

    /// <summary>A line (red), a circle (yellow), an SHX text (green) and a solid hatch (blue) in 200 x 200 units.</summary>
    private static Document Drawing()
    {
        var document = new Document();
        var layer = document.Layers["0"];
        var space = document.ModelSpace.Entities;
        space.Add(new Line(layer, new Vector3d(10, 150, 0), new Vector3d(190, 150, 0)) { Color = CadColor.FromIndex(1) });
        space.Add(new Circle(layer, new Vector3d(50, 60, 0), 30) { Color = CadColor.FromIndex(2) });
        space.Add(new JalteTia.Core.Entities.Text(layer, "ILIL", new Vector3d(110, 10, 0), 30) { Color = CadColor.FromIndex(3) });
        var hatch = new Hatch(layer) { IsSolid = true, Color = CadColor.FromIndex(5) };
        hatch.SetLoops([CurvePath.FromPoints([new(130, 60, 0), new(180, 60, 0), new(180, 110, 0), new(130, 110, 0)], true)]);
        space.Add(hatch);
        return document;
    }

    private static bool Near(SKColor a, SKColor b) =>
        Math.Abs(a.Red - b.Red) < 60 && Math.Abs(a.Green - b.Green) < 60 && Math.Abs(a.Blue - b.Blue) < 60;

    /// <summary>
    /// Whether some pixel in the area leans to <paramref name="color"/>: its lit channels stand
    /// clear of its dark ones (antialiased hairlines are only partly covered).
    /// </summary>
    private static bool AnyNear(SKBitmap bitmap, SKRectI area, SKColor color)
    {
        for (int y = area.Top; y < area.Bottom; y++)
            for (int x = area.Left; x < area.Right; x++)
            {
                var c = bitmap.GetPixel(x, y);
                int[] px = [c.Red, c.Green, c.Blue], want = [color.Red, color.Green, color.Blue];
                int lit = int.MaxValue, dark = 0;
                for (int i = 0; i < 3; i++)
                    if (want[i] > 0) lit = Math.Min(lit, px[i]); else dark = Math.Max(dark, px[i]);
                if (lit - dark > 40) return true;
            }
        return false;
    }

    [Fact]
    public void RendersLineCircleTextAndHatchToBitmap()
    {
        using var text = new SkiaTextEngine(new FontOptions { AlternateShx = Font });
        using var list = new DisplayListBuilder(text).Build(Drawing());
        var view = new Viewport();
        view.SetSize(200, 200);
        view.Restore((100, 100, 1)); // one pixel per unit, world y up -> screen y = 200 - y
        using var bitmap = new SKBitmap(200, 200);
        using (var canvas = new SKCanvas(bitmap))
        using (var renderer = new SceneRenderer())
            renderer.Render(canvas, view, list, null, true);

        var background = new SKColor(33, 40, 48);
        Assert.True(Near(bitmap.GetPixel(5, 5), background));
        // Line at y 150 -> row 50.
        Assert.True(AnyNear(bitmap, new SKRectI(90, 48, 110, 53), Red));
        Assert.False(AnyNear(bitmap, new SKRectI(90, 60, 110, 70), Red));
        // Circle rim at (80, 60) -> (80, 140); its centre stays empty.
        Assert.True(AnyNear(bitmap, new SKRectI(78, 138, 83, 143), Yellow));
        Assert.False(AnyNear(bitmap, new SKRectI(45, 135, 55, 145), Yellow));
        // "ILIL" from (110, 10), 30 high: the first I's stem at x 115, rows 160..190.
        Assert.True(AnyNear(bitmap, new SKRectI(113, 165, 118, 185), Green));
        Assert.False(AnyNear(bitmap, new SKRectI(110, 100, 195, 155), Green));
        // Solid hatch fills its square: centre (155, 85) -> (155, 115).
        Assert.True(Near(bitmap.GetPixel(155, 115), Blue));
        Assert.True(Near(bitmap.GetPixel(135, 95), Blue));
    }

    [Fact]
    public void PlotsModelSheetToPdf()
    {
        var document = Drawing();
        using var text = new SkiaTextEngine(new FontOptions { AlternateShx = Font });
        using var batch = new PlotBatch(new DisplayListBuilder(text));
        var page = PageSetup.Default();
        var sheet = batch.Add(document, null!, page, PlotBatch.Options(page, null!));
        using var output = new MemoryStream();
        PlotRenderer.WritePdf(output, [sheet], "plot");

        using var pdf = PdfDocument.Open(output.ToArray());
        Assert.Equal(1, pdf.NumberOfPages);
        var placement = PlotRenderer.Place(sheet);
        var pdfPage = pdf.GetPage(1);
        Assert.Equal(placement.SheetWidthMm * PlotRenderer.PointsPerMm, pdfPage.Width, 0);
        Assert.Equal(placement.SheetHeightMm * PlotRenderer.PointsPerMm, pdfPage.Height, 0);
        // The 180-unit line plots 180 mm long at 1:1.
        double expected = 180 * placement.MmPerUnit * PlotRenderer.PointsPerMm;
        Assert.Contains(pdfPage.Paths, p => p.IsStroked && Math.Abs(p.GetBoundingRectangle()!.Value.Width - expected) < 2);
        // The hatch is filled.
        Assert.Contains(pdfPage.Paths, p => p.IsFilled);
    }
}
