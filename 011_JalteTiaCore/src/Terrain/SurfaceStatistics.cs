namespace JalteTia.Core.Terrain
{
    /// <summary>
    /// Summary statistics for a terrain surface.
    /// </summary>
    public sealed record SurfaceStatistics(
        int Points,
        int Triangles,
        double MinZ,
        double MaxZ,
        double MeanZ,
        double Area2D,
        double Area3D,
        double MinX,
        double MinY,
        double MaxX,
        double MaxY);
}
