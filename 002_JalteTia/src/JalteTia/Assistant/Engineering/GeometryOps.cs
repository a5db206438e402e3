using NetTopologySuite.Geometries;
using JalteTia.Core.Geometry;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// Thin facade over NetTopologySuite so that every surface tool works on the same geometry model
/// and uses the same precision. All work is planimetric (x, y); heights are dropped.
/// </summary>
public static class GeometryOps
{
    /// <summary>Snap grid: four decimal places.</summary>
    public const double Grid = 1e-4;

    public static GeometryFactory Factory { get; } = new();

    /// <summary>
    /// Rings are closed here by repeating the first point, so callers pass open rings; a caller
    /// that already closes its ring gets a doubled end point.
    /// </summary>
    public static Polygon Polygon(IReadOnlyList<Vector3d> shell,
                                  IEnumerable<IReadOnlyList<Vector3d>>? holes = null)
    {
        LinearRing Ring(IReadOnlyList<Vector3d> r)
        {
            var c = r.Select(p => new Coordinate(p.X, p.Y)).ToList();
            c.Add(c[0]);
            return Factory.CreateLinearRing(c.ToArray());
        }
        return Factory.CreatePolygon(Ring(shell), holes == null ? null : holes.Select(Ring).ToArray());
    }

    public static LineString Line(IReadOnlyList<Vector3d> pts) =>
        Factory.CreateLineString(pts.Select(p => new Coordinate(p.X, p.Y)).ToArray());

    public static Point Point(Vector3d p) => Factory.CreatePoint(new Coordinate(p.X, p.Y));

    /// <summary>A coordinate as a plane point (z = 0).</summary>
    public static Vector3d V(Coordinate c) => new(c.X, c.Y, 0);

    /// <summary>Repair invalid input.</summary>
    public static Geometry Valid(Geometry g) => g.IsValid ? g : NetTopologySuite.Geometries.Utilities.GeometryFixer.Fix(g);

    /// <summary>
    /// A scale of 10000 rounds overlay results to 1e-4 units, the same step as Grid.
    /// </summary>
    private static PrecisionModel Precision => new(10000.0);

    /// <summary>
    /// Flattens a GEOMETRYCOLLECTION into a plain collection of only its highest-dimension parts.
    /// Empty parts are dropped too.
    /// </summary>
    private static Geometry Homogenise(Geometry d)
    {
        // Typed multi-geometries are already homogeneous and pass through unchanged; only a mixed
        // collection is walked.
        if (d is not GeometryCollection || d is MultiPolygon or MultiLineString or MultiPoint) return d;
        var parts = new List<Geometry>();
        void Walk(Geometry g)
        {
            for (var i = 0; i < g.NumGeometries; i++)
            {
                var sub = g.GetGeometryN(i);
                // Nested mixed collections are flattened recursively, while typed multi-geometries
                // are kept whole as single parts.
                if (sub is GeometryCollection && sub is not (MultiPolygon or MultiLineString or MultiPoint) && !ReferenceEquals(sub, g))
                    Walk(sub);
                else if (!sub.IsEmpty) parts.Add(sub);
            }
        }
        Walk(d);
        // When every part is empty, the input is returned as it is rather than an empty
        // collection.
        if (parts.Count == 0) return d;
        // Mixing dimensions in an overlay input is avoided by keeping only the highest dimension,
        // so a stray point or line next to a polygon is dropped.
        var maxDim = parts.Max(p => (int)p.Dimension);
        var kept = new List<Geometry>();
        kept.AddRange(parts.Where(p => (int)p.Dimension == maxDim));
        return Factory.BuildGeometry(kept);
    }

    public static Geometry Overlay(Geometry a, Geometry b, NetTopologySuite.Operation.Overlay.SpatialFunction op) =>
        NetTopologySuite.Operation.OverlayNG.OverlayNG.Overlay(
            Homogenise(Valid(a)), Homogenise(Valid(b)), op, Precision);

    /// <summary>
    /// Overlay that does not die when the inputs share coincident or nearly-coincident edges.
    /// </summary>
    public static Geometry Cut(Geometry a, Geometry b, NetTopologySuite.Operation.Overlay.SpatialFunction op) =>
        NetTopologySuite.Operation.OverlayNG.OverlayNGRobust.Overlay(
            Homogenise(Valid(a)), Homogenise(Valid(b)), op);

    /// <summary>Unary union of the repaired parts at the shared precision.</summary>
    public static Geometry Union(IEnumerable<Geometry> parts) =>
        NetTopologySuite.Operation.OverlayNG.UnaryUnionNG.Union(
            Factory.BuildGeometry(parts.Select(Valid)), Precision);

