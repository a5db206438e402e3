/*
 * Handles a subdivide call: arguments become QuadraRules, each selected block polygon is split
 * into lots by Subdivision.SplitQuadra, and the lots are written as closed polylines in one
 * transaction, with a JSON report of per-lot measures and warnings. Every block is split before
 * any entity is added, so the lot-count limit can reject the call without touching the document.
 * ClassifyFrontSide picks which side of a block lies toward the nearer road for the front-side
 * standard. BuildLotGroups stands apart: it assigns existing polylines on a layer to lots and
 * orders them per lot.
 */
using System.Text.Json.Nodes;
using Localization;
using Schemas;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using DbGeometry = NetTopologySuite.Geometries.Geometry;
using Polygon = NetTopologySuite.Geometries.Polygon;

namespace Subdivision2;

internal static partial class BlockSubdivisionTool {
    /// <summary>
    /// Reads arguments, computes every split, checks the total lot count, then adds lots inside a
    /// single transaction and builds the JSON result; it returns an already completed task because
    /// nothing is awaited.
    /// </summary>
    private static Task<ToolOutcome> RunSubdivideAsync(ToolContext ctx) {
        ToolArgs args = ctx.Args;
        Document doc = ctx.Document;
        // ApplyLotArguments supplies the front, area, depth and corner values that later arguments
        // may override; standards stays the reference for the deep-lot check and the note text.
        PlanningParameters standards = ApplyLotArguments(ctx, null);
        List<Entity>
            quadras = args.Entities(doc, StringTable.GetString244(), 200);
        string standard = args.OptionalString(StringTable.StandardArgument()) ?? StringTable.DefaultStandard();
        // The same road geometries feed both ClassifyFrontSide and SplitQuadra for every block.
        List<DbGeometry> meterRoads = GetGeometries(doc);
        double minFront = standards.FrontMin,
            minArea = standards.AreaMin,
            depth = standards.Depth;
        // equalAreas and the fixed-front choice below compare the same rule argument against
        // different values, so at most one of them is active.
        bool equalAreas =
            args.OptionalString(StringTable.RuleArgument()) == StringTable.EqualAreaRule();
        double corner = args.Double(StringTable.CornerRadiusArgument(), standards.CornerRadius);
        bool mergeShort = args.Bool(StringTable.MergeShortArgument(), true);
        // The optional angle is in degrees and becomes a unit direction; when it is absent,
        // Direction stays null and each block falls back to its own main direction.
        Vector3d? direction =
                args.OptionalDouble(StringTable.AngleArgument()) is { } angle
            ? Subdivision.Unit(angle * Math.PI / 180.0)
            : null;
        // For the front-side standard a different table string is passed here; the actual side is
        // decided per block inside the loop.
        var rules = new QuadraRules(
            minFront,
            minArea,
            depth,
            equalAreas,
            corner,
            mergeShort,
            direction,
            standard == StringTable.FrontSideStandard() ? StringTable.GetString946() : standard,
            null,
            0,
            false
        );
        // FixedFront stays zero unless the fixed-front rule is chosen; then it is the larger of
        // the given width and FrontMin, so with FrontMin 10 a width of 8 gives 10, 12 gives 12,
        // and a missing width gives 10.
        rules = rules with { FixedFront =
                args.OptionalString(StringTable.RuleArgument()) == StringTable.FixedFrontRule()
            ? Math.Max(
                standards.FrontMin,
                args.OptionalDouble(StringTable.FrontWidthArgument()) ?? standards.FrontMin
            )
            : 0 };
        rules = rules with { Align = args.Bool(StringTable.GetString268(), false) };

        var subdivisions =
            new List<(
                Entity Entity,
                QuadraSplit Split
            )>();
        foreach (
            var entity in quadras
        ) {
            // Each block's closed outline is turned into a polygon before any rule is adapted to
            // it.
            var quadra = BuildValidPolygon(
                ReadClosedVertices(
                    entity
                )
            );
            DbGeometry straight = BuildUsableArea(
                doc,
                quadra,
                null
            );
            // StreetSide is set only when the usable area is non-empty; otherwise the shared rules
            // pass through unchanged.
            QuadraRules plan =
                straight.IsEmpty
                    ? rules
                    : rules with {
                        StreetSide = straight
                    };
            // A user angle is passed through Subdivision.Readable, otherwise the block's main
            // direction is used, and the side found closer to a road is stored in FrontSide.
            if (standard == StringTable.FrontSideStandard()) {
                plan = plan with {
                    FrontSide = ClassifyFrontSide(
                        quadra,
                        rules.Direction is { } chosen
                            ? Subdivision.Readable(
                                chosen
                            )
                            : Subdivision.MainDirection(
                                quadra
                            ),
                        meterRoads
                    ),
                };
            }
            subdivisions.Add(
                (
                    entity,
                    Subdivision.SplitQuadra(
                        quadra, plan,
                        meterRoads
                    )
                )
            );
        }
        // All splits are finished before this count, so an oversized request fails before the
        // transaction opens and no lot is added to the document.
        int lotTotal = subdivisions.Sum(
            s => s.Split.Lots.Count
        );
        // Integer division halves the limit: with MaxEntitiesPerCall 500 the cap is 250, so 251
        // lots throw.
        if (
            lotTotal
            > ctx.Limits.MaxEntitiesPerCall
                / 2
        ) {
            throw new ToolArgumentException(
                StringTable.LotLimitPrefix()
                    + lotTotal
                    + StringTable.LotLimitSuffix()
            );
        }
        var rows = new JsonArray();
        var created = new List<Polyline>();
        var oversized = new List<Polyline>();
        // Counts lots below the area or front minimum; they are still created and only reported as
        // a warning.
        int short_ = 0;
        using (
            Transaction tx =
                doc.StartTransaction(
                    ctx.UndoName
                )
        ) {
            // The lot layer is resolved inside the transaction, falling back to the table's lot
            // layer name when no layer argument is given.
            Layer lotLayer =
                ToolCatalog3.ResolveLayer(
                    ctx,
                    tx,
                    args.OptionalString(
                        StringTable.GetString238()
                    )
                        ?? StringTable.DefaultLotLayer()
                );
            foreach (
                var (
                    entity,
                    split
                ) in subdivisions
            ) {
                var lots =
                    new JsonArray();
                // Arcs are read from the source block's vertices only when it is a polyline;
                // WithArcs then puts matching arcs back onto each straight lot shell.
                var arcs =
                    entity
                        is Polyline road
                        ? Subdivision.Arcs(
                            road.Vertices
                        )
                        : [
                        ];
                foreach (
                    LotPiece lot
                    in split.Lots
                ) {
                    Polyline shape =
                        CreateClosedPolyline(
                            lotLayer,
                            Subdivision.WithArcs(
                                lot.Shell,
                                arcs
                            )
                        );
                    tx.Add(
                        shape,
                        null
                    );
                    created.Add(
                        shape
                    );
                    // Area is measured on the created polyline, arcs included, while the front
                    // width comes from the split result.
                    double area =
                        GetEntityMeasure(
                            shape
                        );
                    // The 0.001 tolerance keeps rounding noise from flagging lots: with AreaMin
                    // 300, an area of 299.9995 is not thin but 299.998 is.
                    bool thin =
                        area
                            < rules.AreaMin
                                - 0.001
                        || lot.Front
                            < rules.FrontMin
                                - 0.001;
                    short_ +=
                        thin
                            ? 1
                            : 0;
                    // Depth is the lot's extent along the perpendicular of the split direction U,
                    // the spread between the largest and smallest projection of its shell
                    // vertices.
                    Vector3d metre =
                        Subdivision.Perp(
                            split.U
                        );
                    double depthActual =
                        lot.Shell.Max(
                            p => Vector3d.Dot(p, 
                                metre
                            )
                        )
                        - lot.Shell.Min(
                            p => Vector3d.Dot(p, 
                                metre
                            )
                        );
                    // Measures are formatted to two decimals and the row is written 1-based, so
                    // split row 0 appears as 1.
                    var detail =
                        new JsonObject {
                            [StringTable.GetString1046()] =
                                JsonExtensions.ToInvariantString(
                                    shape.Handle
                                ),
                            [StringTable.GetString32()] =
                                FormatNumber(
                                    area,
                                    2
                                ),
                            [StringTable.FrontKey()] =
                                FormatNumber(
                                    lot.Front,
                                    2
                                ),
                            [StringTable.DepthKey()] =
                                FormatNumber(
                                    depthActual,
                                    2
                                ),
                            [StringTable.RowKey()] =
                                lot.Row + 1,
                        };
                    // A lot counts as deep when its measured depth exceeds DeepLotFactor times the
                    // standard depth; it is flagged and collected for the summary warning.
                    if (
                        depthActual
                        > DeepLotFactor
                            * standards.Depth
                    ) {
                        detail[StringTable.DeepLotKey()] =
                            true;
                        oversized.Add(
                            shape
                        );
                    }
                    if (lot.Corner) {
                        detail[StringTable.CornerKey()] =
                            true;
                    }
                    if (thin) {
                        detail[StringTable.UndersizedKey()] =
                            true;
                    }
                    // Shell vertices are added only when requested, each as an x, y, z array at
                    // three decimals.
                    if (
                        args.Bool(
                            StringTable.GetString146(),
                            false
                        )
                    ) {
                        detail[StringTable.VerticesKey()] =
                            new JsonArray(
                                [
                                    .. lot.Shell.Select(
                                        v =>
                                            (JsonNode)
                                            new JsonArray(
                                                FormatNumber(
                                                    v.X,
                                                    3
                                                ),
                                                FormatNumber(
                                                    v.Y,
                                                    3
                                                ),
                                                FormatNumber(
                                                    v.Z,
                                                    3
                                                )
                                            )
                                    ),
                                ]
                            );
                    }
                    lots.Add(
                        detail
                    );
                }
                // One row object per block holds its handle, the split's row count and the per-lot
                // details.
                rows.Add(
                    new JsonObject {
                        [StringTable.QuadraKey()] =
                                JsonExtensions.ToInvariantString(
                                    entity.Handle
                                ),
                        [StringTable.RowsKey()] =
                            split.Rows,
                        [StringTable.LotsKey()] =
                            lots,
                    }
                );
            }

            // Commit runs only after every lot of every block has been added and described.
            tx.Commit();
        }

        var result =
            new JsonObject();
        // The note reports the standard minima and whether equal areas were used; a fixed front or
        // corner radius is not mentioned.
        string note =
            created.Count
            + StringTable.LotsFromText()
            + subdivisions.Count
            + StringTable.QuadrasText()
            + (
                equalAreas
                    ? StringTable.EqualAreaText()
                    : StringTable.DefaultRuleText()
            )
            + StringTable.FrontMinimumText()
            + FormatNumber(
                standards.FrontMin,
                2
            )
            + StringTable.AreaMinimumText()
            + FormatNumber(
                standards.AreaMin,
                2
            )
            + StringTable.NoteEndText();
        result[StringTable.GetString181()] =
                note;
        result[StringTable.GetString244()] =
            ToJsonArray(
                created
            );
        result[StringTable.LotGroupsKey()] =
            rows;
        // Undersized and deep warnings share one table key; when both occur the deep warning is
        // appended after the undersized text with a table separator.
        if (
            short_ > 0
        ) {
            result[StringTable.GetString200()] =
                short_
                    + StringTable.UndersizedWarning();
        }
        if (
            oversized.Count > 0
        ) {
            string warning =
                oversized.Count
                    + StringTable.DeepLotWarning()
                    + FormatNumber(
                        DeepLotFactor,
                        1
                    )
                    + StringTable.DeepLotFactorText()
                    + FormatNumber(
                        standards.Depth,
                        2
                    )
                    + StringTable.DeepLotDepthText();
            JsonNode? existing =
                result[StringTable.GetString200()];
            result[StringTable.GetString200()] =
                existing is null
                    ? warning
                    : $"{existing}{StringTable.GetString170()}{warning}";
        }

        return Task.FromResult(
            ToolOutcome.Json(result)
        );
    }

