using System.Collections.Concurrent;

namespace JalteTia.Core.Terrain;

/// <summary>
/// Mesh-level classification of a surface: elevation bands and slope-class
/// regions. The engine classifies the MESH, not any one elevation, so an
/// elevation change or a "slope > N" region crossing the terrain is a single
/// batch job with correct multi-valued contours instead of per-level probing.
///
/// Triangles are independent, so the pass is embarrassingly parallel: chunked
/// Parallel.For, per-worker local lists (no shared state), one merge, and the
/// canonically ordered chain join keeps the contours deterministic regardless
/// of scheduling.
/// </summary>
public static class SurfaceRegions
{
    /// <summary>
    /// Tag bit for crossing keys; plain vertex-id keys stay below it, so the two kinds never share
    /// a key as long as ids stay below 2^28.
    /// </summary>
    private const long DT = 1L << 61;

    /// <summary>
    /// Z-crossing edge between two vertices, keyed by the unordered vertex-id
    /// pair plus band boundary and tagged DT so crossings can never collide
    /// with the plain vertex-id keys registered for the same mesh.
    /// </summary>
    private static long CrossingKey(long e, long f, int g) =>
        DT | (Math.Min(e, f) << 32) | (Math.Max(e, f) << 4) | (g & 15);

    /// <summary>
    /// Classify every triangle into N elevation bands (at most 15) and emit
    /// each band's area plus its contours: the elevations where the terrain
    /// crosses the band boundaries. Band i is [classes[i].Min, classes[i+1].Min),
    /// the last one ending at classes[N-1].Max.
    /// </summary>
    public static List<SurfaceRegion> ElevationBands(ITriangleMesh mesh,
        IReadOnlyList<RegionClass> classes)
    {
        // CrossingKey keeps the boundary index in 4 bits, so classes beyond 15 are dropped. An
        // empty class list fails at classes[n - 1].
        int n = Math.Min(classes.Count, 15);
        var bounds = new double[n + 1];
        for (int i = 0; i < n; i++) bounds[i] = classes[i].Min;
        bounds[n] = classes[n - 1].Max;

        // A crossing exactly at a boundary belongs to the HIGHER band: band
        // membership is [Min, Max). The epsilon scales with the elevation range.
        double span = bounds[^1] - bounds[0];
        // For a span of 200, eps = 2e-7. Ranges narrower than 1 still get 1e-9, so a zero span
        // gives a positive epsilon too.
        double eps = Math.Max(Math.Abs(span), 1.0) * 1e-9;

        int Band(double z)
        {
            // Scans from the top so the highest boundary at or below z wins. A z equal to a
            // boundary plus eps goes to the band above.
            for (int i = n - 1; i >= 0; i--)
                if (z >= bounds[i] + eps) return i;
            return -1;   // below the lowest boundary: outside every band
        }

        var parts = Parallel(mesh, n, (t, w) =>
        {
            if (!mesh.Triangle(t, out long a, out long b, out long c)) return;
            var idx = new[] { a, b, c };
            var pts = new[] { mesh.VertexAt(a), mesh.VertexAt(b), mesh.VertexAt(c) };
            double minZ = Math.Min(pts[0].Z, Math.Min(pts[1].Z, pts[2].Z));
            double maxZ = Math.Max(pts[0].Z, Math.Max(pts[1].Z, pts[2].Z));

            // Starts at band 0 when minZ is below every boundary and stops at the first boundary
            // above maxZ, so only the bands the triangle reaches are clipped.
            for (int i = Math.Max(0, Band(minZ));
                 i < n && bounds[i] + eps <= maxZ; i++)
            {
                // Clipping above bounds[i] and then below bounds[i + 1] leaves the part of the
                // triangle inside band i. Its projected area is what gets summed.
                w.Area[i] += PolygonArea(
                    ClipZ(ClipZ(pts.ToList(), bounds[i] + eps, true),
                    bounds[i + 1] + eps, false));
            }

            // For every boundary the triangle straddles, the two crossings on
            // the edges leaving the lone vertex form one segment; it borders
            // both bands the boundary separates.
            for (int k = 0; k <= n; k++)
            {
                double bb = bounds[k] + eps;
                var e = new bool[3];
                int above = 0;
                for (int q = 0; q < 3; q++) { e[q] = pts[q].Z >= bb; above += e[q] ? 1 : 0; }
                // A triangle entirely on one side of this boundary has no crossing there.
                if (above == 0 || above == 3) continue;
                // With exactly one or two vertices above, exactly one vertex differs from the
                // other two, and First finds it.
                int d = Enumerable.Range(0, 3).First(q =>
                    e[q] != e[(q + 1) % 3] && e[q] != e[(q + 2) % 3]);
                int f2 = (d + 1) % 3, g2 = (d + 2) % 3;
                var p1 = Interpolate(pts[d], pts[f2], bb, idx[d], idx[f2]);
                var p2 = Interpolate(pts[d], pts[g2], bb, idx[d], idx[g2]);

                // Both keys come from the unordered vertex pair and the boundary index.
                // Neighbouring triangles therefore give the shared crossing the same key, and the
                // chainer can join their segments.
                var ch = (new SegmentChainer.Key(CrossingKey(idx[d], idx[f2], k), 0L),
                        new SegmentChainer.Key(CrossingKey(idx[d], idx[g2], k), 0L), p1, p2);
                // Boundary 0 has no band below it and boundary n has none above, so these end
                // segments go to one band only.
                int band = k - 1;
                if (band >= 0) w.Cross[band].Add(ch);
                if (k < n) w.Cross[k].Add(ch);
            }

            // Hull edges (no neighbour) are split at every boundary they
            // cross; each piece joins the band of its own elevation midpoint.
            for (int q = 0; q < 3; q++)
            {
                // Only edges with no neighbour lie on the hull. Interior edges are covered by the
                // crossing segments above.
                if (mesh.Neighbor(t, q) >= 0) continue;
                int p = q, r = (q + 1) % 3;
                var ends = new List<(double u, SegmentChainer.Key k, (double, double) xy)>
                {
                    (0, new SegmentChainer.Key(idx[p], 0L), (pts[p].X, pts[p].Y)),
                    (1, new SegmentChainer.Key(idx[r], 0L), (pts[r].X, pts[r].Y)),
                };
                for (int k = 0; k <= n; k++)
                {
                    double bb = bounds[k] + eps;
                    if (pts[p].Z >= bb != pts[r].Z >= bb)
                    {
                        var xy = Interpolate(pts[p], pts[r], bb, idx[p], idx[r]);
                        // u is the edge parameter measured from p, so the split points can be
                        // sorted along the edge. Interpolate may work from r instead, but it
                        // returns the same point.
                        double u = (bb - pts[p].Z) / (pts[r].Z - pts[p].Z);
                        ends.Add((u, new SegmentChainer.Key(CrossingKey(idx[p], idx[r], k), 0L), xy));
                    }
                }
                // Sorting by u puts the ends and the crossings in order along the edge, so
                // consecutive entries bound one piece.
                ends.Sort((x, y) => x.u.CompareTo(y.u));
                for (int k = 0; k + 1 < ends.Count; k++)
                {
                    double mid = pts[p].Z + (pts[r].Z - pts[p].Z) *
                        (0.5 * (ends[k].u + ends[k + 1].u));
                    int band = Band(mid);
                    // Pieces above the top boundary fall outside every band. Band returns only a
                    // lower bound and cannot reject them.
                    if (band >= 0 && mid < bounds[n] + eps)
                        w.Cross[band].Add((ends[k].k, ends[k + 1].k, ends[k].xy, ends[k + 1].xy));
                }
            }
        });

        return Assemble(parts, n);
    }

