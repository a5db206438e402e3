using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace JalteTia.Core.Raster;

/// <summary>
/// The per-tile codecs: DEFLATE (zlib stream), PackBits, LZW, and JPEG through an injected
/// decoder, plus the TIFF predictors.
/// </summary>
public static class TiffCodecs
{
    /// <summary>The JPEG decoder for JPEG-compressed tiles; returns an RGBA buffer
    /// (<see cref="DecodedJpeg.Rgba"/>).</summary>
    public static Func<byte[], DecodedJpeg>? JpegDecoder { get; set; }

    /// <summary>Optional JPEG encoder hook.</summary>
    public static Func<byte[], int, int, int, byte[]>? JpegEncoder { get; set; }

    /// <summary>
    /// TIFF JPEG decode: shared tables (tag 347) are spliced in front of an abbreviated tile
    /// (everything up to EOI, right after the tile's SOI) before the stream is decoded.
    /// The result is cropped to the tile and reduced to gray or RGB.
    /// </summary>
    internal static byte[] DecodeJpeg(byte[]? tables, byte[] tile, int tileW, int tileH, int samples)
    {
        // JPEG tiles need the injected JpegDecoder. Without it every JPEG tile is refused, not
        // skipped.
        var dec = JpegDecoder ?? throw new NotSupportedException(App.Text.StringTable.StringSlot576());
        var stream = tile;
        // Splicing only happens when there are real tables and the tile opens with an SOI marker
        // (FF D8). Otherwise the tile is decoded as it stands.
        if (tables != null && tables.Length > 4 && tile.Length > 2 && tile[0] == 0xFF && tile[1] == 0xD8)
        {
            // table segments are everything up to EOI; splice straight after the tile's SOI
            var split = 2;
            // Walks the table segments after the tables' own SOI. Each big-endian length counts
            // its own two bytes, so a marker is skipped by 2 + length. The walk stops at EOI (FF
            // D9) or at any byte that is not a marker.
            while (split + 4 <= tables.Length && tables[split] == 0xFF && tables[split + 1] != 0xD9)
                split += 2 + ((tables[split + 2] << 8) | tables[split + 3]);
            // A last segment length that runs past the end would leave split beyond the array; the
            // clamp keeps the copy in range.
            split = Math.Min(split, tables.Length);
            // The tile's own SOI is dropped. For example, EOI found at 98 and a 1000-byte tile
            // give 98 + 998 = 1096 bytes.
            stream = new byte[split + tile.Length - 2];
            tables.AsSpan(0, split).CopyTo(stream);
            tile.AsSpan(2).CopyTo(stream.AsSpan(split));
        }
        var d = dec(stream) ?? throw new InvalidDataException(App.Text.StringTable.StringSlot577());
        // samples come back RGBA; 1-sample tiles take the first channel, dims clamped
        // (MCU rounding can differ from the tile)
        int outSamples = samples == 1 ? 1 : 3;
        // The buffer is always the full tile. Pixels outside the decoded width and height stay
        // zero.
        var raw = new byte[tileW * tileH * outSamples];
        int cw = Math.Min(tileW, d!.Width);
        int ch = Math.Min(tileH, d.Height);
        for (int y = 0; y < ch; y++)
        {
            // The source stride comes from the decoded width at 4 bytes per pixel, which can
            // differ from tileW.
            int srcRow = y * d.Width * 4;
            int dstRow = y * tileW * outSamples;
            for (int x = 0; x < cw; x++)
            {
                int s = srcRow + x * 4;
                // Single-sample output keeps only the first (red) channel of each RGBA pixel.
                if (outSamples == 1) raw[dstRow + x] = d.Rgba[s];
                else
                {
                    int t = dstRow + x * 3;
                    raw[t] = d.Rgba[s]; raw[t + 1] = d.Rgba[s + 1]; raw[t + 2] = d.Rgba[s + 2];
                }
            }
        }
        return raw;
    }

    /// <summary>
    /// The result is always exactly expected bytes. A stream that ends early leaves zeros at the
    /// end.
    /// </summary>
    public static byte[] Inflate(byte[] raw, int expected)
    {
        using var ms = new MemoryStream(raw);
        using var z = new ZLibStream(ms, CompressionMode.Decompress);
        var o = new byte[expected];
        int got = 0;
        // A corrupt tail after some output is accepted as is. If nothing was read yet, the
        // exception propagates.
        try
        {
            while (got < expected)
            {
                int n = z.Read(o, got, expected - got);
                if (n <= 0) break;
                got += n;
            }
        }
        catch (InvalidDataException) when (got > 0) { /* truncated stream tail */ }
        return o;
    }

