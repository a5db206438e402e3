using System.Text.Json.Nodes;

namespace JalteTia.Assistant.Mcp;

/// <summary>MCP tool output (text and optional PNG).</summary>
/// <param name="Text">Output sent to the model.</param>
/// <param name="IsError">True when the tool failed.</param>
/// <param name="Png">PNG image, or <see langword="null"/> when there is none.</param>
public sealed record ToolOutcome(string Text, bool IsError = false, byte[]? Png = null)
{
    /// <summary>Title line for the message bar.</summary>
    public string? Summary { get; init; }

    /// <summary>How the message bar classifies this result.</summary>
    public ToolLevel Level { get; init; } = IsError ? ToolLevel.Error : ToolLevel.Normal;

    /// <summary>An error result; <see cref="IsError"/> is set.</summary>
    public static ToolOutcome Error(string message) => new(message, true) { Summary = message };

    /// <summary>A result that succeeded but could not do as fully as it asked.</summary>
    /// <remarks>Not <see cref="Error"/> — the work stays — but the guidance goes back to the model
    /// inside the result JSON, next to the summary.</remarks>
    public static ToolOutcome Warning(string guidance, string summary) =>
        new(new JsonObject { ["summary"] = summary, ["guidance"] = guidance }
                .ToJsonString(AssistantJson.Options), false)
        {
            // Marked Warning while IsError stays false, so the message bar flags it without
            // treating the run as failed.
            Level = ToolLevel.Warning,
            Summary = summary,
        };

    /// <summary>Deferred value carried with the result.</summary>
    internal object? Deferred { get; init; }

    /// <summary>A successful result; <see cref="IsError"/> is cleared.</summary>
    public static ToolOutcome Json(JsonNode node) => new(node.ToJsonString(AssistantJson.Options));
}
