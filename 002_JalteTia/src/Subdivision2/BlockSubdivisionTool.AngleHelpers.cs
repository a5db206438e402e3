/*
 * Computes angles in degrees for vertex, straightness and parallel tests, and reads display text
 * from text entities.
 */
using System;
using System.Collections.Generic;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;

namespace Subdivision2;

internal static partial class BlockSubdivisionTool
{
    private static double VertexAngle(Vector3d origin, Vector3d first, Vector3d second)
    {
        var v1 = first - origin;
        var v2 = second - origin;
        // A zero-length arm yields 180, so IsStraightAngle treats a collapsed vertex as straight.
        if (v1.Length < 1e-9 || v2.Length < 1e-9)
            return 180.0;

        // Clamping stops rounding from pushing the cosine past ±1, where Acos returns NaN.
        return System.Math.Acos(System.Math.Clamp(Subdivision.Dot(v1, v2) / (v1.Length * v2.Length), -1, 1)) * 180.0 / System.Math.PI;
    }

    private static bool IsStraightAngle(Vector3d prev, Vector3d current, Vector3d next)
        => VertexAngle(current, prev, next) > 179.0;

    private static double LineAngleDegrees(List<Vector3d> points)
    {
        // Only the first two points set the direction, so the list needs at least two.
        var direction = points[1] - points[0];
        return System.Math.Atan2(direction.Y, direction.X) * 180.0 / System.Math.PI;
    }

    private static bool AreAnglesParallel(double first, double second, double tolerance)
    {
        // C# % keeps the sign, hence Abs; 10 and 189 give 179, parallel within tolerance 2.
        var delta = System.Math.Abs((first - second) % 180.0);
        return delta <= tolerance || delta >= 180.0 - tolerance;
    }

    private static string GetTextContent(Entity entity)
        => entity switch
        {
            MText mtext => mtext.PlainText,
            Text text => text.DisplayText,
            _ => string.Empty,
        };
}
