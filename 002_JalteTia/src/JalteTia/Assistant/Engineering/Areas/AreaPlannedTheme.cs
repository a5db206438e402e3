/*
 * Pairs a typed area feature and theme with its polygon parts.
 */
using JalteTia.Core.Geometry;
using JalteTia.Geo.Areas;

namespace JalteTia.Assistant.Engineering.Areas;

/// <summary>
/// Each part holds one outer ring plus zero or more hole rings.
/// </summary>
public sealed record AreaPlannedTheme(
    AreaThemeFeature Feature,
    AreaTheme Theme,
    IReadOnlyList<(IReadOnlyList<Vector3d> Outer, IReadOnlyList<IReadOnlyList<Vector3d>> Holes)> Parts);
