using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Geo;
using JalteTia.Rendering;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// Street grids, quadras and lot splits for land subdivision.
/// </summary>
public static class Subdivision
{
    private const double ε = 1e-3;

    // Fit bands used by FitAcross: inner stride factor and last-block ratio.
    public const double InnerFitMin = 0.97;
    public const double InnerFitMax = 1.08;
    public const double EdgeFitMin = 0.80;
    public const double EdgeFitMax = 1.45;
    private const double SideCoverageFraction = 0.5;

    /// <summary>Perpendicular of <paramref name="u"/> (in-plane, right-handed).</summary>
    public static Vector3d Perp(Vector3d u) => new(-u.Y, u.X, 0);

    public static double Dot(Vector3d p, Vector3d u) => p.X * u.X + p.Y * u.Y;

    /// <summary>Unit vector at the given angle (radians).</summary>
    public static Vector3d Unit(double radians) =>
        new(System.Math.Cos(radians), System.Math.Sin(radians), 0);

    /// <summary>Unit direction of the polygon's minimum-area rectangle, with a readable sign.</summary>
    public static Vector3d MainDirection(NetTopologySuite.Geometries.Geometry g)
    {
        var θ = GeometryOps.MinimumRectangle([.. g.Coordinates.Select(c => new Vector3d(c.X, c.Y, 0))]).Item4;
        return Readable(Unit(θ));
    }

    /// <summary>Readable sign: prefers +X; near the X axis, +Y.</summary>
    public static Vector3d Readable(Vector3d u) =>
        u.X < -1e-9 || (Math.Abs(u.X) <= 1e-9 && u.Y < 0) ? new(-u.X, -u.Y, 0) : u;

    /// <summary>
    /// Min and max projection of the coordinates of <paramref name="g"/> on the unit direction <paramref name="dir"/>.
    /// </summary>
    private static (double Min, double Max) Extent(NetTopologySuite.Geometries.Geometry g, Vector3d dir)
    {
        var min = double.MaxValue;
        var max = double.MinValue;
        foreach (var c in g.Coordinates)
        {
            var p = c.X * dir.X + c.Y * dir.Y;
            min = Math.Min(min, p);
            max = Math.Max(max, p);
        }

        return (min, max);
    }

    /// <summary>Extent of <paramref name="g"/> projected on <paramref name="dir"/>.</summary>
    public static double Span(NetTopologySuite.Geometries.Geometry g, Vector3d dir)
    {
        var (min, max) = Extent(g, dir);
        return max - min;
    }

    /// <summary>Part of <paramref name="g"/> whose projection on <paramref name="dir"/> is at most <paramref name="at"/>.</summary>
    private static NetTopologySuite.Geometries.Geometry Below(NetTopologySuite.Geometries.Geometry g, Vector3d dir, double at)
    {
        var envelope = g.EnvelopeInternal;
        var centre = new Vector3d(envelope.Centre.X, envelope.Centre.Y, 0);
        // The half-plane is built around the envelope centre, so it is placed relative to it and
        // covers the geometry.
        return GeometryOps.Cut(g, GeometryOps.HalfPlane(envelope, centre, dir, at - Dot(centre, dir)), NetTopologySuite.Operation.Overlay.SpatialFunction.Intersection);
    }

    /// <summary>Part of <paramref name="g"/> whose projection on <paramref name="dir"/> is at least <paramref name="at"/>.</summary>
    private static NetTopologySuite.Geometries.Geometry Above(NetTopologySuite.Geometries.Geometry g, Vector3d dir, double at) =>
        Below(g, dir * -1, -at);

    private static IEnumerable<NetTopologySuite.Geometries.Polygon> Polygons(NetTopologySuite.Geometries.Geometry g)
    {
        for (var i = 0; i < g.NumGeometries; i++)
            if (g.GetGeometryN(i) is NetTopologySuite.Geometries.Polygon polygon && !polygon.IsEmpty && polygon.Area > 1e-6)
                yield return polygon;
    }

    /// <summary>
    /// Orthogonal street grid over <paramref name="area"/>: street lines along <paramref name="u"/> spaced
    /// across it (first after <paramref name="firstDepth"/>, then every <paramref name="width"/> + block depth,
    /// keeping at least <paramref name="lastMin"/> for the last block), plus, with <paramref name="cross"/>,
    /// lines across spaced by about <paramref name="blockLength"/>. With <paramref name="fitAcross"/>, count and
    /// stride come from <see cref="FitAcross"/>. Segments shorter than the street width are dropped; cross lines
    /// not touching a line along <paramref name="u"/>, and short lines along <paramref name="u"/> not touching a
    /// cross line, are removed.
    /// </summary>
    public static List<(List<Vector3d> Line, bool Across)> StreetGrid(
        NetTopologySuite.Geometries.Geometry area, Vector3d u, double width, double firstDepth, double blockDepth, double blockLength, double lastMin, bool cross, bool fitAcross = true)
    {
        var across = Perp(u);
        var (acrossMin, acrossMax) = Extent(area, across);
        var (alongMin, alongMax) = Extent(area, u);
        var lines = new List<(List<Vector3d> Line, bool Across)>();
        // The overhang is longer than the area's whole extent, so each line, before clipping,
        // passes fully across the area.
        var overhang = alongMax - alongMin + (acrossMax - acrossMin) + 10;

        void AddSegments(Vector3d along, Vector3d normal, double offset, double from, double to, bool isAcross)
        {
            var start = normal * offset + along * (from - overhang);
            var end = normal * offset + along * (to + overhang);
            var cut = GeometryOps.Cut(GeometryOps.Line([start, end]), area, NetTopologySuite.Operation.Overlay.SpatialFunction.Intersection);
            for (var i = 0; i < cut.NumGeometries; i++)
                if (cut.GetGeometryN(i) is NetTopologySuite.Geometries.LineString segment && segment.Length >= width)
                    lines.Add((segment.Coordinates.Select(c => new Vector3d(c.X, c.Y, 0)).ToList(), isAcross));
        }

        if (fitAcross && FitAcross(acrossMax - acrossMin, width, firstDepth, blockDepth, lastMin) is { } fit)
        {
            // Offsets are street centres, so half a width is added past the first block; that
            // block is scaled by the fitted edge ratio.
            var offset = acrossMin + firstDepth * fit.last + width / 2;
            for (var i = 0; i < fit.count; i++)
            {
                AddSegments(u, across, offset, alongMin, alongMax, true);
                offset += width + blockDepth * fit.aim;
            }
        }
        else for (var offset = acrossMin + firstDepth + width / 2; acrossMax - (offset + width / 2) >= lastMin - 1e-9; offset += width + blockDepth)
            AddSegments(u, across, offset, alongMin, alongMax, true);

        if (cross)
        {
            var length = alongMax - alongMin;
            // Street widths are added to both length and block length, because n blocks need n − 1
            // streets. Example: length 200, width 12, block 100 gives ceil(212/112) = 2 blocks and
            // one cross line.
            var count = Math.Max(1, (int)Math.Ceiling((length + width) / (blockLength + width) - 1e-9));
            var step = (length + width) / count;
            for (var i = 1; i < count; i++)
                AddSegments(across, u, alongMin + i * step - width / 2, acrossMin, acrossMax, false);
        }

        var acrossLines = lines.Where(x => x.Across).Select(x => GeometryOps.Line(x.Line)).ToList<NetTopologySuite.Geometries.Geometry>();
        var crossLines = lines.Where(x => !x.Across).Select(x => GeometryOps.Line(x.Line)).ToList<NetTopologySuite.Geometries.Geometry>();
        // The pruning runs only when both kinds of line exist; otherwise all lines are kept.
        if (acrossLines.Count > 0 && crossLines.Count > 0)
        {
            var acrossBuffer = GeometryOps.Union(acrossLines).Buffer(width);
            var crossBuffer = GeometryOps.Union(crossLines).Buffer(width);
            // Cross lines away from every line along u are removed; lines along u go only when
            // they are short and also away from every cross line.
            lines.RemoveAll(x => x.Across
                ? GeometryOps.Line(x.Line).Length < blockLength / 2 && !GeometryOps.Line(x.Line).Intersects(crossBuffer)
                : !GeometryOps.Line(x.Line).Intersects(acrossBuffer));
        }

        return lines;
    }

