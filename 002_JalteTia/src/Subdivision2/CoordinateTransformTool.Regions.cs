/*
 * Provides region tools for a drawing document: the convex hull of selected curves, an analysis of
 * area outlines, and the splitting of one closed outline into parts of given area. It also has
 * helpers that find a number inside label text and rewrite it in the same notation. The split
 * computes every cut with NetTopologySuite geometry before it opens a transaction, so a target
 * that cannot be reached throws without touching the document. Only after that are polylines
 * created and the original erased, all in one undo step. Each tool reads its arguments from the
 * ToolContext and returns a JSON object with a short hinweis summary.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using NetTopologySuite.Geometries;
using NetTopologySuite.Operation.Overlay;
using Schemas;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Text;
using JalteTia.Editor.Scripting;

namespace Subdivision2;

internal static partial class CoordinateTransformTool
{
    // ----- Engineering geometry: hull, regions -----

    private static Task<ToolOutcome> ExecuteHullRegion(ToolContext ctx)
    {
        var entities = ctx.Args.Entities(ctx.Document, "handles", ctx.Limits.MaxEntitiesPerCall);
        // Points from all selected entities are pooled and reduced to one convex hull, so the
        // result encloses every extracted vertex whatever the number of entities.
        var points = GeometryOps.ConvexHull(entities.SelectMany(ExtractCurvePoints));
        // Fewer than three hull points means the input was empty, a single point or collinear, so
        // there is no area and the call fails before anything is written.
        if (points.Count < 3)
        {
            throw new ToolArgumentException("Mindestens drei nicht-kollineare Punkte erforderlich.");
        }

        var area = PolygonMath.Area(points);
        var o = new System.Text.Json.Nodes.JsonObject
        {
            ["flaeche_m2"] = FormatLength(area),
            ["umfang"] = FormatNumber(PolygonMath.Perimeter(points), 2),
            ["huelle_punkte"] = JsonExtensions.SelectToJsonArray(points, p => JsonExtensions.ToJsonArray(p)),
        };
        // create defaults to true; with create=false the tool only reports the measurements and
        // leaves the drawing unchanged.
        if (ctx.Args.Bool("create", true))
        {
            using (ctx.Session(new ScriptEditorUi()).UseEntityDefaults())
            using (var tx = ctx.Document.StartTransaction(ctx.UndoName))
            {
                // The hull is passed as a single region with an empty hole list, and null is
                // passed where SplitRegion passes its source entity.
                o["handles"] = EntitiesToJson(CreatePolylinesFromRegions(ctx, tx, [new PlanarRegion(points, [])], null));
                tx.Commit();
            }
        }

        o["hinweis"] = $"{points.Count} Huellpunkte, Flaeche {FormatLength(area)}.";
        return Task.FromResult(ToolOutcome.Json(o));
    }

    private static Task<ToolOutcome> ListRegions(ToolContext ctx)
    {
        var entities = AreaLabelTools.GetAreaEntities(ctx, true);
        var arr = new System.Text.Json.Nodes.JsonArray();
        // Only the first MaxQueryResults outlines are analysed.
        foreach (var loop in entities.Take(ctx.Limits.MaxQueryResults))
        {
            // The centroid of a concave outline, such as an L shape, can fall outside it;
            // schwerpunkt_innen reports this, and the pole gives a point that lies inside.
            var centroid = PolygonMath.Centroid(loop.Polygon);
            var (min, max) = PolygonMath.BoundingBox(loop.Polygon);
            // The pole tolerance is a thousandth of the longer bounding-box side, so a 40 × 25
            // outline is searched to 0.04; the second returned value is reported as insel_abstand.
            var (pole, clearance) = GeometryOps.Pole(GeometryOps.Polygon(loop.Polygon, null), Math.Max(max.X - min.X, max.Y - min.Y) / 1000d);
            arr.Add(new System.Text.Json.Nodes.JsonObject
            {
                ["handle"] = loop.Entity is null ? null : JsonExtensions.ToInvariantString(loop.Entity.Handle),
                ["flaeche_m2"] = FormatLength(loop.Area),
                ["schwerpunkt"] = JsonExtensions.ToJsonArray(centroid),
                ["schwerpunkt_innen"] = PolygonMath.IsPointInPolygon(loop.Polygon, centroid),
                ["pole_of_inaccessibility"] = JsonExtensions.ToJsonArray(pole),
                ["insel_abstand"] = FormatNumber(clearance, 3),
            });
        }

        var output = new System.Text.Json.Nodes.JsonObject { ["geometrien"] = arr };
        output["hinweis"] = $"{entities.Count} Umrissgeometrien analysiert.";
        return Task.FromResult(ToolOutcome.Json(output));
    }

    // ----- Zoning: split, text -----

    private static Task<ToolOutcome> SplitRegion(ToolContext ctx)
    {
        var args = ctx.Args;
        var entity = GetSingleEntity(ctx, "handle");
        var original = ExtractPolygonVertices(entity);
        var total = PolygonMath.Area(original);
        var parts = new List<double>();
        // Targets come from exactly one source, checked in this order: an explicit parts array,
        // then a single flaeche_m2, then count.
        if (args.Raw?["parts"] is System.Text.Json.Nodes.JsonArray given)
        {
            parts.AddRange(given.Select((node, i) => TraverseTools.ReadNumber(node, $"parts[{i}]")));
        }
        else if (args.Has("flaeche_m2"))
        {
            parts.Add(TraverseTools.ReadNumber(args.Raw!["flaeche_m2"], "flaeche_m2"));
        }
        else
        {
            var count = args.Int("count", 0);
            if (count < 2)
            {
                throw new ToolArgumentException("Angabe erforderlich: parts, flaeche_m2 oder count.");
            }
            // A count of n yields n−1 equal targets, and the last share is whatever remains. For
            // example, a total of 900 with count 3 gives parts [300, 300] and a remainder of 300.
            parts.AddRange(Enumerable.Repeat(total / count, count - 1));
        }
        if (parts.Any(p => p <= 0))
        {
            throw new ToolArgumentException("parts/flaeche_m2 muss positiv sein.");
        }
        // The targets must leave a positive remainder, so a parts list that sums to the full area,
        // within 1e-6, is rejected.
        if (parts.Sum() >= total - 1e-6)
        {
            throw new ToolArgumentException($"Teillängen ({FormatLength(parts.Sum())} m) decken die Länge {FormatLength(total)} m nicht ab.");
        }

        var n = original.Count;
        // Without start_index the longest edge is chosen, measured from vertex i to i+1 with
        // wraparound, so the last vertex connects back to the first.
        var start = args.Has("start_index") ? args.Int("start_index", 0) : Enumerable.Range(0, n).MaxBy(i => (original[(i + 1) % n] - original[i]).Length);
        if (start < 0 || start >= n)
        {
            throw new ToolArgumentException($"start_index außerhalb 0..{n - 1}.");
        }
        var a = original[start];
        var b = original[(start + 1) % n];
        var edge = (b - a) * (1 / (b - a).Length);
        // The perpendicular side is picked from the sign of the signed area, so it faces the same
        // way relative to the interior for either winding.
        var normal = PolygonMath.SignedArea(original) > 0 ? new Vector3d(-edge.Y, edge.X, 0) : new Vector3d(edge.Y, -edge.X, 0);
        // rechtwinklig moves a cut line perpendicular to the start edge along that edge. parallel
        // moves a line parallel to the edge along the normal. radial turns a line about
        // abstandspunkt, or about vertex a if none is given.
        var method = args.OptionalString("teilungsverfahren") ?? "rechtwinklig";
        var probe = args.OptionalPoint("abstandspunkt") is { } point ? new Vector3d(point.X, point.Y, 0) : a;
        var env = GeometryOps.Envelope(original);
        var polygon = GeometryOps.Valid(GeometryOps.Polygon(original, null));
        var cuts = new List<(double Target, Geometry Geo)>();
        // Each target is cut from what is left after the previous cuts, so parts are taken in the
        // given order, and a later part can fail if earlier ones used up the reachable area.
        foreach (var target in parts)
        {
            Geometry? cut = method switch
            {
                "rechtwinklig" => BisectCutLine(polygon, env, a, edge, target),
                "parallel" => BisectCutLine(polygon, env, a, normal, target),
                "radial" => SweepCutAngle(polygon, env, probe, normal, target),
                _ => throw new ToolArgumentException($"teilungsverfahren ungültig: '{method}'"),
            };
            if (cut is null)
            {
                throw new ToolArgumentException($"Teillinie bei {FormatLength(target)} m nicht konstruierbar (Verfahren '{method}', Start {start})" + (method == "radial" ? " – abstandspunkt prüfen." : "."));
            }
            cuts.Add((target, cut));
            polygon = GeometryOps.Cut(polygon, cut, SpatialFunction.Difference);
        }

        using var usage = ctx.Session(new ScriptEditorUi()).UseEntityDefaults();
        using var tx = ctx.Document.StartTransaction(ctx.UndoName);
        var result = new System.Text.Json.Nodes.JsonArray();
        var multi = false;
        foreach (var (target, cut) in cuts)
        {
            var regions = GeometryOps.Regions(cut);
            // A cut can yield several regions when the line crosses a concave outline more than
            // once; multi records this so that the warning is added.
            multi |= regions.Count > 1;
            var handles = CreatePolylinesFromRegions(ctx, tx, regions, entity);
            var area = regions.Sum(r => r.Area);
            result.Add(new System.Text.Json.Nodes.JsonObject
            {
                ["handles"] = EntitiesToJson(handles),
                ["flaeche_m2"] = FormatLength(area),
                ["teillaenge"] = JsonExtensions.RoundForJson(area),
                ["zielmaß"] = FormatLength(target),
                ["abweichung"] = FormatNumber(area - target, 4),
            });
        }
        var rest = GeometryOps.Regions(polygon);
        var restHandles = CreatePolylinesFromRegions(ctx, tx, rest, entity);
        // The erase runs in the same transaction as the new polylines, so a single undo restores
        // the original outline.
        if (!args.Bool("keep_original", false))
        {
            tx.Erase(entity);
        }
        tx.Commit();
        var o = new System.Text.Json.Nodes.JsonObject { ["teile"] = result };
        o["rest"] = new System.Text.Json.Nodes.JsonObject
        {
            ["handles"] = EntitiesToJson(restHandles),
            ["flaeche_m2"] = FormatLength(rest.Sum(r => r.Area)),
        };
        o["hinweis"] = $"{cuts.Count} Teile gebildet; Gesamtfläche {FormatLength(total)}, Rest {FormatLength(rest.Sum(r => r.Area))}.";
        if (multi || rest.Count > 1)
        {
            o["warnung"] = "Teillinie zerlegt eine Fläche zusammenhängender Teil(e) in mehrere Stücke.";
        }

        return Task.FromResult(ToolOutcome.Json(o));
    }

    private static double AreaOrZero(Geometry geometry) => geometry.IsEmpty ? 0d : geometry.Area;

    private static Geometry? BisectCutLine(Geometry polygon, Envelope env, Vector3d origin, Vector3d direction, double target)
    {
        // Projecting every vertex onto direction bounds the offset search. At low the kept
        // half-plane covers no area, and at high it covers the whole polygon, so the clipped area
        // grows steadily between them.
        var travel = polygon.Coordinates.Select(c => ((c.X - origin.X) * direction.X) + ((c.Y - origin.Y) * direction.Y)).ToList();
        var low = travel.Min();
        var high = travel.Max();
        // A polygon no larger than the target has no valid offset; the null becomes an argument
        // error in SplitRegion.
        if (AreaOrZero(polygon) <= target)
        {
            return null;
        }

        Geometry? bestCut = null;
        var bestError = double.PositiveInfinity;
        // The bisection stops after 200 rounds, on an exact hit, or when the midpoint is no longer
        // strictly between the bounds because double precision is used up. The cut with the
        // smallest error is returned even when no exact hit occurs.
        for (var iter = 0; iter < 200; iter++)
        {
            var step = (low + high) / 2d;
            if (step <= low || step >= high)
            {
                break;
            }
            var cut = CutGeometry(step);
            var area = AreaOrZero(cut);
            if (Math.Abs(area - target) < bestError)
            {
                (bestCut, bestError) = (cut, Math.Abs(area - target));
            }

            if (area == target)
            {
                break;
            }

            if (area < target)
            {
                low = step;
            }
            else
            {
                high = step;
            }
        }
        return bestCut;

        Geometry CutGeometry(double offset)
        {
            // reach is more than twice the spread of the envelope around origin, so the rectangle
            // always covers the polygon. For example, origin (0,0) with an envelope of 0..10 ×
            // 0..4 gives 2·(10+4)+1 = 29.
            var reach = (2 * (Math.Max(Math.Abs(origin.X - env.MinX), Math.Abs(origin.X - env.MaxX)) + Math.Max(Math.Abs(origin.Y - env.MinY), Math.Abs(origin.Y - env.MaxY)))) + 1;
            var across = new Vector3d(-direction.Y, direction.X, 0);
            var front = origin + (direction * offset);
            // The rectangle runs from front backwards against direction and by reach to either
            // side, so it acts as the half-plane of points whose projection is at most offset.
            var back = front - (direction * reach);
            var halfPlane = GeometryOps.Polygon(new List<Vector3d> { front - (across * reach), front + (across * reach), back + (across * reach), back - (across * reach) }, null);
            return GeometryOps.Cut(polygon, halfPlane, SpatialFunction.Intersection);
        }
    }

    private static Geometry? SweepCutAngle(Geometry polygon, Envelope env, Vector3d probe, Vector3d normal, double target)
    {
        // Degree 0 of the sweep points against the normal.
        var baseline = Math.Atan2(-normal.Y, -normal.X);
        var angles = new double[361];
        // Whole degrees are sampled 361 times; index 360 repeats 0, so angles[d1 + 1] stays valid
        // for d1 = 359.
        for (var degree = 0; degree <= 360; degree++)
        {
            angles[degree] = AreaOrZero(ClipToHalfPlane(baseline + (Math.PI * 2 * degree / 360)));
        }

        // The walk starts at the smallest sampled area and goes round once. Only the first
        // one-degree interval whose two end areas straddle the target, with a product ≤ 0, is
        // refined; later crossings are ignored.
        var minimum = Array.IndexOf(angles, angles.Take(360).Min());
        for (var offset = 0; offset < 360; offset++)
        {
            var d1 = (minimum + offset) % 360;
            var a1 = baseline + (Math.PI * 2 * d1 / 360);
            var a2 = a1 + (Math.PI / 180);
            var v1 = angles[d1];
            var v2 = angles[d1 + 1];
            if ((v1 - target) * (v2 - target) > 0)
            {
                continue;
            }

            Geometry? bestCut = null;
            var bestError = double.PositiveInfinity;
            for (var iter = 0; iter < 200; iter++)
            {
                var angle = (a1 + a2) / 2d;
                if (angle <= Math.Min(a1, a2) || angle >= Math.Max(a1, a2))
                {
                    break;
                }
                var cut = ClipToHalfPlane(angle);
                var area = AreaOrZero(cut);
                if (Math.Abs(area - target) < bestError)
                {
                    (bestCut, bestError) = (cut, Math.Abs(area - target));
                }

                if (area == target)
                {
                    break;
                }

                // Which end moves depends on whether the area rises or falls across the interval:
                // when v1 < v2, an area that is too small means the answer lies towards a2.
                if ((area < target) == (v1 < v2))
                {
                    a1 = angle;
                }
                else
                {
                    a2 = angle;
                }
            }
            return bestCut;
        }
        // Null is returned when no sampled interval brackets the target, for example when no line
        // through the probe can cut off that much area.
        return null;

        Geometry ClipToHalfPlane(double rotation)
        {
            var reach = (2 * (Math.Max(Math.Abs(probe.X - env.MinX), Math.Abs(probe.X - env.MaxX)) + Math.Max(Math.Abs(probe.Y - env.MinY), Math.Abs(probe.Y - env.MaxY)))) + 1;
            var along = new Vector3d(Math.Cos(rotation), Math.Sin(rotation), 0);
            var side = new Vector3d(-along.Y, along.X, 0);
            // The rectangle reaches both ways along the line through probe and by reach to its
            // left side, so the clipped part is the polygon left of the line at that rotation.
            var halfPlane = GeometryOps.Polygon(new List<Vector3d> { probe - (along * reach), probe + (along * reach), probe + (along * reach) + (side * reach), probe - (along * reach) + (side * reach) }, null);
            return GeometryOps.Cut(polygon, halfPlane, SpatialFunction.Intersection);
        }
    }

    /// <summary>
    /// The grouped alternative is tried first, so "1.234,56" matches as a whole rather than as
    /// "1.234" followed by ",56".
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\d{1,3}(?:\.\d{3})+(?:,\d+)?|\d+(?:[.,]\d+)?")]
    private static partial Regex NumberPattern();

    // Accepts the German thousands form (1.234,56) as well as a plain decimal point.
    private static double ParseLocalizedNumber(string text) => double.Parse(text.Contains(',', StringComparison.Ordinal) ? text.Replace(".", string.Empty, StringComparison.Ordinal).Replace(',', '.') : Regex.IsMatch(text, @"^\d{1,3}(?:\.\d{3})+$") ? text.Replace(".", string.Empty, StringComparison.Ordinal) : text, NumberStyles.Float, CultureInfo.InvariantCulture);

    internal static string FormatWithSamplePrecision(string original, double value)
    {
        // A decimal comma means German style; an additional point makes it group digits.
        if (original.Contains(',', StringComparison.Ordinal))
        {
            // The decimal count is taken after the last comma. "1.234,56" gives "N2" with digit
            // grouping and "12,5" gives "F1"; SurveyCulture supplies the separators.
            var digits = original.Length - original.LastIndexOf(',') - 1;
            return value.ToString((original.Contains('.', StringComparison.Ordinal) ? "N" : "F") + digits.ToString(CultureInfo.InvariantCulture), SurveyCulture);
        }
        // A point-decimal input stays point-decimal; a bare thousands group (1.234) has no decimals.
        var dot = original.LastIndexOf('.');
        // "3.14" gives F2. "1.234" gives F0, because ParseLocalizedNumber reads pure grouping as
        // the integer 1234.
        var decimals = dot < 0 || Regex.IsMatch(original, @"^\d{1,3}(?:\.\d{3})+$") ? 0 : original.Length - dot - 1;
        return value.ToString("F" + decimals.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The first number within half a unit of its own last shown decimal place, plus 1e-9, is
    /// replaced. For example, "12,35" has two decimals, so the tolerance is 0.005; a current value
    /// of 12.347 matches, and a next value of 13.1 is written with two decimals. Content with no
    /// such number, or any current value below 1, yields null.
    /// </summary>
    internal static string? ReplaceNumberNear(string content, double current, double next) => NumberPattern().Matches(content) is var numbers && numbers.Cast<Match>().FirstOrDefault(m => Math.Abs(ParseLocalizedNumber(m.Value) - current) <= 0.5 * Math.Pow(10, -(m.Value.LastIndexOfAny(new[] { ',', '.' }) < 0 || Regex.IsMatch(m.Value, @"^\d{1,3}(?:\.\d{3})+$") ? 0 : m.Value.Length - m.Value.LastIndexOfAny(new[] { ',', '.' }) - 1)) + 1e-9 && current >= 1) is { } match
            ? content[..match.Index] + FormatWithSamplePrecision(match.Value, next) + content[(match.Index + match.Length)..]
            : null;

    /// <summary>
    /// For texts the anchor is the mean of the measured bound points, falling back to the insert
    /// point when no bounds are returned; blocks use their insert point, and any other entity gets
    /// default(Vector3d).
    /// </summary>
    private static Vector3d GetEntityAnchor(Entity entity, Document doc, ITextMeasurer measurer) => (entity switch
    {
        Text or MText => AreaLabelTools.MeasureEntityBounds(doc, measurer, entity) is { } v
            ? new Vector3d(v.Average(p => p.X), v.Average(p => p.Y), 0)
            : (entity switch { Text t => t.InsertPoint, MText m => m.InsertPoint, _ => throw new InvalidOperationException() }),
        Insert ins => ins.InsertPoint,
        _ => default,
    });
}
