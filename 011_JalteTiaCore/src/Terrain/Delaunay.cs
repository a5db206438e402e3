/*
 * Builds a Delaunay triangulation of a 2D point set incrementally, storing it as flat arrays of
 * triangle vertex indices and paired half-edges. The constructor sizes every buffer from the point
 * count and runs Update, which picks a small seed triangle near the middle of the bounding box and
 * orders all points by squared distance from its circumcenter. Each point is then inserted outside
 * the current convex hull, a doubly linked ring in next/prev with an angle-bucketed hash for
 * finding a start vertex. New triangles are fanned onto the visible hull edges, and Legalize flips
 * edges until the local Delaunay condition holds.
 */
using System;

namespace JalteTia.Core.Terrain;

public sealed class Delaunay
{
    /// <summary>
    /// Coordinates are kept by reference, with point i at (x[i], y[i]); the constructor rejects
    /// arrays of different lengths.
    /// </summary>
    private readonly double[] x;
    private readonly double[] y;
    /// <summary>
    /// Three vertex indices per triangle, so half-edge id h lies in the triangle that starts at h -
    /// h % 3 and runs from triangles[h] to the next vertex of that triangle.
    /// </summary>
    private int[] triangles;
    /// <summary>
    /// For each half-edge, this holds the id of the opposite half-edge in the neighbouring
    /// triangle, or -1 when the edge lies on the convex hull.
    /// </summary>
    private int[] halfedges;
    /// <summary>
    /// Count of used entries in triangles and halfedges; AddTriangle grows it by 3.
    /// </summary>
    private int trianglesLen;
    /// <summary>
    /// For a vertex on the hull, this holds the id of the hull half-edge that leaves it; Legalize
    /// and the insertion walks keep it current.
    /// </summary>
    private readonly int[] inQueue;
    /// <summary>
    /// Together with prev, this forms the hull as a circular ring of point indices; next[v] == v
    /// marks v as removed from the hull.
    /// </summary>
    private readonly int[] next;
    private readonly int[] prev;
    /// <summary>
    /// Buckets hull vertices by pseudo-angle around (cx, cy); -1 marks an empty bucket, and stale
    /// entries are skipped by checking next.
    /// </summary>
    private readonly int[] hull;
    private readonly int hashSize;
    private int hullStart;
    /// <summary>
    /// Circumcenter of the seed triangle, used as the centre for HashKey.
    /// </summary>
    private double cx;
    private double cy;
    /// <summary>
    /// Stack of half-edges still to check in Legalize; pushes beyond its 1024 entries are dropped.
    /// </summary>
    private readonly int[] edgeStack = new int[1024];

