using JalteTia.Assistant.Engineering.SigefParcels;

namespace JalteTia.Assistant.Engineering.Areas;

/// <summary>
/// Everything the import needs, built before the user chooses options; Themes and ThemeNotes
/// default to empty when the package has no variations.
/// </summary>
public sealed class AreaImportPlan
{
    public required IReadOnlyList<AreaPlanned> Areas { get; init; }

    // PLANNED-NNN: variação (face tipada + tema), perímetro à parte. Vazio fora do
    // pacote com variações (US-14).
    public IReadOnlyList<AreaPlannedTheme> Themes { get; init; } = [];
    public IReadOnlyList<string> ThemeNotes { get; init; } = [];
    public required string SystemNote { get; init; }
    public bool NeedsZone { get; init; }
    public int? Epsg { get; init; }
    public bool HasPerimeter { get; init; }

    // Unidade do DXF importado (K-010): sobreposição em metros, parcela SIGEF.
    public double MetersPerUnit { get; init; } = 1;
    public required SigefParcelPlan Sigef { get; init; }
}
