namespace JalteTia.Core.Geometry;

/// <summary>Arbitrary-axis algorithm helpers (DXF object coordinate system).</summary>
public static class Ocs
{
    /// <summary>
    /// With Nx and Ny both below 1/64 the normal is near world Z, and crossing with Z would be
    /// unstable, so world Y is used instead.
    /// </summary>
    private const double ArbitraryAxisThreshold = 1.0 / 64.0; // |Nx|,|Ny| below this → use world Y for arbitrary X

    /// <summary>True when the normal is the world +Z: the OCS basis is then identity.</summary>
    public static bool IsWorldZ (Vector3d normal) =>
        Math.Abs(normal.X) < 1e-12 && Math.Abs(normal.Y) < 1e-12 && normal.Z > 0;

    /// <summary>The OCS basis as a world-space linear map: columns Ax, Ay, and the normal. Points
    /// *in the OCS* are transformed with this matrix; vectors *baked into a shape* that must stay
    /// OCS (endpoint + normal strings) are transformed with its inverse.</summary>
    public static Matrix3d ToWorld (Vector3d normal)
    {
        var n = normal.Normalize();
        // A zero normal cannot define a plane and is treated as world Z, as is the exact world +Z
        // normal.
        if (n == Vector3d.Zero || IsWorldZ(n)) return Matrix3d.Identity;

        var ax = Math.Abs(n.X) < ArbitraryAxisThreshold && Math.Abs(n.Y) < ArbitraryAxisThreshold
            ? Vector3d.Cross(Vector3d.UnitY, n).Normalize()
            : Vector3d.Cross(Vector3d.UnitZ, n).Normalize();
        // Crossing the unit normal with Ax gives a right-handed basis with Ay perpendicular to
        // both.
        var ay = Vector3d.Cross(n, ax).Normalize();
        return Matrix3d.FromAxes(ax, ay, n, Vector3d.Zero);
    }

    /// <summary>Inverse of <see cref="ToWorld"/>: maps world vectors into OCS coordinates.</summary>
    public static Matrix3d FromWorld (Vector3d normal) => ToWorld(normal).Inverse();
}
