using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;

namespace JalteTia.Core.Raster;

/// <summary>
/// GeoTiff raster source over <see cref="TiffFile"/>: decodes a directory's blocks on demand
/// (LRU-cached), composites them into display-ready <c>RGBA</c>, and serves scaled reads of its IFD
/// pyramid.  The lazy display-range computation is serialized on an internal lock.
/// </summary>
public sealed class TiffRasterSource : IRasterSource, IDisposable
{
    public const long DefaultBlockCacheBytes = 48L << 20;
    /// <summary>Refuse to decode a single block beyond this product of pixels × bytes.</summary>
    public const long MaxBlockBytes = 512L << 20;

    private readonly TiffDirectory[] _dirs;         // 0 = main, then overviews
    private readonly TiffDirectory?[] _masks;       // per-level mask directory, or null
    private readonly ByteLru<(int Dir, int Bx, int By)> _cache;
    private readonly object _gate = new();
    private RasterDisplayRange? _displayRange;
    private bool _displayDone;

    /// <summary>The opened TIFF this source reads (main directory, overviews, masks, metadata).</summary>
    public TiffFile Tiff { get; }
    public string Path => Tiff.Path;
    public int Width => Tiff.Main.Width;
    public int Height => Tiff.Main.Height;
    public IReadOnlyList<RasterLevel> Levels { get; }
    /// <summary>True where pixels can come out transparent: an alpha sample, a mask or a NoData value.</summary>
    public bool HasTransparency => Tiff.Main.AlphaSample >= 0 || _masks[0] is not null || Tiff.Main.NoData is not null;
    /// <summary>Decoded bytes currently held by the block LRU.</summary>
    public long CachedBytes => _cache.Bytes;

    /// <summary>Opens and wraps a GeoTiff.  Throws <see cref="NotSupportedException"/> for directories
    /// the decoder does not support; the file stays open until disposed.
    /// <paramref name="cacheBytes"/> bounds the decoded-block LRU held for the source's lifetime.</summary>
    public static TiffRasterSource Open(string path, long cacheBytes = DefaultBlockCacheBytes)
    {
        // On success the source owns the file; if the constructor throws, the file is closed here
        // so it does not leak.
        var tiff = TiffFile.Open(path);
        try { return new TiffRasterSource(tiff, cacheBytes); }
        catch { tiff.Dispose(); throw; }
    }

    /// <summary>Wraps an already-open <see cref="TiffFile"/> without reopening it.  The source takes
    /// ownership and disposes the file on <see cref="Dispose"/>.</summary>
    public static TiffRasterSource FromTiff(TiffFile tiff, long cacheBytes = DefaultBlockCacheBytes)
        => new(tiff, cacheBytes);

    private TiffRasterSource(TiffFile tiff, long cacheBytes)
    {
        Tiff = tiff;
        var main = tiff.Main;
        if (main.Unsupported is { } why)
            throw new NotSupportedException($"TIFF not supported: {why}");
        var dirs = new List<TiffDirectory> { main };
        // Only overviews that share the main photometric (or are JPEG-compressed) form the pyramid.
        dirs.AddRange(tiff.Overviews.Where(o => o.Photometric == main.Photometric || o.Compression == 7));
        _dirs = [.. dirs];
        // Parallel to _dirs: entry i is the mask of level i, or null.
        _masks = [.. _dirs.Select(tiff.MaskOf)];
        _cache = new(cacheBytes);
        var levels = new List<RasterLevel>();
        // Tiled levels report their native tiles; strip levels report a request size capped at
        // 1024 wide and 64..1024 tall, for example 1024 × 64 for 16-row strips of a 5000-wide
        // image.
        levels.AddRange(_dirs.Select(d => new RasterLevel(d.Width, d.Height,
            d.IsTiled ? d.BlockWidth : Math.Min(d.Width, 1024),
            d.IsTiled ? d.BlockHeight : Math.Clamp(d.BlockHeight, 64, 1024))));
        Levels = new ReadOnlyCollection<RasterLevel>(levels);
    }

    public void Dispose() { _cache.Clear(); Tiff.Dispose(); }

    /// <summary>The underlying directory for pyramid <paramref name="level"/> (0 = full resolution,
    /// growing toward the coarser overviews).</summary>
    public TiffDirectory DirectoryOf(int level) => _dirs[level];

