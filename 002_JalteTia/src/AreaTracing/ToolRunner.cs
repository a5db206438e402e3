using System.Text.Json.Nodes;
using Localization;
using JalteTia.Assistant.Mcp;
using JalteTia.Editor;

namespace AreaTracing;

/// <summary>Runs the registered assistant tools by name against an editor session.</summary>
internal static partial class ToolRunner
{
    private static readonly IReadOnlyDictionary<string, ToolDefinition> Tools = BuildTools();

    internal static ToolDefinition? GetTool(string name) => Tools.GetValueOrDefault(name);

    /// <summary>Every registered tool by name; a name two catalogs both register keeps the first,
    /// as the engine does.</summary>
    private static Dictionary<string, ToolDefinition> BuildTools()
    {
        var tools = new Dictionary<string, ToolDefinition>();
        foreach (var tool in Subdivision2.ToolRegistry.GetTools()) tools.TryAdd(tool.Name, tool);
        return tools;
    }

    /// <summary>
    /// Runs the named tool with the given arguments; the call gets a five-minute limit.
    /// </summary>
    public static async Task<ToolOutcome> RunToolAsync(EditorSession session, string toolName,
        JsonObject arguments, string payload)
    {
        // An unknown tool name throws rather than returning an outcome, so callers get no empty
        // result to test for.
        if (!Tools.TryGetValue(toolName, out var tool))
        {
            throw new InvalidOperationException(StringTable.Cum() + toolName + StringTable.Dje());
        }
        var host = new EditorAssistantHost(session, null);
        // The call timeout and the absolute deadline are both five minutes, the deadline counted
        // from this moment in UTC.
        var context = new ToolContext(host, session.Document, new ToolArgs(arguments),
            new AssistantLimits { CallTimeout = TimeSpan.FromMinutes(5) },
            DateTime.UtcNow.AddMinutes(5), payload);
        // ConfigureAwait(true) resumes on the captured context, so the caller continues on the
        // thread it awaited from.
        return await tool.Run(context).ConfigureAwait(true);
    }

    /// <summary>Runs the named tool with an empty argument object.</summary>
    public static async Task<ToolOutcome> RunToolWithEmptyArgs(EditorSession session,
        string toolName, string payload)
    {
        return await RunToolAsync(session, toolName, new JsonObject(), payload)
            .ConfigureAwait(true);
    }
}
