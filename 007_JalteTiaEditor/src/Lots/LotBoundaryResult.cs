using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;

namespace JalteTia.Editor.Lots;

/// <summary>
/// The area a lot label sits in, resolved to a single closed outline, with enough
/// context to warn the caller when the resolution is not what the drawing intended.
/// </summary>
/// <param name="Outline">The resolved boundary outline.</param>
/// <param name="Source">The polyline the outline came from.</param>
/// <param name="Method">A display name for how the outline was resolved.</param>
public sealed record LotBoundaryResult(LotOutline Outline, Polyline Source, string Method)
{
    /// <summary>
    /// Whether <paramref name="point"/> is inside this resolved lot — inside
    /// <see cref="Outline"/> and not inside any of the <see cref="Holes"/>.
    /// </summary>
    public bool IsAt(Vector3d point) => Outline.Contains(point) && !Holes.Any(h => h.Contains(point));

    /// <summary>
    /// True when at least two regions were combined and <see cref="InnerShare"/> is
    /// at least one half.
    /// </summary>
    public bool IsBetweenRegions => Islands >= 2 && InnerShare >= 0.5;

    /// <summary>
    /// Warning text for a "between regions" resolution (<see cref="IsBetweenRegions"/>).
    /// </summary>
    public string BetweenRegionsMessage
        => $"Area between regions — the pointing clicks resolved {Islands} closed-loop regions " +
           "(largest minus hole count). Click again inside the region you want.";

    // How many closed regions were combined to form the boundary.
    public int Islands { get; init; }

    // Area-weighted share of hole area that lies inside the chosen region.
    public double InnerShare { get; init; }

    // Interior holes of the resolved boundary — regions that are not part of the lot.
    public IReadOnlyList<LotOutline> Holes { get; init; } = [];
}