    /// <summary>
    /// Stripe count, stride factor and first/last block ratio that fit <paramref name="span"/>: the combination
    /// with the lowest cost 4·ln²(stride factor) + ln²(edge ratio), with the stride factor up to 1.08 and the
    /// edge ratio within 0.80–1.45; stride factors from <see cref="InnerFitMin"/> are tried first, then from 0.91.
    /// </summary>
    public static (int count, double aim, double last)? FitAcross(double span, double width, double first, double block, double last)
    {
        // The narrow stride band is searched on its own first, so a wider band is used only when
        // it gives no fit.
        foreach (var aimFrom in new[] { InnerFitMin, 0.91 })
            if (FitFrom(span, width, first, block, last, aimFrom) is { } fit)
                return fit;

        return null;
    }

    private static (int, double, double)? FitFrom(double span, double width, double first, double block, double last, double aimFrom)
    {
        (int, double, double)? best = null;
        var bestCost = double.MaxValue;
        // The count is capped at 400 stripes so a very wide span cannot make the search run
        // forever.
        for (var count = 1; count < 400; count++)
        {
            var free = span - count * width;
            // More stripes only leave less free space, so the loop stops once the edge blocks can
            // no longer reach their lower bound.
            if (free < EdgeFitMin * (first + last))
                break;
            for (var aim = aimFrom; aim <= 1.08 + 1e-9; aim += 0.0025)
            {
                // The free space left after the inner blocks is split between the first and last
                // blocks; the ratio scales both of them by the same factor.
                var ratio = (free - (count - 1) * block * aim) / (first + last);
                if (ratio < 0.8 - 1e-9 || ratio > 1.45 + 1e-9)
                    continue;
                // Stride changes cost four times as much as edge changes, so inner blocks stay
                // near their target depth and the ends take up the rest.
                var cost = 4 * Math.Pow(Math.Log(aim), 2) + Math.Pow(Math.Log(ratio), 2);
                if (cost < bestCost)
                {
                    (best, bestCost) = ((count, aim, ratio), cost);
                }
            }
        }

        return best;
    }

    /// <summary>
    /// Parallel cut across <paramref name="dir"/> such that the front part has the given <paramref name="area"/>:
    /// <c>front</c> = projection ≤ cut, <c>back</c> = projection ≥ cut. Null if the area is not worth cutting.
    /// </summary>
    public static (NetTopologySuite.Geometries.Geometry Front, NetTopologySuite.Geometries.Geometry Back)? CutByArea(
        NetTopologySuite.Geometries.Polygon q, Vector3d dir, double area)
    {
        // Null when the target is not positive or is at least the whole area, since no cut could
        // give it.
        if (area <= 0 || q.Area <= area)
            return null;
        var (low, high) = Extent(q, dir);
        // Sixty halvings shrink the search well below any useful coordinate precision.
        for (var i = 0; i < 60; i++)
        {
            var mid = (low + high) / 2;
            if (Below(q, dir, mid).Area < area)
                low = mid;
            else
                high = mid;
        }

        var at = (low + high) / 2;
        return (Below(q, dir, at), Above(q, dir, at));
    }

    /// <summary>
    /// Closed quadras: <paramref name="gleba"/> minus the buffered street axes and the <paramref name="exclusions"/>;
    /// pieces smaller than <paramref name="minArea"/> are discarded. Axis ends not strictly inside the gleba are
    /// pushed further out so the buffer cuts all the way through.
    /// </summary>
    public static List<NetTopologySuite.Geometries.Polygon> Quadras(
        NetTopologySuite.Geometries.Geometry gleba, IReadOnlyList<(NetTopologySuite.Geometries.LineString Axis, double RW)> axes, NetTopologySuite.Geometries.Geometry exclusions, double minArea)
    {
        var buffers = new List<NetTopologySuite.Geometries.Geometry>();
        foreach (var (axis, streetWidth) in axes)
        {
            var points = axis.Coordinates.Select(c => new Vector3d(c.X, c.Y, 0)).ToList();
            if (points.Count >= 2)
            {
                points[0] = ExtendEnd(gleba, points[0], points[1], streetWidth);
                points[points.Count - 1] = ExtendEnd(gleba, points[points.Count - 1], points[points.Count - 2], streetWidth);
                // Mitred joins keep sharp street corners, so they do not leave slivers between the
                // quadras.
                buffers.Add(GeometryOps.Buffer(GeometryOps.Line(points), streetWidth / 2, NetTopologySuite.Operation.Buffer.JoinStyle.Mitre));
            }
        }

        var rest = buffers.Count > 0 ? GeometryOps.Overlay(gleba, GeometryOps.Union(buffers), NetTopologySuite.Operation.Overlay.SpatialFunction.Difference) : gleba;
        if (exclusions is not null && !exclusions.IsEmpty)
            rest = GeometryOps.Overlay(rest, exclusions, NetTopologySuite.Operation.Overlay.SpatialFunction.Difference);
        // Pieces under the minimum area are dropped, as are empty polygons and slivers.
        return [.. Polygons(rest).Where(p => p.Area >= minArea)];
    }

