namespace JalteTia.Assistant.Engineering;

/// <summary>Tipos de texto da ficha georreferenciada.</summary>
public enum GeoTextKind
{
    /// <summary>Rótulo de vértice (número e azimute/distância).</summary>
    Vertice,

    /// <summary>Título do bloco por confrontante.</summary>
    ConfrontanteTitulo,

    /// <summary>Linha descritiva do confrontante.</summary>
    Confrontante,

    /// <summary>Rótulo do próprio imóvel (faixa/nº).</summary>
    Imovel,

    /// <summary>Texto dentro do quadro (detalhe do imóvel).</summary>
    Quadro,

    /// <summary>Texto do carimbo (credenciado, assinaturas).</summary>
    Carimbo,

    /// <summary>Rótulos e valores da tabela da malha/perfil.</summary>
    Malha
}
