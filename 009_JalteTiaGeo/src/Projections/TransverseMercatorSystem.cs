/*
 * Adapts a TransverseMercator projection to the CoordinateSystem contract: grid-to-geographic
 * calls go to its Inverse and geographic-to-grid calls to its Forward, both in radians, while the
 * base class adds the datum shift and the degree conversion around them. The static Utm factory
 * builds one zone's system, deriving the central meridian from the zone number.
 */
namespace JalteTia.Geo.Projections;

/// <summary>A projected coordinate system on the Transverse Mercator.</summary>
public sealed class TransverseMercatorSystem : CoordinateSystem
{
    public TransverseMercator Projection { get; }

    public TransverseMercatorSystem(int epsg, string name, GeodeticDatum datum, string group, TransverseMercator projection)
        : base(epsg, name, datum, group)
    {
        Projection = projection;
    }

    public override bool IsGeographic => false;

    /// <summary>
    /// Returns latitude then longitude in radians, which is the order the base ToLatLong expects
    /// before it applies the datum shift.
    /// </summary>
    public override (double x, double y) ToGeographic(double x, double y) => Projection.Inverse(x, y);

    public override (double latitude, double longitude) FromGeographic(double lat, double lon) => Projection.Forward(lat, lon);

    /// <summary>
    /// The grid point is inverted first because the projection computes the bearing from latitude
    /// and longitude, not from eastings and northings.
    /// </summary>
    public override double TrueNorthBearing(double x, double y)
    {
        var (lat, lon) = Projection.Inverse(x, y);
        return Projection.TrueNorthBearing(lat, lon);
    }

    /// <summary>A Universal Transverse Mercator system for one zone, with its false northing
    /// set for the hemisphere when south.</summary>
    public static TransverseMercatorSystem Utm(int epsg, string datumName, GeodeticDatum datum,
                                               string group, int zone, bool south, string? note = null,
                                               bool deprecated = false, string? catalogName = null) =>
        new TransverseMercatorSystem(epsg, $"{datumName} UTM zone {zone}{(south ? "S" : "N")}", datum, group,
                                     new TransverseMercator(datum.Ellipsoid, -183 + 6 * zone, 0.9996, 500000,
                                                            south ? 10000000 : 0))
        {
            Note = note, Deprecated = deprecated, CatalogName = catalogName
        };
}
