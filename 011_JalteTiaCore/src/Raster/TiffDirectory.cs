/*
 * Holds the decoded layout of one IFD: the raw entries it was built from, plus tag values that
 * code in this assembly assigns through internal setters. The computed members turn those values
 * into block counts, the alpha sample index, a compression display name and a support verdict.
 * Unsupported runs its checks in a fixed order and returns the first failing reason, or null once
 * every check passes. Nothing here reads Entries, so the typed properties must be filled in before
 * the derived members mean anything.
 */
namespace JalteTia.Core.Raster;

using System;
using System.Collections.Generic;
using System.Globalization;
using TiffIfd;


/// <summary>The decoded tile layout of one IFD — the contract the writer produces and the
/// extractor consumes. Layouts that cannot be read are reported through
/// <see cref="Unsupported"/>.</summary>
public sealed class TiffDirectory
{
    /// <summary>
    /// Entries is the dictionary passed in, held by reference, not copied.
    /// </summary>
    internal TiffDirectory(Dictionary<ushort, IfdEntry> raw) => Entries = raw;

    internal Dictionary<ushort, IfdEntry> Entries { get; }
    public int Index { get; internal set; }
    public int Width { get; internal set; }
    public int Height { get; internal set; }
    /// <summary>
    /// Defaults of 1 here and below apply when a value is never assigned, and Unsupported tests
    /// against them.
    /// </summary>
    public int BitsPerSample { get; internal set; } = 1;
    public int SamplesPerPixel { get; internal set; } = 1;
    public int Compression { get; internal set; } = 1;
    public int Photometric { get; internal set; } = 1;
    public int Planar { get; internal set; } = 1;
    public int Predictor { get; internal set; } = 1;
    public int SampleFormat { get; internal set; } = 1;
    /// <summary>NewSubfileType bits: 1 = reduced-resolution (a pyramid overview), 4 = transparency mask.</summary>
    public int SubfileType { get; internal set; }
    /// <summary>
    /// IsReduced and IsMask test separate bits, so one directory can be both.
    /// </summary>
    public bool IsReduced => (SubfileType & 0x1) != 0;
    public bool IsMask => (SubfileType & 0x4) != 0;
    public bool IsTiled { get; internal set; }
    public int BlockWidth { get; internal set; }
    public int BlockHeight { get; internal set; }
    public long[] Offsets { get; internal set; } = Array.Empty<long>();
    public long[] ByteCounts { get; internal set; } = Array.Empty<long>();
    public int[] ExtraSamples { get; internal set; } = Array.Empty<int>();
    public ushort[]? ColorMap { get; internal set; }
    public byte[]? JpegTables { get; internal set; }
    public double? NoData { get; internal set; }

    /// <summary>GDALMetadata — opaque XML, kept verbatim.</summary>
    public string? GdalMetadata { get; internal set; }

    public double[] PixelScale { get; internal set; } = Array.Empty<double>();
    public double[] Tiepoints { get; internal set; } = Array.Empty<double>();
    public double[] ModelTransformation { get; internal set; } = Array.Empty<double>();
    public ushort[] GeoKeys { get; internal set; } = Array.Empty<ushort>();
    public double[] GeoDoubles { get; internal set; } = Array.Empty<double>();
    public string GeoAscii { get; internal set; } = string.Empty;
    public bool HasGeoKeys => GeoKeys.Length >= 4;

    /// <summary>
    /// Ceiling division: Width 1000 with BlockWidth 256 gives 1255 / 256 = 4 blocks. Math.Max only
    /// stops a division by zero when the block size is unset.
    /// </summary>
    public int BlocksAcross => (Width + BlockWidth - 1) / Math.Max(1, BlockWidth);
    public int BlocksDown => (Height + BlockHeight - 1) / Math.Max(1, BlockHeight);

