/*
 * Converts surface point lists to a compact text string and back, storing coordinates as integer
 * thousandths relative to a rounded origin. Pack writes all X deltas, then all Y, then all Z, and
 * Unpack reads the three axis runs in that same order before joining them back into points by
 * index. Both methods must therefore keep the axis order and header layout identical.
 */
using System.IO.Compression;

namespace JalteTia.Core.Terrain;

// Packs surface points as Base64 over Deflate-compressed little-endian binary: a version, the count and an
// origin (the first point, rounded), then for each axis the offsets from the origin at 1/1000 resolution,
// delta-coded against the previous point.
public static class TerrainPointPack
{
    public static string Pack(IReadOnlyList<SurfacePoint> points)
    {
        // An empty list gets a zero origin and writes only the header; otherwise the origin uses
        // Math.Round's default to-even midpoint rule, so 100.5 becomes 100 and 101.5 becomes 102.
        double originX = points.Count > 0 ? Math.Round(points[0].X) : 0.0;
        double originY = points.Count > 0 ? Math.Round(points[0].Y) : 0.0;
        double originZ = points.Count > 0 ? Math.Round(points[0].Z) : 0.0;

        using var ms = new MemoryStream();
        using (var deflate = new DeflateStream(ms, CompressionLevel.Optimal, leaveOpen: true))
        using (var buffered = new BufferedStream(deflate, 65536))
        using (var writer = new BinaryWriter(buffered))
        {
            writer.Write(1);
            writer.Write(points.Count);
            writer.Write(originX); writer.Write(originY); writer.Write(originZ);

            foreach (Func<SurfacePoint, double> ordinate in new Func<SurfacePoint, double>[]
                     { p => p.X - originX, p => p.Y - originY, p => p.Z - originZ })
            {
                // Each axis run restarts its delta at zero, matching the per-axis reset in Unpack.
                int prev = 0;
                foreach (SurfacePoint p in points)
                {
                    // Example: with origin X 100, points at 100.4 and 100.7 give 400 and 700,
                    // written as 400 then 300; restored values are exact to the nearest 0.001.
                    int val = (int)Math.Round(ordinate(p) * 1000.0);
                    writer.Write(val - prev);
                    prev = val;
                }
            }
        }
        return Convert.ToBase64String(ms.ToArray());
    }

    public static List<SurfacePoint> Unpack(string packed)
    {
        if (string.IsNullOrEmpty(packed)) return new List<SurfacePoint>();

        using var ms = new MemoryStream(Convert.FromBase64String(packed));
        using var deflate = new DeflateStream(ms, CompressionMode.Decompress);
        using var buffered = new BufferedStream(deflate, 65536);
        using var reader = new BinaryReader(buffered);

        int version = reader.ReadInt32();
        if (version != 1) return new List<SurfacePoint>();

        int count = reader.ReadInt32();
        if (count < 0) return new List<SurfacePoint>();
        double originX = reader.ReadDouble();
        double originY = reader.ReadDouble();
        double originZ = reader.ReadDouble();

        // The lists grow as values are read, so storage follows the data actually present.
        var ords = new List<double>[3];
        for (int a = 0; a < 3; a++)
        {
            ords[a] = new List<double>();
            int prev = 0;
            for (int i = 0; i < count; i++)
            {
                // Summing the deltas rebuilds each thousandths value, which is divided back to
                // units and later added to the origin.
                prev += reader.ReadInt32();
                ords[a].Add(prev / 1000.0);
            }
        }

        var points = new List<SurfacePoint>(count);
        for (int i = 0; i < count; i++)
            points.Add(new SurfacePoint(originX + ords[0][i], originY + ords[1][i], originZ + ords[2][i]));
        return points;
    }
}
