namespace JalteTia.Core.Geometry;

/// <summary>
/// Shared algebra for transforming planar features by a planar affine transform. Every modify
/// command calls into this instead of carrying its own copy.
/// </summary>
public static class PlanarTransform
{
    /// <summary>Uniform scale factor of a planar map (the cube root of |det|, 1 for rigid maps) —
    /// applies to lengths and radii.</summary>
    public static double UniformScale (Matrix3d m) => Math.Cbrt(Math.Abs(m.Determinant));

    /// <summary>True when the map reverses orientation (negative determinant).</summary>
    public static bool IsReflection (Matrix3d m) => m.Determinant < 0;

    /// <summary>Transforms a normal by a map's linear part and renormalizes it; a normal the map
    /// collapses to zero is returned unchanged. Callers with a model-space or OCS normal pass the
    /// map accordingly.</summary>
    public static Vector3d TransformNormal (Vector3d normal, Matrix3d m)
    {
        // The normal is normalised before and after the map, so scaling changes its direction
        // only, never its length.
        var n = m.TransformVector(normal.Normalize()).Normalize();
        return n == Vector3d.Zero ? normal : n;
    }

    /// <summary>The linear part of a planar map carried into OCS coordinates: OCS(new) ← map ←
    /// OCS(old) (Ax of one OCS and Ax of another are not the same world axis).</summary>
    public static Matrix3d OcsToOcs (Vector3d oldNormal, Matrix3d m, Vector3d newNormal) =>
        Ocs.FromWorld(newNormal) * m * Ocs.ToWorld(oldNormal);

    /// <summary>CCW angle from OCS x (atan2 over the OCS components of the transformed direction
    /// of <paramref name="angle"/>) via <paramref name="ocsToOcs"/>.</summary>
    public static double TransformAngle (double angle, Matrix3d ocsToOcs)
    {
        // Rotating a unit direction rather than adding angles copes with reflections and skews; a
        // mirror, for example, maps 30° to 330°.
        var x = ocsToOcs.TransformVector(new Vector3d(Math.Cos(angle), Math.Sin(angle), 0));
        return NormalizeAngle(Math.Atan2(x.Y, x.X));
    }

    /// <summary>Angle normalized to [0, 2π) — a value a rounding hair below 2π snaps to 0.</summary>
    public static double NormalizeAngle (double a)
    {
        a %= 2 * Math.PI;
        if (a < 0) a += 2 * Math.PI;
        // A value within 1e-15 of 2π snaps to 0, so the same direction never shows up as both 0
        // and 2π.
        return a >= 2 * Math.PI - 1e-15 ? 0 : a;
    }
}
