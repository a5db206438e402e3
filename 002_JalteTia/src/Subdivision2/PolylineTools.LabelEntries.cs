using System.Text.Json.Nodes;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Model;

namespace Subdivision2;

internal static partial class PolylineTools
{
    /// <summary>
    /// The options a run may be tried with. The keys that would vary the grid angle are not known
    /// from the callers, so the one option is the call's own arguments, under the id "A".
    /// </summary>
    private static List<AngleOption> BuildLabelEntries(ToolContext context) =>
        [new AngleOption("A", "A", 0, context.Args.Raw.DeepClone().AsObject())];

    /// <summary>The lowest Y of what stands in the document after the placement, or the anchor's Y when nothing lower does.</summary>
    private static double ResolveMinimumSpacing(Document document, JsonObject payload, double anchorY)
    {
        var extents = document.ComputeExtents();
        return extents.IsEmpty ? anchorY : Math.Min(anchorY, extents.Min.Y);
    }
}
