/*
 * Holds a closed lot boundary as flat vertices, each with the bulge of the edge leaving it, and
 * derives area, perimeter, containment and label points from it. Polylines and ordered segment
 * lists enter through the static builders. Edges are built on demand from consecutive vertex
 * pairs, wrapping from the last vertex back to the first. Area and orientation come from the
 * shoelace sum plus circular-segment corrections, while centroid, containment and pole searches
 * work on a densified point ring. Reversal, rotation and cleanup each return a new outline, and
 * Signature combines them into a key that is the same for either direction and any start vertex.
 */
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor.Geometry;
using System.Collections.Generic;
using System.Linq;

namespace JalteTia.Editor.Lots;

/// <summary>
/// The plotted outline of a lot, normalized from either a closed Polyline or a set of loose lines/arcs.
/// Each vertex carries an outgoing bulge, so straight edges and circular arcs are the same shape.
/// </summary>
public sealed class LotOutline
{
    private readonly IReadOnlyList<Vector3d> _vertices;
    private readonly IReadOnlyList<double> _bulges;

    public LotOutline(IReadOnlyList<Vector3d> vertices, IReadOnlyList<double>? bulges = null)
    {
        // Z is dropped so every later computation is planar.
        _vertices = [.. vertices.Select(c => new Vector3d(c.X, c.Y, 0))];
        // Bulges are aligned to the vertex count: missing entries become 0 (straight) and extras
        // are ignored, so Bulges[i] exists for every Edge(i).
        _bulges = [.. Enumerable.Range(0, Vertices.Count).Select(c => bulges != null && c < bulges.Count ? bulges[c] : 0)];
    }

    public IReadOnlyList<Vector3d> Vertices => _vertices;
    public IReadOnlyList<double> Bulges => _bulges;
    public int Count => Vertices.Count;
    /// <summary>
    /// The 1e-9 threshold matches the straight/arc test in Cleaned.
    /// </summary>
    public bool HasArcs => Bulges.Any(c => System.Math.Abs(c) > 1e-9);

    /// <summary>
    /// The modulo closes the ring: the last edge runs from the final vertex back to vertex 0.
    /// </summary>
    public LotEdge Edge(int i) => LotEdge.From(Vertices[i], Vertices[(i + 1) % Count], Bulges[i]);
    public IReadOnlyList<LotEdge> Edges() => Enumerable.Range(0, Count).Select(Edge).ToList();

    /// <summary>Signed area including circular segments: positive = counter-clockwise.</summary>
    public double SignedArea
    {
        get
        {
            if (Count == 0) return 0;
            // Coordinates are taken relative to vertex 0 before the shoelace sum, which keeps the
            // products small for outlines far from the origin.
            Vector3d o = Vertices[0];
            double polygon = 0;
            for (int i = 0; i < Count; i++)
            {
                Vector3d a = Vertices[i] - o, b = Vertices[(i + 1) % Count] - o;
                polygon += a.X * b.Y - b.X * a.Y;
            }
            polygon *= 0.5;
            // Each arc adds or removes the segment between its chord and the arc, r²/2·(θ − sin
            // θ), signed by its bulge. With bulge = tan(sweep/4), as Cleaned uses, the outline
            // (0,0),(2,0) with bulges 1,1 has a zero polygon part and two half-disc segments of
            // π/2 each, giving area π.
            foreach (LotEdge e in Edges().Where(c => c.IsArc))
            {
                double theta = System.Math.Abs(e.Sweep);
                polygon += System.Math.Sign(e.Bulge) * e.Radius * e.Radius * 0.5 * (theta - System.Math.Sin(theta));
            }
            return polygon;
        }
    }

    public double Area => System.Math.Abs(SignedArea);
    public double Perimeter => Edges().Sum(c => c.Length);
    public bool IsClockwise => SignedArea < 0;

    /// <summary>Edges linearized at the given sagitta, for hit-testing and exact pole placement.</summary>
    public List<Vector3d> Densify(double sag = 0.01)
    {
        List<Vector3d> points = new(Count * 2);
        foreach (LotEdge e in Edges())
        {
            // Each edge contributes its start and n−1 interior points at k/n. The end point is
            // left out because it is the next edge's start, so the ring has no repeated closing
            // point.
            points.Add(e.Start);
            int n = e.Steps(sag);
            for (int k = 1; k < n; k++) points.Add(e.PointAt(k / (double)n));
        }
        return points;
    }

    public Vector3d Centroid => LotGeometry.Centroid(Densify());
    public bool Contains(Vector3d p) => LotGeometry.Contains(Densify(), p);

