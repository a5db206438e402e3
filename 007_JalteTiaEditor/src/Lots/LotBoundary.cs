/*
 * Finds the boundary of the lot around a picked point in drawing geometry. Prepare filters the
 * current space down to visible line, arc, polyline and circle entities and builds a Scene: the
 * closed polylines plus hatch-boundary pieces with precomputed bounding boxes. Search traces a
 * hatch-style boundary in square windows that grow around the seed, preferring a snapped trace
 * when it is noticeably smaller. When tracing finds nothing, it falls back to the smallest closed
 * polyline containing the seed and, for full searches only, to a planar face walk over nearby
 * segments. The same Scene can be reused across many queries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Hatching;
using JalteTia.Core.Model;
using JalteTia.Editor.Geometry;

namespace JalteTia.Editor.Lots;

public static class LotBoundary
{
    /// <summary>
    /// Distance within which endpoints count as the same point, used both for snapped tracing and
    /// for merging graph vertices.
    /// </summary>
    public const double SnapTolerance = 0.15;
    /// <summary>
    /// Relative area difference, 0.5%, allowed when matching a traced outline to an existing
    /// polyline.
    /// </summary>
    private const double EquivalentAreaTolerance = 0.005;
    /// <summary>
    /// The snapped trace is only tried in the first three windows, whose half-widths are 30, 75 and
    /// 187.5.
    /// </summary>
    private const int PreciseAttempts = 3;

    public static Scene Prepare(Document d, IEnumerable<string>? ignoredLayers = null)
    {
        // Layer names are matched case-insensitively, and the label layers are skipped when the
        // caller passes null.
        var ignored = new HashSet<string>(
            ignoredLayers ?? LotLabeling.LabelLayers, StringComparer.OrdinalIgnoreCase);
        var entities = d.CurrentSpace.Entities.Where(e =>
            (e is Line or Arc or Polyline or Circle) && e.Layer.IsOn && !e.Layer.IsFrozen &&
            !e.IsInvisible && !ignored.Contains(e.Layer.Name)).ToList();
        // Only polylines that LotOutline accepts as closed outlines become candidates for the
        // parcel fallback and for equivalence matching.
        var closed = entities.OfType<Polyline>()
            .Select(p => (P: p, O: LotOutline.FromPolyline(p, 0.01)))
            .Where(x => x.O is not null)
            .Select(x => (x.P, x.O)).ToList();
        return new Scene(closed, HatchBoundary.Collect(d, entities));
    }

    public static LotBoundaryResult? Find(Document d, Vector3d point,
        IEnumerable<string>? ignoredLayers = null) => Find(Prepare(d, ignoredLayers), point);

    /// <summary>
    /// The three attempts limit the window to a half-width of 187.5. The seven attempts in Find
    /// reach a half-width of about 7324.
    /// </summary>
    public static LotBoundaryResult? FindNear(Scene scene, Vector3d point)
        => Search(scene, point, 3);

    public static LotBoundaryResult? Find(Scene scene, Vector3d point)
        => Search(scene, point, 7);

    public static bool IsOnEdge(Scene scene, Vector3d point, double distance)
    {
        foreach (var candidate in scene.Query((point.X - distance, point.Y - distance, point.X + distance, point.Y + distance)))
        {
            var seg = candidate.Seg;
            foreach (var t in seg.ParamCandidates(point))
            {
                // Parameters are clamped to the segment so a projection beyond an endpoint
                // measures to that endpoint.
                if (Seg.Dist(seg.PointAt(Math.Clamp(t, 0, 1)), point) < distance) return true;
            }
        }
        return false;
    }

    private static LotBoundaryResult? Search(Scene scene, Vector3d seed, int attempts)
    {
        // Z is dropped so that 2D containment and distance tests ignore elevation.
        seed = new Vector3d(seed.X, seed.Y, 0);
        var closed = scene.Closed;
        var pieces = scene.Pieces;
        double radius = 30;
        // The loop also stops when the scene has no pieces, leaving only the fallbacks.
        for (int attempt = 0; attempt < attempts && pieces.Count > 0; attempt++, radius *= 2.5)
        {
            (double minX, double minY, double maxX, double maxY) box =
                (seed.X - radius, seed.Y - radius, seed.X + radius, seed.Y + radius);
            var local = scene.Query(box);
            if (local.Count == 0) continue;
            // An outline must stay 5% of the radius inside the window. A loop touching the window
            // edge may have been cut off by the window instead of closed by real geometry.
            double margin = radius * 0.05;
            // When the window already holds every piece, a larger window cannot change the trace.
            // The margin test is then waived and the loop breaks after this attempt.
            bool wholeWindow = local.Count == pieces.Count;
            (LotOutline O, HatchBoundaryResult R)? closed0 = TraceAttempt(0);
            var trimmed = attempt < PreciseAttempts ? TraceAttempt(SnapTolerance) : null;
            // The snapped trace wins only when the unsnapped one failed or is at least 0.5%
            // larger. For example, 98 against 100 picks Precise, while 99.6 against 100 keeps
            // Fast.
            if (trimmed is { } t && (closed0 is null || t.O.Area < closed0.Value.O.Area * 0.995))
                return Resolve(t, MethodNames.Precise);
            if (closed0 is var a0 && a0 is not null) return Resolve(a0.Value, MethodNames.Fast);
            if (wholeWindow) break;
            (LotOutline O, HatchBoundaryResult R)? TraceAttempt(double tolerance)
            {
                var result = HatchBoundary.Trace(local, seed, HatchStyle.Normal, tolerance);
                if (result is null || result.Loops.Count == 0) return null;
                // Only the first loop becomes the outer outline. The rest are treated as islands
                // in Resolve.
                var outline = LotOutline.FromSegs(HatchBoundary.ToSegs(result.Loops[0])).Cleaned(0.05)!;
                bool expanded = wholeWindow || outline.Densify(0.01).All(p =>
                    p.X > box.minX + margin && p.X < box.maxX - margin &&
                    p.Y > box.minY + margin && p.Y < box.maxY - margin);
                return expanded && outline.IsValid && outline.Contains(seed) ? (outline, result) : null;
            }
        }

        // FindNear accepts a closed polyline only if its densified outline stays within 187.5 of
        // the seed on each axis, the largest window it searched. If none qualifies, the default
        // tuple has a null Entity and the result is null.
        if (attempts < 7)
        {
            var around = closed.Where(x => x.Outline.Contains(seed) && x.Outline.Densify(0.01).All(
                p => Math.Abs(p.X - seed.X) < 187.5 && Math.Abs(p.Y - seed.Y) < 187.5))
                .OrderBy(x => x.Outline.Area).FirstOrDefault();
            return around.Entity is null ? null : new LotBoundaryResult(around.Outline.Cleaned(0.05), around.Entity, MethodNames.Parcel);
        }

        // Full searches take the smallest containing polyline without any extent limit, then try
        // the graph walk over segments whose boxes meet a 1000-wide square.
        var found = closed.Where(x => x.Outline.Contains(seed)).OrderBy(x => x.Outline.Area).FirstOrDefault();
        if (found.Entity is not null) return new LotBoundaryResult(found.Outline.Cleaned(0.05), found.Entity, MethodNames.Parcel);
        var picked = scene.Query((seed.X - 500, seed.Y - 500, seed.X + 500, seed.Y + 500))
            .Select(x => x.Seg).ToList();
        var outline2 = Graph(picked, seed);
        return outline2 is null ? null : new LotBoundaryResult(outline2, null, MethodNames.Graph);

        LotBoundaryResult Resolve((LotOutline O, HatchBoundaryResult R) result, string method)
        {
            // The traced outline is linked to an existing polyline when one matches in area and
            // centroid.
            var (holes, innerShare) = InnerIslands(result.R, result.O);
            return new LotBoundaryResult(result.O, Equivalent(closed, result.O), method)
            {
                Islands = holes.Count,
                InnerShare = innerShare,
                Holes = holes
            };
        }
    }

    private static (List<LotOutline> Islands, double InnerShare) InnerIslands(
        HatchBoundaryResult found, LotOutline found0)
    {
        // A trace with a single loop, or an outline with no area, has no islands.
        if (found.Loops.Count <= 1 || found0.Area <= 0)
            return ([], 0);
        var holes = new List<LotOutline>();
        foreach (var o in found.Loops.Skip(1).Select(l => LotOutline.FromSegs(HatchBoundary.ToSegs(l)).Cleaned(0.05)).Where(o => o.IsValid)
                     .OrderByDescending(o => o.Area))
        {
            // Loops are visited largest first, so a loop whose centroid lies inside an already
            // kept hole is treated as nested and dropped.
            if (!holes.Exists(h => h.Contains(o.Centroid))) holes.Add(o);
        }
        // InnerShare is the hole area over the outer area, capped at 1. For example, holes of 100
        // and 50 inside 1000 give 0.15.
        return (holes, Math.Min(1, holes.Sum(o => o.Area) / found0.Area));
    }

    /// <summary>
    /// Returns the first polyline whose area is within 0.5% of the target and whose centroid is
    /// within 0.05. For a target area of 200, areas from 199 to 201 qualify.
    /// </summary>
    public static Polyline? Equivalent(
        IEnumerable<(Polyline Entity, LotOutline Outline)> closed, LotOutline target)
        => closed
            .Where(x => Math.Abs(x.Outline.Area - target.Area) <= target.Area * EquivalentAreaTolerance &&
                       Seg.Dist(x.Outline.Centroid, target.Centroid) <= 0.05)
            .Select(x => x.Entity)
            .FirstOrDefault();

    private static (double minX, double minY, double maxX, double maxY) SegBox(Seg s)
        => s is ArcSeg arc
            ? (arc.Center.X - arc.Radius, arc.Center.Y - arc.Radius,
               arc.Center.X + arc.Radius, arc.Center.Y + arc.Radius)
            : (Math.Min(s.Start.X, s.End.X), Math.Min(s.Start.Y, s.End.Y),
               Math.Max(s.Start.X, s.End.X), Math.Max(s.Start.Y, s.End.Y));

    private static bool Intersects((double minX, double minY, double maxX, double maxY) a,
                                   (double minX, double minY, double maxX, double maxY) b)
        => a.minX <= b.maxX && a.maxX >= b.minX && a.minY <= b.maxY && a.maxY >= b.minY;

    public sealed class Scene
    {
        private readonly List<(Polyline Entity, LotOutline Outline)> _closed;
        private readonly List<HatchBoundary.Piece> _pieces;
        /// <summary>
        /// Each box is at the same index as its piece, so Query can map hits back by index.
        /// </summary>
        private readonly (double minX, double minY, double maxX, double maxY)[] _boxes;

        internal Scene(
            List<(Polyline Entity, LotOutline Outline)> closed, List<HatchBoundary.Piece> pieces)
        {
            _closed = closed;
            _pieces = pieces;
            _boxes = pieces.Select(p => SegBox(p.Seg)).ToArray();
        }

        internal List<(Polyline Entity, LotOutline Outline)> Closed => _closed;

        internal List<HatchBoundary.Piece> Pieces => _pieces;

        internal (double minX, double minY, double maxX, double maxY)[] Boxes => _boxes;

        internal List<HatchBoundary.Piece> Query(
            (double minX, double minY, double maxX, double maxY) window)
        {
            var result = new List<HatchBoundary.Piece>();
            // Linear scan over all boxes for each query.
            for (int i = 0; i < Boxes.Length; i++) if (LotBoundary.Intersects(Boxes[i], window)) result.Add(Pieces[i]);
            return result;
        }
    }

    public static LotOutline? Graph(IReadOnlyList<Seg> segs, Vector3d point)
    {
        if (segs.Count < 2) return null;
        var points = new List<Vector3d>();
        var edgeBulges = new Dictionary<(int, int), double>();

        int PointIndex(Vector3d p)
        {
            // The first existing point within SnapTolerance is reused, so nearby endpoints merge
            // into one vertex.
            for (int i = 0; i < points.Count; i++) if (Seg.Dist(points[i], p) < SnapTolerance) return i;
            points.Add(p);
            return points.Count - 1;
        }

        double Outgoing(int from, int to)
        {
            double angle = Math.Atan2(points[to].Y - points[from].Y, points[to].X - points[from].X);
            double bulge = edgeBulges[(from, to)];
            if (Math.Abs(bulge) < 1e-9) return angle;
            // A bulge is the tangent of a quarter of the arc's sweep, so the start tangent differs
            // from the chord by 2·atan(bulge). The result is normalized to (-π, π].
            double tangent = angle - 2 * Math.Atan(bulge);
            return Math.Atan2(Math.Sin(tangent), Math.Cos(tangent));
        }

        foreach (var s in segs)
        {
            int st = PointIndex(s.Start), en = PointIndex(s.End);
            if (st == en) continue;
            double bulge = s is ArcSeg arc ? arc.Bulge : 0;
            edgeBulges[(st, en)] = bulge;
            // Each segment is stored as two directed edges, with the bulge negated in reverse. A
            // later segment between the same two vertices overwrites the earlier one.
            edgeBulges[(en, st)] = -bulge;
        }
        var adjacency = new Dictionary<int, List<int>>();
        foreach (var (from, to) in edgeBulges.Keys)
        {
            if (!adjacency.TryGetValue(from, out var outg)) adjacency[from] = outg = new List<int>();
            outg.Add(to);
        }
        // Outgoing edges are sorted by departure angle, so that at each vertex the next edge after
        // the reverse of the incoming one continues around the same face.
        foreach (var (from, outs) in adjacency) outs.Sort((a, b) => Outgoing(from, a).CompareTo(Outgoing(from, b)));

        var used = new HashSet<(int, int)>();
        LotOutline? bestArea = null;
        double bestAreaValue = double.MaxValue;
        foreach (var edge in edgeBulges.Keys)
        {
            var (from, to) = edge;
            if (used.Contains((from, to))) continue;
            var cycle = new List<(int, int)>();
            int cf = from, cg = to;
            bool closedCycle = false;
            // The step cap stops walks that do not return to the starting edge.
            for (int step = 0; step < points.Count + 2; step++)
            {
                cycle.Add((cf, cg));
                var outs = adjacency[cg];
                int k = outs.IndexOf(cf);
                int nx = outs[(k + 1) % outs.Count];
                (cf, cg) = (cg, nx);
                if (cf == from && cg == to) { closedCycle = true; break; }
            }
            // Every visited directed edge is marked, closed or not, so that each face is walked
            // only once.
            foreach (var arc in cycle) used.Add(arc);
            if (!closedCycle || cycle.Count < 2) continue;

            var vertices = new List<Vector3d>();
            vertices.AddRange(cycle.Select(c => points[c.Item1]));
            IReadOnlyList<Vector3d> vertex = vertices.ToArray();
            var bulges = new List<double>();
            bulges.AddRange(cycle.Select(c => edgeBulges[c]));
            var outline = new LotOutline(vertex, bulges.ToArray());
            // Two straight edges between the same vertices enclose nothing. Two arcs can still
            // form a lens, so that case is kept.
            if (outline.Count == 2 && !outline.HasArcs) continue;
            double signed = outline.SignedArea;
            // Only negatively oriented faces containing the point are kept, and the smallest such
            // area wins.
            if (signed >= 0 || -signed >= bestAreaValue || !outline.Contains(point)) continue;
            bestAreaValue = -signed;
            bestArea = outline;
        }
        return bestArea?.EnsureThree();
    }
}
