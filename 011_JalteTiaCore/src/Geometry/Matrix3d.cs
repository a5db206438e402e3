namespace JalteTia.Core.Geometry;

/// <summary>
/// An affine transform as a row-major 4x4 matrix whose bottom row is fixed to 0 0 0 1; the
/// translation stands in the last column (M03, M13, M23) and points are column vectors.
/// </summary>
public readonly record struct Matrix3d(
    double M00, double M01, double M02, double M03,
    double M10, double M11, double M12, double M13,
    double M20, double M21, double M22, double M23)
{
    public static Matrix3d Identity => new(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0);

    public static Matrix3d Translation(Vector3d d) => new(1, 0, 0, d.X, 0, 1, 0, d.Y, 0, 0, 1, d.Z);

    public static Matrix3d RotationZ(double angle)
    {
        double c = Math.Cos(angle), s = Math.Sin(angle);
        return new(c, -s, 0, 0, s, c, 0, 0, 0, 0, 1, 0);
    }

    public static Matrix3d Rotation(Vector3d center, double angle) =>
        Translation(center) * RotationZ(angle) * Translation(-center);

    public static Matrix3d Scaling(double factor) => Scaling(factor, factor, factor);

    public static Matrix3d Scaling(double x, double y, double z) => new(x, 0, 0, 0, 0, y, 0, 0, 0, 0, z, 0);

    public static Matrix3d Scale(Vector3d center, double factor) =>
        Translation(center) * Scaling(factor) * Translation(-center);

    /// <summary>The transform whose columns are the given axes and whose translation is the origin.</summary>
    public static Matrix3d FromAxes(Vector3d x, Vector3d y, Vector3d z, Vector3d origin) =>
        new(x.X, y.X, z.X, origin.X, x.Y, y.Y, z.Y, origin.Y, x.Z, y.Z, z.Z, origin.Z);

    public Vector3d Transform(Vector3d p) => new(
        M00 * p.X + M01 * p.Y + M02 * p.Z + M03,
        M10 * p.X + M11 * p.Y + M12 * p.Z + M13,
        M20 * p.X + M21 * p.Y + M22 * p.Z + M23);

    public Vector3d TransformVector(Vector3d v) => new(
        M00 * v.X + M01 * v.Y + M02 * v.Z,
        M10 * v.X + M11 * v.Y + M12 * v.Z,
        M20 * v.X + M21 * v.Y + M22 * v.Z);

    /// <summary>The determinant of the linear part.</summary>
    public double Determinant =>
        M00 * (M11 * M22 - M12 * M21) - M01 * (M10 * M22 - M12 * M20) + M02 * (M10 * M21 - M11 * M20);

    /// <summary>The images of the unit axes (the columns of the linear part) and of the origin.</summary>
    public Vector3d XAxis => new(M00, M10, M20);
    public Vector3d YAxis => new(M01, M11, M21);
    public Vector3d ZAxis => new(M02, M12, M22);
    public Vector3d Origin => new(M03, M13, M23);

    /// <summary>The length factor the transform applies in plan (square root of the XY area factor).</summary>
    public double PlanScale => Math.Sqrt(Math.Abs(M00 * M11 - M01 * M10));

    /// <summary>True where the transform flips the XY plane.</summary>
    public bool IsMirroredInPlan => M00 * M11 - M01 * M10 < 0;

    public Matrix3d Inverse()
    {
        double d = Determinant;
        double i00 = (M11 * M22 - M12 * M21) / d, i01 = (M02 * M21 - M01 * M22) / d, i02 = (M01 * M12 - M02 * M11) / d;
        double i10 = (M12 * M20 - M10 * M22) / d, i11 = (M00 * M22 - M02 * M20) / d, i12 = (M02 * M10 - M00 * M12) / d;
        double i20 = (M10 * M21 - M11 * M20) / d, i21 = (M01 * M20 - M00 * M21) / d, i22 = (M00 * M11 - M01 * M10) / d;
        return new(
            i00, i01, i02, -(i00 * M03 + i01 * M13 + i02 * M23),
            i10, i11, i12, -(i10 * M03 + i11 * M13 + i12 * M23),
            i20, i21, i22, -(i20 * M03 + i21 * M13 + i22 * M23));
    }

    public static Matrix3d operator *(Matrix3d a, Matrix3d b) => new(
        a.M00 * b.M00 + a.M01 * b.M10 + a.M02 * b.M20, a.M00 * b.M01 + a.M01 * b.M11 + a.M02 * b.M21,
        a.M00 * b.M02 + a.M01 * b.M12 + a.M02 * b.M22, a.M00 * b.M03 + a.M01 * b.M13 + a.M02 * b.M23 + a.M03,
        a.M10 * b.M00 + a.M11 * b.M10 + a.M12 * b.M20, a.M10 * b.M01 + a.M11 * b.M11 + a.M12 * b.M21,
        a.M10 * b.M02 + a.M11 * b.M12 + a.M12 * b.M22, a.M10 * b.M03 + a.M11 * b.M13 + a.M12 * b.M23 + a.M13,
        a.M20 * b.M00 + a.M21 * b.M10 + a.M22 * b.M20, a.M20 * b.M01 + a.M21 * b.M11 + a.M22 * b.M21,
        a.M20 * b.M02 + a.M21 * b.M12 + a.M22 * b.M22, a.M20 * b.M03 + a.M21 * b.M13 + a.M22 * b.M23 + a.M23);
}
