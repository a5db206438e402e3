using JalteTia.Core.Geometry;

namespace JalteTia.Editor.Commands;

/// <summary>
/// Plan (XY) arc constructions of the drawing commands. Angles are radians, counter-clockwise from
/// +X; a bulge is tan(sweep / 4), positive for a counter-clockwise piece.
/// </summary>
internal static class ArcMath
{
    /// <summary>An arc running counter-clockwise from <see cref="Start"/> to <see cref="End"/>.</summary>
    public readonly record struct ArcDef(Vector3d Center, double Radius, double Start, double End)
    {
        /// <summary>The counter-clockwise sweep, in (0, 2π].</summary>
        public double Sweep
        {
            get
            {
                double sweep = Normalize(End - Start);
                return sweep == 0 ? Math.PI * 2 : sweep;
            }
        }
    }

    /// <summary>Wraps an angle into [0, 2π).</summary>
    public static double Normalize(double angle)
    {
        angle %= Math.PI * 2;
        return angle < 0 ? angle + Math.PI * 2 : angle;
    }

    /// <summary>Direction from <paramref name="from"/> to <paramref name="to"/> in plan.</summary>
    public static double AngleOf(Vector3d from, Vector3d to) => Math.Atan2(to.Y - from.Y, to.X - from.X);

    public static double Distance2d(Vector3d a, Vector3d b) => Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));

    /// <summary>The point at <paramref name="distance"/> from <paramref name="from"/> along <paramref name="angle"/>; Z is kept.</summary>
    public static Vector3d Polar(Vector3d from, double angle, double distance) =>
        new(from.X + Math.Cos(angle) * distance, from.Y + Math.Sin(angle) * distance, from.Z);

    /// <summary>The circle through three points, or null when they are in line.</summary>
    public static (Vector3d, double)? CircleThrough(Vector3d a, Vector3d b, Vector3d c)
    {
        double d = 2 * (a.X * (b.Y - c.Y) + b.X * (c.Y - a.Y) + c.X * (a.Y - b.Y));
        if (Math.Abs(d) < 1e-12) return null;
        double a2 = a.X * a.X + a.Y * a.Y, b2 = b.X * b.X + b.Y * b.Y, c2 = c.X * c.X + c.Y * c.Y;
        var center = new Vector3d((a2 * (b.Y - c.Y) + b2 * (c.Y - a.Y) + c2 * (a.Y - b.Y)) / d,
                                  (a2 * (c.X - b.X) + b2 * (a.X - c.X) + c2 * (b.X - a.X)) / d, a.Z);
        return (center, Distance2d(center, a));
    }

    /// <summary>The arc from <paramref name="start"/> through <paramref name="through"/> to <paramref name="end"/>, or null when they are in line.</summary>
    public static ArcDef? ThreePoint(Vector3d start, Vector3d through, Vector3d end)
    {
        if (CircleThrough(start, through, end) is not var (center, radius)) return null;
        double cross = (through.X - start.X) * (end.Y - start.Y) - (through.Y - start.Y) * (end.X - start.X);
        double a = AngleOf(center, start), b = AngleOf(center, end);
        // A positive cross product means the path start→through→end turns counter-clockwise.
        return cross > 0 ? new ArcDef(center, radius, a, b) : new ArcDef(center, radius, b, a);
    }

    /// <summary>The arc from <paramref name="start"/> to <paramref name="end"/> sweeping <paramref name="included"/> (negative: clockwise); null when degenerate.</summary>
    public static ArcDef? StartEndIncluded(Vector3d start, Vector3d end, double included)
    {
        double chord = Distance2d(start, end);
        double sweep = Math.Abs(included) % (Math.PI * 2);
        if (chord < 1e-12 || sweep < 1e-12) return null;
        double radius = chord / 2 / Math.Sin(sweep / 2);
        double chordAngle = AngleOf(start, end);
        // The centre lies left of the chord for a counter-clockwise sweep under π.
        double toCenter = included > 0 ? chordAngle + Math.PI / 2 - sweep / 2 : chordAngle - Math.PI / 2 + sweep / 2;
        Vector3d center = Polar(start, toCenter, radius);
        double a = AngleOf(center, start), b = AngleOf(center, end);
        return included > 0 ? new ArcDef(center, radius, a, b) : new ArcDef(center, radius, b, a);
    }

    /// <summary>The arc of a polyline piece from <paramref name="start"/> to <paramref name="end"/>.</summary>
    public static ArcDef? FromBulge(Vector3d start, Vector3d end, double bulge) =>
        StartEndIncluded(start, end, 4 * Math.Atan(bulge));

    /// <summary>Bulge of the arc leaving <paramref name="start"/> along <paramref name="tangent"/> and ending at <paramref name="end"/>.</summary>
    public static double TangentBulge(Vector3d start, double tangent, Vector3d end)
    {
        double half = AngleOf(start, end) - tangent;
        half = Math.Atan2(Math.Sin(half), Math.Cos(half));
        return Math.Tan(half / 2);
    }

    /// <summary>Direction of travel at the end of the piece from <paramref name="start"/> to <paramref name="end"/>.</summary>
    public static double EndTangent(Vector3d start, Vector3d end, double bulge) =>
        AngleOf(start, end) + 2 * Math.Atan(bulge);

    /// <summary>
    /// Bulge of the arc of <paramref name="radius"/> from <paramref name="start"/> to <paramref name="end"/>:
    /// counter-clockwise when <paramref name="counterClockwise"/>; a negative radius takes the major arc.
    /// Null when the radius is shorter than half the chord.
    /// </summary>
    public static double? RadiusBulge(Vector3d start, Vector3d end, double radius, bool counterClockwise)
    {
        double chord = Distance2d(start, end);
        double r = Math.Abs(radius);
        if (chord < 1e-12 || r < chord / 2 - 1e-12) return null;
        double sweep = 2 * Math.Asin(Math.Min(1, chord / 2 / r));
        if (radius < 0) sweep = Math.PI * 2 - sweep;
        double bulge = Math.Tan(sweep / 4);
        return counterClockwise ? bulge : -bulge;
    }
}
