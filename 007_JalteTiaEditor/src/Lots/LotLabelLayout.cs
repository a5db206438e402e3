using JalteTia.Core.Geometry;

namespace JalteTia.Editor.Lots;

/// <summary>Opções do rótulo de lote.</summary>
public sealed partial record LotLabelOptions
{
    /// <summary>
    /// Heights are in paper millimetres, so the lot number (2.6) prints larger than the area (1.8)
    /// and the side texts.
    /// </summary>
    public double NumberMm { get; init; } = 2.6;
    public double AreaMm { get; init; } = 1.8;

    public double SideMm { get; init; } = 1.6;
    /// <summary>
    /// Side text height should stay within SideMinMm..SideMaxMm. The default SideMm of 1.6 sits
    /// inside 0.9..2.0.
    /// </summary>
    public double SideMinMm { get; init; } = 0.9;
    public double SideMaxMm { get; init; } = 2.0;

    /// <summary>Fração do lado que o valor do lado ocupa (à força em p = SideMax).</summary>
    public double SideFill { get; init; } = 0.8;

    public double CenterMinMm { get; init; } = 1.5;
    /// <summary>Espaço entre o número e a área (mm de papel).</summary>
    public double GapMm { get; init; } = 0.6;

    public double ClearanceMm { get; init; } = 0.3;
    public double ShortSideMm { get; init; } = 8.0;
    public double ShortRunMm { get; init; } = 11.0;
    public double DuplicateMm { get; init; } = 6.0;
    /// <summary>
    /// Converts drawing units to metres. The default of 1.0 counts one unit as one metre, and 0.001
    /// would suit a drawing in millimetres.
    /// </summary>
    public double MetersPerUnit { get; init; } = 1.0;

    public bool Azimuth { get; init; }
    /// <summary>Rótulo único por rua (divisa entre lotes da mesma rua só numera).</summary>
    public bool SharedOnce { get; init; } = true;
    /// <summary>Agrupa os lotes em quadra e imprime "S:Q" (número reseta por quadra).</summary>
    public bool ShowQuadra { get; init; }

    /// <summary>
    /// The meant values are "middle", "top" and "bottom". The string is not checked here.
    /// </summary>
    public string CenterAlign { get; init; } = "middle"; // middle|top|bottom
    /// <summary>
    /// A .NET custom numeric format. With the default, a side of 12.345 prints as "12.35", always
    /// with two decimals.
    /// </summary>
    public string NumberFormat { get; init; } = "0.00";

    // ---- aparência / geometria do bloco ----
    /// <summary>Aba da planilha de formatação: DinOmni ou Omega.</summary>
    public LotLabelStyle Style { get; init; }
    /// <summary>Coloca rótulo em TODO lado de TODO lote, repetindo compartilhados. Como nas peças de referência.</summary>
    public bool AllSides { get; init; }
    /// <summary>Só sacrifica coroa se o bloco fica dentro do lote.</summary>
    public bool KeepInside { get; init; }
    public bool VisualCenter { get; init; }
}

/// <summary>Texto a colocar no papel-modelo (px-exatos). Convertido em MText na camada R.</summary>
public sealed record LotPlacedText(
    LotTextKind Kind,
    string Value,                 // com separador vírgula quando metros
    Vector3d At,
    double Rotation,              // ângulo de leitura do grupo vertical (θ)
    double Height,
    int Side = -1,
    double CircleRadius = 0)      // >0: coloca centrado em At (só DinOmni)
{
    /// <summary>Faz exatamente um caractere de largura. "1" sai 4px mais fino que "0" em Calibri Regular.</summary>
    public bool Square { get; init; }
}

/// <summary>Lote rejeitado com motivo — o relatório dedicado substitui o "Foram puladas: N".</summary>
public sealed record LotOmission(int Side, string Name, string Value, string Reason,
    double PaperMm = 0, bool ByRule = false);
