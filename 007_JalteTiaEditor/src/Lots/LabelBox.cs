using JalteTia.Core.Geometry;

namespace JalteTia.Editor.Lots;

/// <summary>
/// An oriented label footprint in plan space. <c>Center</c> is the box centre,
/// <c>U</c> the horizontal axis, and <c>HalfW</c>/<c>HalfH</c> the half-extents
/// along U and its perpendicular.
/// </summary>
public readonly record struct LabelBox(Vector3d Center, Vector3d U, double HalfW, double HalfH)
{
    /// <summary>The vertical axis — <see cref="U"/> rotated 90°.</summary>
    public Vector3d V => new(-U.Y, U.X, 0);

    /// <summary>The box centred at <paramref name="center"/>, rotated by <paramref name="rotation"/> radians, <paramref name="width"/> × <paramref name="height"/>.</summary>
    public static LabelBox At(Vector3d center, double rotation, double width, double height)
        => new(center, new Vector3d(Math.Cos(rotation), Math.Sin(rotation), 0), width / 2, height / 2);

    /// <summary>The box grown by <paramref name="m"/> on every side.</summary>
    public LabelBox Inflate(double m) => this with { HalfW = HalfW + m, HalfH = HalfH + m };

    /// <summary>The four corners, in order around the rectangle.</summary>
    public Vector3d[] Corners()
    {
        // U and V are unit and perpendicular, so U*HalfW and V*HalfH are the half-edge vectors;
        // the corners come out counter-clockwise when V is left of U.
        var hw = U * HalfW;
        var hh = V * HalfH;
        return [Center - hw - hh, Center + hw - hh, Center + hw + hh, Center - hw + hh];
    }

    /// <summary>
    /// The tight axis-aligned box around <see cref="Corners"/> as (minX, minY, maxX,
    /// maxY).
    /// </summary>
    public (double MinX, double MinY, double MaxX, double MaxY) Bounds()
    {
        // Projecting both half-edges onto each axis gives the half-extent; for example, at 45°
        // with HalfW 2 and HalfH 1, dx = 0.707*2 + 0.707*1 ≈ 2.12.
        double dx = Math.Abs(U.X) * HalfW + Math.Abs(U.Y) * HalfH;
        double dy = Math.Abs(U.Y) * HalfW + Math.Abs(U.X) * HalfH;
        return (Center.X - dx, Center.Y - dy, Center.X + dx, Center.Y + dy);
    }

    /// <summary>Whether the two boxes intersect — separating-axis test over the four edge normals.</summary>
    public bool Overlaps(LabelBox o)
    {
        // Only X and Y are used by Dot, so a Z offset between centres is ignored.
        var d = o.Center - Center;
        foreach (var axis in new[] { U, V, o.U, o.V })
        {
            double ra = HalfW * Math.Abs(Dot(U, axis)) + HalfH * Math.Abs(Dot(V, axis));
            double rb = o.HalfW * Math.Abs(Dot(o.U, axis)) + o.HalfH * Math.Abs(Dot(o.V, axis));
            // Touching counts as separated because the test uses >=, so boxes that share an edge
            // do not overlap.
            if (Math.Abs(Dot(d, axis)) >= ra + rb) return false;
        }
        return true;
    }

    /// <summary>Whether <paramref name="p"/> lies inside the box.</summary>
    public bool Contains(Vector3d p)
    {
        var d = p - Center;
        // Strict < means points on the edge are outside, which keeps a polygon vertex resting on
        // the border from failing Inside or Outside.
        return Math.Abs(Dot(d, U)) < HalfW && Math.Abs(Dot(d, V)) < HalfH;
    }

    /// <summary>Whether the box lies within <paramref name="polygon"/>'s closed area — corners inside, no polygon vertex inside the box and no edge crossed.</summary>
    public bool Inside(IReadOnlyList<Vector3d> polygon)
    {
        var corners = Corners();
        // Corners inside alone can miss a concave notch poking into the box, hence the vertex and
        // crossing checks that follow.
        if (!corners.All(c => LotGeometry.Contains(polygon, c))) return false;
        if (polygon.Any(Contains)) return false;
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
            for (int k = 0; k < 4; k++)
                if (LotGeometry.SegmentsCross(polygon[j], polygon[i], corners[k], corners[(k + 1) % 4]))
                    return false;
        return true;
    }

    /// <summary>
    /// Whether the box lies entirely outside <paramref name="polygon"/> — no corner
    /// inside it, no polygon vertex inside the box, and no edge of either crossing
    /// the other's.
    /// </summary>
    public bool Outside(IReadOnlyList<Vector3d> polygon)
    {
        var corners = Corners();
        // A polygon lying wholly within the box has no vertex outside it; the vertex test on the
        // next line catches that case.
        if (corners.Any(c => LotGeometry.Contains(polygon, c))) return false;
        if (polygon.Any(Contains)) return false;
        // j trails i, so every closing edge, including last-to-first, is tested.
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
            for (int k = 0; k < 4; k++)
                if (LotGeometry.SegmentsCross(polygon[j], polygon[i], corners[k], corners[(k + 1) % 4]))
                    return false;
        return true;
    }

    private static double Dot(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y;
}
