using System.Collections.Generic;

namespace JalteTia.Geo.Points;

/// <summary>The profile detected for a set of coordinates.</summary>
/// <param name="Profile">The best matching profile.</param>
/// <param name="Confidence">Confidence in 0..1.</param>
/// <param name="Notes">Why the profile matched.</param>
public sealed record PointDetection(
    PointProfile Profile, double Confidence, IReadOnlyList<string> Notes)
{
    /// <summary>Human-readable confidence level.</summary>
    public string Level =>
        Confidence >= 0.85 ? "alta" :
        Confidence >= 0.6 ? "media" :
            "baixa";
}
