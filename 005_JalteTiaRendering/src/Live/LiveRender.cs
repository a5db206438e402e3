/*
 * Value records pairing a shape with progress, and an outline with origin and strength.
 */
using SkiaSharp;
using JalteTia.Core.Geometry;

namespace JalteTia.Rendering.Live;

public readonly record struct LiveDraw(LiveShape Shape, double Progress);

public readonly record struct LiveGlow(SKPath Outline, Vector3d Origin, double Strength);
