namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>Campo comum das tabelas dos formulários REURB: chave, título, largura,
/// lista fechada (opcional), marcas de CPF e de lote e apelidos aceitos na
/// coluna.</summary>
public sealed record ReurbField(
    string Key,
    string Title,
    double Width,
    IReadOnlyList<ReurbOption>? List = null,
    bool Cpf = false,
    bool Lot = false,
    params string[] Aliases);
