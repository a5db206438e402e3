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
    /// <summary>Edits entities of the drawing in place.</summary>
    Edit,
}

public enum ToolLevel
{
    Ok,
    Warning,
    Error,
    /// <summary>A plain result (the outcome's default).</summary>
    Normal,
    /// <summary>A change the tool made to the drawing.</summary>
    Work,
}
