/*
 * Represents an elliptic arc as Center + U·cos t + V·sin t for t from Start to Start + Sweep,
 * where a negative Sweep runs backwards. FromCircle builds one from a circle lying in the plane of
 * a given normal, and Transform maps the center and axes while keeping the parameters.
 * ContainsParameter tests an angle modulo 2π; GetExtents uses it to keep only the axis extremes
 * that fall on the arc. Tessellate and SplitQuarters split the sweep into equal steps.
 */
namespace JalteTia.Core.Geometry;

public readonly record struct EllipticArc(Vector3d Center, Vector3d U, Vector3d V, double Start, double Sweep)
{
    public const double TwoPi = Math.PI * 2.0;

    public double End => Start + Sweep;

    /// <summary>
    /// A sweep within 1e-12 of a full turn, in either direction, counts as the whole ellipse.
    /// </summary>
    public bool IsFull => Math.Abs(Sweep) >= TwoPi - 1e-12;

    public Vector3d PointAt(double t) => Center + U * Math.Cos(t) + V * Math.Sin(t);

    public Vector3d StartPoint => PointAt(Start);
    public Vector3d EndPoint => PointAt(End);

    public EllipticArc Transform(Matrix3d m) => new(m.Transform(Center), m.TransformVector(U), m.TransformVector(V), Start, Sweep);

    public static EllipticArc FromCircle(Vector3d centerOcs, double radius, double startAngle, double sweep, Vector3d normal)
    {
        Matrix3d frame = Ocs.ToWorld(normal);
        return new EllipticArc(frame.Transform(centerOcs), frame.TransformVector(new Vector3d(radius, 0, 0)), frame.TransformVector(new Vector3d(0, radius, 0)), startAngle, sweep);
    }

    public bool ContainsParameter(double t)
    {
        if (IsFull) return true;
        // lo is the arc's lower end whichever way it sweeps; for example, Start 1 and Sweep -0.5
        // give lo 0.5 and span 0.5.
        double lo = Sweep >= 0 ? Start : Start + Sweep, span = Math.Abs(Sweep);
        double relative = (t - lo) % TwoPi;
        // C# % keeps the sign of t - lo, so a negative remainder is shifted into [0, 2π).
        if (relative < 0) relative += TwoPi;
        return relative <= span + 1e-12;
    }

    public BoundingBox3d GetExtents()
    {
        BoundingBox3d box = BoundingBox3d.Empty.Include(StartPoint).Include(EndPoint);
        double[] u = [U.X, U.Y, U.Z], v = [V.X, V.Y, V.Z];
        for (int axis = 0; axis < 3; axis++)
        {
            if (u[axis] == 0 && v[axis] == 0) continue;
            // An axis coordinate has slope zero at atan2(v, u) and at that angle plus π, where it
            // peaks and dips.
            double t = Math.Atan2(v[axis], u[axis]);
            if (ContainsParameter(t)) box = box.Include(PointAt(t));
            if (ContainsParameter(t + Math.PI)) box = box.Include(PointAt(t + Math.PI));
        }
        return box;
    }

    public IEnumerable<(double Start, double End)> SplitQuarters()
    {
        // Counts quarter turns, rounded up; the 1e-9 stops an exact multiple of π/2 from gaining a
        // piece, so a Sweep of π gives 2.
        int pieces = Math.Max(1, (int)Math.Ceiling(Math.Abs(Sweep) / (Math.PI / 2) - 1e-9));
        double step = Sweep / pieces;
        for (int i = 0; i < pieces; i++) yield return (Start + step * i, Start + step * (i + 1));
    }

    public void Tessellate(List<Vector3d> output, double chordTolerance, bool includeStart = true)
    {
        // Ellipses can be strongly anisotropic (`U`, `V` are its semi-axes, not necessarily
        // equal): a mean-radius sagitta estimate under-tessellates arbitrarily along the
        // semi-major axis, breaking any sag bound for large/long ellipses.
        // Bound the curvature by the largest semi-axis instead; for a
        // circle the two coincide.
        double maxRadius = Math.Max(U.Length, V.Length);
        int segments;
        if (maxRadius <= 0 || chordTolerance <= 0 || chordTolerance >= maxRadius)
        {
            segments = Math.Max(4, (int)Math.Ceiling(Math.Abs(Sweep) / (Math.PI / 8)));
        }
        else
        {
            // Widest angle step whose chord sags at most chordTolerance on a circle of radius
            // maxRadius, since sag = r(1 - cos(step/2)).
            double maxStep = 2 * Math.Acos(1 - chordTolerance / maxRadius);
            segments = (int)Math.Ceiling(Math.Abs(Sweep) / Math.Max(maxStep, 1e-4));
        }

        segments = Math.Clamp(segments, 2, 4096);

        double step = Sweep / segments;
        for (int i = includeStart ? 0 : 1; i <= segments; i++) output.Add(PointAt(Start + step * i));
    }
}
