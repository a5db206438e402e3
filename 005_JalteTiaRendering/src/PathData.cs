using SkiaSharp;

namespace JalteTia.Rendering;

/// <summary>
/// A mutable path builder that mirrors <see cref="SKPath"/>. Points are stored as x, y pairs,
/// either in a shared pool buffer or in an array the path owns; verbs are only recorded once the
/// path needs more than a single open polyline. <see cref="ToPath"/> materializes a normal
/// <see cref="SKPath"/>, and <see cref="Flatten(int,float)"/> walks the path to polylines.
///
/// Curve verbs (<see cref="QuadTo"/>, <see cref="ConicTo"/>, <see cref="CubicTo"/>) are kept as
/// verbs, not evaluated to points; flattening evaluates them on demand.
/// </summary>
public sealed partial class PathData
{
    /// <summary>
    /// Verb codes stored in the verbs array. FlatWalk and the flatten and hit-test switches use the
    /// same numbers.
    /// </summary>
    private const byte MoveVerb = 0;
    private const byte LineVerb = 1;
    private const byte QuadVerb = 2;
    private const byte ConicVerb = 3;
    private const byte CubicVerb = 4;
    private const byte CloseVerb = 5;

    /// <summary>
    /// The shared empty path is frozen: any append throws, and Reserve and Trim do nothing on it.
    /// </summary>
    public static readonly PathData Empty = new() { isDone = true };

    /// <summary>Backing point storage as x, y pairs. Empty until the first point is appended.</summary>
    private float[] points = [];

    /// <summary>
    /// count is the float offset of this path's points inside points, and capacity is its length in
    /// floats, two per point.
    /// </summary>
    private int count, capacity;
    private PoolBuffer? segment;
    private bool isShared;
    private byte[]? verbs;
    /// <summary>
    /// Despite its name, verbCapacity is the number of verbs stored. verbs.Length is the real
    /// capacity.
    /// </summary>
    private int vc, verbCapacity;
    private float[]? weights;
    private int wc;
    private bool isDone;
    private bool hasCurves;

    /// <summary>Builds a path whose points live in a heap array of its own.</summary>
    public PathData() { }

    internal PathData(PoolBuffer? segment)
    {
        this.segment = segment;
        isShared = segment != null;
    }

    /// <summary>Fill rule applied when the path is filled, and when <see cref="ToPath"/> materializes it.</summary>
    public SKPathFillType FillType { get; set; }
    /// <summary>
    /// Emptiness is measured in points, so a path holding only rejected Close calls stays empty.
    /// </summary>
    public bool IsEmpty => vc == 0;
    /// <summary>Number of points in the path, matching <see cref="SKPath.PointCount"/>.</summary>
    public int PointCount => vc;

    /// <summary>True if the path contains any quad, conic, or cubic verb (i.e. flattening is non-trivial).</summary>
    public bool HasCurves => hasCurves;
    /// <summary>Endpoint of the most recently appended point, matching <see cref="SKPath.LastPoint"/>.</summary>
    public SKPoint LastPoint => vc == 0 ? default : new SKPoint(points[count + (vc * 2) - 2], points[count + (vc * 2) - 1]);
    /// <summary>
    /// The index is relative to this path's slice of a possibly shared array and is not checked
    /// against PointCount.
    /// </summary>
    public SKPoint this[int index] => new(points[count + (index * 2)], points[count + (index * 2) + 1]);

    /// <summary>Bytes held by the point capacity and the verb and weight arrays.</summary>
    public int ByteSize => capacity * 4 + (verbs?.Length ?? 0) + (weights?.Length ?? 0) * 4;

    /// <summary>True when points live in a pool buffer.</summary>
    internal bool IsShared => isShared;

    public void MoveTo(SKPoint p)
    {
        // The first move on a verb-less path is not recorded. One open polyline needs no verbs,
        // since its first point is the move.
        if (vc > 0 || verbs != null)
            AppendVerb(0);

        AppendPoint(p);
    }

