namespace JalteTia.Assistant.Engineering;

/// <summary>Estilo do preenchimento (quando é retangular).</summary>
public enum GeoStampFillKind
{
    /// <summary>Sem preenchimento.</summary>
    None,

    /// <summary>Uma cor só.</summary>
    Solid,

    /// <summary>Hachura diagonal.</summary>
    Hatch,

    /// <summary>Listras horizontais alternadas (metade da cor cheia, metade branca).</summary>
    Zebra
}
