/*
 * Defines one fixed string id per panel and gathers all fifteen into one array, so code that walks
 * every panel reads the same values as code that names a single one.
 */
namespace JalteTia.App;

/// <summary>Stable panel id + menu-command naming, shared so the main-menu generator and the
/// pin strip can't drift.</summary>
public static class PanelIds
{
    /// <summary>
    /// A new panel needs its constant here and its entry in All below. Nothing links the two lists,
    /// so a constant left out of All is skipped by any loop over All.
    /// </summary>
    public const string Layers = "camadas";
    public const string Properties = "propriedades";
    public const string Points = "pontos";
    public const string Geo = "georreferenciamento";
    public const string SigefTable = "quadro_imovel";
    public const string Documents = "documentos";
    public const string Blocks = "blocos";
    public const string Division = "desmembramento";
    public const string Assistant = "assistente";
    public const string CommandLine = "linha_de_comando";
    public const string ExternalReferences = "referencias_externas";
    public const string Surfaces = "superficies";
    public const string Reurb = "reurb";
    public const string Urban = "imovel_urbano";
    public const string Loteamento = "loteamento";

    /// <summary>Every command-slot panel, dockable or floating.</summary>
    public static readonly string[] All =
    [
        Layers, Properties, Points, Geo, SigefTable, Documents,
        Blocks, Division, Assistant, CommandLine, ExternalReferences, Surfaces, Reurb, Urban,
        Loteamento,
    ];
}