    public static byte[] Deflate(ReadOnlySpan<byte> data, CompressionLevel level = CompressionLevel.Fastest)
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps ms usable after the zlib stream is disposed. Disposing writes the
        // trailer that ToArray then includes.
        using (var z = new ZLibStream(ms, level, true))
        {
            z.Write(data);
        }
        return ms.ToArray();
    }

    public static byte[] PackBitsDecode(byte[] raw, int expected)
    {
        var output = new byte[expected];
        int o = 0, i = 0;
        while (i < raw.Length && o < expected)
        {
            // Header 0..127 copies n+1 literal bytes. -1..-127 repeats the next byte 1-n times, so
            // -3 gives 4 copies. -128 is a no-op.
            sbyte n = (sbyte)raw[i++];
            // The copy is clipped to what is left on both sides, but i still advances by n+1, so
            // truncated input ends the loop.
            if (n >= 0) { int run = Math.Min(n + 1, Math.Min(raw.Length - i, expected - o)); raw.AsSpan(i, run).CopyTo(output.AsSpan(o)); i += n + 1; o += run; }
            else if (n != -128 && i < raw.Length) { int run = Math.Min(1 - n, expected - o); output.AsSpan(o, run).Fill(raw[i++]); o += run; }
        }
        // Output beyond what the data fills stays zero.
        return output;
    }

    /// <summary>PackBits ENCODE (TIFF compression 32773): repeat or literal runs, capped at
    /// 128, never crossing a row (each row is encoded on its own).</summary>
    public static byte[] PackBitsEncode(ReadOnlySpan<byte> data, int rowBytes)
    {
        using var o = new MemoryStream();
        // rowBytes must be positive or rowStart never advances. The last row may be shorter.
        for (int rowStart = 0; rowStart < data.Length; rowStart += rowBytes)
        {
            var row = data.Slice(rowStart, Math.Min(rowBytes, data.Length - rowStart));
            int i = 0;
            while (i < row.Length)
            {
                // measure the repeat run at i (capped 1..128)
                int rep = 1;
                while (i + rep < row.Length && rep < 128 && row[i + rep] == row[i]) rep++;
                if (rep >= 2)
                {
                    // The header is 1-rep as a signed byte: rep 5 gives 0xFC, rep 128 gives 0x81.
                    o.WriteByte(unchecked((byte)(1 - rep)));
                    o.WriteByte(row[i]);
                    i += rep;
                    continue;
                }
                // literal run: stops before a byte that equals the next one
                int start = i;
                int len = 0;
                while (i < row.Length && len < 128 && (i + 1 >= row.Length || row[i + 1] != row[i])) { i++; len++; }
                if (len == 0) { i++; len = 1; }
                // A literal header is len-1, in the range 0..127.
                o.WriteByte((byte)(len - 1));
                o.Write(row.Slice(start, len));
            }
        }
        return o.ToArray();
    }

    /// <summary>Inverse horizontal differencing for 8-, 16- and 32-bit samples (wider samples
    /// via direct span reinterpretation).</summary>
    public static void UndoHorizontalPredictor(byte[] data, int width, int height, int samples, int bits, int rowBytes)
    {
        for (int y = 0; y < height; y++)
        {
            // Rows start at multiples of rowBytes, so row padding is left untouched.
            var row = data.AsSpan(y * rowBytes, rowBytes);
            switch (bits)
            {
                case 8:
                    // The first pixel has no left neighbour. Byte sums wrap modulo 256.
                    for (int p = samples; p < width * samples; p++) row[p] = (byte)(row[p] + row[p - samples]);
                    break;
                case 16:
                {
                    // Cast reads samples in host byte order, so the data must already be in host
                    // order.
                    var s = MemoryMarshal.Cast<byte, ushort>(row);
                    for (int p = samples; p < width * samples; p++) s[p] = (ushort)(s[p] + s[p - samples]);
                    break;
                }
                case 32:
                {
                    var s = MemoryMarshal.Cast<byte, uint>(row);
                    for (int p = samples; p < width * samples; p++) s[p] += s[p - samples];
                    break;
                }
            }
        }
    }

    /// <summary>Horizontal differencing (TIFF predictor 2): each sample replaced by the
    /// difference from its left neighbor, walking right→left so the source stays intact.
    /// 8- and 16-bit only.</summary>
    public static void ApplyHorizontalPredictor(byte[] data, int width, int height, int samples, int bits, int rowBytes)
    {
        // Sample widths other than 8 and 16 leave the rows unchanged here.
        for (int y = 0; y < height; y++)
        {
            var row = data.AsSpan(y * rowBytes, rowBytes);
            switch (bits)
            {
                case 8:
                    // Going right to left means each subtraction still sees the original left
                    // value.
                    for (int p = width * samples - 1; p >= samples; p--) row[p] = (byte)(row[p] - row[p - samples]);
                    break;
                case 16:
                {
                    var s = MemoryMarshal.Cast<byte, ushort>(row);
                    for (int p = width * samples - 1; p >= samples; p--) s[p] = (ushort)(s[p] - s[p - samples]);
                    break;
                }
            }
        }
    }

    /// <summary>Inverse floating-point predictor (TIFF predictor 3): undo the byte
    /// difference, then reassemble the byte planes (plane k holds each sample's byte k,
    /// most-significant first) into host-order sample bytes.</summary>
    public static void UndoFloatPredictor(byte[] data, int width, int height, int samples, int bytesPerSample, int rowBytes)
    {
        int pixels = width * samples;
        int stride = pixels * bytesPerSample;
        var planes = new byte[stride];
        for (int y = 0; y < height; y++)
        {
            // Only width*samples*bytesPerSample bytes of each row take part; padding up to
            // rowBytes is ignored.
            var row = data.AsSpan(y * rowBytes, stride);
            // The difference steps by samples across the whole byte stride, not per sample.
            for (int p = samples; p < stride; p++) row[p] = (byte)(row[p] + row[p - samples]);
            // The planes are copied aside because the reassembly below writes back into row.
            row.CopyTo(planes);
            for (int p = 0; p < pixels; p++)
                for (int k = 0; k < bytesPerSample; k++)
                {
                    // Plane 0 holds most-significant bytes. On a little-endian host, byte k of a
                    // 4-byte sample comes from plane 3-k.
                    int plane = BitConverter.IsLittleEndian ? bytesPerSample - 1 - k : k;
                    row[p * bytesPerSample + k] = planes[plane * pixels + p];
                }
        }
    }

    /// <summary>Encoder side of the floating-point predictor: gather each sample's bytes
    /// most-significant first into byte planes, then difference the whole stride
    /// right→left. The reader undoes both steps.</summary>
    public static void ApplyFloatPredictor(byte[] data, int width, int height, int samples, int bytesPerSample, int rowBytes)
    {
        int pixels = width * samples;
        int stride = pixels * bytesPerSample;
        var planes = new byte[stride];
        for (int y = 0; y < height; y++)
        {
            var row = data.AsSpan(y * rowBytes, stride);
            for (int p = 0; p < pixels; p++)
                for (int k = 0; k < bytesPerSample; k++)
                {
                    int plane = BitConverter.IsLittleEndian ? bytesPerSample - 1 - k : k;
                    planes[plane * pixels + p] = row[p * bytesPerSample + k];
                }
            // This runs right to left so each byte is differenced against its unmodified
            // neighbour.
            for (int p = stride - 1; p >= samples; p--) planes[p] = (byte)(planes[p] - planes[p - samples]);
            planes.CopyTo(row);
        }
    }

    /// <summary>
    /// Reads in host order whatever the file's byte order; callers swap first where needed.
    /// </summary>
    internal static ushort ReadUInt16(ReadOnlySpan<byte> b) =>
        BitConverter.IsLittleEndian ? BinaryPrimitives.ReadUInt16LittleEndian(b) : BinaryPrimitives.ReadUInt16BigEndian(b);

    /// <summary>
    /// TIFF LZW decoder with adaptive code width (9→12, grows when the next free code hits 2^bits−1),
    /// MSB-first codes.
    /// </summary>
    public static byte[] LzwDecode(byte[] raw, int expected)
    {
        // A stream that starts with a zero byte followed by an odd byte is taken as the old
        // LSB-first variant and refused.
        if (raw.Length >= 2 && raw[0] == 0 && (raw[1] & 1) != 0) throw new NotSupportedException(App.Text.StringTable.StringSlot578());
        if (expected == 0) return Array.Empty<byte>();
        var output = new byte[Math.Max(expected, 1)];
        int o = 0;
        // Each code keeps its prefix code, last byte, first byte and length, so a string can be
        // written back to front without recursion.
        var prefix = new int[4096]; var suffix = new byte[4096]; var length = new int[4096]; var first = new byte[4096];
        for (int i = 0; i < 256; i++) { suffix[i] = (byte)i; first[i] = (byte)i; length[i] = 1; prefix[i] = -1; }
        int codeBits = 9, free = 258, old = -1;
        long bitBuffer = 0; int bits = 0, p = 0;
        void FeedBits() { while (bits < codeBits && p < raw.Length) { bitBuffer = (bitBuffer << 8) | raw[p++]; bits += 8; } }
        while (true)
        {
            FeedBits();
            // Input that runs out without an EOI ends decoding normally.
            if (bits < codeBits) break;
            int code = (int)((bitBuffer >> (bits - codeBits)) & ((1 << codeBits) - 1));
            bits -= codeBits;
            if (code == 257) break; // EOI
            // Clear resets width and dictionary. old = -1 makes the next code add no entry.
            if (code == 256) { codeBits = 9; free = 258; old = -1; continue; } // clear
            int in_;
            if (code < free)
            {
                in_ = code;
                if (old >= 0 && free < 4096)
                {
                    prefix[free] = old; suffix[free] = first[code]; first[free] = first[old]; length[free] = length[old] + 1;
                    free++;
                }
            }
            else
            {
                // A code beyond the next free one, or one with no previous code, ends decoding
                // with the output so far.
                if (code != free || old < 0 || free >= 4096) break; // corrupt tail — stop with what we have
                // the KwKwK case: the new entry is old plus its own first byte
                prefix[free] = old; suffix[free] = first[old]; first[free] = first[old]; length[free] = length[old] + 1;
                in_ = free++;
            }
            var len = length[in_];
            // Data longer than expected grows the buffer; it is trimmed back at the end.
            if (o + len > output.Length) Array.Resize(ref output, Math.Max(output.Length * 2, o + len));
            for (int s = in_, k = len - 1; k >= 0; k--) { output[o + k] = suffix[s]; s = prefix[s]; }
            o += len;
            old = in_;
            // Widening comes one code early. When free reaches 511 the next code is read with 10
            // bits.
            if (free >= (1 << codeBits) - 1 && codeBits < 12) codeBits++;
        }
        // The result is always exactly expected bytes: short data is zero-padded and excess is cut
        // off.
        if (output.Length != expected && expected > 0) Array.Resize(ref output, expected);
        return output;
    }

    /// <summary>TIFF LZW encoder: 9→12 bit MSB-first codes, clear/EOI protocol; the
    /// dictionary is reset before it fills.</summary>
    public static byte[] LzwEncode(ReadOnlySpan<byte> data)
    {
        var w = new BitWriter();
        // The key is prefix code × 256 + next byte. Codes stay below 4096, so the key fits in an
        // int.
        var dict = new Dictionary<int, int>(4096);
        int codeBits = 9, free = 258;
        // Every stream opens with a clear code.
        w.WriteBits(256, codeBits);
        // Empty input gives just clear and EOI.
        if (data.Length == 0) { w.WriteBits(257, codeBits); return w.Finish(); }
        int cur = data[0];
        for (int i = 1; i < data.Length; i++)
        {
            int b = data[i];
            int key = (cur << 8) | b;
            if (dict.TryGetValue(key, out int found)) { cur = found; continue; }
            w.WriteBits(cur, codeBits);
            dict[key] = free++;
            // The reset at 4094 keeps codes within 12 bits. The clear itself is written at the
            // current width.
            if (free >= 4094) { w.WriteBits(256, codeBits); dict.Clear(); codeBits = 9; free = 258; }
            else if (free > (1 << codeBits) - 1) codeBits++;
            cur = b;
        }
        w.WriteBits(cur, codeBits);
        // The decoder adds an entry for this last code, so free is bumped to keep EOI at the width
        // the decoder expects.
        free++;
        if (free > (1 << codeBits) - 1 && codeBits < 12) codeBits++; // mirror the decoder's widening
        w.WriteBits(257, codeBits);
        return w.Finish();
    }

    /// <summary>Byte-swap fixed-width elements in place (TIFF byte-order translation).</summary>
    internal static void ReverseChunks(byte[] c, int p, int n)
    {
        // Only whole p-byte chunks within the first n bytes are reversed; a partial trailing chunk
        // is left as is.
        for (int j = 0; j + p <= n; j += p) Array.Reverse(c, j, p);
    }

    /// <summary>MSB-first TIFF bit writer with a running bit buffer.</summary>
    private sealed class BitWriter
    {
        private readonly System.IO.MemoryStream output = new();
        private long buffer;
        private int bitCount;

        public void WriteBits(int code, int bits)
        {
            // code must fit in bits; any higher bits would spill into earlier output.
            buffer = (buffer << bits) | (uint)code;
            bitCount += bits;
            while (bitCount >= 8)
            {
                output.WriteByte((byte)(buffer >> (bitCount - 8)));
                bitCount -= 8;
            }
            // Only the bits not yet written are kept, so the long never overflows.
            buffer &= (1L << bitCount) - 1;
        }

        public byte[] Finish()
        {
            // The last partial byte is padded with zero bits on the low side.
            if (bitCount > 0) { output.WriteByte((byte)(buffer << (8 - bitCount))); bitCount = 0; }
            return output.ToArray();
        }
    }
}