    /// <summary>
    /// An axis end strictly inside the region stays; otherwise it is pushed further out, away from
    /// <paramref name="previous"/>, by twice the street width.
    /// </summary>
    private static Vector3d ExtendEnd(NetTopologySuite.Geometries.Geometry region, Vector3d end, Vector3d previous, double width)
    {
        var point = GeometryOps.Point(end);
        // An end at least a millimetre inside the region stays; an end on or outside the boundary
        // is extended so the street buffer cuts through the gleba.
        if (region.Boundary.Distance(point) > 1e-3 && region.Covers(point))
            return end;
        var direction = end - previous;
        // The extension runs on along the axis's last segment, past the end and away from the
        // previous point.
        return end + direction * (width * 2 / direction.Length);
    }

    /// <summary>
    /// Rounds the convex corners of a counter-clockwise ring selected by <paramref name="corner"/>: each becomes
    /// two tangent points (at most 0.45 of the shorter adjacent edge from the vertex), the first carrying the
    /// arc's bulge. Reflex corners, corners turning less than 5° or more than 175°, and unselected corners stay
    /// plain vertices. <paramref name="chamfer"/> cuts the corner straight (bulge 0) instead of rounding it.
    /// </summary>
    public static List<PolylineVertex> Fillet(IReadOnlyList<Vector3d> ccw, double radius, Func<int, bool> corner, bool chamfer = false)
    {
        var result = new List<PolylineVertex>();
        for (int count = ccw.Count, i = 0; i < count; i++)
        {
            var prev = ccw[(i + count - 1) % count];
            var at = ccw[i];
            var next = ccw[(i + 1) % count];
            var inLength = (at - prev).Length;
            var outLength = (next - at).Length;
            // A zero radius, a repeated point or an unselected corner keeps the vertex as it is.
            if (radius <= 0 || inLength < 1e-9 || outLength < 1e-9 || !corner(i))
            {
                result.Add(new PolylineVertex(at, 0, 0, 0));
                continue;
            }

            var inDir = (at - prev) * (1 / inLength);
            var outDir = (next - at) * (1 / outLength);
            // The cross product's sign gives the turn direction; it is positive for a left turn.
            var turn = inDir.X * outDir.Y - inDir.Y * outDir.X;
            // The clamp keeps rounding error from pushing the dot product past ±1, where Acos
            // returns NaN.
            var angle = Math.Acos(Math.Clamp(Dot(inDir, outDir), -1, 1));
            // Only left turns of a counter-clockwise ring are convex; near-straight and
            // near-reversing corners would give degenerate or huge arcs, so they stay plain
            // vertices.
            if (turn <= 0 || angle < 0.08726646259971647 || angle > 3.0543261909900763)
            {
                result.Add(new PolylineVertex(at, 0, 0, 0));
                continue;
            }

            // Tangent length for a corner of turn angle θ and radius r is r·tan(θ/2); capping it
            // at 0.45 of the shorter edge keeps the two tangent points of neighbouring corners on
            // one edge from crossing. Example: r = 5, θ = 90° gives 5, but a 6 m edge caps it at
            // 2.7.
            var tangent = Math.Min(radius * Math.Tan(angle / 2), 0.45 * Math.Min(inLength, outLength));
            // A bulge of tan(θ/4) gives an arc that sweeps the whole turn θ between the two
            // tangent points; only the first point of the pair carries it, because a bulge
            // describes the segment to the next vertex.
            result.Add(new PolylineVertex(at - inDir * tangent, chamfer ? 0 : Math.Tan(angle / 4), 0, 0));
            result.Add(new PolylineVertex(at + outDir * tangent, 0, 0, 0));
        }

        return result;
    }

    /// <summary>The corner arcs of a polyline's bulged vertices.</summary>
    public static List<CornerArc> Corners(Polyline polyline) => Arcs(polyline.Vertices);

    /// <summary>The centre, radius, start angle and sweep of each bulged vertex of a <see cref="Fillet"/> output.</summary>
    public static List<CornerArc> Arcs(IReadOnlyList<PolylineVertex> vertices)
    {
        var arcs = new List<CornerArc>();
        for (int count = vertices.Count, i = 0; i < count; i++)
        {
            var v = vertices[i];
            if (Bulge.IsStraight(v.Bulge))
                continue;
            var next = vertices[(i + 1) % count].Location;
            var c = Bulge.Center(v.Location, next, v.Bulge, out var r);
            var sweep = Bulge.SweepAngle(v.Bulge);
            // For a negative sweep the arc starts at the next vertex, so every stored arc runs
            // counter-clockwise from its start angle with a positive sweep.
            var start = sweep > 0 ? v.Location : next;
            arcs.Add(new CornerArc(c, r, Math.Atan2(start.Y - c.Y, start.X - c.X), Math.Abs(sweep)));
        }

        return arcs;
    }

