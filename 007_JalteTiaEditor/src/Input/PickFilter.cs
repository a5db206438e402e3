using System;
using System.Collections.Generic;
using System.Linq;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Rendering;

namespace JalteTia.Editor.Input;

/// <summary>what a pick means: one primitive kind, a predicate over entities, a tip for each candidate,
/// and optionally a finder that overrides the pick.</summary>
public sealed class PickFilter
{
    public required string Name { get; init; }
    /// <summary>what to pick by: whole entities, the nearest segment, a vertex near the point, or the
    /// closed region containing it.</summary>
    public PickTarget Target { get; init; }
    /// <summary>predicate over candidates; null accepts everything.</summary>
    public Func<Entity, bool>? Accepts { get; init; }
    public Func<Entity, string>? Describe { get; init; }
    /// <summary>tip for a hit on one segment or vertex of an entity, given its index.</summary>
    public Func<Entity, int, string>? DescribeSegment { get; init; }
    /// <summary>replaces the aperture pick: given the click (WCS point, aperture) it returns the hits,
    /// nearest first. when set, Target and Accepts are not used.</summary>
    public Func<Vector3d, double, IReadOnlyList<PickHit>>? Finder { get; init; }
    public Action? Refresh { get; set; }
    /// <summary>the tip shown when a candidate is rejected by this filter.</summary>
    public string? Rejected { get; init; }
    /// <summary>
    /// For example, a Name of "door" gives "not door: pick door".
    /// </summary>
    public string RejectedMessage => Rejected ?? $"not {Name}: pick {Name}";

    public bool Accept(Entity e) => Accepts?.Invoke(e) ?? true;

    public IReadOnlyList<PickHit> Find(DisplayList? list, Vector3d p, double tolerance)
    {
        // A Finder runs before the null check, so it still answers when there is no display list.
        if (Finder is not null) return Finder(p, tolerance);
        if (list is null) return [];
        return Target switch
        {
            PickTarget.Segment => Segments(list, p, tolerance),
            PickTarget.Region => Regions(list, p),
            PickTarget.Vertex => Vertices(list, p, tolerance),
            _ => [.. HitTester.PickAll(list, p.X, p.Y, tolerance).Where(Accept).Select(Leaf)],
        };
    }

    public static string DefaultTip(Entity e) => e.DisplayName + "  (" + e.Layer.Name;

    /// <summary>the points of an entity: a polyline's vertices, or a line's two ends; none for anything
    /// else.</summary>
    public static IReadOnlyList<Vector3d> PointsOf(Entity e) => e switch
    {
        Polyline p => p.GetVerticesWcs().ToList(),
        Line l => [l.Start, l.End],
        _ => [],
    };

    private static bool Closed(Entity e) => e is Polyline { IsClosed: true };

    /// <summary>the ring an entity is measured by: a flat polyline facing up is read straight from its
    /// vertices, anything else from PointsOf.</summary>
    private static IReadOnlyList<Vector3d> Ring(Entity e) =>
        e is Polyline { Is3D: false } p && p.Normal is { X: 0, Y: 0, Z: > 0 } ? new Flat(p.Vertices) : PointsOf(e);

    /// <summary>each accepted candidate under the aperture with the segment of its ring nearest the point,
    /// nearest first: the nearest segment within twice the tolerance, else the nearest of all.</summary>
    private List<PickHit> Segments(DisplayList list, Vector3d p, double tolerance)
    {
        var hits = new List<(PickHit Hit, double Distance)>();
        foreach (var root in HitTester.PickAll(list, p.X, p.Y, tolerance).Where(Accept))
        {
            var pts = Ring(root);
            // A closed ring gets one extra segment from the last point back to the first. Fewer
            // than two points give no segments.
            var segmentCount = pts.Count < 2 ? 0 : Closed(root) ? pts.Count : pts.Count - 1;
            var (i, d) = NearestSegment(pts, segmentCount, p, tolerance * 2);
            // This is a second pass with unbounded bounds, so every segment qualifies. The index
            // stays -1 only when the ring has no segments, and then the entity is dropped.
            if (i < 0 || d > tolerance * 2) (i, d) = NearestSegment(pts, segmentCount, p, double.PositiveInfinity);
            if (i < 0) continue;

            var a = pts[i];
            // This modulo only wraps on the closing segment of a closed ring.
            var b = pts[(i + 1) % pts.Count];
            var hit = new PickHit(DescribeSegment?.Invoke(root, i) ?? $"Edge {i + 1} of {Describe?.Invoke(root) ?? DefaultTip(root)}")
            {
                Entity = root,
                Index = i,
                From = a,
                To = b,
            };
            hits.Add((hit, d));
        }
        return [.. hits.OrderBy(h => h.Distance).Select(h => h.Hit)];
    }

