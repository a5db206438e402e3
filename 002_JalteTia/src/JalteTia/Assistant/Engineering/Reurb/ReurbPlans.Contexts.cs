using SkiaSharp;
using JalteTia.Core.Geometry;
using JalteTia.Assistant.Engineering.Urban;

namespace JalteTia.Assistant.Engineering.Reurb;

public static partial class ReurbPlans
{
    /// <summary>The canvas and path a stroke is drawn with.</summary>
    private struct DrawContext
    {
        public SKCanvas Canvas;
        public SKPath Path;
    }

    /// <summary>What the setback checks of one lot's sides read: the scene, the neighbours' rings and the touch distance.</summary>
    private struct LotContext
    {
        public UrbanScene Scene;
        public List<IReadOnlyList<Vector3d>> Rings;
        public double Offset;
    }
}
