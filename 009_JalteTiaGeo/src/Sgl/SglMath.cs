using JalteTia.Geo.Projections;

namespace JalteTia.Geo.Sgl;

/// <summary>
/// The SGL solver — polygon area, perimeter, per-edge table and geocentric coordinates of point rings on the
/// GRS-80 ellipsoid, computed in a local east-north frame at the geocentric centroid of the exterior.
///
/// <para>Purely mathematical: no I/O, no logging, deterministic.</para>
/// </summary>
/// <remarks>
/// A ring is a <b>closed</b> line that does not repeat its first point; a single closing duplicate of the first
/// point is dropped, all other coincident points are kept.
/// </remarks>
public static class SglMath
{
    // GRS 80 ellipsoid.
    private static readonly Ellipsoid Ellipsoid = Ellipsoid.Grs80;

    /// <summary>
    /// Computes an Sgl polygon — its area (exterior minus holes), the sum of the exact edge lengths of the
    /// exterior, the per-edge table and the local origin.
    /// </summary>
    /// <remarks>
    /// A closing duplicate of the first point is dropped (the shape is closed without it); other coincident vertices
    /// are kept. Holes with fewer than three points are ignored.
    /// </remarks>
    /// <exception cref="ArgumentException">Fewer than three exterior points remain.</exception>
    public static SglResult Compute(IReadOnlyList<SglPoint> exterior,
        IReadOnlyList<IReadOnlyList<SglPoint>>? holes = null, bool forceH0 = false)
    {
        ArgumentNullException.ThrowIfNull(exterior);

        var ext = Normalize(exterior);
        if (ext.Count < 3)
            throw new ArgumentException("An Sgl polygon needs at least three distinct exterior points.", nameof(exterior));

        // Holes are normalized like the exterior; any with fewer than three points left are
        // dropped and never reach the area.
        List<List<SglPoint>> holeRings = (holes ?? Array.Empty<IReadOnlyList<SglPoint>>())
            .Select(Normalize).Where(r => r.Count >= 3).ToList();

        // Local frame — geocentric centroid of the exterior; the same frame serves the exterior and all holes.
        LocalFrame frame = LocalFrame.FromPoints(ext, forceH0);

        // The exterior and every hole share one frame, so their plane areas are comparable and can
        // be subtracted.
        SglRing exteriorRing = Ring(ext, frame, forceH0);
        var holeResults = holeRings.Select(h => Ring(h, frame, forceH0)).ToList();

        // Hole areas are taken from the same local frame as the exterior and subtracted; the
        // absolute value keeps the result positive if the holes add up to more than the exterior.
        double area = Math.Abs(exteriorRing.Area - holeResults.Sum(h => h.Area));

        // The result is linear only when no height is forced to zero and every point has a finite height.
        bool linear = !forceH0 && ext.Concat(holeRings.SelectMany(a => a)).All(p => p.Height.HasValue && double.IsFinite(p.Height.Value));

        return new SglResult(area, exteriorRing.Perimeter, exteriorRing, holeResults, frame.Origin, linear);
    }

    /// <summary>
    /// Geocentric coordinates (X, Y, Z) in metres of a point on the GRS-80 ellipsoid. Null/NaN height → 0.
    /// </summary>
    public static (double X, double Y, double Z) Geocentric(SglPoint p, bool forceH0 = false)
        => Ellipsoid.ToGeocentric(Rad(p.Latitude), Rad(p.Longitude), H(p, forceH0));

    /// <summary>
    /// Area (m²) of a ring of geocentric points, projected to the east-north plane at the ring's geocentric
    /// centroid and summed by the shoelace formula. Degenerate rings (fewer than three points) give 0.
    /// </summary>
    public static double AreaOfGeocentric(IReadOnlyList<(double X, double Y, double Z)> ring)
    {
        ArgumentNullException.ThrowIfNull(ring);
        int n = ring.Count;
        if (n < 3)
            return 0d;

        var origin = LocalFrame.FromGeocentric(ring);
        LocalFrame frame = origin;
        var area = default(CompensatedSum);
        (double U, double V) prev = frame.ToLocal2(ring[0]);
        double firstU = prev.U, firstV = prev.V;
        double u = firstU, v = firstV;
        for (int p = 1; p <= n; p++)
        {
            double un, vn;
            if (p != n)
            {
                (double NextU, double NextV) current = frame.ToLocal2(ring[p]);
                un = current.NextU;
                vn = current.NextV;
            }
            else
            {
                // The last step pairs the final vertex with the first one, so the ring is closed
                // without reading past its end.
                un = firstU; vn = firstV;
            }

            // Each term is added to the compensated sum on its own, so the large cross products of
            // a ring far from the origin cancel without losing the small difference between them.
            area.Add(u * vn); area.Add(-(un * v));
            // The next vertex becomes the current one for the following step; v is set before u,
            // which the temporary keeps from mixing up.
            double prevU = un; v = vn; u = prevU;
        }

        return Math.Abs(area.Value) / 2.0;
    }

