/*
 * Computes where a line type's embedded elements fall along a path and how each one is oriented.
 * Resolve wraps each embed's pattern offset into one period, flattens the path to a polyline with
 * cumulative distances, then steps through repeats to interpolate a point and a planar direction
 * for each hit. EmbedPlacement.GetTransform turns one result into a placement matrix.
 */
using SkiaSharp;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;

namespace JalteTia.Rendering.Internal;

internal static class LinePatternResolver
{
    public static List<EmbedPlacement> Resolve(CurvePath path, LineType lineType, double scale, int maxPlacements, double phase, double limit = double.MaxValue) =>
        Resolve(path, lineType, scale, maxPlacements, phase, limit, out _);

    /// <summary>
    /// Returns an empty list when the scaled pattern length or scale is not positive, no element
    /// has an embed, or the path has zero length. It also returns an empty list when the estimated
    /// count exceeds maxPlacements, and then sets tooDense.
    /// </summary>
    public static List<EmbedPlacement> Resolve(CurvePath path, LineType lineType, double scale, int maxPlacements, double phase, double limit, out bool tooDense)
    {
        tooDense = false;
        var placements = new List<EmbedPlacement>();
        var elements = lineType.Elements;
        var patternLength = lineType.PatternLength * scale;
        if (patternLength <= 0 || scale <= 0) return placements;
        var period = patternLength;
        var embeds = new List<(LineTypeElement Element, double Offset)>();
        var position = 0d;
        foreach (var element in elements)
        {
            position += ElementLength(element);
            if (!element.HasEmbed) continue;
            // An embed sits at the end of its element; subtracting phase and wrapping maps it into
            // [0, period). Example: period 20, embed after 12 units, phase 15: 12 − 15 = −3,
            // wrapped to 17.
            var offset = position - phase;
            embeds.Add((element, offset - Math.Floor(offset / period) * period));
        }
        if (embeds.Count == 0) return placements;
        // With sorted offsets, positions rise within and across repeats, so the segment cursor
        // below only moves forward.
        embeds.Sort((a, b) => a.Offset.CompareTo(b.Offset));
        var points = path.Flatten(Math.Max(patternLength * 0.001, 1e-9));
        var distances = new double[points.Count];
        for (var i = 1; i < points.Count; i++) distances[i] = distances[i - 1] + (points[i] - points[i - 1]).Length;
        var total = distances[distances.Length - 1];
        if (total <= 0) return placements;
        // This estimate is checked before any placement is built.
        if ((total / period * embeds.Count) > maxPlacements) { tooDense = true; return placements; }
        var segment = 1;
        // One extra period is run so offsets near the far end are still reached; positions past
        // total are filtered out.
        for (var repeat = 0; (repeat * period) <= total + period; repeat++)
        {
            foreach (var embed in embeds)
            {
                var element = embed.Element;
                var offset = embed.Offset;
                var at = repeat * period + offset;
                if (at < -1e-9 || at > total + 1e-9) continue;
                if (at >= limit - 1e-9) continue;
                while (segment < points.Count - 1 && distances[segment] < at) segment++;
                var start = points[segment - 1];
                var end = points[segment];
                var segmentLength = distances[segment] - distances[segment - 1];
                var t = segmentLength > 0 ? Math.Clamp((at - distances[segment - 1]) / segmentLength, 0, 1) : 0;
                var delta = end - start;
                var planarLength = Math.Sqrt(delta.X * delta.X + delta.Y * delta.Y);
                // Segments with no XY extent, such as purely vertical ones, give no direction and
                // are skipped.
                if (planarLength <= 0) continue;
                placements.Add(new EmbedPlacement(element, start + (end - start) * t, new Vector3d(delta.X / planarLength, delta.Y / planarLength, 0), scale));
            }
        }
        return placements;

        double ElementLength(LineTypeElement element) =>
            Math.Abs(element.Length) * scale;
    }

    internal readonly record struct EmbedPlacement(LineTypeElement Element, Vector3d Point, Vector3d Direction, double Scale)
    {
        public Matrix3d GetTransform(double flipOffsetX, double flipOffsetY)
        {
            // Direction turned 90° counterclockwise, used for OffsetY.
            var normal = new Vector3d(-Direction.Y, Direction.X, 0);
            var origin = Point + Direction * (Element.OffsetX * Scale) + normal * (Element.OffsetY * Scale);
            var angle = Element.RotationKind == LineTypeRotation.Absolute
                ? Element.Rotation
                : Math.Atan2(Direction.Y, Direction.X) + Element.Rotation;
            var xAxis = new Vector3d(Math.Cos(angle), Math.Sin(angle), 0);
            var yAxis = new Vector3d(-xAxis.Y, xAxis.X, 0);
            // With relative rotation, a frame whose x axis points toward negative X is turned 180°
            // and shifted by the flip offsets.
            if (Element.RotationKind == LineTypeRotation.Relative && xAxis.X < -1e-9)
            {
                origin += xAxis * flipOffsetX + yAxis * flipOffsetY;
                xAxis = -xAxis;
                yAxis = -yAxis;
            }
            return Matrix3d.FromAxes(xAxis, yAxis, Vector3d.UnitZ, origin);
        }
    }
}
