using SkiaSharp;
using JalteTia.Core.Geometry;

namespace JalteTia.Rendering;

/// <summary>
/// Converts geometry-space outlines into SkiaSharp paths or PathData. Coordinates are shifted by an
/// origin in double precision before they are narrowed to float.
/// </summary>
public static class PathConverter
{
    /// <summary>
    /// Translates geometry-space coordinates by <paramref name="origin"/> in double precision
    /// before the cast.
    /// </summary>
    public static void Append(SKPath target, CurvePath path, Vector3d origin)
    {
        // The contour always starts at the path's start point. Each segment then adds only its
        // end, or an arc whose start is joined to the current point.
        target.MoveTo(P(path.Start, origin));
        foreach (var seg in path.Segments)
        {
            // A segment with an arc is emitted as conics. Any other segment is a straight line to
            // its end point.
            if (seg.Arc is { } arc)
                AppendArc(target, arc, origin);
            else
                target.LineTo(P(seg.End, origin));
        }

        if (path.IsClosed)
            target.Close();
    }

    /// <summary>
    /// Emits <paramref name="arc"/> as one rational conic per quarter of its sweep, weighted by
    /// the cosine of the half-span. The arc is joined to the current point by a line when the two
    /// are more than 1e-4 apart; an arc with no extent becomes a line to its end point.
    /// </summary>
    public static void AppendArc(SKPath target, EllipticArc arc, Vector3d origin)
    {
        // Only the X and Y parts of the axes count, so an arc that has extent only along Z is
        // treated as having no extent.
        var u = new Vector3d(arc.U.X, arc.U.Y, 0);
        var v = new Vector3d(arc.V.X, arc.V.Y, 0);
        // When both axes are shorter than 1e-15, the conic weight and control point would be
        // meaningless, so the arc falls back to a line.
        if (u.LengthSquared < 1e-30 && v.LengthSquared < 1e-30)
        {
            target.LineTo(P(arc.EndPoint, origin));
            return;
        }

        var startP = P(arc.StartPoint, origin);
        // On an empty target the arc opens the contour itself. Otherwise a gap larger than 1e-4 is
        // bridged by a line, so conics always start at the arc's start.
        if (target.PointCount == 0) target.MoveTo(startP);
        else if (SKPoint.Distance(target.LastPoint, startP) > 1e-4f) target.LineTo(startP);

        // Sweeps are cut into quarters so that every half-span stays within 45 degrees. The weight
        // then stays at or above about 0.707, and the division below never approaches zero.
        foreach (var (th, te) in arc.SplitQuarters())
        {
            double mid = (th + te) * 0.5;
            double halfSpan = (te - th) * 0.5;
            // The conic weight equals the cosine of the half-span. For a quarter arc the half-span
            // is pi/4, which gives a weight of about 0.7071.
            double wt = Math.Cos(halfSpan);
            // The control point lies on the mid-angle direction, pushed out by 1/weight. On a unit
            // circle a quarter arc puts it about 1.414 from the center.
            var ctrl = arc.Center + (arc.U * Math.Cos(mid) + arc.V * Math.Sin(mid)) / wt;
            target.ConicTo(P(ctrl, origin), P(arc.PointAt(te), origin), (float)wt);
        }
    }

    public static void Append(PathData target, CurvePath path, Vector3d origin)
    {
        // Mirrors the SKPath overload, so both targets receive the same verbs.
        target.MoveTo(P(path.Start, origin));
        foreach (var seg in path.Segments)
        {
            if (seg.Arc is { } arc)
                AppendArc(target, arc, origin);
            else
                target.LineTo(P(seg.End, origin));
        }

        if (path.IsClosed)
            target.Close();
    }

