/*
 * Finds object-snap points near the cursor. Gather turns the candidate entities into plan segments
 * and counter-clockwise arcs, following inserts into their blocks and keeping only the polyline
 * pieces whose bounds meet the aperture area, and also collects node and insertion points.
 * FindAllStamped then derives the points of each enabled mode from those curves, keeps the ones
 * within the aperture and sorts them. Distances and angles are measured in plan, ignoring Z, and
 * every arc test goes through SnapArc.Covers, so arc angles must be stored normalized to [0, 2π).
 */
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Geometry;
using Arc = JalteTia.Core.Entities.Arc;

namespace JalteTia.Editor.Drafting;

/// <summary>
/// Object snaps: the exact curves (segments and arcs, in plan) of the entities under the cursor,
/// and the snap points of each mode found on them.
/// </summary>
public static partial class OsnapEngine
{
    /// <summary>One exact curve of an entity.</summary>
    internal abstract record SnapShape;

    /// <summary>An arc (or a full circle) running counter-clockwise from <see cref="Start"/> to <see cref="End"/>.</summary>
    internal sealed record SnapArc(Vector3d Center, double Radius, double Start, double End, bool Full) : SnapShape
    {
        /// <summary>
        /// The angle need not be normalized, since cosine and sine repeat every 2π; the point keeps
        /// the centre's Z.
        /// </summary>
        public Vector3d PointAt(double angle) =>
            new(Center.X + Radius * Math.Cos(angle), Center.Y + Radius * Math.Sin(angle), Center.Z);

        /// <summary>Whether the arc passes through the direction <paramref name="angle"/> (in [0, 2π)).</summary>
        public bool Covers(double angle) =>
            Full || NormalizeAngle(angle - Start) <= NormalizeAngle(End - Start) + 1e-12;
    }

    /// <summary>The curves and special points gathered from entities.</summary>
    internal sealed class CurveSet
    {
        /// <summary>
        /// Holds only SnapSegment and SnapArc items: Nearest throws on any other kind and
        /// Intersections yields nothing for it.
        /// </summary>
        public List<SnapShape> Curves { get; } = new();

        /// <summary>Point objects (NODE).</summary>
        public List<Vector3d> Nodes { get; } = new();

        /// <summary>Insertion points of blocks and texts (INSERTION).</summary>
        public List<Vector3d> Insertions { get; } = new();
    }

    /// <summary>
    /// C#'s % keeps the sign of the dividend, so −π/2 % 2π stays −π/2 and 2π is added to give 3π/2.
    /// </summary>
    public static double NormalizeAngle(double angle)
    {
        angle %= Math.PI * 2;
        return angle < 0 ? angle + Math.PI * 2 : angle;
    }

