namespace JalteTia.Assistant.Engineering;

/// <summary>Como se alternam as linhas da tabela da ficha.</summary>
public enum GeoTableZebra
{
    /// <summary>Fundo sólido alternado.</summary>
    Solid,

    /// <summary>Divisões alternadas.</summary>
    Lines,

    /// <summary>Sem listras.</summary>
    None
}
