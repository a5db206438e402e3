// Stands in for the CSMath library that comes with ACadSharp: the point, vector and matrix types 010 uses.
namespace CSMath;

/// <summary>2D point or vector.</summary>
public struct XY : System.IEquatable<XY>
{
    public static readonly XY Zero = new(0, 0);
    public double X;
    public double Y;
    public XY(double x, double y) { X = x; Y = y; }
    public bool Equals(XY other) => X == other.X && Y == other.Y;
    public override bool Equals(object? obj) => obj is XY other && Equals(other);
    public override int GetHashCode() => System.HashCode.Combine(X, Y);
    public static bool operator ==(XY a, XY b) => a.Equals(b);
    public static bool operator !=(XY a, XY b) => !a.Equals(b);
    public override string ToString() => $"{X},{Y}";
}

/// <summary>3D point or vector.</summary>
public struct XYZ : System.IEquatable<XYZ>
{
    public static readonly XYZ Zero = new(0, 0, 0);
    public static readonly XYZ AxisZ = new(0, 0, 1);
    public double X;
    public double Y;
    public double Z;
    public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
    public bool Equals(XYZ other) => X == other.X && Y == other.Y && Z == other.Z;
    public override bool Equals(object? obj) => obj is XYZ other && Equals(other);
    public override int GetHashCode() => System.HashCode.Combine(X, Y, Z);
    public static bool operator ==(XYZ a, XYZ b) => a.Equals(b);
    public static bool operator !=(XYZ a, XYZ b) => !a.Equals(b);
    public static XYZ operator +(XYZ a, XYZ b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static XYZ operator -(XYZ a, XYZ b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static XYZ operator *(XYZ a, double s) => new(a.X * s, a.Y * s, a.Z * s);
    public override string ToString() => $"{X},{Y},{Z}";
}

/// <summary>4x4 matrix, row by row (m00..m33).</summary>
public struct Matrix4
{
    public double M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33;
    public Matrix4(double m00, double m01, double m02, double m03, double m10, double m11, double m12, double m13,
        double m20, double m21, double m22, double m23, double m30, double m31, double m32, double m33)
    {
        M00 = m00; M01 = m01; M02 = m02; M03 = m03; M10 = m10; M11 = m11; M12 = m12; M13 = m13;
        M20 = m20; M21 = m21; M22 = m22; M23 = m23; M30 = m30; M31 = m31; M32 = m32; M33 = m33;
    }
}

/// <summary>An affine transform held as a 4x4 matrix.</summary>
public class Transform
{
    public Transform(Matrix4 matrix) { Matrix = matrix; }
    public Matrix4 Matrix { get; }

    /// <summary>Transforms a point (translation applied).</summary>
    public XYZ ApplyTransform(XYZ p)
    {
        Matrix4 m = Matrix;
        return new XYZ(m.M00 * p.X + m.M01 * p.Y + m.M02 * p.Z + m.M03,
            m.M10 * p.X + m.M11 * p.Y + m.M12 * p.Z + m.M13,
            m.M20 * p.X + m.M21 * p.Y + m.M22 * p.Z + m.M23);
    }

    /// <summary>Transforms a direction (no translation).</summary>
    public XYZ ApplyRotation(XYZ p)
    {
        Matrix4 m = Matrix;
        return new XYZ(m.M00 * p.X + m.M01 * p.Y + m.M02 * p.Z,
            m.M10 * p.X + m.M11 * p.Y + m.M12 * p.Z,
            m.M20 * p.X + m.M21 * p.Y + m.M22 * p.Z);
    }
}

/// <summary>An axis-aligned box.</summary>
public readonly struct BoundingBox
{
    public BoundingBox(XYZ min, XYZ max) { Min = min; Max = max; }
    public XYZ Min { get; }
    public XYZ Max { get; }

    public static BoundingBox FromPoints(IEnumerable<XYZ> points)
    {
        double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
        bool any = false;
        foreach (XYZ p in points)
        {
            any = true;
            minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y); minZ = Math.Min(minZ, p.Z);
            maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y); maxZ = Math.Max(maxZ, p.Z);
        }
        return any ? new BoundingBox(new XYZ(minX, minY, minZ), new XYZ(maxX, maxY, maxZ)) : new BoundingBox(XYZ.Zero, XYZ.Zero);
    }
}
