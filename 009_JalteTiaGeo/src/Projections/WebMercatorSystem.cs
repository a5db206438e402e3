namespace JalteTia.Geo.Projections;

/// <summary>Spherical Web Mercator (EPSG:3857, "WGS 84 / Pseudo-Mercator").  WGS 84
/// datum, but the projection uses spherical formulas on a sphere of the WGS 84
/// semi-major axis (6378137 m).</summary>
public sealed class WebMercatorSystem : CoordinateSystem
{
    // The WGS 84 semi-major axis.
    public const double Radius = 6378137;

    // The latitude at which the projected map becomes square; latitudes beyond it are
    // clamped.
    public static readonly double MaxLatitude = Math.Atan(Math.Sinh(Math.PI));

    public WebMercatorSystem() : base(3857, "WGS 84 / Pseudo-Mercator", GeodeticDatum.Wgs84, "Web Mercator")
    {
    }

    public override bool IsGeographic => false;

    /// <summary>
    /// Inverse of the spherical formula below: latitude from y by the Gudermannian, longitude as x
    /// divided by the radius, both in radians.
    /// </summary>
    public override (double x, double y) ToGeographic(double x, double y) =>
        (Math.PI / 2 - 2 * Math.Atan(Math.Exp(-y / Radius)), x / Radius);

    public override (double latitude, double longitude) FromGeographic(double lat, double lon)
    {
        // Clamping keeps the tangent finite near the poles, so y stays within about ±20 037 508 m,
        // the same as the x range.
        var clamped = Math.Clamp(lat, -MaxLatitude, MaxLatitude);
        return (Radius * lon, Radius * Math.Log(Math.Tan(Math.PI / 4 + clamped / 2)));
    }
}