    /// <summary>
    /// Projects the block's coordinates onto the direction and its perpendicular and places two
    /// probe points at the middle of the along range, one at each extreme across. When the nearest
    /// road to the max-across probe is at most as far as the nearest road to the min-across probe,
    /// ties included, GetString950 is returned, otherwise GetString946. With no roads it returns
    /// GetString950 as well.
    /// </summary>
    private static string ClassifyFrontSide(
        Polygon quadra,
        Vector3d direction,
        List<DbGeometry> meterRoads
    ) {
        Vector3d across =
            Subdivision.Perp(
                direction
            );
        List<double> acrossValues =
            quadra.Coordinates
                .Select(c => c.X * across.X + c.Y * across.Y)
                .ToList();
        List<double> alongValues =
            quadra.Coordinates
                .Select(c => c.X * direction.X + c.Y * direction.Y)
                .ToList();
        double middle =
            (alongValues.Min() + alongValues.Max())
            / 2.0;
        if (
            meterRoads.Count
            == 0
        ) {
            return StringTable.GetString950();
        }
        // Each probe is direction times the along midpoint plus across times an extreme; an along
        // range of 0 to 100 and an across range of 0 to 30 give probes at along 50, across 0 and
        // along 50, across 30.
        var minSidePoint =
            GeometryOps.Point(
                direction * middle
                + across * acrossValues.Min()
            );
        var maxSidePoint =
            GeometryOps.Point(
                direction * middle
                + across * acrossValues.Max()
            );
        return
            meterRoads.Min(road => road.Distance(maxSidePoint))
            <= meterRoads.Min(road => road.Distance(minSidePoint))
                ? StringTable.GetString950()
                : StringTable.GetString946();
    }