    /// <summary>
    /// Rebuilds bulges from known corner arcs: a vertex lying on an arc (within a small tolerance of its radius
    /// and inside its span) is matched to it; consecutive vertices on the same arc, a short step apart, are merged
    /// into one bulged vertex, with their points snapped onto the arc.
    /// </summary>
    public static List<PolylineVertex> WithArcs(IReadOnlyList<Vector3d> ccw, IReadOnlyList<CornerArc> arcs)
    {
        var count = ccw.Count;
        if (arcs.Count == 0 || count < 3)
            return [.. ccw.Select(v => new PolylineVertex(v, 0, 0, 0))];
        var arcOf = new int[count];
        var angle = new double[count];
        for (var n = 0; n < count; n++)
        {
            arcOf[n] = -1;
            for (var i = 0; i < arcs.Count; i++)
            {
                var arc = arcs[i];
                var offset = ccw[n] - arc.Center;
                // The tolerance grows with the radius, so points taken from a finely segmented
                // large arc still match it.
                var tol = 1.5 * arc.Radius * (1 - Math.Cos(Math.PI / 64)) + 1e-4;
                var at = Math.Atan2(offset.Y, offset.X);
                if (Math.Abs(offset.Length - arc.Radius) <= tol && arc.Contains(at))
                {
                    (arcOf[n], angle[n]) = (i, at);
                    break;
                }
            }
        }

        var merge = new bool[count];
        var sweep = new double[count];
        for (var n = 0; n < count; n++)
        {
            var next = (n + 1) % count;
            if (arcOf[n] >= 0 && arcOf[n] == arcOf[next])
            {
                var arc = arcs[arcOf[n]];
                var d = CornerArc.Normalize(angle[next] - angle[n]);
                // A merge needs a positive step along the arc no larger than this limit, so
                // wrapped or backward angle differences never join.
                if (d > 1e-9 && d <= 0.10308350994591509)
                {
                    var chord = (ccw[next] - ccw[n]).Length;
                    // The chord of an arc of sweep d is 2·R·sin(d/2); the constant here is half
                    // the sweep limit above, so the chord check matches the same limit, plus a
                    // small slack.
                    if (chord <= 2 * arc.Radius * Math.Sin(0.05154175447295754) + 1e-4)
                        (merge[n], sweep[n]) = (true, d);
                }
            }
        }

        // The output walk starts at a vertex that does not end a merged run, so no run is split
        // across the wrap of the ring; -1 means every vertex is merged.
        var first = Enumerable.Range(0, count).FirstOrDefault(i => !merge[(i + count - 1) % count], -1);
        // When nothing merges, or everything would, the ring is returned with plain vertices.
        if (first < 0 || !merge.Any(v => v))
            return [.. ccw.Select(v => new PolylineVertex(v, 0, 0, 0))];
        var outVerts = new List<PolylineVertex>();
        for (int i = 0; i < count;)
        {
            var n = (first + i) % count;
            if (!merge[n])
            {
                outVerts.Add(new PolylineVertex(Pos(n), 0, 0, 0));
                i++;
                continue;
            }

            var total = 0d;
            var run = 0;
            // The run stops after count steps at most, so a run can never wrap past the start and
            // count a vertex twice.
            while (i + run < count && merge[(n + run) % count])
            {
                total += sweep[(n + run) % count];
                run++;
            }

            // The run's sweeps are added into one arc, and its bulge, tan(total/4), sits on the
            // run's first vertex; the vertices inside the run are dropped.
            outVerts.Add(new PolylineVertex(Pos(n), Math.Tan(total / 4), 0, 0));
            i += run;
        }

        return outVerts;

        Vector3d Pos(int n)
        {
            // Only vertices inside or at the end of a merged run are snapped onto their arc's
            // radius; other vertices keep their input position.
            if (arcOf[n] < 0 || !merge[n] && !merge[(n + count - 1) % count])
                return ccw[n];
            var arc = arcs[arcOf[n]];
            var offset = ccw[n] - arc.Center;
            return arc.Center + offset * (arc.Radius / offset.Length);
        }
    }

    /// <summary>
    /// Splits a quadra into lots: direction given by the rules (readable sign) or from the minimum rectangle,
    /// front side given or detected from the streets, two back-to-back rows when worked from both sides. When
    /// aligning, the cuts of the narrower side's front row are reused on both rows if they give valid lots there.
    /// Lots carry their row index (0 = first row).
    /// </summary>
    public static QuadraSplit SplitQuadra(NetTopologySuite.Geometries.Polygon quadra, QuadraRules rules, IReadOnlyList<NetTopologySuite.Geometries.Geometry> streets)
    {
        // Repair can turn the quadra into a multipart geometry; then only its largest polygon is
        // split.
        var polygon = GeometryOps.Valid(quadra) as NetTopologySuite.Geometries.Polygon
                ?? Polygons(GeometryOps.Valid(quadra)).MaxBy(p => p.Area)!;
        var dir = rules.Direction is { } given ? Readable(given) : MainDirection(polygon);
        var across = Perp(dir);
        var (min, max) = Extent(polygon, across);
        var side = rules.FrontSide;
        if (side == H.Descriptors.FrontSide.Auto)
            side = DetectFrontSide(polygon, dir, across, min, max, streets, rules.Depth);
        List<(NetTopologySuite.Geometries.Geometry Area, bool IsStreet)> sides;
        if (side == H.Descriptors.FrontSide.Both)
        {
            var split = BackToBackSplit(polygon, dir, across, min, max, rules.Depth);
            // The part beyond the split is the street-facing side at the maximum; the part below
            // faces the minimum.
            sides = [(Above(polygon, across, split), true), (Below(polygon, across, split), false)];
        }
        else
        {
            sides = [(polygon, side == H.Descriptors.FrontSide.Max)];
        }

        List<double>? aligned = null;
        // Alignment needs two rows that are each one polygon; a row broken into pieces cannot
        // share one set of cuts.
        if (rules.Align && sides.Count == 2 && sides.All(x => Polygons(x.Area).Count() == 1))
        {
            var single = sides.Select(x => (Polygon: Polygons(x.Area).First(), x.IsStreet)).ToList();
            var chosen = single.MinBy(x => Span(x.Polygon, dir));
            var front = FrontRow(chosen.Polygon, polygon, dir, across, rules, chosen.IsStreet);
            // Each front lot's largest projection along the direction is its right-hand cut; the
            // last lot has none, giving count − 1 cuts.
            var cuts = front.Take(front.Count - 1).Select(lot => lot.Shell.Max(v => Dot(v, dir))).ToList();
            var other = single.First(x => !ReferenceEquals(x.Polygon, chosen.Polygon));
            var otherLots = CutRow(other.Polygon, polygon, dir, across, cuts, rules, other.IsStreet);
            // Shared cuts are used only when the other row gives exactly one lot more than there
            // are cuts and every lot fits; otherwise each row is laid out on its own.
            if (cuts.Count > 0 && otherLots.Count == cuts.Count + 1 && otherLots.All(lot => Fits(lot, rules)))
                aligned = cuts;
        }

        var lots = new List<LotPiece>();
        for (var row = 0; row < sides.Count; row++)
            foreach (var piece in Polygons(sides[row].Area).OrderBy(p => Extent(p, dir).Min))
            {
                var rowLots = aligned is not null
                    ? CutRow(piece, polygon, dir, across, aligned, rules, sides[row].IsStreet)
                    : FrontRow(piece, polygon, dir, across, rules, sides[row].IsStreet);
                // The second row is reversed so its lots run the other way along the direction;
                // numbering then goes round the quadra.
                if (row == 1)
                    rowLots.Reverse();
                lots.AddRange(rowLots.Select(lot => lot with { Row = row }));
            }

        return new QuadraSplit(lots, dir, sides.Count);
    }

