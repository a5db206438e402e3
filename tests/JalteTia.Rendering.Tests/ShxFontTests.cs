using System.Text;
using JalteTia.Fonts.Shx;

namespace JalteTia.Rendering.Tests;

public class ShxFontTests
{
    /// <summary>A tiny "shapes" SHX: metrics block (above 6, below 2), 'I' and 'L'.</summary>
    private static byte[] TinyFont()
    {
        var shapes = new (int Number, byte[] Body)[]
        {
            (0, [.. Encoding.ASCII.GetBytes("TINY\0"), 6, 2, 0, 0]),
            // I: up, 1 east, down, 6 north, up, 6 south, 1 east -> advance 2
            ('I', [.. Encoding.ASCII.GetBytes("I\0"), 0x02, 0x10, 0x01, 0x64, 0x02, 0x6C, 0x10, 0x00]),
            // L: up, 1 east, down, 6 north, up, 6 south, down, 3 east, up, 1 east -> advance 5
            ('L', [.. Encoding.ASCII.GetBytes("L\0"), 0x02, 0x10, 0x01, 0x64, 0x02, 0x6C, 0x01, 0x30, 0x02, 0x10, 0x00]),
        };
        var data = new List<byte>(Encoding.ASCII.GetBytes("AutoCAD-86 shapes 1.0\r\n\x1A"));
        void U16(int v) { data.Add((byte)v); data.Add((byte)(v >> 8)); }
        U16(0); U16(0); U16(shapes.Length);
        foreach (var (number, body) in shapes) { U16(number); U16(body.Length); }
        foreach (var (_, body) in shapes) data.AddRange(body);
        return [.. data];
    }

    [Fact]
    public void ReadsShxFontAndLaysOutString()
    {
        var path = Path.Combine(Path.GetTempPath(), "tiny-" + Guid.NewGuid().ToString("N") + ".shx");
        File.WriteAllBytes(path, TinyFont());
        try
        {
            var font = ShxFont.Load(path);
            Assert.Equal(ShxFontKind.Shapes, font.Kind);
            Assert.Equal("TINY", font.FontName);
            Assert.Equal(6, font.Above);

            // Height 12 over Above 6 scales by 2; 'I' then 'L'.
            var shape = ShxTextLayout.Layout("IL", font, null!, 12, 1, 0);
            Assert.Equal(14, shape.Advance, 6);
            Assert.Equal(3, shape.Strokes.Count);
            Assert.Equal(new ShxPoint(2, 0), shape.Strokes[0][0]);
            Assert.Equal(new ShxPoint(2, 12), shape.Strokes[0][1]);
            // The L's foot runs from x = 4 + 2 to 4 + 8.
            Assert.Equal(new ShxPoint(6, 0), shape.Strokes[2][0]);
            Assert.Equal(new ShxPoint(12, 0), shape.Strokes[2][1]);
            Assert.Equal(12, shape.JustificationWidth, 6);
            Assert.Equal(12, shape.InkMax.Y, 6);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
