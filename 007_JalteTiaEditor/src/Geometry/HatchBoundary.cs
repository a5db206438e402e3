using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Hatching;
using JalteTia.Core.Model;
using JalteTia.Editor.Lots;

namespace JalteTia.Editor.Geometry;

/// <summary>
/// Hatch boundaries: the loop around a picked point, traced over the curves of the drawing split
/// where they cross, with the closed objects inside it as islands; or the loops formed by
/// selected objects.
/// </summary>
public static class HatchBoundary
{
    /// <summary>One line or arc piece of a boundary candidate, with the entity it came from.</summary>
    public sealed record Piece(Seg Seg, Entity Source);

    /// <summary>Pieces split at every crossing, ready for tracing.</summary>
    public sealed class Graph
    {
        internal Graph(List<Piece> original, List<Piece> split)
        {
            Original = original;
            Split = split;
        }

        internal List<Piece> Original { get; }

        internal List<Piece> Split { get; }

        /// <summary>How many pieces the tracing walks.</summary>
        public int EdgeCount => Split.Count;
    }

    /// <summary>The pieces of the lines, arcs, circles and polylines among <paramref name="entities"/>.</summary>
    public static List<Piece> Collect(Document document, IEnumerable<Entity> entities)
    {
        var pieces = new List<Piece>();
        foreach (Entity entity in entities)
            if (PlanarCurve.From(entity) is { } curve)
                pieces.AddRange(curve.Segs.Select(seg => new Piece(seg, entity)));
        return pieces;
    }

    /// <summary>Splits the pieces where they cross one another.</summary>
    public static Graph Prepare(List<Piece> pieces, double gapTolerance = 0)
    {
        var split = new List<Piece>();
        for (int i = 0; i < pieces.Count; i++)
        {
            var cuts = new List<double> { 0, 1 };
            for (int j = 0; j < pieces.Count; j++)
            {
                if (i == j) continue;
                foreach (Vector3d p in SegIntersect.Points(pieces[i].Seg, pieces[j].Seg))
                {
                    double t = pieces[i].Seg.ParamOf(p);
                    if (t > 1e-9 && t < 1 - 1e-9) cuts.Add(t);
                }
            }
            cuts.Sort();
            for (int k = 0; k + 1 < cuts.Count; k++)
                if (cuts[k + 1] - cuts[k] > 1e-9)
                    split.Add(new Piece(cuts.Count == 2 ? pieces[i].Seg : pieces[i].Seg.Sub(cuts[k], cuts[k + 1]), pieces[i].Source));
        }
        return new Graph(pieces, split);
    }

    /// <summary>The boundary around <paramref name="seed"/>, or null when no closed loop surrounds it.</summary>
    public static HatchBoundaryResult? Trace(List<Piece> pieces, Vector3d seed, JalteTia.Core.Hatching.HatchStyle style, double breakAt = 0) =>
        Trace(Prepare(pieces, breakAt), seed, style);

    /// <summary>The boundary around <paramref name="seed"/>, or null when no closed loop surrounds it.</summary>
    public static HatchBoundaryResult? Trace(Graph graph, Vector3d seed, JalteTia.Core.Hatching.HatchStyle style)
    {
        // Full circles have no vertex to walk through; they count as loops of their own.
        var circles = graph.Split.Where(p => p.Seg is ArcSeg { IsFull: true }).ToList();
        var open = graph.Split.Where(p => p.Seg is not ArcSeg { IsFull: true }).Select(p => p.Seg).ToList();

        LotOutline? outer = LotBoundary.Graph(open, seed);
        Piece? ring = circles
            .Where(c => Seg.Dist(((ArcSeg)c.Seg).Center, seed) < ((ArcSeg)c.Seg).Radius)
            .MinBy(c => ((ArcSeg)c.Seg).Radius);
        List<Seg> outerSegs;
        if (ring is not null && (outer is null || Math.PI * Math.Pow(((ArcSeg)ring.Seg).Radius, 2) < outer.Area))
            outerSegs = [ring.Seg];
        else if (outer is not null)
            outerSegs = ToSegs(outer);
        else
            return null;

        CurvePath outerPath = ToPath(outerSegs, closed: true);
        var loops = new List<CurvePath> { outerPath };
        var objects = new List<Entity>();
        List<Vector3d> outerRing = Densify(outerSegs);
        foreach (Piece piece in graph.Split)
            if (outerSegs.Any(s => Seg.Dist(s.PointAt(0.5), piece.Seg.PointAt(0.5)) < 1e-6 || OnRing(outerRing, piece.Seg.PointAt(0.5))))
                objects.Add(piece.Source);

        if (style != HatchStyle.Ignore)
        {
            // Islands: closed objects lying inside the outer loop that do not hold the seed.
            var islands = graph.Original
                .GroupBy(p => p.Source)
                .Select(g => (Source: g.Key, Segs: g.Select(p => p.Seg).ToList()))
                .Where(g => !objects.Contains(g.Source) && IsClosed(g.Segs))
                .Select(g => (g.Source, g.Segs, Ring: Densify(g.Segs)))
                .Where(g => g.Ring.All(p => LotGeometry.Contains(outerRing, p)) && !LotGeometry.Contains(g.Ring, seed))
                .ToList();
            foreach (var island in islands)
            {
                // The outer style keeps only the outermost islands.
                if (style == HatchStyle.Outer
                    && islands.Any(other => !ReferenceEquals(other.Source, island.Source)
                                            && island.Ring.All(p => LotGeometry.Contains(other.Ring, p))))
                    continue;
                loops.Add(ToPath(island.Segs, closed: true));
                objects.Add(island.Source);
            }
        }

        return new HatchBoundaryResult(loops, objects.Distinct().ToList());
    }