    /// <summary>
    /// Precision scales with lot size: area 10000 gives max(0.001, 100/200) = 0.5, while tiny lots
    /// fall back to 0.001.
    /// </summary>
    public (Vector3d Point, double Radius) Pole() => LotGeometry.Pole(Densify(), System.Math.Max(1.0 / 1000, System.Math.Sqrt(Area) / 200));
    public (Vector3d Point, double Radius) VisualCenter() => LotGeometry.VisualCenter(Densify(), System.Math.Max(1.0 / 1000, System.Math.Sqrt(Area) / 200), 0.88);

    /// <summary>Walks edges in reverse, negating bulges so the curves stay in place.</summary>
    public LotOutline Reversed()
    {
        int n = Count;
        List<Vector3d> verts = new(n);
        List<double> bulges = new(n);
        for (int i = 0; i < n; i++)
        {
            verts.Add(Vertices[n - 1 - i]);
            // New edge i runs from old vertex n−1−i to old vertex n−2−i, which is old edge n−2−i
            // walked backward, so it takes that edge's bulge negated. The double modulo wraps the
            // index: for n = 3, new edge 2 (old vertex 0 to old vertex 2) uses −Bulges[2].
            bulges.Add(-Bulges[((n - 2 - i) % n + n) % n]);
        }
        return new LotOutline(verts, bulges);
    }

    public LotOutline Clockwise() => IsClockwise ? this : Reversed();

    public LotOutline StartingAt(int start)
    {
        // Rotation keeps direction, and vertices and bulges shift together so each bulge stays
        // with its edge.
        IReadOnlyList<Vector3d> verts = [.. Enumerable.Range(0, Count).Select(c => Vertices[(start + c) % Count])];
        IReadOnlyList<double> bulges = [.. Enumerable.Range(0, Count).Select(c => Bulges[(start + c) % Count])];
        return new LotOutline(verts, bulges);
    }

    /// <summary>Drops vertices between collinear straight edges and merges adjacent arcs of one circle.</summary>
    public LotOutline Cleaned(double tolerance = 0.05)
    {
        List<Vector3d> verts = new(Vertices);
        List<double> bulges = new(Bulges);
        bool changed = true;
        // Each pass removes at most one vertex and the loop stops at three, so an outline with
        // three or more vertices never drops below three.
        while (changed && verts.Count > 3)
        {
            changed = false;
            for (int i = 0; i < verts.Count; i++)
            {
                int n = verts.Count;
                int p = ((i - 1) % n + n) % n;
                Vector3d a = verts[p], b = verts[i], c = verts[(i + 1) % n];
                double? merged = null;
                // Two straight edges merge when the middle vertex lies within tolerance of the
                // chord a–c, and the merged edge is straight.
                if (System.Math.Abs(bulges[p]) < 1e-9 && System.Math.Abs(bulges[i]) < 1e-9)
                {
                    if (LotGeometry.DistanceToSegment(b, a, c) <= tolerance) merged = 0;
                }
                else if (System.Math.Abs(bulges[p]) >= 1e-9 && System.Math.Abs(bulges[i]) >= 1e-9 && System.Math.Sign(bulges[p]) == System.Math.Sign(bulges[i]))
                {
                    LotEdge e1 = LotEdge.From(a, b, bulges[p]), e2 = LotEdge.From(b, c, bulges[i]);
                    // Slack grows with radius: radius 100 with tolerance 0.05 gives max(0.05, 0.1)
                    // = 0.1. Arcs whose combined sweep would reach a full circle stay apart,
                    // because tan(sweep/4) grows without bound as the sweep nears 2π. Otherwise
                    // the merged bulge is tan(total sweep/4).
                    double slack = System.Math.Max(tolerance, System.Math.Max(e1.Radius, e2.Radius) * 0.001);
                    double sweep = e1.Sweep + e2.Sweep;
                    if (Seg.Dist(e1.Center, e2.Center) <= slack && System.Math.Abs(e1.Radius - e2.Radius) <= slack && System.Math.Abs(sweep) < 2 * System.Math.PI - 1e-3)
                        merged = System.Math.Tan(sweep / 4);
                }
                if (merged != null)
                {
                    // The merged edge now runs from a to c and is stored on p. Vertex i and its
                    // bulge are removed, and the scan restarts because the indices have shifted.
                    bulges[p] = merged.Value;
                    verts.RemoveAt(i);
                    bulges.RemoveAt(i);
                    changed = true;
                    break;
                }
            }
        }
        // Inputs that already had two vertices pass through the loop untouched and are split here.
        return new LotOutline(verts, bulges).EnsureThree();
    }

