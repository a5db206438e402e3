/*
 * Small closure-holder classes that supply predicates, mappers and callbacks to the PolylineTools
 * code for lot subdivision. Each class keeps the values a lambda would otherwise capture in public
 * fields, and exposes a method that is passed as a delegate to LINQ, List.Exists or
 * option-building code. A caller must fill these fields before it hands over the delegate.
 * LoteamentoToolHandler builds a style from tool arguments and renders it. BlockDefinitionSwapper
 * and LayerToggle make paired, reversible edits to the document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Localization;
using NetTopologySuite.Geometries;
using NetTopologySuite.Operation.Buffer;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Assistant.Mcp;
using JalteTia.Assistant.Mcp.Tools;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor.Lots;
using Point = NetTopologySuite.Geometries.Point;

namespace Subdivision2;

internal static partial class PolylineTools
{
    private sealed partial class ClusterItemContext
    {
        /// <summary>
        /// NetTopologySuite returns 0 here when the polygon touches or overlaps Boundary, so every
        /// intersecting item measures as equally near.
        /// </summary>
        internal double MeasureDistance((Entity, Polygon) item) => item.Item2.Distance(Boundary);
    }

    /// <summary>
    /// Turns one vertex object into a tuple: a text value read from the shared Payload, then an
    /// optional integer and two numbers read from the vertex.
    /// </summary>
    private sealed class LotOptionParser
    {
        public JsonObject Payload;

        /// <summary>
        /// A key missing from the JSON gives a null node, and the explicit string and int? casts
        /// turn that into null.
        /// </summary>
        internal (string, int?, double, double) ParseOption(JsonObject vertex) =>
            ((string)Payload[StringTable.GetString1331()],
             (int?)vertex[StringTable.StringAt2754()],
             ReadNumber(vertex[StringTable.GetString32()]),
             ReadNumber(vertex[StringTable.StringAt3185()]));
    }

    private sealed class LabelBuilder
    {
        public string ExpectedValue;

        /// <summary>
        /// A null node casts to a null string, so a missing value matches only when ExpectedValue
        /// is also null.
        /// </summary>
        internal bool Matches(JsonNode node) => (string)node == ExpectedValue;
    }

    private sealed class BufferSettings
    {
        public double BufferWidth;
        public double MinArea;
        public Func<PlanarRegion, bool> RegionPredicate;

        /// <summary>
        /// The buffer reaches half the width plus 3 on each side, so BufferWidth 12 gives a
        /// distance of 9. Flat end caps stop the buffer at open line ends instead of rounding past
        /// them.
        /// </summary>
        internal Geometry BufferRegion(Geometry geometry) =>
            geometry.Buffer(BufferWidth / 2 + 3, new BufferParameters { EndCapStyle = EndCapStyle.Flat });

        /// <summary>
        /// A region passes only with no holes and an area of at least six times MinArea. For
        /// example, MinArea 300 needs an area of 1800 or more.
        /// </summary>
        internal bool IsLargeSolidRegion(PlanarRegion region) =>
            region.Area >= MinArea * 6 && region.Holes.Count == 0;
    }

    private sealed class ExclusionFilter
    {
        public HashSet<Entity> ExcludedEntities;

        /// <summary>
        /// The layer name is compared without regard to case. Only Line and Polyline entities can
        /// pass, and only when they are not in ExcludedEntities.
        /// </summary>
        internal bool IsCandidateLine(Entity entity) =>
            string.Equals(entity.Layer.Name, StringTable.StringAt2898(), StringComparison.OrdinalIgnoreCase)
            && (entity is Line || entity is Polyline)
            && !ExcludedEntities.Contains(entity);
    }

    /// <summary>
    /// Builds lettered option entries from AngleOption candidates and scores finished
    /// LoteamentoOption results against the PlanningParameters rules.
    /// </summary>
    private sealed class OptionBuilder
    {
        public List<AngleOption> Candidates;
        public Polygon LotBoundary;
        public List<(string, string, JsonObject)> Results;
        public int LotCapacity;
        public PlanningParameters Rules;

        internal void AddOption(string mode, int index, string suffix)
        {
            // Deep-cloning keeps the candidate's own Args unchanged when the mode, hatch and
            // variant keys are edited below.
            var args = (JsonObject)Candidates[index].Args.DeepClone();
            args[StringTable.StringAt3833()] = mode;
            // When BuildHatchOptions returns null, the hatch key is removed so no stale hatch
            // settings from the candidate carry over.
            JsonObject hatch = BuildHatchOptions(new ToolArgs(args), mode, LotBoundary);
            if (hatch != null)
                args[StringTable.StringAt3825()] = hatch.DeepClone();
            else
                args.Remove(StringTable.StringAt3825());

            string variant = (string)args[StringTable.StringAt3835()];
            // A null variant, or either of the two listed values, leads to the key being dropped
            // from the option arguments.
            if (variant == StringTable.StringAt3963() || variant == StringTable.GetString1640() || variant == null)
                args.Remove(StringTable.StringAt3835());

            // The letter comes from how many results exist already, so the first added option is A
            // and the third is C.
            Results.Add((((char)('A' + Results.Count)).ToString(), ResolveModeLabel(mode) + suffix, args));
        }

        internal LoteamentoOption ScoreOption(LoteamentoOption option)
        {
            // LotCapacity must be nonzero for the first term to be finite. Worked case: 40 lots of
            // 50 gives 40, meeting the green and institutional minimums adds 18 and 8, and LotsPct
            // 52 adds 8×0.8 = 6.4, for 72.4. The 1e-6 keeps values that fall just short through
            // rounding counted as meeting the rule.
            double score = 50.0 * option.Lots / LotCapacity
                           + (option.GreenPct + 1e-6 >= Rules.GreenMinPct ? 18 : 0)
                           + (option.InstitutionalPct + 1e-6 >= Rules.InstitutionalMinPct ? 8 : 0)
                           + 8 * Math.Clamp(option.LotsPct / 65, 0, 1);
            string mode = (string)option.Args[StringTable.StringAt3833()];
            bool isDefaultMode = mode == StringTable.StringAt3923() || mode == null;
            // A mode other than the listed default, including a non-null one, adds 8. The leftover
            // term falls from 8 at 0% to 0 at 2% or more. Continuing the example, a non-default
            // mode with LeftoverPct 1 adds 8 + 4, giving 84.4.
            return option with
            {
                Score = score + (isDefaultMode ? 0 : 8) + 8 * (1 - Math.Clamp(option.LeftoverPct / 2, 0, 1))
            };
        }
    }

    private sealed class DuplicateOptionMatcher
    {
        public LoteamentoOption Reference;

        /// <summary>
        /// Two options count as the same when their lot and quadra counts match, their lot and
        /// green percentages differ by less than 0.05, their road percentage differs by less than
        /// 0.02, and their island counts match.
        /// </summary>
        internal bool SameAs(LoteamentoOption option) =>
            option.Lots == Reference.Lots
            && option.Quadras == Reference.Quadras
            && Math.Abs(option.LotsPct - Reference.LotsPct) < 0.05
            && Math.Abs(option.GreenPct - Reference.GreenPct) < 0.05
            && Math.Abs(option.RoadPct - Reference.RoadPct) < 0.02
            && option.Shape.Islands.Count == Reference.Shape.Islands.Count;
    }

    private sealed class PresetPolygonCollector
    {
        public Document Document;
        public Polygon Site;
        public List<(string, Polygon)> IncludedPolygons;
        public List<(string, Polygon)> ExcludedPolygons;
        public Func<(string, Polygon), bool> ValidPredicate;

        /// <summary>
        /// Goes through every preset layer from BlockSubdivisionTool.LayerNames and flattens the
        /// filtered polygons of all of them into a single list.
        /// </summary>
        internal List<(string, Polygon)> CollectPresetPolygons() =>
            BlockSubdivisionTool.LayerNames
                .SelectMany<KeyValuePair<string, string>, (string, Polygon)>(PolygonsForPreset)
                .ToList();

        internal IEnumerable<(string, Polygon)> PolygonsForPreset(KeyValuePair<string, string> preset)
        {
            var mapper = new PresetPolylineMapper { Preset = preset };
            // The first call stores IsInsideSite in ValidPredicate when nothing is set, and later
            // calls reuse whatever ValidPredicate holds.
            return BlockSubdivisionTool.PolylinesOnLayer(Document, mapper.Preset.Value)
                .Select(mapper.ToPolygonPair)
                .Where(ValidPredicate ??= IsInsideSite);
        }

        /// <summary>
        /// Intersects also accepts an interior point lying on the site edge. ContainsInterior uses
        /// Contains, which rejects a point on the edge.
        /// </summary>
        internal bool IsInsideSite((string, Polygon) item) => Site.Intersects(item.Item2.InteriorPoint);

        internal List<Polygon> CollectSitePolygons() =>
            BlockSubdivisionTool.PolylinesOnLayer(Document, StringTable.GetString1357())
                .Select(DelegateCache2.Instance.PolylineToPolygon)
                .Where(ContainsInterior)
                .ToList();

        internal bool ContainsInterior(Polygon polygon) => Site.Contains(polygon.InteriorPoint);

        /// <summary>
        /// Rejects a candidate when IncludedPolygons already has an entry with the same key and a
        /// parcel that AreSameParcel treats as equal.
        /// </summary>
        internal bool NotInIncluded((string, Polygon) candidate)
        {
            var matcher = new IncludedPolygonMatcher { Target = candidate };
            return !IncludedPolygons.Exists(matcher.MatchesTarget);
        }

        /// <summary>
        /// Mirrors NotInIncluded but checks against ExcludedPolygons.
        /// </summary>
        internal bool NotInExcluded((string, Polygon) candidate)
        {
            var matcher = new ExcludedPolygonMatcher { Target = candidate };
            return !ExcludedPolygons.Exists(matcher.MatchesExcludedTarget);
        }

        internal IEnumerable<(string, IReadOnlyList<Vector3d>)> VerticesForPreset(KeyValuePair<string, string> preset)
        {
            var mapper = new PresetVertexMapper { Preset = preset };
            return BlockSubdivisionTool.PolylinesOnLayer(Document, mapper.Preset.Value).Select(mapper.ToVertexPair);
        }
    }

    private sealed class PresetPolylineMapper
    {
        public KeyValuePair<string, string> Preset;

        /// <summary>
        /// Tags each polygon built from a polyline's closed vertices with the preset's key, not
        /// with its layer name.
        /// </summary>
        internal (string, Polygon) ToPolygonPair(Polyline polyline) =>
            (Preset.Key, BlockSubdivisionTool.BuildValidPolygon(BlockSubdivisionTool.ReadClosedVertices(polyline)));
    }

    private sealed class IncludedPolygonMatcher
    {
        public (string, Polygon) Target;

        internal bool MatchesTarget((string, Polygon) item) =>
            item.Item1 == Target.Item1 && AreSameParcel(item.Item2, Target.Item2);
    }

    private sealed class ExcludedPolygonMatcher
    {
        public (string, Polygon) Target;

        internal bool MatchesExcludedTarget((string, Polygon) item) =>
            item.Item1 == Target.Item1 && AreSameParcel(item.Item2, Target.Item2);
    }

    private sealed class PresetVertexMapper
    {
        public KeyValuePair<string, string> Preset;

        internal (string, IReadOnlyList<Vector3d>) ToVertexPair(Polyline polyline) =>
            (Preset.Key, GetEntityVertices(polyline));
    }

    /// <summary>
    /// A holder object, so CorridorOverlapFilter reads Container when it is called, not when the
    /// filter is made.
    /// </summary>
    private sealed class ContainerHolder
    {
        public Polygon Container;
    }

    private sealed class CorridorOverlapFilter
    {
        public Geometry Corridor;
        public ContainerHolder ContainerRef;

        /// <summary>
        /// The cheap envelope test runs before the costly Intersection. An overlap must exceed area
        /// 1, so a polygon that only touches the corridor is left out.
        /// </summary>
        internal bool OverlapsCorridor((Polyline, Polygon) item) =>
            ContainerRef.Container.Contains(item.Item2.InteriorPoint)
            && item.Item2.EnvelopeInternal.Intersects(Corridor.EnvelopeInternal)
            && item.Item2.Intersection(Corridor).Area > 1;
    }

    private sealed class OutlineContainmentFilter
    {
        public Polygon Outline;
        public HashSet<Entity> ExcludedEntities;
        public List<Geometry> Regions;

        /// <summary>
        /// Each call rebuilds the polygon from the polyline's closed vertices to get a point that
        /// lies inside it.
        /// </summary>
        internal bool CenterInOutline(Polyline polyline) =>
            Outline.Contains(BlockSubdivisionTool.BuildValidPolygon(BlockSubdivisionTool.ReadClosedVertices(polyline)).InteriorPoint);

        internal bool IsNotExcluded(Polyline polyline) =>
            ExcludedEntities == null || ExcludedEntities.Contains(polyline);

        /// <summary>
        /// A polyline passes when any region in Regions contains the interior point of its rebuilt
        /// polygon.
        /// </summary>
        internal bool OverlapsRegion(Polyline polyline)
        {
            var test = new InteriorPointContainment { Polyline = polyline };
            return Regions.Exists(test.ContainsCenter);
        }
    }

    private sealed class InteriorPointContainment
    {
        public Polyline Polyline;

        internal bool ContainsCenter(Geometry region) =>
            region.Contains(BlockSubdivisionTool.BuildValidPolygon(BlockSubdivisionTool.ReadClosedVertices(Polyline)).InteriorPoint);
    }

    private sealed class SidewalkContext
    {
        public PlanningParameters Settings;
    }

    private sealed class SegmentContext
    {
        public LineString Frontage;
        public Vector3d Direction;
        public SidewalkContext Context;

        /// <summary>
        /// A segment must lie within one street width of the frontage and have at least two
        /// coordinates. Its direction runs from its first coordinate to its last, and that
        /// direction must be nearly parallel to Direction.
        /// </summary>
        internal bool AlignsWithFrontage(Geometry segment)
        {
            if (segment.Distance(Frontage) <= Context.Settings.StreetWidth)
            {
                Coordinate[] coordinates = segment.Coordinates;
                if (coordinates != null && coordinates.Length >= 2)
                {
                    return AreNearlyParallel(Direction,
                        new Vector3d(coordinates[^1].X - coordinates[0].X, coordinates[^1].Y - coordinates[0].Y, 0));
                }
            }
            return false;
        }
    }

    private sealed class LayerPolylineSource
    {
        public Document Document;
        public Polygon Boundary;

        internal IEnumerable<Polyline> PolylinesOnLayer(string layer) =>
            BlockSubdivisionTool.PolylinesOnLayer(Document, layer);

        /// <summary>
        /// Only the geometry's interior point is tested, so a shape that crosses the boundary
        /// counts only when that point hits it.
        /// </summary>
        internal bool IntersectsBoundary(Geometry geometry) => Boundary.Intersects(geometry.InteriorPoint);
    }

    private sealed class LotFilterContext
    {
        public Point Point;

        /// <summary>
        /// Contains rejects a seed point that lies exactly on a geometry's edge.
        /// </summary>
        internal bool ContainsSeedPoint(Geometry geometry) => geometry.Contains(Point);
    }

    private sealed class LoteamentoToolHandler
    {
        public Func<string, ToolDefinition> ToolLookup;

        /// <summary>
        /// A full style object in the arguments takes priority. Otherwise the style starts from a
        /// named preset or, with no name, from the document's stored style or the default. Any of
        /// the seven customization keys present marks the style with the custom preset name.
        /// </summary>
        internal async Task<ToolOutcome> ExecuteAsync(ToolContext context)
        {
            var presetMatcher = new PresetNameMatcher();
            ToolArgs args = context.Args;

            if (args.Raw[StringTable.GetString266()] is JsonObject styleJson
                && LoteamentoStyle.Parse(styleJson.ToJsonString()) is { } parsedStyle)
            {
                // ConfigureAwait(true) makes the method resume on the captured context after
                // rendering.
                JsonObject parsedResult = await BuildStyleResultAsync(context, ToolLookup, parsedStyle).ConfigureAwait(true);
                return ToolOutcome.Json(parsedResult) with { Summary = (string)parsedResult[StringTable.GetString181()] };
            }

            presetMatcher.PresetName = args.OptionalString(StringTable.StringAt3932());
            // An unknown preset name makes FirstOrDefault return a default tuple whose Item4 is
            // null, and that causes the ToolArgumentException.
            LoteamentoStyle baseStyle = presetMatcher.PresetName == null
                ? ReadStyleFromBlock(context.Document) ?? LoteamentoStyle.Default
                : LoteamentoStyle.Presets.FirstOrDefault(presetMatcher.MatchesPreset).Item4
                  ?? throw new ToolArgumentException(StringTable.StringAt17402());

            bool customized = args.Has(StringTable.StringAt3409())
                              || args.Has(StringTable.GetString32())
                              || args.Has(StringTable.StringAt3936())
                              || args.Has(StringTable.GetString1950())
                              || args.Has(StringTable.StringAt3939())
                              || args.Has(StringTable.GetString240())
                              || args.Has(StringTable.StringAt3942());

            // Giving a preset name or a label clears Look, so the preset's label look does not
            // override the options chosen here.
            LoteamentoStyle style = baseStyle with
            {
                Look = args.Has(StringTable.StringAt3932()) || args.Has(StringTable.StringAt3409()) ? null : baseStyle.Look,
                Preset = customized ? StringTable.StringAt3988() : baseStyle.Preset,
                Label = args.OptionalString(StringTable.StringAt3409()) ?? baseStyle.Label,
                Area = args.Has(StringTable.GetString32()) ? args.Bool(StringTable.GetString32(), false) : baseStyle.Area,
                Perimeter = args.Has(StringTable.StringAt3936()) ? args.Bool(StringTable.StringAt3936(), false) : baseStyle.Perimeter,
                Sides = args.Has(StringTable.GetString1950()) ? args.Bool(StringTable.GetString1950(), false) : baseStyle.Sides,
                QuadraNames = args.Has(StringTable.StringAt3939()) ? args.Bool(StringTable.StringAt3939(), false) : baseStyle.QuadraNames,
                Color = args.OptionalString(StringTable.GetString240()) ?? baseStyle.Color
            };
            double? colorIndex = args.OptionalDouble(StringTable.StringAt3942());
            // The value is clamped, then truncated, so 300 becomes 255, -4 becomes 0 and 12.7
            // becomes 12.
            style = style with { ColorIndex = (int)Math.Clamp(colorIndex ?? baseStyle.ColorIndex, 0d, 255d) };

            ReurbLabelStyle look = style.Look;
            if (look != null)
            {
                // The area, perimeter and sides flags are written to the clone returned by Clone,
                // not to baseStyle.Look, so the label look agrees with the final flags.
                ReurbLabelStyle adjustedLook = look.Clone();
                adjustedLook.Area = style.Area;
                adjustedLook.Perimeter = style.Perimeter;
                adjustedLook.Sides = style.Sides;
                style = style with { Look = adjustedLook };
            }

            JsonObject result = await BuildStyleResultAsync(context, ToolLookup, style).ConfigureAwait(true);
            return ToolOutcome.Json(result) with { Summary = (string)result[StringTable.GetString181()] };
        }
    }

    private sealed class PresetNameMatcher
    {
        public string PresetName;

        internal bool MatchesPreset((string, string, string, LoteamentoStyle) preset) => preset.Item1 == PresetName;
    }

    /// <summary>
    /// Show and Hide write opposite values derived from Visible into IsOn, so calling one after the
    /// other restores the first state.
    /// </summary>
    private sealed class LayerToggle
    {
        public Layer Layer;
        public bool Visible;

        internal void Show()
        {
            Layer.IsOn = !Visible;
        }

        internal void Hide()
        {
            Layer.IsOn = Visible;
        }
    }

    private sealed class LotColorSelector
    {
        public LoteamentoStyle Style;
        public List<string> QuadraNames;
        public PlanningParameters Rules;
        public Func<(Polyline, LotRecord), int> ColorSelector;

        /// <summary>
        /// Colors come by quadra from lotSizes, by area band from frontageSizes, or otherwise from
        /// a fixed index.
        /// </summary>
        internal int ChooseColor(Polyline polyline, LotRecord lot)
        {
            string colorMode = Style.Color;
            if (colorMode == StringTable.GetString1331())
                return lotSizes[Math.Max(0, QuadraNames.IndexOf(lot.Quadra ?? string.Empty)) % lotSizes.Length];

            if (colorMode == StringTable.GetString2023())
            {
                double measure = BlockSubdivisionTool.GetEntityMeasure(polyline);
                // With no Rules the last entry is used. Otherwise, with AreaMin 200, a measure up
                // to 240 takes entry 0, up to 320 takes entry 1, and anything larger takes entry
                // 2.
                return Rules != null && measure <= Rules.AreaMin * 1.2 ? frontageSizes[0]
                    : Rules != null && BlockSubdivisionTool.GetEntityMeasure(polyline) <= Rules.AreaMin * 1.6 ? frontageSizes[1]
                    : frontageSizes[2];
            }

            int index = Style.ColorIndex;
            // Index 0 and values outside 1–255 fall back to 51.
            return index >= 1 && index <= 255 ? Style.ColorIndex : 51;
        }

        internal int ChooseColorForPair((Polyline, LotRecord) pair) => ChooseColor(pair.Item1, pair.Item2);
    }

    /// <summary>
    /// Takes one definition out of Document.Blocks and puts the other in. Calling SwapToReplacement
    /// and then SwapToOriginal gives back the original set, and RemoveOriginal and AddOriginal form
    /// the same kind of pair.
    /// </summary>
    private sealed class BlockDefinitionSwapper
    {
        public Document Document;
        public BlockDefinition Original;
        public BlockDefinition Replacement;

        internal void SwapToReplacement()
        {
            Document.Blocks.Remove(Original);
            Document.Blocks.Add(Replacement);
        }

        internal void SwapToOriginal()
        {
            Document.Blocks.Remove(Replacement);
            Document.Blocks.Add(Original);
        }

        internal void RemoveOriginal()
        {
            Document.Blocks.Remove(Original);
        }

        internal void AddOriginal()
        {
            Document.Blocks.Add(Original);
        }
    }
}
