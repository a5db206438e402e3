namespace JalteTia.Assistant.Mcp;

/// <summary>
/// Groups tools so permissions can be granted per kind.
/// </summary>
public enum ToolKind
{
    Read,

    Write,

    View,

    Files,

    Ask,
}

public enum ToolLevel
{
    Ok,
    Warning,
    Error,
}
