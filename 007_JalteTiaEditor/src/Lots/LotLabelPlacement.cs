using System.Collections.Generic;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Rendering;

namespace JalteTia.Editor.Lots;

/// <summary>The settings for drawing a lot's labels, captured from a <see cref="LotRecord"/>.</summary>
/// <param name="PlotScale">The lot's plot scale.</param>
/// <param name="Options">What to label, built by <see cref="LotLabeling.Options"/> from the lot's record.</param>
/// <param name="Auto">Whether the labels are placed automatically.</param>
public sealed partial record LotLabelSettings(double PlotScale, LotLabelOptions Options, bool Auto = true)
{
    /// <summary>The label settings a lot's record asks for: its plot scale, the label options built from
    /// the record's fields, and its automatic-placement flag.</summary>
    public static LotLabelSettings From(LotRecord r) =>
        new(
            r.PlotScale,
            LotLabeling.Options(r.NumberMm, r.AreaMm, r.SideMm, r.Azimuth, r.SharedOnce, r.ShowQuadra, r.NumberFormat, r.Style),
            r.Auto);
}

/// <summary>The outcome of placing a lot's labels: the lot outline, its record, the label plan, the lot's
/// sides and neighbours, the entities created, and whether the outline itself was created.</summary>
public sealed record LotLabelResult(
    Polyline Lot,
    LotRecord Record,
    LotLabelPlan Plan,
    IReadOnlyList<LotSide> Sides,
    IReadOnlyList<LotNeighbor> Neighbors,
    IReadOnlyList<Entity> Created,
    bool CreatedOutline);