    public void LineTo(SKPoint p)
    {
        // A line on an empty path starts at (0, 0).
        if (vc == 0)
            MoveTo(default);
        // In verb-less mode each further point is an implicit line.
        if (verbs != null)
            AppendVerb(1);

        AppendPoint(p);
    }

    public void QuadTo(SKPoint c, SKPoint p)
    {
        Store(2);
        AppendPoint(c);
        AppendPoint(p);
    }

    public void ConicTo(SKPoint c, SKPoint p, float w)
    {
        Store(3);
        AppendPoint(c);
        AppendPoint(p);
        // Weights are stored in conic order and grow by doubling from 2. FlatWalk reads them back
        // in the same order.
        if (weights == null || wc == weights.Length)
            Array.Resize(ref weights, Math.Max(2, wc * 2));

        weights[wc++] = w;
    }

    public void CubicTo(SKPoint c1, SKPoint c2, SKPoint p)
    {
        Store(4);
        AppendPoint(c1);
        AppendPoint(c2);
        AppendPoint(p);
    }

    public void Close()
    {
        // A close on an empty path is ignored, so a contour never starts with a close.
        if (vc > 0)
            AppendVerb(5);
    }

    /// <summary>
    /// Appends every verb of <paramref name="source"/>, translated by (<paramref name="dx"/>,
    /// <paramref name="dy"/>).
    /// </summary>
    public void AddPath(SKPath source, float dx = 0f, float dy = 0f)
    {
        using var iter = source.CreateRawIterator();
        var scratch = new SKPoint[4];
        for (SKPathVerb verb; (verb = iter.Next(scratch)) != SKPathVerb.Done;)
        {
            switch (verb)
            {
                case SKPathVerb.Move:
                    // A second contour cannot be implicit, so the existing polyline is converted
                    // to explicit verbs first.
                    if (vc > 0 && verbs == null)
                        EnsureVerbs();
                    MoveTo(new SKPoint(scratch[0].X + dx, scratch[0].Y + dy));
                    break;

                case SKPathVerb.Line:
                    LineTo(new SKPoint(scratch[1].X + dx, scratch[1].Y + dy));
                    break;

                case SKPathVerb.Quad:
                    QuadTo(
                        new SKPoint(scratch[1].X + dx, scratch[1].Y + dy),
                        new SKPoint(scratch[2].X + dx, scratch[2].Y + dy));
                    break;

                case SKPathVerb.Conic:
                    ConicTo(
                        new SKPoint(scratch[1].X + dx, scratch[1].Y + dy),
                        new SKPoint(scratch[2].X + dx, scratch[2].Y + dy),
                        iter.ConicWeight());
                    break;

                case SKPathVerb.Cubic:
                    CubicTo(
                        new SKPoint(scratch[1].X + dx, scratch[1].Y + dy),
                        new SKPoint(scratch[2].X + dx, scratch[2].Y + dy),
                        new SKPoint(scratch[3].X + dx, scratch[3].Y + dy));
                    break;

                case SKPathVerb.Close:
                    Close();
                    break;
            }
        }
    }

    /// <summary>
    /// Reserves room for <paramref name="morePoints"/> more points and, when the path already has
    /// points or verbs or <paramref name="moreContours"/> exceeds one, for as many more verbs.
    /// Does nothing on a frozen path or for a non-positive count.
    /// </summary>
    public void Reserve(int morePoints, int moreContours)
    {
        if (isDone || morePoints <= 0) return;

        int wantedPoints = vc + morePoints;
        // capacity is in floats, so the wanted point count is doubled.
        if (capacity < wantedPoints * 2)
            Grow((wantedPoints * 2) - capacity);

        // A single new contour on an empty path can stay verb-less.
        if (verbs == null && vc == 0 && moreContours <= 1)
            return;

        if (verbs == null)
        {
            if (vc > 0)
            {
                EnsureVerbs();
            }
            else
            {
                // Verbs are preallocated, but none are stored yet. The first move will still be
                // skipped by AppendVerb only while verbs is null, so a non-null array means every
                // move gets recorded.
                verbs = new byte[wantedPoints];
                verbCapacity = 0;
                return;
            }
        }

        // At most one verb per new point, on top of the verbs already stored.
        int needVerbs = verbCapacity + morePoints;
        if (verbs!.Length < needVerbs)
            Array.Resize(ref verbs, needVerbs);
    }