    /// <summary>Splits the larger arc of a two-vertex outline at its midpoint, so the outline has three vertices.</summary>
    public LotOutline EnsureThree()
    {
        if (Count != 2 || !HasArcs) return this;
        // The edge with the larger sweep is split, with ties going to edge 0. Each half gets
        // tan(sweep/8), so a semicircle with bulge 1 becomes two quarter arcs with bulge about
        // 0.414.
        int leading = System.Math.Abs(Edge(0).Sweep) >= System.Math.Abs(Edge(1).Sweep) ? 0 : 1;
        LotEdge e = Edge(leading);
        double split = System.Math.Tan(e.Sweep / 8);
        List<Vector3d> verts = new(Vertices);
        List<double> bulges = new(Bulges);
        verts.Insert(leading + 1, e.Mid);
        bulges[leading] = split;
        bulges.Insert(leading + 1, split);
        return new LotOutline(verts, bulges);
    }

    /// <summary>
    /// Two vertices are accepted only when an arc gives them area, and the 1e-6 limit rejects
    /// collapsed outlines.
    /// </summary>
    public bool IsValid => (Count >= 3 || (Count == 2 && HasArcs)) && Area >= 1e-6;

    /// <summary>Builds an outline from a plotted polyline, treating a nearly-closed open polyline as closed.</summary>
    public static LotOutline? FromPolyline(Polyline pl, double closeTolerance = 0.01)
    {
        if (pl.Vertices.Count < 2) return null;
        List<Vector3d> verts = pl.Vertices.Select(c => c.Location).ToList();
        List<double> bulges = pl.Vertices.Select(c => c.Bulge).ToList();
        // An open polyline whose ends meet within the tolerance counts as closed.
        bool closed = pl.IsClosed || Seg.Dist(verts[0], verts[^1]) <= closeTolerance;
        if (!closed) return null;
        if (!pl.IsClosed) bulges[^1] = 0; // last vertex of an open polyline carries no outgoing bulge
        // Trailing vertices that repeat the first point are dropped, for closed polylines as well.
        // The bulge of the vertex that becomes last then describes the closing edge.
        while (verts.Count > 1 && Seg.Dist(verts[0], verts[^1]) <= closeTolerance)
        {
            verts.RemoveAt(verts.Count - 1);
            bulges.RemoveAt(bulges.Count - 1);
        }
        LotOutline outline = new(verts, bulges);
        return outline.IsValid ? outline : null;
    }

    /// <summary>Builds an outline from gap-free line/arc segments in order.</summary>
    public static LotOutline FromSegs(IReadOnlyList<Seg> segs) => new(
        segs.Select(c => c.Start).ToList(),
        segs.Select(c => c is ArcSeg a ? a.Bulge : 0).ToList());

    /// <summary>Writes a LWP polyline with straight edges and circular-arc bulges.</summary>
    public Polyline ToPolyline(Layer layer)
    {
        Polyline pl = new(layer, PolylineKind.Lightweight) { IsClosed = true };
        for (int i = 0; i < Count; i++)
            pl.Vertices.Add(new PolylineVertex(Vertices[i], Bulges[i], 0, 0));
        return pl;
    }

    /// <summary>
    /// Canonical, orientation-independent key: CW, rotated to start at the left-most (then lowest) vertex.
    /// </summary>
    public string Signature()
    {
        LotOutline cw = Clockwise();
        // Vertices are ranked by their rounded (X, Y), so the left-most wins and ties go to the
        // lowest Y. Among equal rounded points, the earlier index wins.
        int start = Enumerable.Range(0, cw.Count).MinBy(i => (System.Math.Round(cw.Vertices[i].X, 3), System.Math.Round(cw.Vertices[i].Y, 3)));
        LotOutline s = cw.StartingAt(start);
        // Invariant formatting keeps '.' as the decimal separator under any culture. Entries look
        // like 0,10,0.5 and are joined by ';'.
        return string.Join(";", Enumerable.Range(0, s.Count).Select(i =>
            System.FormattableString.Invariant($"{System.Math.Round(s.Vertices[i].X, 3)},{System.Math.Round(s.Vertices[i].Y, 3)},{System.Math.Round(s.Bulges[i], 4)}")));
    }
}

/// <summary>One side of a lot.</summary>
public sealed record LotSideRecord(string Name, double Length, double AzimuthDeg, double Radius, string Neighbor, bool Written);
