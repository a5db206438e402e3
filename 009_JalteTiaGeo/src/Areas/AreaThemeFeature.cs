using System.Collections.Generic;

namespace JalteTia.Geo.Areas;

public sealed record AreaThemeFeature
{
    public required string ThemeId { get; init; }
    public required string TypeName { get; init; }
    public string TypeLabel { get; init; } = string.Empty;
    public required string CarCode { get; init; }
    public required IReadOnlyList<AreaPolygon> Polygons { get; init; }
    public GeoBox? Bounds { get; init; }

    // Derived: computed once on first read (then cached — the record is immutable).
    public double ComputedAreaHa => AreaMath.CachedSglHectares(Polygons);

    /// <summary>
    /// Prefixes the code, so "123" becomes "CAR-123".
    /// </summary>
    public string CarKey => "CAR-" + CarCode;
}
