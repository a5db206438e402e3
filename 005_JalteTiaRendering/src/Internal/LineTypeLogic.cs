/*
 * Splits a path into dash subpaths following a line type's pattern. TryDash measures the path,
 * finds where the pattern starts and where its last whole period ends, and walks the signed
 * element lengths to emit dashes and dots. Whatever lies after the pattern end becomes one solid
 * piece. ArcLengthPath maps arc length to positions on lines and elliptic arcs so ranges can be
 * cut out as new paths.
 */
using SkiaSharp;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;

namespace JalteTia.Rendering.Internal;

internal static class LineTypeLogic
{
    public static double ScaledPatternLength(LineType lineType, double scale) => lineType.PatternLength * scale;
    /// <summary>
    /// Dots (zero-length elements) are drawn with this width, 0.2% of the scaled period.
    /// </summary>
    public static double DotLength(LineType lineType, double scale) => lineType.PatternLength * scale * 0.002;

    /// <summary>
    /// Wraps half the difference between the first dash and the leftover partial period into [0,
    /// period). A leading gap counts as zero. Example: period 10, first dash 4, length 27:
    /// remainder 7, (4 − 7) / 2 = −1.5, wrapped to 8.5.
    /// </summary>
    public static double StartOffset(LineType lineType, double scale, double length)
    {
        var period = ScaledPatternLength(lineType, scale);
        if (period <= 0 || lineType.Elements.Count == 0) return 0;
        var firstDash = Math.Max(0, lineType.Elements[0].Length) * scale;
        var remainder = length - Math.Floor(length / period) * period;
        var offset = (firstDash - remainder) / 2;
        offset -= Math.Floor(offset / period) * period;
        return offset;
    }
    /// <summary>
    /// Path distance where the last whole period ends when the pattern is shifted back by offset;
    /// with period 10, offset 8.5 and length 27 this is 30 − 8.5 = 21.5.
    /// </summary>
    public static double PatternEnd(double period, double offset, double length) =>
        period <= 0 ? 0 : -offset + (Math.Floor((length + offset) / period) * period);

    /// <summary>
    /// Appends to dashes without clearing it. Returns false, with the offsets left at 0 and the
    /// path length, when the period or length is not positive or the estimated element count
    /// exceeds maxElements.
    /// </summary>
    public static bool TryDash(CurvePath path, LineType lineType, double scale, List<CurvePath> dashes, int maxElements, out double startOffset, out double endOffset)
    {
        var measured = new ArcLengthPath(path);
        var length = measured.Length;
        startOffset = 0;
        endOffset = length;
        var period = ScaledPatternLength(lineType, scale);
        if (period <= 0 || length <= 0 || length / period * lineType.Elements.Count > maxElements)
        {
            return false;
        }
        var elements = lineType.Elements.Select(e => Math.Abs(e.Length) * scale * (e.Length < 0 ? -1 : 1)).ToArray();
        var halfDot = DotLength(lineType, scale) / 2;
        startOffset = StartOffset(lineType, scale, length);
        endOffset = Math.Max(0, PatternEnd(period, startOffset, length));
        var index = 0;
        var skip = startOffset;
        // Whole elements covered by the start offset are consumed; the rest of skip shortens the
        // first element walked.
        while (skip > 0d && skip >= Math.Abs(elements[index]))
        {
            skip -= Math.Abs(elements[index]);
            index = (index + 1) % elements.Length;
        }
        var position = 0d;
        double? dashStart = null;
        while (position < endOffset)
        {
            var element = elements[index];
            // A zero element becomes a dot centred on the position and clamped to the path, unless
            // a dash is open.
            if (element == 0)
            {
                if (!dashStart.HasValue)
                {
                    dashes.Add(measured.Slice(Math.Max(0, position - halfDot), Math.Min(length, position + halfDot)));
                }
            }
            else if (element > 0)
            {
                dashStart ??= position;
            }
            else if (dashStart.HasValue)
            {
                dashes.Add(measured.Slice(dashStart.Value, position));
                dashStart = null;
            }
            // Trace with elements [4, −6] and the numbers above: skip 8.5 drops the 4 and leaves
            // 4.5 of the gap, so the dashes are 1.5–5.5 and 11.5–15.5, and the walk stops at 21.5.
            position = Math.Min(endOffset, position + Math.Abs(element) - skip);
            skip = 0;
            index = (index + 1) % elements.Length;
        }
        // An open dash, or else the part after the pattern end, runs to the path end; in the trace
        // this is 21.5–27.
        var tail = dashStart ?? endOffset;
        if ((length - tail) > 1e-12)
        {
            dashes.Add(measured.Slice(tail, length));
        }
        return true;
    }

