using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace JalteTia.Core.Raster;

/// <summary>
///   A <see cref="IDemSource"/> over a TIFF, decoding one block at a time into a least-recently-used cache.
/// </summary>
/// <remarks>
///   <para>Decoding a block inflates it and converts its samples to floats; that result is held under a byte budget
///     and the coldest blocks leave when the budget is exceeded, so a terrain far larger than memory is read with a
///     bounded footprint. A strip-organised TIFF is read the same way, each strip counting as one block as wide as
///     the image.</para>
/// </remarks>
public sealed class TiffDemSource : IDemSource
{
    /// <summary>
    /// The open file and its first page; every block decode reads through these, so they live until
    /// Dispose.
    /// </summary>
    private readonly TiffFile file;
    private readonly TiffDirectory directory;
    /// <summary>
    /// Maps a block key to its node in the recency list, so a hit is found and moved to the front
    /// without a list scan.
    /// </summary>
    private readonly Dictionary<int, LinkedListNode<(int Key, float[] Values)>> cacheIndex = [];
    /// <summary>
    /// Recency order, most recent first; the last node is the coldest and the first to leave when
    /// the budget is exceeded.
    /// </summary>
    private readonly LinkedList<(int Key, float[] Values)> least = [];
    private readonly long budgetBytes;
    private readonly GeoTransform nodeTransform;
    /// <summary>
    /// Guards the index, the list and the byte count; decoding itself runs outside it so other
    /// threads are not held up.
    /// </summary>
    private readonly object gate = new();

    /// <summary>
    /// Bytes of floats held, four per value; only changed under the gate.
    /// </summary>
    private long cached;

    /// <summary>
    /// Per-thread memo of the last block served, skipping the lock when consecutive reads hit one
    /// block. The reader reference is checked too, since the fields are shared by every source on
    /// the thread.
    /// </summary>
    [ThreadStatic]
    private static TiffDemSource? lastReader;

    [ThreadStatic]
    private static int lastBlock;

    [ThreadStatic]
    private static float[]? lastValues;

    private TiffDemSource(
        TiffFile file,
        TiffDirectory directory,
        GeoTransform nodeTransform,
        long budgetBytes)
    {
        this.file = file;
        this.directory = directory;
        this.nodeTransform = nodeTransform;
        this.budgetBytes = budgetBytes;
    }

    /// <inheritdoc/>
    public int Width => this.directory.Width;

    /// <inheritdoc/>
    public int Height => this.directory.Height;

    /// <inheritdoc/>
    public GeoTransform NodeTransform => this.nodeTransform;

    /// <summary>
    ///   Gets the file's no-data value, if it declared one.
    /// </summary>
    public double? NoData => this.directory.NoData;

    /// <summary>
    ///   Gets the path the source reads.
    /// </summary>
    public string Path => this.file.Path;

    /// <summary>
    ///   Gets how many blocks have been decoded; the measure a memory bound is tested against.
    /// </summary>
    public int BlocksDecoded { get; private set; }

    /// <summary>
    ///   Gets how many bytes of decoded blocks are held.
    /// </summary>
    public long CachedBytes
    {
        // Read under the gate so a 64-bit count is never seen half-updated while another thread
        // inserts or evicts.
        get
        {
            lock (this.gate)
            {
                return this.cached;
            }
        }
    }

