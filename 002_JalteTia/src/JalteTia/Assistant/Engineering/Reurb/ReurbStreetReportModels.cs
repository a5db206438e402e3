using System;
using System.Linq;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>
/// One sidewalk strip in front of a REURB lot, as listed in the street report.
/// </summary>
/// <param name="Lot">The REURB lot framing the strip.</param>
/// <param name="Street">Name of the street the strip faces.</param>
/// <param name="Front">The lot's street-side frontage (m) — the strip's
/// along-street extent.</param>
/// <param name="Width">Clear walkable width of the strip, in metres. Null
/// when no width is known.</param>
/// <param name="Setback">Lot-side buffer between the façade and the walkable
/// strip, in metres. Null when there is none.</param>
/// <param name="From">Start point of the strip.</param>
/// <param name="To">End point of the strip.</param>
public sealed record ReurbSidewalk(
    ReurbLot Lot,
    string Street,
    double Front,
    double? Width,
    double? Setback,
    Vector3d From,
    Vector3d To)
{
    /// <summary>Width for the report cell — <c>—</c> when unset.</summary>
    public string WidthText => Width is { } width
        ? LotGeometry.Meters(width) + " m"
        : "—";
}

/// <summary>
/// Street cross-section widths for the report: the total width between the
/// building lines and the carriageway part of it.
/// </summary>
/// <param name="Total">Total street width, in metres.</param>
/// <param name="Roadway">Carriageway width, in metres.</param>
/// <param name="Estimated">True when the widths are an estimate rather than a
/// measurement, so the report marks the cell.</param>
public sealed record ReurbRoadway(
    double Total,
    double Roadway,
    bool Estimated)
{
    /// <summary>Width left for the sidewalks — Total minus the
    /// carriageway, clamped to zero.</summary>
    public double Sidewalks => Math.Max(0, Total - Roadway);
}

/// <summary>
/// Resolved REURB width for a lot — the narrowest, widest and mean span of
/// its strip; collapses to a single figure when the strip is uniform.
/// </summary>
/// <param name="Min">Narrowest span of this lot's strip, in metres.</param>
/// <param name="Max">Widest span of this lot's strip, in metres.</param>
/// <param name="Mean">Mean span of this lot's strip, in metres.</param>
public sealed record ReurbWidths(double Min, double Max, double Mean)
{
    /// <summary>Display text — <c>"min - max"</c> with the mean for varying
    /// lots, just the mean for uniform ones.</summary>
    public string Text => Max - Min < 0.005
        ? LotGeometry.Meters(Mean) + " m"
        : $"{LotGeometry.Meters(Min)} - {LotGeometry.Meters(Max)} m (médio {LotGeometry.Meters(Mean)} m";

    /// <summary>Short grid display — <c>"min - max"</c> for varying lots, just
    /// the mean for uniform ones.</summary>
    public string Short => Max - Min < 0.005
        ? LotGeometry.Meters(Mean) + " m"
        : $"{LotGeometry.Meters(Min)} - {LotGeometry.Meters(Max)} m";
}
