/*
 * Reprojects an orthophoto into a north-up grid of square pixels and writes it as a tiled,
 * DEFLATE-compressed RGBA TIFF with reduced-resolution levels. Reproject traces the image border
 * through the plan to find the ground extent, declares every pyramid level with the writer, then
 * renders bands of 256 rows. Each band is split into tiles rendered in parallel and pushed into a
 * cascade that writes level 0 and the reduced levels. RenderTile maps a sparse lattice of output
 * points back to source pixels and interpolates between them, and Lookup blends four source pixels
 * weighted by alpha.
 */
using System.Buffers;
using System.Globalization;
using JalteTia.Core.Raster;

namespace JalteTia.Geo.Raster;

/// <summary>
/// Result of Reproject, where Overviews counts the declared levels other than level 0.
/// </summary>
public sealed record ReprojectedOrtho(
    string Path,
    int Width,
    int Height,
    GeoTransform Transform,
    double PixelSize,
    TimeSpan Elapsed,
    int Overviews);

public static class OrthoReprojector
{
    /// <summary>
    /// Edge length shared by TIFF tiles, render tiles and band height; with Lattice it gives 17
    /// lattice points per tile side, at offsets 0 to 256.
    /// </summary>
    public const int Tile = 256;
    public const int Lattice = 16; // spacing of the exactly reprojected points; pixels in between are interpolated
    /// <summary>
    /// Cap on output width times height, checked before any file is created.
    /// </summary>
    public const long MaxPixels = 4_294_967_296L;

    public static ReprojectedOrtho Reproject(IRasterSource source, OrthoImageInfo image, OrthoPlan plan,
        string output, int? epsg, string citation,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        var start = DateTime.UtcNow;
        // maxY starts at negative infinity because minY is positive infinity.
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity,
            maxX = double.NegativeInfinity, maxY = -minY;
        // Samples 65 points along each of the four image edges, corners included, and skips any
        // point for which PixelToDrawing yields no result. Interior pixels are not traced, so the
        // extent comes from the border only.
        for (var k = 0; k <= 64; k++)
        {
            foreach (var (u, v) in new[] { (image.Width * k / 64.0, 0.0), (image.Width * k / 64.0, image.Height),
                (0.0, image.Height * k / 64.0), (image.Width, image.Height * k / 64.0) })
                if (plan.PixelToDrawing(u, v) is var (x, y))
                {
                    minX = Math.Min(minX, x);
                    maxX = Math.Max(maxX, x);
                    minY = Math.Min(minY, y);
                    maxY = Math.Max(maxY, y);
                }
        }

        // Pixel size from the ground area of one source pixel, giving a square output pixel.
        var pixel = Math.Sqrt(Math.Abs(plan.PixelXAxis.X * plan.PixelYAxis.Y - plan.PixelXAxis.Y * plan.PixelYAxis.X));
        // The pixel is the square root of the cross product of the two axis vectors. Axes (0.1, 0)
        // and (0, -0.1) give an area of 0.01 and a pixel of 0.1. The negated test also rejects a
        // NaN pixel, and an infinite bound means no edge point mapped.
        if (!(pixel > 0) || !double.IsFinite(minX) || !double.IsFinite(maxY))
            throw new InvalidDataException("Orthophoto has no valid ground footprint.");
        // A 1000.05-wide extent at pixel 0.1 gives ceil(10000.5) = 10001 columns.
        var outWidth = Math.Max(1, (int)Math.Ceiling((maxX - minX) / pixel));
        var outHeight = Math.Max(1, (int)Math.Ceiling((maxY - minY) / pixel));
        if ((long)outWidth * outHeight > MaxPixels)
            throw new InvalidDataException($"Orthophoto {outWidth.ToString(CultureInfo.InvariantCulture)}x{outHeight.ToString(CultureInfo.InvariantCulture)} exceeds the support cap.");

        // The origin is the top-left corner at (minX, maxY), and the negative y step makes rows
        // run south.
        var transform = new GeoTransform(minX, pixel, 0, maxY, 0, -pixel);
        // Passes three quarters of the raw RGBA byte count to decide whether BigTIFF is needed.
        var big = TiffWriter.NeedsBigTiff((long)outWidth * outHeight * 4 * 3 / 4);
        var temp = output + ".tmp";
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
        var writer = TiffWriter.Create(temp, big);
        List<TiffWriter.TiffImage> images;
        try
        {
            // Declare every pyramid level up front so the reduce can run interleaved with the fill.
            var shape = new PyramidCascade(outWidth, outHeight, Tile, Tile, (_, _, _, _) => { }, emitLevel0: true);
            images = new List<TiffWriter.TiffImage>();
            // This cascade's sink ignores tiles and is only asked for level sizes, which match the
            // working cascade built from the same arguments.
            for (var level = 0; level < shape.Levels.Count; level++)
            {
                var (width, height) = shape.Levels[level];
                // Only level 0 carries the transform, EPSG code and citation. SubfileType 1 marks
                // the other levels as reduced-resolution images.
                images.Add(writer.Begin(new TiffImageSpec
                {
                    Width = width,
                    Height = height,
                    Samples = 4,
                    Alpha = true,
                    Compression = 8, // DEFLATE
                    Predictor = 2,
                    Tiled = true,
                    TileSize = Tile,
                    SubfileType = level == 0 ? 0 : 1,
                    Transform = level == 0 ? transform : null,
                    Epsg = level == 0 ? epsg : null,
                    Citation = level == 0 ? citation : null
                }));
            }

            // The working cascade hands every finished tile of any level to the image declared for
            // that level.
            var cascade = new PyramidCascade(outWidth, outHeight, Tile, Tile,
                (level, tx, ty, tile) => writer.WriteBlock(images[level], tx, ty, tile), emitLevel0: true);
            var band = new byte[outWidth * (Tile * 4L)];
            var tilesAcross = (outWidth + Tile - 1) / Tile;
            for (var ty = 0; ty * Tile < outHeight; ty++)
            {
                ct.ThrowIfCancellationRequested();
                var rows = Math.Min(Tile, outHeight - ty * Tile);
                // Clearing each band leaves pixels that no tile writes at zero alpha.
                Array.Clear(band);
                // Each tx writes only its own columns of the shared band, so parallel tiles never
                // overlap.
                Parallel.For(0, tilesAcross, new ParallelOptions
                {
                    CancellationToken = ct,
                    MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1)
                }, tx => RenderTile(source, image, plan, transform, outWidth, tx, ty, rows, band));
                // Only the rendered rows are pushed. A height of 600 gives bands of 256, 256 and
                // 88 rows.
                cascade.PushBand(new ReadOnlySpan<byte>(band, 0, outWidth * rows * 4), rows);
                progress?.Report((double)(ty * Tile + rows) / outHeight);
            }

            cascade.Finish();
            foreach (var declared in images)
                writer.End(declared);
        }
        finally
        {
            writer.Dispose();
        }

