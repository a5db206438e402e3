using System.Collections.Generic;
using System.Linq;
using JalteTia.Geo.Areas;

namespace JalteTia.Assistant.Engineering.Areas;

/// A named overlap summary derived from one original polygon and one indexed
/// area feature.
public sealed record AreaOverlapItem(
    AreaFeature Feature, double OverlapHa, double PolygonShare, double FeatureShare,
    double MeanWidthM, IReadOnlyList<AreaPolygon> Pieces)
{
    /// <summary>
    /// Pieces averaging under one metre wide count as slivers; exactly one metre does not.
    /// </summary>
    public bool Sliver => MeanWidthM < 1d;
    /// <summary>
    /// Computed once at construction from every piece's outer ring only.
    /// </summary>
    public GeoBox Bounds { get; } = GeoBox.Of(Pieces.SelectMany(d => d.Outer));
}