    /// <summary>
    /// Assigns closed polylines on a layer to lots and orders them. Lots are sorted into horizontal
    /// bands, top band first and left to right within one; each polyline whose vertex centroid lies
    /// in a lot goes to the first such lot in that order and is never reused. Within a lot, lines
    /// are split at the midpoint of the lot's extent across its main direction, and each group
    /// keeps the lot, its polygon, the ordered lines and that direction.
    /// </summary>
    internal static List<(Entity Entity, Polygon Polygon, List<(Polyline Polyline, List<Vector3d> Vertices)> Lines, Vector3d Direction)> BuildLotGroups(
        Document doc,
        IReadOnlyList<Entity> lots,
        string layerName
    ) {
        List<(Polyline Polyline, List<Vector3d> Vertices)> lines =
            PolylinesOnLayer(doc, layerName)
                .Select(line => (Polyline: line, Vertices: ReadClosedVertices(line)))
                .ToList();
        List<(Entity Entity, Polygon Polygon)> shapes =
            lots
                .Select(lot => (Entity: lot, Polygon: BuildValidPolygon(ReadClosedVertices(lot))))
                .ToList();
        // Band size is half the median lot area, taking the upper middle for an even count, and
        // rows use its square root: areas 100, 200, 300, 400 give 300 / 2 = 150, a band of about
        // 12.25, so centroid Y 30 and 20 give 2.45 and 1.63, both round to 2 and are then ordered
        // by X. With no lots it is 1.
        double bandSize =
            shapes.Count == 0
                ? 1.0
                : shapes
                    .Select(shape => shape.Polygon.Area)
                    .Order()
                    .ElementAt(shapes.Count / 2)
                  / 2.0;
        List<(Entity Entity, Polygon Polygon)> ordered =
            shapes
                .OrderByDescending(shape => Math.Round(shape.Polygon.Centroid.Y / Math.Sqrt(bandSize)))
                .ThenBy(shape => shape.Polygon.Centroid.X)
                .ToList();
        // Tracks polylines already assigned, so a line whose centroid falls in overlapping lots is
        // claimed only by the first lot in order.
        var usedPolylines = new HashSet<Polyline>();
        var groups = new List<(Entity Entity, Polygon Polygon, List<(Polyline Polyline, List<Vector3d> Vertices)> Lines, Vector3d Direction)>();
        foreach (var (entity, lotPolygon) in ordered) {
            Vector3d normal =
                Subdivision.MainDirection(
                    lotPolygon
                );
            Vector3d axis =
                Subdivision.Perp(
                    normal
                );
            List<(Polyline Polyline, List<Vector3d> Vertices)> inside =
                lines
                    .Where(line =>
                        !usedPolylines.Contains(line.Polyline)
                        && lotPolygon.Contains(GeometryOps.Point(PolygonCentroid(line.Vertices))))
                    .ToList();
            usedPolylines.UnionWith(
                inside.Select(line => line.Polyline)
            );
            List<double> depths =
                lotPolygon.Coordinates
                    .Select(c => c.X * axis.X + c.Y * axis.Y)
                    .ToList();
            double lowerBound = depths.Min();
            double upperBound = depths.Max();
            double threshold = (lowerBound + upperBound) / 2.0;
            // When any inner line spans more than half the lot's extent along the axis, every line
            // goes into the forward list and the back list stays empty.
            bool includeAll =
                inside.Any(line =>
                    line.Vertices.Max(v => Vector3d.Dot(v, axis))
                    - line.Vertices.Min(v => Vector3d.Dot(v, axis))
                    > (upperBound - lowerBound) / 2.0);
            // Forward lines, those at or past the midpoint, sort ascending along the main
            // direction; back lines sort descending, and back follows front in the group.
            var front =
                inside
                    .Where(line => includeAll || Vector3d.Dot(PolygonCentroid(line.Vertices), axis) >= threshold)
                    .OrderBy(line => Vector3d.Dot(PolygonCentroid(line.Vertices), normal));
            var back =
                inside
                    .Where(line => !includeAll && Vector3d.Dot(PolygonCentroid(line.Vertices), axis) < threshold)
                    .OrderByDescending(line => Vector3d.Dot(PolygonCentroid(line.Vertices), normal));
            groups.Add(
                (
                    entity,
                    lotPolygon,
                    front.Concat(back).ToList(),
                    normal
                )
            );
        }
        return groups;
    }
}
