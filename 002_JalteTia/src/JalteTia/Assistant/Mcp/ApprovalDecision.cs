namespace JalteTia.Assistant.Mcp;

// Aprovação de escrita (Fase 3-B). Leitura e plano de split são livres; qualquer
// escrita que mexe no desenho pede aqui — uma janela curta de 4 s que NÃO aprova
// nada sozinha, e um censo da escrita ANTES (handles, coordenadas): split cria
// objetos e move os remanescentes, então "o que mudou" é um diff antes×depois.
public enum ApprovalDecision
{
    /// <summary>Recusar — nada é tocado.</summary>
    Reject,

    /// <summary>Aprovar esta escrita apenas.</summary>
    Approve,

    /// <summary>Aprovar e liberar as escritas seguintes desta conversa.</summary>
    ApproveAll
}