    public static PathData From(SKPath source)
    {
        PathData d = new() { FillType = source.FillType };
        d.AddPath(source);
        return d;
    }

    /// <summary>
    /// Materializes a normal <see cref="SKPath"/> from the stored points and verbs, with
    /// <see cref="FillType"/> applied.
    /// </summary>
    public SKPath ToPath()
    {
        SKPath path = new() { FillType = FillType };
        AddTo(path, 0f, 0f);
        return path;
    }

    /// <summary>
    /// Drops unused capacity. A pooled path hands the unused tail of its allocation back to the
    /// pool buffer (when it is still the latest allocation there) and detaches from the pool; a
    /// path with its own array shrinks it to the content. Verb and weight arrays shrink too.
    /// Does nothing on a frozen path.
    /// </summary>
    public void Trim()
    {
        if (isDone) return;

        if (isShared)
        {
            // The end of this path's allocation is count + capacity. The pool takes back the
            // unused tail only if that end is still its bump pointer.
            segment?.Truncate(points, count + capacity, capacity - (vc * 2));
            capacity = vc * 2;
            // Once detached, later growth copies the points into a heap array instead of using the
            // pool.
            segment = null;
        }
        else if (capacity != vc * 2)
        {
            Array.Resize(ref points, vc * 2);
            capacity = vc * 2;
        }

        // Shrinks the verb array to the stored verb count.
        if (verbs != null && verbs.Length != this.verbCapacity)
            Array.Resize(ref verbs, this.verbCapacity);

        if (weights != null && weights.Length != wc)
            Array.Resize(ref weights, wc);
    }

    /// <summary>
    /// Flattens every contour to a polyline: <paramref name="fixedSegments"/> per curve, or, when
    /// <paramref name="tolerance"/> is positive, as many as each curve needs to stay within it.
    /// A close repeats the contour's first point. Contours keep their order.
    /// </summary>
    public List<List<SKPoint>> Flatten(int fixedSegments, float tolerance)
    {
        List<List<SKPoint>> result = [];
        if (vc == 0) return result;

        // Without verbs the path is one open polyline made of all its points.
        if (verbs == null)
        {
            List<SKPoint> want = new(vc);
            for (int i = 0; i < vc; i++) want.Add(this[i]);
            result.Add(want);
            return result;
        }

        List<SKPoint>? contour = null;
        FlatWalk flattenWalk = new(this);
        Span<SKPoint> flatPoints = stackalloc SKPoint[4];
        // FlatWalk returns byte.MaxValue when it runs out of verbs.
        for (byte verb; (verb = flattenWalk.Next(flatPoints, out float weight)) != byte.MaxValue;)
        {
            switch (verb)
            {
                case 0:
                    contour = [flatPoints[0]];
                    result.Add(contour);
                    break;

                case 1:
                    contour?.Add(flatPoints[1]);
                    break;

                case 2:
                    int splitCount = tolerance > 0
                        ? CurveSegments(ChordDistance(flatPoints[0], flatPoints[2], flatPoints[1]), tolerance) : fixedSegments;
                    for (int i = 1; i <= splitCount; i++)
                    {
                        float t = (float)i / splitCount;
                        float u = 1 - t;
                        contour?.Add(new SKPoint(
                            u * u * flatPoints[0].X + 2 * u * t * flatPoints[1].X + t * t * flatPoints[2].X,
                            u * u * flatPoints[0].Y + 2 * u * t * flatPoints[1].Y + t * t * flatPoints[2].Y));
                    }
                    break;

                case 3:
                    splitCount = tolerance > 0 ? ConicSegments(flatPoints[0], flatPoints[2], weight, tolerance)
                        : fixedSegments;
                    for (int i = 1; i <= splitCount; i++)
                    {
                        float t = (float)i / splitCount;
                        float u = 1 - t;
                        float a = u * u;
                        float b = 2 * u * t * weight;
                        float c = t * t;
                        float d = a + b + c;
                        contour?.Add(new SKPoint(
                            (a * flatPoints[0].X + b * flatPoints[1].X + c * flatPoints[2].X) / d,
                            (a * flatPoints[0].Y + b * flatPoints[1].Y + c * flatPoints[2].Y) / d));
                    }
                    break;

                case 4:
                    splitCount = tolerance > 0
                        ? CurveSegments(Math.Max(ChordDistance(flatPoints[0], flatPoints[3], flatPoints[1]),
                            ChordDistance(flatPoints[0], flatPoints[3], flatPoints[2])), tolerance) : fixedSegments;
                    for (int i = 1; i <= splitCount; i++)
                    {
                        float t = (float)i / splitCount;
                        float u = 1 - t;
                        contour?.Add(new SKPoint(
                            u * u * u * flatPoints[0].X + 3 * u * u * t * flatPoints[1].X
                            + 3 * u * t * t * flatPoints[2].X + t * t * t * flatPoints[3].X,
                            u * u * u * flatPoints[0].Y + 3 * u * u * t * flatPoints[1].Y
                            + 3 * u * t * t * flatPoints[2].Y + t * t * t * flatPoints[3].Y));
                    }
                    break;

                case 5:
                    if (contour is { Count: > 0 })
                        contour.Add(contour[0]);
                    break;
            }
        }

        return result;
    }

