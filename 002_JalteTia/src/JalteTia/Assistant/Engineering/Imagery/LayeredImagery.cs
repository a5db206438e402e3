/*
 * Combines two imagery sources into one raster. The top source is rendered first. When a fallback
 * exists and the top covers less than 99.9% of the grid, the fallback is rendered on the same grid
 * and fills the top's transparent pixels. Coverage is then recounted from the merged alpha.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using JalteTia.Geo;
using JalteTia.Geo.Raster;

namespace JalteTia.Assistant.Engineering.Imagery;

/// <summary>
/// Composite source: renders the top source first, then fills in the
/// pixels it has no data for with the fallback source.
/// Respects <see cref="GeoRaster.Coverage"/>.
/// </summary>
public sealed class LayeredImagery : IImagerySource
{
    private readonly IImagerySource _top;
    private readonly IImagerySource? _fallback;

    public LayeredImagery(IImagerySource top, IImagerySource? fallback)
    {
        _top = top;
        _fallback = fallback;
    }

    public string Name => _fallback is null ? _top.Name : _top.Name + " + " + _fallback.Name;

    public string Attribution => _fallback is null
        ? _top.Attribution
        : _top.Attribution + "; " + _fallback.Attribution;

    public async Task<GeoRaster> RenderAsync(GeoToLatLong toLatLong, RasterGrid grid,
        CancellationToken ct = default)
    {
        var top = await _top.RenderAsync(toLatLong, grid, ct).ConfigureAwait(false);
        // A coverage of at least 0.999 counts as full, so the second render is skipped.
        if (_fallback is null || top.Coverage >= 0.999) return top;

        var under = await _fallback.RenderAsync(toLatLong, grid, ct).ConfigureAwait(false);

        // Fallback only where top is transparent.
        var rgba = (byte[])top.Rgba.Clone();
        long covered = 0;
        // Each pixel is four RGBA bytes with alpha at offset 3. Alpha below 128 counts as empty.
        for (int o = 0; o < rgba.Length; o += 4)
        {
            // For example, a top alpha of 40 and a fallback alpha of 255 takes all four fallback
            // bytes.
            if (rgba[o + 3] < 128 && under.Rgba[o + 3] >= 128)
                Buffer.BlockCopy(under.Rgba, o, rgba, o, 4);
            if (rgba[o + 3] >= 128) covered++;
        }

        // With 3 of 4 pixels opaque, Coverage is 0.75. Math.Max stops an empty buffer from
        // dividing by zero.
        return new GeoRaster(grid, rgba)
        {
            Source = top.Coverage > 0 ? Name : under.Source,
            Attribution = top.Coverage > 0 ? Attribution : under.Attribution,
            Zoom = under.Zoom,
            SourceMetersPerPixel = top.Coverage > 0 ? top.SourceMetersPerPixel : under.SourceMetersPerPixel,
            Coverage = (double)covered / Math.Max(1, rgba.Length / 4),
            TilesLoaded = under.TilesLoaded,
            TilesFailed = under.TilesFailed,
            Error = under.Error
        };
    }
}
