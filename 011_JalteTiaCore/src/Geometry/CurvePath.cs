namespace JalteTia.Core.Geometry;

/// <summary>One connection along a <see cref="CurvePath"/>; a null <see cref="Arc"/> is a straight chord.</summary>
public readonly record struct PathSegment(Vector3d End, EllipticArc? Arc)
{
    public bool IsArc => Arc.HasValue;
}

/// <summary>
/// Open or closed chain of lines and elliptic arcs starting at <see cref="Start"/>.
/// </summary>
public sealed class CurvePath
{
    private readonly List<PathSegment> segments = new();

    public CurvePath(Vector3d start)
    {
        Start = start;
        Current = start;
    }

    public Vector3d Start { get; private set; }
    public Vector3d Current { get; private set; }

    /// <summary>
    /// Whether the chain is closed by joining its last point back to its first when it
    /// is flattened; <see cref="GetVertices"/> always reports only the points the
    /// segments actually reach.
    /// </summary>
    public bool IsClosed { get; set; }

    public IReadOnlyList<PathSegment> Segments => segments;

    public void LineTo(Vector3d p)
    {
        segments.Add(new PathSegment(p, null));
        Current = p;
    }

    public void ArcTo(EllipticArc arc)
    {
        Vector3d end = arc.EndPoint;
        segments.Add(new PathSegment(end, arc));
        Current = end;
    }

    /// <param name="closed">Whether the resulting path is marked closed.</param>
    public static CurvePath FromPoints(IReadOnlyList<Vector3d> points, bool closed)
    {
        // An empty list gives a path at the origin with no segments.
        var path = new CurvePath(points.Count > 0 ? points[0] : Vector3d.Zero) { IsClosed = closed };
        for (int i = 1; i < points.Count; i++)
            path.LineTo(points[i]);

        return path;
    }

    public static CurvePath FromArc(EllipticArc arc)
    {
        // Only a full sweep marks the path closed.
        var path = new CurvePath(arc.StartPoint) { IsClosed = arc.IsFull };
        path.ArcTo(arc);
        return path;
    }

    public CurvePath Transform(Matrix3d m)
    {
        // Segments are copied directly rather than replayed through LineTo or ArcTo, so
        // transformed arcs keep their own end points.
        var result = new CurvePath(m.Transform(Start)) { IsClosed = IsClosed };
        foreach (PathSegment seg in segments)
        {
            result.segments.Add(new PathSegment(
                m.Transform(seg.End),
                seg.Arc.HasValue ? seg.Arc.Value.Transform(m) : null));
        }

        result.Current = m.Transform(Current);
        return result;
    }

    public BoundingBox3d GetExtents()
    {
        // Arcs contribute their full extents, not only their end points, since an arc can bulge
        // past both ends.
        BoundingBox3d box = BoundingBox3d.Empty.Include(Start);
        foreach (PathSegment seg in segments)
        {
            box = seg.Arc.HasValue
                ? box.Union(seg.Arc.Value.GetExtents())
                : box.Include(seg.End);
        }

        return box;
    }

    /// <summary>
    /// Polygon approximation whose largest chord-to-arc gap stays within
    /// <paramref name="chordTolerance"/>. A closed path gets its first point repeated
    /// at the end unless the last point already meets it.
    /// </summary>
    public List<Vector3d> Flatten(double chordTolerance)
    {
        // Tessellation is called with includeStart false, because each segment starts where the
        // previous point already lies.
        var points = new List<Vector3d> { Start };

        foreach (PathSegment seg in segments)
        {
            if (seg.Arc.HasValue)
                seg.Arc.Value.Tessellate(points, chordTolerance, includeStart: false);
            else
                points.Add(seg.End);
        }

        // Closing is skipped when the last point is within 1e-9 of the first, so no near-duplicate
        // point is added.
        if (IsClosed && points.Count > 1 && !points[^1].IsAlmostEqualTo(points[0], 1e-9))
            points.Add(points[0]);

        return points;
    }

    /// <summary>
    /// The points the segments actually reach, without tessellating them.
    /// </summary>
    public IEnumerable<Vector3d> GetVertices()
    {
        yield return Start;
        foreach (PathSegment seg in segments)
            yield return seg.End;
    }
}