    /// <summary>
    /// Same emission as <see cref="AppendArc(SKPath, EllipticArc, Vector3d)"/>, into a
    /// <see cref="PathData"/>.
    /// </summary>
    internal static void AppendArc(PathData target, EllipticArc arc, Vector3d origin)
    {
        // Same degenerate-axis test as the SKPath overload: the Z parts are ignored.
        var u = new Vector3d(arc.U.X, arc.U.Y, 0);
        var v = new Vector3d(arc.V.X, arc.V.Y, 0);
        if (u.LengthSquared < 1e-30 && v.LengthSquared < 1e-30)
        {
            target.LineTo(P(arc.EndPoint, origin));
            return;
        }

        var startP = P(arc.StartPoint, origin);
        // PathData.PointCount counts points just as SKPath does, so the join rule matches the
        // SKPath overload.
        if (target.PointCount == 0) target.MoveTo(startP);
        else if (SKPoint.Distance(target.LastPoint, startP) > 1e-4f) target.LineTo(startP);

        foreach (var (th, te) in arc.SplitQuarters())
        {
            double mid = (th + te) * 0.5;
            double halfSpan = (te - th) * 0.5;
            double wt = Math.Cos(halfSpan);
            var ctrl = arc.Center + (arc.U * Math.Cos(mid) + arc.V * Math.Sin(mid)) / wt;
            target.ConicTo(P(ctrl, origin), P(arc.PointAt(te), origin), (float)wt);
        }
    }

    /// <summary>
    /// Flattens every contour to a polyline with <paramref name="curveSegments"/> segments per
    /// curve; a close repeats the contour's first point. Contours keep their order.
    /// </summary>
    public static List<List<SKPoint>> Flatten(PathData path, int curveSegments = 16) =>
        path.Flatten(curveSegments, tolerance: 0f);

    /// <summary>
    /// Flattens every contour to a polyline, splitting each curve into as many segments as it
    /// needs to stay within about <paramref name="tolerance"/> of the true outline, but no fewer
    /// than 4 and no more than 4096.
    /// </summary>
    public static List<List<SKPoint>> FlattenWithin(PathData path, float tolerance) =>
        path.Flatten(16, Math.Max(tolerance, 1e-9f));

    /// <summary>
    /// Subtracting in double before the cast keeps detail in large drawing coordinates. For
    /// example, 1e7 + 0.25 minus 1e7 gives 0.25, which a float could not hold before the
    /// subtraction.
    /// </summary>
    public static SKPoint P(Vector3d p, Vector3d origin) => new((float)(p.X - origin.X), (float)(p.Y - origin.Y));

    /// <summary>
    /// Keeps only the XY affine part of the matrix, with the translation moved by the origin. Z and
    /// perspective terms are dropped.
    /// </summary>
    public static SKMatrix ToSkMatrix(Matrix3d m, Vector3d origin) => new(
        (float)m.M00, (float)m.M01, (float)(m.M03 - origin.X),
        (float)m.M10, (float)m.M11, (float)(m.M13 - origin.Y),
        0, 0, 1);

    /// <summary>
    /// Flattens <paramref name="path"/> to polylines using <paramref name="curveSegments"/>
    /// segments per curved verb. A move starts a contour; lines, quadratics, conics and cubics
    /// extend it, each curve adding its interior subdivision points followed by its endpoint;
    /// <c>close</c> repeats the contour's first point.
    /// </summary>
    public static List<List<SKPoint>> Flatten(SKPath path, int curveSegments = 16) =>
        FlattenPath(path, curveSegments, 0f);

    /// <summary>
    /// Flattens <paramref name="path"/> within <paramref name="tolerance"/> of the true outline;
    /// see <see cref="FlattenWithin(PathData, float)"/>.
    /// </summary>
    public static List<List<SKPoint>> FlattenWithin(SKPath path, float tolerance) =>
        FlattenPath(path, 16, Math.Max(tolerance, 1e-9f));

    /// <summary>
    /// The conic weight is the cosine of the half-angle, and the radius follows from the chord.
    /// Example: weight 0.7071 with a chord of 1.414 gives angle 0.785 and radius 1. At tolerance
    /// 0.01 that yields ceil(1.5 * 0.785 * sqrt(50)) = 9 segments.
    /// </summary>
    private static int ConicSegments(SKPoint p0, SKPoint p2, float weight, float tolerance)
    {
        double angle = Math.Acos(Math.Clamp(weight, -1f, 1f));
        double sin = Math.Sin(angle);
        // A weight near 1 means a nearly flat conic, where the radius would divide by zero, so the
        // minimum of 4 segments is used.
        if (sin < 1e-9)
            return 4;
        double radius = SKPoint.Distance(p0, p2) / (2 * sin);
        return (int)Math.Clamp(Math.Ceiling(1.5 * angle * Math.Sqrt(radius / (2 * tolerance))), 4, 4096);
    }