    /// <summary>Display stretch for the main directory's high-bit-depth data: the 0.2–99.8 % percentile
    /// band over a sample of the coarsest level's blocks, computed once on first use.
    /// <c>null</c> for 8-bit, JPEG and palette data.</summary>
    public RasterDisplayRange? DisplayRange
    {
        // A separate done flag is needed because null is a valid result; without it, sources with
        // no stretch would rescan on every read.
        get { lock (_gate) { if (!_displayDone) { _displayRange = ComputeDisplayRange(); _displayDone = true; } return _displayRange; } }
    }

    // --- Reading --------------------------------------------------------------------

    /// <summary>Composites pyramid <paramref name="level"/> over the pixel window into tightly packed
    /// top-down RGBA.  The window past the level's bounds is left transparent.</summary>
    public byte[] ReadRgba(int level, int x, int y, int width, int height)
        => ReadRgba(level, x, y, width, height, cache: true);

    /// <summary>As <see cref="ReadRgba(int,int,int,int,int)"/>; with <c>cache: false</c> newly decoded
    /// blocks are not added to the shared block LRU.</summary>
    public byte[] ReadRgba(int level, int x, int y, int width, int height, bool cache)
    {
        // The buffer starts zeroed, so any pixel not written below stays transparent black.
        var output = new byte[(long)width * height * 4];
        if (width <= 0 || height <= 0)
            return output;   // degenerate window: transparent, and no block-index division by zero
        // Out-of-range levels read the nearest end of the pyramid; the mask lookup below is
        // clamped the same way so the two stay paired.
        var dir = _dirs[Math.Clamp(level, 0, _dirs.Length - 1)];
        var x0 = Math.Max(0, x);
        var y0 = Math.Max(0, y);
        var x1 = Math.Min(dir.Width, x + width);
        var y1 = Math.Min(dir.Height, y + height);
        if (x1 <= x0 || y1 <= y0)
            return output;

        // The stretch comes from the main directory's statistics and is applied to every level, so
        // overviews and full resolution render with the same contrast.
        var rangeOverride = dir.BitsPerSample > 8 && dir.Compression != 7 ? DisplayRange : null;
        var maskDir = _masks[Math.Clamp(level, 0, _masks.Length - 1)];

        // Strip fast path: uncompressed, chunky, byte-aligned strips without a mask read each row's
        // window straight from the file instead of decoding whole blocks.
        if (dir.Compression == 1 && dir.Planar == 1 && dir.BitsPerSample >= 8
            && !dir.IsTiled && maskDir is null)
        {
            CompositeStripFast(dir, x0, y0, x1, y1, x, y, width, output, rangeOverride);
            return output;
        }

        // Block ranges are inclusive, and x1 and y1 are exclusive, hence the -1; with 256-pixel
        // blocks, columns 250..519 span blocks 0..2.
        var bx0 = x0 / dir.BlockWidth;
        var bx1 = (x1 - 1) / dir.BlockWidth;
        var by0 = y0 / dir.BlockHeight;
        var by1 = (y1 - 1) / dir.BlockHeight;
        for (var by = by0; by <= by1; by++)
        for (var bx = bx0; bx <= bx1; bx++)
        {
            var block = Composite(dir, maskDir, bx, by, rangeOverride, cache);
            var (bw, bh) = TiffFile.BlockSize(dir, bx, by);
            var left = bx * dir.BlockWidth;
            var top = by * dir.BlockHeight;
            var dx0 = Math.Max(x0, left);
            // Each block is clipped both to its own extent and to the directory bounds, so padding
            // in edge blocks is never copied.
            var dx1 = Math.Min(x1, Math.Min(left + bw, dir.Width));
            var dy0 = Math.Max(y0, top);
            var dy1 = Math.Min(y1, Math.Min(top + bh, dir.Height));
            for (var yy = dy0; yy < dy1; yy++)
            {
                // Composited blocks are bw pixels wide, so bw is the source row stride even where
                // the block runs past the image edge.
                var srcOffset = ((yy - top) * bw + (dx0 - left)) * 4;
                // The destination offset is relative to the requested origin, not the clipped one,
                // so a window starting at negative x or y keeps its uncovered left or top pixels
                // transparent.
                var dstOffset = ((long)(yy - y) * width + (dx0 - x)) * 4;
                block.AsSpan(srcOffset, (dx1 - dx0) * 4).CopyTo(output.AsSpan((int)dstOffset));
            }
        }
        return output;
    }

