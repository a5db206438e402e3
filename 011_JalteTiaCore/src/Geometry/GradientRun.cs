/*
 * Pairs fill loops with a gradient and a to-world matrix.
 */
using JalteTia.Core.Hatching;

namespace JalteTia.Core.Geometry;

public sealed record GradientRun(
    IReadOnlyList<CurvePath> Loops,
    HatchGradient Gradient,
    Matrix3d ToWorld);