    /// <summary>
    /// Classify triangles into slope (grade) classes [Min,Max), the topmost
    /// class closed above (exact: slope is per-triangle-constant), and emit
    /// per-region area plus the chained boundary. Slope of a triangle is the
    /// magnitude of the plane gradient, the rise/run grade.
    /// </summary>
    public static List<SurfaceRegion> SlopeClasses(ITriangleMesh mesh,
        IReadOnlyList<RegionClass> classes)
    {
        int n = classes.Count;
        int Class(long t)
        {
            // Free triangle slots and missing neighbours both give -1, so they never match any
            // class.
            if (!mesh.Triangle(t, out long a, out long b, out long c)) return -1;
            double s = Slope(mesh.VertexAt(a), mesh.VertexAt(b), mesh.VertexAt(c));
            for (int i = 0; i < n; i++)
                if (s >= classes[i].Min && (s < classes[i].Max || (i == n - 1 && s <= classes[i].Max)))
                    return i;             // topmost class closed above
            return -1;
        }

        var parts = Parallel(mesh, n, (t, w) =>
        {
            int c = Class(t);
            if (c < 0) return;
            // Class already checked that this slot holds a triangle, so the return value is not
            // tested again.
            mesh.Triangle(t, out long a, out long b, out long d);
            var idx = new[] { a, b, d };
            var pts = new[] { mesh.VertexAt(a), mesh.VertexAt(b), mesh.VertexAt(d) };
            w.Area[c] += Math.Abs(
                (pts[1].X - pts[0].X) * (pts[2].Y - pts[0].Y) -
                (pts[1].Y - pts[0].Y) * (pts[2].X - pts[0].X)) / 2.0;
            for (int i = 0; i < 3; i++)
            {
                long o = mesh.Neighbor(t, i);
                // An edge is part of a boundary only where the class changes or the mesh ends, so
                // shared edges inside one region add no segment.
                if (o >= 0 && Class(o) == c) continue;
                int p = i, q = (i + 1) % 3;
                w.Cross[c].Add((new SegmentChainer.Key(idx[p], 0L), new SegmentChainer.Key(idx[q], 0L),
                    (pts[p].X, pts[p].Y), (pts[q].X, pts[q].Y)));
            }
        });

        return Assemble(parts, n);
    }

