/*
 * Adds street strips to a site outline and computes a street and block layout over whatever part
 * of the site the strips leave free. ExecuteAsync checks every item and builds its clipped strip
 * before it touches the document, so bad input throws with nothing drawn. It then draws every
 * strip inside one transaction and reports the occupied and free areas. ComputeBlockLayout is a
 * separate, read-only path: it subtracts the strips already present from an outline, lays a street
 * grid over what remains and cuts blocks from it.
 */
using System.Text.Json.Nodes;
using Localization;
using NetTopologySuite.Geometries;
using NetTopologySuite.Operation.Buffer;
using NetTopologySuite.Operation.Overlay;
using Schemas;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Editor.Scripting;

namespace Subdivision2;

/// <summary>
/// Implantação de faixas (vias) sobre o sítio, recortadas pelo seu contorno, e cálculo da malha de vias
/// e quadras na área que as faixas deixam livre.
/// </summary>
internal static partial class BlockSubdivisionTool
{
    static Task<ToolOutcome> ExecuteAsync(ToolContext context)
    {
        Document document = context.Document;
        // Every strip is later intersected with this polygon, so the site bounds all drawn
        // geometry and the reported areas.
        Polygon site = BuildValidPolygon(ReadClosedVertices(ResolveSingleEntity(context, StringTable.GetString1031())));
        // The `as` cast yields null when the key is missing or holds something other than an
        // array, and the next line rejects that case just like an empty list.
        JsonArray items = context.Args.Raw[StringTable.GetString3821()] as JsonArray;

        if (items is null || items.Count == 0) throw new ToolArgumentException(StringTable.GetString4126());

        // 1) primeira fase: valida cada item e monta os recortes (ainda sem tocar no documento).
        List<(string Key, Entity ParentItem, Geometry Recorte)> strips = [];

        // The index is paired with each item only for error messages, which report it 1-based
        // (index + 1).
        foreach ((JsonNode item, int index) in items.Select((node, position) => (node, position)))
        {
            if (item is not JsonObject itemObject) throw new ToolArgumentException(
                StringTable.GetString4127() + (index + 1) + StringTable.GetString4128());

            ToolArgs itemArgs = new(itemObject);
            string kind = itemArgs.String(StringTable.GetString2107());

            // Checking the kind here means the LayerNames lookup during drawing cannot miss.
            if (!LayerNames.ContainsKey(kind)) throw new ToolArgumentException(
                StringTable.GetString4129() + (index + 1) + StringTable.GetString4130() +
                string.Join(StringTable.GetString205(), LayerNames.Keys) + StringTable.GetString165());

            // Wraps the single handle in a one-element array so the shared entity resolver can be
            // reused; it asks for exactly one entity and takes it.
            Entity entity = new ToolArgs(new JsonObject { [StringTable.GetString244()] = new JsonArray(itemArgs.String(StringTable.GetString1046())) }).Entities
                                  (document, StringTable.GetString244(), 1)[0];

            double width = itemArgs.Double(StringTable.GetString232());
            // With no side given, the default value selects the symmetric buffer in the line
            // branch.
            string side = itemArgs.OptionalString(StringTable.GetString2886()) ?? StringTable.GetString4131();

            List<Vector3d>? vertices = PolygonMath.TessellateEntity(entity);

            Geometry strip;

            // Only an entity with at least three vertices and an area above 1e-9 counts as a
            // closed area; a zero-area closed shape falls through to the line branch.
            if (vertices is { Count: >= 3 } && PolygonMath.Area(vertices) > 1e-9)
            {
                strip = BuildValidPolygon(EnsureCounterClockwise(vertices));
                // A non-positive width keeps the area exactly as drawn.
                if (width > 0) strip = GeometryOps.Buffer(strip, width, JoinStyle.Round);
            }
            else
            {
                // aresta única: faixa uniforme (ou unilateral) em torno da linha.
                if (width <= 0) throw new ToolArgumentException(
                    StringTable.GetString4129() + (index + 1) + StringTable.GetString4132());

                Geometry line = CoordinateTransformTool.ToLineGeometry(entity);
                // The default side gives a round buffer on both sides. Otherwise NTS builds a
                // single-sided buffer with flat ends: one side value uses +width and any other
                // value uses -width, which puts the band on the opposite side of the line.
                strip = side == StringTable.GetString4131() ? GeometryOps.Buffer(line, width, JoinStyle.Round)
                    : line.Buffer(
                        side == StringTable.GetString1449() ? width : -width,
                        new BufferParameters
                        {
                            IsSingleSided = true,
                            JoinStyle = JoinStyle.Round,
                            EndCapStyle = EndCapStyle.Flat
                        });
            }

            strip = GeometryOps.Overlay(strip, site, SpatialFunction.Intersection);
            // After clipping, an area below 1e-6 means the strip lies outside the site; this
            // throws before phase two, so the document stays untouched.
            if (strip.Area < 1e-6) throw new ToolArgumentException(
                StringTable.GetString4129() + (index + 1) + StringTable.GetString1043() +
                JsonExtensions.ToInvariantString(entity.Handle) + StringTable.GetString4133());

            strips.Add((kind, entity, strip));
        }

        // 2) segunda fase: desenha os recortes e, se pedido, os rótulos de cada região.
        JsonArray created = [];
        // Labels are on unless the argument is explicitly false.
        bool addLabels = context.Args.Bool(StringTable.GetString2288(), true);

        // Every polyline and label goes into this single transaction, named with the tool's undo
        // name; it is committed only if the whole loop finishes.
        using (Transaction transaction = document.StartTransaction(context.UndoName))
        {
            EditorSession session = context.Session(new ScriptEditorUi());

            using (session.UseEntityDefaults())
            {
                // A null label layer turns off label placement further down.
                Layer? labelLayer = addLabels ? ToolCatalog3.ResolveLayer(context, transaction, StringTable.GetString4134()) : null;
                double textSize = ResolveTextSize(context, StringTable.GetString4135(), null);
                TextStyle? textStyle = DrawingToolSet.EnsureTextStyle(context, transaction);
                double scale = BlockTools.GetDefaultInsertScale(document) * AnnotationExport.GetPaperScale(document);

                foreach ((string kind, Entity parentItem, Geometry strip) in strips)
                {
                    Layer layer = ToolCatalog3.ResolveLayer(context, transaction, LayerNames[kind]);

                    // Clipping can split a strip into several parts, and each part is handled as
                    // its own region.
                    foreach (PlanarRegion region in GeometryOps.Regions(strip))
                    {
                        // The shell and each hole become separate closed polylines, and each gets
                        // its own entry and area. A region with two holes therefore adds three
                        // entries, so created.Count counts rings, not items.
                        foreach (List<Vector3d> ring in new[] { region.Shell }.Concat(region.Holes))
                        {
                            Polyline polyline = CreateClosedPolyline(layer, ring.Select(point => new PolylineVertex(point)));
                            transaction.Add(polyline);

                            created.Add(
                                new JsonObject
                                {
                                    [StringTable.GetString1223()] = kind,
                                    [StringTable.GetString1046()] = JsonExtensions.ToInvariantString(polyline.Handle),
                                    [StringTable.GetString32()] = FormatNumber(PolygonMath.Area(ring), 2),
                                    [StringTable.GetString1238()] = JsonExtensions.ToInvariantString(parentItem.Handle)
                                });
                        }

                        // The holes are passed too, so the label keeps clear of them. The text is
                        // placed by region, not by ring, so a holed region gets one set of labels.
                        if (labelLayer is not null)
                            foreach (Entity label in
                                     PlaceLabelInRegion(context, session, labelLayer, textStyle, new(region.Shell, region.Holes), LabelTexts[kind], textSize, scale))
                                transaction.Add(label);
                    }
                }

                transaction.Commit();
            }
        }

        // The union counts overlapping strips once. Two 100 m² strips that share 20 m² give 180
        // occupied, so free is the site area minus 180.
        Geometry occupied = GeometryOps.Union(strips.Select(entry => entry.Recorte));

        JsonObject result = new()
        {
            [StringTable.GetString181()] = created.Count + StringTable.GetString4136() + FormatNumber(occupied.Area, 2) + StringTable.GetString4137() +
                     FormatNumber(site.Area - occupied.Area, 2) + StringTable.GetString4112(),
            [StringTable.GetString2254()] = created,
            [StringTable.GetString4138()] = FormatNumber(occupied.Area, 2),
            [StringTable.GetString4139()] = FormatNumber(site.Area - occupied.Area, 2)
        };

        return Task.FromResult(ToolOutcome.Json(result));
    }

