/*
 * Computes cut and fill volumes and areas between terrain surfaces, and between a surface and a
 * flat datum. Prismoidal intersects each base triangle with the comparison triangles near it,
 * clips the overlap at the line where the two planes meet, and integrates the plane difference
 * exactly. Grid samples both surfaces at cell centres instead. SectionAreas and AverageEndArea
 * work on cross-sections: first areas per section, then volumes between consecutive stations with
 * running totals. Platform ear-clips a polygon into a flat PlaneSurface that can serve as a
 * comparison surface, and the parallel methods merge per-worker partial sums under one lock.
 */
using System.Collections.Concurrent;

namespace JalteTia.Core.Terrain;

/// <summary>Volume / cut-and-fill computation from surface models.</summary>
public static class VolumeCalculator
{
    /// <summary>Formal PVx: prismoidal of each base triangle against the comparison surface,
    /// boundary triangles trimmed (Sutherland–Hodgman).</summary>
    public static VolumeResult Prismoidal(ISurfaceModel baseSurface, ISurfaceModel comparison,
        CancellationToken cancel = default)
    {
        // The triangles are copied into a list so the parallel loop can index them by range; an
        // empty base surface yields an all-zero result.
        var tris = new List<(SurfacePoint a, SurfacePoint b, SurfacePoint c)>();
        baseSurface.ForEachTriangle((a, b, c) => tris.Add((a, b, c)));
        if (tris.Count == 0) return new VolumeResult(0, 0, 0, 0, 0);

        object sync = new();
        double cutVol = 0, fillVol = 0, cutArea = 0, fillArea = 0, baseArea = 0;

        // Ranges hold up to 2048 triangle indices each. Cancelling the token stops the loop with
        // an OperationCanceledException instead of returning partial totals.
        Parallel.ForEach(
            Partitioner.Create(0, tris.Count, 2048),
            new ParallelOptions { CancellationToken = cancel },
            range =>
            {
                double cv = 0, fv = 0, ca = 0, fa = 0, ba = 0;
                // The candidate list is reused across triangles and cleared before each query, so
                // each partition allocates it only once.
                List<(SurfacePoint a, SurfacePoint b, SurfacePoint c)> local = new();
                for (int ti = range.Item1; ti < range.Item2; ti++)
                {
                    var (a, b, c) = tris[ti];
                    double minX = Math.Min(a.X, Math.Min(b.X, c.X)), minY = Math.Min(a.Y, Math.Min(b.Y, c.Y));
                    double maxX = Math.Max(a.X, Math.Max(b.X, c.X)), maxY = Math.Max(a.Y, Math.Max(b.Y, c.Y));
                    local.Clear();
                    // Only comparison triangles reported for the base triangle's bounding box are
                    // considered; any that do not really overlap drop out at the clipping step.
                    comparison.ForEachTriangle((A, B, C) => local.Add((A, B, C)), (minX, minY, maxX, maxY));
                    // All geometry for this triangle is shifted so vertex a is the origin, which
                    // keeps coordinate magnitudes small in the cross products.
                    double ox = a.X, oy = a.Y;
                    foreach (var (A, B, C) in local)
                    {
                        var poly = new List<(double X, double Y)>(3)
                        {
                            (a.X - ox, a.Y - oy), (b.X - ox, b.Y - oy), (c.X - ox, c.Y - oy),
                        };
                        var clip = new List<(double X, double Y)>(3)
                        {
                            (A.X - ox, A.Y - oy), (B.X - ox, B.Y - oy), (C.X - ox, C.Y - oy),
                        };
                        var clipped = ClipAgainstTriangle(poly, clip);
                        // Fewer than three vertices means the two triangles share no area.
                        if (clipped.Count < 3) continue;
                        var pb = PlaneCoeffs(a, b, c, ox, oy);
                        var pc = PlaneCoeffs(A, B, C, ox, oy);
                        // A triangle that is degenerate in plan has no plane, so its overlap
                        // contributes nothing.
                        if (pb is null || pc is null) continue;
                        // The difference plane da*x + db*y + dc gives comparison height minus base
                        // height at any local point; positive means fill.
                        double da = pc.Value.kx - pb.Value.kx;   // comparison - base
                        double db = pc.Value.ky - pb.Value.ky;
                        double dc = pc.Value.b - pb.Value.b;
                        // The overlap is split at the zero line of the difference. The fill side
                        // gives a positive volume, while the cut side gives a negative one, so it
                        // is subtracted: a uniform difference of -0.5 over area 2 returns -1 and
                        // adds 1 to cut.
                        var (fillV, fillA) = PrismVolume(ClipHalfPlane(clipped, da, db, dc, true), da, db, dc);
                        var (cutV, cutA) = PrismVolume(ClipHalfPlane(clipped, da, db, dc, false), da, db, dc);
                        fv += fillV; cv -= cutV; fa += fillA; ca += cutA;
                        // Base area counts only the overlapped parts, not whole base triangles.
                        ba += PolyArea(clipped);
                    }
                }
                // Each partition merges its five partial sums once, under the shared lock.
                lock (sync)
                {
                    cutVol += cv; fillVol += fv; cutArea += ca; fillArea += fa; baseArea += ba;
                }
            });

        return new VolumeResult(cutVol, fillVol, cutArea, fillArea, baseArea);
    }