    /// <summary>
    /// Grade (rise/run) of one triangle: the gradient magnitude of the plane
    /// z = a x + b y + c (100% = 45 degrees = 1:1).
    /// </summary>
    public static double Slope(SurfacePoint a, SurfacePoint b, SurfacePoint c)
    {
        double e1x = b.X - a.X, e1y = b.Y - a.Y, e1z = b.Z - a.Z;
        double e2x = c.X - a.X, e2y = c.Y - a.Y, e2z = c.Z - a.Z;
        double det = e1x * e2y - e1y * e2x;
        // A degenerate triangle in XY has no defined plane, so it reports a slope of 0 instead of
        // dividing by zero.
        if (Math.Abs(det) < 1e-300) return 0.0;
        // These are the gradient terms from Cramer's rule on the two edge vectors. A plane z = 2x
        // + y gives pa = 2, pb = 1 and a slope of sqrt(5).
        double pa = -(e1y * e2z - e1z * e2y) / det, pb = -(e1z * e2x - e1x * e2z) / det;
        return Math.Sqrt(pa * pa + pb * pb);
    }

    private sealed class EditionAccumulator
    {
        public readonly List<(SegmentChainer.Key v1, SegmentChainer.Key v2,
            (double x, double y) p1, (double x, double y) p2)>[] Cross;
        public readonly double[] Area;

        public EditionAccumulator(int n)
        {
            Cross = Enumerable.Range(0, n).Select(_ =>
                new List<(SegmentChainer.Key, SegmentChainer.Key,
                    (double, double), (double, double))>()).ToArray();
            Area = new double[n];
        }
    }

    /// <summary>
    /// Chunked Parallel.For over the triangle slots with per-worker
    /// accumulators: no shared mutable state, no locks in the hot loop, one
    /// merge at the end. Order of parts depends on scheduling, so callers
    /// must sort crossings canonically before joining.
    /// </summary>
    private static List<EditionAccumulator> Parallel(ITriangleMesh mesh, int n,
        Action<long, EditionAccumulator> body)
    {
        const long chunk = 8192;
        // Rounds up. For example, 20000 slots gives 3 chunks, and the last one stops at 20000.
        long chunks = (mesh.TriangleSlots + chunk - 1) / chunk;
        var bag = new ConcurrentBag<EditionAccumulator>();
        // Each worker gets its own accumulator and hands it to the bag once at the end. The body
        // therefore never touches shared state.
        System.Threading.Tasks.Parallel.For(0, chunks,
            () => new EditionAccumulator(n),
            delegate (long c, System.Threading.Tasks.ParallelLoopState _, EditionAccumulator w)
            {
                long stop = Math.Min(mesh.TriangleSlots, (c + 1) * chunk);
                for (long t = c * chunk; t < stop; t++) body(t, w);
                return w;
            },
            w => bag.Add(w));
        return bag.ToList();
    }

