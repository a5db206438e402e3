/*
 * Lays out street centerlines and blocks (quadras) inside one closed lot entity. Both tools
 * resolve the lot, read lot parameters through ApplyLotArguments, compute the layout with
 * Subdivision and GeometryOps, add all new entities in one transaction and build the JSON result
 * after the commit. CreateQuadras passes each block through CreateFilletedPolyline, which fillets
 * or chamfers its corners. The two helpers at the end return the street-axis entities of the
 * current space as geometries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Localization;
using Schemas;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor.Geometry;
using JalteTia.Editor.Scripting;
using NtsGeo = NetTopologySuite.Geometries;
using NtsOverlay = NetTopologySuite.Operation.Overlay;
namespace Subdivision2;
internal static partial class BlockSubdivisionTool
{
    /// <summary>
    /// Draws street centerline polylines over the part of the lot not covered by other lots, labels
    /// them with names, and reports the direction and the effective lot depth.
    /// </summary>
    private static Task<ToolOutcome> CreateStreetGrid(ToolContext context)
    {
        var args = context.Args;
        var document = context.Document;
        var parameters = ApplyLotArguments(context, null);
        var lot = BuildValidPolygon(ReadClosedVertices(ResolveSingleEntity(context, StringTable.GetString1031())));
        var overlapping = FindOverlappingLots(document, lot);
        // Lots that overlap this one are unioned and subtracted, so streets only run through the
        // free area; with no overlaps the whole lot is used.
        var area = overlapping.Count > 0
            ? GeometryOps.Overlay(lot,
                GeometryOps.Union(overlapping.Select(item => item.Item3)),
                NtsOverlay.SpatialFunction.Difference)
            : lot;
        var angle = args.OptionalDouble(StringTable.GetString1606());
        // An explicit angle in degrees becomes a unit vector, e.g. 90 gives π/2 and about (0, 1),
        // and is then passed through Readable; without it the lot's main direction is used.
        var direction = angle is { } degrees
            ? Subdivision.Readable(Subdivision.Unit(degrees * Math.PI / 180))
            : Subdivision.MainDirection(lot);
        // Street spacing is one lot depth, or two when the flag is set, plus an optional offset.
        // Example: depth 25, flag set, offset 2 gives 52.
        var spacing = (args.Bool(StringTable.GetString3855(), false)
                          ? 2 * parameters.Depth
                          : parameters.Depth) +
                      args.Double(StringTable.GetString2509(), 0d);
        // A zero or negative spacing is rejected, e.g. depth 25 with an offset of -25 gives 0 and
        // throws.
        if (spacing <= 0)
            throw new ToolArgumentException(StringTable.GetString4140());
        // Auto-fit is turned on only when the offset argument is absent. It uses the same key that
        // was read for the spacing offset.
        var autoFit = !args.Has(StringTable.GetString2509());
        var streets = Subdivision.StreetGrid(area, direction,
            parameters.StreetWidth,
            spacing,
            2 * parameters.Depth,
            parameters.BlockLength,
            parameters.Depth,
            args.Bool(StringTable.GetString4141(), true),
            autoFit);
        // The fit factor is taken from the third item of FitAcross over the lot's span
        // perpendicular to the streets. It falls back to 1 when auto-fit is off or FitAcross
        // returns nothing, and it scales the depth reported at the end.
        var fitFactor = autoFit &&
                        Subdivision.FitAcross(
                            Subdivision.Span(area, Subdivision.Perp(direction)),
                            parameters.StreetWidth, spacing,
                            2 * parameters.Depth,
                            parameters.Depth) is { } fit
            ? fit.Item3
            : 1d;
        // An empty grid is not an error. The tool returns a warning that quotes the two-depth
        // block width.
        if (streets.Count == 0)
            return Task.FromResult(ToolOutcome.Warning(StringTable.GetString4142() +
                FormatNumber(2 * parameters.Depth, 2) + StringTable.GetString4143(), StringTable.GetString4144()));
        // Explicit names are used by position; streets beyond the list get names from the pattern.
        var names = args.Has(StringTable.GetString275())
            ? args.Strings(StringTable.GetString275())
            : new List<string>();
        var namePattern = args.OptionalString(StringTable.GetString4145()) ??
            StringTable.GetString4146();
        var session = context.Session(new ScriptEditorUi());
        using var defaults = session.UseEntityDefaults();
        var results = new JsonArray();
        // The label clearance from the lot edge is 0.4 times the text size, e.g. text 2.5 gives a
        // 1.0 buffer.
        var clearance = 0.4 * (args.OptionalDouble(StringTable.GetString285()) ??
            ResolveTextSize(context, StringTable.GetString472(), null));
        using (var transaction = document.StartTransaction(context.UndoName))
        {
            var layer = ToolCatalog3.ResolveLayer(context, transaction, StringTable.GetString2898());
            // All centerlines are built once up front so each street's labels can avoid the
            // others.
            var centerlines = streets
                .Select(street => (NtsGeo.Geometry)GeometryOps.Line(street.Item1))
                .ToList();
            var index = 0;
            while (index < streets.Count)
            {
                var polyline = new Polyline(layer);
                polyline.Vertices.AddRange(streets[index].Item1.Select(vertex => new PolylineVertex(vertex)));
                transaction.Add(polyline);
                CadToolSet.ApplyLineType(context, transaction, polyline, parameters.StreetWidth, null);
                // A generated name replaces two placeholders with the 1-based street number, the
                // first one formatted with a format string. The third street therefore uses 3.
                var name = index < names.Count
                    ? names[index]
                    : namePattern.Replace(StringTable.GetString4147(), (index + 1).ToString(StringTable.GetString4148(), Invariant), StringComparison.Ordinal)
                        .Replace(StringTable.GetString2313(), (index + 1).ToString(Invariant), StringComparison.Ordinal);
                var item = new JsonObject
                {
                    [StringTable.GetString1046()] = JsonExtensions.ToInvariantString(polyline.Handle),
                    [StringTable.GetString4149()] = streets[index].Item2,
                    [StringTable.GetString1930()] = FormatNumber(GeometryOps.Line(streets[index].Item1).Length, 3)
                };
                // Blank or whitespace-only names produce no labels and no name fields in the
                // street's JSON item.
                if (name.Trim().Length > 0)
                {
                    // The obstacles are every other street widened by half the street width, plus
                    // the lot boundary widened by the clearance. ToList runs at once, so the
                    // filter uses the current index.
                    var obstacles = centerlines
                        .Where((_, other) => other != index)
                        .Select(line => line.Buffer(parameters.StreetWidth / 2))
                        .Append(lot.Boundary.Buffer(clearance))
                        .ToList();
                    var labels = CadToolSet.PlaceLabelsAlongCurve(context,
                        transaction, session,
                        PlanarCurve.From(polyline),
                        name.Trim(),
                        parameters.StreetWidth,
                        args.OptionalDouble(StringTable.GetString285()),
                        StringTable.GetString2911(),
                        obstacles);
                    item[StringTable.GetString1234()] = name.Trim();
                    // This assumes PlaceLabelsAlongCurve returns at least one label for a non-blank
                    // name; the first label is reported as the main one.
                    item[StringTable.GetString435()] = JsonExtensions.ToInvariantString(labels[0].Handle);
                    // The extra label list is added only when the name was split into more than
                    // one label.
                    if (labels.Count > 1)
                        item[StringTable.GetString436()] = ToJsonArray(labels);
                }
                results.Add(item);
                ++index;
            }
            // Entities are committed together, so a failure before this point leaves nothing in
            // the drawing.
            transaction.Commit();
        }
        var result = new JsonObject();
        // The summary counts streets by the boolean in Item2, giving a true count and a false
        // count.
        result[StringTable.GetString181()] = streets.Count + StringTable.GetString4150() + FormatNumber(parameters.StreetWidth, 2) + StringTable.GetString4151() +
            streets.Count(street => street.Item2) + StringTable.GetString4152() +
            streets.Count(street => !street.Item2) + StringTable.GetString4153();
        result[StringTable.GetString3242()] = results;
        // The direction is reported as an angle in degrees rounded to 4 places, e.g. (0, 1) gives
        // 90.
        result[StringTable.GetString3874()] = Math.Round(Math.Atan2(direction.Y, direction.X) * 180 / Math.PI, 4);
        result[StringTable.GetString4154()] = Math.Round(parameters.Depth * fitFactor, 3);
        return Task.FromResult(ToolOutcome.Json(result));
    }
    /// <summary>
    /// Cuts the lot into blocks between street axes while leaving out occupied areas. Blocks under
    /// the minimum area are dropped, and each remaining block is drawn with rounded or chamfered
    /// corners.
    /// </summary>
    private static Task<ToolOutcome> CreateQuadras(ToolContext context)
    {
        var args = context.Args;
        var document = context.Document;
        var parameters = ApplyLotArguments(context, null);
        var lotVertices = ReadClosedVertices(ResolveSingleEntity(context, StringTable.GetString1031()));
        var lotBoundary = BuildValidPolygon(lotVertices);
        // Without explicit axes, every street-axis entity in the current space whose line crosses
        // the lot is used.
        var axisEntities = args.Has(StringTable.GetString4155())
            ? args.Entities(document, StringTable.GetString4155(), context.Limits.MaxEntitiesPerCall)
            : document.CurrentSpace.Entities
                .Where(entity => IsStreetAxis(entity) &&
                                 SafeIntersects(CoordinateTransformTool.ToLineGeometry(entity), lotBoundary))
                .ToList();
        var widths = new Dictionary<ulong, double>();
        // Optional per-axis widths are keyed by handle. Each value must be a number greater than
        // zero, so NaN, zero, negatives and non-numbers all throw.
        var widthArgs = args.Raw[StringTable.GetString4156()] as JsonObject ?? new JsonObject();
        foreach (var (key, node) in widthArgs)
        {
            var handle = ToolArgs.ParseHandle(key);
            if (node is not JsonValue value || !value.TryGetValue<double>(out var width) || !(width > 0))
                throw new ToolArgumentException(StringTable.GetString4157() + key + StringTable.GetString4158());
            widths[handle] = width;
        }
        var axes = new List<(NtsGeo.LineString, double)>();
        foreach (var entity in axisEntities)
        {
            // Only entities that convert to a single LineString become axes. Others are skipped,
            // and the default street width applies unless a width override exists for the handle.
            if (CoordinateTransformTool.ToLineGeometry(entity) is NtsGeo.LineString line)
                axes.Add((line, widths.GetValueOrDefault(entity.Handle, parameters.StreetWidth)));
        }
        // Obstacles are either the given closed entities or the overlapping lots. In both cases,
        // closed polylines on a fixed layer that touch the lot are added next.
        var obstacles = args.Has(StringTable.GetString2447())
            ? args.Entities(document, StringTable.GetString2447(), context.Limits.MaxEntitiesPerCall)
                .Select(entity => (NtsGeo.Geometry)BuildValidPolygon(ReadClosedVertices(entity)))
                .ToList()
            : FindOverlappingLots(document, lotBoundary)
                .Select(item => item.Item3)
                .ToList();
        obstacles.AddRange(PolylinesOnLayer(document, StringTable.GetString3879())
            .Select(polyline => (NtsGeo.Geometry)BuildValidPolygon(ReadClosedVertices(polyline)))
            .Where(geometry => SafeIntersects(geometry, lotBoundary)));
        var minArea = args.Double(StringTable.GetString4159(), parameters.AreaMin);
        // With no obstacles, occupied stays null and Quadras receives no occupied area.
        var occupied = obstacles.Count > 0
            ? GeometryOps.Union(obstacles)
            : null;
        var quadras = Subdivision.Quadras(lotBoundary, axes, occupied, 0d);
        // Accepted blocks are ordered top to bottom by centroid Y, then left to right by X, which
        // fixes the order of the output items.
        var accepted = quadras
            .Where(quadra => quadra.Area >= minArea)
            .OrderByDescending(quadra => quadra.Centroid.Y)
            .ThenBy(quadra => quadra.Centroid.X)
            .ToList();
        // Empty results are not counted as undersized, so only real slivers are reported.
        var undersized = quadras
            .Where(quadra => !quadra.IsEmpty && quadra.Area < minArea)
            .ToList();
        if (accepted.Count == 0)
            return Task.FromResult(ToolOutcome.Warning(StringTable.GetString4160(), StringTable.GetString4161()));
        var perimeter = lotBoundary.Boundary;
        var items = new JsonArray();
        var created = new List<Polyline>();
        using (var transaction = document.StartTransaction(context.UndoName))
        {
            var layer = ToolCatalog3.ResolveLayer(context, transaction, StringTable.GetString1357());
            foreach (var quadra in accepted)
            {
                // Corner treatment is a chamfer when the corner style matches one specific value,
                // otherwise a fillet with the corner radius. The lot perimeter is passed in to
                // tell which edges lie on it.
                var polyline = CreateFilletedPolyline(layer,
                    quadra,
                    perimeter,
                    parameters.CornerRadius,
                    parameters.CornerStyle == StringTable.GetString4067());
                transaction.Add(polyline);
                created.Add(polyline);
                items.Add(new JsonObject
                {
                    [StringTable.GetString1046()] = JsonExtensions.ToInvariantString(polyline.Handle),
                    [StringTable.GetString32()] = FormatNumber(GetEntityMeasure(polyline), 2)
                });
            }
            transaction.Commit();
        }
        // The block area is measured on the created polylines, after filleting, not on the raw
        // polygons.
        var quadraArea = created.Sum(GetEntityMeasure);
        var occupiedArea = occupied != null
            ? occupied.Area
            : 0.0;
        var result = new JsonObject();
        // The remaining area is the lot minus the blocks minus the occupied area, e.g. 10000 -
        // 7000 - 1000 = 2000.
        result[StringTable.GetString181()] = created.Count + StringTable.GetString4162() + FormatNumber(parameters.CornerRadius, 2) + StringTable.GetString4163() +
            FormatNumber(lotBoundary.Area - quadraArea - occupiedArea, 2) +
            StringTable.GetString4164();
        result[StringTable.GetString2756()] = items;
        result[StringTable.GetString244()] = ToJsonArray(created);
        result[StringTable.GetString4165()] = FormatNumber(quadraArea, 2);
        result[StringTable.GetString4103()] = FormatNumber(lotBoundary.Area - quadraArea - occupiedArea, 2);
        if (undersized.Count > 0)
        {
            result[StringTable.GetString200()] =
                undersized.Count + StringTable.GetString4166() +
                FormatNumber(minArea, 2) +
                StringTable.GetString4167() +
                FormatNumber(undersized.Sum(quadra => quadra.Area), 2) +
                StringTable.GetString4168();
        }
        // Each region label is reported as its text, a colon and its value with 2 decimals.
        var labels = LabelAllRegions(context, lotBoundary);
        if (labels.Count > 0)
            result[StringTable.GetString4169()] = new JsonArray(labels
                .Select(label => (JsonNode)(label.Item1 + ":" + FormatNumber(label.Item2, 2)))
                .ToArray());
        return Task.FromResult(ToolOutcome.Json(result));
    }
    /// <summary>Uma quadra alisada, arredondada nas suas curvas geradas.</summary>
    internal static Polyline CreateFilletedPolyline(Layer layer, NtsGeo.Polygon polygon, NtsGeo.Geometry boundary, double radius, bool chamfer = false)
    {
        // Only the shell of the first region is used, reordered counterclockwise so the corner
        // order is predictable.
        var vertices = EnsureCounterClockwise(GeometryOps.Regions(polygon)[0].Shell);
        var vertexCount = vertices.Count;
        // The predicate flags indices past the vertex count and any vertex whose incoming or
        // outgoing edge lies on the boundary geometry. Fillet then uses this to decide how to
        // treat each corner.
        var filleted = Subdivision.Fillet(vertices, radius,
            vertex => vertex >= vertexCount ||
                      IsMidpointOnBoundary(vertices[vertex], vertices[(vertex + 1) % vertexCount]) ||
                      IsMidpointOnBoundary(vertices[(vertex + vertexCount - 1) % vertexCount], vertices[vertex]),
            chamfer);
        return CreateClosedPolyline(layer, filleted);

        // An edge counts as lying on the boundary when its midpoint is within 1e-6 of it, e.g.
        // edge (0,0)-(10,0) is tested at (5,0).
        bool IsMidpointOnBoundary(Vector3d start, Vector3d end) =>
            boundary.Distance(new NtsGeo.Point((start.X + end.X) / 2, (start.Y + end.Y) / 2)) < 1e-6;
    }
    /// <summary>
    /// Each street-axis entity in the current space is mapped through ToHandleGeometryPair into a
    /// label and geometry pair. The sequence is lazy and is read again on each enumeration.
    /// </summary>
    internal static IEnumerable<(string Label, NtsGeo.Geometry Geometry)> GetNamedGeometries(Document document) =>
        document.CurrentSpace.Entities
            .Where(IsStreetAxis)
            .Select(ToHandleGeometryPair);
    /// <summary>
    /// Uses the same street-axis filter but returns only the line geometries, gathered into a list
    /// at once.
    /// </summary>
    internal static List<NtsGeo.Geometry> GetGeometries(Document document) =>
        document.CurrentSpace.Entities
            .Where(IsStreetAxis)
            .Select(CoordinateTransformTool.ToLineGeometry)
            .ToList();
}