    /// <summary>A coarse look at a pyramid-less main directory: every <c>stride</c>-th row/column read
    /// directly from the file.  Only uncompressed single-plane 8-bit directories that are neither
    /// palette nor YCbCr.  <c>null</c> for anything else (the caller falls back to the full decode).</summary>
    public byte[]? SparsePreview(int maxSide, out int width, out int height)
    {
        width = height = 0;
        var d = Tiff.Main;
        // Only the main directory is used; with overviews present the pyramid serves coarse reads
        // instead.
        if (d.Compression != 1 || d.BitsPerSample != 8 || d.Planar != 1 || Levels.Count > 1
            || d.Photometric is 3 or 6)
            return null;
        // A 20000 × 10000 image with maxSide 1000 gives stride 20 and a 1000 × 500 preview.
        var stride = Math.Max(1, (int)Math.Ceiling(Math.Max(d.Width, d.Height) / (double)maxSide));
        width = (d.Width + stride - 1) / stride;
        height = (d.Height + stride - 1) / stride;
        var spp = d.SamplesPerPixel;
        var output = new byte[width * height * 4];
        var scratch = new byte[d.BlockWidth * spp];                  // one decoded scanline of a block
        for (var j = 0; j < height; j++)
        {
            // Samples the centre row of each stride band, clamped to the last row; with stride 20
            // that is rows 10, 30, ...
            var y = Math.Min(d.Height - 1, j * stride + stride / 2); // row centre
            var by = y / d.BlockHeight;
            var r = y - by * d.BlockHeight;
            // Spans every block across, including edge-block padding, and is fresh per output row,
            // so skipped blocks read as zero.
            var row = new byte[(long)d.BlocksAcross * d.BlockWidth * spp];
            for (var bx = 0; bx < d.BlocksAcross; bx++)
            {
                var index = TiffFile.BlockIndex(d, bx, by, 0);
                if (index < 0 || index >= d.Offsets.Length || index >= d.ByteCounts.Length) continue;
                var pos = d.Offsets[index] + (long)r * d.BlockWidth * spp;
                // Clamped to the bytes the block actually holds; a short or unwritten block reads
                // less or nothing.
                var read = (int)Math.Min(scratch.Length, Math.Max(0L, d.Offsets[index] + d.ByteCounts[index] - pos));
                if (read <= 0) continue;                             // unwritten block: blank
                Tiff.ReadAt(pos, scratch.AsSpan(0, read));
                scratch.AsSpan(0, read).CopyTo(row.AsSpan(bx * d.BlockWidth * spp));
            }
            var gray = d.Photometric is 0 or 1;                      // grayscale repeats its sample
            for (var i = 0; i < width; i++)
            {
                var x = Math.Min(d.Width - 1, i * stride + stride / 2);
                var si = x * spp;
                var o = (j * width + i) * 4;
                output[o] = row[si]; output[o + 1] = gray ? row[si] : row[si + 1];
                output[o + 2] = gray ? row[si] : row[si + 2];
                output[o + 3] = d.AlphaSample >= 0 ? row[si + d.AlphaSample] : (byte)255;
            }
        }
        return output;
    }

