using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace JalteTia.Core.Raster;

/// <summary>
/// Writes a little-endian TIFF (classic or BigTIFF) block by block: <see cref="Begin"/> declares an image
/// (a directory) from its <see cref="TiffImageSpec"/>, <see cref="WriteBlock"/> compresses and appends one
/// tile or strip (from any thread), and <see cref="End"/> writes the image's directory, chained after the
/// directories ended before it. The first image ended is the file's main image; the reader
/// (<see cref="TiffFile"/>) takes directories with subfile type 1 as its overviews.
/// </summary>
public sealed class TiffWriter : IDisposable
{
    private const ushort Short = 3, Long = 4, Ascii = 2, Double = 12, Long8 = 16;

    private readonly FileStream _file;
    private readonly bool _big;
    private readonly object _gate = new();
    // Where the offset of the next directory is to be written: the header first, then each directory's tail.
    private long _nextLink;

    private TiffWriter(FileStream file, bool big)
    {
        _file = file;
        _big = big;
        var header = new byte[big ? 16 : 8];
        header[0] = header[1] = (byte)'I';
        if (big)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(2), 43);
            BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(4), 8);
            _nextLink = 8;
        }
        else
        {
            BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(2), 42);
            _nextLink = 4;
        }
        _file.Write(header);
    }

    /// <summary>One image being written: its spec and where each of its blocks went.</summary>
    public sealed class TiffImage
    {
        internal TiffImage(TiffImageSpec spec)
        {
            Spec = spec;
            int count = spec.BlocksAcross * spec.BlocksDown;
            Offsets = new long[count];
            ByteCounts = new long[count];
        }

        public TiffImageSpec Spec { get; }
        internal long[] Offsets { get; }
        internal long[] ByteCounts { get; }
    }

    /// <summary>True when image data of this many uncompressed bytes would not fit a classic (32-bit) TIFF.</summary>
    public static bool NeedsBigTiff(long uncompressedBytes) => uncompressedBytes > 0xF000_0000L;

    /// <summary>Bytes in one row of a block (tile width or image width) of the spec's packed samples.</summary>
    public static int RowBytes(TiffImageSpec spec) => (spec.BlockWidth * spec.Samples * spec.Bits + 7) / 8;

    public static TiffWriter Create(string path, bool bigTiff = false) =>
        new(new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None), bigTiff);

    public TiffImage Begin(TiffImageSpec spec) => new(spec);

    /// <summary>Compresses and appends the block at (<paramref name="bx"/>, <paramref name="by"/>): packed samples,
    /// <see cref="RowBytes"/> per row, in the host's byte order (little-endian).</summary>
    public void WriteBlock(TiffImage image, int bx, int by, byte[] block)
    {
        var spec = image.Spec;
        int rowBytes = RowBytes(spec);
        int rows = rowBytes > 0 ? block.Length / rowBytes : 0;
        byte[] data = block;
        if (spec.Predictor is 2 or 3 && spec.Compression != 7)
        {
            data = (byte[])block.Clone();
            if (spec.Predictor == 2)
                TiffCodecs.ApplyHorizontalPredictor(data, spec.BlockWidth, rows, spec.Samples, spec.Bits, rowBytes);
            else
                TiffCodecs.ApplyFloatPredictor(data, spec.BlockWidth, rows, spec.Samples, spec.Bits / 8, rowBytes);
        }
        byte[] packed = spec.Compression switch
        {
            1 => data,
            5 => TiffCodecs.LzwEncode(data),
            8 or 32946 => TiffCodecs.Deflate(data),
            32773 => TiffCodecs.PackBitsEncode(data, rowBytes),
            7 => TiffCodecs.JpegEncoder?.Invoke(data, spec.BlockWidth, rows, spec.Samples)
                 ?? throw new NotSupportedException("No JPEG encoder is set."),
            _ => throw new NotSupportedException($"TIFF compression {spec.Compression} cannot be written."),
        };
        int index = by * spec.BlocksAcross + bx;
        lock (_gate)
        {
            long at = _file.Seek(0, SeekOrigin.End);
            _file.Write(packed);
            image.Offsets[index] = at;
            image.ByteCounts[index] = packed.Length;
        }
    }

    /// <summary>Writes the image's directory and links it after the previous one.</summary>
    public void End(TiffImage image)
    {
        var s = image.Spec;
        var tags = new SortedDictionary<ushort, (ushort Type, long Count, byte[] Data)>();
        void Shorts(ushort tag, params int[] v)
        {
            var b = new byte[v.Length * 2];
            for (int i = 0; i < v.Length; i++) BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(i * 2), (ushort)v[i]);
            tags[tag] = (Short, v.Length, b);
        }
        void Longs(ushort tag, params long[] v)
        {
            var b = new byte[v.Length * (_big ? 8 : 4)];
            for (int i = 0; i < v.Length; i++)
                if (_big) BinaryPrimitives.WriteUInt64LittleEndian(b.AsSpan(i * 8), (ulong)v[i]);
                else BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(i * 4), (uint)v[i]);
            tags[tag] = (_big ? Long8 : Long, v.Length, b);
        }
        void Long32(ushort tag, long v)
        {
            var b = new byte[4];
            BinaryPrimitives.WriteUInt32LittleEndian(b, (uint)v);
            tags[tag] = (Long, 1, b);
        }
        void Doubles(ushort tag, params double[] v)
        {
            var b = new byte[v.Length * 8];
            for (int i = 0; i < v.Length; i++) BinaryPrimitives.WriteDoubleLittleEndian(b.AsSpan(i * 8), v[i]);
            tags[tag] = (Double, v.Length, b);
        }
        void Text(ushort tag, string v)
        {
            var b = Encoding.ASCII.GetBytes(v + "\0");
            tags[tag] = (Ascii, b.Length, b);
        }

        if (s.SubfileType != 0) Long32(254, s.SubfileType);
        Long32(256, s.Width);
        Long32(257, s.Height);
        Shorts(258, Enumerable.Repeat(s.Bits, s.Samples).ToArray());
        Shorts(259, s.Compression);
        Shorts(262, s.PhotometricValue);
        Shorts(277, s.Samples);
        Shorts(284, 1);
        if (!string.IsNullOrEmpty(s.Software)) Text(305, s.Software);
        if (s.Predictor != 1) Shorts(317, s.Predictor);
        if (s.ColorMap is { } map) Shorts(320, map.Select(v => (int)v).ToArray());
        if (s.Tiled)
        {
            Long32(322, s.TileSize);
            Long32(323, s.TileSize);
            Longs(324, image.Offsets);
            Longs(325, image.ByteCounts);
        }
        else
        {
            Longs(273, image.Offsets);
            Long32(278, s.BlockHeight);
            Longs(279, image.ByteCounts);
        }
        if (s.Alpha) Shorts(338, 2);
        Shorts(339, Enumerable.Repeat(s.SampleFormat, s.Samples).ToArray());
        if (s.Transform is { } t)
        {
            if (t.IsNorthUp && !s.ForceModelTransformation)
            {
                Doubles(33550, t.A, -t.E, 0);
                Doubles(33922, 0, 0, 0, t.C, t.F, 0);
            }
            else
                Doubles(34264, t.A, t.B, 0, t.C, t.D, t.E, 0, t.F, 0, 0, 0, 0, 0, 0, 0, 1);
        }
        if (s.Transform is not null || s.Epsg is not null)
        {
            var keys = new List<int[]> { new[] { 1024, 0, 1, s.Geographic ? 2 : 1 }, new[] { 1025, 0, 1, 1 } };
            if (s.Citation is { Length: > 0 } citation)
            {
                keys.Add(new[] { 1026, 34737, citation.Length + 1, 0 });
                Text(34737, citation + "|");
            }
            if (s.Epsg is { } epsg) keys.Add(new[] { s.Geographic ? 2048 : 3072, 0, 1, epsg });
            Shorts(34735, new[] { 1, 1, 0, keys.Count }.Concat(keys.SelectMany(k => k)).ToArray());
        }
        if (s.GdalMetadata is { Length: > 0 } metadata) Text(42112, metadata);
        if (s.NoData is { } noData) Text(42113, noData.ToString("R", CultureInfo.InvariantCulture));

        lock (_gate)
        {
            int entrySize = _big ? 20 : 12, inline = _big ? 8 : 4;
            long at = _file.Seek(0, SeekOrigin.End);
            if ((at & 1) != 0) { _file.WriteByte(0); at++; }
            long size = (_big ? 8 : 2) + tags.Count * entrySize + (_big ? 8 : 4);
            // Values too long to sit inline follow the directory, each on a word boundary.
            long extra = at + size;
            var dir = new byte[size];
            var tail = new MemoryStream();
            int p = 0;
            if (_big) { BinaryPrimitives.WriteUInt64LittleEndian(dir, (ulong)tags.Count); p = 8; }
            else { BinaryPrimitives.WriteUInt16LittleEndian(dir, (ushort)tags.Count); p = 2; }
            foreach (var (tag, (type, count, data)) in tags)
            {
                BinaryPrimitives.WriteUInt16LittleEndian(dir.AsSpan(p), tag);
                BinaryPrimitives.WriteUInt16LittleEndian(dir.AsSpan(p + 2), type);
                if (_big) BinaryPrimitives.WriteUInt64LittleEndian(dir.AsSpan(p + 4), (ulong)count);
                else BinaryPrimitives.WriteUInt32LittleEndian(dir.AsSpan(p + 4), (uint)count);
                var value = dir.AsSpan(p + (_big ? 12 : 8), inline);
                if (data.Length <= inline)
                    data.CopyTo(value);
                else
                {
                    long offset = extra + tail.Length;
                    if (_big) BinaryPrimitives.WriteUInt64LittleEndian(value, (ulong)offset);
                    else BinaryPrimitives.WriteUInt32LittleEndian(value, (uint)offset);
                    tail.Write(data);
                    if ((tail.Length & 1) != 0) tail.WriteByte(0);
                }
                p += entrySize;
            }
            _file.Write(dir);
            _file.Write(tail.ToArray());
            // Link this directory from the previous one (or the header); its own next offset stays 0.
            var link = new byte[_big ? 8 : 4];
            if (_big) BinaryPrimitives.WriteUInt64LittleEndian(link, (ulong)at);
            else BinaryPrimitives.WriteUInt32LittleEndian(link, (uint)at);
            _file.Seek(_nextLink, SeekOrigin.Begin);
            _file.Write(link);
            _nextLink = at + size - (_big ? 8 : 4);
        }
    }

    public void Dispose()
    {
        lock (_gate)
            _file.Dispose();
    }
}
