using NetTopologySuite.Operation.Overlay;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Geo.Sigef;
using JalteTia.Geo.Sgl;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// One area of a drawing: either a parcela (an area with no covering area, or one whose
/// covering area is itself a void) or an internal void (an area whose smallest covering
/// area is a top-level one). A parcela's <c>Holes</c> are the non-excluded voids directly
/// inside it; a void's <c>Holes</c> are empty.
/// </summary>
/// <param name="State">The area's geometry.</param>
/// <param name="Number">1-based position of the area in <see cref="GeoGlebas.All"/>'s order.</param>
/// <param name="Parcela">Parcela number as text. A void carries its containing parcela's.</param>
/// <param name="Internal">True for an internal void; false for a parcela.</param>
/// <param name="Container">The polyline of the smallest area that covers this one; null when
/// no area covers it.</param>
/// <param name="Name">The area's gleba field, or <c>"Gleba N"</c> with its number when that is empty.</param>
public sealed record GeoGleba(
    GeoState State,
    int Number,
    string Parcela,
    bool Internal,
    Polyline Container,
    string Name)
{
    /// <summary>The area's full boundary.</summary>
    public Polyline Polyline => this.State.Polyline;

    /// <summary>The voids cut out of this parcela (empty for an internal void).</summary>
    public IReadOnlyList<GeoState> Holes { get; init; } = Array.Empty<GeoState>();

    /// <summary>The area's own side in the SGL record (<c>"Externo"</c> or <c>"Interno"</c>),
    /// from <see cref="Internal"/>.</summary>
    public string Lado => this.Internal ? "Interno" : "Externo";

    /// <summary>
    /// The official SGL calculation for this area: the state's own figure when it has no
    /// holes, otherwise one computed with its holes netted out.
    /// </summary>
    public SglResult? Official { get; init; }

    /// <summary>The area's figure in m²: the official figure when there is one, otherwise the
    /// plane area less the plane area of its holes.</summary>
    public double Area => this.Official?.Area
        ?? (this.State.PlaneArea - this.Holes.Sum(h => h.PlaneArea));

    /// <summary>Added to a figure computed in the plane because the official (SGL) one could not be.</summary>
    public const string ClosureNotice = " (plano; sem cálculo SGL)";

    /// <summary>False when the user has excluded this area.</summary>
    public bool Included => !this.State.Settings.Excluded;
}
