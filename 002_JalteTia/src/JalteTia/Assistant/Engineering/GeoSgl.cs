using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Geo.Points;
using JalteTia.Geo.Projections;
using JalteTia.Geo.Sgl;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// SGL helpers: drawing plane ↔ geographic (degrees) converters and the SGL area
/// of parcels traced with Geo.
/// </summary>
public static class GeoSgl
{
    /// <summary>Label of the figures computed in the plane of the UTM projection.</summary>
    public const string UtmLabel = "UTM";

    /// <summary>Positioning method of the sample vertices (GNSS, relative static).</summary>
    public const string GnssLabel = SigefCatalog.DefaultMethod;

    // The confrontantes of the sample gleba.
    public const string LimitNorth = "Confrontante Norte";
    public const string LimitSouth = "Confrontante Sul";
    public const string LimitOthers = "Demais confrontantes";

    /// <summary>Label of the plane (UTM) area.</summary>
    public const string PlaneAreaLabel = "Área UTM (plana)";

    /// <summary>Label of the official SGL area.</summary>
    public const string OfficialAreaLabel = "Área SGL";

    /// <summary>Converter built from <see cref="GeoLocation"/> (preferred path);
    /// fallback: the most frequent EPSG of the survey points, when it is a
    /// projected (not geographic) system.</summary>
    public static GeoToLatLong? Converter(global::JalteTia.Core.Model.Document d)
    {
        var loc = d.Settings.Geo;
        if (loc is not null)
        {
            var georef = DrawingGeoreference.Create(loc);
            // A document georeference takes precedence over any EPSG carried by the points.
            if (georef is not null) return georef.ToLatLong;
        }

        // A majority vote across points; when counts tie, the first group in enumeration order
        // wins.
        var epsg = PointSurvey.Points(d)
            .Select(x => PointSurvey.SystemEpsg(x.Insert))
            .OfType<int>()
            .GroupBy(x => x)
            .OrderByDescending(g => g.Count())
            .FirstOrDefault()?.Key;
        if (epsg is not int code) return null;

        var cs = CoordinateSystems.Find(code);
        if (cs is null || cs.IsGeographic) return null;   // do not render degrees as plane

        // Survey coordinates are in metres, while the drawing may be in other units; for example,
        // with millimetre units 1000 drawing units become 1 m.
        var metersPerUnit = PaperUnits.MetersPerUnit(d);
        return v => cs.ToLatLong(v.X * metersPerUnit, v.Y * metersPerUnit);
    }

    /// <summary>Geographic (degrees) → drawing plane: official SIGEF
    /// point → plane position.</summary>
    public static LatLongToGeo? Inverse(global::JalteTia.Core.Model.Document d)
    {
        var loc = d.Settings.Geo;
        if (loc is not null)
        {
            var georef = DrawingGeoreference.Create(loc);
            if (georef is not null) return georef.FromLatLong;
        }

        var epsg = PointSurvey.Points(d)
            .Select(x => PointSurvey.SystemEpsg(x.Insert))
            .OfType<int>()
            .GroupBy(x => x)
            .OrderByDescending(g => g.Count())
            .FirstOrDefault()?.Key;
        if (epsg is not int code) return null;

        var cs = CoordinateSystems.Find(code);
        if (cs is null || cs.IsGeographic) return null;

        var metersPerUnit = PaperUnits.MetersPerUnit(d);
        return (lat, lon) =>
        {
            var (e, n) = cs.FromLatLong(lat, lon);
            // Dividing by the same factor makes this the exact inverse of the scaling done in
            // Converter.
            return new Vector3d(e / metersPerUnit, n / metersPerUnit, 0);
        };
    }

    /// <summary>Converter for an official SIGEF: center meridian from
    /// <see cref="SigefProperty.Meridiano"/> + hemisphere (SIRGAS 2000 UTM on the current
    /// plane units).</summary>
    public static GeoToLatLong? FromProperty(SigefProperty p, double metersPerUnit)
    {
        var cs = PtUtm(p);
        if (cs is null) return null;
        return v => cs.ToLatLong(v.X * metersPerUnit, v.Y * metersPerUnit);
    }

    /// <summary>SIGEF → drawing plane positions.</summary>
    public static LatLongToGeo? InverseFromProperty(SigefProperty p, double metersPerUnit)
    {
        var cs = PtUtm(p);
        if (cs is null) return null;
        return (lat, lon) =>
        {
            var (e, n) = cs.FromLatLong(lat, lon);
            return new Vector3d(e / metersPerUnit, n / metersPerUnit, 0);
        };
    }

    private static CoordinateSystem? PtUtm(SigefProperty? d)
    {
        // Only central meridians on the 6° UTM grid are accepted: -45 gives (-45+183)=138, and 138
        // % 6 = 0.
        if (d is null
            || !int.TryParse(d.Meridiano.Trim(),
                             System.Globalization.NumberStyles.AllowLeadingSign,
                             System.Globalization.CultureInfo.InvariantCulture,
                             out var meridian)
            || (meridian + 183) % 6 != 0
            || d.Hemisferio.Trim().Length == 0)
            return null;
        // Zone from the central meridian: (-45+183)/6 = 23, and (-51+183)/6 = 22.
        var zone = (meridian + 183) / 6;
        // Any hemisphere text starting with 'S' means south; any other non-empty text means north.
        var epsg = PointCoordinates.SirgasUtm(zone, d.Hemisferio.Trim().StartsWith('S'));
        return epsg is int e ? CoordinateSystems.Find(e) : null;
    }

    /// <summary>Height: ellipsoidal wins; else the point's elevation.</summary>
    public static double? Height(GeoVertex v)
        => v.Point?.EllipsoidalHeight ?? v.Point?.Elevation;

    /// <summary>
    /// Vertices keep their order, so the SGL sides follow the traced ring order.
    /// </summary>
    public static List<SglPoint> Points(GeoState s, GeoToLatLong toGeo)
        => s.Vertices.Select(v =>
        {
            var (lat, lon) = toGeo(v.Position);
            return new SglPoint(lat, lon, Height(v));
        }).ToList();

    public static SglResult? Compute(
        GeoState s,
        GeoToLatLong? toGeo,
        IReadOnlyList<GeoState>? holes = null)
    {
        if (toGeo is null || s.Vertices.Count < 3) return null;
        // Holes with fewer than three vertices are dropped silently instead of making the whole
        // computation fail.
        var hs = holes?.Where(h => h.Vertices.Count >= 3)
                      .Select(h => Points(h, toGeo)).ToList();
        var r = SglMath.Compute(Points(s, toGeo), hs);
        // If SGL dropped or merged sides, for example over duplicate vertices, the result no
        // longer matches the traced vertices one to one and null is returned.
        return r.Exterior.Sides.Count == s.Vertices.Count ? r : null;
    }
}
