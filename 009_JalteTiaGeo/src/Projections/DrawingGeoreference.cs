using JalteTia.Core.Geometry;
using JalteTia.Core.Model;

namespace JalteTia.Geo.Projections;

/// <summary>
/// The link between drawing coordinates and a coordinate system, as a drawing's
/// <see cref="GeoLocation"/> stores it: the design point sits at the reference point of the
/// system, the drawing is turned by the north angle and scaled by the horizontal unit scale.
/// </summary>
public sealed class DrawingGeoreference
{
    private readonly double cos, sin, scale;

    private DrawingGeoreference(GeoLocation location, CoordinateSystem system)
    {
        Location = location;
        System = system;
        (sin, cos) = Math.SinCos(location.NorthAngle);
        scale = location.HorizontalUnitScale == 0 ? 1 : location.HorizontalUnitScale;
    }

    public GeoLocation Location { get; }

    public CoordinateSystem System { get; }

    /// <summary>The georeference of a location, or null when its system is not known.</summary>
    public static DrawingGeoreference? Create(GeoLocation location) =>
        CoordinateSystems.Resolve(location) is { } system ? new DrawingGeoreference(location, system) : null;

    /// <summary>A location that puts the design point at a latitude and longitude of a system,
    /// with north turned by an angle (radians from the drawing's +Y).</summary>
    public static GeoLocation Locate(CoordinateSystem system, Vector3d designPoint, double latitude, double longitude,
        double northAngle, GeoCoordinateKind kind, int units, double elevation, int? timeZone)
    {
        var (x, y) = system.FromLatLong(latitude, longitude);
        return new GeoLocation
        {
            CoordinateSystem = system.Code,
            Epsg = system.Epsg,
            Kind = kind,
            DesignPoint = designPoint,
            ReferencePoint = new Vector3d(x, y, elevation),
            HorizontalUnits = units,
            VerticalUnits = units,
            Latitude = latitude,
            Longitude = longitude,
            TimeZone = timeZone ?? -3000,
        }.WithNorthAngle(northAngle);
    }

    /// <summary>A drawing point in the system's coordinates.</summary>
    public (double X, double Y) ToSystem(Vector3d point)
    {
        double dx = (point.X - Location.DesignPoint.X) * scale, dy = (point.Y - Location.DesignPoint.Y) * scale;
        return (Location.ReferencePoint.X + dx * cos - dy * sin, Location.ReferencePoint.Y + dx * sin + dy * cos);
    }

    /// <summary>A point of the system in drawing coordinates.</summary>
    public Vector3d FromSystem(double x, double y)
    {
        double dx = x - Location.ReferencePoint.X, dy = y - Location.ReferencePoint.Y;
        return new Vector3d(Location.DesignPoint.X + (dx * cos + dy * sin) / scale,
                            Location.DesignPoint.Y + (-dx * sin + dy * cos) / scale);
    }

    /// <summary>A drawing point as SIRGAS 2000 latitude and longitude (degrees).</summary>
    public (double Latitude, double Longitude) ToLatLong(Vector3d point)
    {
        var (x, y) = ToSystem(point);
        return System.ToLatLong(x, y);
    }

    /// <summary>SIRGAS 2000 latitude and longitude (degrees) in drawing coordinates.</summary>
    public Vector3d FromLatLong(double latitude, double longitude)
    {
        var (x, y) = System.FromLatLong(latitude, longitude);
        return FromSystem(x, y);
    }

    /// <summary>The location moved to a new design point (keeping its place on the ground) and
    /// turned to a new north angle.</summary>
    public GeoLocation Reorient(Vector3d point, double northAngle)
    {
        var (x, y) = ToSystem(point);
        var (latitude, longitude) = System.ToLatLong(x, y);
        return (Location with
        {
            DesignPoint = point,
            ReferencePoint = new Vector3d(x, y, Location.ReferencePoint.Z),
            Latitude = latitude,
            Longitude = longitude,
        }).WithNorthAngle(northAngle);
    }
}