    /// <summary>the segment of the ring nearest the point among those whose bounds, widened by the
    /// tolerance, contain it; index -1 when there is none.</summary>
    private static (int Index, double Distance) NearestSegment(IReadOnlyList<Vector3d> pts, int segments,
        Vector3d p, double tolerance)
    {
        var nearest = -1;
        var dist = double.MaxValue;
        if (segments == 0) return (nearest, dist);
        var a = pts[0];
        for (var i = 0; i < segments; i++)
        {
            // On a closed ring the last segment wraps back to the first point. Indexing by (i + 1)
            // is safe because segments is never more than pts.Count.
            var b = pts[(i + 1) < pts.Count ? (i + 1) : 0];
            // This cheap bounds test skips the distance math for segments whose widened box cannot
            // contain the point.
            if (Math.Min(a.X, b.X) - tolerance <= p.X && Math.Max(a.X, b.X) + tolerance >= p.X
             && Math.Min(a.Y, b.Y) - tolerance <= p.Y && Math.Max(a.Y, b.Y) + tolerance >= p.Y)
            {
                var d = SegmentDistance(p, a, b);
                if (d < dist) { nearest = i; dist = d; }
            }
            a = b;
        }
        return (nearest, dist);
    }

    private List<PickHit> Regions(DisplayList list, Vector3d p)
    {
        Func<Entity, bool>? skip = HitTester.SkipPick;
        // Several display items can share one root. Reference equality keeps each root to one hit,
        // even if the entity overrides Equals.
        var seen = new HashSet<Entity>(ReferenceEqualityComparer.Instance);
        var hits = new List<(PickHit Hit, double Size)>();
        // The query rectangle has zero size, which gives the items whose bounds hold the click
        // point itself.
        foreach (var d in list.Index.Query(Rect2d.Around(p.X, p.Y, 0)))
        {
            var root = d.Root;
            if (!seen.Add(root) || !Closed(root)) continue;
            if (skip?.Invoke(root) is true) continue;
            if (!Accept(root) || !d.IsVisible) continue;
            var outline = Ring(root);
            if (outline.Count >= 3 && Inside(outline, p))
                hits.Add((new PickHit(Describe?.Invoke(root) ?? DefaultTip(root)) { Entity = root, Outline = outline }, Math.Abs(Area(outline))));
        }
        // smallest first: a region drawn within another is the one under the crosshair
        return [.. hits.OrderBy(h => h.Size).Select(h => h.Hit)];
    }

    private List<PickHit> Vertices(DisplayList list, Vector3d p, double tolerance)
    {
        var hits = new List<(PickHit Hit, double Distance)>();
        // This uses a wider aperture. Each vertex is then kept only if it lies within the
        // tolerance box.
        foreach (var root in HitTester.PickAll(list, p.X, p.Y, tolerance * 2).Where(Accept))
        {
            var pts = Ring(root);
            for (var i = 0; i < pts.Count; i++)
            {
                var dx = pts[i] .X - p.X;
                var dy = pts[i] .Y - p.Y;
                // The test is a square box, not a circle. For example, with tolerance 1 a vertex
                // at dx=0.9, dy=0.9 passes.
                if (Math.Abs(dx) > tolerance || Math.Abs(dy) > tolerance) continue;
                // A flat polyline's Z is taken from its Elevation rather than the vertex.
                var vertex = root is Polyline { Is3D: false } pl
                    ? new Vector3d(pts[i] .X, pts[i] .Y, pl.Elevation)
                    : pts[i] ;
                hits.Add((new PickHit(DescribeSegment?.Invoke(root, i) ?? $"Vertex {i + 1} of {Describe?.Invoke(root) ?? DefaultTip(root)}")
                {
                    Entity = root,
                    Index = i,
                    Point = vertex,
                }, dx * dx + dy * dy));
            }
        }
        return [.. hits.OrderBy(h => h.Distance).Select(h => h.Hit)];
    }

    /// <summary>distance from p to the segment a-b, in plan.</summary>
    public static double SegmentDistance(Vector3d p, Vector3d a, Vector3d b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var len2 = dx * dx + dy * dy;
        // A zero-length segment gives t = 0, which measures the distance to a. For example, with
        // a=(0,0), b=(4,0) and p=(2,3), t is 0.5, the foot is (2,0) and the distance is 3.
        var t = len2 <= 0 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2, 0, 1);
        var ex = p.X - (a.X + dx * t);
        var ey = p.Y - (a.Y + dy * t);
        return Math.Sqrt(ex * ex + ey * ey);
    }

    /// <summary>even-odd test of the point against the ring, in plan.</summary>
    public static bool Inside(IReadOnlyList<Vector3d> ring, Vector3d p)
    {
        var c = false;
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
        {
            var (a, b) = (ring[i] , ring[j] );
            // The strict comparison on Y skips horizontal edges, so the division never sees b.Y
            // equal to a.Y.
            if (a.Y > p.Y != b.Y > p.Y && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X) c = !c;
        }
        return c;
    }

    private static double Area(IReadOnlyList<Vector3d> ring)
    {
        double sum = 0;
        for (var i = 0; i < ring.Count; i++)
        {
            var (p, q) = (ring[i] , ring[(i + 1) % ring.Count] );
            // This is the shoelace term. For example, the square (0,0),(2,0),(2,2),(0,2) sums to
            // 8, giving an area of 4.
            sum += (p.X * q.Y - q.X * p.Y);
        }
        return sum / 2;
    }

    private PickHit Leaf(Entity e) => new(Describe?.Invoke(e) ?? DefaultTip(e)) { Entity = e };

    /// <summary>a lightweight polyline's vertices, read as their locations without copying them.</summary>
    private sealed class Flat(List<PolylineVertex> v) : IReadOnlyList<Vector3d>
    {
        public Vector3d this[int index] => v[index].Location;
        public int Count => v.Count;
        public IEnumerator<Vector3d> GetEnumerator() => v.Select(x => x.Location).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
