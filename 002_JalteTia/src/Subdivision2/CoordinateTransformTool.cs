/*
 * Provides survey-style geometry tools: leg reports of distances and azimuths along a point list
 * or curve, coordinate walks from a start point by bearing and distance, and pairwise curve
 * intersections, each returned as a JSON outcome. Supporting helpers turn drawing entities into
 * flat point lists, either by sampling curve segments or by taking an insertion or location point.
 * Other helpers validate polygon input from either explicit points or a referenced entity, and
 * rebuild region rings as closed polylines inside a caller's transaction. Every point used in a
 * calculation is flattened to Z = 0 first, so all distances, azimuths and intersection checks are
 * planar. Argument schemas for legs and polygon input are built here as JSON objects.
 */
using System.Text.Json.Nodes;
using Localization;
using Schemas;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor.Geometry;

namespace Subdivision2;

internal static partial class CoordinateTransformTool
    {
        /// <summary>
        /// Builds a new schema object on every read; its third key holds an object schema with two
        /// required coordinate entries.
        /// </summary>
        private static JsonObject Legs
        {
            get
            {
                var value = new JsonObject();
                value[StringTable.GetString991()] = StringTable.GetString1001();
                value[StringTable.GetString1000()] = StringTable.GetString2149();
                value[StringTable.GetString1003()] = SchemaHelpers.BuildObject(new[]
                {
                    (StringTable.GetString1606(), TraverseTools.CreateCoordinateEntry(StringTable.GetString2150()), true),
                    (StringTable.GetString2151(), TraverseTools.CreateCoordinateEntry(StringTable.GetString2152()), true)
                });
                return value;
            }
        }

        /// <summary>
        /// Both polygon inputs are optional here; ReadPolygonVertices uses these same two keys,
        /// prefers the point array and requires at least one of them.
        /// </summary>
        private static (string Name, JsonObject Schema, bool Required)[] PolygonArgs => new[]
        {
            (StringTable.GetString1046(), SchemaHelpers.ObjectProperty(StringTable.GetString2153()), false),
            (StringTable.GetString1242(), SchemaHelpers.PointArraySchema(StringTable.GetString2154()), false)
        };

        private static string FormatNumber(double value, int decimals = 2) =>
            SurveyAngles.Number(value, decimals);

        /// <summary>
        /// Always uses two decimals and appends a fixed suffix from the string table.
        /// </summary>
        private static string FormatLength(double value) =>
            CoordinateTransformTool.FormatNumber(value, 2) + StringTable.GetString2155();

        /// <summary>
        /// Uses Atan2(X, Y) rather than Atan2(Y, X), so the angle is measured clockwise from +Y:
        /// (1,0) gives 90, (0,1) gives 0, (0,-1) gives 180, and (-1,0) gives -90 before being
        /// passed to SurveyAngles.Azimuth.
        /// </summary>
        internal static double VectorAzimuth(Vector3d direction) =>
            SurveyAngles.Azimuth(Math.Atan2(direction.X, direction.Y) * 180d / Math.PI);

        /// <summary>
        /// Wraps the single string argument in a temporary argument object under the entity-list
        /// key, so the existing multi-entity lookup can resolve it with a cap of one; the first
        /// match is returned.
        /// </summary>
        private static JalteTia.Core.Entities.Entity GetSingleEntity(ToolContext context, string key) =>
            new ToolArgs(new JsonObject
            {
                [StringTable.GetString244()] = new JsonArray(context.Args.String(key))
            }).Entities(context.Document, StringTable.GetString244(), 1)[0];

        private static List<Vector3d> FlattenPoints(IEnumerable<Vector3d> points) =>
            points.Select(value => new Vector3d(value.X, value.Y, 0d)).ToList();

        /// <summary>
        /// The negated comparison also rejects a NaN area; fewer than three points or an area of
        /// 1e-9 or less is reported against the entity's handle.
        /// </summary>
        private static List<Vector3d> ExtractPolygonVertices(JalteTia.Core.Entities.Entity entity)
        {
            var points = PolygonMath.TessellateEntity(entity);
            if (points == null || points.Count < 3 || !(PolygonMath.Area(points) > 1e-9))
                throw new ToolArgumentException(JsonExtensions.ToInvariantString(entity.Handle)
                    + StringTable.GetString2156());
            return points;
        }

        /// <summary>
        /// Explicit points take priority over an entity reference when both are given.
        /// </summary>
        private static List<Vector3d> ReadPolygonVertices(ToolContext context)
        {
            if (context.Args.Has(StringTable.GetString1242()))
            {
                // Points are flattened before duplicate removal, so two inputs differing only in Z
                // collapse into one, and the three-point check counts only distinct points.
                var points = PolygonMath.RemoveDuplicatePoints(CoordinateTransformTool.FlattenPoints(
                    context.Args.Points(StringTable.GetString1242(), 3)));
                if (points.Count < 3 || !(PolygonMath.Area(points) > 1e-9))
                    throw new ToolArgumentException(StringTable.GetString2157());
                return points;
            }

            if (!context.Args.Has(StringTable.GetString1046()))
                throw new ToolArgumentException(StringTable.GetString2158());

            return CoordinateTransformTool.ExtractPolygonVertices(CoordinateTransformTool.GetSingleEntity(context,
                StringTable.GetString1046()));
        }

        /// <summary>
        /// For curves, each segment contributes its start point and interior samples but never its
        /// own end, so shared joints are not repeated; only an open curve gets its final end point
        /// appended.
        /// </summary>
        private static List<Vector3d> ExtractCurvePoints(JalteTia.Core.Entities.Entity entity)
        {
            var curve = JalteTia.Editor.Geometry.PlanarCurve.From(entity);
            if (curve != null)
            {
                var points = new List<Vector3d>();
                foreach (var seg in curve.Segs)
                {
                    var arc = seg as JalteTia.Editor.Geometry.ArcSeg;
                    // An arc is sampled about every pi/32 radians with at least four samples: a
                    // quarter-circle sweep of pi/2 gives 16 steps, while a sweep of pi/64 gives
                    // ceil(0.5) = 1, raised to 4.
                    var steps = arc != null
                        ? Math.Max(4, (int)Math.Ceiling(Math.Abs(arc.Sweep) /
                            (Math.PI / 32d)))
                        : 1;
                    for (var step = 0; step < steps; step++) points.Add(seg.PointAt(step / (double)steps));
                }
                if (!curve.Closed) points.Add(curve.EndPoint);
                return CoordinateTransformTool.FlattenPoints(points);
            }

            // Non-curve entities yield a single point from their location or insertion point; any
            // other entity type is rejected with its handle and display name.
            return entity switch
            {
                JalteTia.Core.Entities.Point point => CoordinateTransformTool.FlattenPoints(new[] { point.Location }),
                Text text => CoordinateTransformTool.FlattenPoints(new[] { text.InsertPoint }),
                MText text => CoordinateTransformTool.FlattenPoints(new[] { text.InsertPoint }),
                Insert insert => CoordinateTransformTool.FlattenPoints(new[] { insert.InsertPoint }),
                _ => throw new ToolArgumentException(JsonExtensions.ToInvariantString(entity.Handle) + StringTable.GetString1043()
                    + entity.DisplayName + StringTable.GetString2159())
            };
        }

        /// <summary>
        /// A one-point result becomes a point geometry; otherwise a closed curve gets its first
        /// point appended so the line string returns to where it starts.
        /// </summary>
        internal static NetTopologySuite.Geometries.Geometry ToLineGeometry(JalteTia.Core.Entities.Entity entity)
        {
            var points = CoordinateTransformTool.ExtractCurvePoints(entity);
            if (points.Count == 1)
                return GeometryOps.Point(points[0]);

            var curve = PlanarCurve.From(entity);
            if (curve != null && curve.Closed) points.Add(points[0]);
            return GeometryOps.Line(points);
        }

        /// <summary>
        /// Creates one closed lightweight polyline per ring, shell first and then holes, so a
        /// region with two holes yields three polylines on the current layer.
        /// </summary>
        private static List<Polyline> CreatePolylinesFromRegions(ToolContext context, Transaction transaction,
            IEnumerable<PlanarRegion> regions, JalteTia.Core.Entities.Entity? template)
        {
            var created = new List<Polyline>();
            foreach (var region in regions)
            foreach (var ring in new[] { region.Shell }.Concat(region.Holes))
            {
                var line = new Polyline(context.Document.CurrentLayer, PolylineKind.Lightweight) { IsClosed = true };
                if (template != null) JalteTia.Editor.Geometry.CurveFactory.CopyCommon(template, line);
                line.Vertices.AddRange(ring.Select(point => new PolylineVertex(point)));
                // Runs after the template copy, so any property it sets is written last.
                ToolCatalog3.ApplyEntityProperties(context, transaction, line);
                transaction.Add(line);
                created.Add(line);
            }
            return created;
        }

        private static JsonArray EntitiesToJson(IEnumerable<JalteTia.Core.Entities.Entity> entities) =>
            JsonExtensions.SelectToJsonArray(entities, entity => JsonExtensions.ToInvariantString(entity.Handle));

        /// <summary>
        /// Reports each leg between consecutive points with its distance, azimuth in DMS and as a
        /// number, a bearing, and the X and Y deltas, plus the running total.
        /// </summary>
        private static Task<ToolOutcome> BuildLegReport(ToolContext context)
        {
            var arguments = context.Args;
            var prefix = arguments.OptionalString(StringTable.GetString2160()) ?? StringTable.GetString2161();
            List<Vector3d> points;
            var closed = false;
            var hasCurves = false;
            if (arguments.Has(StringTable.GetString1046()))
            {
                var curve = PlanarCurve.From(CoordinateTransformTool.GetSingleEntity(context, StringTable.GetString1046()))
                    ?? throw new ToolArgumentException(StringTable.GetString2162());
                // Legs are taken from segment start points, so an arc is measured as its chord;
                // hasCurves marks this so a note can be added to the result.
                points = CoordinateTransformTool.FlattenPoints(curve.Segs.Select(seg => seg.PointAt(0)));
                closed = curve.Closed;
                hasCurves = curve.Segs.Any(seg => seg is JalteTia.Editor.Geometry.ArcSeg);
                if (!closed) points.Add(new Vector3d(curve.EndPoint.X, curve.EndPoint.Y, 0d));
            }
            else
            {
                points = CoordinateTransformTool.FlattenPoints(arguments.Points(StringTable.GetString224(), 2));
            }
            var legs = new JsonArray();
            var total = 0d;
            // A closed figure gets one leg per vertex, the last wrapping to the first: four
            // vertices give four legs, the fourth running from prefix4 to prefix1. An open list of
            // three points gives two legs.
            var legCount = closed ? points.Count : points.Count - 1;
            for (var index = 0; index < legCount; index++)
            {
                var from = points[index];
                var to = points[(index + 1) % points.Count];
                var delta = to - from;
                // Planar distance from the X and Y deltas only, although points are already
                // flattened.
                var distance = Math.Sqrt(delta.X * delta.X + delta.Y * delta.Y);
                var azimuth = CoordinateTransformTool.VectorAzimuth(delta);
                total += distance;
                legs.Add(new JsonObject
                {
                    [StringTable.GetString2163()] = prefix + (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    [StringTable.GetString2164()] = prefix + (((index + 1) % points.Count) + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    [StringTable.GetString2165()] = CoordinateTransformTool.FormatNumber(distance),
                    [StringTable.GetString2166()] = JsonExtensions.RoundForJson(distance),
                    [StringTable.GetString2167()] = SurveyAngles.Dms(azimuth, 0),
                    [StringTable.GetString2168()] = JsonExtensions.RoundForJson(azimuth),
                    [StringTable.GetString2169()] = SurveyAngles.Bearing(azimuth),
                    [StringTable.GetString2170()] = CoordinateTransformTool.FormatNumber(delta.X, 3),
                    [StringTable.GetString2171()] = CoordinateTransformTool.FormatNumber(delta.Y, 3)
                });
            }
            var r = new JsonObject
            {
                [StringTable.GetString2172()] = legs,
                [StringTable.GetString2173()] = CoordinateTransformTool.FormatNumber(total)
            };
            // A single leg is summarised with its distance, DMS azimuth and bearing; more legs are
            // summarised as a count and the formatted total.
            r[StringTable.GetString181()] = legCount == 1
                ? legs[0]?[StringTable.GetString2165()] + StringTable.GetString2176() + legs[0]?[StringTable.GetString2167()]
                    + StringTable.GetString1043() + legs[0]?[StringTable.GetString2169()] + StringTable.GetString1126()
                : legCount + StringTable.GetString2174() + CoordinateTransformTool.FormatNumber(total) + StringTable.GetString2175();
            if (hasCurves)
                r[StringTable.GetString200()] =
                    StringTable.GetString2177();
            return Task.FromResult(ToolOutcome.Json(r));
        }

        /// <summary>
        /// Starts at the given point with Z dropped and adds each leg in turn, so every output
        /// entry is the cumulative position after that leg.
        /// </summary>
        private static Task<ToolOutcome> BuildBearingWalk(ToolContext context)
        {
            var arguments = context.Args;
            var start = arguments.Point(StringTable.GetString254());
            var result = new Vector3d(start.X, start.Y, 0d);
            var legs = new List<(JsonNode? Bearing, JsonNode? Distance)>();
            // A non-empty leg array wins; otherwise one bearing and distance pair at the top level
            // is used, and with neither the call is rejected.
            if (arguments.Raw[StringTable.GetString2178()] is JsonArray series && series.Count > 0)
                legs.AddRange(series.Select(leg => (leg?[StringTable.GetString1606()], leg?[StringTable.GetString2151()])));
            else if (arguments.Has(StringTable.GetString1606()) && arguments.Has(StringTable.GetString2151()))
                legs.Add((arguments.Raw[StringTable.GetString1606()], arguments.Raw[StringTable.GetString2151()]));
            else throw new ToolArgumentException(StringTable.GetString2179());
            var output = new JsonArray();
            for (var index = 0; index < legs.Count; index++)
            {
                // Error labels number legs from one, matching the position of the leg in the input
                // list.
                var azimuth = TraverseTools.ReadNumberWith(legs[index].Bearing, StringTable.GetString2180() + (index + 1) + StringTable.GetString2181(), SurveyAngles.ParseDirection);
                var distance = TraverseTools.ReadNumber(legs[index].Distance, StringTable.GetString2180() + (index + 1) + StringTable.GetString2182());
                var radians = azimuth * Math.PI / 180d;
                // Azimuth is clockwise from north, so east is sin and north is cos: azimuth 90
                // with distance 10 moves the point by (+10, 0).
                result += new Vector3d(Math.Sin(radians) * distance, Math.Cos(radians) * distance, 0d);
                output.Add(new JsonObject
                {
                    [StringTable.GetString432()] = JsonExtensions.ToJsonArray(result),
                    [StringTable.GetString2183()] = CoordinateTransformTool.FormatNumber(result.X, 3),
                    [StringTable.GetString46()] = CoordinateTransformTool.FormatNumber(result.Y, 3),
                    [StringTable.GetString2167()] = SurveyAngles.Dms(SurveyAngles.Azimuth(azimuth), 0)
                });
            }
            return Task.FromResult(ToolOutcome.Json(new JsonObject
            {
                [StringTable.GetString433()] = output,
                [StringTable.GetString181()] = StringTable.GetString2184() + CoordinateTransformTool.FormatNumber(result.X, 3) + StringTable.GetString2185()
                    + CoordinateTransformTool.FormatNumber(result.Y, 3) + StringTable.GetString165()
            }));
        }

        /// <summary>
        /// Takes between two and two hundred entities, each of which must convert to a planar
        /// curve, and tests every unordered pair once.
        /// </summary>
        private static Task<ToolOutcome> FindCurveIntersections(ToolContext context)
        {
            var entities = context.Args.Entities(context.Document, StringTable.GetString244(), 200);
            if (entities.Count < 2) throw new ToolArgumentException(StringTable.GetString2186());
            var curves = entities.Select(entity => PlanarCurve.From(entity)
                ?? throw new ToolArgumentException(JsonExtensions.ToInvariantString(entity.Handle) + " is not a curve.")).ToList();
            var extended = context.Args.Bool(StringTable.GetString2187(), false);
            var intersections = new JsonArray();
            var points = new List<Vector3d>();
            for (var left = 0; left < curves.Count; left++)
            for (var right = left + 1; right < curves.Count; right++)
            {
                var first = curves[left]; var second = curves[right];
                // Intersection parameters are on the first curve and are turned into points with
                // its PointAt.
                var values = first.IntersectionParams(second, extended).Select(first.PointAt).ToList();
                if (extended)
                {
                    // With extension on, parameters found from the second curve's side are added
                    // too, and two single-line curves also get their direct segment intersection;
                    // duplicates from these sources are removed below.
                    values.AddRange(second.IntersectionParams(first, true).Select(second.PointAt));
                    if (first is { Count: 1 } && first.Segs is [LineSeg firstLine] && second is { Count: 1 }
                        && second.Segs is [LineSeg secondLine]
                        && CoordinateTransformTool.IntersectSegments(firstLine, secondLine) is { } value) values.Add(value);
                }
                foreach (var point in values)
                {
                    var normalized = new Vector3d(point.X, point.Y, 0d);
                    // Deduplication spans all pairs within 1e-9 on X and Y, so a point where three
                    // curves meet is reported once, tagged with the handles of the first pair that
                    // produced it.
                    if (points.Exists(existing => Math.Abs(existing.X - normalized.X) < 1e-9
                        && Math.Abs(existing.Y - normalized.Y) < 1e-9)) continue;
                    points.Add(normalized);
                    intersections.Add(new JsonObject
                    {
                        [StringTable.GetString432()] = JsonExtensions.ToJsonArray(normalized),
                        [StringTable.GetString2183()] = CoordinateTransformTool.FormatNumber(normalized.X, 3),
                        [StringTable.GetString46()] = CoordinateTransformTool.FormatNumber(normalized.Y, 3),
                        [StringTable.GetString2188()] = new JsonArray(JsonExtensions.ToInvariantString(entities[left].Handle), JsonExtensions.ToInvariantString(entities[right].Handle))
                    });
                    // Leaves the loop over the current pair's points once the reported count
                    // reaches the query limit.
                    if (intersections.Count >= context.Limits.MaxQueryResults) break;
                }
            }
            return Task.FromResult(ToolOutcome.Json(new JsonObject
            {
                [StringTable.GetString2189()] = intersections,
                [StringTable.GetString181()] = intersections.Count == 0
                    ? StringTable.GetString2191() + (extended ? StringTable.GetString165() : StringTable.GetString2192())
                    : intersections.Count + StringTable.GetString2190()
            }));
        }
    }
