using System.Diagnostics.CodeAnalysis;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;

namespace JalteTia.Assistant.Engineering.Division;

/// <summary>One achievable solution: a drawable line tree plus its metrics.</summary>
public sealed record DivisionSolution
{
    public required string Id { get; init; }
    public required string Description { get; init; }
    public required CutDirection Direction { get; init; }
    /// <summary>
    /// Zero when no fixed side was chosen.
    /// </summary>
    public int FixedSide { get; init; }

    /// <summary>Final parcels in ORIGINAL request order (pieces already part of one parcel are
    /// grouped into one parcel with several pieces).</summary>
    public required IReadOnlyList<DivisionParcel> Parcels { get; init; }

    /// <summary>Every piece boundary exactly once (shared divisions are deduplicated).</summary>
    public IReadOnlyList<DivisionCut> Cuts { get; init; } = Array.Empty<DivisionCut>();

    /// <summary>Intersection vertices (within existing edges) the cut lines create.</summary>
    public IReadOnlyList<Vector3d> NewVertices { get; init; } = Array.Empty<Vector3d>();
    public IReadOnlyList<DivisionIssue> Issues { get; init; } = Array.Empty<DivisionIssue>();

    /// <summary>Count of non-axial cut cells (most acceptable solutions have 0).</summary>
    public int Detours { get; init; }

    /// <summary>
    /// A solution is valid when no issue is an error; warnings alone leave it valid and rankable.
    /// </summary>
    public bool Valid => Issues.All(d => d.Level != DivisionIssueLevel.Error);
    /// <summary>
    /// Cuts are deduplicated, so a boundary shared by two pieces counts toward the length only
    /// once.
    /// </summary>
    public double CutLengthM => Cuts.Sum(d => d.LengthM);

    /// <summary>Ranking score, lower is better: errors, detours, total cut length, and a
    /// penalty for every piece beyond the first in a parcel.</summary>
    public double Score => Issues.Count(d => d.Level == DivisionIssueLevel.Error) * 1e7
        + (Detours * 1_000.0) + CutLengthM + (Parcels.Sum(d => Math.Max(0, d.Pieces.Count - 1)) * 5_000.0);
}

/// <summary>Full computation result: ranked solutions plus the frame diagnostics.</summary>
public sealed record DivisionPlan
{
    /// <summary>Matrix 3D area in m² (unreduced, as the reference reports it).</summary>
    public double MatrixAreaM2 { get; init; }

    /// <summary>Planar matrix area in m² carried by the colored plan result.</summary>
    public double MatrixPlaneAreaM2 { get; init; }

    /// <summary>
    /// Empty by default, so a failed plan can set only Error and still leave Best null.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<DivisionSolution> Solutions { get; init; } = Array.Empty<DivisionSolution>();

    /// <summary>Recommended solution index; <see cref="Best"/> clamps it to the list.</summary>
    public int Recommended { get; init; }
    public string Error { get; init; } = string.Empty;

    /// <summary>
    /// Returns null only when there are no solutions; an out-of-range Recommended falls back to the
    /// first or last one instead of throwing.
    /// </summary>
    public DivisionSolution? Best => Solutions.Count == 0
        ? null
        : Solutions[Math.Clamp(Recommended, 0, Solutions.Count - 1)];
}
