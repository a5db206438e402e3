/*
 * Constrains a drafted point against a base point in the XY plane. Ortho locks it to the dominant
 * axis, the polar overloads pull it onto a ray at a snapped or listed angle, and alignment looks
 * for where rays from several origins cross near the cursor. Project and Intersect are the shared
 * helpers, and each result keeps the Z of its base point or origin.
 */
namespace JalteTia.Editor.Drafting;

using System;
using System.Collections.Generic;
using System.Linq;
using JalteTia.Core.Geometry;

/// <summary>
/// Ozet: Ortho, polar and alignment constraints for drafting input.
/// </summary>
public static class DraftingAids
{
    /// <summary>
    /// Ozet: Returns the ortho-constrained version of point.
    /// </summary>
    public static Vector3d ApplyOrtho(Vector3d basePoint, Vector3d point)
    {
        // The axis with the larger absolute displacement wins, and a tie goes to X; for base
        // (0,0,0) and point (3,5,2), dy is larger, so the result is (0,5,0).
        var dx = System.Math.Abs(point.X - basePoint.X);
        var dy = System.Math.Abs(point.Y - basePoint.Y);

        return dx >= dy
            ? new Vector3d(point.X, basePoint.Y, basePoint.Z)
            : new Vector3d(basePoint.X, point.Y, basePoint.Z);
    }

    /// <summary>
    /// Ozet: Returns the point projected onto the nearest exact multiple of increment, with its angle.
    /// </summary>
    public static (Vector3d Point, double Angle)? ApplyPolar(Vector3d basePoint, Vector3d point, double incrementDegrees, double tolerance)
    {
        var dx = point.X - basePoint.X;
        var dy = point.Y - basePoint.Y;
        var rayLength = System.Math.Sqrt(dx * dx + dy * dy);

        // A non-positive increment would divide by zero below, and a zero-length ray has no
        // direction to snap to.
        if (incrementDegrees <= 0.0 || rayLength < 1.0e-12)
        {
            return null;
        }

        var incrementRadians = incrementDegrees * System.Math.PI / 180.0;

        var angle = System.Math.Atan2(dy, dx);
        // The raw angle is rounded to the nearest multiple of the increment; with an increment of
        // 15° and point (10, 2.7) from the origin, the angle of about 15.1° snaps to 15°.
        var snappedAngle = System.Math.Round(angle / incrementRadians) * incrementRadians;

        var cos = System.Math.Cos(snappedAngle);
        var sin = System.Math.Sin(snappedAngle);

        // along is the point's distance projected onto the snapped ray and offset is its
        // perpendicular distance from that ray; in the example these are about 10.36 and 0.02.
        var along = dx * cos + dy * sin;
        var offset = System.Math.Abs(dx * sin - dy * cos);

        // A non-positive along means the snapped ray points away from the cursor, which a large
        // increment can produce.
        if (along <= 0.0 || offset > tolerance)
        {
            return null;
        }

        // The remainder keeps the sign of the dividend, so a snapped angle of -90° stays -90 here
        // and is reported as 270.
        var degrees = snappedAngle * 180.0 / System.Math.PI % 360.0;

        return (new Vector3d(basePoint.X + cos * along, basePoint.Y + sin * along, basePoint.Z), degrees < 0.0 ? degrees + 360.0 : degrees);
    }

    /// <summary>
    /// Tries each listed angle as a ray from the base point and keeps the one with the smallest
    /// perpendicular offset within tolerance. On equal offsets the earlier angle stays, an empty
    /// list or no match gives null, and the angle is returned as listed.
    /// </summary>
    public static (Vector3d Point, double Angle)? ApplyPolar(
        Vector3d basePoint,
        Vector3d point,
        IReadOnlyList<double> anglesDegrees,
        double tolerance)
    {
        var shortest = default((Vector3d, double, double)?);

        foreach (var angle in anglesDegrees)
        {
            var snapped = Project(basePoint, angle, point);

            if (snapped != null && snapped.Value.Offset <= tolerance
                && (shortest == null || snapped.Value.Offset < shortest.Value.Item3))
            {
                shortest = (snapped.Value.Point, angle, snapped.Value.Offset);
            }
        }

        return shortest == null ? null : (shortest.Value.Item1, shortest.Value.Item2);
    }

