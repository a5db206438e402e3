namespace JalteTia.Geo.Projections;

/// <summary>A geographic coordinate system: its own coordinates are longitude (x) and
/// latitude (y) in degrees.</summary>
public sealed class GeographicSystem(int epsg, string name, GeodeticDatum datum, string group)
    : CoordinateSystem(epsg, name, datum, group)
{
    public override bool IsGeographic => true;

    /// <summary>
    /// Own x is longitude and y is latitude, while the result is latitude first, so the pair is
    /// swapped as well as turned to radians.
    /// </summary>
    public override (double x, double y) ToGeographic(double x, double y) => (y * Math.PI / 180, x * Math.PI / 180);

    /// <summary>
    /// Swaps back: the result is x as longitude, y as latitude, in degrees.
    /// </summary>
    public override (double latitude, double longitude) FromGeographic(double lat, double lon) => (lon * 180 / Math.PI, lat * 180 / Math.PI);
}
