/*
 * Builds a triangulated terrain surface and answers queries on it: elevation, slope, profiles,
 * border edges, low points and per-corner gradients. Build moves every point to a local origin and
 * merges points that share an xy to the millimetre. It then adds breakline vertices and segments,
 * runs a Delaunay triangulation and inserts the breaklines as constraints. After that it may peel
 * border triangles, and WithBoundaries clips the result into a new model. Triangles sit in flat
 * arrays: corner k of triangle t is entry 3t+k, halfedges pairs each edge with its twin or -1, and
 * an active flag hides removed triangles without renumbering them. A CSR grid over the active
 * triangles serves every point lookup, and it must be rebuilt, together with the statistics and
 * the cleared gradient caches, after any change to the active set or the connectivity.
 */
using System.Globalization;

namespace JalteTia.Core.Terrain;

/// <summary>A triangulated irregular network kept in local coordinates: every stored x/y is the world value minus
/// a rounded origin, so large world offsets keep full precision.</summary>
public sealed class TinModel : ISurfaceModel, ITriangleMesh
{
    /// <summary>Per-corner gradients at breakline vertices (3 * triangle index + corner); null until first needed.
    /// A vertex on a breakline has one elevation but a different slope on each side of the breakline, so the
    /// gradient of such a corner is averaged only over the triangles on its own side. Lazily built.</summary>
    private Dictionary<int, (double Gx, double Gy)>? creaseGradients;
    /// <summary>
    /// One breakline flag per half-edge, indexed like triangles: entry 3t+k marks the edge from
    /// corner k to the next corner. It is null when no edge is flagged, so a null test alone
    /// decides HasBreaklines and the crease path in CornerGradient.
    /// </summary>
    private readonly bool[]? creaseEdges;
    /// <summary>
    /// Lock for the lazy builds of the vertex and crease gradient caches, so that concurrent
    /// readers build each cache only once.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Area-weighted gradient per vertex, built on first use by BuildVertexGradients.
    /// ClearGradients sets it back to null after a flip or a deletion.
    /// </summary>
    private double[]? vertexGx;
    private double[]? vertexGy;
    /// <summary>
    /// Rounded world origin subtracted from every stored x and y. Vertex, Point and each public
    /// method that takes world coordinates add it back or subtract it.
    /// </summary>
    private readonly double originX;
    private readonly double originY;
    private readonly double[] xs;
    private readonly double[] ys;
    private readonly double[] zs;
    /// <summary>
    /// Three vertex indices per triangle slot, counter-clockwise. Slot t owns entries 3t to 3t+2,
    /// and e/3 maps any half-edge back to its triangle.
    /// </summary>
    private readonly int[] triangles;
    /// <summary>
    /// For each half-edge, the index of its opposite half-edge in the neighbouring triangle, or -1
    /// on the hull. Flip and the boundary solver keep both directions of each pair consistent.
    /// </summary>
    private readonly int[] halfedges;
    /// <summary>
    /// Trimming, deletion and boundaries only set a slot to false here, so triangle indices stay
    /// stable. Every loop over slots must therefore skip inactive ones, and a half-edge whose twin
    /// lies in an inactive triangle counts as border.
    /// </summary>
    private readonly bool[] active;
    /// <summary>Spatial grid over the active triangles: per cell, triangle ids (CSR layout).</summary>
    private int[] cellStart = [];
    /// <summary>
    /// Zero columns mean there is no active triangle. Locate, TraceSegment, Profile and
    /// ForEachTriangle then return nothing.
    /// </summary>
    private int gridCols;
    private int gridRows;
    /// <summary>
    /// A triangle is listed in every cell its bounding box overlaps, so any query that spans
    /// several cells keeps a visited set.
    /// </summary>
    private int[] cellTriangles = [];
    /// <summary>
    /// Side length of a square grid cell in local units, set by BuildGrid. Col, Row, Locate and
    /// CellNearLine all divide by it.
    /// </summary>
    private double cellSize;
    private double gridMinX;
    private double gridMinY;

    /// <summary>
    /// Keeps the passed arrays as its own without copying them. Trimming, DeleteTriangleAt and Flip
    /// later change triangles, halfedges, active and creaseEdges in place.
    /// </summary>
    private TinModel(double ox, double oy, double[] x, double[] y, double[] z, int[] tri, int[] half, bool[] activeTriangles, List<TinWarning> warnings, bool[]? crease = null)
    {
        // An all-false crease array is stored as null, so a model with no flagged edge takes the
        // plain vertex-gradient path.
        creaseEdges = crease != null && Array.IndexOf(crease, true) >= 0 ? crease : null;
        originX = ox;
        originY = oy;
        xs = x;
        ys = y;
        zs = z;
        triangles = tri;
        halfedges = half;
        active = activeTriangles;
        Warnings = warnings;
        // The grid has to exist before ComputeStatistics and before any Locate-based query runs.
        BuildGrid();
        Statistics = ComputeStatistics();
    }

    public IReadOnlyList<TinWarning> Warnings { get; }

    public SurfaceStatistics Statistics { get; private set; }

    /// <summary>
    /// Number of triangles peeled by AutoTrim. It stays 0 when TrimBorder runs instead or when
    /// nothing was removed.
    /// </summary>
    public int AutoTrimmed { get; private set; }

    public int PointCount => xs.Length;

    /// <summary>
    /// Counts every slot, including inactive ones. TriangleCount counts only the active ones and
    /// rescans the flags on each call.
    /// </summary>
    public int TriangleSlots => triangles.Length / 3;

    public long TriangleCount => active.LongCount(a => a);

    public bool HasBreaklines => creaseEdges != null;
    /// <summary>
    /// Edge k of triangle t runs from corner k to corner (k+1) mod 3.
    /// </summary>
    public bool IsBreakline(int t, int k) => creaseEdges != null && creaseEdges[(t * 3) + k];

    public bool IsActive(int t) => active[t];

    /// <summary>
    /// Returns world coordinates: the origin is added back to the stored local x and y.
    /// </summary>
    public SurfacePoint Vertex(int t, int k)
    {
        int v = triangles[(t * 3) + k];
        return new SurfacePoint(xs[v] + originX, ys[v] + originY, zs[v]);
    }

    public SurfacePoint Point(int i) => new SurfacePoint(xs[i] + originX, ys[i] + originY, zs[i]);

    public int VertexIndex(int t, int k) => triangles[(t * 3) + k];

    /// <summary>
    /// Returns -1 both at the hull and where the neighbouring triangle has been deactivated, so
    /// callers see the trimmed border as a real border.
    /// </summary>
    public int Neighbor(int t, int k)
    {
        int h = halfedges[(t * 3) + k];
        return h >= 0 && active[h / 3] ? h / 3 : -1;
    }

    /// <summary>
    /// The long indices of the mesh interface are narrowed to int, because the arrays here are
    /// int-indexed.
    /// </summary>
    bool ITriangleMesh.IsCrease(long t, int k) => IsBreakline((int)t, k);

    (double Gx, double Gy) ITriangleMesh.CornerGradient(long t, int k, long v)
    {
        // Without breaklines, every corner at a vertex shares that vertex's single smoothed
        // gradient.
        if (creaseEdges == null)
        {
            return ((ITriangleMesh)this).VertexGradient(v);
        }

        // Reads the field once and takes the lock only while it is null. The ??= inside the lock
        // keeps a second waiting thread from building the dictionary again.
        var dict = creaseGradients;
        if (dict == null)
        {
            lock (gate) { dict = creaseGradients ??= BuildCreaseGradients(); }
        }
        // Only corners at a vertex touching a breakline have an entry. Every other corner falls
        // back to the gradient of vertex v.
        return dict.TryGetValue(((int)t * 3) + k, out var g) ? g : ((ITriangleMesh)this).VertexGradient(v);
    }

    /// <summary>
    /// Builds a map from corner key (3t+k) to the area-weighted gradient over the triangles reached
    /// around that corner's vertex without crossing a breakline, the hull or an inactive triangle.
    /// Triangles on the far side of a breakline therefore never mix into a corner's slope.
    /// </summary>
    private Dictionary<int, (double Gx, double Gy)> BuildCreaseGradients()
    {
        // Only called when creaseEdges is non-null (see CornerGradient), hence the null-forgiving
        // read.
        var crease = creaseEdges!;
        // vertices that touch a breakline edge
        var creased = new HashSet<int>();
        // Marks both ends of each flagged edge of an active triangle: crease[i] belongs to the
        // edge from triangles[i] to triangles[Next(i)].
        for (int i = 0; i < triangles.Length; i++)
        {
            if (crease[i] && active[i / 3]) { creased.Add(triangles[i]); creased.Add(triangles[Next(i)]); }
        }

        var result = new Dictionary<int, (double Gx, double Gy)>();
        var part = new List<int>();
        for (int i = 0; i < triangles.Length; i++)
        {
            if (!active[i / 3] || !creased.Contains(triangles[i])) { continue; }    // only triangles at a creased vertex do any work

            part.Clear();
            part.Add(i / 3);
            bool closed = false;
            int c = i;                                          // walk around the vertex until a crease or the border
            while (true)
            {
                // Prev(c) is the edge ending at the vertex. Its twin starts at the same vertex in
                // the neighbouring triangle, so stepping to it turns one triangle around the
                // vertex, as long as that edge is no breakline and the neighbour is active.
                int he = Prev(c);
                int ne = halfedges[he];
                if (crease[he] || ne < 0 || !active[ne / 3]) { break; }
                c = ne;
                // Coming back to the starting half-edge means the fan closed without meeting a
                // crease. The second walk is then skipped, so no triangle is added twice.
                if (c == i) { closed = true; break; }
                part.Add(c / 3);
            }
            c = i;
            // The second walk turns the other way: it crosses edge c (leaving the vertex), and
            // Next of its twin is the half-edge in that triangle that starts at the vertex.
            while (!closed)
            {
                int he = halfedges[c];
                if (crease[c] || he < 0 || !active[he / 3]) { break; }
                c = Next(he);
                if (c == i) { break; }
                part.Add(c / 3);
            }
            part.Sort();                       // the walk gathers by edge, so order them canonically

            // Because of the sort, every corner of the same fan adds the same triangles in the
            // same order, so those corners get bit-identical gradients.
            double gx = 0, gy = 0, sw = 0;
            foreach (int t in part)
            {
                int pi = triangles[t * 3], pj = triangles[(t * 3) + 1], pk = triangles[(t * 3) + 2];
                // Half the absolute cross product of two edge vectors. Zero-area triangles are
                // skipped, so they carry no weight.
                double ar = Math.Abs(((xs[pj] - xs[pi]) * (ys[pk] - ys[pi])) - ((ys[pj] - ys[pi]) * (xs[pk] - xs[pi]))) / 2;
                if (ar <= 0) { continue; }
                var (tgx, tgy) = Gradient(t);
                gx += tgx * ar; gy += tgy * ar; sw += ar;
            }
            result[i] = sw > 0 ? (gx / sw, gy / sw) : (0, 0);   // degenerate fan: flat
        }
        return result;
    }

