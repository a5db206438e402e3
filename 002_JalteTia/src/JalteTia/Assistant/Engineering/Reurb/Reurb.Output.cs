using JalteTia.Core.Geometry;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>One internal void left in the block: its area, a reference point and its shape.</summary>
public sealed record ReurbVoid(double Area, Vector3d At, NetTopologySuite.Geometries.Geometry Shape);

/// <summary>
/// Result of a street generation run: counts, voids and notes, plus the organization
/// result so callers may continue without redoing work.
/// </summary>
public sealed record ReurbGenerateResult(
    int Vias, int Segments, double Area,
    IReadOnlyList<ReurbVoid> Voids,
    IReadOnlyList<string> Notes,
    bool Changed,
    ReurbOrganizeResult? Organized)
{
    /// <summary>One-line answer the agent reports back.</summary>
    public string Summary()
    {
        // With no streets, the first note stands in as the whole answer (it presumably carries the
        // reason nothing was laid out); other counts, voids and the Changed flag are not reported.
        if (Vias == 0)
            return Notes.Count > 0 ? Notes[0] : "Nada a rearranjar.";

        string streets = Vias == 1 ? "1 via" : $"{ReurbText.Number(Vias)} vias";
        string segs = Segments == 1 ? "1 segmento" : $"{ReurbText.Number(Segments)} segmentos";
        // Organized may be null; the null-conditional makes the switch see null, which reads the
        // same as zero crossings.
        string smarcados = Organized?.Crossings.Count switch
        {
            null or 0 => "sem cruzamento",
            1 => "1 cruzamento",
            int n => $"{ReurbText.Number(n)} cruzamentos"
        };
        // Starts with a space when non-empty so it appends directly after the area sentence; zero
        // voids add nothing.
        string voids = Voids.Count switch
        {
            0 => "",
            1 => $" Deixou um vão de {Editor.Lots.LotGeometry.SquareMeters(Voids[0].Area)}.",
            _ => $" Deixou {ReurbText.Number(Voids.Count)} vãos no quadro, "
                  + $"somando {Editor.Lots.LotGeometry.SquareMeters(Voids.Sum(v => v.Area))}."
        };

        // The "nem mexeram" remark is appended only when Changed is false.
        return $"Pronto: {streets} recalculadas em {segs}, ligadas por {smarcados}, "
               + $"área pública em {Editor.Lots.LotGeometry.SquareMeters(Area)}.{voids}"
               + (Changed ? "" : " (nessa fração as vias nem mexeram.)");
    }
}
