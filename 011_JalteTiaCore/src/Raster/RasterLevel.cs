using System.Runtime.CompilerServices;

namespace JalteTia.Core.Raster;

/// <summary>The shape of one level of a raster's pyramid.</summary>
/// <param name="Width">Pixels across.</param>
/// <param name="Height">Pixels down.</param>
/// <param name="BlockWidth">The pixel width of one block as it's stored on disk — a tile, a strip, or the whole level
/// when it's a single block — as distinct from how much of it lies inside the image, which at the right edge and
/// bottom is less.</param>
/// <param name="BlockHeight">See <paramref name="BlockWidth"/>.</param>
public sealed record RasterLevel(int Width, int Height, int BlockWidth, int BlockHeight)
{
    /// <summary>How much this level is shrunk against the full resolution it's downsampled from —
    /// <paramref name="fullWidth"/> being the pixel width of level 0.</summary>
    public double Scale(int fullWidth) => (double)fullWidth / Math.Max(1, Width);
}

/// <summary>How a band's values are scaled to a byte on the way to the screen.</summary>
/// <param name="Min">The low end of the scaled range, per band.</param>
/// <param name="Max">The high end of the scaled range, per band.</param>
public sealed record RasterDisplayRange(double[] Min, double[] Max)
{
    /// <summary>One value scaled into the 0–255 range, clamped to it rather than proportionally extended at either end.
    /// A degenerate range — a constant band — comes out as zero rather than dividing to anything else.</summary>
    public double Scale(int band, double value)
    {
        // A band past the last range reuses the last one, so a single-range setting applies to
        // every band.
        var b = Math.Min(band, Min.Length - 1);
        var range = Max[b] - Min[b];
        // A range of zero or less gives 0 rather than dividing by it; e.g. Min 100, Max 200, value
        // 150 gives 127.5.
        return range <= 0 ? 0 : Math.Clamp((value - Min[b]) / range * 255, 0, 255);
    }
}
