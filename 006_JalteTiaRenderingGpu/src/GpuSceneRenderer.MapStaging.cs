using SkiaSharp;

namespace JalteTia.Rendering.Gpu
{
    public sealed partial class GpuSceneRenderer
    {
        /// <summary>Cell count the map index staging was built for; -1 none.</summary>
        private int _mapCells = -1;

        /// <summary>Triangle vertex staging (x, y, s, t per vertex).</summary>
        private float[] _mapVertices = [];

        /// <summary>Tile lattice corners in screen coordinates.</summary>
        private SKPoint[] _mapCorners = [];

        /// <summary>Indices into the (cells + 1) x (cells + 1) lattice,
        /// two triangles per cell.</summary>
        private ushort[] _mapIndices = [];
    }
}
