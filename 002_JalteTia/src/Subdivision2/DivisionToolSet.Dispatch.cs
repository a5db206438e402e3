using JalteTia.Assistant.Mcp;
using Localization;

namespace Subdivision2;

internal static partial class DivisionToolSet
{
    /// <summary>
    /// Runs the division tool. The listing operation, which an absent operation means, answers with
    /// the division tree. The handlers of the other operations are not in the source and their names
    /// are hidden strings, so those operations are refused by name.
    /// </summary>
    private static Task<ToolOutcome> RunToolAsync(ToolContext ctx)
    {
        var operation = NormalizeOperation(ctx.Args.OptionalString(StringTable.FN()) ?? StringTable.Pr());
        if (operation == StringTable.Pr()) return Task.FromResult(ToolOutcome.Json(BuildTreeJson(ctx.Document)));
        throw new ToolArgumentException($"Operation '{operation}' is not available.");
    }
}