    /// <summary>
    /// Projection across at which a quadra worked from both sides is split into two rows: the position in the
    /// middle 40 % of its span where most sections along <paramref name="dir"/> lie one lot
    /// <paramref name="depth"/> (±10 %) from either edge; the midpoint unless that gains enough sections.
    /// </summary>
    private static double BackToBackSplit(NetTopologySuite.Geometries.Polygon polygon, Vector3d dir, Vector3d across, double min, double max, double depth)
    {
        var mid = (min + max) / 2;
        if (depth <= 0)
            return mid;
        var (from, to) = Extent(polygon, dir);
        var sections = new List<(double Min, double Max)>();
        // The 39 sections exclude the two ends of the extent, where the polygon may be a point.
        for (var i = 1; i < 40; i++)
        {
            var at = from + (to - from) * i / 40.0;
            var section = polygon.Intersection(GeometryOps.Line([dir * at + across * (min - 1), dir * at + across * (max + 1)]));
            if (!section.IsEmpty)
                sections.Add(Extent(section, across));
        }

        int CountSamples(double split) =>
            sections.Sum(s => (Math.Abs(s.Max - split - depth) <= 0.1 * depth ? 1 : 0) + (Math.Abs(split - s.Min - depth) <= 0.1 * depth ? 1 : 0));

        var span = max - min;
        var best = mid;
        var bestCount = CountSamples(mid);
        var midCount = bestCount;
        for (var i = 0; i <= 40; i++)
        {
            // Candidates cover 30 % to 70 % of the span, in steps of 1 % of the span.
            var split = min + span * (0.30 + 0.40 * i / 40.0);
            var count = CountSamples(split);
            if (count > bestCount || (count == bestCount && Math.Abs(split - mid) < Math.Abs(best - mid)))
                (bestCount, best) = (count, split);
        }

        // The best split replaces the midpoint only when it gains at least max(1, a fifth of the
        // sections) matches; small gains keep the midpoint.
        return bestCount < midCount + Math.Max(1, sections.Count / 5) ? mid : best;
    }

    /// <summary>
    /// Which side faces a street: the boundary quarters at each end of the span across are measured for the
    /// share of their edges along <paramref name="dir"/> that lie near a street. Both sides covered on a deep
    /// enough quadra give both sides; otherwise the better covered side, and on a tie the side nearer a street.
    /// Without streets, a deep quadra is worked from both sides, else from the side with more boundary.
    /// </summary>
    private static string DetectFrontSide(
        NetTopologySuite.Geometries.Polygon polygon, Vector3d dir, Vector3d across, double min, double max, IReadOnlyList<NetTopologySuite.Geometries.Geometry> streets, double depth)
    {
        var span = max - min;
        if (streets.Count == 0)
        {
            if (span >= 1.5 * depth)
                return H.Descriptors.FrontSide.Both;
            var quarter = span * 0.25;
            var boundary = polygon.Boundary;
            // Without streets the side with more boundary length in its outer quarter is taken as
            // the front.
            return Above(boundary, across, max - quarter).Length >= Below(boundary, across, min + quarter).Length ? H.Descriptors.FrontSide.Max : H.Descriptors.FrontSide.Min;
        }

        // The nearness buffer is at most half the span, so one street cannot count as near to both
        // sides of a narrow quadra.
        var near = GeometryOps.Union(streets).Buffer(Math.Min(span / 2, depth * 0.6));

        double Coverage(NetTopologySuite.Geometries.Geometry g)
        {
            double total = 0, covered = 0;
            for (var i = 0; i < g.NumGeometries; i++)
            {
                var c = g.GetGeometryN(i).Coordinates;
                for (var k = 1; k < c.Length; k++)
                {
                    var edge = new Vector3d(c[k].X - c[k - 1].X, c[k].Y - c[k - 1].Y, 0);
                    // Only edges within 30° of the main direction count as front candidates; side
                    // edges are skipped.
                    if (edge.Length < 1e-9 || Math.Abs(Dot(edge, dir)) / edge.Length < Math.Cos(Math.PI / 6))
                        continue;
                    total += edge.Length;
                    covered += GeometryOps.Line([new Vector3d(c[k - 1].X, c[k - 1].Y, 0), new Vector3d(c[k].X, c[k].Y, 0)]).Intersection(near).Length;
                }
            }

            return total < 1e-9 ? 0 : covered / total;
        }

        var ring = polygon.Boundary;
        var low = Below(ring, across, min + span * 0.25);
        var high = Above(ring, across, max - span * 0.25);
        var lowCoverage = Coverage(low);
        var highCoverage = Coverage(high);
        // Both sides are used only when both are mostly near a street and the quadra is at least
        // one and a half lot depths deep.
        if (lowCoverage >= SideCoverageFraction && highCoverage >= SideCoverageFraction && span >= 1.5 * depth)
            return H.Descriptors.FrontSide.Both;
        if (Math.Abs(highCoverage - lowCoverage) > 1e-6)
            return highCoverage > lowCoverage ? H.Descriptors.FrontSide.Max : H.Descriptors.FrontSide.Min;
        var (from, to) = Extent(polygon, dir);
        var mid = (from + to) / 2;
        // On equal coverage the side whose midpoint is closer to a street is taken; a distance tie
        // goes to the maximum side.
        var toLow = streets.Min(g => g.Distance(GeometryOps.Point(dir * mid + across * min)));
        var toHigh = streets.Min(g => g.Distance(GeometryOps.Point(dir * mid + across * max)));
        return toHigh <= toLow ? H.Descriptors.FrontSide.Max : H.Descriptors.FrontSide.Min;
    }

