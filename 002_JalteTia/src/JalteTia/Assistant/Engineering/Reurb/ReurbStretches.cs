using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>One run of sides around a parcel's perimeter sharing the same suggestion.</summary>
/// <remarks>
/// <see cref="Suggestion"/> can be <c>null</c> for a stretch no snapped entity was close enough to
/// (see <see cref="ReurbConfrontantSuggest.ForSide"/>).
/// </remarks>
public sealed record ReurbStretch(IReadOnlyList<int> Sides, double Meters, ReurbConfrontant? Suggestion, string Span)
{
    /// <summary>Built from the other members rather than stored.</summary>
    public string Text => Span + ": " + LotGeometry.Meters(Meters) + "m" + (Suggestion is null ? "" : " — " + Suggestion.Display());
}

/// <summary>One side of a lot, with its length, that a planner should review.</summary>
public sealed record ReurbQuadraGap(ReurbLot Lot, int Side, double Meters);