    /// <summary>PVx to a horizontal datum plane at <paramref name="elevation"/>.</summary>
    public static VolumeResult ToElevation(ISurfaceModel baseSurface, double elevation)
    {
        // Runs sequentially; the lambda adds into these captured locals.
        double cv = 0, fv = 0, ca = 0, fa = 0, ba = 0;
        baseSurface.ForEachTriangle((a, b, c) =>
        {
            double ox = a.X, oy = a.Y;
            // Vertex a becomes the local origin (0, 0), matching the origin passed to PlaneCoeffs.
            var poly = new List<(double X, double Y)> { (0, 0), (b.X - ox, b.Y - oy), (c.X - ox, c.Y - oy) };
            // Plane of triangle (relative coords)
            var pb = PlaneCoeffs(a, b, c, ox, oy);
            if (pb is null) return;
            // Datum plane: z_d = elevation (constant). base plane: z_b = kx*x + ky*y + b2.
            // Difference d = z_d - z_b = -kx*x - ky*y + (elevation - b2)
            double dk = -pb.Value.kx, dkk = -pb.Value.ky, dd = elevation - pb.Value.b;
            // Example: a flat triangle at height 10 with area 3 against elevation 12 gives a
            // constant difference of 2, so fill volume 6 and fill area 3. Unlike Prismoidal, the
            // base area here is the whole triangle.
            var (fillV, fillA) = PrismVolume(ClipHalfPlane(poly, dk, dkk, dd, true), dk, dkk, dd);
            var (cutV, cutA) = PrismVolume(ClipHalfPlane(poly, dk, dkk, dd, false), dk, dkk, dd);
            fv += fillV; cv -= cutV; fa += fillA; ca += cutA; ba += PolyArea(poly);
        });
        return new VolumeResult(cv, fv, ca, fa, ba);
    }

