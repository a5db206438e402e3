namespace JalteTia.Assistant.Engineering;

using JalteTia.Core.Entities;
using JalteTia.Geo.Points;
using JalteTia.Core.Geometry;

/// <summary>
/// Index is zero-based. Name shows it one-based when no survey point is attached, e.g. Index 0
/// gives "V1" and Index 4 gives "V5". A non-null Point name always wins, even when it is empty.
/// Equality compares Insert and Point with their own Equals.
/// </summary>
public sealed record GeoVertex(int Index, Vector3d Position, Insert? Insert, SurveyPoint? Point)
{
    /// <summary>
    /// Gets the effective vertex name.
    /// </summary>
    public string Name => this.Point?.Name ?? $"V{this.Index + 1}";

    /// <summary>The bulge of the side that starts here; 0 for a straight side.</summary>
    public double Bulge { get; init; }
}
