/*
 * Records carry a parsed SIGEF memorial with its fields, optional area, perimeter and vertices,
 * plus an import result whose Summary turns its counts and lists into a Portuguese status line.
 */
namespace JalteTia.Assistant.Engineering;

public sealed record SigefMemorialVertex(string Name, double Lon, double Lat, double? Alt);

public sealed record SigefMemorial(
    IReadOnlyDictionary<string, string> Fields,
    double? AreaHa,
    double? PerimeterM,
    IReadOnlyList<SigefMemorialVertex> Vertices);

public sealed record SigefMemorialImport(
    int Changed,
    IReadOnlyList<string> Filled,
    IReadOnlyList<string> Notes,
    int Vertices)
{
    public SigefMemorial Memorial { get; init; }

    public string Summary
    {
        get
        {
            var head = $"Laudo SIGEF importado ({Vertices} vértices, {Filled.Count} campo(s)).";
            // With no filled fields, the list of filled fields is left out entirely.
            var body = Filled.Count > 0 ? " Preenchidos: " + string.Join(", ", Filled) + "." : string.Empty;
            // Any note replaces the all-fields-present message with a count; for example, two
            // notes give " 2 ponto(s) de atenção para revisão."
            var warn = Notes.Count > 0 ? $" {Notes.Count} ponto(s) de atenção para revisão." : " Todos os campos essenciais presentes.";
            return head + body + warn;
        }
    }
}