    /// <summary>
    /// Each span records its start point, cumulative start distance, length and, for arcs, a
    /// distance table.
    /// </summary>
    private sealed class ArcLengthPath
    {
        private readonly double _length;

        private readonly List<PathSpan> _spans = [];

        public ArcLengthPath(CurvePath path)
        {
            var current = path.Start;
            var distance = 0d;
            foreach (var segment in path.Segments)
            {
                double segmentLength;
                double[] table = null;
                if (segment.Arc is { } arc)
                {
                    table = BuildArcTable(arc);
                    segmentLength = table[table.Length - 1];
                }
                else segmentLength = (segment.End - current).Length;
                _spans.Add(new PathSpan(current, segment, distance, segmentLength, table));
                distance += segmentLength;
                current = segment.End;
            }
            _length = distance;
        }

        public double Length => _length;

        public CurvePath Slice(double from, double to)
        {
            CurvePath result = null;
            foreach (var span in _spans)
            {
                var spanStart = span.Start;
                var spanEnd = span.Start + span.Length;
                if (spanEnd < from || spanStart > to) continue;
                // A span that only touches from at its end would otherwise add a zero-length
                // piece.
                if (spanEnd == from && span.Length > 0) continue;
                var t0 = span.Length > 0 ? Math.Clamp((from - spanStart) / span.Length, 0, 1) : 0;
                var t1 = span.Length > 0 ? Math.Clamp((to - spanStart) / span.Length, 0, 1) : 1;
                if (span.Segment.Arc is { } arc)
                {
                    var startParam = ParameterAt(arc, span.Table, t0 * span.Length);
                    var endParam = ParameterAt(arc, span.Table, t1 * span.Length);
                    var part = arc with { Start = startParam, Sweep = endParam - startParam };
                    result ??= new CurvePath(part.StartPoint);
                    result.ArcTo(part);
                }
                else
                {
                    var delta = span.Segment.End - span.From;
                    result ??= new CurvePath(span.From + delta * t0);
                    result.LineTo(span.From + delta * t1);
                }
                if (spanEnd >= to)
                {
                    break;
                }
            }
            // When no span overlaps the range, an empty path at the first point is returned.
            return result ?? new CurvePath(_spans.Count > 0 ? _spans[0].From : Vector3d.Zero);
        }

        private static double[] BuildArcTable(EllipticArc arc)
        {
            // Chord samples scale with the sweep, 256 per full turn and at least 16; a quarter
            // turn gets 64.
            var steps = Math.Max(16, (int)Math.Ceiling(Math.Abs(arc.Sweep) / (Math.PI * 2) * 256));
            var table = new double[steps + 1];
            var previous = arc.StartPoint;
            for (var i = 1; i <= steps; i++)
            {
                var point = arc.PointAt(arc.Start + arc.Sweep * i / steps);
                table[i] = table[i - 1] + (point - previous).Length;
                previous = point;
            }
            return table;
        }

        private static double ParameterAt(EllipticArc arc, double[] table, double distance)
        {
            var last = table.Length - 1;
            if (distance <= 0) return arc.Start;
            if (distance >= table[last]) return arc.End;
            int low = 0, high = last;
            // Binary search brackets distance between two table entries, then the parameter is
            // interpolated linearly between their sample steps.
            while (high - low > 1)
            {
                var mid = (low + high) / 2;
                if (table[mid] < distance) low = mid;
                else high = mid;
            }
            var step = table[high] - table[low];
            var fraction = step > 0 ? (distance - table[low]) / step : 0;
            return arc.Start + arc.Sweep * (low + fraction) / last;
        }

        private sealed record PathSpan(Vector3d From, PathSegment Segment, double Start, double Length, double[] Table);
    }
}