    /// <summary>
    /// Segment count grows with the square root of the deviation over the tolerance. Example: a
    /// deviation of 1 at tolerance 0.01 gives 1.5 * 10 = 15 segments, clamped to the range 4 to
    /// 4096.
    /// </summary>
    private static int CurveSegments(float deviation, float tolerance) =>
        (int)Math.Clamp(Math.Ceiling(1.5 * Math.Sqrt(deviation / tolerance)), 4, 4096);

    /// <summary>
    /// Perpendicular distance from the point to the chord line. A zero-length chord falls back to
    /// the plain distance between the points.
    /// </summary>
    private static float ChordDistance(SKPoint p0, SKPoint p1, SKPoint point)
    {
        var (dx, dy) = (p1.X - p0.X, p1.Y - p0.Y);
        float len = MathF.Sqrt(dx * dx + dy * dy);
        return len > 0 ? MathF.Abs((point.X - p0.X) * dy - (point.Y - p0.Y) * dx) / len : SKPoint.Distance(p0, point);
    }

    private static List<List<SKPoint>> FlattenPath(SKPath path, int fixedSegments, float tolerance)
    {
        int segments = fixedSegments;
        var contours = new List<List<SKPoint>>();
        List<SKPoint>? contour = null;
        // The raw iterator fills pts[0] with the current point for every non-move verb, so each
        // curve starts from the previous end.
        using var iter = path.CreateRawIterator();
        var pts = new SKPoint[4];
        for (SKPathVerb verb; (verb = iter.Next(pts)) != SKPathVerb.Done;)
        {
            switch (verb)
            {
                case SKPathVerb.Move:
                    // Each move starts a new polyline. Verbs that come before any move are
                    // dropped, because contour is still null.
                    contour = [pts[0]];
                    contours.Add(contour);
                    break;

                case SKPathVerb.Line:
                    contour?.Add(pts[1]);
                    break;

                case SKPathVerb.Quad:
                    segments = tolerance > 0 ? CurveSegments(ChordDistance(pts[0], pts[2], pts[1]), tolerance) : fixedSegments;
                    for (int i = 1; i <= segments; i++)
                    {
                        // Index i starts at 1: the curve's start is already the last point of the
                        // contour, so it is not added twice.
                        float t = (float)i / segments;
                        float u = 1 - t;
                        contour?.Add(new SKPoint(
                            u * u * pts[0].X + 2 * u * t * pts[1].X + t * t * pts[2].X,
                            u * u * pts[0].Y + 2 * u * t * pts[1].Y + t * t * pts[2].Y));
                    }

                    break;

                case SKPathVerb.Conic:
                {
                    float weight = iter.ConicWeight();

                    segments = tolerance > 0 ? ConicSegments(pts[0], pts[2], weight, tolerance) : fixedSegments;
                    for (int i = 1; i <= segments; i++)
                    {
                        float t = (float)i / segments;
                        float u = 1 - t;
                        float w0 = u * u;
                        float w1 = 2 * u * t * weight;
                        float w2 = t * t;
                        // The rational sum stays positive for positive weights, so the division is
                        // defined across t from 0 to 1.
                        float sum = w0 + w1 + w2;
                        contour?.Add(new SKPoint(
                            (w0 * pts[0].X + w1 * pts[1].X + w2 * pts[2].X) / sum,
                            (w0 * pts[0].Y + w1 * pts[1].Y + w2 * pts[2].Y) / sum));
                    }

                    break;
                }

                case SKPathVerb.Cubic:
                    segments = tolerance > 0 ? CurveSegments(Math.Max(ChordDistance(pts[0], pts[3], pts[1]), ChordDistance(pts[0], pts[3], pts[2])), tolerance) : fixedSegments;
                    for (int i = 1; i <= segments; i++)
                    {
                        float t = (float)i / segments;
                        float u = 1 - t;
                        contour?.Add(new SKPoint(
                            u * u * u * pts[0].X + 3 * u * u * t * pts[1].X + 3 * u * t * t * pts[2].X + t * t * t * pts[3].X,
                            u * u * u * pts[0].Y + 3 * u * u * t * pts[1].Y + 3 * u * t * t * pts[2].Y + t * t * t * pts[3].Y));
                    }

                    break;

                case SKPathVerb.Close:
                    // The repeated first point makes the closing edge explicit in the polyline.
                    if (contour is { Count: > 0 })
                        contour.Add(contour[0]);
                    break;
            }
        }

        return contours;
    }
}
