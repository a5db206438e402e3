using SkiaSharp;
using JalteTia.Core.Geometry;

namespace JalteTia.Rendering;

/// <summary>
/// One raster tile positioned in world space.
/// </summary>
public sealed record MapTileDraw(SKImage Image, Vector3d[] Positions, int Cells, float Alpha = 1f);