    /// <summary>Fast composite for uncompressed chunky strips: each row's window is read straight
    /// from the file, byte-swapped if needed, and converted through <see cref="TiffPixels.ToRgba"/>.</summary>
    private void CompositeStripFast(TiffDirectory dir, int x0, int y0, int x1, int y1, int x, int y, int width,
        byte[] output, RasterDisplayRange? rangeOverride)
    {
        var bytesPerPixel = dir.SamplesPerPixel * dir.BitsPerSample / 8;
        var rowBytes = (long)dir.Width * bytesPerPixel;
        var count = x1 - x0;
        var scratch = new byte[count * bytesPerPixel];
        for (var row = y0; row < y1; ++row)
        {
            var by = row / dir.BlockHeight;
            // Cleared every row, so a short or unwritten strip leaves zeros instead of the
            // previous row's bytes.
            scratch.AsSpan().Clear();                                // unwritten or short strip: blank
            if (by < dir.Offsets.Length && by < dir.ByteCounts.Length)
            {
                // Offset = strip start + row within the strip × full row bytes + x0 pixels.
                var pos = dir.Offsets[by] + (row - by * dir.BlockHeight) * rowBytes + (long)x0 * bytesPerPixel;
                var read = (int)Math.Min(scratch.Length, Math.Max(0L, dir.Offsets[by] + dir.ByteCounts[by] - pos));
                if (read > 0)
                    Tiff.ReadAt(pos, scratch.AsSpan(0, read));
            }
            // Multi-byte samples are swapped into host order before conversion when the file's
            // byte order differs.
            if (dir.BitsPerSample > 8 && Tiff.LittleEndian != BitConverter.IsLittleEndian)
                TiffCodecs.ReverseChunks(scratch, dir.BitsPerSample / 8, scratch.Length);
            var rgba = TiffPixels.ToRgba(dir, [scratch], count, 1, rangeOverride, null, false);
            rgba.CopyTo(output.AsSpan((int)(((long)(row - y) * width + (x0 - x)) * 4)));
        }
    }

    private byte[] Composite(TiffDirectory dir, TiffDirectory? mask, int bx, int by,
        RasterDisplayRange? rangeOverride, bool cache)
    {
        // The key carries the directory index, so pyramid levels and mask directories share one
        // LRU without colliding.
        var key = (dir.Index, bx, by);
        // A hit returns the cached array itself, so callers only copy out of it and must never
        // write into it.
        if (_cache.TryGet(key, out var cached))
            return cached;
        var (bw, bh) = TiffFile.BlockSize(dir, bx, by);
        // The budget counts at least 4 bytes per pixel because the composited output is RGBA
        // regardless of sample depth, so a 16384 × 16384 block needs 1 GiB and is refused.
        if ((long)bw * bh * Math.Max(4, dir.SamplesPerPixel * dir.BitsPerSample / 8) > MaxBlockBytes)
            throw new NotSupportedException("Raster block exceeds the decode budget (malformed file?)");
        // Separate planes need one decode per sample, except JPEG, which decodes into a single
        // interleaved buffer.
        byte[][] planes = dir.Planar == 2 && dir.Compression != 7
            ? [.. Enumerable.Range(0, dir.SamplesPerPixel).Select(s => Tiff.DecodeBlock(dir, bx, by, s))]
            : [Tiff.DecodeBlock(dir, bx, by, 0)];
        // The mask is rendered in this block's pixel coordinates, so mask tiles need not match the
        // image tile size.
        var alpha = mask is null ? null : RenderMask(mask, bx * dir.BlockWidth, by * dir.BlockHeight, bw, bh);
        var rgba = TiffPixels.ToRgba(dir, planes, bw, bh, rangeOverride, alpha, dir.Compression == 7);
        if (cache)
            _cache.Add(key, rgba);
        return rgba;
    }

    /// <summary>Assembles a byte-per-pixel mask for the pixel window from the 1-bpp tiles of the
    /// <paramref name="mask"/> directory intersecting it, MSB-first rows.</summary>
    private byte[] RenderMask(TiffDirectory mask, int x, int y, int w, int h)
    {
        var alpha = new byte[w * h];
        var mx0 = x / mask.BlockWidth;
        // End blocks are clamped to the mask's grid because the pixel window may extend past it.
        var mx1 = Math.Min(mask.BlocksAcross - 1, (x + w - 1) / mask.BlockWidth);
        var my0 = y / mask.BlockHeight;
        var my1 = Math.Min(mask.BlocksDown - 1, (y + h - 1) / mask.BlockHeight);
        for (var by = my0; by <= my1; by++)
        for (var bx = mx0; bx <= mx1; bx++)
        {
            var key = (mask.Index, bx, by);
            if (!_cache.TryGet(key, out var block))
            {
                block = Tiff.DecodeBlock(mask, bx, by, 0);
                // Mask blocks are always added to the LRU, even when the caller passed cache:
                // false.
                _cache.Add(key, block);
            }
            var (bw, bh) = TiffFile.BlockSize(mask, bx, by);
            // Mask rows are padded to whole bytes: a 100-pixel row takes 13 bytes.
            var rowBytes = (bw + 7) / 8;
            for (var row = 0; row < bh; row++)
            {
                var yy = by * mask.BlockHeight + row - y;
                if (yy < 0 || yy >= h) continue;
                for (var col = 0; col < bw; col++)
                {
                    var xx = bx * mask.BlockWidth + col - x;
                    if (xx < 0 || xx >= w) continue;
                    var bit = row * rowBytes + (col >> 3);
                    // Bytes beyond a short block leave the pixel at 0, which makes it transparent.
                    if (bit < block.Length && (block[bit] & (0x80 >> (col & 7))) != 0)
                        alpha[yy * w + xx] = 255;
                }
            }
        }
        return alpha;
    }