    /// <summary>
    /// Front row of a piece: equal-area lots when required; else a fixed-frontage layout when set; else the
    /// largest count of lots (cuts on a half-metre stride inside the CornerExtra trims) whose lots all meet the
    /// minimums, refitting or merging undersized end lots when incorporation is allowed.
    /// </summary>
    private static List<LotPiece> FrontRow(
        NetTopologySuite.Geometries.Polygon piece, NetTopologySuite.Geometries.Polygon block, Vector3d dir, Vector3d across, QuadraRules rules, bool frontAtMax)
    {
        var (start, end) = Extent(piece, dir);
        var length = end - start;
        var area = piece.Area;
        if (rules.EqualAreas)
        {
            // The equal-area count is limited by both minimums; the loop lowers it until all lots
            // fit, and a count of one always stops it.
            var equalCount = Math.Max(1, (int)Math.Min(Math.Floor(area / rules.AreaMin + 1e-9), Math.Floor(length / rules.FrontMin + 1e-9)));
            while (true)
            {
                var equalCuts = EqualAreaCuts(piece, dir, start, end, equalCount);
                var equalLots = CutRow(piece, block, dir, across, equalCuts, rules, frontAtMax);
                // Without incorporation the first equal split is returned even when some lots are
                // undersized.
                if (equalCount == 1 || !rules.Incorporate || equalLots.All(lot => Fits(lot, rules)))
                    return equalLots;
                equalCount--;
            }
        }

        var usable = length - 2 * rules.CornerExtra;
        if (rules.FixedFront > 0)
        {
            var fixedLots = FixedFrontRow(piece, block, dir, across, rules, frontAtMax, start, usable);
            if (fixedLots is not null)
                return fixedLots;
        }

        List<double> CutsForCount(int count)
        {
            // Stride is rounded down to whole half-metres. Example: 47.3 m usable over 4 lots
            // gives 11.825, rounded to 11.5, with the 1.3 m left over split evenly between the two
            // ends.
            var step = Math.Floor(usable / count / 0.5 + 1e-9) * 0.5;
            // Fewer than three lots, or a rounded stride under the frontage minimum, falls back to
            // an exact equal split of the usable span.
            if (count < 3 || step < rules.FrontMin - ε)
                return [.. Enumerable.Range(1, count - 1).Select(i => start + rules.CornerExtra + i * usable / count)];
            var offset = (usable - count * step) / 2;
            return [.. Enumerable.Range(1, count - 1).Select(i => start + rules.CornerExtra + offset + i * step)];
        }

        // The starting count is the most lots both frontage and area allow; lower counts are tried
        // in turn until one works.
        var maxCount = Math.Max(1, (int)Math.Min(Math.Floor(usable / rules.FrontMin + 1e-9), Math.Floor(area / rules.AreaMin + 1e-9)));
        List<LotPiece>? first = null;
        for (var count = maxCount; count >= 1; count--)
        {
            var cuts = CutsForCount(count);
            var lots = CutRow(piece, block, dir, across, cuts, rules, frontAtMax);
            // The first and largest layout is kept to return when no count gives only valid lots.
            first ??= lots;
            if (!rules.Incorporate)
                return lots;
            if (WorstLot(lots, rules) is null)
                return lots;
            var refit = RefitEnds(piece, block, dir, across, rules, frontAtMax, cuts);
            if (refit is not null)
                return refit;
            // Undersized end lots are merged into their neighbours one cut at a time; an
            // undersized inner lot stops this, and the next lower count is tried.
            while (cuts.Count > 0 && WorstLot(lots, rules) is { } worst && (worst == 0 || worst == lots.Count - 1))
            {
                cuts.RemoveAt(worst == 0 ? 0 : cuts.Count - 1);
                lots = CutRow(piece, block, dir, across, cuts, rules, frontAtMax);
            }

            if (WorstLot(lots, rules) is null)
            {
                // After merging, the lots are cut again at an even spacing for the count that
                // remains, and that layout is used when it is still valid.
                var evenCuts = CutsForCount(lots.Count);
                var even = CutRow(piece, block, dir, across, evenCuts, rules, frontAtMax);
                if (even.Count == lots.Count && WorstLot(even, rules) is null)
                    return even;
                // Refitting needs at least two cuts, so it is only tried for three lots or more.
                var evenRefit = lots.Count > 2 ? RefitEnds(piece, block, dir, across, rules, frontAtMax, evenCuts) : null;
                return evenRefit ?? lots;
            }
        }

        return first!;
    }

    /// <summary>
    /// Row of lots of the fixed frontage (at least FrontMin), centred in the usable span, most lots first; an end
    /// lot that falls short is merged into its neighbour. Null when no count gives only valid lots.
    /// </summary>
    private static List<LotPiece>? FixedFrontRow(
        NetTopologySuite.Geometries.Polygon piece, NetTopologySuite.Geometries.Polygon block, Vector3d dir, Vector3d across, QuadraRules rules, bool frontAtMax, double start, double usable)
    {
        var front = Math.Max(rules.FixedFront, rules.FrontMin);
        for (var count = (int)Math.Floor(usable / front + 1e-9); count >= 1; count--)
        {
            var margin = (usable - count * front) / 2;
            var cuts = new List<double>();
            // End cuts are added only when the margin plus the corner extra leaves room for a
            // corner lot; otherwise the fixed lots fill the span to its ends.
            if (margin + rules.CornerExtra > ε)
                cuts.Add(start + rules.CornerExtra + margin);
            for (var i = 1; i < count; i++)
                cuts.Add(start + rules.CornerExtra + margin + i * front);
            if (margin + rules.CornerExtra > ε)
                cuts.Add(start + rules.CornerExtra + margin + count * front);
            var lots = CutRow(piece, block, dir, across, cuts, rules, frontAtMax);
            // Undersized end lots are merged inward until both ends fit or only one lot remains.
            while (cuts.Count > 0 && lots.Count > 1 && (!Fits(lots[0], rules) || !Fits(lots[^1], rules)))
            {
                cuts.RemoveAt(!Fits(lots[0], rules) ? 0 : cuts.Count - 1);
                lots = CutRow(piece, block, dir, across, cuts, rules, frontAtMax);
            }

            if (lots.All(lot => Fits(lot, rules)))
                return lots;
        }

        return null;
    }