    /// <summary>
    ///   Opens a raster from a file's first page.
    /// </summary>
    /// <param name="path">The file's path.</param>
    /// <param name="transform">
    ///   The transform from a sample position to the point it represents. When <paramref name="pixelIsPoint"/> is
    ///   <see langword="false"/> (the default) its translation is taken to be the corner of the first sample; when it
    ///   is <see langword="true"/> it is already the node transform, and its translation lands on the first sample's
    ///   centre.
    /// </param>
    /// <param name="pixelIsPoint">
    ///   <see langword="true"/> when the base transform already describes the sample centres; otherwise it is treated
    ///   as describing the corners.
    /// </param>
    /// <param name="budgetBytes">
    ///   The bound on decoded blocks held; by default, the whole image plus 16 MiB when the image fits a gibibyte,
    ///   otherwise 512 MiB.
    /// </param>
    /// <returns>The source.</returns>
    /// <exception cref="NotSupportedException">
    ///   The directory is not supported, the samples are not numeric elevations (paletted, colour or JPEG), or the
    ///   sample width and format are not an elevation layout.
    /// </exception>
    public static TiffDemSource Open(
        string path,
        GeoTransform transform,
        bool pixelIsPoint = false,
        long? budgetBytes = null)
    {
        // Opened before the try so the catch below can dispose it if any check throws, leaving no
        // handle open on failure.
        var file = TiffFile.Open(path);
        try
        {
            TiffDirectory dir = file.Main;
            string? reason = dir.Unsupported;
            if (reason is not null)
            {
                throw new NotSupportedException(reason);
            }
            // Photometric 2 and 6 are colour layouts and compression 7 is JPEG; samples in these,
            // or indexed through a colour map, are not heights.
            if (dir.Photometric is 2 or 6 || dir.Compression == 7 || dir.ColorMap is not null)
            {
                throw new NotSupportedException("the raster's samples are colour or paletted, not elevations");
            }
            // Floating-point samples (format 3) must be 32 or 64 bits, so an 8- or 16-bit float
            // layout is refused here rather than misread later.
            if (dir.BitsPerSample is not (8 or 16 or 32 or 64)
                || (dir.SampleFormat == 3 && dir.BitsPerSample < 32))
            {
                throw new NotSupportedException(
                    $"bits per sample {dir.BitsPerSample} with the stated sample format is not an elevation layout");
            }
            GeoTransform nodeTransform;
            if (!pixelIsPoint)
            {
                // Shifts the translation half a column and half a row so it lands on the first
                // sample's centre; with A 2 and E -2 and no rotation, C gains 1 and F loses 1.
                GeoTransform centres = transform with
                {
                    C = transform.C + (0.5 * transform.A) + (0.5 * transform.B),
                    F = transform.F + (0.5 * transform.D) + (0.5 * transform.E),
                };
                nodeTransform = centres;
            }
            else
            {
                nodeTransform = transform;
            }
            // Four bytes per cell because every sample is held as a float once decoded, whatever
            // its width in the file.
            long rasterBytes = (long)dir.Width * dir.Height * 4L;
            // A 1000 by 1000 image is 4,000,000 bytes, so its default budget is that plus 16 MiB
            // and the whole image stays cached; past a gibibyte the cap is 512 MiB.
            TiffDemSource source = new(
                file,
                dir,
                nodeTransform,
                budgetBytes ?? (rasterBytes <= 1024L * 1024 * 1024 ? rasterBytes + (16L * 1024 * 1024) : 512L * 1024 * 1024));
            return source;
        }
        catch
        {
            file.Dispose();
            throw;
        }
    }

