namespace JalteTia.Assistant.Engineering;

/// <summary>Tipo dos valores de uma coluna da tabela da ficha.</summary>
public enum GeoTableValue
{
    /// <summary>Texto livre.</summary>
    Text,

    /// <summary>Número (área…).</summary>
    Number,

    /// <summary>Latitude/longitude em grau-minuto-segundo (hemisfério).</summary>
    LatLong,

    /// <summary>Azimute e distância.</summary>
    Azimuth
}
