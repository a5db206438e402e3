/*
 * Builds one scored subdivision option for the single parcel named by "target". It hands a tool
 * name and JSON arguments to ApplyStyleAsync for each generation step in a fixed order: streets,
 * extra streets, external connection, setback axes and plaza, quarters, then parcels and layouts.
 * The steps share the document through PresetPolygonCollector, whose snapshots of preset polygons
 * are taken between steps and so depend on that order. At the end it reads layers such as "curbs",
 * "islandSeeds" and "islandAreas" to fill a LoteamentoOptionShape and compute area percentages for
 * the returned LoteamentoOption.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Schemas;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Mcp;
using JalteTia.Assistant.Mcp.Tools;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
namespace Subdivision2
{
    internal static partial class PolylineTools
    {
        public static async Task<LoteamentoOption> BuildOptionAsync(ToolContext context, Func<string, ToolDefinition> definitionFactory,
            string toolName, string title, JsonObject arguments)
        {
            PresetPolygonCollector collector = new PresetPolygonCollector();
            collector.Document = context.Document;
            ToolArgs input = context.Args;
            Entity parcel = BlockSubdivisionTool.ResolveSingleEntity(context, "target");
            // The site polygon is built once from the parcel's closed vertices and reused as the
            // boundary by every later step and area ratio.
            collector.Site = BlockSubdivisionTool.BuildValidPolygon((IReadOnlyList<Vector3d>)BlockSubdivisionTool.ReadClosedVertices(parcel));
            // The handle's invariant string is the "target" value passed to each later tool call,
            // so all steps address the same parcel.
            string key = JsonExtensions.ToInvariantString(parcel.Handle);
            // Generated entities are cleared before any step adds new ones, so the layer reads
            // below count only this run's output.
            RemoveGeneratedEntities(context);
            // Only keys listed in lotStyleNames are forwarded from the caller's "properties"; a
            // missing or non-object value gives an empty object.
            JsonObject properties = CopyKeys(input.Raw["properties"] as JsonObject, lotStyleNames);
            // Streets are inserted when the caller gave style keys, or when the document has no
            // lot parameters yet; otherwise the existing street setup is kept.
            if (properties.Count > 0 || BlockSubdivisionTool.ReadLotParameters(collector.Document) == null)
            {
                // With no caller keys, a default width of 24.0 is sent so insert_streets has at
                // least one property.
                if (properties.Count == 0)
                    properties["width"] = 24.0;
                await ApplyStyleAsync(context, definitionFactory, "insert_streets", properties);
            }

            // Read again after the street step, because that step can be what creates the
            // parameters the condition above found missing.
            var lotParameters = BlockSubdivisionTool.ReadLotParameters(collector.Document);
            JsonArray additionalStreets = input.Raw["additionalStreets"] as JsonArray;
            // modify_streets runs only for a non-empty array; the array is deep-cloned because a
            // JsonNode can belong to only one parent.
            if (additionalStreets != null && additionalStreets.Count > 0)
                await ApplyStyleAsync(context, definitionFactory, "modify_streets", new JsonObject()
                {
                    ["target"] = key,
                    ["additionalStreets"] = additionalStreets.DeepClone(),
                    ["merge"] = false
                });
            // Only these four keys of the caller's "connection" object reach
            // connect_external_street.
            string[] strArray = new string[4] { "external", "continue", "corners", "street" };
            JsonObject steps = CopyKeys(input.Raw["connection"] as JsonObject, strArray);
            steps["target"] = key;
            steps["name"] = string.Empty;
            // The connection result feeds the setback layout below.
            JsonObject connection = await ApplyStyleAsync(context, definitionFactory, "connect_external_street", steps);
            JsonObject lineWidths = new JsonObject();
            string mode = ReadModeArgument(input);
            // A null result skips setback axes and the plaza, leaving lineWidths empty.
            JsonObject hatchOptions = BuildHatchOptions(input, mode, collector.Site);
            if (hatchOptions != null)
            {
                // The clone with a blank name goes to the layout, so hatchOptions itself stays
                // unchanged for the width read below.
                JsonObject setbackArgs = (JsonObject)hatchOptions.DeepClone();
                setbackArgs["name"] = string.Empty;
                AxisPlan plan = BuildSetbackLayout(context, collector.Site, connection, new ToolArgs(setbackArgs), mode, lotParameters);
                // Each axis handle maps to the requested "width", or the lot parameters' street
                // width when absent; subdivide_quarters receives this map.
                foreach (Polyline axis in plan.Axes)
                    lineWidths[JsonExtensions.ToInvariantString(((Entity)axis).Handle)] = (JsonNode)new ToolArgs(hatchOptions).Double("width", lotParameters.StreetWidth);
                await ArrangePlazaAsync(context, definitionFactory, collector.Site, key, lotParameters, plan.Plaza, false);
            }

            JsonObject subdivideSteps = new JsonObject()
            {
                ["target"] = key
            };
            // lineWidths is sent only when setback axes were made.
            if (lineWidths.Count > 0)
                subdivideSteps["lineWidths"] = lineWidths.DeepClone();
            await ApplyStyleAsync(context, definitionFactory, "subdivide_quarters", subdivideSteps);
            JsonObject parcelsArgs = input.Raw["parcels"] as JsonObject;
            int commercialLots = 0;
            HashSet<Entity> existingParcels = null;
            IReadOnlyList<NetTopologySuite.Geometries.Polygon> sitePolygons;
            // Explicit "entries" take the green-area path; otherwise lots are counted and results
            // built before the preset snapshot.
            JsonArray entries = parcelsArgs?["entries"] as JsonArray;
            if (entries != null)
            {
                // Site and preset polygons are captured here, before later steps add more, so
                // IncludedPolygons holds the presets existing at this point.
                sitePolygons = collector.CollectSitePolygons();
                collector.IncludedPolygons = collector.CollectPresetPolygons();
                await BuildGreenAreaAsync(context, definitionFactory, collector.Site, key, lotParameters, entries);
            }
            else
            {
                commercialLots = await CountLotsAsync(context, definitionFactory, collector.Site, input.Raw["terminate"] as JsonObject, parcelsArgs?["parcels"] as JsonObject, (HashSet<Entity>)null);
                await ListLayoutsAsync(context, definitionFactory, collector.Site, key, lotParameters);
                sitePolygons = collector.CollectSitePolygons();
                collector.IncludedPolygons = collector.CollectPresetPolygons();
                // Polylines already inside the site are kept so the later layout step can work
                // from them; the other branch leaves this null.
                existingParcels = FindPolylinesInside(collector.Document, collector.Site);
                await BuildResultsAsync(context, definitionFactory, collector.Site, key, lotParameters, lineWidths, ReadLabelArgument(input, mode));
            }

            // Presets not in the earlier snapshot are marked excluded, i.e. those created by the
            // steps since then.
            collector.ExcludedPolygons = Enumerable.ToList(Enumerable.Where<(string, NetTopologySuite.Geometries.Polygon)>(collector.CollectPresetPolygons(), collector.NotInIncluded));
            // Null only on the "entries" path, which has not counted lots yet; the other path
            // keeps its earlier count and runs BuildLayoutAsync instead.
            if (existingParcels == null)
                commercialLots = await CountLotsAsync(context, definitionFactory, collector.Site, input.Raw["terminate"] as JsonObject, parcelsArgs?["parcels"] as JsonObject, (HashSet<Entity>)null);
            else
                await BuildLayoutAsync(context, definitionFactory, collector.Site, existingParcels, input.Raw["terminate"] as JsonObject, parcelsArgs?["parcels"] as JsonObject);
            await ListLayoutsAsync(context, definitionFactory, collector.Site, key, lotParameters);

            // Presets are collected a third time, after the layout steps, dropping those already
            // marked excluded.
            List<(string, NetTopologySuite.Geometries.Polygon)> presetPolygons = Enumerable.ToList(Enumerable.Where<(string, NetTopologySuite.Geometries.Polygon)>(collector.CollectPresetPolygons(), collector.NotInExcluded));
            LotLayout layout = new LotLayout(collector.Site, sitePolygons, collector.ExcludedPolygons, presetPolygons, (IReadOnlyList<NetTopologySuite.Geometries.Geometry>)BlockSubdivisionTool.GetGeometries(collector.Document), lotParameters);
            List<Polyline> seedPolylines = Enumerable.ToList<Polyline>(BlockSubdivisionTool.PolylinesOnLayer(collector.Document, "islandSeeds"));
            List<(string, IReadOnlyList<Vector3d>)> presetShapes = Enumerable.ToList(Enumerable.SelectMany<KeyValuePair<string, string>, (string, IReadOnlyList<Vector3d>)>(BlockSubdivisionTool.LayerNames, collector.VerticesForPreset));
            List<IReadOnlyList<Vector3d>> namedVertices = Enumerable.ToList(Enumerable.Select<(string, NetTopologySuite.Geometries.Geometry), IReadOnlyList<Vector3d>>(BlockSubdivisionTool.GetNamedGeometries(collector.Document), g => (IReadOnlyList<Vector3d>)g.Item2.Coordinates.Select(c => new Vector3d(c.X, c.Y, 0.0)).ToList()));
            JsonObject report = BlockSubdivisionTool.BuildReport(collector.Document, parcel);
            // The floor of 1E-09 keeps the percentage divisions finite for a degenerate site with
            // zero area.
            double siteArea = Math.Max(1E-09, ((NetTopologySuite.Geometries.Geometry)collector.Site).Area);
            double seedArea = Enumerable.Sum<Polyline>(seedPolylines, BlockSubdivisionTool.GetEntityMeasure);
            double curbArea = Enumerable.Sum<Polyline>(BlockSubdivisionTool.PolylinesOnLayer(collector.Document, "curbs"), BlockSubdivisionTool.GetEntityMeasure);
            // Preset shapes are unioned first, so overlapping presets count their shared area
            // once.
            double presetArea = presetShapes.Count > 0 ? GeometryOps.Union(Enumerable.Select<(string, IReadOnlyList<Vector3d>), NetTopologySuite.Geometries.Geometry>(presetShapes, s => (NetTopologySuite.Geometries.Geometry)BlockSubdivisionTool.BuildValidPolygon(s.Item2))).Area : 0.0;
            List<Vector3d> outline = GetEntityVertices(parcel);
            List<IReadOnlyList<Vector3d>> curbLists = new List<IReadOnlyList<Vector3d>>();
            curbLists.AddRange(Enumerable.Select<Polyline, IReadOnlyList<Vector3d>>(BlockSubdivisionTool.PolylinesOnLayer(collector.Document, "curbs"), p => (IReadOnlyList<Vector3d>)BlockSubdivisionTool.ReadClosedVertices(p)));
            ReadOnlyListView<IReadOnlyList<Vector3d>> curbView = new ReadOnlyListView<IReadOnlyList<Vector3d>>(curbLists);
            List<IReadOnlyList<Vector3d>> seedLists = new List<IReadOnlyList<Vector3d>>();
            seedLists.AddRange(Enumerable.Select<Polyline, IReadOnlyList<Vector3d>>(seedPolylines, p => (IReadOnlyList<Vector3d>)BlockSubdivisionTool.ReadClosedVertices(p)));
            // The curb outlines listed in the shape come from the "curbs" layer, while Curbs is
            // set from traced sidewalks around the parcel geometries.
            LoteamentoOptionShape shape = new LoteamentoOptionShape(outline, namedVertices, curbView, new ReadOnlyListView<IReadOnlyList<Vector3d>>(seedLists), presetShapes, lotParameters.StreetWidth)
            {
                Curbs = new ReadOnlyArray<IReadOnlyList<Vector3d>>(TraceSidewalks(collector.Site, (IEnumerable<NetTopologySuite.Geometries.Geometry>)GetParcelGeometries(collector.Document, collector.Site), (IReadOnlyList<NetTopologySuite.Geometries.Geometry>)BlockSubdivisionTool.GetGeometries(collector.Document), lotParameters).ToArray())
            };
            List<IReadOnlyList<Vector3d>> islandLists = new List<IReadOnlyList<Vector3d>>();
            islandLists.AddRange(Enumerable.Select<Polyline, IReadOnlyList<Vector3d>>(BlockSubdivisionTool.PolylinesOnLayer(collector.Document, "islandAreas"), p => (IReadOnlyList<Vector3d>)BlockSubdivisionTool.ReadClosedVertices(p)));
            // The shape is a record, so Islands is set on a copy made with "with".
            shape = shape with { Islands = new ReadOnlyListView<IReadOnlyList<Vector3d>>(islandLists) };
            // Percentages are relative to the site area; with site 1000, seed area 250, curbs 200
            // and presets 100, the seed share is 25 and the free share 100·(1000−200−100)/1000 =
            // 70, floored at 0 when curbs and presets exceed the site. The mean seed area is 0
            // when there are no seeds.
            return new LoteamentoOption(toolName, title, arguments, shape, seedPolylines.Count, Enumerable.Count<Polyline>(BlockSubdivisionTool.PolylinesOnLayer(collector.Document, "curbs")), 100.0 * seedArea / siteArea, ReadNumber(report["minCorruptorRadius"]), ReadNumber(report["maxCorruptorRadius"]), 100.0 * Math.Max(0.0, siteArea - curbArea - presetArea) / siteArea, seedPolylines.Count > 0 ? seedArea / seedPolylines.Count : 0.0, 0.0)
            {
                // Comes from CountLotsAsync on either path; BuildLayoutAsync does not change it.
                CommercialLots = commercialLots,
                LeftoverPct = 100.0 * Enumerable.Sum<(string, IReadOnlyList<Vector3d>)>(Enumerable.Where<(string, IReadOnlyList<Vector3d>)>(presetShapes, s => s.Item2.Count >= 3), s => BlockSubdivisionTool.BuildValidPolygon(s.Item2).Area) / siteArea,
                Seed = layout
            };
        }
    }
}
