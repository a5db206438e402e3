using JalteTia.Assistant.Mcp;

namespace Subdivision2;

/// <summary>The SIGEF sheet and memorial tools; their definitions are not in the source (the
/// parcel download and import tools register through SigefParcelToolSet).</summary>
internal static class SigefTools
{
    public static IEnumerable<ToolDefinition> ToolDefinitions() => [];
}
