/*
 * Clips polylines and polygons against a list of clip regions; a point counts as in view only when
 * it is inside every region, using an even-odd rule over that region's loops. ClipPathToShapes
 * cuts each segment at its crossings with all loop edges, keeps the sub-spans whose midpoints are
 * in view, and joins touching spans into open pieces. ClipLoopsToShapes runs Sutherland-Hodgman
 * passes instead, but only for regions made of one loop whose vertices sit at the corners of their
 * bounds; other regions leave the polygons unchanged. Both clipping paths share the crossing and
 * intersection helpers at the end, and no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;

namespace AreaTracing;

internal static class PathClipping
{
    /// <summary>
    /// True when the point lies inside every one of the <paramref name="clipLoops"/>.
    /// </summary>
    public static bool ContainsPoint(SKPoint p, IReadOnlyList<ClipRegion> clipLoops)
    {
        // All over an empty list is true, so with no regions every point counts as contained.
        return clipLoops.All(loop => IsInsideRegion(p, loop));
    }

    /// <summary>
    /// Even-odd test of the point against all loops of the region, after a quick rejection
    /// against the region's bounds (with a small tolerance) when those are set.
    /// </summary>
    private static bool IsInsideRegion(SKPoint p, ClipRegion region)
    {
        // When Bounds is empty, the quick rejection is skipped and the ray test alone decides.
        if (!region.Bounds.IsEmpty)
        {
            // The 0.01 tolerance keeps points lying on the border from being rejected by float
            // rounding, such as crossings produced by the clipping below.
            if (p.X < region.Bounds.Left - 0.01f || p.X > region.Bounds.Right + 0.01f ||
                p.Y < region.Bounds.Top - 0.01f || p.Y > region.Bounds.Bottom + 0.01f)
            {
                return false;
            }
        }

        // The parity flag is shared across all loops of the region, so a loop nested inside
        // another acts as a hole.
        bool inside = false;
        foreach (List<SKPoint> loop in region.Loops)
        {
            int previous = loop.Count - 1;
            for (int current = 0; current < loop.Count; current++)
            {
                SKPoint a = loop[current];
                SKPoint b = loop[previous];
                // The half-open straddle test counts a vertex lying exactly at p.Y once, not
                // twice. It also ensures a.Y != b.Y, so the division cannot be by zero. The
                // crossing only counts when it lies to the right of p.
                if ((a.Y > p.Y) != (b.Y > p.Y) &&
                    p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                {
                    inside = !inside;
                }

                previous = current;
            }
        }

        return inside;
    }

    /// <summary>
    /// Clips <paramref name="polyline"/> against <paramref name="clipLoops"/>,
    /// returning the contiguous in-view pieces.
    /// </summary>
    /// <param name="closed">
    /// When true, the first and last points are treated as one segment — a ring's closing edge
    /// is crossed and clipped just like any of its other edges.
    /// </param>
    public static List<ClippedPath> ClipPathToShapes(
        List<SKPoint> polyline,
        bool closed,
        IReadOnlyList<ClipRegion> clipLoops)
    {
        // Fast path: the input is returned whole, keeping its closed flag, only when no edge
        // crosses a loop strictly inside the segment. Every piece built below is open.
        if (clipLoops.Count == 0 ||
            (polyline.All(point => ContainsPoint(point, clipLoops)) &&
             !SegmentCrossesAnyLoop(polyline, closed, clipLoops)))
        {
            return [new ClippedPath(polyline, closed)];
        }

        var results = new List<ClippedPath>();
        List<SKPoint>? current = null;
        // A closed ring adds the wrap-around segment from the last point back to the first.
        int span = closed ? polyline.Count : polyline.Count - 1;
        for (int segment = 0; segment < span; segment++)
        {
            SKPoint a = polyline[segment];
            SKPoint b = polyline[(segment + 1) % polyline.Count];

            // 0 and 1 bound the segment, and each crossing with any loop edge of any region adds a
            // cut point.
            var parameters = new List<float> { 0f, 1f };
            foreach (ClipRegion loop in clipLoops)
            {
                foreach (List<SKPoint> loopPoints in loop.Loops)
                {
                    int count = loopPoints.Count;
                    int prev = count - 1;
                    for (int current_i = 0; current_i < count; current_i++)
                    {
                        SKPoint p3 = loopPoints[prev];
                        SKPoint p4 = loopPoints[current_i];
                        if (SegmentIntersectionParam(a, b, p3, p4) is { } t)
                        {
                            parameters.Add(t);
                        }

                        prev = current_i;
                    }
                }
            }

            // For example, crossings at 0.7 and 0.3 give the spans [0,0.3], [0.3,0.7] and [0.7,1].
            parameters.Sort();

            for (int i = 0; i + 1 < parameters.Count; i++)
            {
                float t1 = parameters[i];
                float t2 = parameters[i + 1];
                // Crossings that coincide, as at a loop vertex shared by two edges, produce
                // zero-length spans; these are skipped.
                if (t2 - t1 < 1e-06)
                {
                    continue;
                }

                // Being in view can only change at a cut, so the span's midpoint decides for the
                // whole span.
                SKPoint mid = Lerp(a, b, (t1 + t2) / 2f);
                if (ContainsPoint(mid, clipLoops))
                {
                    SKPoint p1 = Lerp(a, b, t1);
                    SKPoint p2 = Lerp(a, b, t2);
                    // A span extends the running piece when it starts within 0.01 of the piece's
                    // end. This joins adjacent spans on one segment as well as the t=1 end of one
                    // segment to the t=0 start of the next.
                    if (current is { Count: > 0 } &&
                        (current[^1] - p1).Length < 0.01f)
                    {
                        current.Add(p2);
                    }
                    else
                    {
                        if (current is { Count: > 1 })
                        {
                            results.Add(new ClippedPath(current, false));
                        }

                        current = [p1, p2];
                    }
                }
                else if (current is { Count: > 1 })
                {
                    // An out-of-view span ends the running piece.
                    results.Add(new ClippedPath(current, false));
                    current = null;
                }
            }
        }

        // The final piece is flushed. On a closed ring, the pieces on either side of the start
        // point are not merged.
        if (current is { Count: > 1 })
        {
            results.Add(new ClippedPath(current, false));
        }

        return results;
    }

    public static List<List<SKPoint>> ClipLoopsToShapes(
        List<List<SKPoint>> polylines,
        IReadOnlyList<ClipRegion> clipLoops)
    {
        // This fast path checks vertices only, not edge crossings.
        if (clipLoops.Count == 0 ||
            polylines.All(polyline =>
                polyline.All(point => ContainsPoint(point, clipLoops))))
        {
            return polylines;
        }

        List<List<SKPoint>> results = polylines;
        foreach (ClipRegion clipLoop in clipLoops)
        {
            // Only single-loop regions that pass the corner test clip anything. Results with fewer
            // than three points cannot form a polygon and are dropped.
            if (clipLoop.Loops.Count == 1 &&
                IsTruelyRectangular(clipLoop.Loops[0], clipLoop.Bounds))
            {
                results = results
                    .Select(polyline => ClipToRectangle(polyline, clipLoop.Bounds))
                    .Where(polyline => polyline.Count >= 3)
                    .ToList();
            }
        }

        return results;
    }

    /// <returns>True if all loop vertices lie near a corner of the given rectangle.</returns>
    private static bool IsTruelyRectangular(List<SKPoint> boundaryLoop, SKRect boundary)
    {
        // Each vertex must be within 0.05 of both a vertical and a horizontal bound line, which
        // puts it near a corner. An empty loop passes.
        return boundaryLoop.All(point =>
        {
            bool onVerticalEdge =
                Math.Abs(point.X - boundary.Left) < .05f || Math.Abs(point.X - boundary.Right) < .05f;
            bool onHorizontalEdge =
                Math.Abs(point.Y - boundary.Top) < .05f || Math.Abs(point.Y - boundary.Bottom) < .05f;
            return onVerticalEdge && onHorizontalEdge;
        });
    }

    private static List<SKPoint> ClipToRectangle(List<SKPoint> polyline, SKRect boundary)
    {
        // Each pass clips against one half-plane, and the four passes together cut to the
        // rectangle. The later passes are skipped once nothing remains.
        List<SKPoint> result = polyline;

        result = ClipPolygonEdge(result,
            p => p.X >= boundary.Left,
            (prev, curr) => IntersectAtX(prev, curr, boundary.Left));
        result = result.Count == 0 ? result : ClipPolygonEdge(result,
            p => p.X <= boundary.Right,
            (prev, curr) => IntersectAtX(prev, curr, boundary.Right));
        result = result.Count == 0 ? result : ClipPolygonEdge(result,
            p => p.Y >= boundary.Top,
            (prev, curr) => IntersectAtY(prev, curr, boundary.Top));
        result = result.Count == 0 ? result : ClipPolygonEdge(result,
            p => p.Y <= boundary.Bottom,
            (prev, curr) => IntersectAtY(prev, curr, boundary.Bottom));

        return result;
    }

    /// <summary>
    /// One Sutherland-Hodgman pass: keeps polygon vertices where
    /// <paramref name="inside"/> is true and synthesizes the edge crossing via
    /// <paramref name="intersect"/> wherever an edge straddles the boundary.
    /// </summary>
    internal static List<SKPoint> ClipPolygonEdge(
        List<SKPoint> polyline,
        Func<SKPoint, bool> inside,
        Func<SKPoint, SKPoint, SKPoint> intersect)
    {
        var result = new List<SKPoint>();
        for (int i = 0; i < polyline.Count; i++)
        {
            SKPoint current = polyline[i];
            // For i=0 the previous vertex wraps to the last one, so the input is treated as a
            // closed polygon.
            SKPoint previous = polyline[(i + polyline.Count - 1) % polyline.Count];
            if (inside(current))
            {
                if (!inside(previous))
                {
                    // The edge enters the kept side, so the crossing is added before the current
                    // vertex.
                    result.Add(intersect(previous, current));
                }

                result.Add(current);
            }
            else if (inside(previous))
            {
                // The edge leaves the kept side, so only the crossing is added.
                result.Add(intersect(previous, current));
            }
        }

        return result;
    }

    private static bool SegmentCrossesAnyLoop(
        List<SKPoint> polyline,
        bool closed,
        IReadOnlyList<ClipRegion> clipLoops)
    {
        int span = closed ? polyline.Count : polyline.Count - 1;
        for (int segment = 0; segment < span; segment++)
        {
            foreach (ClipRegion clipLoop in clipLoops)
            {
                foreach (List<SKPoint> loop in clipLoop.Loops)
                {
                    int loopCount = loop.Count;
                    int previous = loopCount - 1;
                    for (int current = 0; current < loopCount; current++)
                    {
                        SKPoint a = polyline[segment];
                        SKPoint b = polyline[(segment + 1) % polyline.Count];
                        // Touches at t near 0 or 1 fall on the polyline's own vertices, whose
                        // containment the caller has already checked, so only crossings strictly
                        // inside a segment count.
                        if (SegmentIntersectionParam(a, b, loop[previous], loop[current]) is { } t &&
                            t > 0.0001 && t < 0.9999)
                        {
                            return true;
                        }

                        previous = current;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Parameter along segment (a,b) at which it crosses segment (p,q), or null when they do
    /// not cross — including when the lines are parallel or collinear.
    /// </summary>
    private static float? SegmentIntersectionParam(SKPoint a, SKPoint b, SKPoint p, SKPoint q)
    {
        // Solves a + t·r = p + u·s with 2D cross products. For example, a=(0,0), b=(2,0),
        // p=(1,-1), q=(1,1) gives a denominator of 4 and t = u = 0.5.
        var r = new SKPoint(b.X - a.X, b.Y - a.Y);
        var s = new SKPoint(q.X - p.X, q.Y - p.Y);
        float denominator = r.X * s.Y - r.Y * s.X;
        if (Math.Abs(denominator) < 1e-09)
        {
            return null;
        }

        var diff = new SKPoint(p.X - a.X, p.Y - a.Y);
        float t = (diff.X * s.Y - diff.Y * s.X) / denominator;
        float u = (diff.X * r.Y - diff.Y * r.X) / denominator;
        // Both bounds are inclusive, so touching at an endpoint counts as a crossing.
        return t is >= 0f and <= 1f && u is >= 0f and <= 1f ? t : null;
    }

    private static SKPoint Lerp(SKPoint a, SKPoint b, float t)
    {
        // t=0 yields a and t=1 yields b.
        return new SKPoint(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
    }

    internal static SKPoint IntersectAtX(SKPoint a, SKPoint b, float x)
    {
        // Callers only pass edges that straddle x, so a.X != b.X. For example, a=(0,0), b=(4,2),
        // x=1 gives (1,0.5).
        return new SKPoint(x, a.Y + (b.Y - a.Y) * (x - a.X) / (b.X - a.X));
    }

    internal static SKPoint IntersectAtY(SKPoint a, SKPoint b, float y)
    {
        // Mirrors IntersectAtX with the axes swapped; the straddle keeps a.Y != b.Y.
        return new SKPoint(a.X + (b.X - a.X) * (y - a.Y) / (b.Y - a.Y), y);
    }

    /// <summary>
    /// Closed is true only when the fast path returns the input unchanged.
    /// </summary>
    public sealed record ClippedPath(List<SKPoint> Points, bool Closed);
}