    public static (Vector3d Point, Vector3d Origin, Vector3d? AdditionalOrigin)? ApplyAlignment(
        IReadOnlyList<Vector3d> origins,
        Vector3d cursor,
        IReadOnlyList<double> anglesDegrees,
        double tolerance)
    {
        var lines = new List<(Vector3d Origin, Vector3d Point, double Angle, double Offset)>();

        foreach (var origin in origins)
        {
            foreach (var angle in anglesDegrees)
            {
                var candidate = Project(origin, angle, cursor);

                if (candidate != null && candidate.Value.Offset <= tolerance)
                {
                    lines.Add((origin, candidate.Value.Point, angle, candidate.Value.Offset));
                }
            }
        }

        if (lines.Count == 0)
        {
            return null;
        }

        for (var i = 0; i < lines.Count; i++)
        {
            for (var j = i + 1; j < lines.Count; j++)
            {
                // Rays from one origin only cross at that origin, so such pairs are skipped.
                if (lines[i].Origin.IsAlmostEqualTo(lines[j].Origin, 1e-09))
                {
                    continue;
                }

                var point = Intersect(
                    lines[i].Origin,
                    lines[i].Angle,
                    lines[j].Origin,
                    lines[j].Angle);

                // The first pair in collection order whose lines cross within tolerance of the
                // cursor wins; the crossing may lie behind either origin, because Intersect treats
                // the rays as whole lines.
                if (point == null || OsnapEngine.Distance(point.Value, cursor) > tolerance)
                {
                    continue;
                }

                return (point.Value, lines[i].Origin, lines[j].Origin);
            }
        }

        // With no usable crossing, the ray closest to the cursor is used, and MinBy keeps the
        // first of equal offsets.
        var nearest = lines.MinBy(line => line.Offset);

        return (nearest.Point, nearest.Origin, null);
    }

    private static (Vector3d Point, double Offset)? Project(Vector3d basePoint, double angleDegrees, Vector3d point)
    {
        var angle = angleDegrees * System.Math.PI / 180.0;
        var cos = System.Math.Cos(angle);
        var sin = System.Math.Sin(angle);
        var dx = point.X - basePoint.X;
        var dy = point.Y - basePoint.Y;
        var distance = (dx * cos) + (dy * sin);

        // A distance at or below 1e-12 means the point lies at or behind the base point along this
        // direction, so the ray does not apply.
        return distance <= 1.0e-12
            ? null
            : (new Vector3d(basePoint.X + (cos * distance), basePoint.Y + (sin * distance), basePoint.Z),
                System.Math.Abs((dx * sin) - (dy * cos)));
    }

    private static Vector3d? Intersect(Vector3d origin, double firstAngle, Vector3d secondOrigin, double secondAngle)
    {
        var firstRadians = firstAngle * System.Math.PI / 180.0;
        var firstCos = System.Math.Cos(firstRadians);
        var firstSin = System.Math.Sin(firstRadians);
        var secondRadians = secondAngle * System.Math.PI / 180.0;
        var secondCos = System.Math.Cos(secondRadians);
        var secondSin = System.Math.Sin(secondRadians);
        var determinant = firstCos * secondSin - firstSin * secondCos;

        if (System.Math.Abs(determinant) < 1.0e-12)
        {
            return null;
        }

        // This solves origin + t·d1 = secondOrigin + s·d2 for t; for origin (0,0) at 0° and
        // secondOrigin (5,-3) at 90°, the determinant is 1 and t is 5, giving (5,0).
        var distance = ((secondOrigin.X - origin.X) * secondSin - (secondOrigin.Y - origin.Y) * secondCos) / determinant;

        return new Vector3d(origin.X + firstCos * distance, origin.Y + firstSin * distance, origin.Z);
    }
}
