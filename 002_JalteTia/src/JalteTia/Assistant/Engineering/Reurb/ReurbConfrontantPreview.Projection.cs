using JalteTia.Core.Geometry;
using SkiaSharp;

namespace JalteTia.Assistant.Engineering.Reurb;

public static partial class ReurbConfrontantPreview
{
    private readonly partial struct LotProjection
    {
        /// <summary>A screen point back to the outline's coordinates: <see cref="ToScreen"/> undone.</summary>
        public Vector3d ToWorld(SKPoint p)
        {
            // Unscale about the view centre and pan, then turn back about the centre.
            double rx = cx + (p.X - ((w / 2) + View.PanX)) / Scale;
            double ry = cy - (p.Y - ((h / 2) + View.PanY)) / Scale;
            return Rotate(new Vector3d(rx, ry, 0), center, cos, -sin);
        }
    }
}
