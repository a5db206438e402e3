namespace JalteTia.Assistant.Engineering;

/// <summary>Classificação da verificação geométrica do polígono do imóvel.</summary>
public enum GeoCheckStatus
{
    /// <summary>Polígono simples (sem cruzamentos) e com área positiva.</summary>
    Ok,

    /// <summary>Situação aceitável, mas merece atenção (p.ex. spikes).</summary>
    Warning,

    /// <summary>Em laudo formal, pedir correção antes de seguir.</summary>
    Error
}