    /// <summary>Distance between two points: the geocentric chord reduced by the height difference;
    /// null/NaN heights → 0.</summary>
    public static double Distance(SglPoint a, SglPoint b, bool forceH0 = false)
    {
        double hA = H(a, forceH0), hB = H(b, forceH0);
        var pa = Ellipsoid.ToGeocentric(Rad(a.Latitude), Rad(a.Longitude), hA);
        var pb = Ellipsoid.ToGeocentric(Rad(b.Latitude), Rad(b.Longitude), hB);
        double dx = pa.X - pb.X, dy = pa.Y - pb.Y, dz = pa.Z - pb.Z, dh = hA - hB;
        // The height difference is subtracted in quadrature from the chord, so two points straight
        // above each other give 0; the clamp at zero keeps rounding from passing a small negative
        // value to the square root.
        return Math.Sqrt(Math.Max(0d, dx * dx + dy * dy + dz * dz - dh * dh));
    }

    /// <summary>
    /// Geodetic azimuth [°] of the direction from <paramref name="a"/> to <paramref name="b"/> on the ellipsoid —
    /// the forward azimuth at <paramref name="a"/> of the geodesic to <paramref name="b"/> — clockwise positive
    /// from north and normalized to [0°, 360°). Coincident points give 0. Heights do not enter the azimuth.
    /// </summary>
    public static double Azimuth(SglPoint a, SglPoint b) => Inverse(a, b).AZ;

    /// <summary>
    /// The inverse geodetic problem on the GRS-80 ellipsoid (Vincenty, at most 200 iterations, 1e-13 rad
    /// convergence): the forward azimuth at the first point, clockwise positive from north, normalized to
    /// [0°, 360°), and the geodesic length in metres. Coincident points give (0, 0).
    /// </summary>
    public static (double AZ, double S) Inverse(SglPoint a, SglPoint b)
    {
        double f = Ellipsoid.Flattening, A = Ellipsoid.SemiMajorAxis, B = A * (1d - f);
        double L = Rad(b.Longitude - a.Longitude);
        double U1 = Math.Atan((1d - f) * Math.Tan(Rad(a.Latitude)));
        double U2 = Math.Atan((1d - f) * Math.Tan(Rad(b.Latitude)));
        (double SinU1, double CosU1) = Math.SinCos(U1);
        (double SinU2, double CosU2) = Math.SinCos(U2);

        double lambda = L, sinLambda = 0d, cosLambda = 1d, sinSigma = 0d, cosSigma = 1d, sigma = 0d, cosSq = 1d, cosTwoSigma = 0d, sinAlpha = 0d;
        for (int i = 0; i < 200; i++)
        {
            (sinLambda, cosLambda) = Math.SinCos(lambda);
            double t1 = CosU2 * sinLambda, t2 = CosU1 * SinU2 - SinU1 * CosU2 * cosLambda;
            sinSigma = Math.Sqrt(t1 * t1 + t2 * t2);
            // Coincident or antipodal-free zero-angle points end the solver here with zero length
            // and azimuth, before the division by sinSigma below.
            if (sinSigma == 0d)
                return (0d, 0d);
            cosSigma = SinU1 * SinU2 + CosU1 * CosU2 * cosLambda;
            sigma = Math.Atan2(sinSigma, cosSigma);
            sinAlpha = CosU1 * CosU2 * sinLambda / sinSigma;
            cosSq = 1d - sinAlpha * sinAlpha;
            // On an equatorial line cosSq is zero; this guard avoids dividing by it.
            cosTwoSigma = cosSq == 0d ? 0d : cosSigma - 2d * SinU1 * SinU2 / cosSq;
            double k = f / 16d * cosSq * (4d + f * (4d - 3d * cosSq));
            double last = lambda;
            lambda = L + (1d - k) * f * sinAlpha *
                (sigma + k * sinSigma * (cosTwoSigma + k * cosSigma * (-1d + 2d * cosTwoSigma * cosTwoSigma)));
            // The loop stops once lambda changes by less than 1e-13 rad; after 200 passes the last
            // value is used as it stands.
            if (Math.Abs(lambda - last) < 1e-13)
                break;
        }

        // uSq is the second eccentricity squared scaled by cos² of the azimuth at the equator; it
        // drives the series terms A and B below.
        double uSq = cosSq * (A * A - B * B) / (B * B);
        double bigA = 1d + uSq / 16384d * (4096d + uSq * (-768d + uSq * (320d - 175d * uSq)));
        double bigB = uSq / 1024d * (256d + uSq * (-128d + uSq * (74d - 47d * uSq)));
        double deltaSigma = bigB * sinSigma * (cosTwoSigma + bigB / 4d * (cosSigma * (-1d + 2d * cosTwoSigma * cosTwoSigma) -
            bigB / 6d * cosTwoSigma * (-3d + 4d * sinSigma * sinSigma) * (-3d + 4d * cosTwoSigma * cosTwoSigma)));
        double s = B * bigA * (sigma - deltaSigma);

        // The azimuth uses the final lambda from the loop, so it matches the length computed from
        // the same iteration.
        double az = Math.Atan2(CosU2 * sinLambda, CosU1 * SinU2 - SinU1 * CosU2 * cosLambda) * 180d / Math.PI;
        return (Norm360(az), s);
    }

