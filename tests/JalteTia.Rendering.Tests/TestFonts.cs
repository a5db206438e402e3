using System.Text;

namespace JalteTia.Rendering.Tests;

internal static class TestFonts
{
    /// <summary>A tiny "shapes" SHX: metrics block (above 6, below 2), 'I' and 'L'.</summary>
    public static byte[] TinyFont()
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

    /// <summary>Writes <see cref="TinyFont"/> to a temporary .shx file and returns its path.</summary>
    public static string WriteTinyFont()
    {
        var path = Path.Combine(Path.GetTempPath(), "tiny-" + Guid.NewGuid().ToString("N") + ".shx");
        File.WriteAllBytes(path, TinyFont());
        return path;
    }
}
