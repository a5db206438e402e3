namespace JalteTia.Assistant.Mcp;

/// Porta de acesso de um comando e o detalhe.
public sealed record CommandAccessInfo(CommandDoor Door, string Detail);
