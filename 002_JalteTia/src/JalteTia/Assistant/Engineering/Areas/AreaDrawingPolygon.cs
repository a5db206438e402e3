using JalteTia.Geo.Areas;

namespace JalteTia.Assistant.Engineering.Areas;

/// <summary>
/// One named area as placed in a drawing: its polygons with their interior rings, the
/// geographic bounds of the outer rings and the area in hectares.
/// </summary>
public sealed record AreaDrawingPolygon(string Name, IReadOnlyList<AreaPolygon> Polygons)
{
    /// <summary>
    /// A cache for AreaHa; it stays null until the first read.
    /// </summary>
    private double? areaHa;

    private AreaDrawingPolygon(AreaDrawingPolygon original)
    {
        Name = original.Name;
        Polygons = original.Polygons;
    }

    public bool Equals(AreaDrawingPolygon? other) =>
        other is not null && Name == other.Name &&
        EqualityComparer<IReadOnlyList<AreaPolygon>>.Default.Equals(Polygons, other.Polygons);

    public override int GetHashCode() => HashCode.Combine(Name, Polygons);

    /// <summary>
    /// Only outer rings are used, since holes lie inside them and cannot widen the bounds.
    /// </summary>
    public GeoBox Bounds => GeoBox.Of(Polygons.SelectMany(p => p.Outer));

    /// <summary>Area in hectares, computed once on first use.</summary>
    public double AreaHa => areaHa ??= AreaMath.SglHectares(Polygons);

    /// <summary>Every ring of each polygon, the outer ring first and then its holes.</summary>
    public IEnumerable<IReadOnlyList<LonLat>> Rings => Polygons.SelectMany(p => p.Holes.Prepend(p.Outer));
}
