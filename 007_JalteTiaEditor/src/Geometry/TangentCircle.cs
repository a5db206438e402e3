using System;
using System.Collections.Generic;
using JalteTia.Core.Geometry;

namespace JalteTia.Editor.Geometry;

/// <summary>
/// Fillet center solving for the 2D (Z-flat) case: the circle center of
/// radius r tangent to both entity paths. Offset each path by r on both
/// sides (by type), intersect the offset combinations, and keep the one
/// whose reconstructed contacts lie closest to the user's picks (which
/// disambiguates the candidate solutions).
/// </summary>
public static class TangentCircle
{
    /// <summary>Center of the radius-r circle tangent to both finite entities,
    /// nearest the given picks; null if the radius is too small or no tangent
    /// circle exists.</summary>
    public static Vector3d? Ttr(Seg s1, Vector3d p1, Seg s2, Vector3d p2, double r)
    {
        // A zero or negative radius has no fillet.
        if (r <= 1e-9) return null;
        Vector3d? best = null;
        double bestCost = double.PositiveInfinity;
        foreach (var o1 in Offsets(s1, r))
            foreach (var o2 in Offsets(s2, r))
                foreach (var x in SegIntersect.Points(o1, o2))
                {
                    // Cost = how far this center's contacts are from the picks.
                    double cost = Seg.Dist(Contact(s1, x), p1) + Seg.Dist(Contact(s2, x), p2);
                    // A candidate must beat the best so far by 1e-12, so on a tie the first one
                    // found is kept.
                    if (cost < bestCost - 1e-12) { best = x; bestCost = cost; }
                }
        return best;
    }

    /// <summary>Boundary of the r-inflated region: a same-direction copy
    /// (radius grows by r) and an opposite-direction copy (radius becomes
    /// |radius − r|, omitted when r equals the radius).</summary>
    private static IEnumerable<Seg> Offsets(Seg s, double r)
    {
        if (s is LineSeg l)
        {
            var d = Seg.Flat(l.B - l.A);
            double len = Math.Sqrt(Seg.Dot2(d, d));
            // n is the left unit normal scaled by r. For d = (3, 4) and r = 2, n = (-1.6, 1.2).
            var n = new Vector3d(-d.Y / len * r, d.X / len * r, 0);
            yield return new LineSeg(l.A + n, l.B + n);
            yield return new LineSeg(l.A - n, l.B - n);
        }
        else if (s is ArcSeg arc)
        {
            // Offsets are full circles, so tangency outside the arc's sweep still yields
            // candidates, and the picks decide among them.
            yield return new ArcSeg(arc.Center, arc.Radius + r, 0, 2 * Math.PI);
            // When r equals the radius, the inner offset would shrink to the centre point.
            if (Math.Abs(arc.Radius - r) > 1e-9)
                yield return new ArcSeg(arc.Center, Math.Abs(arc.Radius - r), 0, 2 * Math.PI);
        }
    }

    /// <summary>
    /// The contact is the centre projected onto the circle or line. A centre at the arc centre has
    /// no direction, so the arc start is used.
    /// </summary>
    private static Vector3d Contact(Seg s, Vector3d p) => s switch
    {
        ArcSeg arc => (Math.Sqrt((p.X - arc.Center.X) * (p.X - arc.Center.X)
                                 + (p.Y - arc.Center.Y) * (p.Y - arc.Center.Y)) is var d && !(d < 1e-9))
            ? new Vector3d(arc.Center.X + (p.X - arc.Center.X) / d * arc.Radius,
                           arc.Center.Y + (p.Y - arc.Center.Y) / d * arc.Radius, arc.Center.Z)
            : arc.Start,
        _ => s.PointAt(s.ParamOf(p)),
    };
}
