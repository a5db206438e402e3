/*
 * Finds XY intersection points of two segments, with lines taken as unbounded and arcs as full
 * circles. Points picks a solver by the pair of types; a line-arc pair always passes the line
 * first, and any other pairing gives an empty list. Each solver returns zero, one or two points,
 * and near-tangent cases within a tolerance collapse to one point.
 */
using System;
using System.Collections.Generic;
using JalteTia.Core.Geometry;

namespace JalteTia.Editor.Geometry;

/// <summary>
/// Segment–segment intersection in the XY plane. Lines are treated as
/// unbounded and arcs as their full circles.
/// </summary>
public static class SegIntersect
{
    public static List<Vector3d> Points(Seg a, Seg b)
    {
        switch (a, b)
        {
            case (LineSeg l1, LineSeg l2): return Ll(l1, l2);
            case (LineSeg l, ArcSeg a2): return La(l, a2);
            case (ArcSeg a1, LineSeg l): return La(l, a1);
            case (ArcSeg a1, ArcSeg a2): return Aa(a1, a2);
            default: return [];
        }
    }

    private static List<Vector3d> Ll(LineSeg a, LineSeg b)
    {
        var d1 = Seg.Flat(a.B - a.A);
        var d2 = Seg.Flat(b.B - b.A);
        var d = Seg.Cross(d1, d2);
        double scale = Math.Sqrt(Seg.Dot2(d1, d1) * Seg.Dot2(d2, d2));
        // Scale is the product of both lengths, so the parallel test is relative: it rejects when
        // the sine of the angle between them falls below 1e-12.
        if (scale < 1e-9 || Math.Abs(d) < 1e-12 * scale) return [];  // zero-length / parallel

        // Solves a.A + t·d1 lying on line b using 2D cross products.
        var t = Seg.Cross(Seg.Flat(b.A - a.A), d2) / d;
        return [a.PointAt(t)];  // unbounded: t may be outside [0, 1]
    }

    private static List<Vector3d> La(LineSeg l, ArcSeg arc)
    {
        var d = Seg.Flat(l.B - l.A);
        var dd = Seg.Dot2(d, d);
        if (dd < 1e-18) return [];
        var m = Seg.Flat(l.A - arc.Center);
        // These are the coefficients of dd·t² + B·t + C = 0, from |m + t·d|² = r².
        double B = 2 * Seg.Dot2(m, d), C = Seg.Dot2(m, m) - arc.Radius * arc.Radius;
        double disc = B * B - 4 * dd * C;
        // The tolerance scales with r² and dd, so the tangent test does not depend on drawing
        // units.
        double eps = 1e-9 * Math.Max(1, arc.Radius * arc.Radius) * dd;
        if (disc < -eps) return [];
        if (disc <= eps) return [l.PointAt(-B / (2 * dd))];
        double sq = Math.Sqrt(disc);
        return [l.PointAt((-B - sq) / (2 * dd)), l.PointAt((-B + sq) / (2 * dd))];
    }

    private static List<Vector3d> Aa(ArcSeg a, ArcSeg b)
    {
        double dx = b.Center.X - a.Center.X, dy = b.Center.Y - a.Center.Y;
        double d = Math.Sqrt(dx * dx + dy * dy);
        // Concentric or coincident circles, circles too far apart, and one circle inside the other
        // all give no points.
        if (d < 1e-9 || d > a.Radius + b.Radius + 1e-9 || d < Math.Abs(a.Radius - b.Radius) - 1e-9) return [];
        // e is the distance from a's center along the center line to the chord midpoint (mx, my),
        // and h is half the chord length.
        double e = (d * d + a.Radius * a.Radius - b.Radius * b.Radius) / (2 * d);
        double hsq = a.Radius * a.Radius - e * e;
        double h = hsq <= 0 ? 0 : Math.Sqrt(hsq);
        double mx = a.Center.X + dx * e / d, my = a.Center.Y + dy * e / d;
        if (h < 1e-9) return [new Vector3d(mx, my, a.Center.Z)];
        return
        [
            new Vector3d(mx - dy * h / d, my + dx * h / d, a.Center.Z),
            new Vector3d(mx + dy * h / d, my - dx * h / d, a.Center.Z),
        ];
    }
}
