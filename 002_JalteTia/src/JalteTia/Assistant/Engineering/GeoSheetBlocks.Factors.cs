using JalteTia.Geo.Projections;

namespace JalteTia.Assistant.Engineering;

/// <summary>The north block's figures of a Transverse Mercator point.</summary>
internal static class TransverseMercatorFactors
{
    // GRS80 (SIRGAS 2000), to which the drawings' systems belong.
    private const double A = 6378137, E2 = 0.00669438002290;

    /// <summary>
    /// The meridian convergence (radians) and the point scale factor at a latitude and longitude
    /// (radians): the factor is the grid length of a short step along the meridian over its length
    /// on the ellipsoid.
    /// </summary>
    public static (double Convergence, double K) Factors(this TransverseMercator p, double lat, double lon)
    {
        const double step = 1e-6;
        var (x0, y0) = p.Forward(lat - step / 2, lon);
        var (x1, y1) = p.Forward(lat + step / 2, lon);
        double s = Math.Sin(lat), m = A * (1 - E2) / Math.Pow(1 - E2 * s * s, 1.5);
        return (p.TrueNorthBearing(lat, lon), Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0)) / (m * step));
    }
}