    /// <summary>
    /// True when (<paramref name="x"/>, <paramref name="y"/>) is inside or within
    /// <paramref name="tolerance"/> of this path's outline. Every contour is treated as closed;
    /// curves are flattened first. <see cref="SKPathFillType.EvenOdd"/> and
    /// <see cref="SKPathFillType.InverseEvenOdd"/> count crossing parity, every other fill type
    /// the winding number. Paths with fewer than three points contain nothing.
    /// </summary>
    public bool Contains(float x, float y, float tolerance)
    {
        // With fewer than three points there is no area, so even a point lying on the outline
        // reports false.
        if (vc < 3) return false;

        int windingNumber = 0, evenOddParity = 0;
        bool onEdge = false;
        float slop = Math.Max(tolerance, 0f);

        if (!hasCurves)
        {
            // No curves: walk the points directly, closing each contour back to its start.
            int contourStart = 0, idx = 0;
            // With verbs present, the loop runs over verbs rather than points. Every verb here is
            // a move, line or close.
            int pointsInUse = verbs == null ? vc : verbCapacity;
            for (int i = 0; i < pointsInUse; i++)
            {
                // In verb-less mode the first point acts as a move and every later point as a
                // line.
                byte verb = verbs == null ? (byte)(i == 0 ? 0 : 1) : verbs[i];
                if (verb == 0)
                {
                    // A new move closes the previous contour back to its start. Close verbs fall
                    // through, because every contour is closed this way anyway.
                    if (idx > contourStart)
                        AccumulateEdge(this[idx - 1], this[contourStart], x, y, slop, ref windingNumber, ref evenOddParity, ref onEdge);
                    contourStart = idx++;
                }
                else if (verb == 1)
                {
                    AccumulateEdge(this[idx - 1], this[idx], x, y, slop, ref windingNumber, ref evenOddParity, ref onEdge);
                    idx++;
                }
            }

            if (idx > contourStart)
                AccumulateEdge(this[idx - 1], this[contourStart], x, y, slop, ref windingNumber, ref evenOddParity, ref onEdge);
        }
        else
        {
            // Contours with curve verbs need flattening to polylines first.
            foreach (List<SKPoint> contour in Flatten(fixedSegments: 16, tolerance: Math.Max(tolerance, 1e-9f)))
            {
                // Ray-cast over every polyline segment, closing the loop from the last vertex back to the first.
                for (int i = 0, j = contour.Count - 1; i < contour.Count; j = i++)
                    AccumulateEdge(contour[j], contour[i], x, y, slop, ref windingNumber, ref evenOddParity, ref onEdge);
            }
        }

        // A hit on the edge wins regardless of fill. Otherwise even-odd fill types use parity and
        // all others use the winding number.
        return onEdge || (FillType is SKPathFillType.EvenOdd or SKPathFillType.InverseEvenOdd
            ? (evenOddParity & 1) != 0 : windingNumber != 0);
    }