    /// <summary>
    /// Malha de vias e quadras na parte do polyline ainda não ocupada por faixas existentes.
    /// Retorna null sem parâmetros de loteamento ou com profundidade inválida.
    /// </summary>
    internal static (IReadOnlyList<(IReadOnlyList<Vector3d> Points, bool IsOpen)> Streets,
        IReadOnlyList<IReadOnlyList<Vector3d>> Blocks, double StreetWidth)? ComputeBlockLayout(Document document, Polyline outline)
    {
        var settings = ReadLotParameters(document);

        // Without lot parameters there is no layout at all; this null is different from the empty
        // result returned further down.
        if (settings is null) return null;

        Polygon site = BuildValidPolygon(ReadClosedVertices(outline));

        List<(string Key, Entity Item, Geometry Geo)> strips = FindOverlappingLots(document, site);

        // The grid is laid only over the free part of the site; with no overlapping strips that is
        // the whole site.
        Geometry free = strips.Count > 0
            ? GeometryOps.Overlay(
                site, GeometryOps.Union(strips.Select(entry => entry.Geo)),
                SpatialFunction.Difference)
            : site;

        Vector3d direction = Subdivision.Readable(Subdivision.MainDirection(site));
        double depth = settings.Depth;
        // A non-positive depth gives null, the same as missing parameters.
        if (depth <= 0) return null;

        List<(List<Vector3d> Pts, bool IsOpen)> grid = Subdivision.StreetGrid(
            free, direction, settings.StreetWidth, depth, 2 * settings.Depth,
            settings.BlockLength, settings.Depth, true, true);

        // No streets fitting still returns empty lists along with the width, so callers can tell
        // this apart from null.
        if (grid.Count == 0) return ([], [], settings.StreetWidth);

        // Each street becomes a 2D LineString with half the street width; Z is dropped.
        List<(LineString Line, double HalfWidth)> lines = grid.Select(
                street => (new LineString(street.Pts.Select(point => new Coordinate(point.X, point.Y)).ToArray()),
                    settings.StreetWidth / 2))
            .ToList();

        Geometry? existing = strips.Count > 0
            ? GeometryOps.Union(strips.Select(entry => entry.Geo))
            : null;

        // Blocks are cut from the whole site, not from the free area. The existing strips are
        // passed separately, together with the minimum area.
        List<Polygon> blocks = Subdivision.Quadras(
            site, lines, existing, settings.AreaMin);

        // NTS shell coordinates repeat the first point at the end. Rings with fewer than three
        // points are dropped, and Z is set to 0.
        IReadOnlyList<IReadOnlyList<Vector3d>> blockRings = blocks
            .Select(block => block.Shell.Coordinates.Select(c => new Vector3d(c.X, c.Y, 0)).ToList())
            .Where(ring => ring.Count >= 3)
            .ToList();

        // The street point lists are returned as they are, only viewed through the read-only
        // interface.
        return (grid.Select(street => ((IReadOnlyList<Vector3d>)street.Pts, street.IsOpen)).ToList(),
            blockRings, settings.StreetWidth);
    }
}