        // The target is replaced only after the writer is disposed. An exception earlier leaves
        // the target untouched.
        File.Move(temp, output, overwrite: true);
        return new ReprojectedOrtho(output, outWidth, outHeight, transform, pixel,
            DateTime.UtcNow - start, images.Count - 1);
    }

    private static void RenderTile(IRasterSource source, OrthoImageInfo image, OrthoPlan plan,
        GeoTransform outTransform, int bandWidth, int tx, int ty, int rows, byte[] band)
    {
        var cols = Math.Min(Tile, bandWidth - tx * Tile);
        var lattice = Tile / Lattice + 1;
        var pu = new double[lattice * lattice];
        var pv = new double[lattice * lattice];
        var minU = double.PositiveInfinity;
        var minV = double.PositiveInfinity;
        var maxU = double.NegativeInfinity;
        var maxV = double.NegativeInfinity;
        for (var j = 0; j < lattice; j++)
        for (var i = 0; i < lattice; i++)
        {
            // Lattice points are projected at pixel centres, hence the +0.5.
            var (east, north) = outTransform.Apply(tx * Tile + i * Lattice + 0.5, ty * Tile + j * Lattice + 0.5);
            var index = j * lattice + i;
            // Points that cannot be mapped become NaN and are kept out of the bounds. NaN then
            // propagates through Bilin, so output pixels whose cell touches such a point are
            // skipped.
            if (plan.DrawingToPixel(east, north) is var (u, v) && double.IsFinite(u) && double.IsFinite(v))
            {
                pu[index] = u;
                pv[index] = v;
                minU = Math.Min(minU, u);
                maxU = Math.Max(maxU, u);
                minV = Math.Min(minV, v);
                maxV = Math.Max(maxV, v);
            }
            else
                pu[index] = pv[index] = double.NaN;
        }

        // A two-pixel margin around the lattice bounds covers the bilinear neighbours and
        // interpolation error, clamped to the image.
        var left = Math.Max(0, (int)Math.Floor(minU) - 2);
        var top = Math.Max(0, (int)Math.Floor(minV) - 2);
        var right = Math.Min(image.Width, (int)Math.Ceiling(maxU) + 2);
        var bottom = Math.Min(image.Height, (int)Math.Ceiling(maxV) + 2);
        if (right <= left || bottom <= top)
        {
            return; // no source footprint — the transparent default stays
        }

        var width = right - left;
        var height = bottom - top;
        // One patch per tile, read from level 0 of the source.
        var patch = source.ReadRgba(0, left, top, width, height);
        for (var ry = 0; ry < rows; ry++)
        {
            // Row 37 gives fy = 2.3125, lattice cell jy = 2 and weight wy = 0.3125.
            var fy = ry / (double)Lattice;
            var jy = Math.Min((int)fy, lattice - 2);
            var wy = fy - jy;
            for (var rx = 0; rx < cols; rx++)
            {
                var fx = rx / (double)Lattice;
                var ix = Math.Min((int)fx, lattice - 2);
                var wx = fx - ix;
                var q = jy * lattice + ix;
                var u = Bilin(pu[q], pu[q + 1], pu[q + lattice], pu[q + lattice + 1], wx, wy);
                var v = Bilin(pv[q], pv[q + 1], pv[q + lattice], pv[q + lattice + 1], wx, wy);
                // u and v may equal the image width or height, so points on the far border are
                // still sampled.
                if (!double.IsFinite(u) || u < 0 || v < 0 || u > image.Width || v > image.Height)
                    continue;
                Lookup(patch, width, height,
                    u - left - 0.5, v - top - 0.5, // pixel-centre convention of the source
                    band, ((ry * bandWidth) + tx * Tile + rx) * 4);
            }
        }
    }

    /// <summary>
    /// Any NaN corner yields NaN even at zero weight, because NaN times 0 is NaN.
    /// </summary>
    private static double Bilin(double q00, double q10, double q01, double q11, double wx, double wy)
        => q00 * (1 - wx) * (1 - wy) + q10 * wx * (1 - wy) + q01 * (1 - wx) * wy + q11 * wx * wy;

    /// Premultiplied-weighted bilinear lookup: a (semi-)transparent edge neighbour keeps its tint and
    /// never contributes its stored, undefined, background colour.
    private static void Lookup(byte[] s, int w, int h, double x, double y, byte[] d, int di)
    {
        // Clamping pins coordinates outside the patch to its edge pixels.
        var x0 = Math.Clamp((int)Math.Floor(x), 0, w - 1);
        var y0 = Math.Clamp((int)Math.Floor(y), 0, h - 1);
        var x1 = Math.Min(x0 + 1, w - 1);
        var y1 = Math.Min(y0 + 1, h - 1);
        double fx = Math.Clamp(x - x0, 0, 1), fy = Math.Clamp(y - y0, 0, 1);
        var o00 = (y0 * w + x0) * 4;
        var o10 = (y0 * w + x1) * 4;
        var o01 = (y1 * w + x0) * 4;
        var o11 = (y1 * w + x1) * 4;
        // Weights are scaled by alpha. With fx = 0.5, fy = 0 and alphas 255 and 0, w00 = 127.5 and
        // w10 = 0, so the colour equals the opaque pixel and the alpha rounds to 128.
        var w00 = (1 - fx) * (1 - fy) * s[o00 + 3];
        var w10 = fx * (1 - fy) * s[o10 + 3];
        var w01 = (1 - fx) * fy * s[o01 + 3];
        var w11 = fx * fy * s[o11 + 3];
        var total = w00 + w10 + w01 + w11;
        if (total <= 0)
            return; // fully transparent neighbourhood -> stays transparent
        for (var k = 0; k < 3; k++)
            d[di + k] = (byte)Math.Clamp(Math.Round((s[o00 + k] * w00 + s[o10 + k] * w10 +
                s[o01 + k] * w01 + s[o11 + k] * w11) / total), 0, 255);
        // Alpha is the bilinear blend of the four alphas, while colour is stored unpremultiplied.
        d[di + 3] = (byte)Math.Clamp(Math.Round(total), 0, 255);
    }
}
