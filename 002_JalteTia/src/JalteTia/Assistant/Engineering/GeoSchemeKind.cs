namespace JalteTia.Assistant.Engineering;

/// <summary>Orientação da escala colorida.</summary>
public enum GeoSchemeKind
{
    /// <summary>Barra vertical.</summary>
    Coluna,

    /// <summary>Barra horizontal.</summary>
    Faixa
}
