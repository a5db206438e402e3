namespace JalteTia.Assistant.Engineering.Imagery;

/// <summary>Tipo dos traços autorais na imagem facilitadora — escolhem a palheta
/// segura para daltonismo (cores que fora da imagem valem como códigos ABNT/NBR).</summary>
public enum TraceKind
{
    /// <summary>Vegetação — verde ABNT.</summary>
    Vegetation,

    /// <summary>Solo exposto — marrom ABNT.</summary>
    Soil,

    /// <summary>Água — azul ABNT.</summary>
    Water,

    /// <summary>Sem convenção por cor — a legenda (pirulito, hachura) comanda.</summary>
    Color
}
