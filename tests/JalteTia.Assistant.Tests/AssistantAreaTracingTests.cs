using JalteTia.Assistant.Engineering.Imagery;
using NetTopologySuite.Geometries;

namespace JalteTia.Assistant.Tests;

/// <summary>AreaTracing on a small synthetic raster: a green square on bare soil comes back as one area.</summary>
public sealed class AssistantAreaTracingTests
{
    [Fact]
    public void VegetationSquareOnSoilIsTracedAsOneArea()
    {
        // 40 × 40 pixels of 1 m: brown soil with a green 20 m square in the middle.
        const int size = 40;
        var rgba = new byte[size * size * 4];
        for (int row = 0; row < size; row++)
            for (int col = 0; col < size; col++)
            {
                bool green = row is >= 10 and < 30 && col is >= 10 and < 30;
                int i = (row * size + col) * 4;
                (rgba[i], rgba[i + 1], rgba[i + 2], rgba[i + 3]) = green ? ((byte)40, (byte)150, (byte)40, (byte)255) : ((byte)150, (byte)110, (byte)70, (byte)255);
            }
        var raster = new GeoRaster(new RasterGrid(0, size, 1, size, size), rgba);
        var limit = new GeometryFactory().ToGeometry(new Envelope(0, size, 0, size));

        var result = AreaTracer.Trace(raster, limit, new TraceOptions { Kind = TraceKind.Vegetation, MinPatchM2 = 20, MaxHoleM2 = 20 }, 1);

        Assert.Equal(1, result.Parts);
        Assert.InRange(result.Area.Area, 360, 440);
        var centre = result.Area.Centroid;
        Assert.InRange(centre.X, 18, 22);
        Assert.InRange(centre.Y, 18, 22);
    }
}