    /// <summary>Grid method over the intersection bounds; cut/fill per cell is the difference at the cell centre.</summary>
    public static VolumeResult Grid(ISurfaceModel baseSurface, ISurfaceModel comparison, double cell)
    {
        var b = baseSurface.Statistics;
        var c = comparison.Statistics;
        // The working window is the overlap of the two surfaces' bounding boxes. If they do not
        // overlap, the width or height goes negative and no cells run.
        double minX = Math.Max(b.MinX, c.MinX), minY = Math.Max(b.MinY, c.MinY);
        double maxX = Math.Min(b.MaxX, c.MaxX), maxY = Math.Min(b.MaxY, c.MaxY);
        // Ceiling adds a partial last column or row. Example: width 10.5 and cell 2 give nx = 6,
        // and the last centre lies at minX + 11, beyond the window, where a surface may return
        // NaN.
        int nx = (int)Math.Ceiling((maxX - minX) / cell);
        int ny = (int)Math.Ceiling((maxY - minY) / cell);
        object sync = new();
        double cutV = 0, fillV = 0, cutA = 0, fillA = 0, coveredArea = 0;
        // Rows run in parallel; each row keeps local sums and merges them once under the lock.
        Parallel.For(0, Math.Max(0, ny), j =>
        {
            double cv = 0, fv = 0, ca = 0, fa = 0, cov = 0;
            for (int i = 0; i < nx; i++)
            {
                double x = minX + (i + 0.5) * cell, y = minY + (j + 0.5) * cell;
                double zb = baseSurface.ElevationAt(x, y);
                double zc = comparison.ElevationAt(x, y);
                // NaN from either surface marks a centre outside it, and the cell is left out of
                // every total.
                if (double.IsNaN(zb) || double.IsNaN(zc)) continue;
                double hCell = zc - zb;
                double a = cell * cell;
                cov += a;
                // The whole cell area goes to fill or cut based only on the centre sample; a zero
                // difference counts as fill area with no volume.
                if (hCell >= 0) { fv += hCell * a; fa += a; }
                else { cv += -hCell * a; ca += a; }
            }
            lock (sync) { cutV += cv; fillV += fv; cutA += ca; fillA += fa; coveredArea += cov; }
        });
        return new VolumeResult(cutV, fillV, cutA, fillA, coveredArea);
    }

    /// <summary>Area above and below each other within one section (trapezoids, split at crossings).</summary>
    public static (double cutArea, double fillArea) SectionAreas(
        IReadOnlyList<(double station, double elev)> ground,
        IReadOnlyList<(double station, double elev)> design)
    {
        if (ground.Count < 2 || design.Count < 2) return (0, 0);
        // Only the station range covered by both lines is measured.
        double s0 = Math.Max(ground[0].station, design[0].station);
        double s1 = Math.Min(ground[^1].station, design[^1].station);
        if (s1 <= s0) return (0, 0);
        // Breakpoints are every vertex of either line inside the range, plus both ends. Between
        // two breakpoints both lines are linear, so each trapezoid is exact.
        var breaks = ground.Select(p => p.station).Concat(design.Select(p => p.station))
            .Where(s => s > s0 && s < s1).Append(s0).Append(s1).Distinct().Order().ToList();
        double cut = 0, fill = 0;
        for (int i = 0; i + 1 < breaks.Count; i++)
        {
            double x0 = breaks[i], x1 = breaks[i + 1];
            // Design minus ground: positive means fill, negative means cut.
            double f(double s) { double g = SampleElev(ground, s), e = SampleElev(design, s); return e - g; }
            double p0 = f(x0), p1 = f(x1);
            // Equal signs, with zero counting as non-negative, allow one trapezoid.
            if (p0 >= 0 == p1 >= 0)
            {
                double a = (p0 + p1) / 2 * (x1 - x0);
                if (a >= 0) fill += a; else cut += -a;
            }
            else
            {
                // On a sign change the zero crossing is interpolated. Example: p0 = 2, p1 = -1 on
                // 0..3 gives t = 2/3, xm = 2, fill 2 and cut 0.5.
                double t = p0 / (p0 - p1);
                double xm = x0 + (x1 - x0) * t;
                double a1 = p0 / 2 * (xm - x0), a2 = p1 / 2 * (x1 - xm);
                foreach (var v in new[] { a1, a2 })
                {
                    if (v >= 0) fill += v; else cut += -v;
                }
            }
        }
        return (cut, fill);
    }

