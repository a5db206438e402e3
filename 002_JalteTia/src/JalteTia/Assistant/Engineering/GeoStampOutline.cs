namespace JalteTia.Assistant.Engineering;

/// <summary>Contorno (o traço da borda) — independe do preenchimento.</summary>
public enum GeoStampOutline
{
    /// <summary>Decide pelo conteúdo (bloco→solta, figura→tarja, resto→retângulo).</summary>
    Auto,

    /// <summary>Sem borda.</summary>
    None,

    /// <summary>Retângulo (cantos arredondados só com o raio informado).</summary>
    Straight,

    /// <summary>Retângulo arredondado (raio padrão generoso salvo outro).</summary>
    Rounded
}