    private static bool Fits(LotPiece lot, QuadraRules rules) =>
        lot.Area >= rules.AreaMin - ε && lot.Front >= rules.FrontMin - ε;

    /// <summary>
    /// Moves the first and/or last cut until the end lots meet the minimums and spaces the cuts between them
    /// evenly; null when the cut count doesn't change anything or the result has an invalid lot.
    /// </summary>
    private static List<LotPiece>? RefitEnds(
        NetTopologySuite.Geometries.Polygon piece, NetTopologySuite.Geometries.Polygon block, Vector3d dir, Vector3d across, QuadraRules rules, bool frontAtMax, List<double> cuts)
    {
        if (cuts.Count < 2)
            return null;
        var (min, max) = Extent(piece, dir);
        var lots = CutRow(piece, block, dir, across, cuts, rules, frontAtMax);
        // Null when the cuts give an unexpected lot count or both end lots already fit; there is
        // then nothing to move.
        if (lots.Count != cuts.Count + 1 || Fits(lots[0], rules) && Fits(lots[^1], rules))
            return null;

        bool FirstFits(double cut) =>
            CutRow(piece, block, dir, across, [cut], rules, frontAtMax).FirstOrDefault() is { } lot && Fits(lot, rules);

        bool LastFits(double cut) =>
            CutRow(piece, block, dir, across, [cut], rules, frontAtMax).LastOrDefault() is { } lot && Fits(lot, rules);

        var first = cuts[0];
        var last = cuts[^1];
        if (!Fits(lots[0], rules))
        {
            // The first cut moves right, towards the last cut, until the first lot fits; if even
            // the last cut fails, refitting gives up.
            first = Bisect(FirstFits, cuts[0], cuts[^1]);
            if (double.IsNaN(first))
                return null;
        }

        if (!Fits(lots[^1], rules))
            last = Bisect(LastFits, cuts[^1], first, true);

        // The moved cuts must leave room for at least one lot of minimum frontage and stay
        // strictly inside the piece.
        if (double.IsNaN(first) || double.IsNaN(last) || last - first < rules.FrontMin - ε || first <= min || last >= max)
            return null;
        var steps = cuts.Count - 1;
        var step = (last - first) / steps;
        var refit = new List<double>(new[] { first });
        refit.AddRange(Enumerable.Range(1, steps - 1).Select(i => first + i * step));
        refit.Add(last);
        var result = CutRow(piece, block, dir, across, refit, rules, frontAtMax);
        return result.Count == refit.Count + 1 && result.All(lot => Fits(lot, rules)) ? result : null;
    }

    /// <summary>
    /// Bisects between <paramref name="from"/> and <paramref name="to"/> (where <paramref name="holds"/> must be
    /// true, else NaN) for the point nearest <paramref name="from"/> at which it still holds; the result is not
    /// before <paramref name="from"/> (not after it with <paramref name="upper"/>).
    /// </summary>
    private static double Bisect(Func<double, bool> holds, double from, double to, bool upper = false)
    {
        // The far end must hold, or there is no point to bisect towards.
        if (!holds(to))
            return double.NaN;
        var low = from;
        var high = to;
        for (var i = 0; i < 50 && Math.Abs(high - low) > 1e-4; i++)
        {
            var mid = (low + high) / 2;
            if (holds(mid))
                high = mid;
            else
                low = mid;
        }

        // The result is kept on the allowed side of the starting point.
        return upper ? Math.Min(high, from) : Math.Max(high, from);
    }

    /// <summary>Index of an undersized lot, end lots first, or null if none.</summary>
    private static int? WorstLot(List<LotPiece> lots, QuadraRules rules)
    {
        return Enumerable.Range(0, lots.Count).Where(i => lots[i].Area < rules.AreaMin - ε || lots[i].Front < rules.FrontMin - ε)
            .OrderBy(i => i != 0 && i != lots.Count - 1 ? 1 : 0).Cast<int?>().FirstOrDefault();
    }

    /// <summary>The <c>n − 1</c> ascending cuts along <paramref name="dir"/> that split <paramref name="piece"/> into n equal-area parts (each bisected between the previous cut, or <paramref name="min"/>, and <paramref name="max"/>).</summary>
    private static List<double> EqualAreaCuts(NetTopologySuite.Geometries.Polygon piece, Vector3d dir, double min, double max, int n)
    {
        var area = piece.Area;
        var cuts = new List<double>();
        for (var i = 1; i < n; i++)
        {
            var target = area * i / n;
            // Cuts are ascending, so each search starts from the previous cut.
            var low = cuts.Count > 0 ? cuts[^1] : min;
            var high = max;
            for (var k = 0; k < 60; k++)
            {
                var mid = (low + high) / 2;
                if (Below(piece, dir, mid).Area < target)
                    low = mid;
                else
                    high = mid;
            }

            cuts.Add((low + high) / 2);
        }

        return cuts;
    }

    /// <summary>Cuts the piece into lots at the given projections along <paramref name="dir"/>, measuring each lot's frontage on the rules' street side (or the quadra's boundary) and flagging undersized lots.</summary>
    private static List<LotPiece> CutRow(
        NetTopologySuite.Geometries.Polygon piece, NetTopologySuite.Geometries.Polygon block, Vector3d dir, Vector3d across, List<double> cuts, QuadraRules rules, bool frontAtMax)
    {
        var lots = new List<LotPiece>();
        var bounds = new List<double>(new[] { double.NegativeInfinity });
        bounds.AddRange(cuts);
        bounds.Add(double.PositiveInfinity);
        var (low, high) = Extent(piece, across);
        // The row's midline across decides which edges face the front side.
        var rowMid = (low + high) / 2;
        for (var i = 0; i + 1 < bounds.Count; i++)
        {
            NetTopologySuite.Geometries.Geometry part = piece;
            if (!double.IsInfinity(bounds[i]))
                part = Above(part, dir, bounds[i]);
            if (!double.IsInfinity(bounds[i + 1]))
                part = Below(part, dir, bounds[i + 1]);
            foreach (var polygon in Polygons(part))
            {
                var shell = Ring(polygon);
                // Frontage is measured on the given street side when set, otherwise on the
                // quadra's boundary.
                var (front, longSide) = Frontage(shell, rules.StreetSide ?? block.Boundary, dir, across, rowMid, frontAtMax);
                lots.Add(new LotPiece(shell, polygon.Area, front, 0, longSide, polygon.Area < rules.AreaMin - ε || front < rules.FrontMin - ε));
            }
        }

        return lots;
    }