    /// <summary>Average-end-area volumes along an ordered station list.</summary>
    public static List<SectionVolume> AverageEndArea(
        IReadOnlyList<(double station, double cutArea, double fillArea)> sections)
    {
        var list = new List<SectionVolume>();
        double cutAcc = 0, fillAcc = 0;
        // The first section gets zero volume. Each later one gets the average of its area and the
        // previous area times the station gap, so cut areas 4 and 6 twenty apart give 100.
        for (int i = 0; i < sections.Count; i++)
        {
            double cv = 0, fv = 0;
            if (i > 0)
            {
                double len = sections[i].station - sections[i - 1].station;
                cv = (sections[i].cutArea + sections[i - 1].cutArea) / 2 * len;
                fv = (sections[i].fillArea + sections[i - 1].fillArea) / 2 * len;
            }
            // The running totals include the current interval, so the last entry holds the whole
            // volume.
            cutAcc += cv; fillAcc += fv;
            list.Add(new SectionVolume(sections[i].station, sections[i].cutArea, sections[i].fillArea,
                cv, fv, cutAcc, fillAcc));
        }
        return list;
    }

    /// <summary>
    /// Interpolates linearly on the first segment containing s, allowing 1e-12 slack at the ends. A
    /// zero-length segment returns its first elevation.
    /// </summary>
    private static double SampleElev(IReadOnlyList<(double s, double e)> line, double s)
    {
        for (int i = 0; i + 1 < line.Count; i++)
        {
            if (s >= line[i].s - 1e-12 && s <= line[i + 1].s + 1e-12)
            {
                double span = line[i + 1].s - line[i].s;
                double t = span > 0 ? (s - line[i].s) / span : 0;
                return line[i].e + (line[i + 1].e - line[i].e) * t;
            }
        }
        // Outside the line the nearest end elevation is returned, so sampling is clamped.
        return s <= line[0].s ? line[0].e : line[^1].e;
    }

    // ---------------------------------------------------------------- geometry

    /// <summary>Plane through (a,b,c) as z = kx*(x-ox)+ky*(y-oy)+b2. Null if vertical.</summary>
    private static (double kx, double ky, double b)? PlaneCoeffs(
        SurfacePoint a, SurfacePoint b, SurfacePoint c, double ox, double oy)
    {
        // Solves the plane through the three points with Cramer's rule on edge vectors. Example:
        // (0,0,1), (1,0,3), (0,1,2) give kx = 2, ky = 1, b = 1.
        double ax = a.X - ox, ay = a.Y - oy;
        double bx = b.X - ox, by = b.Y - oy;
        double cx = c.X - ox, cy = c.Y - oy;
        // The determinant is twice the signed plan area; near zero the points are collinear in
        // plan and no plane exists.
        double det = (bx - ax) * (cy - ay) - (cx - ax) * (by - ay);
        if (Math.Abs(det) < 1e-18) return null;
        double kx = ((b.Z - a.Z) * (cy - ay) - (c.Z - a.Z) * (by - ay)) / det;
        double ky = ((bx - ax) * (c.Z - a.Z) - (cx - ax) * (b.Z - a.Z)) / det;
        // b is the plane's height at the local origin (ox, oy).
        double b2 = a.Z - kx * ax - ky * ay;
        return (kx, ky, b2);
    }

    /// <summary>Sutherland–Hodgman: clip convex subject polygon against convex clip triangle.</summary>
    private static List<(double X, double Y)> ClipAgainstTriangle(
        List<(double X, double Y)> subject, List<(double X, double Y)> clip)
    {
        // Ensure CCW orientation of the clip polygon.
        if (PolyAreaSigned(clip) < 0) clip.Reverse();
        // Reversing puts the caller's clip list itself in counterclockwise order. Each edge then
        // keeps the subject's part on its left, and the loop stops once nothing is left.
        var output = subject;
        for (int i = 0; i < clip.Count && output.Count > 0; i++)
        {
            var cp1 = clip[i];
            var cp2 = clip[(i + 1) % clip.Count];
            var input = output;
            output = new List<(double X, double Y)>(input.Count + 2);
            for (int j = 0; j < input.Count; j++)
            {
                var cur = input[j];
                var prev = input[(j + input.Count - 1) % input.Count];
                double dCur = SideOf(cur, cp1, cp2);
                double dPrev = SideOf(prev, cp1, cp2);
                if (dCur >= 0)
                {
                    // t = dPrev / (dPrev - dCur) is the fraction along prev→cur where the side
                    // value reaches zero.
                    if (dPrev < 0) output.Add(Intersect(prev, cur, dPrev / (dPrev - dCur)));
                    output.Add(cur);
                }
                else if (dPrev >= 0)
                    output.Add(Intersect(prev, cur, dPrev / (dPrev - dCur)));
            }
        }
        return output;
    }

