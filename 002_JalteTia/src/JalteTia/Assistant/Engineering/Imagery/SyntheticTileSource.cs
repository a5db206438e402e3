/*
 * Each tile is redrawn on request from a scene given in world coordinates. Three tile-corner
 * samples are turned into a world-to-pixel canvas matrix. Patches, then strips, then markers are
 * painted, so later kinds cover earlier ones. Optional position-seeded noise is added and the
 * result is returned as PNG bytes. Served is shared across concurrent calls.
 */
using SkiaSharp;
using JalteTia.Core.Geometry;
using JalteTia.Geo;

namespace JalteTia.Assistant.Engineering.Imagery;

/// <summary>A Web-Mercator tile source for a world-anchored synthetic scene: the features are given in world coordinates and drawn
/// into each tile with that tile's own projection.</summary>
public sealed class SyntheticTileSource(SyntheticScene scene, LatLongToGeo fromLatLong) : ITileSource
{
    private const int TileSize = 256;

    public int Served;

    public string Name => "synthetic-tile-source";
    public string Attribution => "synthetic";
    public int MaxZoom => 20;
    public string? LastError => null;

    public Task<byte[]> GetTileAsync(TileKey key, CancellationToken ct = default)
    {
        // The increment is atomic, so concurrent requests each count once, including repeats of
        // the same key.
        Interlocked.Increment(ref Served);
        return Task.FromResult(Draw(key.Z, key.X, key.Y));
    }

    private byte[] Draw(int zoom, int tx, int ty)
    {
        Vector3d World(double px, double py)            // tile-pixel → world
        {
            var (lat, lon) = WebMercator.FromPixel(tx * TileSize + px, ty * TileSize + py, zoom);
            return fromLatLong.Invoke(lat, lon);
        }
        // The map uses only three corner samples, so it is affine: the world-to-pixel relation is
        // treated as linear across one tile.
        var origin = World(0, 0);
        var du = World(TileSize, 0) - origin;   // world delta for the tile width across
        var dv = World(0, TileSize) - origin;   // ...and down
        // det is the cross product of the two edge vectors. Near zero, the tile gets background
        // (and noise) only.
        var det = du.X * dv.Y - du.Y * dv.X;

        using var bmp = new SKBitmap(new SKImageInfo(TileSize, TileSize, SKColorType.Rgba8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(bmp))
        {
            canvas.Clear(scene.Background);
            if (Math.Abs(det) > 1e-30)                  // invert world → pixel once
            {
                // These are the entries of the inverse of [du dv], scaled by TileSize. For
                // example, du=(10,0) and dv=(0,-10) give det=-100, a=25.6 and e=-25.6, so a world
                // offset of (10,-10) lands on pixel (256,256).
                var a = dv.Y / det * TileSize;
                var c = -dv.X / det * TileSize;
                var d = -du.Y / det * TileSize;
                var e = du.X / det * TileSize;
                canvas.SetMatrix(new SKMatrix((float)a, (float)c, 0, (float)d, (float)e, 0, 0, 0, 1));
                foreach (var patch in scene.Patches.Where(p => p.Polygon.Count >= 3))
                {
                    using var path = new SKPath();
                    // Pt subtracts the origin in double before narrowing to float, keeping
                    // precision near the tile. Stroke widths and radii also pass through the
                    // matrix, so they are in world units.
                    path.MoveTo(Pt(patch.Polygon[0], origin));
                    foreach (var v in patch.Polygon.Skip(1)) path.LineTo(Pt(v, origin));
                    path.Close();
                    using var paint = new SKPaint { Color = patch.Color, IsAntialias = false, Style = SKPaintStyle.Fill };
                    canvas.DrawPath(path, paint);
                }
                foreach (var strip in scene.Strips.Where(s => s.Axis.Count >= 2))
                {
                    using var path = new SKPath();
                    path.MoveTo(Pt(strip.Axis[0], origin));
                    foreach (var v in strip.Axis.Skip(1)) path.LineTo(Pt(v, origin));
                    using var paint = new SKPaint
                        { Color = strip.Color, IsAntialias = false, Style = SKPaintStyle.Stroke, StrokeWidth = (float)strip.Width, StrokeCap = SKStrokeCap.Butt };
                    canvas.DrawPath(path, paint);
                }
                foreach (var marker in scene.Markers)
                {
                    using var paint = new SKPaint { Color = marker.Color, IsAntialias = true, Style = SKPaintStyle.Fill };
                    canvas.DrawCircle(Pt(marker.Center, origin), (float)marker.Radius, paint);
                }
            }
        }

        if (scene.Noise > 0)
        {
            var px = bmp.Bytes;                         // RGBA, premul — only RGB floats, alpha stays as is
            for (var y = 0; y < TileSize; y++)
                for (var x = 0; x < TileSize; x++)
                {
                    var i = (y * TileSize + x) * 4;
                    // d lies in [-Noise, Noise]; Noise=3 gives a remainder of 0..6, minus 3.
                    // Seeding by absolute pixel keeps tile seams and repeated requests identical.
                    var d = (int)(Hash(tx * TileSize + x, ty * TileSize + y, zoom) % (uint)(2 * scene.Noise + 1)) - scene.Noise;
                    for (var c = 0; c < 3; c++) px[i + c] = (byte)Math.Clamp(px[i + c] + d, 0, 255);
                }
            // Writes the altered array back into the bitmap's pixel memory before encoding.
            System.Runtime.InteropServices.Marshal.Copy(px, 0, bmp.GetPixels(), px.Length);
        }

        using var image = SKImage.FromBitmap(bmp);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>Murmur-finaliser position hash — depends on absolute pixel and zoom only, never the request.</summary>
    private static uint Hash(int x, int y, int z)
    {
        // The int products are reinterpreted as a uint before mixing.
        var h = (uint)(x * 374761393 + y * 668265263 + z * -2048144777);
        h = (h ^ (h >> 13)) * 1274126177u;
        return h ^ (h >> 16);
    }

    private static SKPoint Pt(Vector3d p, Vector3d origin) => new((float)(p.X - origin.X), (float)(p.Y - origin.Y));
}
