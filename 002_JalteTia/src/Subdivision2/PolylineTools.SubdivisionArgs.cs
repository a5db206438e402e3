/*
 * Builds a complete subdivision layout inside one closed boundary polyline by calling other
 * registered tools in a fixed order: style, axes, blocks, streets, lots, sidewalks, hatches,
 * dimensions, sides, area table and legend. Each tool is called through ApplyStyleAsync with a
 * JSON argument object, and most objects carry the boundary's handle so each tool targets the same
 * perimeter. Notes gathered along the way in rows become the summary. Entities already present
 * after the old layout is removed are snapshotted, so that at the end everything drawn in this run
 * can be grouped and counted.
 */
using System.Text.Json.Nodes;
using Localization;
using Schemas;
using JalteTia.Assistant.Mcp;
using JalteTia.Assistant.Mcp.Tools;
using JalteTia.Core.Entities;

namespace Subdivision2;

internal static partial class PolylineTools
{
    /// <summary>
    /// Returns the block summary built from the dimensions, area table and legend results, the
    /// notes and items, plus a timings object. ToolFailureException is caught only around the two
    /// hatch calls; a failure anywhere else propagates and ends the run partway.
    /// </summary>
    private static async Task<JsonObject> BuildSubdivisionArgsAsync(ToolContext context, Func<string, ToolDefinition> toolLookup)
    {
        var document = context.Document;
        var toolArgs = context.Args;

        // Boundary: the perimeter entity, its polygon and its handle.
        var boundaryEntity = BlockSubdivisionTool.ResolveSingleEntity(context, StringTable.GetString1031());
        var boundaryPolygon = BlockSubdivisionTool.BuildValidPolygon(BlockSubdivisionTool.ReadClosedVertices(boundaryEntity));
        // The boundary handle, in invariant text, is the key value used to point the axes, blocks,
        // streets, lots and legend tools at this perimeter.
        var layerName = JsonExtensions.ToInvariantString(boundaryEntity.Handle);
        var rows = new JsonArray();
        var timings = new Dictionary<string, double>();
        // The timings dictionary is stored in asyncTotals before the first step runs. Its entries
        // are written into the result at the end, largest first.
        asyncTotals.Value = timings;

        // The second arguments of ApplyStepAsync rise in call order from 0.02 to 0.93. The lots
        // branches use their own values in between.
        await ApplyStepAsync(StringTable.StylingStep(), 0.02).ConfigureAwait(true);

        // 1. Wipe the previous layout and remember what was already drawn.
        var index = RemoveGeneratedEntities(context);
        // The snapshot is taken after the old layout is removed and compares by reference, so
        // entities drawn by this run can later be told apart from everything else.
        var excludedEntities = new HashSet<Entity>(document.CurrentSpace.Entities, ReferenceEqualityComparer.Instance);

        var style = CopyKeys(toolArgs.Raw[StringTable.StyleArgument()] as JsonObject, lotStyleNames);
        // The style tool runs when style keys were given, or when the document has no lot
        // parameters yet. In the second case it runs with the default preset alone.
        if (style.Count > 0 || BlockSubdivisionTool.ReadLotParameters(document) is null)
        {
            if (style.Count == 0)
                style[StringTable.PresetKey()] = StringTable.DefaultPresetName();
            await ApplyStyleAsync(context, toolLookup, StringTable.GetString746(), style).ConfigureAwait(true);
        }

        // This is read again after the style step because that step can write the parameters the
        // first read did not find.
        var sourceSetCopy = BlockSubdivisionTool.ReadLotParameters(document);
        var totalArea = BlockSubdivisionTool.ReadNumericAttribute(document) ?? BlockTools.GetDefaultInsertScale(document);
        // For example, a stored attribute of 2 and a paper scale of 500 give an area value of
        // 1000. totalArea itself also becomes the hatch scale.
        var area = totalArea * AnnotationExport.GetPaperScale(document);

        // 2. Street axes.
        if (toolArgs.Raw[StringTable.AxesArgument()] is JsonArray axes && axes.Count > 0)
        {
            // The axes are deep-cloned because a System.Text.Json node that already has a parent
            // throws when it is added to a second object.
            await ApplyStyleAsync(context, toolLookup, StringTable.AxesToolName(), new JsonObject
            {
                [StringTable.GetString1031()] = layerName,
                [StringTable.AxesArgument()] = axes.DeepClone(),
            }).ConfigureAwait(true);
        }

        await ApplyStepAsync(StringTable.BlocksStep(), 0.06).ConfigureAwait(true);

        // 3. Blocks.
        var blockArgs = CopyKeys(toolArgs.Raw[StringTable.BlocksArgument()] as JsonObject,
        [
            StringTable.BlockOptionKey1(),
            StringTable.BlockOptionKey2(),
            StringTable.GetString275(),
            StringTable.BlockOptionKey3(),
            StringTable.BlockOptionKey4(),
            StringTable.BlockOptionKey5(),
        ]);
        // This is set after CopyKeys, so it overrides any boundary value the caller put in the
        // block options.
        blockArgs[StringTable.GetString1031()] = layerName;
        var blocks = await ApplyStyleAsync(context, toolLookup, StringTable.BlocksToolName(), blockArgs).ConfigureAwait(true);

        // Street widths by axis handle, plus the plaza.
        var entry = new JsonObject();
        var label = ReadModeArgument(toolArgs);
        var hatch = BuildHatchOptions(toolArgs, label, boundaryPolygon);
        if (hatch is not null)
        {
            var plan = BuildSetbackLayout(context, boundaryPolygon, blocks, new ToolArgs(hatch), label, sourceSetCopy);
            foreach (var axis in plan.Axes)
                entry[JsonExtensions.ToInvariantString(axis.Handle)] = new ToolArgs(hatch).Double(StringTable.GetString232(), sourceSetCopy.StreetWidth);
            if (plan.Note is { } note)
                rows.Add(note);
            await ArrangePlazaAsync(context, toolLookup, boundaryPolygon, layerName, sourceSetCopy, plan.Plaza, true).ConfigureAwait(true);
        }

        await ApplyStepAsync(StringTable.StreetsStep(), 0.12).ConfigureAwait(true);

        // 4. Streets.
        var streetArgs = new JsonObject { [StringTable.GetString1031()] = layerName };
        // Street widths are sent only when the setback plan produced at least one axis; otherwise
        // the streets tool gets just the boundary handle.
        if (entry.Count > 0)
            streetArgs[StringTable.StreetWidthsKey()] = entry;
        await ApplyStyleAsync(context, toolLookup, StringTable.StreetsToolName(), streetArgs).ConfigureAwait(true);

        await ApplyStepAsync(StringTable.LotsStep(), 0.18).ConfigureAwait(true);

        // 5. Green areas and lots.
        var summary = toolArgs.Raw[StringTable.LotsArgument()] as JsonObject;
        JsonArray items;
        int count;
        // With green areas, items start with the green-area output and the lot layouts are
        // appended after counting. Without them, layouts, results, a second layout pass and a
        // second layout listing are appended in that order.
        if (summary?[StringTable.GreenAreasKey()] is JsonArray greenAreas)
        {
            items = await BuildGreenAreaAsync(context, toolLookup, boundaryPolygon, layerName, sourceSetCopy, greenAreas).ConfigureAwait(true);
            await ApplyStepAsync(StringTable.LayoutsStep(), 0.26).ConfigureAwait(true);
            count = await CountLotsAsync(context, toolLookup, boundaryPolygon,
                toolArgs.Raw[StringTable.LotOptionsArgument()] as JsonObject,
                summary[StringTable.LotOptionsKey()] as JsonObject,
                null).ConfigureAwait(true);
            await ApplyStepAsync(StringTable.LabelsStep(), 0.36).ConfigureAwait(true);
            // Nodes are cloned because each returned node still belongs to its source array.
            foreach (var node in await ListLayoutsAsync(context, toolLookup, boundaryPolygon, layerName, sourceSetCopy).ConfigureAwait(true))
                items.Add(node?.DeepClone());
        }
        else
        {
            await ApplyStepAsync(StringTable.LayoutsStep(), 0.2).ConfigureAwait(true);
            count = await CountLotsAsync(context, toolLookup, boundaryPolygon,
                toolArgs.Raw[StringTable.LotOptionsArgument()] as JsonObject,
                summary?[StringTable.LotOptionsKey()] as JsonObject,
                null).ConfigureAwait(true);
            items = await ListLayoutsAsync(context, toolLookup, boundaryPolygon, layerName, sourceSetCopy).ConfigureAwait(true);
            await ApplyStepAsync(StringTable.ResultsStep(), 0.28).ConfigureAwait(true);

            // This is captured before BuildResultsAsync draws, so BuildLayoutAsync receives the
            // polylines that were inside the boundary beforehand.
            var seenEntities = FindPolylinesInside(document, boundaryPolygon);
            foreach (var node in await BuildResultsAsync(context, toolLookup, boundaryPolygon, layerName, sourceSetCopy, entry, ReadLabelArgument(toolArgs, label)).ConfigureAwait(true))
                items.Add(node?.DeepClone());

            await ApplyStepAsync(StringTable.LayoutsStep(), 0.32).ConfigureAwait(true);
            await BuildLayoutAsync(context, toolLookup, boundaryPolygon, seenEntities,
                toolArgs.Raw[StringTable.LotOptionsArgument()] as JsonObject,
                summary?[StringTable.LotOptionsKey()] as JsonObject).ConfigureAwait(true);

            await ApplyStepAsync(StringTable.LabelsStep(), 0.38).ConfigureAwait(true);
            foreach (var node in await ListLayoutsAsync(context, toolLookup, boundaryPolygon, layerName, sourceSetCopy).ConfigureAwait(true))
                items.Add(node?.DeepClone());
        }

        // For example, 12 lots add the note "12" followed by the suffix. A count of zero adds no
        // note.
        if (count > 0)
            rows.Add($"{count}{StringTable.LotsCountSuffix()}");

        // 6. Sidewalks.
        if (sourceSetCopy.Sidewalk > 0)
        {
            var outlined = DrawLotOutlines(context, boundaryPolygon, sourceSetCopy);
            // The sidewalk width is printed with two decimals and the outlined value with none. No
            // note is added when nothing was outlined.
            if (outlined > 0)
                rows.Add($"{StringTable.SidewalkNotePrefix()}{BlockSubdivisionTool.FormatNumber(sourceSetCopy.Sidewalk, 2)}{StringTable.SidewalkNoteInfix()}{BlockSubdivisionTool.FormatNumber(outlined, 0)}{StringTable.SidewalkNoteSuffix()}{StringTable.AreaUnitLabel()}{StringTable.GetString165()}");
        }

        // 7. Hatches.
        if (toolArgs.Bool(StringTable.HatchArgument(), true))
        {
            // This pass hatches every polyline on the hatch layer that intersects the boundary,
            // whether or not it existed before this run.
            var hatched = BlockSubdivisionTool.PolylinesOnLayer(document, BlockSubdivisionTool.LayerNames[StringTable.HatchLayerKey()])
                .Where(p => BlockSubdivisionTool.SafeIntersects(boundaryPolygon, BlockSubdivisionTool.BuildValidPolygon(BlockSubdivisionTool.ReadClosedVertices(p))))
                .ToList();
            if (hatched.Count > 0)
            {
                try
                {
                    await ApplyStyleAsync(context, toolLookup, StringTable.HatchToolName(), new JsonObject
                    {
                        [StringTable.GetString244()] = new JsonArray([.. hatched.Select(p => (JsonNode?)JsonExtensions.ToInvariantString(p.Handle))]),
                        [StringTable.GetString270()] = StringTable.HatchModeValue(),
                        [StringTable.HatchScaleKey()] = totalArea,
                        [StringTable.GetString238()] = BlockSubdivisionTool.LayerNames[StringTable.HatchLayerKey()],
                        [StringTable.GetString240()] = StringTable.GetString972(),
                        [StringTable.HatchPatternKey()] = StringTable.HatchPatternValue(),
                    }).ConfigureAwait(true);
                }
                catch (ToolFailureException e)
                {
                    // A hatch failure becomes a note instead of stopping the run, so the
                    // dimension, legend and summary steps still execute.
                    rows.Add(StringTable.HatchFailurePrefix() + e.Message);
                }
            }
        }

        if (toolArgs.Bool(StringTable.HatchArgument(), true))
        {
            // Unlike the first pass, this one skips only polylines from the snapshot, so it
            // hatches what this run created on the secondary layer, wherever it lies.
            var secondary = BlockSubdivisionTool.PolylinesOnLayer(document, StringTable.SecondaryHatchLayer())
                .Where(p => !excludedEntities.Contains(p))
                .ToList();
            if (secondary.Count > 0)
            {
                try
                {
                    await ApplyStyleAsync(context, toolLookup, StringTable.HatchToolName(), new JsonObject
                    {
                        [StringTable.GetString244()] = new JsonArray([.. secondary.Select(p => (JsonNode?)JsonExtensions.ToInvariantString(p.Handle))]),
                        [StringTable.GetString270()] = StringTable.HatchModeValue(),
                        [StringTable.HatchScaleKey()] = totalArea,
                        [StringTable.GetString238()] = StringTable.SecondaryHatchLayer(),
                        [StringTable.GetString240()] = StringTable.GetString972(),
                        [StringTable.HatchPatternKey()] = StringTable.HatchPatternValue(),
                    }).ConfigureAwait(true);
                }
                catch (ToolFailureException e)
                {
                    rows.Add(StringTable.SecondaryHatchFailurePrefix() + e.Message);
                }
            }
        }

        await ApplyStepAsync(StringTable.DimensionsStep(), 0.45).ConfigureAwait(true);

        // 8. Dimensions.
        var dimensionArgs = CopyKeys(toolArgs.Raw[StringTable.DimensionsArgument()] as JsonObject,
        [
            StringTable.DimensionOptionKey1(),
            StringTable.DimensionOptionKey2(),
            StringTable.DimensionOptionKey3(),
        ]);
        var itemObject = await ApplyStyleAsync(context, toolLookup, StringTable.DimensionsToolName(), dimensionArgs).ConfigureAwait(true);

        // One-sided or two-sided lots.
        if (toolArgs.Has(StringTable.TwoSidedArgument()))
        {
            var lotStyle = ReadStyleFromBlock(document) ?? LoteamentoStyle.Default;
            var isDone = toolArgs.Bool(StringTable.TwoSidedArgument(), false);
            // The style call is skipped only when two sides are requested and the style already
            // has two sides.
            if (!(isDone && lotStyle.Sides))
            {
                // The cases are: requested one-sided and the style is one-sided, so the style is
                // reapplied unchanged; requested and current sides differ, so a copy with the
                // custom preset and the requested sides is applied.
                await BuildStyleResultAsync(context, toolLookup, lotStyle.Sides != isDone
                    ? lotStyle with { Preset = StringTable.CustomPresetName(), Sides = isDone }
                    : lotStyle).ConfigureAwait(true);
            }
            if (!isDone)
                rows.Add(StringTable.OneSidedNote());
        }

        // 9. Area table.
        var header = new JsonObject();
        // The area table is on unless the caller sets its flag to false. In that case a note
        // records the skip, and header stays empty.
        if (toolArgs.Bool(StringTable.AreaTableArgument(), true))
            await ApplyToPolygonAsync(context, toolLookup, boundaryPolygon, layerName, sourceSetCopy, totalArea, area, header).ConfigureAwait(true);
        else
            rows.Add(StringTable.AreaTableSkippedNote());

        await ApplyStepAsync(StringTable.LegendStep(), 0.85).ConfigureAwait(true);

        // 10. Legend.
        var footer = await ApplyStyleAsync(context, toolLookup, StringTable.LegendToolName(), new JsonObject
        {
            [StringTable.GetString1031()] = layerName,
        }).ConfigureAwait(true);

        await ApplyStepAsync(StringTable.SummaryStep(), 0.93).ConfigureAwait(true);

        // The notes come from processing rows after every step has had its chance to add one. Rows
        // is also passed on unchanged.
        var notes = await ProcessEntriesAsync(context, toolLookup, rows).ConfigureAwait(true);

        // Group everything this run has drawn.
        var generated = document.CurrentSpace.Entities.Where(e => !excludedEntities.Contains(e)).ToList();
        // Grouping comes after every drawing step, so the group and the count passed to the
        // summary include the hatches, dimensions, area table and legend.
        AddGeneratedGroup(context, generated);

        var result = BuildBlockSummary(itemObject, header, footer, notes, items, rows, totalArea, index, generated.Count);
        // Timings are ordered by descending duration, and each value is rounded for JSON.
        result[StringTable.TimingsKey()] = new JsonObject([.. timings
            .OrderByDescending(kv => kv.Value)
            .Select(kv => new KeyValuePair<string, JsonNode?>(kv.Key, JsonExtensions.RoundForJson(kv.Value)))]);
        return result;
    }
}