    /// <summary>
    /// Returns the point at fraction t along a→b.
    /// </summary>
    private static (double X, double Y) Intersect((double X, double Y) a, (double X, double Y) b, double t) =>
        (a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);

    /// <summary>Side of <paramref name="p"/> relative to the directed edge a→b; positive on the left.</summary>
    private static double SideOf((double X, double Y) p, (double X, double Y) a, (double X, double Y) b) =>
        (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);

    /// <summary>
    /// Clips a polygon (local coords) to the half-plane where the difference dfx*x + dfy*y + dfz
    /// is non-negative (<paramref name="positiveSide"/> true) or non-positive (false).
    /// </summary>
    private static List<(double X, double Y)> ClipHalfPlane(
        List<(double X, double Y)> poly, double dfx, double dfy, double dfz, bool positiveSide)
    {
        // This is the same single-edge clipping step as ClipAgainstTriangle, but it uses one
        // linear function. Points with f = 0 are kept on both sides, so zero-difference strips
        // appear in both halves with zero volume.
        double Side((double X, double Y) p)
        {
            double f = dfx * p.X + dfy * p.Y + dfz;
            return positiveSide ? f : -f;
        }
        var clipped = new List<(double X, double Y)>(poly.Count + 2);
        for (int i = 0; i < poly.Count; i++)
        {
            var cur = poly[i];
            var prev = poly[(i + poly.Count - 1) % poly.Count];
            double dCur = Side(cur), dPrev = Side(prev);
            if (dCur >= 0)
            {
                if (dPrev < 0) clipped.Add(Intersect(prev, cur, dPrev / (dPrev - dCur)));
                clipped.Add(cur);
            }
            else if (dPrev >= 0)
                clipped.Add(Intersect(prev, cur, dPrev / (dPrev - dCur)));
        }
        return clipped;
    }

    /// <summary>
    /// Signed volume between the polygon and the difference dfx*x + dfy*y + dfz, with the polygon's area.
    /// Shoelace decomposition: volume = |A| * (dfx*cx + dfy*cy + dfz), with cx, cy the centroid.
    /// </summary>
    private static (double volume, double area) PrismVolume(
        List<(double X, double Y)> poly, double dfx, double dfy, double dfz)
    {
        // Fewer than three vertices means no area.
        if (poly.Count < 3) return (0, 0);
        double A = 0, sx = 0, sy = 0;
        for (int i = 0; i < poly.Count; i++)
        {
            var p = poly[i];
            var q = poly[(i + 1) % poly.Count];
            double cross = p.X * q.Y - q.X * p.Y;
            A += cross;
            sx += (p.X + q.X) * cross;
            sy += (p.Y + q.Y) * cross;
        }
        if (Math.Abs(A) < 1e-18) return (0, 0);
        // The integral of a linear function over a polygon equals the area times its value at the
        // centroid. The sign of A cancels in the centroid, so the volume's sign comes only from
        // the difference. For example, the unit square with difference x gives 0.5.
        double cx = sx / (3 * A), cy = sy / (3 * A);
        double area = Math.Abs(A) / 2;
        return (area * (dfx * cx + dfy * cy + dfz), area);
    }

    /// <summary>
    /// Unsigned shoelace area, independent of vertex order.
    /// </summary>
    private static double PolyArea(List<(double X, double Y)> poly)
    {
        double A = 0;
        for (int i = 0; i < poly.Count; i++)
        {
            var p = poly[i];
            var q = poly[(i + 1) % poly.Count];
            A += p.X * q.Y - q.X * p.Y;
        }
        return Math.Abs(A) / 2;
    }

