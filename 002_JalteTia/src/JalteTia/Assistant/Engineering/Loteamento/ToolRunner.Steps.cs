using System.Text.Json.Nodes;
using JalteTia.Assistant.Mcp;
using JalteTia.Editor;

namespace AreaTracing;

internal static partial class ToolRunner
{
    /// <summary>
    /// Runs one step of the lot tools (a function over a tool context and the registered tools by
    /// name) against the session, with empty arguments and the same five-minute limit as a tool call.
    /// </summary>
    public static async Task<T> RunStepAsync<T>(EditorSession session, string payload,
        Func<ToolContext, Func<string, ToolDefinition>, Task<T>> step)
    {
        var host = new EditorAssistantHost(session, null);
        var context = new ToolContext(host, session.Document, new ToolArgs(new JsonObject()),
            new AssistantLimits { CallTimeout = TimeSpan.FromMinutes(5) },
            DateTime.UtcNow.AddMinutes(5), payload);
        return await step(context, name => Tools[name]).ConfigureAwait(true);
    }
}
