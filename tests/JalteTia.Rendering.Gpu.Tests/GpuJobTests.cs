using JalteTia.Core.Terrain;
using JalteTia.Rendering.Gpu;
using JalteTia.Rendering.Gpu.Gl;
using JalteTia.Rendering.Gpu.Terrain3D;

namespace JalteTia.Rendering.Gpu.Tests;

public class GpuJobTests
{
    private static readonly WaterGrid Bowl = WaterGrid.FromFunction((x, y) => 0.01 * ((x - 8) * (x - 8) + (y - 8) * (y - 8)), 0, 0, 16, 16, 1);

    // The offscreen context asks for ANGLE's EGL; where it can't be had, Create reports the GPU as
    // unavailable and GPU rain falls back (TryCreate gives null and says why). Where a context
    // exists, a GPU rain step and the CPU simulation agree on the water balance.
    [Fact]
    public void OffscreenRainRunsOnTheGpuOrTakesTheDocumentedFallback()
    {
        var settings = new RainSettings { RainMm = 20, DurationSeconds = 600 };
        using var rain = GpuRain.TryCreate(Bowl, settings);
        if (rain is null)
        {
            Assert.False(string.IsNullOrEmpty(GpuRain.LastError));
            Assert.Throws<GpuUnavailableException>(() => EglOffscreen.Create());
            return;
        }
        using var cpu = new RainSimulation(Bowl, settings);
        cpu.Advance(60);
        using var gpu = new RainSimulation(Bowl, settings, rain);
        gpu.Advance(60);
        Assert.Equal(cpu.Balance.Stored, gpu.Balance.Stored, 2);
    }

    [Fact]
    public void TerrainMeshOfATinHasEightFloatsPerVertexAndUpwardNormals()
    {
        var points = new List<SurfacePoint>();
        for (int i = 0; i < 4; i++)
            for (int j = 0; j < 4; j++)
                points.Add(new SurfacePoint(100 + i * 10, 200 + j * 10, 50 + i));
        var tin = TinModel.Build(points, new TinBuildOptions { AutoTrim = false });

        var mesh = TerrainMeshBuilder.Build(tin);

        Assert.Equal(0, mesh.Vertices.Length % TerrainMeshBuilder.FloatsPerVertex);
        Assert.Equal(18 * 3, mesh.Indices.Length);
        for (int v = 0; v < mesh.VertexCount; v++)
            Assert.True(mesh.Vertices[v * 8 + 5] > 0.9f, "normal z");
    }
}
