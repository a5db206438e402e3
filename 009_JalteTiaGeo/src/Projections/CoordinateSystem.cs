using System.Text.RegularExpressions;

namespace JalteTia.Geo.Projections;

/// <summary>A coordinate system, together with its geodetic datum and its relationship to
/// geographic (latitude/longitude) coordinates.  Pure mathematics, no state.</summary>
public abstract class CoordinateSystem
{
    /// <summary>
    /// Subclasses must produce radians from ToGeographic and take radians in FromGeographic;
    /// ToLatLong and FromLatLong do the degree conversions.
    /// </summary>
    private readonly string? name;
    private readonly int epsg;
    private readonly GeodeticDatum datum;

    protected CoordinateSystem(int epsg, string name, GeodeticDatum datum, string group)
    {
        this.epsg = epsg;
        this.name = name;
        this.datum = datum;
        Group = group;
    }

    /// <summary>The EPSG dataset's numbering.</summary>
    public int Epsg => epsg;

    public string? Name => name;

    public string? CatalogName { get; init; }

    public GeodeticDatum? Datum => datum;

    public string Group { get; }

    public bool Deprecated { get; init; }

    public string? Note { get; init; }

    /// <summary>True of a geographic (latitude and longitude) system, False of a projected
    /// (eastings and northings) one.</summary>
    public abstract bool IsGeographic { get; }

    public string Unit => IsGeographic ? "degrees" : "metres";

    /// <summary>``EPSG:31982``, as a GIS shows the system.</summary>
    public string Code => $"EPSG:{Epsg}";

    /// <summary>Converts a coordinate of this system to latitude and longitude, in degrees,
    /// with respect to SIRGAS 2000 and without making any vertical adjustment.  The opposite
    /// of <see cref="FromLatLong"/>.</summary>
    public (double latitude, double longitude) ToLatLong(double x, double y)
    {
        // Radians on the system's own datum are shifted to SIRGAS 2000 before turning into
        // degrees.
        var (raw_latitude, raw_longitude) = ToGeographic(x, y);
        var (latitude, longitude) = datum.ToSirgas(raw_latitude, raw_longitude);
        return (latitude * 180 / Math.PI, longitude * 180 / Math.PI);
    }

    /// <summary>Converts latitude and longitude, in decimal degrees with respect to
    /// SIRGAS 2000 and without making any vertical adjustment, to a coordinate of this
    /// system.  The opposite of <see cref="ToLatLong"/>.</summary>
    public (double x, double y) FromLatLong(double latDegrees, double lonDegrees)
    {
        // The reverse order: degrees to radians, shift off SIRGAS 2000, then project.
        var (lat, lon) = datum.FromSirgas(latDegrees * Math.PI / 180, lonDegrees * Math.PI / 180);
        return FromGeographic(lat, lon);
    }

    /// <summary>The bearing of true north at a point relative to the grid's own north; zero
    /// unless the system says otherwise.</summary>
    public virtual double TrueNorthBearing(double x, double y) => 0;

    /// <summary>Converts the system's own coordinate to geographic coordinates on the
    /// system's datum.</summary>
    /// <returns>Latitude and longitude, in that order, in radians.</returns>
    public abstract (double x, double y) ToGeographic(double x, double y);

    /// <summary>Converts geographic coordinates on the system's datum, latitude and
    /// longitude in radians, to the system's own coordinate.</summary>
    /// <returns>The system's own ``x`` and ``y``.</returns>
    public abstract (double latitude, double longitude) FromGeographic(double lat, double lon);

    public override string ToString() => $"{name} ({Code})";
}