    private static void AccumulateEdge(
        SKPoint p1, SKPoint p2,
        float x, float y, float slop,
        ref int windingNumber, ref int evenOddParity, ref bool onEdge)
    {
        // The half-open test skips horizontal edges, so the division is never by zero. A vertex
        // shared by two edges is also counted once. The edge counts when it crosses to the right
        // of the point.
        if ((p1.Y > y) != (p2.Y > y) && x < ((p2.X - p1.X) * (y - p1.Y) / (p2.Y - p1.Y)) + p1.X)
        {
            evenOddParity++;
            // Edges going toward larger Y add 1 and the rest subtract 1.
            windingNumber += p2.Y > p1.Y ? 1 : -1;
        }

        // Crossings must still be counted after an edge hit, but the distance test is no longer
        // needed.
        if (onEdge)
            return;

        // Only points inside the edge's bounding box grown by `slop` can lie within `slop` of it.
        if (x < Math.Min(p1.X, p2.X) - slop || x > Math.Max(p1.X, p2.X) + slop
            || y < Math.Min(p1.Y, p2.Y) - slop || y > Math.Max(p1.Y, p2.Y) + slop)
            return;

        (float ux, float uy) = (p2.X - p1.X, p2.Y - p1.Y);
        float lenSq = (ux * ux) + (uy * uy);
        // Projection onto the segment is clamped to its ends. A zero-length edge measures the
        // distance to p1.
        float t = lenSq <= 0 ? 0
            : Math.Clamp(((x - p1.X) * ux + (y - p1.Y) * uy) / lenSq, 0f, 1f);
        ux = p1.X + (t * ux) - x;
        uy = p1.Y + (t * uy) - y;
        onEdge = (ux * ux) + (uy * uy) <= slop * slop;
    }

    private static int ConicSegments(SKPoint p0, SKPoint p2, float weight, float tolerance)
    {
        double angle = Math.Acos(Math.Clamp(weight, -1f, 1f));
        double sin = Math.Sin(angle);
        if (sin < 1e-9)
            return 4;
        double radius = SKPoint.Distance(p0, p2) / (2 * sin);
        return (int)Math.Clamp(Math.Ceiling(1.5 * angle * Math.Sqrt(radius / (2 * tolerance))), 4, 4096);
    }

    private static int CurveSegments(float deviation, float tolerance) =>
        (int)Math.Clamp(Math.Ceiling(1.5 * Math.Sqrt(deviation / tolerance)), 4, 4096);

    private static float ChordDistance(SKPoint p1, SKPoint p2, SKPoint p3)
    {
        var (dx, dy) = (p2.X - p1.X, p2.Y - p1.Y);
        float len = MathF.Sqrt(dx * dx + dy * dy);
        return len > 0 ? MathF.Abs((p3.X - p1.X) * dy - (p3.Y - p1.Y) * dx) / len
            : SKPoint.Distance(p1, p3);
    }

    /// <summary>
    /// A curve on an empty path starts at (0, 0), and any curve forces explicit verbs.
    /// </summary>
    private void Store(byte store)
    {
        if (vc == 0)
            MoveTo(default);

        hasCurves = true;
        AppendVerb(store);
    }

