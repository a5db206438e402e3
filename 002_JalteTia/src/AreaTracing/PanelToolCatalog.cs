/*
 * Defines two assistant tools, show_panel and hide_panel, that set a side panel's visibility by
 * key. Both share one enum schema built from the fixed key list and call one handler with a
 * visibility flag. The handler normalizes the key, rejects unknown keys with an argument
 * exception, asks the host to change visibility, and returns either an error outcome or a JSON
 * result.
 */
namespace AreaTracing;

using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Schemas;
using JalteTia.Assistant.Mcp;

internal static class PanelToolCatalog
{
    /// <summary>
    /// This list feeds the schema enum, the tool descriptions and the key check, so a key added
    /// here updates all three.
    /// </summary>
    public static readonly IReadOnlyList<string> SupportedPanels = new ReadOnlyArray<string>(new[]
    {
        "layers", "groups", "inspector", "library", "macros",
        "viewsheets", "titleblocks", "gallery", "geometry", "settings",
    });

    public static IEnumerable<ToolDefinition> GetToolDefinitions()
    {
        yield return new ToolDefinition(
            "show_panel",
            "Show panel",
            "Open a side panel (shows and focuses it). Keys: " + string.Join(", ", SupportedPanels) + ".",
            SchemaHelpers.BuildObject(
                ("key", SchemaHelpers.EnumProperty("The panel to open or close.", SupportedPanels.ToArray()), true)),
            ToolKind.View,
            ctx => Panel(ctx, true),
            a => "Show panel " + a.String("key"));
        yield return new ToolDefinition(
            "hide_panel",
            "Hide panel",
            "Close a side panel. Keys: " + string.Join(", ", SupportedPanels) + ".",
            SchemaHelpers.BuildObject(
                ("key", SchemaHelpers.EnumProperty("The panel to open or close.", SupportedPanels.ToArray()), true)),
            ToolKind.View,
            ctx => Panel(ctx, false),
            a => "Hide panel " + a.String("key"));
    }

    private static Task<ToolOutcome> Panel(ToolContext ctx, bool visible)
    {
        // Trimming and lowercasing lets " Layers " pass the check as "layers".
        var key = ctx.Args.String("key").Trim().ToLowerInvariant();
        if (!SupportedPanels.Contains(key))
        {
            throw new ToolArgumentException(
                $"Unknown panel '{key}'. Valid keys: {string.Join(", ", SupportedPanels)}.");
        }

        // A false return from the host becomes an error outcome rather than an exception.
        if (!ctx.Host.SetPanelVisible(key, visible))
        {
            return Task.FromResult(ToolOutcome.Error("The app could not show panel '" + key + "'."));
        }

        var summary = visible ? "The " + key + " panel is now open." : "The " + key + " panel closed.";
        // The with-expression copies the JSON outcome so the same summary is also set as its
        // Summary property.
        var outcome = ToolOutcome.Json(new JsonObject { ["panel"] = key, ["visible"] = visible, ["summary"] = summary })
            with
        { Summary = summary };
        return Task.FromResult(outcome);
    }
}
