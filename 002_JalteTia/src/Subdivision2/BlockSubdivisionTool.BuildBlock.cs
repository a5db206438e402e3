/*
 * Validates planning arguments, then rebuilds the parameters block definition of the live document
 * and reports the applied values as JSON. Values come from a preset entry, explicit arguments,
 * attributes already stored in the document and host or document defaults; bad input throws before
 * the block collection is touched. Each resolved value becomes an invisible attribute definition,
 * and the old block is swapped for the new one inside one transaction whose undo and redo
 * callbacks read the shared BlockBuildState.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Localization;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Text;

namespace Subdivision2;

internal static partial class BlockSubdivisionTool
{
    /// <summary>
    /// Resolves the planning parameters — from a preset key, explicit arguments or both —
    /// and writes them as attribute definitions of the parameters block in the live document.
    /// </summary>
    private static Task<ToolOutcome> BuildBlockAsync(ToolContext ctx)
    {
        // The state object carries the document, the new block and any replaced block so the
        // callbacks recorded in the transaction can reach them later.
        var state = new BlockBuildState();
        var args = ctx.Args;
        state.document = ctx.Document;

        // 1. Resolve the preset; an unknown key is rejected before anything is written.
        PlanningParameters? preset = null;
        if (args.OptionalString(StringTable.PresetArgument()) is { } key)
        {
            // The error text lists every valid preset key joined by a separator, so the caller
            // sees the accepted choices.
            if (!ParameterTable.TryGetValue(key, out var entry))
                throw new ToolArgumentException(
                    StringTable.UnknownPresetMessage() +
                    string.Join(StringTable.GetString205(), ParameterTable.Keys) + StringTable.GetString165());
            // Item1 holds the parameter set; Item2 of the same entry is reported as the source at
            // the end.
            preset = entry.Item1;
        }

        // Without a preset at least one explicit argument is required.
        if (preset is null && !args.Has(StringTable.MunicipalityArgument()) &&
            !args.Has(StringTable.DrawingScaleArgument()) && !args.Has(StringTable.AnnotationHeightsArgument()) &&
            !ParameterKeys.Any(args.Has))
            throw new ToolArgumentException(StringTable.MissingParametersMessage());

        // The preset may still be null here when only explicit arguments were given.
        var parameters = ApplyLotArguments(ctx, preset);

        // Applied after the lot arguments, so a given municipality wins; surrounding spaces are
        // trimmed away.
        var municipality = args.OptionalString(StringTable.MunicipalityArgument());
        if (municipality is not null)
            parameters = parameters with { Municipality = municipality.Trim() };

        // 2. Drawing scale: explicit argument, else the stored value, else the document default.
        double? scale = args.OptionalDouble(StringTable.DrawingScaleArgument())
            ?? ReadNumericAttribute(state.document)
            ?? Math.Round(BlockTools.GetDefaultInsertScale(state.document));
        // Because the last fallback is a plain double, the chain always yields a value; zero or
        // negative is rejected wherever it came from, e.g. a default of 0.4 rounds to 0 and fails.
        if (scale is <= 0.0)
            throw new ToolArgumentException(StringTable.InvalidScaleMessage());

        // 3. Annotation heights, with per-field overrides validated against the catalogue.
        var heights = ReadAnnotationHeights(state.document);
        // Only a JSON object is read as per-field overrides; another shape still satisfies the
        // earlier "at least one argument" check but changes nothing here.
        if (((JsonNode)args.Raw)[StringTable.AnnotationHeightsArgument()] is JsonObject overrides)
        {
            // With no stored heights, the host values become the base, so fields not overridden
            // keep the host figures.
            heights ??= ctx.Host.AnnotationHeights;
            foreach (var (field, valueNode) in overrides)
            {
                // Field names must match a catalogue entry exactly.
                if (!AnnotationHeights.Fields.Any(f => f.Item1 == field))
                    throw new ToolArgumentException(
                        $"{StringTable.UnknownHeightPrefix()}{field}{StringTable.UnknownHeightInfix()}" +
                        $"{string.Join(StringTable.GetString205(), AnnotationHeights.Fields.Select(f => f.Item1))}{StringTable.GetString165()}");
                // Nulls, objects, arrays, non-numeric values and heights of 0 or less are all
                // rejected.
                if (valueNode is not JsonValue value || !value.TryGetValue<double>(out var height) || height <= 0.0)
                    throw new ToolArgumentException(StringTable.InvalidHeightPrefix() + field + StringTable.InvalidHeightSuffix());
                // The result is assigned back, so each later override builds on the earlier ones.
                heights = heights.With(field, height);
            }
        }

        // 4. Build the definition: one attribute per parameter, every figure printed invariantly.
        state.originalBlock = new BlockDefinition(StringTable.ParametersBlockName())
        {
            Description = StringTable.ParametersBlockDescription(),
        };
        // Falls back to the default layer when the named layer does not exist.
        var layer = state.document.Layers[StringTable.GetString17()] ?? state.document.DefaultLayer;

        (string Tag, string Value)[] attributes =
        [
            (StringTable.PresetTag(), parameters.Preset),
            (StringTable.MunicipalityTag(), parameters.Municipality),
            (StringTable.FrontMinTag(), parameters.FrontMin.ToString(Invariant)),
            (StringTable.AreaMinTag(), parameters.AreaMin.ToString(Invariant)),
            (StringTable.DepthTag(), parameters.Depth.ToString(Invariant)),
            (StringTable.StreetWidthTag(), parameters.StreetWidth.ToString(Invariant)),
            (StringTable.BlockLengthTag(), parameters.BlockLength.ToString(Invariant)),
            (StringTable.CornerRadiusTag(), parameters.CornerRadius.ToString(Invariant)),
            (StringTable.PublicMinPctTag(), parameters.PublicMinPct.ToString(Invariant)),
            (StringTable.GreenMinPctTag(), parameters.GreenMinPct.ToString(Invariant)),
            (StringTable.InstitutionalMinPctTag(), parameters.InstitutionalMinPct.ToString(Invariant)),
            (StringTable.GreenAppMaxPctTag(), parameters.GreenAppMaxPct.ToString(Invariant)),
            (StringTable.CornerStyleTag(), parameters.CornerStyle),
            (StringTable.SidewalkTag(), parameters.Sidewalk.ToString(Invariant)),
        ];
        // Scale and heights follow the fourteen fixed attributes, so they take the next offsets.
        if (scale.HasValue)
            attributes = [.. attributes, (StringTable.ScaleTag(), scale.Value.ToString(Invariant))];
        if (heights is not null)
            attributes = [.. attributes, (StringTable.AnnotationHeightsTag(), heights.Serialize())];

        for (var i = 0; i < attributes.Length; i++)
        {
            // Attribute i sits at y = -2i, e.g. the scale attribute (i = 14) lands at y = -28;
            // prompt, default and value all carry the same text and each gets a fresh handle.
            state.originalBlock.Entities.Add(new AttributeDefinition(layer, attributes[i].Tag, new Vector3d(0.0, -i * 2, 0.0), 1.0)
            {
                Prompt = attributes[i].Tag,
                DefaultValue = attributes[i].Value,
                Value = attributes[i].Value,
                Modes = AttributeModes.Invisible,
                Handle = state.document.AllocateHandle(),
            });
        }

        // 5. Replace any existing parameters block inside one undoable transaction.
        using (var transaction = state.document.StartTransaction(ctx.UndoName))
        {
            // An existing block of the same name is replaced rather than duplicated.
            state.replacementBlock = state.document.Blocks[StringTable.ParametersBlockName()];
            if (state.replacementBlock is not null)
            {
                state.document.Blocks.Remove(state.replacementBlock);
                // The callback pair is recorded between removal and addition, so undo and redo can
                // swap the two blocks through the state fields.
                transaction.Record(state.ApplyReplacementBlock, state.RestoreOriginalBlock, false);
                state.document.Blocks.Add(state.originalBlock);
            }
            else
                ToolCatalog3.AddNamedItem(transaction, state.document.Blocks, state.originalBlock);
            transaction.Commit();
        }

        // 6. Report what was applied.
        var result = new JsonObject
        {
            [StringTable.GetString181()] = StringTable.AppliedMessage() +
                (parameters.Municipality.Length > 0
                    ? StringTable.GetString1043() + parameters.Municipality + StringTable.MunicipalitySuffix()
                    : StringTable.GetString165()),
            [StringTable.ParametersKey()] = ToLotJson(parameters, StringTable.ParametersLabel()),
        };
        if (scale.HasValue)
            result[StringTable.ScaleKey()] = StringTable.ScalePrefix() + scale.Value.ToString(StringTable.ScaleFormat(), Invariant);
        if (heights is not null)
            result[StringTable.AnnotationHeightsKey()] = new JsonObject(
                [.. heights.ToDictionary().Select(pair => new KeyValuePair<string, JsonNode?>(pair.Key, pair.Value))]);
        // The source appears only when the resulting preset name is a key of the table.
        if (ParameterTable.TryGetValue(parameters.Preset, out var source))
            result[StringTable.SourceKey()] = source.Item2;

        // All work is synchronous, so an already completed task is returned.
        return Task.FromResult(ToolOutcome.Json(result));
    }
}
