namespace JalteTia.Core.Geometry;

/// <summary>
/// Conversion of a polyline bulge (b = tan(θ/4), the convention used by LWPOLYLINE,
/// HATCH edges and DXF group 42 alike) into elliptic-arc segments.
/// </summary>
public static class Bulge
{
    public const double StraightTolerance = 1e-10;

    /// <summary>
    /// Bulges below this are treated as straight chords, where the centre formula would divide by a
    /// value near zero.
    /// </summary>
    public static bool IsStraight(double bulge) => Math.Abs(bulge) < StraightTolerance;

    /// <summary>
    /// Inverts b = tan(θ/4); b = 1 gives π, a semicircle, and the sign sets the direction.
    /// </summary>
    public static double SweepAngle(double bulge) => 4.0 * Math.Atan(bulge);

    public static EllipticArc ToArc(Vector3d p1, Vector3d p2, double bulge)
    {
        Vector3d center = Center(p1, p2, bulge, out double radius);
        double start = Math.Atan2(p1.Y - center.Y, p1.X - center.X);
        // Circular arc: both axes have the radius, and the sweep keeps the bulge's sign.
        return new EllipticArc(center, new Vector3d(radius, 0, 0), new Vector3d(0, radius, 0), start, SweepAngle(bulge));
    }

    public static Vector3d Center(Vector3d p1, Vector3d p2, double bulge, out double radius)
    {
        double dx = p2.X - p1.X;
        double dy = p2.Y - p1.Y;
        double chord = Math.Sqrt(dx * dx + dy * dy);

        // b < 0 means the arc bulges to the right of travel; the centre then moves
        // the opposite way from b > 0, which (1 - b*b) / (4b) handles by sign alone.
        radius = chord * (1.0 + bulge * bulge) / (4.0 * Math.Abs(bulge));
        double d = (1.0 - bulge * bulge) / (4.0 * bulge);

        double mx = (p1.X + p2.X) * 0.5;
        double my = (p1.Y + p2.Y) * 0.5;

        // Offsets the midpoint along the chord's left normal (-dy, dx) by d chord lengths; Z comes
        // from p1.
        return new Vector3d(mx - dy * d, my + dx * d, p1.Z);
    }
}
