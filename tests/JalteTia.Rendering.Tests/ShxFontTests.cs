/*
 * Writes the TestFonts bytes to a uniquely named temporary .shx file, loads it with ShxFont,
 * checks its header values and the layout of "IL" at height 12, and deletes the file in finally.
 */
using System.Text;
using JalteTia.Fonts.Shx;

namespace JalteTia.Rendering.Tests;

public class ShxFontTests
{
    [Fact]
    public void ReadsShxFontAndLaysOutString()
    {
        var path = Path.Combine(Path.GetTempPath(), "tiny-" + Guid.NewGuid().ToString("N") + ".shx");
        File.WriteAllBytes(path, TestFonts.TinyFont());
        try
        {
            var font = ShxFont.Load(path);
            Assert.Equal(ShxFontKind.Shapes, font.Kind);
            Assert.Equal("TINY", font.FontName);
            Assert.Equal(6, font.Above);

            // Height 12 over Above 6 scales by 2; 'I' then 'L'.
            var shape = ShxTextLayout.Layout("IL", font, null!, 12, 1, 0);
            Assert.Equal(14, shape.Advance, 6);
            // The three strokes are the I's stem, the L's stem and the L's foot.
            Assert.Equal(3, shape.Strokes.Count);
            // The I's pen moves 1 east before drawing, so x is 1 * 2 = 2. The stem rises 6 * 2 =
            // 12.
            Assert.Equal(new ShxPoint(2, 0), shape.Strokes[0][0]);
            Assert.Equal(new ShxPoint(2, 12), shape.Strokes[0][1]);
            // The L's foot runs from x = 4 + 2 to 4 + 8.
            Assert.Equal(new ShxPoint(6, 0), shape.Strokes[2][0]);
            Assert.Equal(new ShxPoint(12, 0), shape.Strokes[2][1]);
            Assert.Equal(12, shape.JustificationWidth, 6);
            // The ink reaches the top of the stems, 6 units scaled by 2.
            Assert.Equal(12, shape.InkMax.Y, 6);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