    /// <summary>
    /// Signed shoelace area; positive for counterclockwise order.
    /// </summary>
    private static double PolyAreaSigned(List<(double X, double Y)> poly)
    {
        double A = 0;
        for (int i = 0; i < poly.Count; i++)
        {
            var p = poly[i];
            var q = poly[(i + 1) % poly.Count];
            A += p.X * q.Y - q.X * p.Y;
        }
        return A / 2;
    }

    // ---------------------------------------------------------------- surface record

    private sealed class PlaneSurface : ISurfaceModel
    {
        /// <summary>
        /// These triangles all carry the same height _z, as Platform builds them.
        /// </summary>
        private readonly List<(SurfacePoint a, SurfacePoint b, SurfacePoint c)> _tris;
        private readonly double _z;

        public PlaneSurface(List<(SurfacePoint, SurfacePoint, SurfacePoint)> tris, double z)
        {
            _tris = tris;
            _z = z;
        }

        public SurfaceStatistics Statistics
        {
            get
            {
                // Statistics are recomputed on every access. Vertices shared between triangles are
                // counted again, three per triangle.
                var xs = _tris.SelectMany(t => new[] { t.a.X, t.b.X, t.c.X }).ToList();
                var ys = _tris.SelectMany(t => new[] { t.a.Y, t.b.Y, t.c.Y }).ToList();
                double sumArea = _tris.Sum(t => Math.Abs(Cross((0, 0),
                    (t.b.X - t.a.X, t.b.Y - t.a.Y), (t.c.X - t.a.X, t.c.Y - t.a.Y))) / 2);
                // Each elevation slot gets _z and both area slots get the plan area sum.
                return new SurfaceStatistics(xs.Count, _tris.Count, _z, _z, _z,
                    sumArea, sumArea, xs.Min(), ys.Min(), xs.Max(), ys.Max());
            }
        }

        public long TriangleCount => _tris.Count;

        /// <summary>
        /// PointInTri needs counterclockwise triangles, which Platform's ears are. The first
        /// containing triangle, edges included, gives _z, and anywhere else gives NaN, which Grid
        /// skips.
        /// </summary>
        public double ElevationAt(double x, double y)
        {
            foreach (var (a, b, c) in _tris)
            {
                if (PointInTri((x - a.X, y - a.Y), (0, 0),
                        (b.X - a.X, b.Y - a.Y), (c.X - a.X, c.Y - a.Y)))
                    return _z;
            }
            return double.NaN;
        }

        /// <summary>
        /// A flat platform has zero slope wherever it has coverage.
        /// </summary>
        public SlopeInfo? SlopeAt(double x, double y) => ElevationAt(x, y) is var z && double.IsNaN(z) ? null : new SlopeInfo(0, 0);

        public IReadOnlyList<ProfileSample> Profile(IReadOnlyList<(double X, double Y)> line) => Array.Empty<ProfileSample>();
        public IReadOnlyList<SurfacePoint> LowestPoints(int max = 100) => Array.Empty<SurfacePoint>();
        public void ForEachTriangle(Action<SurfacePoint, SurfacePoint, SurfacePoint> visit,
            (double MinX, double MinY, double MaxX, double MaxY)? area = null)
        {
            foreach (var (a, b, c) in _tris)
            {
                // Triangles are rejected only when their bounding box misses the window, so the
                // caller may still receive non-intersecting ones.
                if (area is { } w)
                {
                    if (Math.Max(a.X, Math.Max(b.X, c.X)) < w.MinX || Math.Min(a.X, Math.Min(b.X, c.X)) > w.MaxX
                        || Math.Max(a.Y, Math.Max(b.Y, c.Y)) < w.MinY || Math.Min(a.Y, Math.Min(b.Y, c.Y)) > w.MaxY) continue;
                }
                visit(a, b, c);
            }
        }
    }

