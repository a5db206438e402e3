using System.Text.Json.Nodes;
using JalteTia.Assistant.Mcp;
using JalteTia.Assistant.Mcp.Tools;
using JalteTia.Editor.Lots;
using JalteTia.Editor.Scripting;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using Localization;

namespace Subdivision2;

internal static partial class PolylineTools
{
    /// <summary>
    /// Puts what a loteamento run has drawn into one group (the group of the same name from an
    /// earlier run is replaced), so the layout is selected, moved or wiped as a whole; undo takes
    /// the group back out.
    /// </summary>
    private static void AddGeneratedGroup(ToolContext context, List<Entity> generated)
    {
        Document document = context.Document;
        string name = StringTable.GeneratedGroupName();
        EntityGroup? previous = document.Groups.Find(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase));
        var group = new EntityGroup(name);
        group.Entities.AddRange(generated);
        using Transaction transaction = document.StartTransaction(context.UndoName);
        if (previous is not null)
        {
            document.Groups.Remove(previous);
            transaction.Record(() => document.Groups.Add(previous), () => document.Groups.Remove(previous), false);
        }
        document.Groups.Add(group);
        transaction.Record(() => document.Groups.Remove(group), () => document.Groups.Add(group), false);
        transaction.Commit();
    }

    /// <summary>
    /// Wipes what the previous loteamento run drew: the members of its group that are still in the
    /// drawing are erased and the group goes. Returns how many entities were erased (0 without a
    /// previous run).
    /// </summary>
    private static int RemoveGeneratedEntities(ToolContext context)
    {
        Document document = context.Document;
        string name = StringTable.GeneratedGroupName();
        EntityGroup? group = document.Groups.Find(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase));
        if (group is null)
            return 0;
        var inSpace = new HashSet<Entity>(document.CurrentSpace.Entities, ReferenceEqualityComparer.Instance);
        List<Entity> erased = group.Entities.Where(inSpace.Contains).ToList();
        using Transaction transaction = document.StartTransaction(context.UndoName);
        transaction.Erase(erased, null);
        document.Groups.Remove(group);
        transaction.Record(() => document.Groups.Add(group), () => document.Groups.Remove(group), false);
        transaction.Commit();
        return erased.Count;
    }

    /// <summary>
    /// Applies a lot style: stores it in the drawing (style block), rewrites every labelled lot's
    /// record with the style's label and quadra-name flag and relabels them, then colours the lots
    /// as the style says. The result holds the style, the lot count and a summary.
    /// </summary>
    private static async Task<JsonObject> BuildStyleResultAsync(ToolContext context, Func<string, ToolDefinition> toolLookup, LoteamentoStyle style)
    {
        Document document = context.Document;
        LotLabelStyle label = style.ToLabel();
        var session = context.Session(new ScriptEditorUi());
        var lots = new List<Polyline>();
        using (session.UseEntityDefaults())
        using (Transaction transaction = document.StartTransaction(context.UndoName))
        {
            WriteStyleBlock(document, transaction, style);
            foreach (var (lot, record) in LotLabeling.Labeled(document).ToList())
            {
                transaction.Modify(lot);
                lot.SetAppData(LotRecord.AppName, (record with { Style = label, ShowQuadra = style.QuadraNames }).ToJson());
                lots.Add(lot);
            }
            if (lots.Count > 0)
                LotLabeling.Update(document, transaction, session.TextMeasurer, lots, false);
            transaction.Commit();
        }
        await CountLotsAsync(context, toolLookup, style).ConfigureAwait(true);
        return new JsonObject
        {
            [StringTable.GetString266()] = style.ToJson(),
            [StringTable.StyledLotsKey()] = lots.Count,
            [StringTable.GetString181()] = $"{style.Summary()}{StringTable.StyledLotsInfix()}{lots.Count}{StringTable.StyledLotsSuffix()}",
        };
    }

    /// <summary>The labels step the LOTEAMENTO_DIVIDIR command runs after the lots are made: the gleba's layouts.</summary>
    internal static Task<JsonArray> ListLabelToolsAsync(ToolContext context, Func<string, ToolDefinition> toolFactory) =>
        RunSubdivisionAsync(context, toolFactory);
}
