namespace JalteTia.Assistant.Mcp;

/// <summary>Quando o usuário precisa confirmar a escrita (rede de proteção na gaveta).</summary>
public enum ConfirmPolicy
{
    /// <summary>Toda escrita pede.</summary>
    Always,

    /// <summary>Só se o alvo já existe (apaga; sobrescreve arquivo já presente).</summary>
    Preexisting,

    /// <summary>Só escreve em arquivo do disco (monitoramento ou destino).</summary>
    FileTarget
}
