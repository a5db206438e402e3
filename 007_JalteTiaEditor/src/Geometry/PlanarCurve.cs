/*
 * Flattens a Line, Arc, Circle or polyline into an ordered list of line and arc segments. It
 * answers queries through a global parameter g, whose integer part picks a segment and whose
 * fraction runs 0..1 along it. From builds the curve, and PointAt, TangentAt, ParamOf,
 * IntersectionParams and Slice all share this segment indexing, so results from one can be passed
 * to another. On a closed curve, IntersectionParams reports the seam as g = 0 rather than g =
 * Count. Parameters below 0 or above Count extrapolate the first or last segment.
 */
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using Arc = JalteTia.Core.Entities.Arc;

namespace JalteTia.Editor.Geometry;

/// <summary>
/// A planar curve treated as one continuous path of line and arc segments.
/// </summary>
public sealed class PlanarCurve
{
    /// <summary>
    /// Segs hands out this list itself, so callers that modify it change this curve.
    /// </summary>
    private readonly List<Seg> _segs;
    private readonly bool _closed;
    private readonly Entity _source;

    private PlanarCurve(Entity source, List<Seg> segs, bool closed)
    {
        _source = source;
        _segs = segs;
        _closed = closed;
    }

    public Entity Source => _source;
    public List<Seg> Segs => _segs;
    public bool Closed => _closed;
    public int Count => _segs.Count;

    // --- Construction ----------------------------------------------------

    public static PlanarCurve? From(Entity e) => From(e, keepZeroLength: false);

    /// <summary>
    /// Returns null for other entity types and for arcs, circles or 2D polylines whose normal is
    /// not +Z. It also returns null for polylines with fewer than two vertices, and when every
    /// polyline piece is zero-length and dropped. 3D polylines skip the normal check.
    /// </summary>
    public static PlanarCurve? From(Entity e, bool keepZeroLength)
    {
        switch (e)
        {
            case Line l:
                return new PlanarCurve(e, new List<Seg>(1) { new LineSeg(l.Start, l.End) }, closed: false);

            case Arc a when PlanarCurve.IsPlanXY(a.Normal):
                return new PlanarCurve(e, new List<Seg>(1)
                {
                    new ArcSeg(a.Center, a.Radius, a.StartAngle, a.Sweep),
                }, closed: false);

            case Circle c when c is not Arc && PlanarCurve.IsPlanXY(c.Normal):
                return new PlanarCurve(e, new List<Seg>(1) { new ArcSeg(c.Center, c.Radius, 0, Math.PI * 2) }, closed: true);

            case Polyline pl when pl.Vertices.Count >= 2:
                if (!pl.Is3D && !PlanarCurve.IsPlanXY(pl.Normal)) return null;
                // The declared Elevation gives the plane of a 2D polyline; a 3D one uses its vertices as stored.
                var segs = new List<Seg>();
                // A closed polyline has one piece per vertex, with the last running from vertex
                // n−1 back to vertex 0 through the modulo. An open one has n−1 pieces.
                int n = pl.Vertices.Count, count = pl.IsClosed ? n : n - 1;
                for (int i = 0; i < count; i++)
                {
                    var v = pl.Vertices[i];
                    var w = pl.Vertices[(i + 1) % n];
                    var u = pl.Is3D ? v.Location : new Vector3d(v.Location.X, v.Location.Y, pl.Elevation);
                    var q = pl.Is3D ? w.Location : new Vector3d(w.Location.X, w.Location.Y, pl.Elevation);
                    if (Seg.Dist(u, q) < 1e-12)          // zero-length piece (bulge on coincident vertices)
                    {
                        // With keepZeroLength each vertex yields exactly one segment, so segment i
                        // starts at vertex i. Otherwise later indices shift down.
                        if (keepZeroLength) segs.Add(new LineSeg(u, q));
                        continue;
                    }
                    // 3D polylines ignore bulges and give only straight pieces.
                    if (pl.Is3D || Bulge.IsStraight(v.Bulge)) segs.Add(new LineSeg(u, q));
                    else
                    {
                        var c = Bulge.Center(u, q, v.Bulge, out double r);
                        // The arc starts at the angle of u around the computed centre and sweeps
                        // by the bulge's angle, so the bulge's sign sets the direction.
                        segs.Add(new ArcSeg(c, r, Math.Atan2(u.Y - c.Y, u.X - c.X), Bulge.SweepAngle(v.Bulge)));
                    }
                }
                return segs.Count == 0 ? null : new PlanarCurve(e, segs, pl.IsClosed);
        }
        return null;
    }

    /// <summary>True when the normal points along +Z.</summary>
    public static bool IsPlanXY(Vector3d n) =>
        Math.Abs(n.X) < 1e-12 && Math.Abs(n.Y) < 1e-12 && n.Z > 0;

    /// <summary>
    /// From never builds an empty list, so both ends exist.
    /// </summary>
    public Vector3d StartPoint => _segs[0].Start;
    public Vector3d EndPoint => _segs[^1].End;

    public double Length => _segs.Sum(s => s.Length);

    // --- Parameter space: segment index + local 0..1 ---------------------

    public Vector3d PointAt(double g)
    {
        (int i, double t) = locate(g);
        return _segs[i].PointAt(t);
    }

