using JalteTia.Assistant.Engineering.SigefParcels;
using JalteTia.Core.Entities;

namespace JalteTia.Assistant.Engineering.Areas;

public sealed record AreaImportResult(
    AreaImportMode Mode,
    IReadOnlyList<AreaPlanned> Imported,
    IReadOnlyList<AreaPlanned> Skipped,
    IReadOnlyList<Entity> Outlines,
    IReadOnlyList<string> Notes)
{
    // Variações aplicadas (PLANNED-NNN + tema), com sua geometria por parte (US-14a).
    public IReadOnlyList<AreaPlannedTheme> Themes { get; init; } = [];

    // >0 ao primeiro import do mapa, calculada pelo papelão (3.3).
    public int ProvisionalScale { get; init; }

    /// <summary>
    /// Empty when no provisional scale was computed, so it can always be appended to a message; the
    /// text keeps its own leading space.
    /// </summary>
    public string ScaleNote =>
        ProvisionalScale > 0
            ? $" Escala provisória {ProjectScale.Format(ProvisionalScale)}, revise — o enquadra ao abrir."
            : string.Empty;

    public string Summary => AreaImport.Summary(Imported, Skipped, Notes, Themes);
}
