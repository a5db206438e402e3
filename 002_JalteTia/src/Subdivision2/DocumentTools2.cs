/*
 * Defines two assistant tools: one runs an editor script against the drawing, and one zooms the
 * view. GetDefinitions yields both definitions. The script definition points at
 * ExecuteScriptAsync, while the zoom handler is an inline lambda. ExecuteScriptAsync first records
 * the current space's entity count, its handles and the open undo depth. After the script runs, it
 * uses that snapshot to find the new entities, roll them back on a label error and count the
 * additions for its JSON report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Localization;
using Schemas;
using JalteTia.Assistant.Mcp;
using JalteTia.Assistant.Mcp.Tools;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;

namespace Subdivision2;

internal static class DocumentTools2
{
    // The script tool (a write) and the zoom tool (a view).
    public static IEnumerable<ToolDefinition> GetDefinitions()
    {
        // The script argument is required and the boolean flag is optional. The label lambda shows
        // the script text collapsed and cut to 60 characters.
        yield return new ToolDefinition(StringTable.GetString495(), StringTable.GetString13265(), StringTable.GetString13266(), SchemaHelpers.BuildObject((StringTable.GetString248(), SchemaHelpers.ObjectProperty(StringTable.GetString13267()), true), (StringTable.GetString146(), SchemaHelpers.BooleanProperty(StringTable.GetString13268()), false)), ToolKind.Write, ExecuteScriptAsync, args => StringTable.GetString13264() + AssistantEngine.CollapseAndTruncate(args.String(StringTable.GetString248()), 60));
        yield return new ToolDefinition(StringTable.GetString575(), StringTable.GetString13269(), StringTable.GetString13270(), SchemaHelpers.BuildObject((StringTable.GetString3146(), SchemaHelpers.BooleanProperty(StringTable.GetString13271()), false), (StringTable.GetString1422(), SchemaHelpers.WindowSchema(StringTable.GetString13272()), false), (StringTable.GetString244(), SchemaHelpers.ObjectArraySchema(StringTable.GetString13273()), false)), ToolKind.View, context =>
        {
            // Extents are chosen in order: an explicit window, then the listed entities (capped at
            // MaxQueryResults), then everything in the current space.
            BoundingBox3d extents = context.Args.OptionalWindow(StringTable.GetString1422()) is { } window ? window : context.Args.Has(StringTable.GetString244()) ?
                context.Document.ComputeExtents(context.Args.Entities(context.Document, StringTable.GetString244(), context.Limits.MaxQueryResults), null) :
                context.Document.ComputeExtents(null, context.Document.CurrentSpace);
            // An empty box returns an error before ZoomTo is called, so the view is never moved to
            // nothing.
            if (extents.IsEmpty)
            { return Task.FromResult(ToolOutcome.Error(StringTable.GetString1423())); }
            context.Host.ZoomTo(extents);
            return Task.FromResult(ToolOutcome.Json(new JsonObject { [StringTable.GetString181()] = StringTable.GetString1424() }));
        }, null);
    }

    // Runs the script through the editor, then reports what the drawing shows happened.
    // New entities that fail the lot check are undone back to the entry depth.
    private static async Task<ToolOutcome> ExecuteScriptAsync(ToolContext context)
    {
        string script = context.Args.String(StringTable.GetString248());
        // An over-long script throws an argument exception rather than returning a warning
        // outcome.
        if (script.Length > context.Limits.MaxScriptLength)
        { throw new ToolArgumentException(StringTable.GetString13274() + script.Length + StringTable.GetString13275() + context.Limits.MaxScriptLength + StringTable.GetString165()); }
        // A refusal returns before anything is captured or run, so the drawing and the undo stack
        // stay untouched.
        if (CommandFilter.ScriptRefusal(script) is { } refusal)
        { return ToolOutcome.Warning(refusal, StringTable.GetString13276()); }
        Document document = context.Document;
        int countBefore = document.CurrentSpace.Entities.Count;
        // New entities are later found by handle, not by position, so the entities kept from
        // before are never passed to the label check.
        HashSet<ulong> existingHandles = document.CurrentSpace.Entities.Select(entity => entity.Handle).ToHashSet();
        // This depth is the floor for rollback: only steps opened after this point get undone.
        int openDepth = document.Undo.OpenGroupStepCount;
        // ConfigureAwait(true) resumes on the captured context, so the document reads that follow
        // run where they ran before the await.
        ScriptRunResult result = await ScriptTools.RunScriptAsync(context, script, null, null).ConfigureAwait(true);
        if (LotValidator.FindLabelError(document, document.CurrentSpace.Entities.Where(entity => !existingHandles.Contains(entity.Handle)).ToList()) is { } labelError)
        {
            // The loop stops once the entry depth is reached, or as soon as UndoLastInGroup
            // reports false. This prevents endless spinning when nothing more can be undone.
            while (document.Undo.OpenGroupStepCount > openDepth && document.Undo.UndoLastInGroup())
            { }
            return ToolOutcome.Warning(labelError + StringTable.GetString13277(), StringTable.GetString13278());
        }
        // This is a net count. If 10 entities become 8, it reports 0 added. If the script deletes
        // 2 and adds 3, it reports 1.
        int added = Math.Max(0, document.CurrentSpace.Entities.Count - countBefore);
        JsonObject json = new()
        {
            [StringTable.GetString13279()] = result.Commands, [StringTable.GetString13280()] = added
        };
        // Refused, over-limit and timed-out runs are checked in that order, and only the first
        // that matches is reported.
        if (result.Refused is { } refused)
        {
            json[StringTable.GetString200()] = refused.Summary;
            // The command count is added to the guidance only when at least one command ran.
            json[StringTable.GetString511()] = refused.Guidance + (result.Commands <= 0 ? string.Empty : StringTable.GetString13281() + result.Commands + StringTable.GetString13282());
            return new ToolOutcome(JsonExtensions.ToJsonString(json), false)
            {
                Level = ToolLevel.Warning, Summary = refused.Summary
            };
        }
        if (result.OverLimit)
        {
            json[StringTable.GetString201()] = StringTable.GetString13283() +
                context.Limits.MaxEntitiesPerCall + StringTable.GetString13284();
            return new ToolOutcome(JsonExtensions.ToJsonString(json), true)
            {
                Summary = StringTable.GetString13285() +
                context.Limits.MaxEntitiesPerCall + StringTable.GetString13286(),
            };
        }
        if (result.TimedOut)
        {
            json[StringTable.GetString201()] = StringTable.GetString13287() +
                context.Limits.CallTimeout.TotalSeconds.ToString(StringTable.GetString17()) + StringTable.GetString13288();
            return new ToolOutcome(JsonExtensions.ToJsonString(json), true)
            {
                Summary = StringTable.GetString13289() + context.Limits.CallTimeout.TotalSeconds.ToString(StringTable.GetString17()) + StringTable.GetString8056(),
            };
        }
        // The transcript is attached for an incomplete run or when asked for.
        if (result.Incomplete || context.Args.Bool(StringTable.GetString146(), false))
        {
            // An incomplete run gets the last 12 transcript lines, and a requested transcript gets
            // the last 40.
            json[StringTable.GetString13290()] = ScriptTools.LastLines(result.Transcript, result.Incomplete ? 12 : 40);
        }
        // The status text has three cases: incomplete, no net additions, or the command count
        // together with the added count.
        json[StringTable.GetString181()] =
            result.Incomplete ? StringTable.GetString13294() : added <= 0 ? result.Commands + StringTable.GetString13291() :
            result.Commands + StringTable.GetString13292() + added + StringTable.GetString13293();
        return result.Incomplete ? new ToolOutcome(JsonExtensions.ToJsonString(json), false)
            {
                Level = ToolLevel.Warning, Summary = StringTable.GetString13295()
            }
            : ToolOutcome.Json(json);
    }
}