    /// <summary>Extra samples consumed as alpha (per TIFF ExtraSamples: unassociated (2) or
    /// associated (1)). -1 when none.</summary>
    public int AlphaSample
    {
        get
        {
            // The first extra sample marked 1 or 2 wins. Extra samples sit at the end of the
            // pixel, so SamplesPerPixel 4 with ExtraSamples [2] gives index 4 - 1 + 0 = 3.
            for (int i = 0; i < ExtraSamples.Length; i++)
                if (ExtraSamples[i] is 1 or 2) return SamplesPerPixel - ExtraSamples.Length + i;
            // an unspecified extra sample after RGB or gray color samples is taken as alpha
            if (ExtraSamples.Length > 0)
            {
                // Example: Photometric 2 with SamplesPerPixel 4 and ExtraSamples [0] leaves 3
                // color samples, so sample 3 is returned as alpha.
                int color = SamplesPerPixel - ExtraSamples.Length;
                if ((Photometric == 2 && color == 3) || (Photometric is 0 or 1 && color == 1)) return color;
            }
            return -1;
        }
    }

    /// <summary>
    /// Counts as associated if any extra sample is 1, even when a 2 appears earlier.
    /// </summary>
    public bool AssociatedAlpha => ExtraSamples.Length > 0 && Array.IndexOf(ExtraSamples, 1) >= 0;

    /// <summary>Color samples (alpha excluded).</summary>
    public int ColorSamples => Math.Max(1, SamplesPerPixel - ExtraSamples.Length);

    /// <summary>
    /// Codes 6 and 7 share one name, as do 8 and 32946. Any other code gets a generic label
    /// followed by its number in invariant culture.
    /// </summary>
    public string CompressionName => Compression switch
    {
        1 => App.Text.StringTable.StringSlot584(),
        5 => App.Text.StringTable.StringSlot585(),
        7 or 6 => App.Text.StringTable.StringSlot586(),
        8 or 32946 => App.Text.StringTable.StringSlot587(),
        32773 => App.Text.StringTable.StringSlot588(),
        34887 => App.Text.StringTable.StringSlot589(),
        50000 => App.Text.StringTable.StringSlot590(),
        50001 => App.Text.StringTable.StringSlot591(),
        _ => App.Text.StringTable.StringSlot592() + Compression.ToString(CultureInfo.InvariantCulture)
    };

    /// <summary>Null when the layout is supported; otherwise the rejection reason.</summary>
    public string? Unsupported
    {
        get
        {
            if (Width <= 0 || Height <= 0) return App.Text.StringTable.StringSlot593();
            // Codes 6, 34887, 50000 and 50001 have names above but are rejected here.
            if (Compression is not (1 or 5 or 7 or 8 or 32773 or 32946))
                return App.Text.StringTable.StringSlot594() + CompressionName + App.Text.StringTable.StringSlot595();
            if (Compression == 7 && BitsPerSample != 8) return App.Text.StringTable.StringSlot596();
            // 32-bit samples need SampleFormat 3. 16-bit samples pass with any format.
            if (BitsPerSample is not (1 or 2 or 4 or 8 or 16 or 32)
                || (BitsPerSample == 32 && SampleFormat != 3))
                return BitsPerSample.ToString(CultureInfo.InvariantCulture) + App.Text.StringTable.StringSlot597();
            // bilevel/palette data must carry a polarity or palette; deeper images must be a
            // known photometric
            if (BitsPerSample < 8
                && Photometric is not (0 or 1 or 3)
                && !IsMask) return App.Text.StringTable.StringSlot598();
            // Mask directories skip both photometric checks.
            if (Photometric is not (0 or 1 or 2 or 3 or 6) && !IsMask)
                return App.Text.StringTable.StringSlot599() + Photometric.ToString(CultureInfo.InvariantCulture) + App.Text.StringTable.StringSlot600();
            // YCbCr is only accepted together with JPEG compression
            if (Photometric == 6 && Compression != 7) return App.Text.StringTable.StringSlot601();
            if (Photometric == 3 && ColorMap == null) return App.Text.StringTable.StringSlot602();
            // Each offset must have a matching byte count.
            if (Offsets.Length == 0 || Offsets.Length != ByteCounts.Length) return App.Text.StringTable.StringSlot603();
            // With Planar 2 every sample has its own set of blocks. For 1000 x 600 in 256-pixel
            // blocks that is 4 x 3 = 12 blocks, times 3 samples gives 36. Fewer offsets are
            // rejected, while extra offsets pass.
            long tiles = (long)BlocksAcross * BlocksDown * (Planar == 2 ? SamplesPerPixel : 1);
            return Offsets.Length < tiles ? App.Text.StringTable.StringSlot604() : null;
        }
    }
}
