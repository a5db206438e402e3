/*
 * Sends terrain data through its file formats and back, and runs the water models on small grids.
 * A TIN goes through LandXML and a delimited point file is parsed in PNEZD order. A DEM goes
 * through GeoTIFF with its georeference. Depression analysis and a CPU rain simulation are then
 * checked on synthetic grids, the latter for its water balance.
 */
using System.Text;
using JalteTia.Core.Raster;
using JalteTia.Core.Terrain;

namespace JalteTia.Core.Tests;

public class TerrainFileTests
{
    [Fact]
    public void LandXmlWriteThenReadKeepsPointsAndFaces()
    {
        var tin = TinModel.Build(TerrainTests.Plane(3), new TinBuildOptions { AutoTrim = false });
        using var stream = new MemoryStream();

        LandXml.Write(stream, new[] { ("Ground", "survey", (ISurfaceModel)tin) });
        stream.Position = 0;
        var surface = Assert.Single(LandXml.Read(stream));

        Assert.Equal("Ground", surface.Name);
        Assert.Equal(tin.TriangleCount, surface.Faces.Count);
        // The TIN rebuilt from the read faces must still answer the same elevation, showing that
        // points and faces both survived.
        Assert.Equal(101, surface.ToTin().ElevationAt(1010, 2005), 6);
    }

    [Fact]
    public void PointFileReadsNumberedLinesAndCountsBadOnes()
    {
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllText(path, "# survey\n1,7400010.5,300020.25,812.5,MARCO\n2;7400011,5;300021;813\nx,y,z,w\n");

            // PNEZD orders fields as point, northing, easting, elevation, description;
            // SurfacePoint takes easting as X and northing as Y, so "7400010.5,300020.25" becomes
            // (300020.25, 7400010.5).
            var result = TerrainPointFile.Parse(TerrainPointFile.ReadLines(path).ToList(), "PNEZD");

            Assert.Equal(2, result.Points.Count);
            Assert.Equal(1, result.Skipped);
            Assert.Equal(new SurfacePoint(300020.25, 7400010.5, 812.5), result.Points[0]);
            Assert.Equal(new SurfacePoint(300021, 7400011.5, 813), result.Points[1]);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void DemWrittenAsGeoTiffReadsBackWithItsGeoreference()
    {
        var path = Path.GetTempFileName();
        try
        {
            var transform = new GeoTransform(500000, 2, 0, 7400000, 0, -2);
            // Each cell holds x + 1000·y, so column 299, row 39 reads 39299 and column 5, row 1
            // reads 1005; the 300-wide grid needs two 256-pixel tile columns.
            DemTiff.Write(path, 300, 40, transform, 31983, (x, y) => x + 1000f * y, tile: 256);

            using (var tiff = TiffFile.Open(path))
            {
                var info = GeoTiffInfo.Read(tiff.Main);
                Assert.Equal(transform, info?.Transform);
                Assert.Equal(31983, info?.ProjectedEpsg);
            }
            using var dem = TiffDemSource.Open(path, transform);
            Assert.Equal((300, 40), (dem.Width, dem.Height));
            // No NoData value was passed to Write, yet the source must report -9999.
            Assert.Equal(-9999, dem.NoData);
            Assert.Equal(299 + 39000f, dem.Value(299, 39));
            Assert.Equal(1005f, dem.Value(5, 1));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void WaterAnalysisDrainsABowlToItsDepression()
    {
        // A bowl 9 x 9 cells whose lowest point is the centre, ringed by a rim higher than the outer edge.
        var grid = WaterGrid.FromFunction((x, y) => 10 - Math.Abs(Math.Abs(x - 45) + Math.Abs(y - 45) - 25) * 0.1,
            0, 0, 9, 9, 10);

        var analysis = WaterAnalysis.Compute(grid);

        var pond = Assert.Single(analysis.Depressions);
        Assert.Equal(grid.Index(4, 4), pond.BottomCell);
        Assert.True(pond.Depth > 0);
        Assert.True(pond.Volume > 0);
    }

    [Fact]
    public void RainSimulationOnTheCpuKeepsTheWaterBalance()
    {
        var grid = WaterGrid.FromFunction((x, y) => 0.01 * x, 0, 0, 20, 10, 1);
        // Disposed by using once the assertions are done.
        using var sim = new RainSimulation(grid, new RainSettings { RainMm = 36, DurationSeconds = 600 });

        sim.Advance(300);

        Assert.Equal("CPU", sim.Engine);
        var b = sim.Balance;
        // 20 × 10 cells of size 1 make 200 m²; 36 mm over 600 s leaves half after 300 s, so 200 ×
        // 0.036 / 2 = 3.6 m³ of rain.
        Assert.Equal(200 * 0.036 / 2, b.Rain, 3);
        // Every drop of rain must be accounted for as stored, outflow or infiltrated, to within
        // 1e-6.
        Assert.Equal(b.Rain, b.Stored + b.Outflow + b.Infiltrated, 6);
        Assert.True(sim.DeepestNow > 0);
    }
}
