using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;

namespace JalteTia.Editor.Commands;

/// <summary>
/// Lightweight-polyline grip context menus + vertexes grip semantics:
/// vertex → move / add / delete vertex; segment → move / bulge it into
/// an arc / flip it back to a line / add a vertex. Right-click the grip
/// to pick an action.
/// </summary>
public static class PolylineGrips
{
    /// <summary>Title-case label for the context-menu title.</summary>
    public static string Label(PolylineGripAction action) => action switch
    {
        PolylineGripAction.StretchVertex => Strings.PolylineGripStretchVertex,
        PolylineGripAction.AddVertex => Strings.PolylineGripAddVertex,
        PolylineGripAction.RemoveVertex => Strings.PolylineGripRemoveVertex,
        PolylineGripAction.Stretch => Strings.PolylineGripStretch,
        PolylineGripAction.ConvertToArc => Strings.PolylineGripConvertToArc,
        _ => Strings.PolylineGripConvertToLine,
    };

    /// <summary>Which actions a grip gets (empty → no menu). Vertex grips:
    /// move + add, plus remove on polylines with ≥ 3 vertexes. Segment
    /// grips: move + add, plus convert-to-arc on straight edges /
    /// convert-to-line on bulged ones. 3D polylines and non-XY-aligned
    /// drawing planes get none.</summary>
    public static IReadOnlyList<PolylineGripAction> MenuFor(Polyline pl, int index)
    {
        // Only a planar polyline whose normal is exactly +Z gets a menu. The edits work in raw X/Y
        // and drop Z, which would be wrong in any other plane.
        if (pl.Is3D || index < 0 || Math.Abs(pl.Normal.X) > 1e-12
            || Math.Abs(pl.Normal.Y) > 1e-12 || pl.Normal.Z <= 0)
            return Array.Empty<PolylineGripAction>();
        if (index < pl.Vertices.Count)
            return pl.Vertices.Count > 2
                ? new[] { PolylineGripAction.StretchVertex, PolylineGripAction.AddVertex,
                          PolylineGripAction.RemoveVertex }
                : new[] { PolylineGripAction.StretchVertex, PolylineGripAction.AddVertex };
        // Grip indexes list every vertex first and then the segments, so this turns a grip index
        // into a segment number.
        int seg = index - pl.Vertices.Count;
        // Guards indexes past the last segment, such as the closing segment of an open polyline.
        if (seg >= pl.SegmentCount)
            return Array.Empty<PolylineGripAction>();
        return Bulge.IsStraight(pl.Vertices[seg].Bulge)
            ? new[] { PolylineGripAction.Stretch, PolylineGripAction.AddVertex,
                      PolylineGripAction.ConvertToArc }
            : new[] { PolylineGripAction.Stretch, PolylineGripAction.AddVertex,
                      PolylineGripAction.ConvertToLine };
    }

    /// <summary>Runs one chosen action. <c>index</c> is the grip index
    /// (vertexes first, then segments).</summary>
    public static async Task RunAsync(EditorSession s, Polyline pl, int index,
        PolylineGripAction action, double tolerance)
    {
        var grip = pl.GetGripPoints().ElementAt(index);
        switch (action)
        {
            case PolylineGripAction.StretchVertex or PolylineGripAction.Stretch:
                // Both stretch actions hand off to the generic grip drag, starting from the same
                // grip point.
                await GripEdit.RunAsync(s, new[] { (Entity)pl },
                    grip, tolerance);
                break;

            case PolylineGripAction.RemoveVertex:
                s.WriteLine(Strings.Writing);
                Edit(s, pl, Strings.Writing, p => RemoveVertex(p, index));
                break;

            case PolylineGripAction.ConvertToLine:
                s.WriteLine(Strings.Writing);
                // Turns the grip index into a segment number, as MenuFor does.
                Edit(s, pl, Strings.Writing, p => ConvertToLine(p, index - p.Vertices.Count));
                break;

            case PolylineGripAction.AddVertex:
            {
                s.WriteLine(Strings.SpecifyNewVertexPoint);
                var r = await s.GetPointAsync(
                    new PointPrompt { Message = Strings.GripNewVertexPointMessage,
                        BasePoint = grip,
                        Preview = q => new[] { (Entity)Preview(pl, p => AddVertex(p, index, q)) } });
                if (r.IsOk)
                    Edit(s, pl, Strings.Writing, p => AddVertex(p, index, r.Point));
                break;
            }

            default:
            {
                int seg = index - pl.Vertices.Count;
                s.WriteLine(Strings.SpecifyArcPassingThroughPoint);
                var r = await s.GetPointAsync(
                    new PointPrompt { Message = Strings.GripArcThroughPointMessage,
                        BasePoint = grip,
                        Preview = q => new[] { (Entity)Preview(pl, p => ArcThrough(p, seg, q)) } });
                if (r.IsOk)
                    Edit(s, pl, Strings.Writing, p => ArcThrough(p, seg, r.Point));
                break;
            }
        }
    }