    /// <summary>
    /// Per class: sum the workers' areas, sort the segments canonically, join
    /// them into chains and keep the chains of at least three points. A class
    /// without segments yields no region.
    /// </summary>
    private static List<SurfaceRegion> Assemble(List<EditionAccumulator> parts, int n)
    {
        var regions = new List<SurfaceRegion>();
        for (int c = 0; c < n; c++)
        {
            double area = parts.Sum(p => p.Area[c]);
            var segments = parts.SelectMany(p => p.Cross[c])
                .OrderBy(s => s.v1.A).ThenBy(s => s.v1.B).ThenBy(s => s.v2.A).ToList();
            if (segments.Count == 0) continue;
            // Chains with fewer than three points enclose no area and are dropped.
            var chains = SegmentChainer.Join(segments)
                .Where(ch => ch.Points.Count >= 3)
                .Select(ch => ch.Points)
                .ToList();
            regions.Add(new SurfaceRegion(c, chains, area));
        }
        return regions;
    }

    /// <summary>
    /// Point where the edge between two vertices crosses z, always
    /// interpolated from the vertex with the smaller id so that both
    /// triangles sharing the edge compute the identical point.
    /// </summary>
    private static (double, double) Interpolate(SurfacePoint a, SurfacePoint b, double z,
        long ia, long ib)
    {
        // Always measuring from the lower id makes the point bit-identical no matter which
        // triangle computes it.
        if (ia > ib) (a, b) = (b, a);
        double u = (z - a.Z) / (b.Z - a.Z);
        return (a.X + (b.X - a.X) * u, a.Y + (b.Y - a.Y) * u);
    }

    /// <summary>
    /// Clip a polygon to the half-space on one side of z = zCut, interpolating
    /// the vertices where its edges cross it.
    /// </summary>
    private static List<SurfacePoint> ClipZ(List<SurfacePoint> poly, double zCut, bool keepAbove)
    {
        // An infinite cut leaves the polygon unchanged, so an unbounded band limit clips nothing.
        if (double.IsInfinity(zCut) || poly.Count == 0) return poly;
        var clipped = new List<SurfacePoint>(poly.Count + 2);
        for (int i = 0; i < poly.Count; i++)
        {
            SurfacePoint a = poly[i], bb = poly[(i + 1) % poly.Count];
            // The kept side matches the band test: above includes zCut and below excludes it, so a
            // point exactly on a shared cut is counted once.
            bool aIn = keepAbove ? a.Z >= zCut : a.Z < zCut;
            bool bbIn = keepAbove ? bb.Z >= zCut : bb.Z < zCut;
            if (aIn) clipped.Add(a);
            if (aIn != bbIn)
            {
                double u = (zCut - a.Z) / (bb.Z - a.Z);
                clipped.Add(new SurfacePoint(a.X + (bb.X - a.X) * u,
                    a.Y + (bb.Y - a.Y) * u, zCut));
            }
        }
        return clipped;
    }

    /// <summary>
    /// Shoelace area of a polygon projected onto the XY plane.
    /// </summary>
    private static double PolygonArea(List<SurfacePoint> ring)
    {
        // A triangle clipped to nothing, or to a sliver, has no area.
        if (ring.Count < 3) return 0.0;
        double ox = ring[0].X, oy = ring[0].Y, area = 0.0;
        // The fan from ring[0] adds up signed cross products. Abs makes the result independent of
        // winding direction.
        for (int i = 1; i + 1 < ring.Count; i++)
            area += (ring[i].X - ox) * (ring[i + 1].Y - oy) -
                (ring[i + 1].X - ox) * (ring[i].Y - oy);
        return Math.Abs(area) / 2.0;
    }
}
