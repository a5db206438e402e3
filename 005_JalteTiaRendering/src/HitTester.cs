using SkiaSharp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;

namespace JalteTia.Rendering;

/// <summary>
/// Picking and window/crossing/fence selection over a display list. Candidates come from the
/// list's spatial index; each visible part is tested in its entity-local space: flattened strokes
/// by distance, fills and area boundaries by containment, loose points by distance.
/// </summary>
public static class HitTester
{
    /// <summary>Exact geometry answers (the editor's), used before the flattened display geometry.</summary>
    public static IExactGeometry? Exact { get; set; }

    /// <summary>Entities that picking passes over.</summary>
    public static Func<Entity, bool>? SkipPick { get; set; }

    /// <summary>Entities within <paramref name="tolerance"/> of (x, y), topmost (last drawn) first.</summary>
    public static IReadOnlyList<Entity> PickAll(DisplayList list, double x, double y, double tolerance)
    {
        var hits = new List<EntityGeometry>();
        foreach (var g in list.Index.Query(Rect2d.Around(x, y, tolerance)))
        {
            if (!g.IsVisible || SkipPick?.Invoke(g.Root) == true) continue;
            double? exact = Exact?.Distance(g.Root, null, x, y, tolerance);
            if (exact is { } d ? d <= tolerance : Touches(g, x, y, tolerance)) hits.Add(g);
        }
        return hits.OrderByDescending(g => g.Band).ThenByDescending(g => g.Order).Select(g => g.Root).ToList();
    }

    /// <summary>Window (wholly inside) or crossing (touching) selection by an axis-aligned rectangle.</summary>
    public static List<Entity> SelectRectangle(DisplayList list, double x1, double y1, double x2, double y2, bool crossing)
    {
        var found = new List<Entity>();
        PreviewRectangle(list, x1, y1, x2, y2, crossing, int.MaxValue, found);
        return found;
    }

    /// <summary>Window or crossing selection by a polygon (lasso, twisted box).</summary>
    public static List<Entity> SelectPolygon(DisplayList list, IReadOnlyList<Vector3d> polygon, bool crossing)
    {
        var found = new List<Entity>();
        PreviewPolygon(list, polygon, crossing, int.MaxValue, found);
        return found;
    }

    /// <summary>Entities the open polyline <paramref name="fence"/> crosses.</summary>
    public static List<Entity> SelectFence(DisplayList list, IReadOnlyList<Vector3d> fence)
    {
        var found = new List<Entity>();
        if (fence.Count < 2) return found;
        foreach (var g in Candidates(list, fence))
        {
            var o = g.Origin;
            var line = fence.Select(p => new SKPoint((float)(p.X - o.X), (float)(p.Y - o.Y))).ToArray();
            if (Segments(g).Any(s => CrossesPolyline(s.A, s.B, line, false))) found.Add(g.Root);
        }
        return found;
    }

    /// <summary>
    /// Adds to <paramref name="found"/> what a rectangle selection would take, stopping after
    /// <paramref name="limit"/> entities; false when it stopped early.
    /// </summary>
    public static bool PreviewRectangle(DisplayList list, double x1, double y1, double x2, double y2, bool crossing,
                                        int limit, ICollection<Entity> found) =>
        PreviewPolygon(list, [new(Math.Min(x1, x2), Math.Min(y1, y2), 0), new(Math.Max(x1, x2), Math.Min(y1, y2), 0),
                              new(Math.Max(x1, x2), Math.Max(y1, y2), 0), new(Math.Min(x1, x2), Math.Max(y1, y2), 0)],
                       crossing, limit, found);

    /// <summary>Polygon form of <see cref="PreviewRectangle"/>.</summary>
    public static bool PreviewPolygon(DisplayList list, IReadOnlyList<Vector3d> polygon, bool crossing,
                                      int limit, ICollection<Entity> found)
    {
        if (polygon.Count < 3) return true;
        int taken = 0;
        foreach (var g in Candidates(list, polygon))
        {
            var o = g.Origin;
            var ring = polygon.Select(p => new SKPoint((float)(p.X - o.X), (float)(p.Y - o.Y))).ToArray();
            if (!(crossing ? Crosses(g, ring) : Inside(g, ring))) continue;
            if (taken++ >= limit) return false;
            found.Add(g.Root);
        }
        return true;
    }

    private static IEnumerable<EntityGeometry> Candidates(DisplayList list, IReadOnlyList<Vector3d> area)
    {
        var box = new Rect2d(area.Min(p => p.X), area.Min(p => p.Y), area.Max(p => p.X), area.Max(p => p.Y));
        return list.Index.Query(box).Where(g => g.IsVisible).OrderBy(g => g.Band).ThenBy(g => g.Order);
    }