    // --- Derived stretches ----------------------------------------------------------

    private RasterDisplayRange? ComputeDisplayRange()
    {
        var main = Tiff.Main;
        if (main.BitsPerSample <= 8 || main.Compression == 7 || main.Photometric == 3)
            return null;
        // The coarsest level is last, or the main directory when there are no overviews.
        var overview = _dirs[^1];
        var planes = overview.ColorSamples;
        var samples = new List<float>[planes];
        for (var p = 0; p < planes; p++)
            samples[p] = [];
        var blocks = (long)overview.BlocksAcross * overview.BlocksDown;
        // With 1000 blocks the step is 15, so about 67 blocks are decoded.
        var step = Math.Max(1, (int)(blocks / 64));      // ~64 blocks, ≤ ~2 M samples in total
        var bytesPerSample = overview.BitsPerSample / 8;
        for (var bi = 0L; bi < blocks; bi += step)
        {
            var bx = (int)(bi % overview.BlocksAcross);
            var by = (int)(bi / overview.BlocksAcross);
            var (bw, bh) = TiffFile.BlockSize(overview, bx, by);
            for (var plane = 0; plane < planes; plane++)
            {
                var buffer = overview.Planar == 2
                    ? Tiff.DecodeBlock(overview, bx, by, plane)
                    : Tiff.DecodeBlock(overview, bx, by, 0);
                var stride = overview.Planar == 2 ? 1 : overview.SamplesPerPixel;
                var offset = overview.Planar == 2 ? 0 : plane;
                var count = Math.Min((long)bw * bh, buffer.Length / bytesPerSample / stride);
                // Thins each block so the total stays near 2 M samples: a 65536-pixel block with
                // 1000 blocks and step 15 gives take 2.
                var take = Math.Max(1L, count * blocks / step / 2_000_000);
                for (var g = 0L; g < count; g += take)
                {
                    var sample = (int)((g * stride + offset) * bytesPerSample);
                    var value = bytesPerSample == 2
                        ? (overview.SampleFormat == 2
                            ? (short)TiffCodecs.ReadUInt16(buffer.AsSpan(sample))
                            : TiffCodecs.ReadUInt16(buffer.AsSpan(sample)))
                        : TiffFile.Float(buffer.AsSpan(sample));
                    // NaN, infinities and NoData values are excluded so they cannot drag the
                    // percentiles.
                    if (float.IsFinite(value) && value != overview.NoData) samples[plane].Add(value);
                }
            }
        }
        var low = new double[planes];
        var high = new double[planes];
        for (var p = 0; p < planes; p++)
        {
            var values = samples[p];
            // A plane with no usable samples falls back to the full 16-bit range, or 0..1 for
            // float data.
            if (values.Count == 0) { low[p] = 0; high[p] = bytesPerSample == 2 ? 65535 : 1; continue; }
            values.Sort();
            // With 1,000,000 values the band is indexes 2000 to 998000.
            low[p] = values[(int)(values.Count * 0.002)];
            high[p] = values[Math.Min(values.Count - 1, (int)(values.Count * 0.998))];
            // This keeps the range at least 1 wide, so the scale has a nonzero span.
            if (high[p] <= low[p]) high[p] = low[p] + 1;
        }
        // multi-plane data shares one range across all planes
        if (planes >= 3)
        {
            // Only the three color planes set the shared range, so an alpha or extra band cannot
            // widen it, and sharing it keeps color balance.
            var dataLow = low.Take(3).Min();
            var dataHigh = high.Take(3).Max();
            for (var p = 0; p < planes; p++) { low[p] = dataLow; high[p] = dataHigh; }
        }
        return new RasterDisplayRange(low, high);
    }
}

