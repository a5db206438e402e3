using System.Collections.Generic;

namespace JalteTia.Core.Terrain
{
    /// <summary>
    /// A computed surface region — one polyline-loop set for a single classification, plus the
    /// class index and area.
    /// </summary>
    public sealed record SurfaceRegion(
        int Class,
        List<List<(double X, double Y)>> Loops,
        double Area);
}
