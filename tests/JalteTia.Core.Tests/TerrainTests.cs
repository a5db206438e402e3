/*
 * Builds TINs from a regular grid of points on the inclined plane z = 100 + 0.1 x and checks point
 * and triangle counts, interpolation, breakline insertion, cut and fill volumes to a datum,
 * contour lines and prismoidal volume. AutoTrim is off in every build here. Each expected number
 * follows from the plane formula, so it can be checked by hand.
 */
using JalteTia.Core.Terrain;

namespace JalteTia.Core.Tests;

public class TerrainTests
{
    // A 5 x 5 grid of points on the plane z = 100 + 0.1 x, 10 m apart.
    internal static List<SurfacePoint> Plane(int n = 5, double step = 10)
    {
        // Only i moves x and z, and only j moves y, so the surface slopes along x alone. With the
        // defaults, x runs 1000..1040, y runs 2000..2040 and z runs 100..104.
        var points = new List<SurfacePoint>();
        for (int i = 0; i < n; i++)
            for (int j = 0; j < n; j++)
                points.Add(new SurfacePoint(1000 + i * step, 2000 + j * step, 100 + 0.1 * i * step));
        return points;
    }

    [Fact]
    public void TinFromPointsCoversTheGridAndInterpolatesThePlane()
    {
        var tin = TinModel.Build(Plane(), new TinBuildOptions { AutoTrim = false });

        Assert.Equal(25, tin.PointCount);
        // 5 x 5 points make 4 x 4 cells, and two triangles per cell give 32.
        Assert.Equal(32, tin.TriangleCount);
        // On the plane z depends only on x: 100 + 0.1 * 25 = 102.5, whatever y is.
        Assert.Equal(102.5, tin.ElevationAt(1025, 2013), 6);
        // x 900 lies outside the grid's x range of 1000..1040, so no triangle holds the point.
        Assert.True(double.IsNaN(tin.ElevationAt(900, 2000)));
    }

    [Fact]
    public void BreaklineBecomesCreaseEdgesOfTheTin()
    {
        // Vertices are flat x, y, z triples. Both ends lie on the plane: 100 + 0.1 * 5 = 100.5 and
        // 100 + 0.1 * 35 = 103.5.
        var breakline = new TerrainBreakline { Name = "kerb", Vertices = new double[] { 1005, 2005, 100.5, 1035, 2035, 103.5 } };

        var tin = TinModel.Build(Plane(), new TinBuildOptions { AutoTrim = false }, new[] { breakline });

        Assert.True(tin.HasBreaklines);
        // 25 grid points plus the two breakline ends, which fall between grid nodes.
        Assert.Equal(27, tin.PointCount);
        // (1020, 2020) lies on the breakline, and the plane gives 100 + 0.1 * 20 = 102 there.
        Assert.Equal(102, tin.ElevationAt(1020, 2020), 6);
    }

    [Fact]
    public void VolumeToElevationSplitsCutAndFill()
    {
        var tin = TinModel.Build(Plane(), new TinBuildOptions { AutoTrim = false });

        // The plane rises from 100 to 104 across 40 m; a datum at 102 cuts the upper half and fills the lower.
        var v = VolumeCalculator.ToElevation(tin, 102);

        // The grid covers 40 x 40 = 1600. The half with x below 1020 lies 0..2 m under the datum,
        // an average of 1 m over 800, so fill is 800. The upper half gives cut the same way.
        Assert.Equal(1600, v.Area, 6);
        Assert.Equal(800, v.Fill, 6);
        Assert.Equal(800, v.Cut, 6);
        Assert.Equal(800, v.CutArea, 6);
    }

    [Fact]
    public void ContoursOfAPlaneAreStraightOpenLines()
    {
        // The shift puts z at 100.25..104.25, so no vertex sits exactly on an integer level.
        var points = Plane().Select(p => p with { Z = p.Z + 0.25 }).ToList();
        var tin = TinModel.Build(points, new TinBuildOptions { AutoTrim = false });

        var lines = ContourGenerator.Generate(tin, new ContourGenerator.Options { Interval = 1, MajorEvery = 2 });

        // Interval 1 inside 100.25..104.25 leaves the levels 101 to 104.
        Assert.Equal(new double[] { 101, 102, 103, 104 }, lines.Select(l => l.Level).Order());
        var mid = Assert.Single(lines, l => l.Level == 102);
        Assert.False(mid.Closed);
        Assert.True(mid.Major);
        // 100.25 + 0.1 * (x - 1000) = 102 gives x = 1017.5 along the whole line.
        Assert.All(mid.Points, p => Assert.Equal(1017.5, p.X, 6));
        // The line crosses the full y range of the grid from edge to edge, which is why it stays
        // open.
        Assert.Equal(new[] { 2000.0, 2040.0 }, new[] { mid.Points.Min(p => p.Y), mid.Points.Max(p => p.Y) });
    }

    [Fact]
    public void PrismoidalVolumeOfASurfaceWithNoTrianglesIsZero()
    {
        // The five points with Y 2000 are collinear, so this surface has points but no triangles.
        var line = TinModel.Build(Plane().Where(p => p.Y == 2000).ToList(), new TinBuildOptions { AutoTrim = false });
        var tin = TinModel.Build(Plane(), new TinBuildOptions { AutoTrim = false });

        var v = VolumeCalculator.Prismoidal(line, tin);

        // With no triangles on one surface, every term of the result is expected to be zero.
        Assert.Equal(0, v.Cut + v.Fill + v.Area);
    }
}
