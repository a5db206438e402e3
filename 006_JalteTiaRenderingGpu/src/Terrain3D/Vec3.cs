using System;

namespace JalteTia.Rendering.Gpu.Terrain3D;

/// <summary>
/// The smallest 3-vector the terrain layer needs, at double precision.
/// </summary>
public readonly record struct Vec3(double X, double Y, double Z)
{
    public static Vec3 operator +(Vec3 a, Vec3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vec3 operator -(Vec3 a, Vec3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vec3 operator *(Vec3 a, double k) => new(a.X * k, a.Y * k, a.Z * k);
    public double Dot(Vec3 o) => X * o.X + Y * o.Y + Z * o.Z;
    public Vec3 Cross(Vec3 o) => new(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
    public double Length => Math.Sqrt(Dot(this));

    /// <summary>Unit length; a zero vector becomes unit Z so a cross product of parallel inputs
    /// is still a vector.
    /// </summary>
    public Vec3 Normalized()
    {
        double length = Length;
        // The fallback to unit Z means a degenerate basis still yields a usable up vector rather
        // than NaN.
        return length > 1e-300 ? this * (1 / length) : new Vec3(0, 0, 1);
    }
}
