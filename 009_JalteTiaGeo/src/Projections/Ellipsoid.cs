using System;

namespace JalteTia.Geo.Projections;

/// <summary>
/// A reference ellipsoid: its equatorial semi-axis (<see cref="SemiMajorAxis"/>) and
/// inverse flattening (<see cref="InverseFlattening"/>). The remaining
/// quantities — flattening, the squared and plain eccentricity — are
/// derived.
/// </summary>
public sealed record Ellipsoid(string Name, double SemiMajorAxis, double InverseFlattening)
{
    /// <summary>
    /// Zero or negative inverse flattening is not rejected; zero gives infinite flattening.
    /// </summary>
    public double Flattening => 1.0 / InverseFlattening;

    /// <summary>
    /// e² = f(2 − f); for GRS80, f ≈ 0.00335281 gives e² ≈ 0.00669438.
    /// </summary>
    public double EccentricitySquared => Flattening * (2.0 - Flattening);

    public double Eccentricity => Math.Sqrt(EccentricitySquared);

    /// <summary>
    /// Geographic (radians) to geocentric Cartesian coordinates on this ellipsoid.
    /// </summary>
    public (double X, double Y, double Z) ToGeocentric(double lat, double lon, double h = 0)
    {
        var (sinLat, cosLat) = Math.SinCos(lat);
        // Prime vertical radius of curvature N; it equals the semi-major axis at the equator and
        // grows toward the poles.
        double n = SemiMajorAxis / Math.Sqrt(1.0 - EccentricitySquared * sinLat * sinLat);
        // The Z term uses N(1 − e²), not N, because the meridian section is flattened.
        return ((n + h) * cosLat * Math.Cos(lon),
                (n + h) * cosLat * Math.Sin(lon),
                (n * (1.0 - EccentricitySquared) + h) * sinLat);
    }

    /// <summary>
    /// Geocentric Cartesian coordinates to geographic (radians) and ellipsoidal
    /// height, iterating the latitude until it settles.
    /// </summary>
    public (double Lat, double Lon, double H) FromGeocentric(double x, double y, double z)
    {
        double lon = Math.Atan2(y, x);
        double p = Math.Sqrt(x * x + y * y);
        // The starting latitude assumes zero height, so the first pass is already close for points
        // near the surface.
        double lat = Math.Atan2(z, p * (1.0 - EccentricitySquared));
        double h = 0;
        // At most ten passes; if they run out, the last latitude is returned without error.
        for (int i = 0; i < 10; i++)
        {
            double sinLat = Math.Sin(lat);
            double n = SemiMajorAxis / Math.Sqrt(1.0 - EccentricitySquared * sinLat * sinLat);
            // Height from p / cos(lat) loses precision near the poles, where cos(lat) approaches
            // zero.
            h = p / Math.Cos(lat) - n;
            double next = Math.Atan2(z, p * (1.0 - EccentricitySquared * n / (n + h)));
            // Convergence is tested before assigning, so the returned latitude is always the newer
            // estimate.
            bool converged = Math.Abs(next - lat) < 1e-14;
            lat = next;
            if (converged)
                break;
        }
        return (lat, lon, h);
    }

    /// <summary>
    /// GRS80 — the geocentric ellipsoid underlying SIRGAS 2000.
    /// </summary>
    public static readonly Ellipsoid Grs80 = new("GRS80", 6_378_137.0, 298.257222101);

    /// <summary>
    /// WGS84 — the GPS ellipsoid. Flattened to 1/298.257223563 in the
    /// WGS84 specification, while GRS80 (above) uses 1/298.257222101.
    /// </summary>
    public static readonly Ellipsoid Wgs84 = new("WGS84", 6_378_137.0, 298.257223563);

    /// <summary>
    /// GRS67 (Geodetic Reference System 1967). Equatorial radius
    /// 6,378,160.0, 1/f = 298.247167427.
    /// </summary>
    public static readonly Ellipsoid Grs67 = new("GRS67", 6_378_160.0, 298.247167427);

    /// <summary>
    /// GRS67 with the flattening denominator rounded to exactly 298.25 — the
    /// ellipsoid SAD69 is realised on. Distinct from the GRS67 above only in
    /// the flattening.
    /// </summary>
    public static readonly Ellipsoid Grs67Modified = new("GRS-67 modificado", 6_378_160.0, 298.25);

    /// <summary>
    /// Hayford 1924 / International 1924 — the ellipsoid Corrego Alegre 1961
    /// is defined on. Equatorial radius 6,378,388.0, 1/f = 297 exactly.
    /// </summary>
    public static readonly Ellipsoid International1924 = new("International 1924", 6_378_388.0, 297.0);
}
