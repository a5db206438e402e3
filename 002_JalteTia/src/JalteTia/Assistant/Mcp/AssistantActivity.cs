namespace JalteTia.Assistant.Mcp;

/// <summary>One tool run reported to the host.</summary>
/// <param name="ToolName">Tool that produced the activity.</param>
/// <param name="Text">One-line result summary.</param>
/// <param name="Level">Warning or error flags the message bar.</param>
/// <param name="Details">Compact parameters or a multi-line diff.</param>
public sealed record AssistantActivity(string ToolName, string Text, ToolLevel Level, string? Details = null)
{
    /// <summary>True when the run failed.</summary>
    public bool IsError => Level == ToolLevel.Error;
}
