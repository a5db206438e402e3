/*
 * Small helper classes each hold one or two public fields that the caller must set first. Their
 * instance methods serve as predicates or projections in LINQ queries, matching crossings,
 * options, axes, lots and sidewalks, or turning vias, areas, axes, sidewalks, lots, occupants and
 * sides into JsonObject nodes with lengths and areas rounded to two decimals. Entity handles pass
 * through FormatHandle, and the property names come from StringTable. The file also publishes the
 * lot editing tool as a lazily enumerated ToolDefinition, whose JSON argument schema is built on
 * each enumeration and whose calls go to DispatchTool.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Localization;
using Schemas;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;

namespace Subdivision2;

internal static partial class ReurbToolHandlers
{
    /// <summary>Serialises vias, public areas and axes against one REURB context.</summary>
    private sealed partial class AreaJsonContext
    {
        /// <summary>
        /// Builds one via object from fixed fields, then adds fields derived through Context:
        /// sidewalk widths, source, roadway and a nested array of its segment areas.
        /// </summary>
        internal JsonNode ViaToJson(ReurbVia via)
        {
            var result = new JsonObject
            {
                [StringTable.NameKey()] = via.Name,
                [StringTable.KindKey()] = via.Kind,
                [StringTable.WidthKey()] = Math.Round(via.Width, 2),
                [StringTable.WidthMeasuredKey()] = via.WidthMeasured,
            };
            // Widths may return null, and then the property is written as JSON null rather than
            // omitted.
            result[StringTable.SidewalkWidthsKey()] = ReurbSidewalks.Widths(Context, via)?.Text;
            // If any segment is generated, the source is GeneratedText. Otherwise it is the first
            // segment drawing that is not null or empty, falling back to ResolveText10793. For
            // example, drawings of null, "" and "B" give "B".
            result[StringTable.SourceKey()] = !via.Segments.Any(DelegateCache.Default.AreaIsGenerated)
                ? via.Segments.Select(DelegateCache.Default.AreaDrawing).FirstOrDefault(DelegateCache.Default.IsNotNullOrEmpty) ?? StringTable.ResolveText10793()
                : StringTable.GeneratedText();
            var roadway = ReurbSidewalks.Roadway(Context, via);
            // The cast to JsonNode gives the conditional a common type with null, so a missing
            // roadway is written as JSON null.
            result[StringTable.RoadwayKey()] = roadway != null ? (JsonNode)Math.Round(roadway.Roadway, 2) : null;
            // Estimated is read from a second Roadway call and is null whenever that call returns
            // null.
            result[StringTable.RoadwayEstimatedKey()] = ReurbSidewalks.Roadway(Context, via)?.Estimated;
            result[StringTable.CodeKey()] = via.Code;
            result[StringTable.AreaKey()] = Math.Round(via.Area, 2);
            // The AreaToJson delegate is created on the first via and kept in AreaSerializer, so
            // later vias reuse it. Segment order is preserved in the array.
            result[StringTable.SegmentsKey()] = new JsonArray(via.Segments
                .Select(AreaSerializer ??= new Func<ReurbArea, JsonNode>(AreaToJson))
                .ToArray());
            return result;
        }

        /// <summary>
        /// The area is taken from Context.PublicArea, not from a stored value on the area. A
        /// missing Segment gives the ResolveText10815 name and null start and end.
        /// </summary>
        internal JsonNode AreaToJson(ReurbArea area)
        {
            return new JsonObject
            {
                [StringTable.GetString1046()] = FormatHandle(area.Polyline.Handle),
                [StringTable.NameKey()] = area.Segment?.Name ?? StringTable.ResolveText10815(),
                [StringTable.StartKey()] = area.Segment?.Start,
                [StringTable.EndKey()] = area.Segment?.End,
                [StringTable.AreaKey()] = Math.Round(Context.PublicArea(area), 2),
            };
        }

        /// <summary>
        /// Axis length is converted by Context.Meters before rounding, so the output is in meters
        /// whatever the drawing units.
        /// </summary>
        internal JsonNode AxisToJson(ReurbAxis axis)
        {
            return new JsonObject
            {
                [StringTable.GetString1046()] = FormatHandle(axis.Entity.Handle),
                [StringTable.NameKey()] = axis.Name,
                [StringTable.RegisteredKey()] = axis.Registered,
                [StringTable.LengthKey()] = Math.Round(Context.Meters(axis.Length), 2),
            };
        }
    }

    /// <summary>Matches crossings and crossing decisions to one polyline.</summary>
    private sealed class CrossingContext
    {
        public Polyline TargetPolyline;

        /// <summary>
        /// Matches by handle rather than by object reference, so a different Polyline instance with
        /// the same handle still counts.
        /// </summary>
        internal bool MatchesCrossing(ReurbCrossing crossing)
        {
            return crossing.Polyline.Handle == TargetPolyline.Handle;
        }

        /// <summary>
        /// Decisions carry only a handle, so this compares against the target polyline's handle.
        /// </summary>
        internal bool MatchesDecision(ReurbCrossingDecision decision)
        {
            return decision.Handle == TargetPolyline.Handle;
        }
    }

    /// <summary>State for creating an axis on an entity.</summary>
    private sealed class AxisCreateState
    {
        public string OptionKey;
        public Entity TargetEntity;

        /// <summary>
        /// True for every option whose key is not OptionKey, which suits keeping all options except
        /// the one being replaced.
        /// </summary>
        internal bool OptionKeyDiffers(ReurbOption option)
        {
            return option.Key != OptionKey;
        }

        /// <summary>
        /// Uses reference identity, so an axis on another Entity object for the same drawing entity
        /// does not match.
        /// </summary>
        internal bool AxisOnEntity(ReurbAxis axis)
        {
            return ReferenceEquals(axis.Entity, TargetEntity);
        }
    }

    /// <summary>Checks sidewalks against the nucleus limits and serialises them.</summary>
    private sealed class SidewalkFilter
    {
        public ReurbNucleus OwnerNucleus;

        internal bool IsBelowMinimum(ReurbSidewalk sidewalk)
        {
            // The 0.005 tolerance is half of the last kept decimal. With MinSidewalk 1.50, a width
            // of 1.496 is accepted and 1.494 is flagged.
            return sidewalk.Width < OwnerNucleus.MinSidewalk - 0.005;
        }

        internal bool IsAboveMaximum(ReurbSidewalk sidewalk)
        {
            // Mirrors the lower bound: with MaxSidewalk 3.00, 3.004 passes and 3.006 is flagged.
            return sidewalk.Width > OwnerNucleus.MaxSidewalk + 0.005;
        }

        internal JsonNode SidewalkToJson(ReurbSidewalk sidewalk)
        {
            var result = new JsonObject
            {
                [StringTable.TitleKey()] = sidewalk.Lot.Title,
                [StringTable.GetString1046()] = FormatHandle(sidewalk.Lot.Polyline.Handle),
                [StringTable.StreetKey()] = sidewalk.Street,
                [StringTable.FrontKey()] = Math.Round(sidewalk.Front, 2),
            };
            // The width is rounded only when it holds a double; otherwise the property is JSON
            // null.
            result[StringTable.SidewalkWidthKey()] = sidewalk.Width is double width ? (JsonNode)Math.Round(width, 2) : null;
            // Status is decided by ReurbTables.SidewalkStatus against the same nucleus used by the
            // two range checks.
            result[StringTable.StatusKey()] = ReurbTables.SidewalkStatus(OwnerNucleus, sidewalk);
            return result;
        }
    }

    /// <summary>Lists lots of a quadra together with their occupants.</summary>
    private sealed class LotListContext
    {
        public string TargetQuadra;
        public Dictionary<string, List<ReurbOccupant>> OccupantsByLot;

        internal bool MatchesQuadra(ReurbLot lot)
        {
            // A null TargetQuadra matches every lot. Otherwise both quadra names are normalised
            // through LotKey with a null second part, so spellings that LotKey maps to the same
            // key are treated as equal.
            return TargetQuadra == null || ReurbStore.LotKey(lot.Quadra, null) == ReurbStore.LotKey(TargetQuadra, null);
        }

        internal bool HasNoOccupants(ReurbLot lot)
        {
            var occupants = OccupantsByLot.GetValueOrDefault(lot.Key);
            // A lot with no entry in the dictionary and a lot with an empty list both count as
            // having no occupants.
            return !(occupants != null && occupants.Count > 0);
        }

        /// <summary>
        /// Each lot gets its own OccupantSerializer, so occupant output can depend on that lot's
        /// data. A lot missing from the dictionary yields an empty occupants array.
        /// </summary>
        internal JsonNode LotToJson(ReurbLot lot)
        {
            var serializer = new OccupantSerializer { Lot = lot };
            var occupants = OccupantsByLot.GetValueOrDefault(serializer.Lot.Key) ?? new List<ReurbOccupant>();
            return new JsonObject
            {
                [StringTable.TitleKey()] = serializer.Lot.Title,
                [StringTable.OccupantsKey()] = new JsonArray(occupants.Select(serializer.OccupantToJson).ToArray()),
            };
        }
    }

    /// <summary>Serialises the occupants of one lot.</summary>
    private sealed class OccupantSerializer
    {
        public ReurbLot Lot;

        internal JsonNode OccupantToJson(ReurbOccupant occupant)
        {
            // Starts from the object built by MaskPersonJson and adds fields that only the
            // occupant carries.
            JsonObject result = MaskPersonJson(occupant);
            // An empty marital status is written as null rather than as an empty string.
            result[StringTable.MaritalStatusKey()] = occupant.MaritalStatus.Length > 0 ? occupant.MaritalStatus : null;
            var spouse = occupant.Spouse;
            // The spouse is serialised, through the same MaskPersonJson, only when present and not
            // IsEmpty; otherwise the field is null.
            result[StringTable.SpouseKey()] = spouse != null && !spouse.IsEmpty ? MaskPersonJson(spouse) : null;
            // The boolean is reported only when the lot's modality equals IncomeModalityText; in
            // any other modality it is null. Whitespace-only income counts as not informed.
            result[StringTable.IncomeInformedKey()] = Lot.Data.Modality == StringTable.IncomeModalityText()
                ? (JsonNode)(occupant.Income.Trim().Length > 0)
                : null;
            return result;
        }
    }

    /// <summary>Reads the arguments of a document request.</summary>
    private sealed class DocumentRequestState
    {
        public JsonObject JsonObject;
        public string BasePath;

        /// <summary>
        /// A missing key or a non-array value falls back to a new list copied from defaults, so the
        /// caller can change the result without touching the defaults array.
        /// </summary>
        internal List<string> ReadStringList(string key, string[] defaults)
        {
            if (JsonObject[key] is not JsonArray array)
            {
                return defaults.ToList();
            }
            return array.Select(DelegateCache.Default.NodeToString).ToList();
        }

        internal JsonNode ToRelativePath(string path)
        {
            // The string result is implicitly converted to a JsonNode. Paths are made relative to
            // BasePath, so BasePath must be set before use.
            return Path.GetRelativePath(BasePath, path);
        }
    }

    /// <summary>Filters lots by quadra name.</summary>
    private sealed class LotFilterState
    {
        public string QuadraName;

        internal bool InQuadra(ReurbLot lot)
        {
            // Quadra equality is delegated to ReurbQuadras.Same instead of comparing the strings
            // directly.
            return ReurbQuadras.Same(lot.Quadra, QuadraName);
        }
    }

    /// <summary>Selects lots with built area and summarises them.</summary>
    private sealed class BuiltAreaFilter
    {
        public ReurbContext ExportContext;

        internal bool HasBuiltArea(ReurbLot lot)
        {
            // Strictly greater than zero, so lots with zero built area are left out.
            return ExportContext.BuiltArea(lot) > 0d;
        }

        internal JsonNode LotSummaryToJson(ReurbLot lot)
        {
            return new JsonObject
            {
                [StringTable.TitleKey()] = lot.Title,
                [StringTable.BuiltAreaKey()] = Math.Round(ExportContext.BuiltArea(lot), 2),
            };
        }
    }

    /// <summary>Matches options by key.</summary>
    private sealed class OptionKeyMatcher
    {
        public string ExpectedKey;

        internal bool KeyEquals(ReurbOption option)
        {
            // String == is ordinal and case-sensitive, so keys must match exactly.
            return option.Key == ExpectedKey;
        }
    }

    /// <summary>Serialises lot sides against one REURB context.</summary>
    private sealed class ContextWrapper
    {
        public ReurbContext SideContext;

        internal JsonNode SideToJson(ReurbSide side)
        {
            return new JsonObject
            {
                [StringTable.IndexKey()] = side.Index,
                [StringTable.LengthKey()] = Math.Round(SideContext.Meters(side.Edge.Length), 2),
                [StringTable.NeighborKey()] = side.Neighbor.Length > 0 ? side.Neighbor : StringTable.NoNeighborText(),
            };
        }
    }

    /// <summary>The tool definitions of the lot editing tool.</summary>
    public static IEnumerable<ToolDefinition> GetToolDefinitions() => new ToolDefinitionEnumerator(-2);

    /// <summary>The tool definitions of the lot editing tool.</summary>
    private sealed class ToolDefinitionEnumerator : IEnumerable<ToolDefinition>
    {
        public ToolDefinitionEnumerator(int state)
        {
        }

        public IEnumerator<ToolDefinition> GetEnumerator()
        {
            // Yields the single lot tool definition. In the schema, the bool in each tuple is true
            // only for the action argument, whose value is limited to the listed enum. Calls are
            // dispatched to DispatchTool, and argument names go through ResolveArgName.
            yield return new ToolDefinition(
                StringTable.GetString708(),
                StringTable.LotToolDescription(),
                StringTable.LotToolTitle(),
                SchemaHelpers.BuildObject(new (string, JsonObject, bool)[]
                {
                    (StringTable.ActionKey(), SchemaHelpers.EnumProperty(StringTable.ActionDescription(), new[]
                    {
                        StringTable.LotAction1(), StringTable.LotAction2(), StringTable.LotAction3(), StringTable.TitleKey(),
                        StringTable.LotAction4(), StringTable.GeneratedText(), StringTable.LotAction5(), StringTable.GetString32(),
                        StringTable.LotAction6(), StringTable.GetString36(), StringTable.OccupantsKey(), StringTable.LotAction7(),
                        StringTable.LotAction8(), StringTable.LotAction9(), StringTable.LotAction10(), StringTable.LotAction11(),
                        StringTable.LotAction12(), StringTable.LotAction13(), StringTable.LotAction14(), StringTable.LotAction15(),
                        StringTable.LotAction16(), StringTable.LotAction17(), StringTable.LotAction18(),
                    }), true),
                    (StringTable.LotArgKey(), SchemaHelpers.ObjectProperty(StringTable.LotArgDescription()), false),
                    (StringTable.GetString1046(), SchemaHelpers.ObjectProperty(StringTable.HandleArgDescription()), false),
                    (StringTable.PointArgKey(), SchemaHelpers.PointSchema(StringTable.PointArgDescription()), false),
                    (StringTable.QuadraArgKey(), SchemaHelpers.ObjectProperty(StringTable.QuadraArgDescription()), false),
                    (StringTable.DataArgKey(), SchemaHelpers.ObjectProperty(StringTable.DataArgDescription()), false),
                    (StringTable.SecondPointArgKey(), SchemaHelpers.PointSchema(StringTable.SecondPointArgDescription()), false),
                    (StringTable.IndexKey(), SchemaHelpers.NumberProperty(StringTable.IndexArgDescription()), false),
                    (StringTable.StreetKey(), SchemaHelpers.ObjectProperty(StringTable.StreetArgDescription()), false),
                    (StringTable.GetString244(), SchemaHelpers.ObjectArraySchema(StringTable.ItemsArgDescription()), false),
                    (StringTable.FlagArgKey(), new JsonObject
                    {
                        [StringTable.GetString991()] = StringTable.GetString992(),
                        [StringTable.GetString1000()] = StringTable.FlagArgDescription(),
                    }, false),
                    (StringTable.ValueArgKey(), SchemaHelpers.NumberProperty(StringTable.ValueArgDescription()), false),
                    (StringTable.TargetLotArgKey(), SchemaHelpers.ObjectProperty(StringTable.LotArgDescription()), false),
                }),
                ToolKind.Write,
                DispatchTool,
                DelegateCache.Default.ResolveArgName)
            {
                // DryRun is given the IsNotExcludedArg delegate instead of a fixed value.
                DryRun = DelegateCache.Default.IsNotExcludedArg,
            };
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            // The non-generic enumerator forwards to the generic one, so both yield the same
            // definition.
            return GetEnumerator();
        }
    }

    /// <summary>
    /// Static delegate slots shared by the partial class: a tool handler and a projection from a
    /// polyline to its lot.
    /// </summary>
    private static class PolylineLotCache
    {
        public static Func<ToolContext, System.Threading.Tasks.Task<ToolOutcome>> ToolHandler;
        public static Func<Polyline, ReurbLot> PolylineToLot;
    }

    /// <summary>
    /// A struct wrapping ToolArgs is a value type, so assigning it copies the wrapper. Only the
    /// Args reference inside is shared.
    /// </summary>
    private struct ArgsHolder
    {
        public ToolArgs Args;
    }

    /// <summary>
    /// Same shape as ArgsHolder with a different field name; copying it also copies only the
    /// reference to the arguments.
    /// </summary>
    private struct ArgsBox
    {
        public ToolArgs Arguments;
    }
}