    /// <summary>Exterior ring CCW, without the closing vertex and collinear points.</summary>
    private static List<Vector3d> Ring(NetTopologySuite.Geometries.Polygon polygon)
    {
        var points = polygon.ExteriorRing.Coordinates.Select(c => new Vector3d(c.X, c.Y, 0)).ToList();
        // The exterior ring repeats its first point at the end; that point is removed before
        // collinear points are cleaned up.
        points.RemoveAt(points.Count - 1);
        points = GeometryOps.RemoveCollinear(points, 1e-05);
        if (GeometryOps.SignedArea(points) < 0)
            points.Reverse();
        return points;
    }

    /// <summary>Front = longest wrapped run of the lot's edges on <paramref name="boundary"/> that run along <paramref name="u"/> (|cos| ≥ 0.7) and whose midpoint lies on the front side of <paramref name="rowMid"/> along <paramref name="v"/>. <c>LongSide</c> is set when an edge on <paramref name="boundary"/> runs across <paramref name="u"/>.</summary>
    public static (double Front, bool LongSide) Frontage(IReadOnlyList<Vector3d> lot, NetTopologySuite.Geometries.Geometry boundary, Vector3d u, Vector3d v, double rowMid, bool frontAtMax)
    {
        var n = lot.Count;
        var cov = new bool[n];
        var len = new double[n];
        double lateral = 0;
        for (var i = 0; i < n; i++)
        {
            var a = lot[i];
            var b = lot[(i + 1) % n];
            var d = b - a;
            len[i] = d.Length;
            if (len[i] < ε)
                continue;
            if (OnBoundary(boundary, a, b))
            {
                var align = Math.Abs(Dot(d, u)) / len[i];
                var part = Dot((a + b) * 0.5, v);
                // An edge counts as front only when it runs along the row and lies on the front
                // half of the row.
                if (align >= 0.7 && (frontAtMax ? part >= rowMid : part <= rowMid))
                {
                    cov[i] = true;
                    continue;
                }

                // Boundary edges across the row add up to the lateral length, which marks lots
                // that also face a side street.
                if (align < 0.7)
                    lateral += len[i];
            }
        }

        return (LongestRun(cov, len), lateral > ε);
    }

    /// <summary>Longest wrapped run of covered edges; edges shorter than ε don't break a run.</summary>
    private static double LongestRun(bool[] covered, double[] lengths)
    {
        var n = covered.Length;
        // The walk starts just after a real uncovered edge, so a covered run that wraps past index
        // 0 is counted whole; with no such edge every covered edge is added.
        var start = Enumerable.Range(0, n).FirstOrDefault(i => !covered[i] && lengths[i] >= ε, -1);
        if (start < 0)
            return Enumerable.Range(0, n).Where(i => covered[i]).Sum(i => lengths[i]);
        double best = 0, run = 0;
        for (var i = 1; i <= n; i++)
        {
            var idx = (start + i) % n;
            if (covered[idx])
            {
                run += lengths[idx];
                best = Math.Max(best, run);
            }
            else if (lengths[idx] >= ε)
                run = 0;
        }

        return best;
    }

    /// <summary>True when the quarter, middle and three-quarter points of the segment lie within a small tolerance of <paramref name="g"/>.</summary>
    private static bool OnBoundary(NetTopologySuite.Geometries.Geometry g, Vector3d from, Vector3d to)
    {
        var d = new[] { .25, .5, .75 };
        // The tolerance grows with segment length but stays at most 0.1.
        var tol = Math.Min(.1, ε + .025 * (to - from).Length);
        return d.All(t => g.Distance(GeometryOps.Point(from + (to - from) * t)) <= tol);
    }

    /// <summary>Longest wrapped run of the lot's edges on <paramref name="street"/>, counting edges along <paramref name="u"/> (|cos| ≥ 0.7) and edges across it separately.</summary>
    public static double StreetFrontage(IReadOnlyList<Vector3d> lot, NetTopologySuite.Geometries.Geometry street, Vector3d u)
    {
        var n = lot.Count;
        var cls = new int[n];
        var len = new double[n];
        for (var i = 0; i < n; i++)
        {
            var a = lot[i];
            var b = lot[(i + 1) % n];
            var d = b - a;
            len[i] = d.Length;
            // Classes: -1 for a degenerate edge, 0 when off the street, 1 when along u, 2 when
            // across u.
            cls[i] = len[i] < ε ? -1 : !OnBoundary(street, a, b) ? 0 : Math.Abs(Dot(d, u)) / len[i] >= .7 ? 1 : 2;
        }

        // Runs along and across u are measured apart, so a corner lot's two street sides are never
        // added into one frontage.
        return Math.Max(LongestRun([.. cls.Select(c => c == 1)], len), LongestRun([.. cls.Select(c => c == 2)], len));
    }

    /// <summary>Total length of the lot's edges off <paramref name="street"/> that run the same way (along <paramref name="u"/> or across it) as the larger part of its edges on the street.</summary>
    public static double StreetBack(IReadOnlyList<Vector3d> lot, NetTopologySuite.Geometries.Geometry street, Vector3d u)
    {
        var n = lot.Count;
        var back = new double[3];
        var other = new double[3];
        for (var i = 0; i < n; i++)
        {
            var a = lot[i];
            var b = lot[(i + 1) % n];
            var len = (b - a).Length;
            if (len < ε)
                continue;
            var aligned = Math.Abs(Dot(b - a, u)) / len >= .7 ? 1 : 2;
            if (OnBoundary(street, a, b))
                back[aligned] += len;
            else
                other[aligned] += len;
        }

        // On a tie the edges along u are taken.
        return back[1] >= back[2] ? other[1] : other[2];
    }
}