    /// <summary>
    /// Rounds an area in hectares to four decimals, halves away from zero.
    /// </summary>
    public static double RoundHectares(double hectares)
        => Math.Sign(hectares) * Math.Floor(Math.Abs(hectares) * 1e4 + 0.5) / 1e4;

    /// <summary>Shoelace area (m²) of a planar point series in its own Cartesian plane. Fewer than three
    /// points give 0.</summary>
    public static double GaussArea(IReadOnlyList<(double X, double Y)> points)
    {
        int n = points.Count;
        if (n < 3)
            return 0d;

        var area = default(CompensatedSum);
        for (int i = 0; i < n; i++)
        {
            (double X, double Y) = points[i];
            (double NextX, double NextY) = points[(i + 1) % n];
            area.Add(X * NextY); area.Add(-(NextX * Y));
        }

        return Math.Abs(area.Value) / 2.0;
    }

    /// <summary>Local coordinates — every point as an (east, north, up) triple in metres from the geocentric
    /// centroid of the <paramref name="exterior"/>.</summary>
    public static IReadOnlyList<(double X, double Y, double Z)> ToLocal(
        IReadOnlyList<SglPoint> exterior, IReadOnlyList<SglPoint> points, bool forceH0 = false)
    {
        // The frame comes from the normalized exterior, so a closing duplicate does not shift the
        // centroid; the given points are transformed as they are.
        LocalFrame frame = LocalFrame.FromPoints(Normalize(exterior), forceH0);
        var local = new List<(double, double, double)>();
        local.AddRange(points.Select(p => frame.ToLocal3(p, forceH0)));
        return [.. local];
    }

    // ------------------------------------------------------------------ exact plumbing

    // Builds a ring: the plane area in the local frame, the sum of the edge distances and the edge table with
    // the plane direction and the geodetic azimuth of each edge.
    private static SglRing Ring(IReadOnlyList<SglPoint> points, LocalFrame frame, bool forceH0)
    {
        List<(double X, double Y)> plane = points.Select(p => frame.ToLocal3(p, forceH0)).Select(l => (l.X, l.Y)).ToList();
        var sides = new List<SglSide>(points.Count);
        var perimeter = default(CompensatedSum);
        for (int i = 0; i < points.Count; i++)
        {
            int next = (i + 1) % points.Count;
            // The edge length is measured between the original points and does not depend on the
            // local frame.
            double length = Distance(points[i], points[next], forceH0);
            perimeter.Add(length);
            // Atan2 takes east first and north second, so 0° is north and angles grow clockwise,
            // matching the geodetic azimuth in the same row.
            double direction = Norm360(Math.Atan2(plane[next].X - plane[i].X, plane[next].Y - plane[i].Y) * 180d / Math.PI);
            sides.Add(new SglSide(i, next, length, direction, Azimuth(points[i], points[next])));
        }

        return new SglRing(GaussArea(plane), perimeter.Value, sides);
    }

    // Only a single closing duplicate of the first point (an edge of zero length) is dropped;
    // other points with equal coordinates are kept.
    private static List<SglPoint> Normalize(IReadOnlyList<SglPoint> d)
    {
        var l = d.ToList();
        // At least four points are needed, so a triangle given with its closing point drops to
        // three; a three-point list is never shortened.
        if (l.Count >= 4
            && Math.Abs(l[0].Latitude - l[^1].Latitude) <= 1e-12
            && Math.Abs(l[0].Longitude - l[^1].Longitude) <= 1e-12)
        {
            // Only the last point is removed; earlier repeats of the first point stay in the ring.
            l.RemoveAt(l.Count - 1);
        }

        return l;
    }

