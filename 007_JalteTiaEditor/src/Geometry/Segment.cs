using System.Collections.Generic;
using JalteTia.Core.Geometry;

namespace JalteTia.Editor.Geometry;

/// <summary>
/// Planar line/arc primitives for 2D construction. A closed polyline flattens into a loop of these.
/// </summary>
public abstract class Seg
{
    public const double Eps = 1e-9;

    public abstract double Length { get; }
    public abstract Vector3d PointAt(double t);
    public abstract Vector3d TangentAt(double t);

    /// <summary>Parameter of the point of this primitive nearest p.</summary>
    public abstract double ParamOf(Vector3d p);

    /// <summary>
    /// Every parameter at which p may lie on this primitive.
    /// </summary>
    public abstract IEnumerable<double> ParamCandidates(Vector3d p);
    public abstract Seg Sub(double t0, double t1);
    public abstract Seg Reversed();

    /// <summary>Parallel segment at the given signed distance (+ = left of travel direction).</summary>
    public abstract Seg? Offset(double d);

    public Vector3d Start => PointAt(0);
    public Vector3d End => PointAt(1);

    public static double Cross(Vector3d a, Vector3d b) => a.X * b.Y - a.Y * b.X;
    public static double Dot2(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y;
    public static Vector3d Flat(Vector3d v) => new(v.X, v.Y, 0);
    public static double Dist(Vector3d a, Vector3d b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
}

public sealed class LineSeg : Seg
{
    public LineSeg(Vector3d a, Vector3d b) { A = a; B = b; }
    public Vector3d A { get; }
    public Vector3d B { get; }

    public override double Length => Dist(A, B);

    public override Vector3d PointAt(double t) => A + (B - A) * t;

    public override Vector3d TangentAt(double t)
    {
        var d = Flat(B - A);
        double l = Math.Sqrt(Dot2(d, d));
        // A degenerate line still returns a unit direction, +X.
        return l < Eps ? Vector3d.UnitX : d * (1 / l);
    }

    public override double ParamOf(Vector3d p)
    {
        var d = Flat(B - A);
        double l2 = Dot2(d, d);
        // A zero-length line maps every point to parameter 0.
        return l2 < 1e-18 ? 0 : Dot2(Flat(p - A), d) / l2;
    }

    public override IEnumerable<double> ParamCandidates(Vector3d p) => new[] { ParamOf(p) };
    public override Seg Sub(double t0, double t1) => new LineSeg(PointAt(t0), PointAt(t1));
    public override Seg Reversed() => new LineSeg(B, A);
    public override Seg? Offset(double d)
    {
        var t = TangentAt(0);
        // Distance d is scaled along the unit normal, so a negative d shifts right.
        var n = new Vector3d(-t.Y, t.X, 0) * d;          // rotate by +90deg = left of travel
        // A zero-length line has no direction to offset along.
        return Length < Eps ? null : new LineSeg(A + n, B + n);
    }
}

/// <summary>Angles in radians.</summary>
public sealed class ArcSeg : Seg
{
    public ArcSeg(Vector3d center, double radius, double start, double sweep)
    { Center = center; Radius = radius; StartAngle = start; Sweep = sweep; }

    public Vector3d Center { get; }
    public double Radius { get; }
    public double StartAngle { get; }
    public double Sweep { get; }

    /// <summary>
    /// Small tolerance so a sweep computed as slightly under 2π still counts as a full circle.
    /// </summary>
    public bool IsFull => Math.Abs(Sweep) >= Math.PI * 2 - 1e-12;

    /// <summary>
    /// Parameter span of one full turn.
    /// </summary>
    public double Period => Math.PI * 2 / Math.Abs(Sweep);

    public double EndAngle => StartAngle + Sweep;

    public override double Length => Radius * Math.Abs(Sweep);

    public override Vector3d PointAt(double t)
    {
        double a = StartAngle + t * Sweep;
        return new Vector3d(Center.X + Radius * Math.Cos(a), Center.Y + Radius * Math.Sin(a), Center.Z);
    }

    public override Vector3d TangentAt(double t)
    {
        double a = StartAngle + t * Sweep;
        double s = Math.Sign(Sweep);
        return new Vector3d(-Math.Sin(a) * s, Math.Cos(a) * s, 0);
    }

    public double ParamOfAngle(double angle)
    {
        // Measured from StartAngle in the sweep direction, wrapped into one turn.
        double d = (angle - StartAngle) * Math.Sign(Sweep);
        // The remainder keeps the sign of the dividend in C#, so negatives are wrapped up.
        d %= Math.PI * 2;
        if (d < 0) d += Math.PI * 2;
        return d / Math.Abs(Sweep);
    }

    public override double ParamOf(Vector3d p)
    {
        double t = ParamOfAngle(Math.Atan2(p.Y - Center.Y, p.X - Center.X));
        if (IsFull) return t;                       // full circle: any angle is "inside"
        // Past the end, the point is assigned to whichever end is nearer by angle: after the end
        // (t above 1) or before the start (t - Period, negative).
        return (t <= 1 || t - 1 <= Period - t) ? t : t - Period;
    }

    public override IEnumerable<double> ParamCandidates(Vector3d p)
    {
        double a = ParamOfAngle(Math.Atan2(p.Y - Center.Y, p.X - Center.X));
        // A full circle has one candidate; a partial arc also gives the same point one turn
        // earlier.
        return IsFull ? new[] { a } : new[] { a, a - Period };
    }
    public override Seg Sub(double t0, double t1) => new ArcSeg(Center, Radius, StartAngle + t0 * Sweep, (t1 - t0) * Sweep);
    public override Seg Reversed() => new ArcSeg(Center, Radius, EndAngle, -Sweep);
    public override Seg? Offset(double d)
    {
        // Left of travel is inward on a counter-clockwise arc.
        double rOut = Sweep > 0 ? Radius - d : Radius + d;
        // Offsetting inward by the radius or more collapses the arc, giving no result.
        return rOut <= Eps ? null : new ArcSeg(Center, rOut, StartAngle, Sweep);
    }

    /// <summary>
    /// Bulge is tan of a quarter of the sweep; a half circle of sweep π gives bulge 1, negative
    /// when clockwise.
    /// </summary>
    public double Bulge => Math.Tan(Sweep / 4);
}