/// <summary>Turns decoded TIFF sample planes into display RGBA: photometric interpretation, bit-depth
/// normalization, the alpha sample, NoData/palette overrides.</summary>
public static class TiffPixels
{
    /// <summary>Produces top-down RGBA (<c>r,g,b,a</c>) from the decoded planes: one plane interleaved, or
    /// one plane per sample when more than one plane is given.  A zero in <paramref name="mask"/> makes
    /// the pixel transparent.  <paramref name="jpeg"/> marks JPEG-decoded data: 8-bit samples, gray or
    /// RGB, no alpha sample.</summary>
    public static byte[] ToRgba(TiffDirectory d, byte[][] planes, int w, int h, RasterDisplayRange? range,
        byte[]? mask, bool jpeg)
    {
        var output = new byte[w * h * 4];
        var bits = jpeg ? 8 : d.BitsPerSample;
        var spp = jpeg ? (d.SamplesPerPixel == 1 ? 1 : 3) : d.SamplesPerPixel;
        var photometric = jpeg ? (spp == 1 ? 1 : 2) : d.Photometric;
        var alphaSample = jpeg ? -1 : d.AlphaSample;
        var planar = planes.Length > 1;
        var bytesPerPixel = Math.Max(1, bits / 8);
        // Rows are rounded up to whole bytes, so 100 one-bit pixels take 13 bytes.
        var rowBytes = planar ? (w * bits + 7) / 8 : (w * spp * bits + 7) / 8;
        var noData = d.NoData;
        var colorPlanes = photometric is 0 or 1 or 3 ? 1 : Math.Min(3, spp);
        ushort[]? palette = null;
        if (photometric == 3 && d.ColorMap is { } map)
            palette = map;
        // The fast byte path: unsigned 8-bit interleaved RGB/RGBA with no stretch, NoData or mask,
        // and no premultiplied alpha — a straight per-pixel channel copy.
        if (bits == 8 && !planar && range is null && noData is null && mask is null && photometric == 2
            && (spp is 3 or 4) && (jpeg || d.SampleFormat == 1)
            && (spp != 4 || alphaSample != 3 || !d.AssociatedAlpha))
        {
            var src = planes[0];
            for (var y = 0; y < h; y++)
            {
                var rowStart = y * rowBytes;
                var dst = y * w * 4;
                // The loop stops at the end of the source buffer, so pixels past a short buffer
                // stay transparent.
                for (var x = 0; x < w && rowStart + 2 < src.Length; x++, rowStart += spp, dst += 4)
                {
                    output[dst] = src[rowStart];
                    output[dst + 1] = src[rowStart + 1];
                    output[dst + 2] = src[rowStart + 2];
                    output[dst + 3] = spp == 4 && alphaSample == 3 ? src[rowStart + 3] : (byte)255;
                }
            }
            return output;
        }
        for (var y = 0; y < h; y++)
        for (var x = 0; x < w; x++)
        {
            var index = (y * w + x) * 4;
            byte r, g, b;
            byte alpha = 255;
            if (photometric == 3 && palette is not null)
            {
                // The map is three consecutive tables of count entries (red, green, blue);
                // out-of-range indexes fall back to entry 0.
                int count = palette.Length / 3, idx = (int)Sample(x, y, 0);
                if (idx < 0 || idx >= count) idx = 0;
                // Map entries are 16-bit, so only the high byte is kept.
                r = (byte)(palette[idx] >> 8);
                g = (byte)(palette[count + idx] >> 8);
                b = (byte)(palette[2 * count + idx] >> 8);
                if (noData is { } nd && idx == (int)nd) alpha = 0;
            }
            else if (colorPlanes == 1)
            {
                var value = Sample(x, y, 0);
                var gray = Normalize(value, 0);
                if (photometric == 0) gray = (byte)(255 - gray);
                r = g = b = gray;
                if (noData is { } nd && value == nd) alpha = 0;
            }
            else
            {
                var v0 = Sample(x, y, 0);
                var v1 = Sample(x, y, 1);
                var v2 = Sample(x, y, 2);
                r = Normalize(v0, 0); g = Normalize(v1, 1); b = Normalize(v2, 2);
                if (noData is { } nd && v0 == nd && v1 == nd && v2 == nd) alpha = 0;
            }
            if (alphaSample >= 0 && alpha != 0)
            {
                var a = Sample(x, y, alphaSample);
                // Alpha is scaled to 8 bits: 4-bit 15 becomes 255, 16-bit keeps the high byte,
                // float multiplies 0..1 by 255.
                alpha = bits < 8
                    ? (byte)(a * 255 / ((1 << bits) - 1))
                    : bits switch { 8 => (byte)a, 16 => (byte)((int)a >> 8), _ => (byte)Math.Clamp(a * 255, 0, 255) };
                // r=64 with alpha 128 restores to 127; alpha 0 is excluded, which also avoids
                // dividing by zero.
                if (d.AssociatedAlpha && alpha > 0 && alpha < 255)    // un-premultiply
                {
                    r = (byte)Math.Min(255, r * 255 / alpha);
                    g = (byte)Math.Min(255, g * 255 / alpha);
                    b = (byte)Math.Min(255, b * 255 / alpha);
                }
            }
            // The mask is applied last, so it overrides the alpha sample and NoData.
            if (mask is not null && mask[y * w + x] == 0) alpha = 0;
            output[index] = r; output[index + 1] = g; output[index + 2] = b; output[index + 3] = alpha;
        }
        return output;

        double Sample(int x, int y, int sample)
        {
            var buffer = planar ? planes[sample] : planes[0];
            int bitOffset, byteOffset;
            if (bits < 8)
            {
                // Packed sub-byte samples, MSB-first within each byte.
                bitOffset = planar ? x * bits : (x * spp + sample) * bits;
                byteOffset = y * rowBytes + (bitOffset >> 3);
                // Samples are taken MSB-first: 2-bit data at bit offset 2 is shifted right by 4.
                return byteOffset < buffer.Length ? buffer[byteOffset] >> (8 - bits - (bitOffset & 7)) & ((1 << bits) - 1) : 0;
            }
            byteOffset = y * rowBytes + (planar ? x : x * spp + sample) * bytesPerPixel;
            // A read past the buffer yields 0 rather than throwing.
            return byteOffset + bytesPerPixel > buffer.Length
                ? 0
                : bits switch
                {
                    8 => d.SampleFormat == 2 && !jpeg ? (sbyte)buffer[byteOffset] : buffer[byteOffset],
                    16 => d.SampleFormat == 2 ? (short)TiffCodecs.ReadUInt16(buffer.AsSpan(byteOffset)) : TiffCodecs.ReadUInt16(buffer.AsSpan(byteOffset)),
                    _ => TiffFile.Float(buffer.AsSpan(byteOffset))
                };
        }

        byte Normalize(double value, int plane)
        {
            // A display range takes precedence over bit-depth scaling.
            if (range is not null)
                return (byte)Math.Round(range.Scale(plane, value));
            if (bits < 8)
                return (byte)(value * 255 / ((1 << bits) - 1));
            return bits switch
            {
                8 => (byte)Math.Clamp(value, 0, 255),
                16 => (byte)((int)Math.Clamp(value, 0, 65535) >> 8),
                _ => (byte)Math.Clamp(value * 255, 0, 255)
            };
        }
    }

    /// <summary>Copies a tightly packed RGBA source strip into a packed destination buffer (montage tiles).</summary>
    public static void Blit(ReadOnlySpan<byte> src, int srcWidth, int sx, int sy, Span<byte> dst, int dstWidth, int dx, int dy, int w, int h)
    {
        for (var row = 0; row < h; row++)
            src.Slice(((sy + row) * srcWidth + sx) * 4, w * 4).CopyTo(dst.Slice(((dy + row) * dstWidth + dx) * 4));
    }

    /// <summary>
    /// The reinterpretation uses host byte order, so on little-endian hosts red is the lowest byte
    /// of each value.
    /// </summary>
    public static Span<uint> AsPixels(Span<byte> rgba) => MemoryMarshal.Cast<byte, uint>(rgba);
}
