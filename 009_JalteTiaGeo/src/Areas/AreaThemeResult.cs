/*
 * Holds the features found for one CAR code, with the requested theme ids and per-theme errors,
 * and sums area and polygon counts per theme.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalteTia.Geo.Areas;

public sealed record AreaThemeResult(
    string CarCode,
    IReadOnlyList<string> Requested,
    IReadOnlyList<AreaThemeFeature> Features,
    IReadOnlyDictionary<string, string> Errors)
{
    public static AreaThemeResult Empty(string code)
        => new(code, Array.Empty<string>(), Array.Empty<AreaThemeFeature>(), new Dictionary<string, string>());

    // Per-theme totals: (ha, polygon count).
    public (double Ha, int Polygons) Total(string themeId)
    {
        // Theme ids are compared exactly, including case, and a theme with no features totals (0,
        // 0).
        var rows = Features.Where(f => f.ThemeId == themeId).ToList();
        return (rows.Sum(f => f.ComputedAreaHa), rows.Sum(f => f.Polygons.Count));
    }
}
