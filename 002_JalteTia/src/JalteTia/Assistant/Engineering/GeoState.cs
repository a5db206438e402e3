using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Geo.Points;
using JalteTia.Geo.Sgl;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// The information GEO carries on a perimeter at a given moment: the polyline, its geographic
/// positions, the area/length accounts and the sides' confrontants.
/// </summary>
public sealed class GeoState
{
    /// <summary>Added to the id and name of a card style given a background colour.</summary>
    public const string WithBackgroundSuffix = " (fundo)";

    /// <summary>The name of the culture the perimeter's numbers are written in.</summary>
    public const string BrazilCulture = "pt-BR";

    private readonly Lazy<IReadOnlyList<string>> confrontantes;

    private readonly Lazy<SglResult> sgl;

    private readonly GeoToLatLong? toGeo;

    private readonly double planeArea;

    private readonly double planeLength;

    private readonly Polyline polyline;

    private readonly double metersPerUnit;

    private readonly GeoSettings settings;

    private readonly IReadOnlyList<GeoVertex> vertices;

    private readonly IReadOnlyList<GeoSide> sides;

    internal GeoState(Polyline Polyline, GeoSettings Settings, IReadOnlyList<GeoVertex> Vertices, IReadOnlyList<GeoSide> Sides, double MetersPerUnit, GeoToLatLong? toGeo = null)
    {
        polyline = Polyline;
        settings = Settings;
        vertices = Vertices;
        sides = Sides;
        metersPerUnit = MetersPerUnit;
        this.toGeo = toGeo;
        // Plane area and perimeter are computed once here, in drawing units scaled to meters; area
        // scales by the square of MetersPerUnit (0.001 m per unit turns 1,000,000 square units
        // into 1 m²).
        var pts = Vertices.Select(v => v.Position).ToList();
        planeArea = PerimeterMath.Area(pts) * MetersPerUnit * MetersPerUnit;
        planeLength = PerimeterMath.Length(pts, closed: true) * MetersPerUnit;
        // Names are deduplicated ignoring case and keep first-seen order, so "Calle 5" and "CALLE
        // 5" share one slot; the index of that slot decides the colour in ColorOf.
        confrontantes = new(() => [.. Sides.Where(s => !s.IsEmpty).Select(s => s.Name).Distinct(StringComparer.OrdinalIgnoreCase)]);
        // SGL is computed lazily on first access to Sgl and then reused; the state passes itself
        // in, so GeoSgl must not read Sgl back during Compute.
        sgl = new(() => GeoSgl.Compute(this, toGeo));
    }

    /// <summary>Converts a drawing position to (lat, lon); null when the file has no projection.</summary>
    internal GeoToLatLong? ToGeo { get => toGeo; }
    public SglResult? Sgl { get => sgl.Value; }
    public double PlaneArea { get => planeArea; }
    public double PlaneLength { get => planeLength; }
    public Polyline Polyline { get => polyline; }
    public double MetersPerUnit { get => metersPerUnit; }
    public GeoSettings Settings { get => settings; }
    public IReadOnlyList<GeoVertex> Vertices { get => vertices; }
    public IReadOnlyList<GeoSide> Sides { get => sides; }

    /// <summary>Area in square meters: the legal value when the National Cadastre is available.</summary>
    public double Area => Sgl?.Area ?? PlaneArea;

    /// <summary>Perimeter in meters, same rule as <see cref="Area"/>.</summary>
    public double Length => Sgl?.Perimeter ?? PlaneLength;

    /// <summary>The frontages' names, in order, with repeats removed.</summary>
    public IReadOnlyList<string> Confrontantes => confrontantes.Value;

    /// <summary>The palette color of a frontage, by which letter it has in <see cref="Confrontantes"/>.</summary>
    public int ColorOf(string Name)
    {
        var list = Confrontantes;
        for (int i = 0; i < list.Count; i++)
            if (string.Equals(list[i], Name, StringComparison.OrdinalIgnoreCase))
                return GeoPerimeter.Palette[i % GeoPerimeter.Palette.Length];
        // A name missing from Confrontantes, including an empty side's name, gets colour 8.
        return 8;
    }