    /// <summary>
    /// Step to the following or preceding half-edge within the same triangle, wrapping inside its
    /// triple; for example Next(5) = 3 and Prev(3) = 5.
    /// </summary>
    private static int Next(int k) => k % 3 == 2 ? k - 2 : k + 1;
    private static int Prev(int k) => k % 3 == 0 ? k + 2 : k - 1;

    /// <summary>Adds the breakline vertices to the point lists and returns the breakline segments as index pairs.
    /// Top-surface lines are densified at the breakline spacing; spot-stone lines snap each vertex to the nearest
    /// source point instead of adding new ones. A vertex at an existing xy (to the millimetre) reuses that point.
    /// Finally the segments are cut at their mutual crossings.</summary>
    private static List<(int A, int B)> AddBreaklines(IReadOnlyList<TerrainBreakline> breaklines, TinBuildOptions options, double ox, double oy, List<double> sx, List<double> sy, List<double> sz, Dictionary<(long, long), int> seen, List<TinWarning> warnings)
    {
        int where = sx.Count;                  // vertices before this index are source points
        // Nearest-point index over the source points only, built when the first spot-stone line
        // needs it. Points appended later by FindOrAdd are never in it.
        SpatialIndex? map = null;
        // This counts the breakline vertices whose xy matched an existing point
        // at a different elevation; it is reported once after the loop.
        int conflicts = 0;                     // breakline vertices whose elevation disagrees with an existing point

        // Uses the same millimetre key as Build, and shares the seen dictionary with it. A
        // breakline vertex on a survey point therefore reuses that point's index and keeps the
        // survey elevation. A difference of more than 1 mm is only counted in conflicts.
        int FindOrAdd(double x, double y, double e)  // an existing point at the same xy wins
        {
            // Local x of 12.3456 gives key 12346, so points less than about half a millimetre
            // apart can share a key.
            var key = ((long)Math.Round(x * 1000), (long)Math.Round(y * 1000));
            if (seen.TryGetValue(key, out int i))
            {
                if (Math.Abs(sz[i] - e) > 1e-3) { conflicts++; }
                return i;
            }
            seen[key] = sx.Count; sx.Add(x); sy.Add(y); sz.Add(e);
            return sx.Count - 1;
        }

        var segments = new List<(int A, int B)>();
        conflicts = 0;
        // Computed once for all lines, so every Contour line uses the same step.
        double spacing = Spacing(breaklines, options);         // densification step for top-surface lines
        var ids = new List<int>();

        foreach (var b in breaklines)
        {
            int n = b.VertexCount;
            // A line with fewer than two vertices yields no segment and is skipped without a
            // warning.
            if (n < 2) { continue; }
            ids.Clear();
            // Proximity lines add no vertices: each vertex is replaced by the index of the nearest
            // source point, so the resulting segment runs between survey points at their surveyed
            // elevations.
            if (b.Kind == TerrainBreakline.Proximity)
            {
                // With no source points there is nothing to snap to. The line is skipped, and the
                // warning is placed at the x and y of its first vertex.
                if (where == 0)
                {
                    warnings.Add(new TinWarning(TerrainResources.SpotStoneWithoutPointsPrefix + b.Name + TerrainResources.SpotStoneWithoutPointsSuffix, b.Vertices[0], b.Vertices[1]));
                    continue;
                }
                map ??= new SpatialIndex(sx, sy, where);
                for (int i = 0; i < n; i++)
                {
                    // Breakline vertices are flat x, y, elevation triples in world coordinates,
                    // shifted here into local ones.
                    ids.Add(map.Nearest(b.Vertices[(i * 3) + 0] - ox, b.Vertices[(i * 3) + 1] - oy));
                }
                // A closed line repeats its first snapped index, so the closing leg also becomes a
                // segment.
                if (b.Closed) { ids.Add(ids[0]); }
            }
            else
            {
                // Only Contour lines are densified. Other kinds get step 0 and keep just their own
                // vertices.
                double step = b.Kind == TerrainBreakline.Contour ? spacing : 0;
                bool havePrev = false;
                double prevX = 0, prevY = 0;
                double prevE = 0;
                // A closed line visits vertex 0 again at the end (k = i % n), so the closing leg
                // is densified and joined like the others.
                for (int i = 0; i < n + (b.Closed ? 1 : 0); i++)
                {
                    int k = i % n;
                    double x = b.Vertices[k * 3] - ox, y = b.Vertices[(k * 3) + 1] - oy, e = b.Vertices[(k * 3) + 2];
                    // A non-finite vertex is dropped, and the next leg then runs from the last
                    // finite vertex.
                    if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(e)) { continue; }
                    if (havePrev && step > 0)
                    {
                        double len = Math.Sqrt(((x - prevX) * (x - prevX)) + ((y - prevY) * (y - prevY)));
                        // For example, a 25 m leg at 10 m spacing gives splits = 3 and adds points
                        // at u = 1/3 and u = 2/3. The count is capped at 10000 per leg, so one
                        // huge leg cannot flood the lists.
                        int splits = (int)Math.Min(1e4, Math.Ceiling(len / step));
                        for (int s = 1; s < splits; s++)      // intermediate points on the leg, elevation interpolated
                        {
                            double u = s / (double)splits;
                            ids.Add(FindOrAdd(prevX + ((x - prevX) * u), prevY + ((y - prevY) * u), prevE + ((e - prevE) * u)));
                        }
                    }
                    ids.Add(FindOrAdd(x, y, e));
                    prevX = x; prevY = y; prevE = e; havePrev = true;
                }
            }
            // Equal neighbouring ids, from two vertices snapping to one point or sharing a
            // millimetre key, would give zero-length segments and are skipped.
            for (int i = 0; i + 1 < ids.Count; i++)
            {
                if (ids[i] != ids[i + 1]) { segments.Add((ids[i], ids[i + 1])); }
            }
        }
        // Elevation conflicts are reported once as a total, not per vertex.
        if (conflicts > 0) { warnings.Add(new TinWarning(conflicts + TerrainResources.ConflictingBreaklineElevations, double.NaN, double.NaN)); }

        // Crossings are cut only after every line is added, so crossings between different lines
        // are found as well as self-crossings.
        int crosses = CutCrossings(segments, sx, sy, sz, seen);
        if (crosses > 0) { warnings.Add(new TinWarning(crosses + TerrainResources.BreaklineCrossingsCut, double.NaN, double.NaN)); }
        return segments;

