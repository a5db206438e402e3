/*
 * Holds an area feature, its layer and polygon parts (each an outer ring plus hole rings), and
 * derives a parcel key and row text from them.
 */
using System.Collections.Generic;
using JalteTia.Core.Geometry;
using JalteTia.Geo.Areas;

namespace JalteTia.Assistant.Engineering.Areas;

public sealed record AreaPlanned
(
    AreaFeature Feature,
    AreaLayer Layer,
    IReadOnlyList<(IReadOnlyList<Vector3d> Outer, IReadOnlyList<IReadOnlyList<Vector3d>> Holes)> Parts )
{
    public bool Existing { get; init; }

    /// <summary>
    /// Invariant culture keeps the key the same in every locale: code "AB1" becomes "ab1".
    /// </summary>
    public string ParcelKey => Feature.Code.ToLowerInvariant();

    public string Row => AreaImport.RowText(Feature, Layer);
}
