using JalteTia.Geo.Sigef;

namespace JalteTia.Assistant.Engineering;

public static partial class SigefSheet
{
    /// <summary>The project profile's field that names the work (obra).</summary>
    private const string WorkField = "EMPREENDIMENTO";

    // The defaults of a new property.
    public const string DefaultNaturezaServico = "Particular";
    public const string TipoRegistroDefault = "Matrícula";
    public const string TipoCoordenadaGeografica = "Geográficas";

    /// <summary>The name of a gleba's own planilha, before its number ("SIGEF 1"…).</summary>
    public const string Prefix = "SIGEF ";

    /// <summary>The tab whose issues belong to one planilha (one polygon) each.</summary>
    public const string Polygons = TabVertices;

    /// <summary>
    /// The tab an issue is shown under: the tab of the field it names, else by its area — the
    /// perimeter's issues under the vertices, the identification's under the property data and
    /// the workbook's structure under the project.
    /// </summary>
    public static string TabOf(SigefIssue i) =>
        PropertyFields.FirstOrDefault(f => i.Field.Length > 0 && f.SheetField == i.Field)?.Tab
        ?? i.Area switch
        {
            SigefArea.Perimeter => TabVertices,
            SigefArea.Identification => TabImovel,
            _ => TabGlebas,
        };

    /// <summary>The marker a tab carries for its worst issue: red for an error, yellow for a warning, green for none.</summary>
    public static string Marker(SigefSeverity? worst) => worst switch
    {
        SigefSeverity.Error => "VERMELHO",
        SigefSeverity.Warning => "AMARELO",
        _ => "VERDE",
    };
}