    private static bool Touches(EntityGeometry g, double x, double y, double tolerance)
    {
        var p = g.ToLocal(x, y);
        float tol = (float)tolerance;
        foreach (var part in g.Parts)
        {
            if (!part.Visibility.IsVisible) continue;
            if (!part.Fill.IsEmpty && part.Fill.Contains(p.X, p.Y, tol)) return true;
            if (part.AreaContains(p.X, p.Y, tol)) return true;
            foreach (var point in part.Points)
                if (SKPoint.Distance(point, p) <= tol) return true;
        }
        return Segments(g).Any(s => Distance(p, s.A, s.B) <= tol);
    }

    /// <summary>Every flattened stroke and fill-outline segment of the visible parts, local space.</summary>
    private static IEnumerable<(SKPoint A, SKPoint B)> Segments(EntityGeometry g)
    {
        foreach (var part in g.Parts)
        {
            if (!part.Visibility.IsVisible) continue;
            foreach (var path in new[] { part.Stroke, part.Fill })
                foreach (var contour in path.Flatten(8, 0))
                {
                    if (contour.Count == 1) yield return (contour[0], contour[0]);
                    for (int i = 1; i < contour.Count; i++) yield return (contour[i - 1], contour[i]);
                }
            foreach (var point in part.Points.ToArray()) yield return (point, point);
        }
    }

    private static bool Inside(EntityGeometry g, SKPoint[] ring)
    {
        bool any = false;
        foreach (var (a, b) in Segments(g))
        {
            any = true;
            if (!InPolygon(a, ring) || !InPolygon(b, ring)) return false;
        }
        return any;
    }

    private static bool Crosses(EntityGeometry g, SKPoint[] ring)
    {
        foreach (var (a, b) in Segments(g))
            if (InPolygon(a, ring) || InPolygon(b, ring) || CrossesPolyline(a, b, ring, true)) return true;
        // A selection area wholly inside a fill still takes it.
        foreach (var part in g.Parts)
            if (part.Visibility.IsVisible && !part.Fill.IsEmpty && part.Fill.Contains(ring[0].X, ring[0].Y, 0)) return true;
        return false;
    }

    private static bool InPolygon(SKPoint p, SKPoint[] ring)
    {
        bool inside = false;
        for (int i = 0, j = ring.Length - 1; i < ring.Length; j = i++)
            if ((ring[i].Y > p.Y) != (ring[j].Y > p.Y)
                && p.X < (ring[j].X - ring[i].X) * (p.Y - ring[i].Y) / (ring[j].Y - ring[i].Y) + ring[i].X)
                inside = !inside;
        return inside;
    }

    private static bool CrossesPolyline(SKPoint a, SKPoint b, SKPoint[] line, bool closed)
    {
        int count = closed ? line.Length : line.Length - 1;
        for (int i = 0; i < count; i++)
            if (SegmentsMeet(a, b, line[i], line[(i + 1) % line.Length])) return true;
        return false;
    }

    private static bool SegmentsMeet(SKPoint p1, SKPoint p2, SKPoint q1, SKPoint q2)
    {
        static float Cross(SKPoint o, SKPoint a, SKPoint b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        float d1 = Cross(q1, q2, p1), d2 = Cross(q1, q2, p2), d3 = Cross(p1, p2, q1), d4 = Cross(p1, p2, q2);
        if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0))) return true;
        // Touching or collinear overlap.
        return (d1 == 0 && Distance(p1, q1, q2) < 1e-6f) || (d2 == 0 && Distance(p2, q1, q2) < 1e-6f)
            || (d3 == 0 && Distance(q1, p1, p2) < 1e-6f) || (d4 == 0 && Distance(q2, p1, p2) < 1e-6f);
    }

    /// <summary>Distance from <paramref name="p"/> to the segment <paramref name="a"/>-<paramref name="b"/>.</summary>
    public static float Distance(SKPoint p, SKPoint a, SKPoint b)
    {
        float dx = b.X - a.X, dy = b.Y - a.Y;
        float length = dx * dx + dy * dy;
        // A zero-length segment is its end point.
        float t = length > 0 ? Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / length, 0, 1) : 0;
        return SKPoint.Distance(p, new SKPoint(a.X + t * dx, a.Y + t * dy));
    }

    /// <summary>Whether the segment <paramref name="a"/>-<paramref name="b"/> meets the rectangle (edges included).</summary>
    public static bool Intersects(SKPoint a, SKPoint b, SKRect r)
    {
        if (r.Contains(a) || r.Contains(b)) return true;
        // Liang-Barsky clip of the segment against the rectangle.
        float t0 = 0, t1 = 1, dx = b.X - a.X, dy = b.Y - a.Y;
        ReadOnlySpan<(float P, float Q)> edges = [(-dx, a.X - r.Left), (dx, r.Right - a.X), (-dy, a.Y - r.Top), (dy, r.Bottom - a.Y)];
        foreach (var (p, q) in edges)
        {
            if (p == 0)
            {
                if (q < 0) return false;
                continue;
            }
            float t = q / p;
            if (p < 0) { if (t > t1) return false; t0 = Math.Max(t0, t); }
            else { if (t < t0) return false; t1 = Math.Min(t1, t); }
        }
        return t0 <= t1;
    }
}