        static double Spacing(IReadOnlyList<TerrainBreakline> bs, TinBuildOptions o)
        {
            // A non-zero option wins, and a negative value is clamped to 0, which turns
            // densification off.
            if (o.ContourSpacing != 0)
            {
                return Math.Max(0, o.ContourSpacing);
            }

            // Otherwise the spacing is twice the median positive segment length over all Contour
            // lines: lengths 2, 4 and 5 sort to a median of 4 and give spacing 8.
            var segs = new List<double>();
            foreach (var b in bs)
            {
                if (b.Kind != TerrainBreakline.Contour) { continue; }
                for (int i = 0; i + 1 < b.VertexCount; i++)
                {
                    double dx = b.Vertices[((i + 1) * 3) + 0] - b.Vertices[(i * 3) + 0], dy = b.Vertices[((i + 1) * 3) + 1] - b.Vertices[(i * 3) + 1];
                    double len = Math.Sqrt((dx * dx) + (dy * dy));
                    if (len > 0) { segs.Add(len); }
                }
            }
            // No Contour segments gives 0, so nothing is densified.
            if (segs.Count == 0) { return 0; }
            segs.Sort();
            return 2 * segs[segs.Count / 2];               // 2 x median top segment
        }
    }

    /// <summary>Cut the constraint segments at every proper crossing between two of them, since a constrained
    /// triangulation cannot hold two crossing constraints. A uniform grid over the segment bounding boxes finds
    /// the candidate pairs. A crossing point within a millimetre of an existing point reuses that point.
    /// Returns the number of crossings cut.</summary>
    private static int CutCrossings(List<(int A, int B)> segs, List<double> sx, List<double> sy, List<double> sz, Dictionary<(long, long), int> seen)
    {
        // One segment cannot cross another, so there is nothing to cut.
        if (segs.Count < 2) { return 0; }

        double minx = double.PositiveInfinity, miny = double.PositiveInfinity, maxx = double.NegativeInfinity, maxy = double.NegativeInfinity, sumLen = 0;
        foreach (var (a, b) in segs)
        {
            minx = Math.Min(minx, Math.Min(sx[a], sx[b]));
            maxx = Math.Max(maxx, Math.Max(sx[a], sx[b]));
            miny = Math.Min(miny, Math.Min(sy[a], sy[b]));
            maxy = Math.Max(maxy, Math.Max(sy[a], sy[b]));
            sumLen += Math.Sqrt(((sx[b] - sx[a]) * (sx[b] - sx[a])) + ((sy[b] - sy[a]) * (sy[b] - sy[a])));
        }
        // The cell is the larger of the mean segment length and the side of a square holding one
        // segment on average. For example, 100 segments with mean length 5 over a 1000 by 1000 box
        // give max(5, 100) = 100.
        double cell = Math.Max(sumLen / segs.Count, Math.Sqrt(Math.Max(maxx - minx, 1e-9) * Math.Max(maxy - miny, 1e-9) / segs.Count));
        // This holds the grid to at most about 2000 cells along the longer side of the box.
        cell = Math.Max(cell, Math.Max(maxx - minx, maxy - miny) / 2000);     // bound memory for huge extents
        cell = Math.Max(cell, 1e-9);
        // Q is the row stride of the long cell key. The dictionary holds only the cells that some
        // segment touches.
        int Q = (int)((maxx - minx) / cell) + 1;
        var grid = new Dictionary<long, List<int>>();
        for (int s = 0; s < segs.Count; s++)
        {
            var (a, b) = segs[s];
            // Each segment goes into every cell its bounding box overlaps, so every pair that
            // could cross shares at least one cell.
            int c0 = (int)((Math.Min(sx[a], sx[b]) - minx) / cell), c1 = (int)((Math.Max(sx[a], sx[b]) - minx) / cell);
            int r0 = (int)((Math.Min(sy[a], sy[b]) - miny) / cell), r1 = (int)((Math.Max(sy[a], sy[b]) - miny) / cell);
            for (int r = r0; r <= r1; r++)
            {
                for (int c = c0; c <= c1; c++)
                {
                    long cidx = ((long)r * Q) + c;
                    if (!grid.TryGetValue(cidx, out var list)) { grid[cidx] = list = []; }
                    list.Add(s);
                }
            }
        }

        // For each segment, the crossing points found on it, as a parameter along the segment and
        // the vertex placed there.
        var cuts = new Dictionary<int, List<(double P, int Vertex)>>();
        // Tests segments s and t. On a proper crossing it records the crossing vertex on both
        // segments and returns 1; otherwise it returns 0.
        int tryCut(int s, int t)
        {
            var (sa, sb) = segs[s];
            var (ta, tb) = segs[t];
            if (sa == ta || sa == tb || sb == ta || sb == tb) { return 0; }        // shared endpoint: that's a corner, not a cut
            double o1 = Delaunay.Orient(sx[sa], sy[sa], sx[sb], sy[sb], sx[ta], sy[ta]),
                   o2 = Delaunay.Orient(sx[sa], sy[sa], sx[sb], sy[sb], sx[tb], sy[tb]),
                   o3 = Delaunay.Orient(sx[ta], sy[ta], sx[tb], sy[tb], sx[sa], sy[sa]),
                   o4 = Delaunay.Orient(sx[ta], sy[ta], sx[tb], sy[tb], sx[sb], sy[sb]);
            // A proper crossing only: each segment's ends must lie strictly on opposite sides of
            // the other. Touching, collinear and T-junction cases, where some orientation is zero,
            // are left as they are.
            if (Math.Sign(o1) * Math.Sign(o2) >= 0 || Math.Sign(o3) * Math.Sign(o4) >= 0) { return 0; }
            // u and w are the parameters along s and t, taken from the ratio of signed areas. For
            // example, o3 = 2 and o4 = -6 give u = 2 / 8 = 0.25.
            double u = o3 / (o3 - o4), w = o1 / (o1 - o2);
            double x = sx[sa] + ((sx[sb] - sx[sa]) * u), y = sy[sa] + ((sy[sb] - sy[sa]) * u);
            // A crossing within the same millimetre key as an existing point reuses it. A new
            // point gets the elevation interpolated along s at parameter u.
            var key = ((long)Math.Round(x * 1000), (long)Math.Round(y * 1000));
            if (!seen.TryGetValue(key, out int v))
            {
                v = sx.Count; seen[key] = v; sx.Add(x); sy.Add(y); sz.Add(sz[sa] + ((sz[sb] - sz[sa]) * u));
            }
            if (!cuts.TryGetValue(s, out var list)) { cuts[s] = list = []; }
            list.Add((u, v));
            if (!cuts.TryGetValue(t, out list)) { cuts[t] = list = []; }
            list.Add((w, v));
            return 1;
        }
        // Pairs that share several cells are tested only once. The key packs the smaller index
        // into the high 32 bits.
        var seenPair = new HashSet<long>();
        int crossings = 0;
        foreach (var bucket in grid.Values)
        {
            for (int i = 0; i < bucket.Count; i++)
            {
                for (int j = i + 1; j < bucket.Count; j++)
                {
                    int s = Math.Min(bucket[i], bucket[j]), t = Math.Max(bucket[i], bucket[j]);
                    if (s == t || !seenPair.Add(((long)s << 32) | (uint)t)) { continue; }
                    crossings += tryCut(s, t);
                }
            }
        }
        if (crossings == 0) { return 0; }

        // Capacity assumes each crossing adds one piece to each of its two segments.
        var result = new List<(int A, int B)>(segs.Count + (crossings * 2));
        for (int s = 0; s < segs.Count; s++)
        {
            if (!cuts.TryGetValue(s, out var list)) { result.Add(segs[s]); continue; }
            // Pieces must follow the segment from A to B, so the cuts are ordered by their
            // parameter first.
            list.Sort((p, q) => p.P.CompareTo(q.P));
            int prev = segs[s].A;
            foreach (var (_, v) in list)
            {
                // Skips a cut that landed on the vertex just used, for example two crossings that
                // merged into one millimetre key.
                if (v == prev) { continue; }
                result.Add((prev, v));
                prev = v;
            }
            // Adds the last piece unless the final cut was the end point itself.
            if (prev != segs[s].B) { result.Add((prev, segs[s].B)); }
        }
        // Replaces the caller's list in place, so AddBreaklines returns the split segments.
        segs.Clear();
        segs.AddRange(result);
        // The count is of crossing pairs, not of the pieces added.
        return crossings;
    }

    /// <summary>Insert the breakline segments as constraints into the triangulation and, if asked, minimise flat
    /// areas. Returns the new triangles, halfedges and per-edge breakline flags.</summary>
    private static (int[] Triangles, int[] Halfedges, bool[]? Crease) ApplyBreaklines(double[] px, double[] py, double[] pz, int[] tri, int[] hal, List<(int A, int B)> segments, bool flatFill, List<TinWarning> warnings)
    {
        // Progress is reported at 0.6 of the whole build.
        JalteTia.Core.Work.LongWork.Step(TerrainResources.ApplyingBreaklinesStep, 0.6);

        // The solver gets no active flags and no crease flags, so it starts from the fresh
        // Delaunay triangulation with every triangle in play.
        var cut = new JalteTia.Core.Rhino.Laminar.LaminarSolver(px, py, pz, tri, hal, null, null);
        // Breaklines go in as crease edges with the Delaunay property restored around them;
        // WithBoundaries inserts its edges as cut edges instead.
        foreach (var (p, q) in segments) { cut.InsertEdge(p, q, true, false); }
        // Failed insertions only add a warning. The build carries on with whatever the solver
        // produced.
        if (cut.Failed > 0) { warnings.Add(new TinWarning(cut.Failed + TerrainResources.BreaklineConstraintsFailed, double.NaN, double.NaN)); }
        // Build passes true only when MinimizeFlatAreas is set and at least one Contour line
        // exists.
        if (flatFill)
        {
            int plain = cut.ReduceFlatTriangles();
            if (plain > 0) { warnings.Add(new TinWarning(plain + TerrainResources.FlatAreasMinimized, double.NaN, double.NaN)); }
        }

        // The solver's triangles, twins and crease flags become the model's arrays. Entry 3t+k of
        // Crease flags the same edge as creaseEdges.
        return (cut.Tri.ToArray(), cut.Half.ToArray(), cut.Crease.ToArray());
    }

    /// <summary>A copy of this model clipped to the given boundary polygons. Rings are first split at their
    /// mutual crossings, their edges are inserted into the triangulation as constraints, and each connected group
    /// of triangles is kept or dropped by testing its largest triangle against the boundary rules. If any
    /// constraint fails, each triangle is tested on its own instead. This model is left unchanged.</summary>
    public TinModel WithBoundaries(IReadOnlyList<TerrainBoundary> boundaries)
    {
        // polygon to LOCAL coordinates, closed loop without the repeated vertex
        var rings = new List<(string Kind, List<(double X, double Y)> Ring)>();
        // Converts each boundary into a local-coordinate ring with no repeated vertices; rings
        // with fewer than three vertices left are dropped.
        foreach (var b in boundaries)
        {
            var ring = new List<(double X, double Y)>(b.VertexCount);
            for (int i = 0; i < b.VertexCount; i++)
            {
                // Boundary vertices are flat x, y pairs, unlike the x, y, elevation triples of
                // breaklines.
                var p = (X: b.Vertices[(i * 2) + 0] - originX, Y: b.Vertices[(i * 2) + 1] - originY);
                // A non-finite vertex is left out, and the ring then runs straight from its
                // neighbours.
                if (!double.IsFinite(p.X) || !double.IsFinite(p.Y)) { continue; }
                if (ring.Count > 0 && ring[^1] == p) { continue; }      // consecutive duplicates would make a zero-length constraint
                ring.Add(p);
            }
            // A ring that repeats its first vertex at the end loses that copy, because the edge
            // loop closes on its own through the modulo below.
            if (ring.Count > 1 && ring[0] == ring[^1]) { ring.RemoveAt(ring.Count - 1); }
            if (ring.Count >= 3) { rings.Add((b.Kind, ring)); }
        }
        // Returns this same instance, not a copy, when there is nothing to clip.
        if (rings.Count == 0 || triangles.Length == 0) { return this; }
        JalteTia.Core.Work.LongWork.Step(TerrainResources.ApplyingBoundariesStep, 0.8);

        // Copies the warnings, so that new warnings go only to the new model.
        var warnings = new List<TinWarning>(Warnings);
        // The solver starts from this model's arrays, including its active and crease flags, so
        // earlier trimming and breaklines carry over.
        var cut = new JalteTia.Core.Rhino.Laminar.LaminarSolver(xs, ys, zs, triangles, halfedges, active, creaseEdges);
        var edges = new List<(int A, int B)>();
        var hits = new List<CrossingHit>();
        // Rings are split first so that crossing ring edges meet at a shared vertex and can both
        // become constraints.
        foreach (var ring in SplitAtCrossings(rings.Select(r => r.Ring).ToList()))
        {
            for (int k = 0; k < ring.Count; k++)
            {
                var (ax, ay) = ring[k];
                var (bx, by) = ring[(k + 1) % ring.Count];
                // Fills hits with the points where this ring edge meets triangle edges, plus its
                // ends when they are on the surface, sorted along the edge, each with the triangle
                // it was found in.
                TraceSegment(ax, ay, bx, by, hits);
                int prev = -1;
                double prevX = 0, prevY = 0;
                foreach (var hit in hits)
                {
                    // Each hit becomes a vertex. A negative result breaks the chain, so no
                    // constraint spans the gap.
                    int v = cut.InsertPoint(hit.X, hit.Y, hit.Triangle);
                    if (v < 0) { prev = -1; continue; }
                    // only pieces whose midpoint lies on the surface become constraints
                    if (prev >= 0 && prev != v && Locate((prevX + hit.X) / 2, (prevY + hit.Y) / 2) >= 0)
                    {
                        // The midpoint test keeps pieces that leave the surface, for example
                        // across a hole or a concave border, out of the constraints.
                        edges.Add((prev, v));
                    }
                    prev = v; prevX = hit.X; prevY = hit.Y;
                }
            }
        }
        // The fourth argument marks these as cut edges rather than breakline creases. The flood
        // fill below stops at cut edges.
        foreach (var (p, q) in edges) { cut.InsertEdge(p, q, false, true); }

        // Taken from the solver, since inserting points adds triangles beyond this model's slot
        // count.
        int count = cut.Active.Count;
        var keep = new bool[count];
        // If any constraint failed, the groups cannot be trusted to follow the rings, so each
        // triangle is tested at its own centroid.
        if (cut.Failed > 0)
        {
            warnings.Add(new TinWarning(cut.Failed + TerrainResources.BoundaryConstraintsFailed, double.NaN, double.NaN));
            for (int i = 0; i < count; i++)
            {
                if (!cut.Active[i]) { continue; }
                var (x, y, _) = Centroid(i);
                keep[i] = Inside(x, y);
            }
        }
        else
        {
            // keep or discard whole groups of triangles bounded by the cut edges
            var comp = new int[count];
            // comp holds each triangle's group id, which is the seed triangle t0; -1 means not yet
            // visited.
            Array.Fill(comp, -1);
            var stack = new Stack<int>();
            var members = new List<int>();
            for (int t0 = 0; t0 < count; t0++)
            {
                if (!cut.Active[t0] || comp[t0] >= 0) { continue; }
                members.Clear();
                // The seed is marked on push, not on pop, so no triangle is pushed twice.
                stack.Push(t0); comp[t0] = t0;
                var best = t0; double bestArea = -1;
                while (stack.Count > 0)
                {
                    var t = stack.Pop();
                    members.Add(t);
                    var (_, _, area) = Centroid(t);
                    // Centroid returns twice the area, which is enough for comparing sizes.
                    if (area > bestArea) { bestArea = area; best = t; }
                    for (int k = 0; k < 3; k++)
                    {
                        int e = (t * 3) + k;
                        int h = cut.Half[e];
                        // The flood stops at the hull, at cut edges and at inactive or already
                        // visited triangles.
                        if (h < 0 || cut.Cut[e] || !cut.Active[h / 3] || comp[h / 3] >= 0) { continue; }
                        comp[h / 3] = t0; stack.Push(h / 3);
                    }
                }
                // Every member of the group gets the result of this one test.
                var (cx, cy, _) = Centroid(best);                  // tested at the widest member
                if (Inside(cx, cy))
                {
                    foreach (int m in members) { keep[m] = true; }
                }
            }
        }
        // The new model keeps the same origin, so local coordinates carry over. Its constructor
        // rebuilds the grid and statistics from the kept triangles, and its gradient caches start
        // empty.
        return new TinModel(originX, originY, cut.X.ToArray(), cut.Y.ToArray(), cut.Z.ToArray(), cut.Tri.ToArray(), cut.Half.ToArray(), keep, warnings, cut.Crease.ToArray());

        (double X, double Y, double Area) Centroid(int t)
        {
            // The area here is twice the real area. Only the comparison in the flood fill uses it.
            int a = cut.Tri[t * 3], b = cut.Tri[(t * 3) + 1], c = cut.Tri[(t * 3) + 2];
            double area = Math.Abs(((cut.X[b] - cut.X[a]) * (cut.Y[c] - cut.Y[a])) - ((cut.Y[b] - cut.Y[a]) * (cut.X[c] - cut.X[a])));
            return ((cut.X[a] + cut.X[b] + cut.X[c]) / 3, (cut.Y[a] + cut.Y[b] + cut.Y[c]) / 3, area);
        }

        bool Inside(double x, double y)
        {
            // Rings apply in input order: Hide removes what it covers, Show adds what it covers,
            // and any other kind keeps only what it covers. A later ring can therefore undo an
            // earlier one's result.
            bool inside = true;
            foreach (var (kind, ring) in rings)
            {
                bool hit = InsideRing(ring, x, y);
                if (kind == TerrainBoundary.Hide) { inside = inside && !hit; }
                else if (kind == TerrainBoundary.Show) { inside |= hit; }
                else { inside &= hit; }
            }
            return inside;
        }
    }

    /// <summary>Insert every point where two ring edges cross (edges of different rings, or non-adjacent edges of
    /// the same ring) into both rings, ordered along each edge. Rings without crossings are returned as given.</summary>
    private static List<List<(double X, double Y)>> SplitAtCrossings(List<List<(double X, double Y)>> rings)
    {
        // Crossing points per (ring, edge), each with its parameter along that edge, gathered
        // before any ring is rebuilt.
        var inserts = new Dictionary<(int Ring, int Edge), List<(double T, double X, double Y)>>();
        for (int i = 0; i < rings.Count; i++)
        {
            // j starts at i so that each ring is also tested against itself.
            for (int j = i; j < rings.Count; j++)
            {
                var first = rings[i];
                var second = rings[j];
                for (int m = 0; m < first.Count; m++)
                {
                    var (ax, ay) = first[m]; var (bx, by) = first[(m + 1) % first.Count];
                    // Within one ring the scan starts two edges on, skipping the adjacent edge
                    // that only shares a vertex.
                    for (int n = i == j ? m + 2 : 0; n < second.Count; n++)
                    {
                        if (i == j && m == 0 && n == second.Count - 1) { continue; }    // closing edge vs its own first edge
                        var (cx, cy) = second[n]; var (dx, dy) = second[(n + 1) % second.Count];
                        // Bounding boxes that do not overlap cannot cross, which skips the
                        // orientation tests.
                        if (Math.Max(ax, bx) < Math.Min(cx, dx) || Math.Max(cx, dx) < Math.Min(ax, bx)
                            || Math.Max(ay, by) < Math.Min(cy, dy) || Math.Max(cy, dy) < Math.Min(ay, by)) { continue; }
                        double o1 = Delaunay.Orient(ax, ay, bx, by, cx, cy), o2 = Delaunay.Orient(ax, ay, bx, by, dx, dy), o3 = Delaunay.Orient(cx, cy, dx, dy, ax, ay), o4 = Delaunay.Orient(cx, cy, dx, dy, bx, by);
                        // Proper crossings only, as in CutCrossings: touching ends and collinear
                        // overlaps are not split.
                        if (Math.Sign(o1) * Math.Sign(o2) >= 0 || Math.Sign(o3) * Math.Sign(o4) >= 0) { continue; }
                        // t is the parameter along the first edge and u along the second, from the
                        // same area ratio as in CutCrossings.
                        double t = o3 / (o3 - o4), u = o1 / (o1 - o2);
                        double x = ax + ((bx - ax) * t), y = ay + ((by - ay) * t);
                        // Both rings get the same point, so their inserted constraints end at one
                        // shared vertex.
                        Inserts((i, m)).Add((t, x, y));
                        Inserts((j, n)).Add((u, x, y));
                    }
                }
            }
        }
        // Returns the input list itself when there is no crossing.
        if (inserts.Count == 0) { return rings; }

        var result = new List<List<(double X, double Y)>>(rings.Count);
        for (int r = 0; r < rings.Count; r++)
        {
            var split = new List<(double X, double Y)>();
            for (int k = 0; k < rings[r].Count; k++)
            {
                // Each original vertex is followed by the crossings on its outgoing edge, sorted
                // by parameter so the ring stays in order.
                split.Add(rings[r][k]);
                if (inserts.TryGetValue((r, k), out var list))
                {
                    list.Sort((p, q) => p.T.CompareTo(q.T));
                    split.AddRange(list.Select(c => (c.X, c.Y)));
                }
            }
            result.Add(split);
        }
        return result;

        List<(double T, double X, double Y)> Inserts((int Ring, int Edge) key)
        {
            if (!inserts.TryGetValue(key, out var list)) { inserts[key] = list = []; }
            return list;
        }
    }

    /// <summary>
    /// Even-odd test: a point is inside when a ray from it toward +x crosses the ring an odd number
    /// of times.
    /// </summary>
    private static bool InsideRing(List<(double X, double Y)> ring, double x, double y)
    {
        bool inside = false;
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
        {
            // The half-open test on Y counts a vertex lying on the ray only once and never picks a
            // horizontal edge, so the division never has a zero denominator.
            if ((ring[i].Y > y) != (ring[j].Y > y)
                && x < ((ring[j].X - ring[i].X) * (y - ring[i].Y) / (ring[j].Y - ring[i].Y)) + ring[i].X) { inside = !inside; }
        }
        return inside;
    }

    /// <summary>Points along a local-coordinate segment where it enters, leaves or crosses triangle edges, sorted by
    /// parameter, with points closer than a micrometre merged.</summary>
    private void TraceSegment(double x1, double y1, double x2, double y2, List<CrossingHit> hits)
    {
        // Cleared first, because WithBoundaries reuses one list for every ring edge.
        hits.Clear();
        double len = Math.Sqrt(((x2 - x1) * (x2 - x1)) + ((y2 - y1) * (y2 - y1)));
        // A segment shorter than a micrometre, or an empty grid, gives no hits.
        if (len < 1e-6 || gridCols == 0) { return; }

        // The ends are added only when they lie on an active triangle, with parameters 0 and 1.
        int start = Locate(x1, y1);
        if (start >= 0) { hits.Add(new CrossingHit(0, x1, y1, start)); }
        int end = Locate(x2, y2);
        if (end >= 0) { hits.Add(new CrossingHit(1, x2, y2, end)); }

        // eps is one micrometre as a fraction of the segment, so crossings at the very ends are
        // left to the end hits.
        double eps = 1e-6 / len;
        var visited = new HashSet<int>();
        // Scans only the cells inside the segment's bounding box, then filters them with
        // CellNearLine.
        int c0 = Col(Math.Min(x1, x2)), r0 = Row(Math.Min(y1, y2));
        int c1 = Col(Math.Max(x1, x2)), r1 = Row(Math.Max(y1, y2));
        for (int r = r0; r <= r1; r++)
        {
            for (int c = c0; c <= c1; c++)
            {
                if (!CellNearLine(x1, y1, x2, y2, c, r)) { continue; }
                int cell = (r * gridCols) + c;
                for (int i = cellStart[cell]; i < cellStart[cell + 1]; i++)
                {
                    int t = cellTriangles[i];
                    // A triangle can sit in several cells and is tested only once.
                    if (!visited.Add(t)) { continue; }
                    for (int k = 0; k < 3; k++)
                    {
                        int a = triangles[(t * 3) + k], b = triangles[(t * 3) + ((k + 1) % 3)];
                        // An edge shared by two triangles is found from both sides, giving
                        // duplicate hits that the merge below removes.
                        if (SegmentParameter(x1, y1, x2, y2, xs[a], ys[a], xs[b], ys[b]) is double s && s > eps && s < 1 - eps)
                        {
                            hits.Add(new CrossingHit(s, x1 + ((x2 - x1) * s), y1 + ((y2 - y1) * s), t));
                        }
                    }
                }
            }
        }

        // Hits must be in order along the segment before neighbours closer than a micrometre can
        // be merged.
        hits.Sort((p, q) => p.S.CompareTo(q.S));
        int kept = 0;
        for (int i = 0; i < hits.Count; i++)
        {
            // Drops any hit within a micrometre of the last kept one, keeping the first hit, and
            // with it the first triangle, for each position.
            if (kept != 0 && (hits[i].S - hits[kept - 1].S) * len < 1e-6) { continue; }
            hits[kept++] = hits[i];
        }
        hits.RemoveRange(kept, hits.Count - kept);
    }

    /// <summary>
    /// Builds a model from given triangles without triangulating. Twins are found by matching
    /// directed edges, and every triangle starts active with no breaklines.
    /// </summary>
    public static TinModel FromTriangles(IReadOnlyList<SurfacePoint> points, IReadOnlyList<(int, int, int)> triangles)
    {
        double ox = 0, oy = 0;
        if (points.Count > 0)
        {
            // The origin is the average position rounded to whole units, so the local values stay
            // small.
            ox = Math.Round(points.Average(p => p.X));
            oy = Math.Round(points.Average(p => p.Y));
        }
        double[] x = points.Select(p => p.X - ox).ToArray();
        double[] y = points.Select(p => p.Y - oy).ToArray();
        double[] z = points.Select(p => p.Z).ToArray();

        var tri = new List<int>(triangles.Count * 3);
        foreach (var (a, b, c) in triangles)
        {
            // The unsigned cast rejects negative indices as well as indices past the end.
            if ((uint)a >= (uint)x.Length || (uint)b >= (uint)x.Length || (uint)c >= (uint)x.Length) { continue; }
            double orient = Delaunay.Orient(x[a], y[a], x[b], y[b], x[c], y[c]);
            // Zero-area triangles are dropped, since they have no plane for Gradient or
            // Interpolate.
            if (orient == 0) { continue; }
            // Clockwise input is reordered to counter-clockwise, which Contains and Flip rely on.
            tri.AddRange(orient > 0 ? [a, b, c] : [a, c, b]);    // counter-clockwise
        }

        int[] t = tri.ToArray();
        int[] half = new int[t.Length];
        Array.Fill(half, -1);
        // Keyed by directed edge (from << 32 | to). A later half-edge running the other way finds
        // its twin there and removes the entry, so edges still open at the end stay -1 as hull
        // edges.
        var open = new Dictionary<long, int>(t.Length);
        for (int e = 0; e < t.Length; e++)
        {
            int from = t[e];
            int to = t[e - (e % 3) + ((e + 1) % 3)];
            if (open.Remove(((long)to << 32) | (uint)from, out int twin))
            {
                half[e] = twin;
                half[twin] = e;
            }
            else
            {
                open[((long)from << 32) | (uint)to] = e;
            }
        }
        var activeTriangles = new bool[t.Length / 3];
        Array.Fill(activeTriangles, true);
        return new TinModel(ox, oy, x, y, z, t, half, activeTriangles, new List<TinWarning>(), null);
    }

    public static TinModel Build(IReadOnlyList<SurfacePoint> points, TinBuildOptions? options = null, IReadOnlyList<TerrainBreakline>? breaklines = null, IReadOnlyList<TerrainBoundary>? boundaries = null)
    {
        // Missing options mean the defaults of TinBuildOptions.
        options ??= new TinBuildOptions();
        var warnings = new List<TinWarning>();
        double ox = 0, oy = 0;
        if (points.Count > 0)
        {
            // Same rounded-average origin as FromTriangles, taken over the raw points, including
            // any non-finite ones skipped below.
            ox = Math.Round(points.Average(p => p.X));
            oy = Math.Round(points.Average(p => p.Y));
        }
        else
        {
            // With no points, the origin comes from the first vertex of the first breakline
            // holding at least one full x, y, elevation triple.
            var first = breaklines?.FirstOrDefault(b => b.Vertices.Count >= 3);
            if (first is not null)
            {
                ox = Math.Round(first.Vertices[0]);
                oy = Math.Round(first.Vertices[1]);
            }
        }

        var seen = new Dictionary<(long, long), int>();
        var sx = new List<double>(points.Count);
        var sy = new List<double>(points.Count);
        var sz = new List<double>(points.Count);
        int duplicates = 0;
        foreach (var p in points)
        {
            // Non-finite points are skipped without a warning.
            if (!double.IsFinite(p.X) || !double.IsFinite(p.Y) || !double.IsFinite(p.Z)) { continue; }
            // Millimetre key on local coordinates; AddBreaklines and CutCrossings use the same key
            // to reuse points.
            var key = ((long)Math.Round((p.X - ox) * 1000), (long)Math.Round((p.Y - oy) * 1000));
            if (seen.TryGetValue(key, out int i))
            {
                // The first elevation at an xy is kept. A later one differing by more than 1e-6
                // gets its own warning at that location, while equal repeats are only counted and
                // reported once.
                if (Math.Abs(sz[i] - p.Z) > 1e-6)
                {
                    warnings.Add(new TinWarning(TerrainResources.DuplicatePointPrefix + sz[i].ToString(TerrainResources.ElevationFormat) + TerrainResources.DuplicatePointSeparator + p.Z.ToString(TerrainResources.ElevationFormat) + TerrainResources.DuplicatePointSuffix, p.X, p.Y));
                }
                else
                {
                    duplicates++;
                }
            }
            else
            {
                seen[key] = sx.Count;
                sx.Add(p.X - ox);
                sy.Add(p.Y - oy);
                sz.Add(p.Z);
            }
        }
        if (duplicates > 0) { warnings.Add(new TinWarning(duplicates + TerrainResources.DuplicatePointsMerged, double.NaN, double.NaN)); }

        // AddBreaklines appends to sx, sy and sz, so it must run before these lists are copied
        // into arrays.
        var segments = breaklines != null && breaklines.Count > 0 ? AddBreaklines(breaklines, options, ox, oy, sx, sy, sz, seen, warnings) : null;
        double[] x = sx.ToArray();
        double[] y = sy.ToArray();
        double[] z = sz.ToArray();

        // The culture only formats the point count in the progress text.
        IFormatProvider culture = CultureInfo.GetCultureInfo(TerrainResources.ProgressCulture);
        JalteTia.Core.Work.LongWork.Step(TerrainResources.TriangulatingPrefix + x.Length.ToString(TerrainResources.CountFormat, culture) + TerrainResources.TriangulatingSuffix, 0.1);
        // Points the triangulator skips are only reported as a count.
        var dt = new Delaunay(x, y);
        if (dt.Skipped > 0) { warnings.Add(new TinWarning(dt.Skipped + TerrainResources.PointsSkipped, double.NaN, double.NaN)); }

        int[] tri = dt.Triangles;
        int[] half = dt.Halfedges;
        bool[]? crease = null;
        // Constraints go in only when there are segments and a non-empty triangulation. Flat-area
        // reduction is requested only if the option is set and a Contour line exists.
        if (segments != null && segments.Count > 0 && tri.Length != 0)
        {
            (tri, half, crease) = ApplyBreaklines(x, y, z, tri, half, segments, options.MinimizeFlatAreas && breaklines!.Any(b => b.Kind == TerrainBreakline.Contour), warnings);
        }

        var activeTriangles = new bool[tri.Length / 3];
        Array.Fill(activeTriangles, true);
        var model = new TinModel(ox, oy, x, y, z, tri, half, activeTriangles, warnings, crease);
        // Explicit edge-length or angle limits take precedence, and AutoTrim runs only when
        // neither is set.
        if (options.MaxEdgeLength > 0 || options.MinBorderAngle > 0)
        {
            model.TrimBorder(options);
        }
        else if (options.AutoTrim)
        {
            model.AutoTrim();
        }
        // Boundaries clip last, after trimming, and produce a new model.
        return boundaries == null || boundaries.Count <= 0 ? model : model.WithBoundaries(boundaries);
    }

    /// <summary>Median of the triangles' longest edge lengths; 0 for fewer than 12 triangles.</summary>
    public double VoidDistance()
    {
        // Uses all slots, inactive ones included. Fewer than 12 slots returns 0, and AutoTrim then
        // does nothing.
        int n = active.Length;
        if (n < 12) { return 0; }
        var longest = new double[n];
        for (int t = 0; t < n; t++)
        {
            double max = 0;
            for (int k = 0; k < 3; k++)
            {
                int a = triangles[(t * 3) + k], b = triangles[(t * 3) + ((k + 1) % 3)];
                double dx = xs[a] - xs[b], dy = ys[a] - ys[b];
                // Squared lengths, so the square root is taken only once at the end.
                max = Math.Max(max, (dx * dx) + (dy * dy));
            }
            longest[t] = max;
        }
        Array.Sort(longest);
        // The median is element n/2 of the sorted squared lengths: with 12 triangles that is the
        // seventh smallest.
        return Math.Sqrt(longest[n / 2]);
    }

    /// <summary>Peel large border triangles whose corners all lie far from their centroid.</summary>
    private void AutoTrim()
    {
        // Computed once before peeling starts, so it does not change as triangles are removed.
        double voidDistance = VoidDistance();
        if (voidDistance <= 0) { return; }
        // limit is a squared distance. IsVoid also compares the area with it, so, for example, a
        // void distance of 10 needs an area over 100.
        double limit = voidDistance * voidDistance;

        var queue = new Queue<int>();
        // Starts from every triangle on the hull or next to an inactive one, since only border
        // triangles may be peeled.
        for (int t = 0; t < active.Length; t++)
        {
            if (OnBorder(t)) { queue.Enqueue(t); }
        }
        int removed = 0;
        while (queue.Count > 0)
        {
            int t = queue.Dequeue();
            // A triangle can be queued more than once. Inactive and non-void ones are skipped when
            // dequeued.
            if (!active[t] || !IsVoid(t)) { continue; }
            active[t] = false;
            removed++;
            for (int k = 0; k < 3; k++)
            {
                int h = halfedges[(t * 3) + k];
                // Removing t exposes its active neighbours as new border triangles, so they are
                // queued for testing too.
                if (h >= 0 && active[h / 3]) { queue.Enqueue(h / 3); }
            }
        }
        // The grid and statistics are rebuilt only when something was removed.
        if (removed > 0)
        {
            AutoTrimmed = removed;
            BuildGrid();
            Statistics = ComputeStatistics();
        }

        bool IsVoid(int t)
        {
            int a = triangles[t * 3], b = triangles[(t * 3) + 1], c = triangles[(t * 3) + 2];
            double cx = (xs[a] + xs[b] + xs[c]) / 3;
            double cy = (ys[a] + ys[b] + ys[c]) / 3;
            // A triangle is kept if any corner lies within the void distance of its centroid.
            if (Math.Min(Dist2(a), Math.Min(Dist2(b), Dist2(c))) <= limit) { return false; }
            double area = Math.Abs(((xs[b] - xs[a]) * (ys[c] - ys[a])) - ((xs[c] - xs[a]) * (ys[b] - ys[a]))) / 2;
            // Otherwise it is a void only if its area is also above the squared void distance.
            return area > limit;

            double Dist2(int v) => ((xs[v] - cx) * (xs[v] - cx)) + ((ys[v] - cy) * (ys[v] - cy));
        }
    }

    /// <summary>Peel border triangles with a too-long border edge or a too-sharp corner.</summary>
    private void TrimBorder(TinBuildOptions options)
    {
        // Like AutoTrim, peeling works inward from the current border, one triangle at a time.
        var queue = new Queue<int>();
        for (int t = 0; t < active.Length; t++)
        {
            if (OnBorder(t)) { queue.Enqueue(t); }
        }
        // Squared, to compare with squared edge lengths.
        double maxLen2 = options.MaxEdgeLength * options.MaxEdgeLength;
        // The option is given in degrees and converted to radians for MinAngle.
        double minAngle = options.MinBorderAngle * Math.PI / 180;
        while (queue.Count > 0)
        {
            int t = queue.Dequeue();
            if (!active[t]) { continue; }
            bool drop = false;
            for (int k = 0; k < 3 && !drop; k++)
            {
                int h = halfedges[(t * 3) + k];
                // Only border edges, on the hull or next to an inactive triangle, are tested for
                // length.
                if ((h < 0 || !active[h / 3]) && options.MaxEdgeLength > 0)
                {
                    int a = triangles[(t * 3) + k], b = triangles[(t * 3) + ((k + 1) % 3)];
                    double dx = xs[a] - xs[b], dy = ys[a] - ys[b];
                    drop = (dx * dx) + (dy * dy) > maxLen2;
                }
            }
            // The angle test applies to any queued triangle, so it reaches inward only through
            // triangles peeled before.
            if (!drop && minAngle > 0)
            {
                drop = MinAngle(t) < minAngle;
            }
            if (drop)
            {
                active[t] = false;
                // Neighbours of a dropped triangle become border and are queued.
                for (int k = 0; k < 3; k++)
                {
                    int h = halfedges[(t * 3) + k];
                    if (h >= 0 && active[h / 3]) { queue.Enqueue(h / 3); }
                }
            }
        }
        // Rebuilt even when nothing was dropped.
        BuildGrid();
        Statistics = ComputeStatistics();
    }

    /// <summary>
    /// True when any edge lies on the hull or borders an inactive triangle.
    /// </summary>
    private bool OnBorder(int t)
    {
        for (int k = 0; k < 3; k++)
        {
            int h = halfedges[(t * 3) + k];
            if (h < 0 || !active[h / 3]) { return true; }
        }
        return false;
    }

    /// <summary>
    /// Smallest interior angle, in radians, over the three corners.
    /// </summary>
    private double MinAngle(int t)
    {
        int a = triangles[t * 3], b = triangles[(t * 3) + 1], c = triangles[(t * 3) + 2];
        return Math.Min(CornerAngle(a, b, c), Math.Min(CornerAngle(b, c, a), CornerAngle(c, a, b)));
    }

    private double CornerAngle(int corner, int b, int c)
    {
        double ux = xs[b] - xs[corner], uy = ys[b] - ys[corner];
        double vx = xs[c] - xs[corner], vy = ys[c] - ys[corner];
        // atan2 of the cross and dot products gives the unsigned corner angle in [0, π] without
        // dividing; u = (1, 0) and v = (0, 1) give π/2.
        return Math.Abs(Math.Atan2((ux * vy) - (uy * vx), (ux * vx) + (uy * vy)));
    }

    public bool DeleteTriangleAt(double x, double y)
    {
        // World coordinates are shifted to local ones. A point off the surface deletes nothing.
        int t = Locate(x - originX, y - originY);
        if (t < 0) { return false; }
        // The slot stays in the arrays, so neighbours now see a border across its edges.
        active[t] = false;
        // Cached gradients depend on the active set, so they are cleared before the next query.
        ClearGradients();
        BuildGrid();
        Statistics = ComputeStatistics();
        return true;
    }

    public bool SwapEdge(double x1, double y1, double x2, double y2)
    {
        // Each end snaps to the nearest corner of the triangle containing it, so both points must
        // lie on the surface.
        int a = NearestVertex(x1 - originX, y1 - originY);
        int b = NearestVertex(x2 - originX, y2 - originY);
        if (a < 0 || b < 0 || a == b) { return false; }
        // Linear scan over all half-edges for the directed edge a to b in an active triangle. Only
        // that direction is matched, so the order of the two points matters.
        for (int e = 0; e < triangles.Length; e++)
        {
            int t = e / 3;
            if (active[t] && triangles[e] == a && triangles[(t * 3) + ((e + 1) % 3)] == b)
            {
                int twin = halfedges[e];
                // A hull edge, or one next to an inactive triangle, has no second triangle to flip
                // with.
                if (twin < 0 || !active[twin / 3]) { return false; }
                return Flip(e, twin);
            }
        }
        return false;
    }

    private bool Flip(int e, int twin)
    {
        // t0 and t1 are the first half-edges of the two triangles. p0 and p1 are the corners
        // opposite the shared edge pa to pb.
        int t0 = e - (e % 3);
        int t1 = twin - (twin % 3);
        int ePrev = t0 + ((e + 2) % 3);
        int eNext = t0 + ((e + 1) % 3);
        int twinPrev = t1 + ((twin + 2) % 3);
        int p0 = triangles[ePrev];
        int pa = triangles[e];
        int pb = triangles[eNext];
        int p1 = triangles[twinPrev];
        // Breakline edges are never flipped.
        if (creaseEdges != null && creaseEdges[e]) { return false; }
        // Both new triangles must be counter-clockwise; otherwise the quad is not convex.
        if (Delaunay.Orient(xs[p0], ys[p0], xs[pa], ys[pa], xs[p1], ys[p1]) <= 0 || Delaunay.Orient(xs[p1], ys[p1], xs[pb], ys[pb], xs[p0], ys[p0]) <= 0)
        {
            return false;   // the quad is not convex
        }

        // Rewritten in place: t0 becomes (p1, pb, p0) and t1 becomes (p0, pa, p1). Slots e and
        // twin take the outer edges that were at twinPrev and ePrev, and ePrev and twinPrev become
        // the new diagonal p0 to p1.
        triangles[e] = p1;
        triangles[twin] = p0;
        int outerTwinPrev = halfedges[twinPrev];
        int outerEPrev = halfedges[ePrev];
        if (creaseEdges != null)
        {
            creaseEdges[e] = creaseEdges[twinPrev];
            creaseEdges[twin] = creaseEdges[ePrev];
            // The new diagonal is not a breakline, since a flagged edge was refused above.
            creaseEdges[ePrev] = creaseEdges[twinPrev] = false;
        }
        Link(e, outerTwinPrev);
        Link(twin, outerEPrev);
        Link(ePrev, twinPrev);
        // A flip changes the slopes around four vertices, the grid cells and the surface area, so
        // all three are renewed.
        ClearGradients();
        BuildGrid();
        Statistics = ComputeStatistics();
        return true;
    }

    /// <summary>
    /// Sets both directions of a twin pair. A -1 twin marks a hull edge and leaves nothing else to
    /// set.
    /// </summary>
    private void Link(int e, int twin)
    {
        halfedges[e] = twin;
        if (twin >= 0) { halfedges[twin] = e; }
    }

    private int NearestVertex(double x, double y)
    {
        // Looks only at the three corners of the containing triangle, and returns -1 off the
        // surface.
        int t = Locate(x, y);
        if (t < 0) { return -1; }
        int best = -1;
        double bestD = double.PositiveInfinity;
        for (int k = 0; k < 3; k++)
        {
            int v = triangles[(t * 3) + k];
            double d = ((xs[v] - x) * (xs[v] - x)) + ((ys[v] - y) * (ys[v] - y));
            if (d < bestD) { bestD = d; best = v; }
        }
        return best;
    }

    private void BuildGrid()
    {
        // Only active triangles are counted and indexed, but the bounding box below spans every
        // point.
        int count = active.Count(a => a);
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
        for (int p = 0; p < xs.Length; p++)
        {
            minX = Math.Min(minX, xs[p]);
            maxX = Math.Max(maxX, xs[p]);
            minY = Math.Min(minY, ys[p]);
            maxY = Math.Max(maxY, ys[p]);
        }
        // With no active triangle, one zero entry in cellStart keeps cellStart[cell + 1] reads
        // valid, and gridCols = 0 marks the grid empty.
        if (count == 0 || !double.IsFinite(minX))
        {
            gridCols = gridRows = 0;
            cellStart = new int[1];
            cellTriangles = [];
            return;
        }

        gridMinX = minX;
        gridMinY = minY;
        double w = Math.Max(maxX - minX, 1e-9);
        double h = Math.Max(maxY - minY, 1e-9);
        // The target is about two triangles per cell.
        int target = Math.Max(1, count / 2);
        // For example, 1000 active triangles over a 100 by 50 box give a target of 500 and a cell
        // of sqrt(5000 / 500) ≈ 3.16.
        cellSize = Math.Max(Math.Sqrt(w * h / target), 1e-9);
        // One extra column and row so the maximum coordinate still falls inside the grid.
        gridCols = Math.Max(1, (int)Math.Ceiling(w / cellSize) + 1);
        gridRows = Math.Max(1, (int)Math.Ceiling(h / cellSize) + 1);
        var start = new int[(gridCols * gridRows) + 1];
        // CSR in two passes: pass 0 counts triangles per cell and turns the counts into offsets,
        // then pass 1 writes the triangle ids.
        for (int pass = 0; pass < 2; pass++)
        {
            // In pass 1, fill starts as a copy of the offsets stored at the end of pass 0 and
            // moves forward as each cell fills.
            int[]? fill = pass == 1 ? (int[])cellStart.Clone() : null;
            for (int t = 0; t < active.Length; t++)
            {
                if (!active[t]) { continue; }
                var (c0, r0, c1, r1) = CellRange(t);
                for (int r = r0; r <= r1; r++)
                {
                    for (int c = c0; c <= c1; c++)
                    {
                        int cell = (r * gridCols) + c;
                        // Counting into cell + 1 makes the running sum give each cell's start
                        // offset, with the total in the last entry.
                        if (pass == 0) { start[cell + 1]++; }
                        else { cellTriangles[fill![cell]++] = t; }
                    }
                }
            }
            if (pass == 0)
            {
                for (int i = 1; i < start.Length; i++) { start[i] += start[i - 1]; }
                cellStart = start;
                cellTriangles = new int[start[^1]];
            }
        }
    }

    private (int C0, int R0, int C1, int R1) CellRange(int t)
    {
        int a = triangles[t * 3], b = triangles[(t * 3) + 1], c = triangles[(t * 3) + 2];
        double minX = Math.Min(xs[a], Math.Min(xs[b], xs[c]));
        double maxX = Math.Max(xs[a], Math.Max(xs[b], xs[c]));
        double minY = Math.Min(ys[a], Math.Min(ys[b], ys[c]));
        double maxY = Math.Max(ys[a], Math.Max(ys[b], ys[c]));
        return (Col(minX), Row(minY), Col(maxX), Row(maxY));
    }

    /// <summary>
    /// Clamping keeps range scans inside the grid for coordinates beyond its edges.
    /// </summary>
    private int Col(double x) => Math.Clamp((int)((x - gridMinX) / cellSize), 0, gridCols - 1);

    private int Row(double y) => Math.Clamp((int)((y - gridMinY) / cellSize), 0, gridRows - 1);

    /// <summary>The active triangle containing a local-coordinate point, or -1.</summary>
    private int Locate(double x, double y)
    {
        if (gridCols == 0) { return -1; }
        // Unlike Col and Row, no clamping here, so points outside the grid return -1 instead of
        // searching an edge cell.
        int c = (int)((x - gridMinX) / cellSize);
        int r = (int)((y - gridMinY) / cellSize);
        if (c < 0 || r < 0 || c >= gridCols || r >= gridRows) { return -1; }
        int cell = (r * gridCols) + c;
        // The point's cell lists every triangle whose bounding box covers it, so scanning it
        // suffices.
        for (int i = cellStart[cell]; i < cellStart[cell + 1]; i++)
        {
            int t = cellTriangles[i];
            // A point on a shared edge belongs to whichever triangle is listed first.
            if (Contains(t, x, y)) { return t; }
        }
        return -1;
    }

    private bool Contains(int t, double x, double y)
    {
        int a = triangles[t * 3], b = triangles[(t * 3) + 1], c = triangles[(t * 3) + 2];
        // With counter-clockwise corners, a point is inside when it lies left of all three edges,
        // with a tolerance of about 1e-9 units of distance.
        return EdgeSide(a, b, x, y) >= -1e-9 && EdgeSide(b, c, x, y) >= -1e-9 && EdgeSide(c, a, x, y) >= -1e-9;
    }

    private double EdgeSide(int a, int b, double x, double y)
    {
        double len = Math.Sqrt(((xs[b] - xs[a]) * (xs[b] - xs[a])) + ((ys[b] - ys[a]) * (ys[b] - ys[a])));
        // Signed distance from the line a to b, positive on the left. The 1e-300 floor avoids
        // dividing by zero for a zero-length edge.
        return (((xs[b] - xs[a]) * (y - ys[a])) - ((ys[b] - ys[a]) * (x - xs[a]))) / Math.Max(len, 1e-300);
    }

    public int TriangleAt(double x, double y) => Locate(x - originX, y - originY);

    public double ElevationAt(double x, double y)
    {
        // Off the surface the result is NaN, not an extrapolated value.
        double lx = x - originX, ly = y - originY;
        int t = Locate(lx, ly);
        return t >= 0 ? Interpolate(t, lx, ly) : double.NaN;
    }

    private double Interpolate(int t, double x, double y)
    {
        int a = triangles[t * 3], b = triangles[(t * 3) + 1], c = triangles[(t * 3) + 2];
        double det = ((ys[b] - ys[c]) * (xs[a] - xs[c])) + ((xs[c] - xs[b]) * (ys[a] - ys[c]));
        // For a zero-area triangle, the plain average of the three elevations.
        if (Math.Abs(det) < 1e-300) { return (zs[a] + zs[b] + zs[c]) / 3; }
        // wa and wb are barycentric weights and the third is 1 - wa - wb; at corner a, wa = 1 and
        // the result is zs[a].
        double wa = (((ys[b] - ys[c]) * (x - xs[c])) + ((xs[c] - xs[b]) * (y - ys[c]))) / det;
        double wb = (((ys[c] - ys[a]) * (x - xs[c])) + ((xs[a] - xs[c]) * (y - ys[c]))) / det;
        return (wa * zs[a]) + (wb * zs[b]) + ((1 - wa - wb) * zs[c]);
    }

    /// <summary>dz/dx and dz/dy of a triangle's plane; (0, 0) for a degenerate triangle.</summary>
    public (double, double) Gradient(int t)
    {
        int a = triangles[t * 3], b = triangles[(t * 3) + 1], c = triangles[(t * 3) + 2];
        double ux = xs[b] - xs[a], uy = ys[b] - ys[a], uz = zs[b] - zs[a];
        double vx = xs[c] - xs[a], vy = ys[c] - ys[a], vz = zs[c] - zs[a];
        // The plane normal is the cross product of two edge vectors, and dz/dx = -nx/nz. For z =
        // 2x, u = (1, 0, 2) and v = (0, 1, 0) give n = (-2, 0, 1), so the gradient is (2, 0).
        double nx = (uy * vz) - (uz * vy);
        double ny = (uz * vx) - (ux * vz);
        double nz = (ux * vy) - (uy * vx);
        // nz near zero means a zero-area or vertical triangle, which gets a flat gradient.
        return Math.Abs(nz) < 1e-300 ? (0, 0) : (-nx / nz, -ny / nz);
    }

    public SlopeInfo? SlopeAt(double x, double y)
    {
        int t = TriangleAt(x, y);
        return t >= 0 ? SlopeOf(t) : null;
    }

    public SlopeInfo SlopeOf(int t)
    {
        var (gx, gy) = Gradient(t);
        // Slope is rise over run, the length of the gradient. The direction is the angle of the
        // negative gradient, pointing downhill, in radians from +x.
        return new SlopeInfo(Math.Sqrt((gx * gx) + (gy * gy)), Math.Atan2(-gy, -gx));
    }

    /// <summary>Samples along a polyline at every vertex and every crossing with a triangle edge.</summary>
    public IReadOnlyList<ProfileSample> Profile(IReadOnlyList<(double, double)> line)
    {
        var samples = new List<ProfileSample>();
        // Station is the running plan distance along the whole polyline, in local units.
        double station = 0;
        for (int i = 0; i + 1 < line.Count; i++)
        {
            double x1 = line[i].Item1 - originX, y1 = line[i].Item2 - originY;
            double x2 = line[i + 1].Item1 - originX, y2 = line[i + 1].Item2 - originY;
            double len = Math.Sqrt(((x2 - x1) * (x2 - x1)) + ((y2 - y1) * (y2 - y1)));
            // Both ends of every leg are always sampled, even where no triangle edge is crossed.
            var cuts = new List<double> { 0, 1 };
            if (gridCols > 0 && len > 0)
            {
                var visited = new HashSet<int>();
                int c0 = Col(Math.Min(x1, x2)), r0 = Row(Math.Min(y1, y2));
                int c1 = Col(Math.Max(x1, x2)), r1 = Row(Math.Max(y1, y2));
                for (int r = r0; r <= r1; r++)
                {
                    for (int c = c0; c <= c1; c++)
                    {
                        if (!CellNearLine(x1, y1, x2, y2, c, r)) { continue; }
                        int cell = (r * gridCols) + c;
                        for (int j = cellStart[cell]; j < cellStart[cell + 1]; j++)
                        {
                            int t = cellTriangles[j];
                            if (!visited.Add(t)) { continue; }
                            for (int k = 0; k < 3; k++)
                            {
                                int a = triangles[(t * 3) + k], b = triangles[(t * 3) + ((k + 1) % 3)];
                                // Unlike TraceSegment, crossings at the very ends of a leg are
                                // kept here; the de-duplication below removes repeats.
                                if (SegmentParameter(x1, y1, x2, y2, xs[a], ys[a], xs[b], ys[b]) is double s) { cuts.Add(s); }
                            }
                        }
                    }
                }
            }

            cuts.Sort();
            double last = double.NegativeInfinity;
            foreach (double s in cuts)
            {
                // Parameters closer than 1e-12 count as one sample.
                if (s - last < 1e-12) { continue; }
                if (i > 0 && s == 0) { continue; }     // shared with the previous leg's end
                last = s;
                double px = x1 + ((x2 - x1) * s), py = y1 + ((y2 - y1) * s);
                int t = Locate(px, py);
                // Points off the surface still become samples, with NaN elevation, so the station
                // sequence has no gaps.
                samples.Add(new ProfileSample(station + (len * s), px + originX, py + originY, t < 0 ? double.NaN : Interpolate(t, px, py)));
            }
            // The whole leg length is added even where part of the leg lies off the surface.
            station += len;
        }
        return samples;
    }

    private bool CellNearLine(double x1, double y1, double x2, double y2, int col, int row)
    {
        // minX to maxX spans two cells, so cx below is the centre of cell (col, row).
        double minX = gridMinX + ((col - 0.5) * cellSize);
        double minY = gridMinY + ((row - 0.5) * cellSize);
        double maxX = minX + (2 * cellSize);
        double maxY = minY + (2 * cellSize);
        double cx = (minX + maxX) / 2;
        double cy = (minY + maxY) / 2;
        double dx = x2 - x1, dy = y2 - y1;
        double len = Math.Sqrt((dx * dx) + (dy * dy));
        if (len < 1e-12) { return true; }
        // Perpendicular distance from the cell centre to the infinite line through the segment;
        // the bounding-box loops of the callers bound the ends.
        double dist = Math.Abs(((cx - x1) * dy) - ((cy - y1) * dx)) / len;
        // 1.5 cells is more than the half-diagonal of a cell (about 0.71 cells), so no cell the
        // line passes through is skipped.
        return dist <= cellSize * 1.5;
    }

    /// <summary>Parameter along segment a-b where it meets segment c-d, or null if they do not meet.</summary>
    private static double? SegmentParameter(double ax, double ay, double bx, double by, double cx, double cy, double dx, double dy)
    {
        double rx = bx - ax, ry = by - ay;
        double sx = dx - cx, sy = dy - cy;
        double den = (rx * sy) - (ry * sx);
        // Parallel or collinear segments count as not meeting.
        if (Math.Abs(den) < 1e-300) { return null; }
        double t = (((cx - ax) * sy) - ((cy - ay) * sx)) / den;
        double u = (((cx - ax) * ry) - ((cy - ay) * rx)) / den;
        // t must lie within [0, 1]. u gets a 1e-12 slack so that passing exactly through a
        // triangle vertex still counts.
        if (!(t >= 0 && t <= 1 && u >= -1e-12 && u <= 1.000000000001)) { return null; }
        return t;
    }

    /// <summary>Interior vertices lower than all their neighbours, lowest first.</summary>
    public IReadOnlyList<SurfacePoint> LowestPoints(int max = 100)
    {
        // A vertex qualifies only if it is used by an active triangle, is not on the border, and
        // is strictly lower than every neighbour.
        int n = xs.Length;
        var lowestNeighbour = new double[n];
        var used = new bool[n];
        var border = new bool[n];
        Array.Fill(lowestNeighbour, double.PositiveInfinity);
        for (int t = 0; t < active.Length; t++)
        {
            if (!active[t]) { continue; }
            for (int k = 0; k < 3; k++)
            {
                int a = triangles[(t * 3) + k], b = triangles[(t * 3) + ((k + 1) % 3)];
                used[a] = true;
                // Both ends are updated, so an edge seen from only one triangle, as on the hull,
                // still reaches both vertices.
                lowestNeighbour[a] = Math.Min(lowestNeighbour[a], zs[b]);
                lowestNeighbour[b] = Math.Min(lowestNeighbour[b], zs[a]);
                int h = halfedges[(t * 3) + k];
                // Both ends of a border edge are marked, so pits on the surface's edge are
                // excluded.
                if (h < 0 || !active[h / 3]) { border[a] = border[b] = true; }
            }
        }
        // Ties fail the strict comparison, so flat low areas yield no point. Results are sorted
        // ascending and capped at max.
        return [.. Enumerable.Range(0, n).Where(v => used[v] && !border[v] && zs[v] < lowestNeighbour[v]).OrderBy(v => zs[v]).Take(max).Select(Point)];
    }

    public void ForEachTriangle(Action<SurfacePoint, SurfacePoint, SurfacePoint> visit, (double, double, double, double)? area = null)
    {
        // The box is in world coordinates. It is used only when the grid has cells; otherwise
        // every active triangle is visited.
        if (area is { } box && gridCols > 0)
        {
            var (minX, minY, maxX, maxY) = box;
            var visited = new HashSet<int>();
            // Visits each active triangle registered in the box's cells once. Cells are coarse, so
            // triangles just outside the box can be visited too.
            for (int r = Row(minY - originY); r <= Row(maxY - originY); r++)
            {
                for (int c = Col(minX - originX); c <= Col(maxX - originX); c++)
                {
                    int cell = (r * gridCols) + c;
                    for (int i = cellStart[cell]; i < cellStart[cell + 1]; i++)
                    {
                        int t = cellTriangles[i];
                        if (visited.Add(t)) { visit(Vertex(t, 0), Vertex(t, 1), Vertex(t, 2)); }
                    }
                }
            }
            return;
        }
        // Without a box, every active triangle is visited in slot order.
        for (int t = 0; t < active.Length; t++)
        {
            if (active[t]) { visit(Vertex(t, 0), Vertex(t, 1), Vertex(t, 2)); }
        }
    }

    public IEnumerable<(SurfacePoint, SurfacePoint)> BorderEdges()
    {
        // Each edge on the hull or next to an inactive triangle is yielded once, in world
        // coordinates and in the triangle's counter-clockwise direction.
        for (int t = 0; t < active.Length; t++)
        {
            if (!active[t]) { continue; }
            for (int k = 0; k < 3; k++)
            {
                int h = halfedges[(t * 3) + k];
                if (h >= 0 && active[h / 3]) { continue; }
                // The edge runs from corner k to corner k+1, as halfedges indexes it.
                yield return (Vertex(t, k), Vertex(t, (k + 1) % 3));
            }
        }
    }

    /// <summary>
    /// Counts all slots. Callers must check the flag that Triangle returns.
    /// </summary>
    long ITriangleMesh.TriangleSlots => active.Length;

    long ITriangleMesh.VertexSlots => xs.Length;

    bool ITriangleMesh.Triangle(long t, out long a, out long b, out long c)
    {
        // The corner indices are filled in even for an inactive slot, and the return value tells
        // which it is.
        int i = (int)t;
        a = triangles[i * 3];
        b = triangles[(i * 3) + 1];
        c = triangles[(i * 3) + 2];
        return active[i];
    }

    SurfacePoint ITriangleMesh.VertexAt(long v) => Point((int)v);

    long ITriangleMesh.Neighbor(long t, int k) => Neighbor((int)t, k);

    (double Gx, double Gy) ITriangleMesh.VertexGradient(long v)
    {
        // Checks once without the lock and again inside it, so only one thread builds the arrays.
        if (vertexGx == null)
        {
            lock (gate)
            {
                if (vertexGx == null) { BuildVertexGradients(); }
            }
        }
        return (vertexGx![v], vertexGy![v]);
    }

    /// <summary>Area-weighted average of the gradients of the triangles around each vertex.</summary>
    private void BuildVertexGradients()
    {
        // Each active triangle adds its gradient, weighted by area, to its three corners, and the
        // sums are then divided by the total weight.
        int n = xs.Length;
        var gx = new double[n];
        var gy = new double[n];
        var weight = new double[n];
        for (int t = 0; t < active.Length; t++)
        {
            if (!active[t]) { continue; }
            int a = triangles[t * 3], b = triangles[(t * 3) + 1], c = triangles[(t * 3) + 2];
            double area = Math.Abs(((xs[b] - xs[a]) * (ys[c] - ys[a])) - ((ys[b] - ys[a]) * (xs[c] - xs[a]))) / 2;
            // Zero-area triangles add nothing. Their Gradient would be (0, 0) anyway.
            if (area <= 0) { continue; }
            var (tgx, tgy) = Gradient(t);
            ReadOnlySpan<int> corners = [a, b, c];
            foreach (int v in corners)
            {
                gx[v] += tgx * area;
                gy[v] += tgy * area;
                weight[v] += area;
            }
        }
        // A vertex that touches no weighted triangle keeps (0, 0).
        for (int v = 0; v < n; v++)
        {
            if (weight[v] > 0)
            {
                gx[v] /= weight[v];
                gy[v] /= weight[v];
            }
        }
        // gy is stored before gx, because VertexGradient checks only vertexGx: by the time gx is
        // visible, gy is already set.
        vertexGy = gy;
        vertexGx = gx;
    }

    private void ClearGradients()
    {
        // All three caches are derived from triangles, halfedges and active, so any edit to these
        // must clear them.
        vertexGx = null;
        vertexGy = null;
        creaseGradients = null;
    }

    public List<SegmentChainer.Chain> BorderLoops()
    {
        // Border edges are keyed by vertex index with -1 as the second key part, so chaining joins
        // them by index, while the carried points are world coordinates.
        var segments = new List<(SegmentChainer.Key, SegmentChainer.Key, (double, double), (double, double))>();
        for (int t = 0; t < active.Length; t++)
        {
            if (!active[t]) { continue; }
            for (int k = 0; k < 3; k++)
            {
                int h = halfedges[(t * 3) + k];
                if (h >= 0 && active[h / 3]) { continue; }
                int a = triangles[(t * 3) + k], b = triangles[(t * 3) + ((k + 1) % 3)];
                // Each edge keeps the counter-clockwise direction of its triangle, from corner k
                // to corner k+1.
                segments.Add((new SegmentChainer.Key(a, -1L), new SegmentChainer.Key(b, -1L), (xs[a] + originX, ys[a] + originY), (xs[b] + originX, ys[b] + originY)));
            }
        }
        return SegmentChainer.Join(segments);
    }

    private SurfaceStatistics ComputeStatistics()
    {
        // Only vertices used by an active triangle count, so statistics ignore points left by
        // trimming or deletion.
        var used = new bool[xs.Length];
        double planArea = 0, surfaceArea = 0;
        int triangleCount = 0;
        for (int t = 0; t < active.Length; t++)
        {
            if (!active[t]) { continue; }
            triangleCount++;
            int a = triangles[t * 3], b = triangles[(t * 3) + 1], c = triangles[(t * 3) + 2];
            used[a] = used[b] = used[c] = true;
            double ux = xs[b] - xs[a], uy = ys[b] - ys[a], uz = zs[b] - zs[a];
            double vx = xs[c] - xs[a], vy = ys[c] - ys[a], vz = zs[c] - zs[a];
            // nz is twice the signed plan area, and the length of the full normal is twice the 3D
            // area.
            double nz = (ux * vy) - (uy * vx);
            double nx = (uy * vz) - (uz * vy);
            double ny = (uz * vx) - (ux * vz);
            planArea += Math.Abs(nz) / 2;
            // Surface area is at least the plan area, and equal only where the triangles are flat.
            surfaceArea += Math.Sqrt((nx * nx) + (ny * ny) + (nz * nz)) / 2;
        }

        double minZ = double.PositiveInfinity, maxZ = double.NegativeInfinity, sumZ = 0;
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
        int pointCount = 0;
        // Elevation range, mean and extent come from used vertices only. The extent is shifted
        // back to world coordinates below.
        for (int v = 0; v < used.Length; v++)
        {
            if (!used[v]) { continue; }
            pointCount++;
            minZ = Math.Min(minZ, zs[v]);
            maxZ = Math.Max(maxZ, zs[v]);
            sumZ += zs[v];
            minX = Math.Min(minX, xs[v]);
            maxX = Math.Max(maxX, xs[v]);
            minY = Math.Min(minY, ys[v]);
            maxY = Math.Max(maxY, ys[v]);
        }
        if (pointCount != 0)
        {
            return new SurfaceStatistics(pointCount, triangleCount, minZ, maxZ, sumZ / pointCount, planArea, surfaceArea, minX + originX, minY + originY, maxX + originX, maxY + originY);
        }
        // No used vertex gives zero counts and areas, with NaN for elevations and extent.
        return new SurfaceStatistics(0, 0, double.NaN, double.NaN, double.NaN, 0, 0, double.NaN, double.NaN, double.NaN, double.NaN);
    }

    /// <summary>Grid over the first <c>count</c> points for nearest-point queries.</summary>
    private sealed class SpatialIndex
    {
        /// <summary>
        /// The lists are shared with the caller, and later appends to them never enter this index.
        /// </summary>
        private readonly List<double> xs;
        private readonly List<double> ys;
        private readonly int count;
        private readonly double minX;
        private readonly double minY;
        private readonly double cell;
        private readonly int cols;
        private readonly int rows;
        private readonly int[] start;
        private readonly int[] items;

        /// <summary>
        /// Builds a CSR grid over the first count points, counting per cell first and then filling.
        /// </summary>
        public SpatialIndex(List<double> xs, List<double> ys, int count)
        {
            this.xs = xs;
            this.ys = ys;
            this.count = count;
            double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
            minX = minY = double.PositiveInfinity;
            for (int p = 0; p < count; p++)
            {
                minX = Math.Min(minX, xs[p]);
                maxX = Math.Max(maxX, xs[p]);
                minY = Math.Min(minY, ys[p]);
                maxY = Math.Max(maxY, ys[p]);
            }
            double w = Math.Max(maxX - minX, 1e-9);
            double h = Math.Max(maxY - minY, 1e-9);
            // The cell is about one point per cell, but never smaller than the longer side over
            // 4000, which caps the grid at about 4000 cells along that side.
            cell = Math.Max(Math.Sqrt(w * h / Math.Max(1, count)), Math.Max(w, h) / 4000);
            cols = (int)(w / cell) + 1;
            rows = (int)(h / cell) + 1;
            // Multiplied in long, so the product cannot overflow before the array is sized.
            start = new int[((long)cols * rows) + 1];
            for (int p = 0; p < count; p++)
            {
                // Counting into cell + 1 makes the running sum below give each cell's start
                // offset.
                start[Cell(xs[p], ys[p]) + 1]++;
            }
            for (int i = 1; i < start.Length; i++)
            {
                start[i] += start[i - 1];
            }
            items = new int[count];
            // A copy of the offsets, used as a write cursor per cell.
            var fill = (int[])start.Clone();
            for (int p = 0; p < count; p++)
            {
                items[fill[Cell(xs[p], ys[p])]++] = p;
            }
        }

        private int Col(double x) => Math.Clamp((int)((x - minX) / cell), 0, cols - 1);

        private int Row(double y) => Math.Clamp((int)((y - minY) / cell), 0, rows - 1);

        private int Cell(double x, double y) => (Row(y) * cols) + Col(x);

        /// <summary>Index of the nearest point, searching outward ring by ring.</summary>
        public int Nearest(double x, double y)
        {
            // Searches square rings of cells outward from the query's cell.
            int best = -1;
            double bestD = double.PositiveInfinity;
            int c0 = Col(x);
            int r0 = Row(y);
            // Ring 0 is the query's own cell. Max(cols, rows) rings cover the whole grid from any
            // start cell.
            for (int ring = 0; ring <= Math.Max(cols, rows); ring++)
            {
                for (int r = r0 - ring; r <= r0 + ring; r++)
                {
                    if (r < 0 || r >= rows) { continue; }
                    int step = r == r0 - ring || r == r0 + ring ? 1 : 2 * ring;    // inner rows: only the two end cells
                    for (int c = c0 - ring; c <= c0 + ring; c += Math.Max(1, step))
                    {
                        if (c < 0 || c >= cols) { continue; }
                        int cellIndex = (r * cols) + c;
                        for (int i = start[cellIndex]; i < start[cellIndex + 1]; i++)
                        {
                            int p = items[i];
                            double d = ((xs[p] - x) * (xs[p] - x)) + ((ys[p] - y) * (ys[p] - y));
                            if (d < bestD) { bestD = d; best = p; }
                        }
                    }
                }
                // Any point in a later ring is at least ring cells away, so once the best squared
                // distance is within that, no closer point can remain.
                if (best >= 0 && bestD <= (double)ring * ring * cell * cell) { break; }
            }
            // With points indexed, this returns 0 when no better point was found. With none, it
            // returns -1.
            return best >= 0 || count <= 0 ? best : 0;
        }
    }

    /// <summary>
    /// S is the parameter along the traced segment (0 at its start, 1 at its end), and Triangle is
    /// the active triangle the point was found in.
    /// </summary>
    private readonly record struct CrossingHit(double S, double X, double Y, int Triangle);
}
