/*
 * An immutable double vector in three components, with value equality from the record struct. The
 * operators build each result component by component. Length, Normalize, distance, dot, cross and
 * Lerp are built from those operators rather than kept as state.
 */
namespace JalteTia.Core.Geometry;

/// <summary>A point or direction in drawing space.</summary>
public readonly record struct Vector3d(double X, double Y, double Z)
{
    /// <summary>
    /// Z is set to 0, so a 2D point lies in the Z = 0 plane.
    /// </summary>
    public Vector3d(double x, double y) : this(x, y, 0) { }

    /// <summary>
    /// default sets every component to 0.
    /// </summary>
    public static Vector3d Zero => default;
    public static Vector3d UnitX => new(1, 0, 0);
    public static Vector3d UnitY => new(0, 1, 0);
    public static Vector3d UnitZ => new(0, 0, 1);

    /// <summary>
    /// No square root is taken. For (3, 4, 0) this is 25, and Length is 5.
    /// </summary>
    public double LengthSquared => X * X + Y * Y + Z * Z;
    public double Length => Math.Sqrt(LengthSquared);

    /// <summary>The unit vector in the same direction; the zero vector stays zero.</summary>
    public Vector3d Normalize()
    {
        double length = Length;
        // A zero length would divide to NaN components, so it returns Zero. A NaN length also
        // fails the > 0 test and gives Zero.
        return length > 0 ? this / length : Zero;
    }

    public double DistanceTo(Vector3d other) => (other - this).Length;

    /// <summary>
    /// Each axis is checked on its own, which tests a box rather than a Euclidean distance. (0, 0,
    /// 0) and (1e-9, 1e-9, 1e-9) are equal at the default tolerance.
    /// </summary>
    public bool IsAlmostEqualTo(Vector3d other, double tolerance = 1e-9) =>
        Math.Abs(X - other.X) <= tolerance && Math.Abs(Y - other.Y) <= tolerance && Math.Abs(Z - other.Z) <= tolerance;

    public static double Distance(Vector3d a, Vector3d b) => (b - a).Length;
    public static double Dot(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    /// <summary>
    /// Right-handed: UnitX crossed with UnitY gives (0·0 − 0·1, 0·0 − 1·0, 1·1 − 0·0), which is
    /// UnitZ.
    /// </summary>
    public static Vector3d Cross(Vector3d a, Vector3d b) =>
        new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    /// <summary>
    /// t = 0 gives a, t = 1 gives b and t = 0.5 gives the midpoint. t is not clamped, so values
    /// outside 0..1 extrapolate.
    /// </summary>
    public static Vector3d Lerp(Vector3d a, Vector3d b, double t) => a + (b - a) * t;

    public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3d operator -(Vector3d a) => new(-a.X, -a.Y, -a.Z);
    public static Vector3d operator *(Vector3d a, double s) => new(a.X * s, a.Y * s, a.Z * s);
    public static Vector3d operator *(double s, Vector3d a) => a * s;
    public static Vector3d operator /(Vector3d a, double s) => new(a.X / s, a.Y / s, a.Z / s);
}
