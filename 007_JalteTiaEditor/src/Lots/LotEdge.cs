using JalteTia.Core.Geometry;

namespace JalteTia.Editor.Lots;

/// <summary>
/// One side of a lot outline: a straight piece or an arc from <see cref="Start"/> to
/// <see cref="End"/>, its bulge tan(sweep / 4) positive for a counter-clockwise turn.
/// </summary>
public readonly record struct LotEdge(Vector3d Start, Vector3d End, double Bulge)
{
    public static LotEdge From(Vector3d start, Vector3d end, double bulge) => new(start, end, bulge);

    public bool IsArc => Math.Abs(Bulge) > 1e-9;

    /// <summary>Signed sweep of the arc, 0 for a straight side.</summary>
    public double Sweep => 4 * Math.Atan(Bulge);

    /// <summary>Straight distance between the ends.</summary>
    public double Chord => Math.Sqrt((End.X - Start.X) * (End.X - Start.X) + (End.Y - Start.Y) * (End.Y - Start.Y));

    /// <summary>Unit vector from start to end (zero for a side of no length).</summary>
    public Vector3d Direction => Chord < 1e-12 ? Vector3d.Zero : new Vector3d((End.X - Start.X) / Chord, (End.Y - Start.Y) / Chord, 0);

    /// <summary>Bearing of the chord, radians clockwise from north.</summary>
    public double ChordAzimuth => LotGeometry.Azimuth(End - Start);

    /// <summary>Radius of the arc; 0 for a straight side.</summary>
    public double Radius => IsArc ? Chord / (2 * Math.Abs(Math.Sin(Sweep / 2))) : 0;

    /// <summary>Centre of the arc (the chord midpoint for a straight side).</summary>
    public Vector3d Center
    {
        get
        {
            var mid = new Vector3d((Start.X + End.X) / 2, (Start.Y + End.Y) / 2, Start.Z);
            if (!IsArc) return mid;
            // The centre lies off the chord midpoint, left of the chord for a counter-clockwise arc
            // under a half turn, at r·cos(sweep / 2).
            double offset = Radius * Math.Cos(Sweep / 2) * Math.Sign(Sweep);
            Vector3d d = Direction;
            return new Vector3d(mid.X - d.Y * offset, mid.Y + d.X * offset, Start.Z);
        }
    }

    /// <summary>Length along the side.</summary>
    public double Length => IsArc ? Radius * Math.Abs(Sweep) : Chord;

    /// <summary>The point halfway along the side.</summary>
    public Vector3d Mid => PointAt(0.5);

    /// <summary>The point at fraction <paramref name="t"/> of the way along the side.</summary>
    public Vector3d PointAt(double t)
    {
        if (!IsArc) return new Vector3d(Start.X + (End.X - Start.X) * t, Start.Y + (End.Y - Start.Y) * t, Start.Z);
        Vector3d c = Center;
        double a = Math.Atan2(Start.Y - c.Y, Start.X - c.X) + Sweep * t;
        return new Vector3d(c.X + Radius * Math.Cos(a), c.Y + Radius * Math.Sin(a), Start.Z);
    }

    /// <summary>How many pieces keep a linearized arc within <paramref name="sag"/> of it; 1 for a straight side.</summary>
    public int Steps(double sag)
    {
        if (!IsArc || sag <= 0) return 1;
        double step = 2 * Math.Acos(Math.Clamp(1 - sag / Radius, -1, 1));
        return step > 0 ? (int)Math.Clamp(Math.Ceiling(Math.Abs(Sweep) / step), 1, 4096) : 1;
    }
}
