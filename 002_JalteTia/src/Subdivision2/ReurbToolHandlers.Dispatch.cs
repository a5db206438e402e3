using JalteTia.Assistant.Mcp;
using Localization;

namespace Subdivision2;

internal static partial class ReurbToolHandlers
{
    /// <summary>
    /// Runs the lot editing tool. The handlers of its actions are not in the source and the action
    /// names are hidden strings, so every action is refused by name.
    /// </summary>
    private static Task<ToolOutcome> DispatchTool(ToolContext ctx) =>
        throw new ToolArgumentException($"Action '{ctx.Args.OptionalString(StringTable.ActionKey())}' is not available.");
}
