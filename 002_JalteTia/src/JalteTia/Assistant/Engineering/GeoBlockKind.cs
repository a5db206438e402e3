namespace JalteTia.Assistant.Engineering;

/// <summary>Tipo de bloco do quadro georreferenciado.</summary>
public enum GeoBlockKind
{
    /// <summary>Convergência meridiana ou UTM grid.</summary>
    Malha,

    /// <summary>Indicador de norte (bússola simbólica).</summary>
    Norte,

    /// <summary>Legenda de convenções gráficas.</summary>
    Convencoes,

    /// <summary>Retrato do polígono sem base externa (linhas/área).</summary>
    Situacao,

    /// <summary>Marco de vértice colocado como bloco.</summary>
    Marker
}