    public Delaunay(double[] x, double[] y)
    {
        if (x.Length != y.Length) throw new ArgumentException($"Expected the same length of {nameof(x)} and {nameof(y)}");

        this.x = x;
        this.y = y;

        int n = x.Length;
        // A triangulation of n points has at most 2n - 5 triangles, so n = 4 gives 3 triangles and
        // 9 slots; for n < 3 the value clamps to 0.
        int maxTriangles = Math.Max(2 * n - 5, 0);
        triangles = new int[maxTriangles * 3];
        halfedges = new int[maxTriangles * 3];
        // With n = 10, sqrt gives 3.16, so there are 4 hash buckets.
        hashSize = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(n)));
        inQueue = new int[n];
        next = new int[n];
        prev = new int[n];
        hull = new int[hashSize];

        // Update fills the buffers, and trianglesLen then gives the trimmed length; collinear or
        // too-small input leaves both arrays empty.
        Update();

        // trim arrays to their actual length
        Array.Resize(ref triangles, trianglesLen);
        Array.Resize(ref halfedges, trianglesLen);
    }

    public int[] Triangles => triangles;
    public int[] Halfedges => halfedges;
    /// <summary>
    /// Counts points left out because they nearly duplicate the previous point or because no hull
    /// edge was found visible from them.
    /// </summary>
    public int Skipped { get; private set; } = 0;
    public bool Collinear { get; private set; } = false;

    void Update()
    {
        int n = x.Length;
        // Fewer than three points cannot form a triangle.
        if (n < 3)
        {
            Collinear = true;
            return;
        }

        double minX = double.PositiveInfinity, minY = double.PositiveInfinity, maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
        for (int i = 0; i < n; i++)
        {
            minX = Math.Min(minX, x[i]);
            minY = Math.Min(minY, y[i]);
            maxX = Math.Max(maxX, x[i]);
            maxY = Math.Max(maxY, y[i]);
        }
        double cx = (minX + maxX) / 2; // center of the bounding box
        double cy = (minY + maxY) / 2;

        int i0 = 0;
        double minDist = double.PositiveInfinity;

        // pick a seed point close to the center
        for (int i = 0; i < n; i++)
        {
            // Dist returns the squared distance, which is enough for choosing a minimum.
            double d = Dist(cx, cy, x[i], y[i]);
            if (d < minDist)
            {
                i0 = i;
                minDist = d;
            }
        }
        double i0x = x[i0], i0y = y[i0];

        int i1 = -1;
        minDist = double.PositiveInfinity;

        // find the point closest to the seed
        for (int i = 0; i < n; i++)
        {
            if (i == i0) continue;
            double d = Dist(i0x, i0y, x[i], y[i]);
            // d > 0 excludes points that coincide exactly with the seed.
            if (d < minDist && d > 0)
            {
                i1 = i;
                minDist = d;
            }
        }

        int i2 = -1;
        double minRadius = double.PositiveInfinity;

        // find the third point which forms the smallest circumcircle with the first two
        if (i1 >= 0)
        {
            for (int i = 0; i < n; i++)
            {
                if (i == i0 || i == i1) continue;
                // The squared circumradius is infinite when the three points are collinear, so
                // such a point can never become i2.
                double r = Circumradius(i0x, i0y, x[i1], y[i1], x[i], y[i]);
                if (r < minRadius)
                {
                    i2 = i;
                    minRadius = r;
                }
            }
        }

        // degenerate case (collinear points)
        if (i1 == -1 || i2 == -1 || double.IsInfinity(minRadius))
        {
            // If every candidate was collinear or coincident, no seed triangle exists and nothing
            // is triangulated.
            Collinear = true;
            return;
        }

        // The seed is made counter-clockwise, since Orient is positive for counter-clockwise
        // triples; the later visibility tests depend on that winding.
        if (Orient(i0x, i0y, x[i1], y[i1], x[i2], y[i2]) < 0.0)
        {
            (i2, i1) = (i1, i2);
        }
        (cx, cy) = Circumcenter(i0x, i0y, x[i1], y[i1], x[i2], y[i2]);

        // The sort orders point indices by squared distance from the seed circumcenter, so each
        // new point lies outside the hull built so far.
        var dists = new int[n];
        var dists_ = new double[n];

        for (int i = 0; i < n; i++)
        {
            dists[i] = i;
            dists_[i] = Dist(x[i], y[i], cx, cy);
        }
        Array.Sort(dists_, dists);

        Array.Fill(hull, -1);
        this.cx = cx; this.cy = cy;
        hullStart = i0;
        // Links the seed vertices into the ring i0 → i1 → i2 → i0.
        next[i2] = prev[i1] = i0;
        next[i0] = prev[i2] = i1;
        next[i1] = prev[i0] = i2;

        // These are the half-edge ids 0, 1 and 2 that the AddTriangle call below gives to i0→i1,
        // i1→i2 and i2→i0.
        inQueue[i0] = 0;
        inQueue[i1] = 1;
        inQueue[i2] = 2;

        hull[HashKey(i0x, i0y)] = i0;
        hull[HashKey(x[i1], y[i1])] = i1;
        hull[HashKey(x[i2], y[i2])] = i2;

        AddTriangle(i0, i1, i2, -1, -1, -1);

        (double xp, double yp) = (double.NaN, double.NaN);
        Work.WorkItem? longWork = Work.LongWork.Current;
        for (int k = 0; k < dists.Length; k++)
        {
            // Cancellation and progress are checked every 16384 points, with progress mapped onto
            // 0.2 to 1.0; for example k = n/2 reports 0.6.
            if (longWork != null && (k & 0x3FFF) == 0)
            {
                longWork.ThrowIfCancelled();
                longWork.Report(0.2 + 0.8 * k / dists.Length);
            }
            int i = dists[k];
            double px = x[i];
            double py = y[i];

            // skip near-duplicate points
            if (k > 0 && Math.Abs(px - xp) <= 1e-9 && Math.Abs(py - yp) <= 1e-9)
            {
                // Only the previously processed point in sorted order is compared, within 1e-9 on
                // each axis.
                Skipped += 1; continue;
            }
            (xp, yp) = (px, py);

            // skip seed triangle points
            if (i == i0 || i == i1 || i == i2) continue;

            // find a visible edge on the convex hull using edge hash
            int start = 0;
            int key = HashKey(px, py);
            // Probes buckets forward from the point's own bucket until one holds a vertex still on
            // the hull.
            for (int j = 0; j < hashSize; j++)
            {
                start = hull[(key + j) % hashSize];
                if (start != -1 && start != next[start]) break;
            }

            start = prev[start];
            int e = start;
            // Looks for a hull edge e → next[e] with the point strictly on its clockwise side,
            // meaning the point can see it; after a full lap with none found, e becomes -1.
            while (!(Orient(x[e], y[e], x[next[e]], y[next[e]], px, py) < 0.0))
            {
                e = next[e];
                if (e == start)
                {
                    e = -1;
                    break;
                }
            }
            if (e == -1)
            {
                Skipped += 1;
                continue; // likely a near-duplicate point; skip it
            }

            // add the first triangle from the point
            int t = AddTriangle(e, i, next[e], -1, -1, inQueue[e]);

            // recursively flip triangles from the point until they satisfy the Delaunay condition
            inQueue[i] = Legalize(t + 2);
            // The first new triangle is (e, i, next[e]), with its third half-edge paired to e's
            // old hull edge. Legalize returns the half-edge that now leaves i on the hull, and e's
            // hull edge becomes t, running e → i.
            inQueue[e] = t; // keep track of boundary triangles on the hull

            // walk forward through the hull, adding more triangles and flipping recursively
            int q = next[e];
            // Each further visible edge q → next[q] gets a triangle paired to i's current hull
            // edge, and q then leaves the hull.
            while (Orient(x[q], y[q], x[next[q]], y[next[q]], px, py) < 0.0)
            {
                int nq = next[q];
                t = AddTriangle(q, i, nq, inQueue[i], -1, inQueue[q]);
                inQueue[i] = Legalize(t + 2);
                next[q] = q; // mark as removed
                q = nq;
            }

            // A backward walk is only needed when the first edge tested was visible, because when
            // the scan moved past start the earlier edges were already found not visible.
            if (e == start)
            {
                // walk backward from the other side, adding more triangles and flipping
                while (Orient(x[prev[e]], y[prev[e]], x[e], y[e], px, py) < 0.0)
                {
                    t = AddTriangle(prev[e], i, e, -1, inQueue[e], inQueue[prev[e]]);
                    Legalize(t + 2);
                    inQueue[prev[e]] = t;
                    next[e] = e; // mark as removed
                    e = prev[e];
                }
            }

            // update the hull indices
            hullStart = prev[i] = e;
            next[e] = prev[q] = i;
            next[i] = q;

            // save the two new edges in the hash table
            hull[HashKey(px, py)] = i;
            // Refreshes the buckets of the two vertices whose hull edges changed.
            hull[HashKey(x[e], y[e])] = e;
        }
    }

    int HashKey(double x, double y)
    {
        double dx = x - cx;
        double dy = y - cy;

        double p = dx / (Math.Abs(dx) + Math.Abs(dy));
        // p runs over [-1, 1] and a over [0, 1) as the angle turns; for example dx = 1, dy = 0
        // gives a = 0.5, and dx = 0, dy = 1 gives a = 0.75. A point at the centre yields NaN,
        // which is mapped to bucket 0.
        double a = ((dy > 0 ? 3 - p : 1 + p) / 4); // [0..1]
        if (double.IsNaN(a)) a = 0;
        return (int)(Math.Floor(a * hashSize) % hashSize);
    }

    int Legalize(int a)
    {
        int i = 0;
        int ar;

        // recursion eliminated with a fixed-size stack
        while (true)
        {
            int b = halfedges[a];

            // For a = 7, a0 = 6, ar = 6 (the half-edge before a) and al = 8 (the half-edge after
            // a).
            int a0 = a - a % 3;
            ar = a0 + (a + 2) % 3;

            if (b == -1)
            { // convex hull edge
                if (i == 0) break;
                a = edgeStack[--i];
                continue;
            }

            int b0 = b - b % 3;
            int al = a0 + (a + 1) % 3;
            int bl = b0 + (b + 2) % 3;

            // Here pr → pl is the shared edge, p0 is the vertex opposite it in a's triangle, and
            // p1 is the vertex opposite it in b's triangle.
            int p0 = triangles[ar];
            int pr = triangles[a];
            int pl = triangles[al];
            int p1 = triangles[bl];

            // When p1 lies inside the circumcircle of pr, pl and p0, the shared edge is swapped so
            // that it joins p0 and p1.
            bool illegal = InCircle(
                x[pr], y[pr],
                x[pl], y[pl],
                x[p0], y[p0],
                x[p1], y[p1]);

            if (illegal)
            {
                triangles[a] = p1;
                triangles[b] = p0;

                int hbl = halfedges[bl];

                // edge swapped on the other side of the hull (rare); fix the halfedge reference
                if (hbl == -1)
                {
                    // A hull vertex whose hull half-edge was bl must now point to a; it is found
                    // by walking prev from hullStart.
                    int e = hullStart;
                    do
                    {
                        if (inQueue[e] == bl)
                        {
                            inQueue[e] = a;
                            break;
                        }
                        e = prev[e];
                    } while (e != hullStart);
                }
                // After the swap, the four outer half-edges are re-paired with their new owners.
                Link(a, hbl);
                Link(b, halfedges[ar]);
                Link(ar, bl);

                int br = b0 + (b + 1) % 3;

                // don't worry about hitting the cap: it can only happen on extremely degenerate input
                if (i < edgeStack.Length)
                {
                    edgeStack[i++] = br;
                }
            }
            else
            {
                if (i == 0) break;
                a = edgeStack[--i];
            }
        }
        return ar;
    }

    /// <summary>
    /// Pairs both directions; -1 marks a hull edge and leaves nothing to back-link.
    /// </summary>
    void Link(int a, int b)
    {
        halfedges[a] = b;
        if (b != -1) halfedges[b] = a;
    }
    // add a new triangle given vertex indices and adjacent half-edge ids
    int AddTriangle(int i0, int i1, int i2, int a, int b, int c)
    {
        // Appends at trianglesLen and needs room in the buffers sized by the constructor.
        int t = trianglesLen;

        triangles[t] = i0;
        triangles[t + 1] = i1;
        triangles[t + 2] = i2;

        Link(t, a);
        Link(t + 1, b);
        Link(t + 2, c);

        trianglesLen += 3;

        return t;
    }
    static double Dist(double ax, double ay, double bx, double by)
    {
        double dx = ax - bx;
        double dy = ay - by;
        return dx * dx + dy * dy;
    }

    /// <summary>Signed orientation (~2× signed area) of the triangle (ax,ay), (bx,by), (cx,cy): positive when counter-clockwise, negative when clockwise and zero when collinear. A float computation is filtered on its forward rounding error bound, and points that fall inside that bound are re-evaluated with decimal arithmetic, so the sign stays reliable for nearly collinear point triples.</summary>
    public static double Orient(double ax, double ay, double bx, double by, double cx, double cy)
    {
        double dbx = bx - ax, dby = by - ay;
        double dcx = cx - ax, dcy = cy - ay;
        double term1 = dbx * dcy;
        double term2 = dby * dcx;
        double det = term1 - term2;
        // The error filter is relative to the size of the two products; a result within it is
        // recomputed in decimal, and the conversion to decimal throws OverflowException when the
        // values are out of decimal range.
        double bound = (Math.Abs(term1) + Math.Abs(term2)) * 1e-14;
        if (Math.Abs(det) > bound) return det;
        try
        {
            decimal ddbx = (decimal)bx - (decimal)ax, ddby = (decimal)by - (decimal)ay;
            decimal ddcx = (decimal)cx - (decimal)ax, ddcy = (decimal)cy - (decimal)ay;
            return (double)(ddbx * ddcy - ddby * ddcx);
        }
        catch (OverflowException)
        {
            return det;
        }
    }

    /// <summary>
    /// Returns true when (px, py) lies strictly inside the circumcircle of a, b and c taken
    /// counter-clockwise. Results within the magnitude-scaled tolerance count as not inside, so
    /// nearly cocircular points trigger no flip.
    /// </summary>
    internal static bool InCircle(double ax, double ay,
                                double bx, double by,
                                double cx, double cy,
                                double px, double py)
    {
        double dx = ax - px;
        double dy = ay - py;
        double ex = bx - px;
        double ey = by - py;
        double fx = cx - px;
        double fy = cy - py;

        double ap = dx * dx + dy * dy;
        double bp = ex * ex + ey * ey;
        double cp = fx * fx + fy * fy;

        double det = dx * (ey * cp - bp * fy)
                   - dy * (ex * cp - bp * fx)
                   + ap * (ex * fy - ey * fx);

        double magnitude = Math.Abs(ap) + Math.Abs(bp) + Math.Abs(cp);
        return det > magnitude * magnitude * 1e-13;
    }
    static double Circumradius(double ax, double ay,
                               double bx, double by,
                               double cx, double cy)
    {
        double dx = bx - ax;
        double dy = by - ay;
        double ex = cx - ax;
        double fy = cy - ay;

        double p = dx * dx + dy * dy;
        double q = ex * ex + fy * fy;

        // For a = (0,0), b = (2,0) and c = (0,2): d = 0.125, x = y = 1, and r = 2, which is the
        // squared radius. Collinear points give a division by zero, and the non-finite result
        // becomes infinity.
        double d = 0.5 / (dx * fy - dy * ex);
        double x = (fy * p - dy * q) * d;
        double y = (dx * q - ex * p) * d;
        double r = x * x + y * y;
        return double.IsFinite(r) ? r : double.PositiveInfinity;
    }
    static (double x, double y) Circumcenter(double ax, double ay,
                                             double bx, double by,
                                             double cx, double cy)
    {
        double dx = bx - ax;
        double dy = by - ay;
        double ex = cx - ax;
        double fy = cy - ay;

        double p = dx * dx + dy * dy;
        double q = ex * ex + fy * fy;

        double d = 0.5 / (dx * fy - dy * ex);
        // This uses the same formula as Circumradius, offset by a, so the example there gives the
        // centre (1, 1).
        double x = ax + (fy * p - dy * q) * d;
        double y = ay + (dx * q - ex * p) * d;

        return (x, y);
    }
}
