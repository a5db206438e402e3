namespace JalteTia.Assistant.Mcp;

/// <summary>Pela qual a barreira deixou passar a linha do modelo (diagnóstico do carimbo).</summary>
public enum CommandDoor
{
    /// <summary>Valeu como a ferramenta equivalente.</summary>
    Tool,

    /// <summary>Comando nativo aprovado na indicação.</summary>
    RunCommands,

    /// <summary>Bloqueada (ou duplicata da indicação).</summary>
    Blocked
}
