using JalteTia.Core;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>Pedido de documentação REURB (os mesmos cortes da aba de estágio, sem abrir a UI).</summary>
public sealed class ReurbDocRequest
{
    /// <summary>
    /// Required, so every request must name it; being init-only, it cannot change after
    /// construction.
    /// </summary>
    public required string Folder { get; init; }
    /// <summary>
    /// Not required and has no initializer, so it stays null unless the caller sets it.
    /// </summary>
    public IReadOnlyCollection<ulong> Lots { get; init; }
    /// <summary>
    /// LotMemorials, LotPlans, PerimeterMemorial and GeneralPlan default to on, so a request that
    /// sets only Folder still asks for these documents.
    /// </summary>
    public bool LotMemorials { get; init; } = true;
    public bool LotPlans { get; init; } = true;
    public bool PerimeterMemorial { get; init; } = true;
    public bool GeneralPlan { get; init; } = true;
    public bool RegistrationPlan { get; init; }
    public bool StreetMemorials { get; init; }
    public bool PublicAreaMemorials { get; init; }
    public bool AreaTable { get; init; } = true;
    public bool OccupantList { get; init; }
    public bool Crf { get; init; }
    /// <summary>
    /// Docx and Pdf both default on and choose output formats, separate from which documents are
    /// chosen.
    /// </summary>
    public bool Docx { get; init; } = true;
    public bool Pdf { get; init; } = true;
    /// <summary>Exporta também o DWG de cada planta de lote (além do PDF).</summary>
    public bool LotDwg { get; init; }
    /// <summary>Opções do conjunto de DWGs das plantas de lote.</summary>
    public PlanDwgOptions Dwg { get; init; } = new();
    /// <summary>Inclui a tabela de ocupantes dentro do memorial quando não for exportado à parte.</summary>
    public bool OccupantInMemorial { get; init; } = true;
    /// <summary>
    /// Defaults on, so it must be set to false explicitly to turn it off.
    /// </summary>
    public bool Sketch { get; init; } = true;
}

/// <summary>Resultado: arquivos gerados e contadores.</summary>
public sealed record ReurbDocResult(IReadOnlyList<string> Files, int Lots, IReadOnlyList<string> Problems);

/// <summary>Um corte avulso de REURB (mesmos botões da aba de estágio).</summary>
public sealed record ReurbSingle(DocKind Kind, ulong Lot = 0, ulong Area = 0, int Notice = -1);
