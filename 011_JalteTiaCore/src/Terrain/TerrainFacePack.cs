/*
 * Turns face index lists into a compact text string and back; Pack and Unpack must agree on the
 * version header, the order of the three deltas per face and the running previous-A value, which
 * both start at zero.
 */
using System.IO.Compression;

namespace JalteTia.Core.Terrain;

// Packs TIN face index triples as Base64 over Deflate-compressed binary: a version and the count, then per
// face A delta-coded against the previous face's A, and B and C relative to A.
public static class TerrainFacePack
{
    public static string Pack(IReadOnlyList<(int A, int B, int C)> faces)
    {
        using var ms = new MemoryStream();
        using (var deflate = new DeflateStream(ms, CompressionLevel.Optimal, leaveOpen: true))
        using (var buffered = new BufferedStream(deflate, 65536))
        using (var writer = new BinaryWriter(buffered))
        {
            writer.Write(1);
            writer.Write(faces.Count);
            int prev = 0;
            foreach ((int a, int b, int c) in faces)
            {
                // Example: faces (10,11,12) then (11,12,10) write 10,1,2 then 1,1,-1, keeping
                // values near zero for neighbouring faces.
                writer.Write(a - prev);
                writer.Write(b - a);
                writer.Write(c - a);
                prev = a;
            }
        }
        // The using block ends before this point, so the writer, buffer and deflate stream have
        // flushed their final compressed bytes into ms; leaveOpen keeps ms usable for ToArray.
        return Convert.ToBase64String(ms.ToArray());
    }

    public static List<(int A, int B, int C)> Unpack(string packed)
    {
        if (string.IsNullOrEmpty(packed)) return new List<(int, int, int)>();

        using var ms = new MemoryStream(Convert.FromBase64String(packed));
        using var deflate = new DeflateStream(ms, CompressionMode.Decompress);
        using var buffered = new BufferedStream(deflate, 65536);
        using var reader = new BinaryReader(buffered);

        int version = reader.ReadInt32();
        // An unknown version or negative count yields an empty list; truncated data makes
        // BinaryReader throw EndOfStreamException, and invalid Base64 throws FormatException.
        if (version != 1) return new List<(int, int, int)>();

        int count = reader.ReadInt32();
        if (count < 0) return new List<(int, int, int)>();
        var faces = new List<(int A, int B, int C)>();
        int prev = 0;
        for (int i = 0; i < count; i++)
        {
            int a = prev + reader.ReadInt32();
            int b = a + reader.ReadInt32();
            int c = a + reader.ReadInt32();
            faces.Add((a, b, c));
            prev = a;
        }
        return faces;
    }
}
