/*
 * Builds two history tool definitions for the tool catalog, shaped alike and differing only in
 * their table strings. Each declares a schema with one number property, is of Write kind, and
 * shares ReportUnavailable as its handler. IsHistoryTool recognises either tool by the same names
 * the definitions use.
 */
namespace Subdivision2;

using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using global::Localization;
using global::Schemas;
using JalteTia.Assistant.Mcp;

/// <summary>
/// History tools (undo / redo step). Both accept an optional step count and
/// answer with a warning outcome.
/// </summary>
internal static class ToolCatalog2
{
    public const string UndoName = "undo";
    public const string RedoName = "redo";

    /// <summary>
    /// Matches against the same table strings passed as each definition's first argument, so both
    /// must change together.
    /// </summary>
    public static bool IsHistoryTool(string name) =>
        name == StringTable.GetString177() || name == StringTable.ZM();

    public static IEnumerable<ToolDefinition> GetToolDefinitions()
    {
        yield return new ToolDefinition(
            StringTable.GetString177(),
            StringTable.cfi(),
            StringTable.cfJ(),
            SchemaHelpers.BuildObject(new (string, JsonObject, bool)[]
            {
                (StringTable.GetString176(), SchemaHelpers.NumberProperty(StringTable.cfj()), false),
            }),
            ToolKind.Write,
            ReportUnavailable,
            static args =>
            {
                // An absent value defaults to 1. Zero and negative counts also take the first
                // branch, while 3 gives prefix, "3", then suffix.
                var steps = args.Int(StringTable.GetString176(), 1);
                return steps <= 1
                    ? StringTable.cfG()
                    : $"{StringTable.cfg()}{steps}{StringTable.cfH()}";
            });

        yield return new ToolDefinition(
            StringTable.ZM(),
            StringTable.cfK(),
            StringTable.cfk(),
            SchemaHelpers.BuildObject(new (string, JsonObject, bool)[]
            {
                (StringTable.GetString176(), SchemaHelpers.NumberProperty(StringTable.cfL()), false),
            }),
            ToolKind.Write,
            ReportUnavailable,
            static args =>
            {
                // Redo shares the suffix string with undo but uses its own prefix.
                var steps = args.Int(StringTable.GetString176(), 1);
                return steps <= 1
                    ? StringTable.cfh()
                    : $"{StringTable.cfI()}{steps}{StringTable.cfH()}";
            });
    }

    /// <summary>
    /// Ignores the context and completes synchronously with an error outcome whose Level is set to
    /// Warning.
    /// </summary>
    static Task<ToolOutcome> ReportUnavailable(ToolContext context) =>
        Task.FromResult(ToolOutcome.Error(StringTable.Zm()) with { Level = ToolLevel.Warning });
}
