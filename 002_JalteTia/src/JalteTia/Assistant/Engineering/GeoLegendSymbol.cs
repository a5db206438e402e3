namespace JalteTia.Assistant.Engineering;

/// <summary>Forma do representativo na convenção da imagem facilitadora.</summary>
public enum GeoLegendSymbol
{
    /// <summary>Quadrado preenchido — vegetação/área.</summary>
    Block,

    /// <summary>Segmento — pontilhado ou tracejado.</summary>
    Line,

    /// <summary>Bloco com hachura — áreas consideradas.</summary>
    Hatch,

    /// <summary>“Pirulito” ou círculo aberto — estação/alvo.</summary>
    Mark,

    /// <summary>Ombrelho totalmente preenchido — GNSS ponto fixado.</summary>
    Spot
}