    private static Polyline Preview(Polyline pl, Action<Polyline> mutate)
    {
        // The preview changes only a clone, so the real polyline stays unchanged until Edit
        // commits.
        var clone = (Polyline)pl.Clone();
        mutate(clone);
        return clone;
    }

    private static void Edit(EditorSession s, Polyline pl, string name,
        Action<Polyline> mutate)
    {
        // Modify must run before mutate so the undo step captures the geometry as it was before
        // the edit.
        using var t = s.StartTransaction(name);
        t.Modify(pl);
        mutate(pl);
        t.Commit();
    }

    /// <summary>Inserts a flat (bulge 0) vertex at the click after the
    /// grip's segment start; the split segment is flattened, other bulges
    /// untouched.</summary>
    public static void AddVertex(Polyline pl, int index, Vector3d point)
    {
        // A vertex grip adds after that vertex, which splits the segment starting there, just as
        // its segment grip would.
        int segment = index < pl.Vertices.Count ? index : index - pl.Vertices.Count;
        // The new vertex is flattened to Z = 0 to stay in the polyline's plane.
        var p = new Vector3d(point.X, point.Y, 0);
        pl.Vertices[segment] = pl.Vertices[segment] with { Bulge = 0 };
        pl.Vertices.Insert(segment + 1, new PolylineVertex(p));
    }

    /// <summary>Deletes a vertex; the previous one's bulge resets so no
    /// stale arc geometry is left dangling off the gap. Polylines only
    /// keep ≥ 2 vertexes.</summary>
    public static void RemoveVertex(Polyline pl, int index)
    {
        if (pl.Vertices.Count <= 2 || index >= pl.Vertices.Count) return;
        pl.Vertices.RemoveAt(index);
        // Removing vertex 0 of an open polyline leaves no segment ending at the gap. On a closed
        // one the last vertex's closing segment now reaches the new first vertex, so its bulge
        // resets.
        int prev = index == 0 ? (pl.IsClosed ? pl.Vertices.Count - 1 : -1) : index - 1;
        if (prev >= 0)
            pl.Vertices[prev] = pl.Vertices[prev] with { Bulge = 0 };
    }

    /// <summary>Flips a bulged segment back to a straight edge.</summary>
    public static void ConvertToLine(Polyline pl, int seg)
    {
        if (seg < 0 || seg >= pl.SegmentCount) return;
        pl.Vertices[seg] = pl.Vertices[seg] with { Bulge = 0 };
    }

    /// <summary>Makes segment <paramref name="seg"/> the arc through the
    /// picked point (the start vertex's bulge, signed to the bulge
    /// convention: positive = arc bulges right of the vertex→end chord).</summary>
    public static void ArcThrough(Polyline pl, int seg, Vector3d q)
    {
        if (seg < 0 || seg >= pl.SegmentCount) return;
        var a = pl.Vertices[seg].Location;
        // The modulo wraps the closing segment of a closed polyline back to vertex 0.
        var b = pl.Vertices[(seg + 1) % pl.Vertices.Count].Location;
        pl.Vertices[seg] = pl.Vertices[seg] with { Bulge = BulgeThrough(a, b, q) };
    }

    /// <summary>The signed bulge for a segment whose arc passes through
    /// <paramref name="q"/>.</summary>
    public static double BulgeThrough(Vector3d a, Vector3d b, Vector3d q)
    {
        double cross = (b.X - a.X) * (q.Y - a.Y) - (b.Y - a.Y) * (q.X - a.X);
        // A point on the chord line defines no arc, so the segment stays straight instead of
        // getting an infinite or undefined bulge.
        if (Math.Abs(cross) < 1e-12) return 0; // collinear — keep the line
        double arc = Math.Atan2(
            Math.Abs((a.X - q.X) * (b.Y - q.Y) - (a.Y - q.Y) * (b.X - q.X)),
            (a.X - q.X) * (b.X - q.X) + (a.Y - q.Y) * (b.Y - q.Y));
        // The angle at q between qa and qb is an inscribed angle, so the arc through q spans 2·(π
        // − arc), and the bulge is the tangent of a quarter of that. For a=(0,0), b=(2,0),
        // q=(1,−1): arc = π/2, bulge = tan(π/4) = 1, a half circle.
        double bulge = Math.Tan((Math.PI - arc) / 2);
        // Clicking right of a→b (cross < 0) yields a positive bulge, matching the convention
        // above. The example point gives cross = −2, so the bulge is +1.
        return cross < 0 ? bulge : -bulge;
    }
}