    public Vector3d TangentAt(double g)
    {
        (int i, double t) = locate(g);
        return _segs[i].TangentAt(t);
    }

    private (int i, double t) locate(double g)
    {
        // Out-of-range g extrapolates the end segments instead of clamping. With Count = 3, g =
        // 2.5 gives segment 2 at t = 0.5, g = 3.4 gives segment 2 at t = 1.4, and g = −0.2 gives
        // segment 0 at t = −0.2.
        if (g <= 0) return (0, g);
        if (g >= Count) return (Count - 1, g - (Count - 1));
        int i = (int)Math.Floor(g);
        return (i, g - i);
    }

    /// <summary>Nearest point on the curve projected to global parameter.</summary>
    public double ParamOf(Vector3d p)
    {
        double best = 0, bd = double.PositiveInfinity;
        for (int i = 0; i < Count; i++)
        {
            // Each segment's nearest point is clamped to that segment, so the result lies in
            // 0..Count.
            double t = Math.Clamp(_segs[i].ParamOf(p), 0, 1);
            double d = Seg.Dist(_segs[i].PointAt(t), p);
            // A later segment must be closer by more than 1e-12 to win, so ties keep the earlier
            // segment.
            if (d < bd - 1e-12) { bd = d; best = i + t; }
        }
        return best;
    }

    public double DistanceTo(Vector3d p) => Seg.Dist(PointAt(ParamOf(p)), p);

    // --- Intersections ---------------------------------------------------

    /// <summary>Intersection global-parameters of this curve with <paramref name="other"/>.</summary>
    public List<double> IntersectionParams(PlanarCurve other, bool extendOther)
    {
        // Every segment pair is tested. A hit is kept only where it lies within Eps on this
        // curve's segment, and on the other curve's segment or, with extendOther, on its
        // extension.
        var ps = new List<double>();
        for (int i = 0; i < Count; i++)
            for (int j = 0; j < other.Count; j++)
            {
                // Neighbouring segments of the same curve share a joint, which is not a crossing.
                if (ReferenceEquals(this, other) && (Math.Abs(i - j) <= 1 || (Closed && Math.Abs(i - j) == Count - 1))) continue;
                foreach (var h in SegIntersect.Points(_segs[i], other._segs[j]))
                {
                    if (!other.inter(j, h, extendOther)) continue;
                    foreach (double t in _segs[i].ParamCandidates(h))
                    {
                        if (t < -Seg.Eps || t > 1 + Seg.Eps) continue;
                        // The seam of a closed curve is one point with two parameters; count it once.
                        double p = i + Math.Clamp(t, 0, 1);
                        // Values within Eps of one already found are merged by add, and the list
                        // is returned sorted ascending.
                        add(ps, Closed && p >= Count - Seg.Eps ? 0 : p);
                    }
                }
            }
        ps.Sort();
        return ps;
    }

    private bool inter(int j, Vector3d ip, bool extend)
    {
        var seg = _segs[j];
        // This is called on the other curve, so j indexes that curve's segments. An arc point
        // gives two candidates, a and a − Period, so a hit just before an arc's start shows up as
        // a small negative parameter. Extension applies only before segment 0 or after the last
        // segment.
        foreach (double t in seg.ParamCandidates(ip))
        {
            if (t >= -Seg.Eps && t <= 1 + Seg.Eps)
                return true;
            // Only an open curve extends past its ends.
            if (extend && !Closed)
            {
                if ((j == 0 && t < 0) || (j == Count - 1 && t > 1)) return true;
            }
        }
        return false;
    }

    private static void add(List<double> ps, double p)
    {
        // The linear scan keeps the first of any values closer than Eps.
        if (!ps.Exists(q => Math.Abs(q - p) < Seg.Eps)) ps.Add(p);
    }

    /// <summary>
    /// Sub-curve between parameters. Where g1 &lt;= g0 on a closed curve the result runs
    /// through the seam.
    /// </summary>
    public List<Seg> Slice(double g0, double g1)
    {
        // On a closed curve with Count = 4, Slice(3.5, 0.5) joins the last half of segment 3 to
        // the first half of segment 0.
        if (Closed && g1 <= g0)
        {
            var a = slice(g0, Count);
            a.AddRange(slice(0, g1));
            return a;
        }
        return slice(g0, g1);
    }

    private List<Seg> slice(double g0, double g1)
    {
        var r = new List<Seg>();
        // The start index is clamped, so a negative or too-large g0 still begins on a real
        // segment.
        int i0 = (int)Math.Floor(Math.Clamp(g0, 0, Count));
        for (int i = Math.Min(i0, Count - 1); i < Count; i++)
        {
            // a and b are the local bounds within segment i. With g0 = 1.25 and g1 = 2.5, segment
            // 1 gives 0.25..1 and segment 2 gives 0..0.5.
            double a = Math.Max(g0, i) - i;
            double b = Math.Min(g1, i + 1) - i;
            // Only the first and last segments may stretch beyond 0..1, matching the extrapolation
            // in locate.
            if (i == 0 && g0 < 0) a = g0;
            if (i == Count - 1 && g1 > Count) b = g1 - i;
            // Pieces of near-zero span are skipped, so Slice(g, g) on an open curve returns an
            // empty list.
            if (b - a > 1e-12) r.Add(_segs[i].Sub(a, b));
            if (g1 <= i + 1) break;
        }
        return r;
    }
}
