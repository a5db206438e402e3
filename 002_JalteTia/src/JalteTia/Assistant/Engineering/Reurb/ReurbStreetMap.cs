namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>Mapa viário de uma área: as vias agrupadas por rua, os cruzamentos e as vias sem nome.</summary>
public sealed record ReurbStreetMap(
    IReadOnlyList<ReurbVia> Vias,
    IReadOnlyList<ReurbCrossing> Crossings,
    IReadOnlyList<ReurbArea> Unnamed)
{
    /// <summary>
    /// Returns the via whose key matches this segment's street key, or null when none matches.
    /// </summary>
    public ReurbVia? ViaOf(ReurbArea area)
    {
        // Non-street segments and crossings belong to no via, so they return null before any key
        // lookup.
        if (!area.IsStreet || area.IsCrossing) return null;
        return Vias.FirstOrDefault(d => d.Key == ReurbStreets.Key(area));
    }
}