    /// <summary>The exterior ring and each hole of every polygonal part, as planar regions.</summary>
    public static List<PlanarRegion> Regions(Geometry g)
    {
        var result = new List<PlanarRegion>();
        for (var i = 0; i < g.NumGeometries; i++)
        {
            // Non-polygon parts and slivers of area 1e-8 or less are skipped, so the result may be
            // empty.
            if (g.GetGeometryN(i) is not Polygon p || p.IsEmpty || p.Area <= 1e-8) continue;
            result.Add(new PlanarRegion(Ring(p.ExteriorRing), p.InteriorRings.Select(Ring).ToList()));
        }
        return result;
    }

    private static List<Vector3d> Ring(LineString r)
    {
        var pts = r.Coordinates.Select(c => new Vector3d(c.X, c.Y, 0)).ToList();
        // The closing point repeated by the ring is removed so the region is an open ring.
        if (pts.Count > 1 && pts[0].Equals(pts[^1])) pts.RemoveAt(pts.Count - 1);
        return RemoveCollinear(pts, 1e-5);
    }

    /// <summary>
    /// Drop only points that make no geometric difference (inside the coordinate tolerance and on
    /// the straight between their neighbours). At least three points are always kept.
    /// </summary>
    public static List<Vector3d> RemoveCollinear(List<Vector3d> pts, double tolerance)
    {
        var result = new List<Vector3d>(pts);
        var changed = true;
        // A shape is never reduced below three points, even if all points are collinear.
        while (changed && result.Count > 3)
        {
            changed = false;
            for (var i = 0; i < result.Count && result.Count > 3; i++)
            {
                // Neighbours wrap around, so the first and last points are tested as corners too.
                var a = result[(i + result.Count - 1) % result.Count];
                var b = result[i];
                var c = result[(i + 1) % result.Count];
                var d = c - a;
                var len = Math.Sqrt(d.X * d.X + d.Y * d.Y);
                // The offset is the perpendicular distance of b from line a-c; when a and c
                // coincide the plain distance to a is used instead.
                var off = len < 1e-15 ? (b - a).Length : Math.Abs(d.X * (b.Y - a.Y) - d.Y * (b.X - a.X)) / len;
                // The projection of b must lie between a and c (within tolerance), so a spike that
                // doubles back along the line is kept.
                var within = len < 1e-15 || (((b.X - a.X) * d.X + (b.Y - a.Y) * d.Y) >= -tolerance * len
                                          && ((b.X - a.X) * d.X + (b.Y - a.Y) * d.Y) <= len * len + tolerance * len);
                // The index is stepped back so the new neighbour at this position is tested again.
                if (off < tolerance && within) { result.RemoveAt(i); changed = true; i--; }
            }
        }
        return result;
    }

    /// <summary>Signed area of a ring; positive is anticlockwise.</summary>
    public static double SignedArea(IReadOnlyList<Vector3d> p)
    {
        if (p.Count == 0) return 0;
        double sum = 0;
        // Coordinates are taken relative to the first point to limit rounding error for large
        // survey coordinates.
        var o = p[0];
        for (var i = 0; i < p.Count; i++)
        {
            var a = p[i] - o;
            var b = p[(i + 1) % p.Count] - o;
            sum += a.X * b.Y - b.X * a.Y;
        }
        return sum / 2;
    }

    /// <summary>Offset polygon; distance beyond the boundary is positive.</summary>
    public static Geometry Buffer(Geometry g, double distance, NetTopologySuite.Operation.Buffer.JoinStyle join) =>
        Valid(g).Buffer(distance, new NetTopologySuite.Operation.Buffer.BufferParameters
        {
            JoinStyle = join,
            EndCapStyle = NetTopologySuite.Operation.Buffer.EndCapStyle.Flat,
            MitreLimit = 10,
            QuadrantSegments = 16,
        });

    /// <summary>Nearest points between two geometries and the distance between them.</summary>
    public static (Vector3d A, Vector3d B, double Distance) Nearest(Geometry a, Geometry b)
    {
        var op = new NetTopologySuite.Operation.Distance.DistanceOp(a, b);
        var pts = op.NearestPoints();
        return (new Vector3d(pts[0].X, pts[0].Y, 0), new Vector3d(pts[1].X, pts[1].Y, 0), op.Distance());
    }

    /// <summary>Convex hull as an open ring (no repeated point, no Z).</summary>
    public static List<Vector3d> ConvexHull(IEnumerable<Vector3d> pts)
    {
        var h = new NetTopologySuite.Algorithm.ConvexHull(
            pts.Select(p => new Coordinate(p.X, p.Y)).ToArray(), Factory).GetConvexHull();
        // Fewer than three distinct input points give a point or line, returned with all its
        // coordinates.
        if (h is not Polygon poly) return h.Coordinates.Select(c => new Vector3d(c.X, c.Y, 0)).ToList();
        return Ring(poly.ExteriorRing);
    }

