namespace JalteTia.Assistant.Mcp;

/// <summary>
/// Escritas destrutivas exigem dupla indicação: o modelo indica (<c>indicate_action</c>),
/// conclui apenas o que o usuário indicou e aprova (<c>execute_destructive</c>).
/// </summary>
public enum DestructiveKind
{
    /// <summary>Apagar entidade(s).</summary>
    Apaga,

    /// <summary>Sobrescrever arquivo já existente (f_write substitui).</summary>
    SobrescreveArquivo,

    /// <summary>Gravar conteúdo de folha (label/paramento) em lugar fora do desenho.</summary>
    GravaForaDoDesenho,

    /// <summary>Assinar ou notificar o perímetro urbano — um documento, fora do desenho.</summary>
    DocumentoFinal
}