    /// <summary>Plan distance between two points.</summary>
    public static double Distance(Vector3d a, Vector3d b) => Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));

    /// <summary>The point of <paramref name="curve"/> nearest <paramref name="p"/>, and its distance.</summary>
    internal static (Vector3d, double) Nearest(SnapShape curve, Vector3d p)
    {
        Vector3d q;
        switch (curve)
        {
            // t is p's projection onto the line as a fraction of its length, clamped to the
            // segment, and a zero-length segment gives its start. Example: start (0,0), end (10,0)
            // and p (3,4) give t 0.3, q (3,0) and distance 4; p (−5,2) clamps to t 0, the start.
            case SnapSegment s:
                double dx = s.End.X - s.Start.X, dy = s.End.Y - s.Start.Y, len = dx * dx + dy * dy;
                double t = len == 0 ? 0 : Math.Clamp(((p.X - s.Start.X) * dx + (p.Y - s.Start.Y) * dy) / len, 0, 1);
                q = new Vector3d(s.Start.X + dx * t, s.Start.Y + dy * t, s.Start.Z + (s.End.Z - s.Start.Z) * t);
                break;
            case SnapArc a:
                double angle = NormalizeAngle(Math.Atan2(p.Y - a.Center.Y, p.X - a.Center.X));
                // Covers measures both the angle and the span from Start: with Start 3π/2 and End
                // π/2, angle 0 gives π/2 ≤ π and is covered, angle π gives 3π/2 and is not, and
                // then the nearer endpoint is taken.
                if (a.Covers(angle)) q = a.PointAt(angle);
                else
                {
                    Vector3d s0 = a.PointAt(a.Start), s1 = a.PointAt(a.End);
                    q = Distance(s0, p) <= Distance(s1, p) ? s0 : s1;
                }
                break;
            default:
                throw new InvalidOperationException();
        }
        return (q, Distance(q, p));
    }

    /// <summary>Adds the exact curves of <paramref name="entity"/>, placed by <paramref name="toWorld"/>; blocks are
    /// followed <paramref name="depth"/> levels deep and no more than <paramref name="max"/> curves are taken.</summary>
    internal static void Collect(Entity entity, Matrix3d toWorld, CurveSet set, int depth, int max)
    {
        // Stops once max curves are held or past eight nested levels, which bounds the recursion
        // however deeply blocks nest.
        if (set.Curves.Count >= max || depth > 8) return;
        // Inside a block, a non-insert entity is transformed as a clone rather than as the passed
        // entity. Inserts are skipped here because their children get the composed matrix and
        // their insertion point is mapped in the Insert case. At the top level the matrix is
        // identity and no clone is made.
        if (toWorld != Matrix3d.Identity && entity is not Insert)
        {
            entity = entity.Clone();
            entity.TransformBy(toWorld);
        }
        switch (entity)
        {
            case Line line:
                set.Curves.Add(new SnapSegment(line.Start, line.End));
                break;
            case Arc arc:
                // Arc angles are normalized so that Covers can compare them; a circle becomes a
                // full arc from 0 to 2π.
                set.Curves.Add(new SnapArc(arc.Center, arc.Radius, NormalizeAngle(arc.StartAngle), NormalizeAngle(arc.EndAngle), false));
                break;
            case Circle circle:
                set.Curves.Add(new SnapArc(circle.Center, circle.Radius, 0, Math.PI * 2, true));
                break;
            case Polyline polyline:
                set.Curves.AddRange(CollectPolyline(polyline, null, null));
                break;
            case JalteTia.Core.Entities.Point point:
                set.Nodes.Add(point.Location);
                break;
            case Text text:
                set.Insertions.Add(text.InsertPoint);
                break;
            case MText mtext:
                set.Insertions.Add(mtext.InsertPoint);
                break;
            case Insert insert:
                // Each block transform places the block's entities once more, one level deeper,
                // with toWorld composed onto it.
                set.Insertions.Add(toWorld.Transform(insert.InsertPoint));
                foreach (Matrix3d transform in insert.GetBlockTransforms())
                    foreach (Entity child in insert.Block.Entities)
                        Collect(child, toWorld * transform, set, depth + 1, max);
                break;
        }
    }

    /// <summary>The pieces of a polyline, only those whose bounds meet <paramref name="near"/> when it is given.</summary>
    internal static List<SnapShape> CollectPolyline(Polyline polyline, object? stamp, Rect2d? near)
    {
        var curves = new List<SnapShape>();
        // An empty list comes back when the polyline yields no planar curve.
        if (PlanarCurve.From(polyline) is not { } curve) return curves;
        foreach (Seg seg in curve.Segs)
        {
            // Arcs are stored counter-clockwise: a negative sweep swaps the ends, so StartAngle
            // π/2 with Sweep −π/2 becomes Start 0, End π/2.
            SnapShape shape = seg switch
            {
                LineSeg l => new SnapSegment(l.A, l.B),
                ArcSeg a when a.IsFull => new SnapArc(a.Center, a.Radius, 0, Math.PI * 2, true),
                ArcSeg a => a.Sweep >= 0
                    ? new SnapArc(a.Center, a.Radius, NormalizeAngle(a.StartAngle), NormalizeAngle(a.StartAngle + a.Sweep), false)
                    : new SnapArc(a.Center, a.Radius, NormalizeAngle(a.StartAngle + a.Sweep), NormalizeAngle(a.StartAngle), false),
                _ => throw new InvalidOperationException(),
            };
            // With an area given, pieces whose bounds miss it are dropped, so a long polyline adds
            // only the pieces near the cursor.
            if (near is { } area && !SnapBoundsIndex.BoundsOf(shape).Intersects(area)) continue;
            curves.Add(shape);
        }
        return curves;
    }

    /// <summary>The curves of the candidates near the cursor.</summary>
    internal static CurveSet Gather(IEnumerable<SnapCandidate> candidates, Vector3d cursor, double aperture)
    {
        // Collect's cap of 2000 counts the curves already in the set, so all candidates share it;
        // polylines go through CollectPolyline and are not capped.
        var set = new CurveSet();
        var area = Rect2d.Around(cursor.X, cursor.Y, aperture);
        foreach (SnapCandidate candidate in candidates)
        {
            if (candidate.Entity is Polyline polyline)
                set.Curves.AddRange(CollectPolyline(polyline, candidate.Stamp, area));
            else
                Collect(candidate.Entity, Matrix3d.Identity, set, 0, 2000);
        }
        return set;
    }

    /// <summary>The snap nearest the cursor within the aperture, or null.</summary>
    public static SnapResult? FindStamped(IEnumerable<SnapCandidate> candidates, Vector3d cursor, double aperture,
        OsnapModes modes, Vector3d? basePoint, OsnapTracking? tracking) =>
        FindAllStamped(candidates, cursor, aperture, modes, basePoint, tracking) is { Count: > 0 } all ? all[0] : null;

    /// <summary>Every snap within the aperture, nearest first; NEArest comes after the other modes.</summary>
    public static IReadOnlyList<SnapResult> FindAllStamped(IEnumerable<SnapCandidate> candidates, Vector3d cursor,
        double aperture, OsnapModes modes, Vector3d? basePoint, OsnapTracking? tracking)
    {
        if ((modes & OsnapModes.Disabled) != 0) return Array.Empty<SnapResult>();
        CurveSet set = Gather(candidates, cursor, aperture);
        var found = new List<SnapResult>();
        // Keeps a point only if its mode is enabled and it lies within the aperture of the cursor,
        // in plan, so each case below can offer points freely.
        void Add(Vector3d p, OsnapModes mode)
        {
            if ((modes & mode) != 0 && Distance(p, cursor) <= aperture) found.Add(new SnapResult(p, mode));
        }

        foreach (Vector3d node in set.Nodes) Add(node, OsnapModes.Node);
        foreach (Vector3d insertion in set.Insertions) Add(insertion, OsnapModes.Insertion);
        foreach (SnapShape curve in set.Curves)
        {
            switch (curve)
            {
                case SnapSegment s:
                    Add(s.Start, OsnapModes.Endpoint);
                    Add(s.End, OsnapModes.Endpoint);
                    Add((s.Start + s.End) / 2, OsnapModes.Midpoint);
                    // Perpendicular needs a base point, and counts only when the foot falls on the
                    // segment.
                    if (basePoint is { } b && Perpendicular(s, b) is { } foot) Add(foot, OsnapModes.Perpendicular);
                    break;
                case SnapArc a:
                    Add(a.Center, OsnapModes.Center);
                    // A full circle has no ends or midpoint. For a partial arc the midpoint angle
                    // is Start plus half the span: Start 3π/2 and End π/2 give 2π, the point at
                    // angle 0.
                    if (!a.Full)
                    {
                        Add(a.PointAt(a.Start), OsnapModes.Endpoint);
                        Add(a.PointAt(a.End), OsnapModes.Endpoint);
                        Add(a.PointAt(a.Start + NormalizeAngle(a.End - a.Start) / 2), OsnapModes.Midpoint);
                    }
                    for (int q = 0; q < 4; q++)
                        if (a.Covers(q * Math.PI / 2)) Add(a.PointAt(q * Math.PI / 2), OsnapModes.Quadrant);
                    if (basePoint is { } c)
                    {
                        // Perpendicular points lie on the line from the centre toward the base
                        // point, on the near and the far side of the circle.
                        double toBase = NormalizeAngle(Math.Atan2(c.Y - a.Center.Y, c.X - a.Center.X));
                        foreach (double angle in new[] { toBase, NormalizeAngle(toBase + Math.PI) })
                            if (a.Covers(angle)) Add(a.PointAt(angle), OsnapModes.Perpendicular);
                        double d = Distance(c, a.Center);
                        // Tangents exist only from outside the circle, at ±acos(r/d) about the
                        // direction to the base: r 1 and d 2 give ±π/3.
                        if (d > a.Radius)
                        {
                            double spread = Math.Acos(a.Radius / d);
                            foreach (double angle in new[] { NormalizeAngle(toBase + spread), NormalizeAngle(toBase - spread) })
                                if (a.Covers(angle)) Add(a.PointAt(angle), OsnapModes.Tangent);
                        }
                    }
                    break;
            }
            Add(Nearest(curve, cursor).Item1, OsnapModes.Nearest);
        }

        // Each pair of curves is compared once, so the work grows with the square of the curve
        // count.
        if ((modes & OsnapModes.Intersection) != 0)
            for (int i = 0; i < set.Curves.Count; i++)
                for (int j = i + 1; j < set.Curves.Count; j++)
                    foreach (Vector3d p in Intersections(set.Curves[i], set.Curves[j]))
                        Add(p, OsnapModes.Intersection);

        // Nearest points sort after every other mode whatever their distance, so an endpoint 0.4
        // away comes before a nearest point 0.1 away.
        return found
            .OrderBy(r => r.Mode == OsnapModes.Nearest ? 1 : 0)
            .ThenBy(r => Distance(r.Point, cursor))
            .ToList();
    }

    /// <summary>The foot of the perpendicular from <paramref name="from"/> on the segment, when it falls on it.</summary>
    private static Vector3d? Perpendicular(SnapSegment s, Vector3d from)
    {
        // The same projection as in Nearest but unclamped: a foot up to 1e-9 beyond either end
        // still counts, and a zero-length segment has none.
        double dx = s.End.X - s.Start.X, dy = s.End.Y - s.Start.Y, len = dx * dx + dy * dy;
        if (len == 0) return null;
        double t = ((from.X - s.Start.X) * dx + (from.Y - s.Start.Y) * dy) / len;
        return t is < -1e-9 or > 1 + 1e-9 ? null : new Vector3d(s.Start.X + dx * t, s.Start.Y + dy * t, s.Start.Z);
    }

    /// <summary>Where two curves cross, in plan.</summary>
    private static IEnumerable<Vector3d> Intersections(SnapShape one, SnapShape two)
    {
        switch (one, two)
        {
            case (SnapSegment a, SnapSegment b):
            {
                // t is the fraction along a and u the fraction along b where the lines meet.
                // Example: a (0,0)–(2,0) and b (1,−1)–(1,1) give den 4, t 0.5, u 0.5 and the point
                // (1,0).
                double rx = a.End.X - a.Start.X, ry = a.End.Y - a.Start.Y;
                double sx = b.End.X - b.Start.X, sy = b.End.Y - b.Start.Y;
                double den = rx * sy - ry * sx;
                // Parallel segments, overlapping collinear ones included, give no point.
                if (Math.Abs(den) < 1e-15) yield break;
                double qx = b.Start.X - a.Start.X, qy = b.Start.Y - a.Start.Y;
                double t = (qx * sy - qy * sx) / den, u = (qx * ry - qy * rx) / den;
                if (t is >= -1e-9 and <= 1 + 1e-9 && u is >= -1e-9 and <= 1 + 1e-9)
                    yield return new Vector3d(a.Start.X + rx * t, a.Start.Y + ry * t, a.Start.Z);
                break;
            }
            case (SnapSegment s, SnapArc c):
                foreach (var p in LineCircle(s, c)) yield return p;
                break;
            case (SnapArc c, SnapSegment s):
                foreach (var p in LineCircle(s, c)) yield return p;
                break;
            case (SnapArc a, SnapArc b):
            {
                double d = Distance(a.Center, b.Center);
                // Concentric circles, circles too far apart and one circle lying inside the other
                // give no point.
                if (d < 1e-12 || d > a.Radius + b.Radius || d < Math.Abs(a.Radius - b.Radius)) yield break;
                // along is the distance from a's centre to the chord along the line of centres,
                // and h is half the chord: centres (0,0) and (8,0), both of radius 5, give along
                // 4, h 3 and the points (4,3) and (4,−3).
                double along = (a.Radius * a.Radius - b.Radius * b.Radius + d * d) / (2 * d);
                double h = Math.Sqrt(Math.Max(0, a.Radius * a.Radius - along * along));
                double ux = (b.Center.X - a.Center.X) / d, uy = (b.Center.Y - a.Center.Y) / d;
                foreach (double sign in new[] { 1.0, -1.0 })
                {
                    var p = new Vector3d(a.Center.X + ux * along - uy * h * sign, a.Center.Y + uy * along + ux * h * sign, a.Center.Z);
                    if (a.Covers(NormalizeAngle(Math.Atan2(p.Y - a.Center.Y, p.X - a.Center.X)))
                        && b.Covers(NormalizeAngle(Math.Atan2(p.Y - b.Center.Y, p.X - b.Center.X))))
                        yield return p;
                    // Touching circles (h 0) yield their one point once, not twice.
                    if (h == 0) break;
                }
                break;
            }
        }
    }

    private static IEnumerable<Vector3d> LineCircle(SnapSegment s, SnapArc c)
    {
        double dx = s.End.X - s.Start.X, dy = s.End.Y - s.Start.Y;
        double fx = s.Start.X - c.Center.X, fy = s.Start.Y - c.Center.Y;
        // The segment start plus t times its direction meets the circle where a t² + b t + k = 0.
        // Example: (−10,0)–(10,0) against radius 5 at the origin gives a 400, b −400, k 75, root
        // 200, so t is 0.25 and 0.75, the points (−5,0) and (5,0).
        double a = dx * dx + dy * dy, b = 2 * (fx * dx + fy * dy), k = fx * fx + fy * fy - c.Radius * c.Radius;
        double disc = b * b - 4 * a * k;
        // A zero-length segment or a miss gives nothing, and a zero root is a single tangent
        // point.
        if (a == 0 || disc < 0) yield break;
        double root = Math.Sqrt(disc);
        foreach (double t in root == 0 ? new[] { -b / (2 * a) } : new[] { (-b - root) / (2 * a), (-b + root) / (2 * a) })
        {
            if (t is < -1e-9 or > 1 + 1e-9) continue;
            var p = new Vector3d(s.Start.X + dx * t, s.Start.Y + dy * t, s.Start.Z);
            if (c.Covers(NormalizeAngle(Math.Atan2(p.Y - c.Center.Y, p.X - c.Center.X)))) yield return p;
        }
    }
}
