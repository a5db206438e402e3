using Localization;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// Resultado completo do dimensionamento de uma folha: papel, moldura, viewport,
/// escala efetiva e quadro de tabelas. É o contrato entre o motor geometrico
/// puro e quem monta as entidades no DWG.
/// </summary>
public sealed record GeoSheetPlan(
    GeoSheetOptions Options,
    AbntSheet Format,
    bool Landscape,
    int Scale,
    Rect2d Frame,
    Rect2d Viewport,
    Vector3d ModelCenter,
    double PaperPerUnit,
    Rect2d Stamp,
    double StampScale,
    int Sheets,
    IReadOnlyList<GeoSheetTable> Tables,
    IReadOnlyList<string> Warnings)
{
    /// <summary>O formato que as opções de um plano recém-dimensionado nomeiam, até o chamador pôr as suas.</summary>
    public const string DefaultAuxiliaryRole = GeoSheet.Auto;

    /// <summary>Carimbo da folha real agora dimensionado pelo modelo vigente.</summary>
    public GeoStampModel StampModel { get; init; } = GeoStampModels.Factory[0];

    /// <summary>Carimbo efetivamente usado no documento.</summary>
    public GeoStampModel SheetStamp { get; init; } = GeoStampModels.Factory[0];

    /// <summary>Área útil da folha, dentro da moldura e à esquerda do carimbo.</summary>
    public Rect2d Drawing { get; init; }

    /// <summary>Blocos nomeados conferidos antes de qualquer inserção.</summary>
    public IReadOnlyList<GeoSheetBlock> Blocks { get; init; } = Array.Empty<GeoSheetBlock>();

    /// <summary>Escala, retícula e parâmetros efetivos de norte dos blocos.</summary>
    public GeoBlockOptions BlockOptions { get; init; } = new();

    /// <summary>Política de redução para não estourar tabelas, notas e legenda.</summary>
    public GeoSheetDensity Density { get; init; }

    /// <summary>Notas endereçadas ao construtor.</summary>
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();

    /// <summary>Vistas/cortes marcados sobre a planta.</summary>
    public IReadOnlyList<GeoSheetDetail> Details { get; init; } = Array.Empty<GeoSheetDetail>();

    /// <summary>Ajuste do carimbo à moldura (ocupação, fator aplicado e grafia).</summary>
    public GeoStampFit StampFit { get; init; }

    /// <summary>Composição ativa: principal + pranchas auxiliares (perfis).</summary>
    public GeoSheetScheme Scheme { get; init; }

    /// <summary>Indica que o quadro avança sobre a área do desenho.</summary>
    public bool Overflow { get; init; }

    /// <summary>Maior formato necessário quando <see cref="Overflow"/> existe.</summary>
    public string Larger { get; init; }

    /// <summary>Resumo humano: "A3 paisagem 1:1000, 2 folhas".</summary>
    public string Summary =>
        $"{Format.Describe(Landscape)}{ProjectScale.Format(Scale)}" +
        $", {Sheets} {(Sheets == 1 ? string.Empty : StringTable.GetString65())}";
}