    private void EnsureVerbs()
    {
        if (verbs != null) return;

        // Rebuilds the implicit verbs: one move, then a line for each remaining point. The +2
        // leaves room for the verb about to be added.
        verbs = new byte[Math.Max(4, vc + 2)];
        verbCapacity = 0;
        if (vc > 0)
        {
            verbs[verbCapacity++] = 0;
            for (int i = 1; i < vc; i++)
                verbs[verbCapacity++] = 1;
        }
    }

    private void AppendVerb(byte verb)
    {
        if (isDone)
            throw new InvalidOperationException(fa.gx.aE());

        if (verbs == null)
        {
            // An empty verb-less path records its first move implicitly.
            if (verb == 0 && vc == 0)
                return;

            EnsureVerbs();
        }

        if (verbCapacity == verbs!.Length)
            Array.Resize(ref verbs, Math.Max(4, verbCapacity * 2));

        verbs[verbCapacity++] = verb;
    }

    private void AppendPoint(SKPoint p)
    {
        if (isDone)
            throw new InvalidOperationException(fa.gx.aE());

        // Point storage grows by its current size, with at least 4 floats. Starting from empty
        // that gives 4, then 8, then 16.
        if (vc * 2 == capacity)
            Grow(Math.Max(4, capacity));

        points[count + (vc * 2)] = p.X;
        points[count + (vc * 2) + 1] = p.Y;
        vc++;
    }

    private void Grow(int morePoints)
    {
        PoolBuffer? store = segment;
        if (store != null)
        {
            // Passing the end of the allocation lets the pool extend it in place only while it is
            // still the latest one.
            if (!store.Grow(points, count + capacity, morePoints))
            {
                // The path's allocation cannot be extended in place: move its points to a fresh one.
                int offset = store.Allocate(capacity + morePoints, out float[] moved);
                // Only the floats in use are copied, not the spare capacity.
                Array.Copy(points, count, moved, offset, vc * 2);
                points = moved;
                count = offset;
            }

            capacity += morePoints;
        }
        else
        {
            // Own heap array: copy the points into a larger one.
            float[] old = new float[capacity + morePoints];
            // The heap copy starts at offset 0, so count resets.
            Array.Copy(points, count, old, 0, vc * 2);
            points = old;
            count = 0;
            capacity += morePoints;
            isShared = false;
        }
    }

    /// <summary>
    /// Reads verbs back in order, rebuilding the SKPath-style point layout. Slot 0 is always the
    /// current point.
    /// </summary>
    private struct FlatWalk(PathData p)
    {
        public const byte Done = byte.MaxValue;

        private readonly PathData PathData = p;
        private int Index;
        private int Point;
        private int Weight;
        private SKPoint Last;
        private SKPoint Contour;

        public byte Next(Span<SKPoint> destination, out float weight)
        {
            weight = 1;
            if (Index >= PathData.verbCapacity) return Done;

            byte want = PathData.verbs![Index++];
            // Every verb begins at the previous end point, matching how SkiaSharp's raw iterator
            // fills slot 0.
            destination[0] = Last;
            switch (want)
            {
                case 0:
                    destination[0] = PathData[Point++];
                    Last = Contour = destination[0];
                    break;

                case 1:
                    destination[1] = PathData[Point++];
                    Last = destination[1];
                    break;

                case 2:
                    destination[1] = PathData[Point++];
                    destination[2] = PathData[Point++];
                    Last = destination[2];
                    break;

                case 3:
                    destination[1] = PathData[Point++];
                    destination[2] = PathData[Point++];
                    weight = PathData.weights![Weight++];
                    Last = destination[2];
                    break;

                case 4:
                    destination[1] = PathData[Point++];
                    destination[2] = PathData[Point++];
                    destination[3] = PathData[Point++];
                    Last = destination[3];
                    break;

                case 5:
                    // A close moves the current point back to the contour's start, so a following
                    // verb continues from there.
                    Last = Contour;
                    break;
            }

            return want;
        }
    }
}