    // An undefined height (null, or a NaN — both count) is treated as zero height, as is any height
    // when forceH0 is set.
    private static double H(SglPoint p, bool forceH0) => forceH0 || p.Height is not double h || !double.IsFinite(h) ? 0d : h;

    private static double Rad(double degrees) => degrees * Math.PI / 180d;

    private static double Norm360(double degrees)
    {
        double r = degrees % 360d;
        // The % operator keeps the sign of its operand, so −90 gives −90 and becomes 270 here.
        return r < 0d ? r + 360d : r;
    }

    private sealed class LocalFrame
    {
        // Geocentric centroid — the local origin in metres — and the cached east-north-up rotation at it.
        private double px, py, pz;
        private double sinLat, sinLon, cosLat, cosLon;
        private SglPoint origin;
        public SglPoint Origin { get => origin; private set => origin = value; }

        public static LocalFrame FromPoints(IReadOnlyList<SglPoint> points, bool forceH0)
        {
            var ax = default(CompensatedSum);
            var ay = default(CompensatedSum);
            var az = default(CompensatedSum);
            foreach (SglPoint p in points)
            {
                (double atX, double atY, double atZ) = Ellipsoid.ToGeocentric(Rad(p.Latitude), Rad(p.Longitude), H(p, forceH0));
                ax.Add(atX); ay.Add(atY); az.Add(atZ);
            }
            // The centroid is taken in geocentric space; it lies below the surface, so the origin
            // height is usually negative.
            return FromCentroid(ax.Value / points.Count, ay.Value / points.Count, az.Value / points.Count);
        }

        public static LocalFrame FromGeocentric(IReadOnlyList<(double X, double Y, double Z)> exterior)
        {
            var ax = default(CompensatedSum);
            var ay = default(CompensatedSum);
            var az = default(CompensatedSum);
            foreach ((double X, double Y, double Z) in exterior)
            {
                ax.Add(X); ay.Add(Y); az.Add(Z);
            }
            return FromCentroid(ax.Value / exterior.Count, ay.Value / exterior.Count, az.Value / exterior.Count);
        }

        private static LocalFrame FromCentroid(double x, double y, double z)
        {
            // The origin is the centroid converted back to latitude, longitude and height, which
            // sets the rotation for east, north and up.
            var p = new LocalFrame { px = x, py = y, pz = z };
            (double lat, double lon, double h) = Ellipsoid.FromGeocentric(p.px, p.py, p.pz);
            (p.sinLat, p.cosLat) = Math.SinCos(lat);
            (p.sinLon, p.cosLon) = Math.SinCos(lon);
            p.Origin = new SglPoint(lat * 180d / Math.PI, lon * 180d / Math.PI, h);
            return p;
        }

        public (double U, double V) ToLocal2((double X, double Y, double Z) g)
        {
            double dx = g.X - px, dy = g.Y - py, dz = g.Z - pz;
            // East is the unit vector at the origin longitude; it has no Z part.
            double e = -sinLon * dx + cosLon * dy;
            double n = -sinLat * cosLon * dx - sinLat * sinLon * dy + cosLat * dz;
            return (e, n);
        }

        public (double X, double Y, double Z) ToLocal3(SglPoint p, bool forceH0)
        {
            (double gx, double gy, double gz) = Ellipsoid.ToGeocentric(Rad(p.Latitude), Rad(p.Longitude), H(p, forceH0));
            double dx = gx - px, dy = gy - py, dz = gz - pz;
            double e = -sinLon * dx + cosLon * dy;
            double n = -sinLat * cosLon * dx - sinLat * sinLon * dy + cosLat * dz;
            // Up is the ellipsoid normal at the origin; ToLocal2 leaves it out because area uses
            // only east and north.
            double u = cosLat * cosLon * dx + cosLat * sinLon * dy + sinLat * dz;
            return (e, n, u);
        }
    }

    // Neumaier compensated summation.
    private struct CompensatedSum
    {
        private double sum, compensation;
        /// <summary>
        /// The compensation is only added back when the value is read, so it keeps growing across
        /// all additions.
        /// </summary>
        public readonly double Value => sum + compensation;

        public void Add(double value)
        {
            double s = sum + value;
            // The smaller of the two operands loses its low bits in the addition; this recovers
            // them from whichever side is larger, so order of magnitude does not matter.
            compensation += Math.Abs(sum) >= Math.Abs(value) ? sum - s + value : value - s + sum;
            sum = s;
        }
    }
}
