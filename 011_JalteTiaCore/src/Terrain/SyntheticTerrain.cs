namespace JalteTia.Core.Terrain;

/// <summary>
/// Analytic terrain generators for tests, benches and the validation matrix:
/// a height FUNCTION plus a sampling layout, so every contour result can be
/// compared against the exact equation instead of against the engine itself.
/// Both samplings include all four corners of the box.
/// </summary>
public static class SyntheticTerrain
{
    /// <summary>Plane with slope: z = z0 + gx x + gy y.</summary>
    public static Func<double, double, double> Ramp(double z0, double gx, double gy) =>
        (x, y) => z0 + gx * x + gy * y;

    /// <summary>Gaussian hill: z = z0 + h exp(-(x^2+y^2)/(2 sigma^2)).</summary>
    public static Func<double, double, double> Hill(double z0, double h, double sigma) =>
        (x, y) => z0 + h * Math.Exp(-(x * x + y * y) / (2 * sigma * sigma));

    /// <summary>Inverted Gaussian bowl (pit): z = z0 - depth exp(-(x^2+y^2)/(2 sigma^2)).</summary>
    public static Func<double, double, double> Depression(double z0, double depth, double sigma) =>
        (x, y) => z0 - depth * Math.Exp(-(x * x + y * y) / (2 * sigma * sigma));

    /// <summary>
    /// Valley cross-section: z = z0 + sideSlope sqrt(x^2+5^2) + axisSlope y.
    /// Nearly flat in the middle and rising towards both banks for a
    /// positive side slope.
    /// </summary>
    public static Func<double, double, double> Valley(double z0, double sideSlope, double axisSlope) =>
        (x, y) => z0 + sideSlope * Math.Sqrt(x * x + 25.0) + axisSlope * y;

    /// <summary>
    /// Central pad of constant height h over radius r, falling off at slope s.
    /// </summary>
    public static Func<double, double, double> Plateau(double z0, double h, double radius, double slope) =>
        (x, y) =>
        {
            // Distance from the centre of the function's own frame. Grid and Scattered shift only
            // the stored X and Y by cx and cy.
            double r = Math.Sqrt(x * x + y * y);
            // Past the pad the height drops by slope for each unit of distance and is held at z0.
            // With h = 10, radius 5 and slope 2, a point at r = 8 gives z0 + 4, and any r of 10 or
            // more gives z0.
            return r <= radius ? z0 + h : z0 + Math.Max(0.0, h - (r - radius) * slope);
        };

    /// <summary>
    /// Radial paraboloid: z = z0 + a (x^2+y^2).
    /// </summary>
    public static Func<double, double, double> Bowl(double z0, double a) =>
        (x, y) => z0 + a * (x * x + y * y);

    /// <summary>
    /// Regular lattice on [-halfSize,halfSize]^2, rows outer.
    /// </summary>
    public static List<SurfacePoint> Grid(Func<double, double, double> f,
        double halfSize, double step, double cx = 0, double cy = 0)
    {
        // Rounding absorbs floating error in the step count. For example, halfSize 10 and step 0.5
        // gives 40 intervals and 41 points per row. If step does not divide 2 * halfSize, the last
        // row and column miss the far edge.
        int n = (int)Math.Round(2 * halfSize / step);
        var pts = new List<SurfacePoint>((n + 1) * (n + 1));
        for (int i = 0; i <= n; i++)
            for (int j = 0; j <= n; j++)
            {
                // j walks X inside a row and i walks the rows, so point (i, j) is at index i * (n
                // + 1) + j.
                double x = -halfSize + j * step, y = -halfSize + i * step;
                pts.Add(new SurfacePoint(cx + x, cy + y, f(x, y)));
            }
        return pts;
    }

    /// <summary>
    /// Corners plus <paramref name="count"/> uniform random points from a seeded
    /// RNG, so the same seed always gives the same points.
    /// </summary>
    public static List<SurfacePoint> Scattered(Func<double, double, double> f,
        double halfSize, int count, int seed, double cx = 0, double cy = 0)
    {
        var rnd = new Random(seed);
        var pts = new List<SurfacePoint>(count + 4);
        // The four corners are added first, so the convex hull always covers the full square
        // whatever the random points are.
        foreach ((double x, double y) in new (double, double)[]
            { (-halfSize, -halfSize), (halfSize, -halfSize), (halfSize, halfSize), (-halfSize, halfSize) })
            pts.Add(new SurfacePoint(cx + x, cy + y, f(x, y)));
        for (int k = 0; k < count; k++)
        {
            // NextDouble is in [0, 1), so the random coordinates fall in [-halfSize, halfSize) and
            // the upper edge is reached only by the corners.
            double x = (rnd.NextDouble() * 2 - 1) * halfSize;
            double y = (rnd.NextDouble() * 2 - 1) * halfSize;
            pts.Add(new SurfacePoint(cx + x, cy + y, f(x, y)));
        }
        return pts;
    }
}