    /// <summary>
    ///   Gets a value asserting the file's first page is an elevation model in a layout <see cref="Open"/> can read.
    /// </summary>
    /// <param name="path">The file's path.</param>
    /// <returns>
    ///   <see langword="true"/> for a supported, single-band, 16-bit-or-wider numeric raster that is not paletted,
    ///   colour or JPEG-compressed; <see langword="false"/> otherwise, including when the file cannot be read as a
    ///   TIFF at all.
    /// </returns>
    public static bool LooksLikeElevation(string path)
    {
        try
        {
            using TiffFile file = TiffFile.Open(path);
            TiffDirectory dir = file.Main;
            // Only a single-band page is an elevation model; Open does not check this, so this
            // test is stricter.
            if (dir.Unsupported is not null || dir.SamplesPerPixel != 1)
            {
                return false;
            }
            if (dir.Photometric is 2 or 6)
            {
                return false;
            }
            if (dir.Compression == 7 || dir.ColorMap is not null)
            {
                return false;
            }

            // Unlike Open, 8-bit integer samples are refused here, so a file can open yet not
            // count as elevation.
            return dir.SampleFormat == 3
                ? dir.BitsPerSample >= 32
                : dir.BitsPerSample is 16 or 32 or 64;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    ///   Guesses a raster's kind from its file name and, where one exists, its metadata, defaulting to
    ///   <see cref="DemKind.Unknown"/> when neither names one.
    /// </summary>
    /// <param name="path">The raster's path.</param>
    /// <param name="metadata">
    ///   Any sidecar metadata to consider, typically a GDAL <c>.aux.xml</c>'s
    ///   <c>Metadata</c> element's inner XML.
    /// </param>
    /// <returns>The guessed kind; <see cref="DemKind.Unknown"/> when nothing matches.</returns>
    public static DemKind GuessKind(string path, string metadata)
    {
        // File name and metadata are joined with a space and upper-cased, so markers match in any
        // case and a leading-space marker such as " DTM" can match the first metadata word.
        string haystack = (System.IO.Path.GetFileNameWithoutExtension(path) + ' ' + metadata).ToUpperInvariant();
        string[] terrainMarkers = ["TERRAIN", "GROUND", "BARE", "_DTM", " DTM", "_DEP", "DEP_"];
        string[] surfaceMarkers = ["SURFACE", "DSM", "_DSM", "CANOPY", "NDSM", "_OBJ", "OBJECT", " HEIGHTS", "HEIGHT_MODEL", "_DOM"];
        // Terrain markers are tried first, so a name holding both kinds counts as terrain.
        if (terrainMarkers.Any(marker => haystack.Contains(marker, StringComparison.Ordinal)))
        {
            return DemKind.Terrain;
        }
        if (surfaceMarkers.Any(marker => haystack.Contains(marker, StringComparison.Ordinal)))
        {
            return DemKind.Surface;
        }
        return DemKind.Unknown;
    }

    /// <inheritdoc/>
    public float Value(int col, int row)
    {
        // The unsigned casts also send negative indices past the bound, so one comparison per axis
        // covers both ends; outside the grid is no-data.
        if ((uint)col >= (uint)this.Width || (uint)row >= (uint)this.Height)
        {
            return float.NaN;
        }
        // A strip is as wide as the image, so for a striped file the block column is always zero
        // and the stride is the image width.
        int blockWidth = this.directory.IsTiled ? this.directory.BlockWidth : this.directory.Width;
        int blockHeight = this.directory.BlockHeight;
        int stride = blockWidth;
        float[] values = this.BlockValues(col / stride, row / blockHeight);
        return values[((row % blockHeight) * stride) + (col % stride)];
    }

    /// <inheritdoc/>
    public void ReadRow(int row, int x0, Span<float> values)
    {
        int blockWidth = this.directory.IsTiled ? this.directory.BlockWidth : this.directory.Width;
        int blockHeight = this.directory.BlockHeight;
        int read = x0;
        int written = 0;
        while (written < values.Length)
        {
            // Once the read runs off either edge or the row is outside the grid, the rest of the
            // span is no-data; a negative start fills it all.
            if (read >= this.Width || row < 0 || row >= this.Height || read < 0)
            {
                // Outside the raster: no-data from here on.
                values[written..].Fill(float.NaN);
                return;
            }
            int blockX = read / blockWidth;
            float[] block = this.BlockValues(blockX, row / blockHeight);
            // A single copy stops at the block's right edge, the image's right edge or the end of
            // the span, whichever comes first; the loop then moves to the next block.
            int count = Math.Min(Math.Min(blockWidth - (read % blockWidth), this.Width - read), values.Length - written);
            block.AsSpan(((row % blockHeight) * blockWidth) + (read % blockWidth), count).CopyTo(values[written..]);
            written += count;
            read += count;
        }
    }

    /// <summary>
    ///   Gets the decoded, floats block at a grid position, through the thread's last-block cache then the shared
    ///   least-recently-used cache, then (on a miss) the decoder.
    /// </summary>
    /// <param name="blockX">The block's column.</param>
    /// <param name="blockY">The block's row.</param>
    /// <returns>The block's values.</returns>
    private float[] BlockValues(int blockX, int blockY)
    {
        int key = TiffFile.BlockIndex(this.directory, blockX, blockY, 0);
        // Served with no lock when this thread last asked this source for the same block.
        if (ReferenceEquals(lastReader, this) && lastBlock == key && lastValues is not null)
        {
            return lastValues;
        }
        float[] values = this.BlockValues(blockX, blockY, key);
        lastReader = this;
        lastBlock = key;
        lastValues = values;
        return values;
    }

    private float[] BlockValues(int blockX, int blockY, int key)
    {
        // The first lock covers only the lookup; on a hit the node moves to the front, marking it
        // most recently used.
        lock (this.gate)
        {
            if (this.cacheIndex.TryGetValue(key, out LinkedListNode<(int Key, float[] Values)>? node))
            {
                this.least.Remove(node);
                this.least.AddFirst(node);
                return node.Value.Values;
            }
        }
        // Decoded with no lock held, so two threads missing on one block may both decode it.
        float[] values = Convert(blockX, blockY);
        lock (this.gate)
        {
            // Another thread may have inserted this block while it was decoded; its copy is
            // returned and this one dropped, so the count and byte total rise once per key.
            if (this.cacheIndex.TryGetValue(key, out LinkedListNode<(int Key, float[] Values)>? raced))
            {
                return raced.Value.Values;
            }
            this.BlocksDecoded++;
            LinkedListNode<(int Key, float[] Values)> node = this.least.AddFirst((key, values));
            this.cacheIndex[key] = node;
            this.cached += (long)values.Length * 4;
            // Evicts from the cold end until within budget, but always keeps at least the block
            // just inserted, so a budget smaller than one block still serves reads.
            while (this.cached > this.budgetBytes && this.least.Count > 1)
            {
                LinkedListNode<(int Key, float[] Values)> coldest = this.least.Last!;
                this.least.RemoveLast();
                this.cacheIndex.Remove(coldest.Value.Key);
                this.cached -= (long)coldest.Value.Values.Length * 4;
            }
            return values;
        }
    }

    /// <summary>
    ///   Decodes one block and converts its samples to floats, no-data becoming <see cref="float.NaN"/>.
    /// </summary>
    /// <param name="blockX">The block's grid column.</param>
    /// <param name="blockY">The block's grid row.</param>
    /// <returns>The block's values as a padded array the size of a full block.</returns>
    private float[] Convert(int blockX, int blockY)
    {
        TiffDirectory dir = this.directory;
        int blockWidth = dir.IsTiled ? dir.BlockWidth : dir.Width;
        int blockHeight = dir.BlockHeight;
        (_, int blockH) = TiffFile.BlockSize(dir, blockX, blockY);
        // Sized to a full block even at the image edge, so callers index every block with one
        // stride.
        float[] values = new float[blockWidth * blockHeight];
        Array.Fill(values, float.NaN);
        byte[] raw = this.file.DecodeBlock(dir, blockX, blockY, 0);
        // A planar-separate file holds one band per block, so samples are packed with no
        // interleave; a chunky file steps over every band and takes the first.
        int bands = dir.Planar == 2 ? 1 : dir.SamplesPerPixel;
        int bytes = dir.BitsPerSample / 8;
        int rowStride = blockWidth * bands * bytes;
        double? noData = dir.NoData;
        for (int y = 0; y < blockH; y++)
        {
            for (int x = 0; x < blockWidth; x++)
            {
                int index = (y * rowStride) + (x * bands * bytes);
                // Stops the row when the decoded bytes run short rather than reading past them;
                // those cells keep their NaN.
                if (index + bytes > raw.Length)
                {
                    break;
                }
                Span<byte> sample = raw.AsSpan(index, bytes);
                double elevation = (dir.SampleFormat, bytes) switch
                {
                    (3, 8) => System.BitConverter.ToDouble(sample),
                    (3, 4) => System.BitConverter.ToSingle(sample),
                    (2, 4) => System.BitConverter.ToInt32(sample),
                    (2, 2) => System.BitConverter.ToInt16(sample),
                    (2, 1) => (sbyte)sample[0],
                    (_, 4) => System.BitConverter.ToUInt32(sample),
                    (_, 2) => System.BitConverter.ToUInt16(sample),
                    (_, 1) => sample[0],
                    _ => double.NaN,
                };
                // Non-finite samples and those equal to the no-data value, or within a relative
                // 1e-7 of it, stay NaN; the tolerance catches a value that lost digits in float
                // storage.
                if (!double.IsFinite(elevation) || (noData is { } nd && (elevation == nd || Math.Abs(elevation - nd) <= Math.Abs(nd) * 1e-7)))
                {
                    continue;
                }
                values[(y * blockWidth) + x] = (float)elevation;
            }
        }
        return values;
    }

    /// <inheritdoc/>
    public void Dispose() => this.file.Dispose();

    /// <inheritdoc/>
    public override string ToString()
        => string.Create(
            CultureInfo.InvariantCulture,
            $"{this.Width}x{this.Height} {this.directory.BitsPerSample}-bit {this.directory.CompressionName}");
}