    /// <summary>Meters of the side that starts at vertex <paramref name="Side"/>.</summary>
    public double SideLength(int Side) => Sgl is not null
        ? Sgl.Exterior.Sides[Side].Distance
        : PlaneSideLength(Side);

    /// <summary>The same in the drawing plane: the estimate when there is no SGL.</summary>
    public double PlaneSideLength(int Side) =>
        PerimeterMath.Distance(Vertices[Side].Position, Vertices[(Side + 1) % Vertices.Count].Position) * MetersPerUnit;

    /// <summary>The geodesic azimuth of the side that starts at vertex <paramref name="Side"/>.</summary>
    public double SideAzimuth(int Side) => Sgl is not null
        ? Sgl.Exterior.Sides[Side].Azimuth
        : PlaneSideAzimuth(Side);

    /// <summary>Azimuth in the drawing plane (degrees, 0 to the north), no elevation.</summary>
    public double PlaneSideAzimuth(int Side)
    {
        var a = Vertices[Side].Position;
        var b = Vertices[(Side + 1) % Vertices.Count].Position;
        // Atan2 takes the X difference first so 0 degrees points along +Y (north) and angles grow
        // clockwise; a step of (1, 0) gives 90.
        var deg = Math.Atan2(b.X - a.X, b.Y - a.Y) * 180.0 / Math.PI;
        // Atan2 returns -180 to 180; negatives are shifted so the result lies in [0, 360), e.g.
        // -90 becomes 270.
        return deg < 0 ? deg + 360 : deg;
    }

    /// <summary>The vertex's latitude and longitude, without needing SGL.</summary>
    public (double Lat, double Lon)? LatLong(int Vertex) =>
        ToGeo is null ? null : ToGeo(Vertices[Vertex].Position);

    /// <summary>
    /// A frontage's regime: its own, and failing that the one of its kind (a street) or the one of the
    /// vertices (a point).
    /// </summary>
    public string LimitOf(int Side)
    {
        var s = Sides[Side];
        // Fallback order: the side's own limit, then its kind's, then the starting vertex's point
        // code, then the empty string.
        return s.Limit.Length > 0
            ? s.Limit
            : GeoPerimeter.KindLimit(s.Kind) ?? GeoPerimeter.CodeLimit(Vertices[Side].Point?.Code) ?? string.Empty;
    }

    /// <summary>
    /// Which frontage someone names, matched against the vertices' point names.
    /// </summary>
    public int? Find(string Name) => GeoPerimeter.Match([.. Vertices.Select(v => v.Point?.Name ?? string.Empty)], Name);

    /// <summary>
    /// A side is named by its start and end vertices, e.g. "A-B", with the last side wrapping to
    /// the first vertex.
    /// </summary>
    public string SideName(int Side) => Vertices[Side].Name + "-"
        + Vertices[(Side + 1) % Vertices.Count].Name;

    /// <summary>The length along the perimeter from vertex <paramref name="from"/> forward to vertex
    /// <paramref name="to"/>; null without two vertices.</summary>
    public double? ComprimentoCaminho(int from, int to) => Vertices.Count < 2 ? null
        : GeoPerimeter.Path(Vertices.Count, from, to, true).Sum(i => Vector3d.Distance(Vertices[i].Position, Vertices[(i + 1) % Vertices.Count].Position));
    /// <summary>The entities that mark vertex <paramref name="Vertex"/>: its point block, when it has one.</summary>
    public IEnumerable<Entity> Vertex(int Vertex) => Vertices[Vertex].Insert is { } insert ? [insert] : [];

    /// <summary>Side <paramref name="Side"/> as its two end points.</summary>
    public (Vector3d First, Vector3d Second) Line(int Side) =>
        (Vertices[Side].Position, Vertices[(Side + 1) % Vertices.Count].Position);
    /// <summary>The parcel's name, as its property data holds it.</summary>
    public string Name => Settings.Property?.Parcela ?? string.Empty;
}
