namespace JalteTia.Assistant.Mcp;

/// <summary>Como uma escrita do assistente chega ao desenho (controle temporário).</summary>
public enum AssistantMode
{
    /// <summary>
    /// Pedir aprovação — cada escrita espera a janela do indicador amarelo (4 s).
    /// </summary>
    AskApproval,

    /// <summary>Aplicar direto — sem janela; a chegada do sinal vency (lag honesto).</summary>
    ApplyDirectly,

    /// <summary>Somente leitura — nenhuma escrita chega ao desenho.</summary>
    ReadOnly,

    // The app's settings name the three modes Default, Sama and Custom, in the selector's order.
    Default = AskApproval,
    Sama = ApplyDirectly,
    Custom = ReadOnly
}