    /// <summary>
    /// Minimum-area bounding rectangle via rotating calipers over the convex hull.
    /// Returns the four corners in order, the two dimensions (long side first) and the angle of the long side.
    /// </summary>
    public static (List<Vector3d> Corners, double Width, double Height, double Angle) MinimumRectangle(
        IEnumerable<Vector3d> pts)
    {
        var hull = ConvexHull(pts);
        // Collinear input collapses to a hull of fewer than three points and is rejected here.
        if (hull.Count < 3) throw new ArgumentException("A minimum rectangle needs at least three points.");

        var best = (Area: double.MaxValue, Axis: Vector3d.UnitX, Lo: 0.0, Hi: 0.0, Loh: 0.0, Hih: 0.0);
        for (var i = 0; i < hull.Count; i++)
        {
            var edge = hull[(i + 1) % hull.Count] - hull[i];
            var len = Math.Sqrt(edge.X * edge.X + edge.Y * edge.Y);
            // Zero-length hull edges give no direction and are skipped.
            if (len < 1e-12) continue;
            var u = new Vector3d(edge.X / len, edge.Y / len, 0);
            var v = new Vector3d(-u.Y, u.X, 0);
            var a = hull.Select(p => p.X * u.X + p.Y * u.Y).ToList();
            var b = hull.Select(p => p.X * v.X + p.Y * v.Y).ToList();
            var area = (a.Max() - a.Min()) * (b.Max() - b.Min());
            // A small margin keeps the first of near-equal candidates, so ties do not flip the
            // orientation.
            if (area < best.Area - 1e-12)
                best = (area, u, a.Min(), a.Max(), b.Min(), b.Max());
        }

        var (u0, v0) = (best.Axis, new Vector3d(-best.Axis.Y, best.Axis.X, 0));
        Vector3d P(double a, double b) => new(u0.X * a + v0.X * b, u0.Y * a + v0.Y * b, 0);
        var corners = new List<Vector3d> { P(best.Lo, best.Loh), P(best.Hi, best.Loh), P(best.Hi, best.Hih), P(best.Lo, best.Hih) };
        var w = best.Hi - best.Lo;
        var h = best.Hih - best.Loh;
        var angle = Math.Atan2(u0.Y, u0.X);
        // The long side is reported first; the angle turns by a quarter turn to follow it. The
        // corner order is unchanged.
        if (h > w) { (w, h, angle) = (h, w, angle + Math.PI / 2); }
        return (corners, w, h, angle);
    }

    /// <summary>Point of inaccessibility: the interior point furthest from the boundary.</summary>
    public static (Vector3d Pole, double Radius) Pole(Geometry polygonal, double tolerance)
    {
        var mic = new NetTopologySuite.Algorithm.Construct.MaximumInscribedCircle(Valid(polygonal), tolerance);
        var c = mic.GetCenter().Coordinate;
        return (new Vector3d(c.X, c.Y, 0), mic.GetRadiusLine().Length);
    }

    /// <summary>A half-plane {p : normal . (p - origin) &lt;= t} as a polygon large enough to cover the envelope.</summary>
    public static Polygon HalfPlane(Envelope env, Vector3d origin, Vector3d normal, double t)
    {
        // The normal is scaled to unit length, so t is a distance; a zero normal is not handled.
        var n = normal * (1 / normal.Length);
        var d = new Vector3d(-n.Y, n.X, 0);
        // The span grows with the envelope size, the offset t and the origin's distance from the
        // envelope centre, so the square always reaches past the envelope. For a 10 by 4 envelope
        // with t = 2 and origin 3 from the centre, span is 40 + 2 + 12 + 1 = 55.
        var span = Math.Max(env.Width, env.Height) * 4 + Math.Abs(t)
                 + Math.Sqrt(Math.Pow(env.Centre.X - origin.X, 2) + Math.Pow(env.Centre.Y - origin.Y, 2)) * 4 + 1;
        // The boundary line passes through origin + n·t; the polygon extends to the -n side, where
        // normal·(p - origin) is at most t.
        var p0 = origin + n * t;
        return Polygon(new[]
        {
            p0 + d * span, p0 - d * span, p0 - d * span - n * span, p0 + d * span - n * span,
        });
    }

    public static Envelope Envelope(IEnumerable<Vector3d> pts)
    {
        var e = new Envelope();
        foreach (var p in pts) e.ExpandToInclude(p.X, p.Y);
        return e;
    }
}
