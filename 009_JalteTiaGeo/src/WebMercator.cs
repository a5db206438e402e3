namespace JalteTia.Geo;

/// <summary>
/// Web-Mercator tile math shared by every tile provider. The world at zoom <c>z</c> is a
/// <c>256·2ᶻ</c>-pixel square; tiles are 256 px.
/// </summary>
public static class WebMercator
{
    public const int TileSize = 256;

    /// <summary>Latitude where the Mercator projection is cut off; everything beyond clamps here.</summary>
    public const double MaxLatitude = 85.05112877980659;

    /// <summary>World size in pixels at a (possibly fractional) <paramref name="zoom"/>.</summary>
    public static double WorldSize(double zoom)
    {
        // At zoom 0 this is 256 px; at zoom 3 it is 2048 px, eight tiles across.
        return TileSize * Math.Pow(2, zoom);
    }

    /// <summary>WGS-84 lon/lat → world pixel (y grows southwards, as tile y does).</summary>
    public static (double X, double Y) ToPixel(double lat, double lon, double zoom)
    {
        double world = WorldSize(zoom);
        double latRad = Math.Clamp(lat, -MaxLatitude, MaxLatitude) * Math.PI / 180;
        double x = (lon + 180) / 360 * world;
        // At the clamped latitude this gives y = 0 at the top and y = world at the bottom, which
        // is what makes the world square.
        double y = (0.5 - Math.Log(Math.Tan(Math.PI / 4 + latRad / 2)) / (2 * Math.PI)) * world;
        return (x, y);
    }

    /// <summary>World pixel → WGS-84 lon/lat.</summary>
    public static (double Lat, double Lon) FromPixel(double x, double y, double zoom)
    {
        double world = WorldSize(zoom);
        double lon = x / world * 360 - 180;
        double n = Math.PI * (1 - 2 * y / world);
        // Inverse of the formula in ToPixel; y outside [0, world] still returns a latitude beyond
        // the clamp.
        double lat = Math.Atan(Math.Sinh(n)) * 180 / Math.PI;
        return (lat, lon);
    }

    /// <summary>
    /// Every tile index (<c>x</c> wraps around the antimeridian; <c>y</c> is only emitted when it
    /// exists) covering the pixel box <c>[x0,x1] × [y0,y1]</c>. <paramref name="margin"/> adds that
    /// many extra tiles on every side of the box.
    /// </summary>
    public static IEnumerable<(int X, int Y)> TilesCovering(double x0, double y0, double x1, double y1, int z, int margin = 0)
    {
        // Number of tiles per axis at this zoom, e.g. 8 at z = 3.
        int size = 1 << z;
        // Min/Max accept the corners in either order; a pixel exactly on a tile edge belongs to
        // the tile starting there.
        int firstCol = (int)Math.Floor(Math.Min(x0, x1) / TileSize) - margin;
        int lastCol = (int)Math.Floor(Math.Max(x0, x1) / TileSize) + margin;
        // Rows are clamped instead of wrapped, because nothing lies beyond the poles; a box
        // entirely outside the world yields no tiles.
        int firstRow = Math.Max((int)Math.Floor(Math.Min(y0, y1) / TileSize) - margin, 0);
        int lastRow = Math.Min((int)Math.Floor(Math.Max(y0, y1) / TileSize) + margin, size - 1);

        for (int row = firstRow; row <= lastRow; row++)
        {
            for (int col = firstCol; col <= lastCol; col++)
            {
                // Double modulo keeps negative columns in range: with size 4, column -1 maps to
                // (-1 % 4 + 4) % 4 = 3, wrapping across the antimeridian.
                yield return ((col % size + size) % size, row);
            }
        }
    }
}