    /// <summary>Horizontal triangulated platform at elevation <paramref name="elevation"/> over the polygon.</summary>
    public static ISurfaceModel Platform(IReadOnlyList<(double x, double y)> polygon, double elevation)
    {
        // Drop a closing vertex equal to the first; work in coordinates relative to the first vertex.
        var p = polygon.ToList();
        // A closing vertex is dropped only when more than three vertices remain.
        if (p.Count > 3 && Math.Abs(p[0].x - p[^1].x) + Math.Abs(p[0].y - p[^1].y) < 1e-9)
            p.RemoveAt(p.Count - 1);
        double ox = p[0].x, oy = p[0].y;
        var rel = p.Select(q => (X: q.x - ox, Y: q.y - oy)).ToList();
        // The polygon is made counterclockwise so that a positive Cross marks a convex vertex.
        if (PolyAreaSigned(rel) < 0)
        {
            p.Reverse();
            rel.Reverse();
        }

        // Ear-clipping on the CCW simple polygon.
        var idx = Enumerable.Range(0, p.Count).ToList();
        var tris = new List<(SurfacePoint a, SurfacePoint b, SurfacePoint c)>();
        int guard = 0;
        // Each pass removes one vertex or stops. The guard caps passes at n² vertex count.
        while (idx.Count > 3 && guard++ < p.Count * p.Count)
        {
            bool clipped = false;
            for (int i = 0; i < idx.Count; i++)
            {
                int iPrev = (i + idx.Count - 1) % idx.Count;
                int iCur = i;
                int iNext = (i + 1) % idx.Count;
                var a0 = rel[idx[iPrev]]; var b0 = rel[idx[iCur]]; var c0 = rel[idx[iNext]];
                // Reflex and collinear vertices cannot be ears.
                if (Cross(a0, b0, c0) <= 1e-12) continue;
                // A vertex is an ear when no other remaining vertex lies inside or on the
                // candidate triangle.
                bool isEar = !idx.Any(k => k != idx[iPrev] && k != idx[iCur] && k != idx[iNext]
                    && PointInTri(rel[k], a0, b0, c0));
                if (!isEar) continue;
                // Output triangles use the original coordinates, not the shifted ones.
                var A = new SurfacePoint(p[idx[iPrev]].Item1, p[idx[iPrev]].Item2, elevation);
                var B = new SurfacePoint(p[idx[iCur]].Item1, p[idx[iCur]].Item2, elevation);
                var C = new SurfacePoint(p[idx[iNext]].Item1, p[idx[iNext]].Item2, elevation);
                tris.Add((A, B, C));
                idx.RemoveAt(iCur);
                clipped = true;
                break;
            }
            // If a pass finds no ear, clipping stops and the vertices left are not triangulated
            // unless exactly three remain.
            if (!clipped) break;
        }
        // The last three vertices form the final triangle.
        if (idx.Count == 3)
        {
            var a = p[idx[0]]; var b = p[idx[1]]; var c = p[idx[2]];
            tris.Add((new SurfacePoint(a.Item1, a.Item2, elevation),
                      new SurfacePoint(b.Item1, b.Item2, elevation),
                      new SurfacePoint(c.Item1, c.Item2, elevation)));
        }
        return new PlaneSurface(tris, elevation);
    }

    /// <summary>
    /// Twice the signed area of a, b, c; positive when they turn counterclockwise.
    /// </summary>
    private static double Cross((double X, double Y) a, (double X, double Y) b, (double X, double Y) c) =>
        (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);

    private static bool PointInTri((double X, double Y) p, (double X, double Y) a,
        (double X, double Y) b, (double X, double Y) c)
    {
        // A point is inside or on a counterclockwise triangle when it is on the left of all three
        // edges, within 1e-12.
        double d1 = Cross(a, b, p), d2 = Cross(b, c, p), d3 = Cross(c, a, p);
        return d1 >= -1e-12 && d2 >= -1e-12 && d3 >= -1e-12;
    }
}
