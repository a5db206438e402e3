using System.Collections.Generic;
using JalteTia.Assistant.Engineering;

namespace JalteTia.App.Dialogs;

/// <summary>
/// One confrontante in a <c>listarConfrontantes</c> card. Each carries its own
/// line <see cref="Color"/>, so the panel shows who owns each side.
/// </summary>
public sealed record GeoConfrontanteItem(
    string Name, int Color, IReadOnlyList<int> Sides)
{
    /// <summary>Measured stretches under this confrontante (empty for the
    /// address-only, pre-survey path).</summary>
    public IReadOnlyList<GeoStretch> Stretches { get; init; } = System.Array.Empty<GeoStretch>();
    /// <summary>Total dimension or address length — meters.</summary>
    public double Length { get; init; }
    /// <summary>"testada" / "confrontacao" OR the logradouro highway kind.</summary>
    public string Kind { get; init; } = "";
}

/// <summary>Action the unified confrontantes panel reports to the parent
/// window.</summary>
public sealed record GeoPanelAction(
    GeoPanelActionKind Kind,
    string Name,
    GeoStretch? Stretch = null,
    string? Target = null,
    string? Focus = null)
{
    /// <summary>The layer the action's entities go on, when it names one.</summary>
    public string? LayerName { get; set; }
}