    /// <summary>The loops the selected objects form (closed objects, or open ones joined end to end),
    /// largest first; null when they form none.</summary>
    public static HatchBoundaryResult? FromObjects(Document document, IEnumerable<Entity> objects, JalteTia.Core.Hatching.HatchStyle style)
    {
        var loops = new List<(List<Seg> Segs, List<Entity> Sources)>();
        var open = new List<(List<Seg> Segs, Entity Source)>();
        foreach (Entity entity in objects)
        {
            if (PlanarCurve.From(entity) is not { } curve) continue;
            if (curve.Closed || IsClosed(curve.Segs)) loops.Add((curve.Segs, [entity]));
            else open.Add((curve.Segs, entity));
        }

        // Open curves are chained end to end until a chain closes.
        while (open.Count > 0)
        {
            var chain = new List<Seg>(open[0].Segs);
            var sources = new List<Entity> { open[0].Source };
            open.RemoveAt(0);
            bool grew = true;
            while (grew && !IsClosed(chain))
            {
                grew = false;
                for (int i = 0; i < open.Count; i++)
                {
                    var (segs, source) = open[i];
                    if (Seg.Dist(chain[^1].End, segs[0].Start) < 1e-6) chain.AddRange(segs);
                    else if (Seg.Dist(chain[^1].End, segs[^1].End) < 1e-6) chain.AddRange(segs.AsEnumerable().Reverse().Select(s => s.Reversed()));
                    else continue;
                    sources.Add(source);
                    open.RemoveAt(i);
                    grew = true;
                    break;
                }
            }
            if (IsClosed(chain)) loops.Add((chain, sources));
        }

        if (loops.Count == 0) return null;
        var ordered = loops.OrderByDescending(l => Math.Abs(LotGeometry.SignedArea(Densify(l.Segs)))).ToList();
        if (style == HatchStyle.Ignore) ordered = ordered.Take(1).ToList();
        return new HatchBoundaryResult(
            ordered.Select(l => ToPath(l.Segs, closed: true)).ToList(),
            ordered.SelectMany(l => l.Sources).Distinct().ToList());
    }

    /// <summary>The line and arc pieces of a boundary loop.</summary>
    public static List<Seg> ToSegs(CurvePath path)
    {
        var segs = new List<Seg>();
        Vector3d at = path.Start;
        foreach (PathSegment piece in path.Segments)
        {
            if (piece.Arc is { } arc)
            {
                // A V axis turned clockwise from U runs the parameter the other way.
                double sign = Seg.Cross(arc.U, arc.V) >= 0 ? 1 : -1;
                segs.Add(new ArcSeg(arc.Center, arc.U.Length, Math.Atan2(arc.U.Y, arc.U.X) + sign * arc.Start, sign * arc.Sweep));
            }
            else if (Seg.Dist(at, piece.End) > 1e-12)
            {
                segs.Add(new LineSeg(at, piece.End));
            }
            at = piece.End;
        }
        if (path.IsClosed && Seg.Dist(at, path.Start) > 1e-12)
            segs.Add(new LineSeg(at, path.Start));
        return segs;
    }

    private static List<Seg> ToSegs(LotOutline outline) =>
        outline.Edges().Select(e => e.IsArc
            ? (Seg)new ArcSeg(e.Center, e.Radius, Math.Atan2(e.Start.Y - e.Center.Y, e.Start.X - e.Center.X), e.Sweep)
            : new LineSeg(e.Start, e.End)).ToList();

    private static CurvePath ToPath(IReadOnlyList<Seg> segs, bool closed)
    {
        var path = new CurvePath(segs[0].Start) { IsClosed = closed };
        foreach (Seg seg in segs)
        {
            if (seg is ArcSeg a)
                path.ArcTo(new EllipticArc(a.Center, new Vector3d(a.Radius, 0, 0), new Vector3d(0, a.Radius, 0), a.StartAngle, a.Sweep));
            else
                path.LineTo(seg.End);
        }
        return path;
    }

    private static bool IsClosed(IReadOnlyList<Seg> segs) =>
        segs.Count > 0 && (segs.Count == 1 && segs[0] is ArcSeg { IsFull: true } || segs.Count > 1 && Seg.Dist(segs[0].Start, segs[^1].End) < 1e-6);

    private static List<Vector3d> Densify(IReadOnlyList<Seg> segs)
    {
        var points = new List<Vector3d>();
        foreach (Seg seg in segs)
        {
            int n = seg is ArcSeg a ? Math.Clamp((int)Math.Ceiling(Math.Abs(a.Sweep) / (Math.PI / 32)), 1, 256) : 1;
            for (int k = 0; k < n; k++) points.Add(seg.PointAt(k / (double)n));
        }
        return points;
    }

    private static bool OnRing(List<Vector3d> ring, Vector3d p)
    {
        for (int i = 0; i < ring.Count; i++)
            if (LotGeometry.DistanceToSegment(p, ring[i], ring[(i + 1) % ring.Count]) < 1e-6) return true;
        return false;
    }
}
