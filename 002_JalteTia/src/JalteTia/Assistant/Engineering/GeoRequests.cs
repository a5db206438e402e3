using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// What <see cref="GeoPerimeter.Make"/> produces: the state plus what it chose along the way, which
/// the reply shows so as to leave no surprise (the file's geographic system, how many points are
/// renamed…).
/// </summary>
public sealed record GeoMakeResult(GeoState State, int Renamed, IReadOnlyList<string> Notes);

/// <summary>
/// A candidate interior point for the "create the perimeter automatically" flow.
/// </summary>
/// <param name="Name">The vertex it derives from (A, B, …).</param>
/// <param name="Position">The candidate's coordinates.</param>
/// <param name="LooksLikeBoundary">True when the candidate looks like it lies on the boundary.</param>
public sealed record GeoInsidePoint(string Name, Vector3d Position, bool LooksLikeBoundary);

/// <summary>
/// The outcome of <see cref="GeoGeometry.TryAutoRegime"/>: the derived polygon's vertices, how the
/// "interior" point that decided the regime was chosen, and every point tested — so the dialog that
/// asks for confirmation can show the user what GEO looked at before committing.
/// </summary>
public sealed record GeoAutoProposal(List<Vector3d> Positions, string How, IReadOnlyList<GeoInsidePoint> Inside)
{
    /// <summary>The candidates' names as one line for the dialog, trimmed to the first 20 to keep the window readable.</summary>
    public string InsideText => Inside.Count == 0 ? string.Empty
        : (Inside.Count == 1 ? "1 interior point: " : $"{Inside.Count} interior points: ")
          + string.Join(", ", Inside.Take(20).Select(p => p.Name)) + (Inside.Count > 20 ? ", …" : string.Empty);

    /// <summary>The inside points that look like boundary points: the boundary takes them.</summary>
    public IReadOnlyCollection<string> AlignmentCodes => [.. Inside.Where(p => p.LooksLikeBoundary).Select(p => p.Name)];

    /// <summary>The inside points that don't: they stay off the boundary.</summary>
    public IReadOnlyCollection<string> ExcludedAlignmentCodes => [.. Inside.Where(p => !p.LooksLikeBoundary).Select(p => p.Name)];
}

/// <summary>A run of sides walked in order, modulo the vertex count.</summary>
public readonly record struct GeoStretch(int From, int To, int Count)
{
    /// <summary>The <see cref="Count"/> indices starting at <see cref="From"/> (mod <paramref name="vertexCount"/>).</summary>
    public IEnumerable<int> Sides(int vertexCount)
    {
        // Indices wrap modulo vertexCount, so a stretch from 3 with Count 3 over 4 vertices yields
        // 3, 0, 1; a Count above vertexCount repeats sides.
        for (int k = 0; k < Count; k++)
            yield return (From + k) % vertexCount;
    }
}
