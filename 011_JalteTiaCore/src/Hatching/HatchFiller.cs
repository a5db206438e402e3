/*
 * Fills closed polygons with hatch lines. TryGenerate projects every polygon edge into each
 * pattern line's own frame (along d, across n), sweeps the family of parallel lines across the
 * region, and reports each inside span through the emit callback, cut into dashes when the pattern
 * has them. CrossingSpans turns the edges active at one line into inside intervals. EmitSpan maps
 * those intervals back to points. Flatten prepares polygon input from curve loops.
 */
using JalteTia.Core.Geometry;
namespace JalteTia.Core.Hatching;

public static class HatchFiller
{
    public const int DefaultMaxLines = 1000000, DefaultMaxSegments = 2000000;
    // Riporta su 'emit' le coppie di estremi dei segmenti di tratteggio
    public static bool TryGenerate(
        IReadOnlyList<IReadOnlyList<Vector3d>> polygons,
        IReadOnlyList<HatchPatternLine> lines,
        Action<Vector3d, Vector3d> emit,
        int maxLines = DefaultMaxLines, int maxSegments = DefaultMaxSegments)
    {
        // Every emitted point takes this single Z, which is the first vertex of the first polygon,
        // or 0 when there is none.
        double zValue = polygons.Count > 0 && polygons[0].Count > 0 ? polygons[0][0].Z : 0.0;
        var passes = new List<(HatchPatternLine line, Vector3d d, Vector3d n, double c, double dScale, int tMin, int tMax,
            List<EdgeEvent> events)>();
        long totalLines = 0;
        foreach (var line in lines)
        {
            // d runs along the hatch line and n across it. c is how far each next line's dash
            // phase shifts along d, and dScale is the spacing between lines.
            var d = new Vector3d(Math.Cos(line.Angle), Math.Sin(line.Angle), 0.0);
            var n = new Vector3d(-d.Y, d.X, 0.0);
            double c = Vector3d.Dot(line.Offset, d);
            double dScale = Vector3d.Dot(line.Offset, n);
            // An offset parallel to the line gives zero spacing, so this pattern line is skipped
            // instead of being divided by zero.
            if (Math.Abs(dScale) < 1e-12)
                continue;

            // Flipping both keeps the line index t increasing toward +n while preserving the
            // per-line shift.
            if (dScale < 0)
            {
                c = -c;
                dScale = -dScale;
            }

            var events = new List<EdgeEvent>();
            double sMin = double.MaxValue, sMax = double.MinValue;
            foreach (var polygon in polygons)
            {
                int numVertices = polygon.Count;
                if (numVertices < 2)
                    continue;
                for (int i = 0; i < numVertices; i++)
                {
                    var v1 = polygon[i];
                    var v2 = polygon[(i + 1) % numVertices];
                    // Vertex coordinates relative to the line origin: along is the position on the
                    // line, and across is the perpendicular distance, later compared with
                    // t*dScale.
                    double along1 = Vector3d.Dot(v1 - line.Origin, d), across1 = Vector3d.Dot(v1 - line.Origin, n);
                    double along2 = Vector3d.Dot(v2 - line.Origin, d), across2 = Vector3d.Dot(v2 - line.Origin, n);
                    sMin = Math.Min(sMin, Math.Min(across1, across2));
                    sMax = Math.Max(sMax, Math.Max(across1, across2));
                    // Edges parallel to the hatch direction add no event, but they still widen the
                    // across range.
                    if (across1 != across2)
                    {
                        events.Add(across1 < across2
                            ? new EdgeEvent(across1, across2, along1, (along2 - along1) / (across2 - across1))
                            : new EdgeEvent(across2, across1, along2, (along1 - along2) / (across1 - across2)));
                    }
                }
            }

            if (events.Count == 0) continue;
            // Only integer indices whose line lies inside [sMin, sMax] can hit the region. For
            // example, sMin 0.3, sMax 2.1 and spacing 1 give t 1 and 2.
            var tLowLimit = (long)Math.Ceiling(sMin / dScale);
            var tHighLimit = (long)Math.Floor(sMax / dScale);
            if (tHighLimit < tLowLimit) continue;
            totalLines += tHighLimit - tLowLimit + 1;
            // These checks run before any emit, so exceeding maxLines or the int range returns
            // false with nothing reported. The later limits can stop after partial output.
            if (totalLines > maxLines || tLowLimit < int.MinValue || tHighLimit > int.MaxValue)
                return false;
            // Sorting by TLow lets the sweep below add events with a single forward cursor.
            events.Sort(static (EdgeEvent a, EdgeEvent b) => a.TLow.CompareTo(b.TLow));
            passes.Add((line, d, n, c, dScale, (int)tLowLimit, (int)tHighLimit, events));
        }

        int emittedSegments = 0;
        long walkedSegments = 0;

        var crossings = new List<double>();
        var spans = new List<(double S1, double S2)>();
        var activeEvents = new List<EdgeEvent>();
        foreach (var pass in passes)
        {
            var (line, d, n, c, dScale, tLow, tHigh, events) = pass;
            var dash = line.Dashes;
            double period = 0.0;
            foreach (double v in dash) period += Math.Abs(v);
            // No dashes, or a near-zero period, means continuous lines.
            bool solid = dash.Count == 0 || period < 1e-12;
            activeEvents.Clear();
            int nextEvent = 0;
            for (int t = tLow; t <= tHigh; t++)
            {
                double tv = t * dScale;
                // Events stay active while THigh equals tv, so CrossingSpans can still see edges
                // ending exactly on this line.
                while (nextEvent < events.Count && events[nextEvent].TLow <= tv)
                    activeEvents.Add(events[nextEvent++]);
                activeEvents.RemoveAll(e => e.THigh < tv);
                // Fewer than two active edges cannot bound an inside span.
                if (activeEvents.Count < 2)
                    continue;
                CrossingSpans(activeEvents, tv, crossings, spans);
                Vector3d origin = line.Origin + n * tv;
                foreach (var (s1, s2) in spans)
                {
                    if (s2 - s1 < 1e-12) continue;
                    if (solid)
                    {
                        EmitSpan(origin, d, s1, s2, zValue, emit);
                        if (++emittedSegments > maxSegments) return false;
                        continue;
                    }

                    // The dash phase at s1 is s1 - t*c wrapped into [0, period). For example,
                    // dashes [0.5, -0.25] with s1 1.0, t 2 and c 0.1 give 0.05, which falls inside
                    // the first dash with 0.45 left.
                    double offsetS = (s1 - t * c) % period;
                    if (offsetS < 0.0) offsetS += period;
                    int di = 0;
                    // Finds the dash element that contains offsetS. A zero-length element is
                    // chosen only when offsetS sits exactly at its start.
                    while (true)
                    {
                        double segmentLength = Math.Abs(dash[di]);
                        if (offsetS < segmentLength || (segmentLength == 0.0 && offsetS == 0.0)) break;
                        offsetS -= segmentLength;
                        di = (di + 1) % dash.Count;
                    }

                    double start = s1;
                    double remaining = Math.Abs(dash[di]) - offsetS;
                    // A zero-length dash is a dot, drawn only where its element actually starts
                    // and not when the span begins partway into it.
                    bool atCycleStart = offsetS == 0.0;
                    while (true)
                    {
                        // Gaps and dots count here too, which bounds walks over long spans made of
                        // tiny elements.
                        if (++walkedSegments > maxSegments * 4L) return false;
                        double dashValue = dash[di];
                        double end = start + remaining;
                        // Positive values draw and negative values are gaps. The drawn part is
                        // clipped to s2.
                        if (dashValue > 0.0 && Math.Min(end, s2) > start)
                        {
                            EmitSpan(origin, d, start, Math.Min(end, s2), zValue, emit);
                            emittedSegments++;
                        }
                        else if (dashValue == 0.0 && atCycleStart && start <= s2)
                        {
                            EmitSpan(origin, d, start, start, zValue, emit);
                            emittedSegments++;
                        }

                        if (emittedSegments > maxSegments) return false;
                        // An element ending exactly at s2 stops the walk unless it is a dot, so
                        // further dots at that same position are still visited.
                        if (end > s2 || end == s2 && dashValue != 0.0) break;
                        start = end;
                        di = (di + 1) % dash.Count;
                        remaining = Math.Abs(dash[di]);
                        atCycleStart = true;
                    }
                }
            }
        }

        return true;
    }

    // Calcola gli intervalli interni alla regione lungo la linea di quota t.
    private static void CrossingSpans(List<EdgeEvent> evts, double t, List<double> buf, List<(double S1, double S2)> spans)
    {
        // Crossings use the half-open rule TLow <= t < THigh, so a vertex shared by two edges on
        // this line counts once. The sorted crossings then pair up as entry and exit.
        spans.Clear();
        bool endpoint = false;
        buf.Clear();
        foreach (var e in evts)
        {
            // Set when any edge starts or ends exactly on this line, where the half-open rule
            // alone can misjudge the boundary.
            endpoint |= e.TLow == t || e.THigh == t;
            if (e.TLow <= t && t < e.THigh)
                buf.Add(e.SAtLow + (t - e.TLow) * e.DsDt);
        }

        buf.Sort();
        for (int k = 0; k + 1 < buf.Count; k += 2)
        {
            if (buf[k + 1] - buf[k] >= 1e-12) spans.Add((buf[k], buf[k + 1]));
        }

        if (!endpoint || spans.Count == 0) return;
        // Recomputes with the opposite rule, TLow < t <= THigh, and keeps only the overlaps of
        // both results. For example, a square whose bottom edge lies on t 0 yields span [0,1]
        // under the first rule but none under the second, so the line along that edge emits
        // nothing.
        buf.Clear();
        foreach (var e in evts)
            if (e.TLow < t && t <= e.THigh)
                buf.Add(e.SAtLow + (t - e.TLow) * e.DsDt);

        buf.Sort();
        var others = new List<(double S1, double S2)>();
        for (int k = 0; k + 1 < buf.Count; k += 2) others.Add((buf[k], buf[k + 1]));
        var primary = spans.ToList();
        spans.Clear();
        foreach (var (p1, p2) in primary)
        foreach (var (o1, o2) in others)
        {
            double low = Math.Max(p1, o1), high = Math.Min(p2, o2);
            if (high - low >= 1e-12) spans.Add((low, high));
        }

        // Sorted so that spans come out in increasing s.
        spans.Sort();
    }

    // Emette un segmento [s1, s2] lungo la linea (origin, d) alla quota Z indicata.
    private static void EmitSpan(Vector3d origin, Vector3d d, double s1, double s2, double z,
        Action<Vector3d, Vector3d> emit)
    {
        // The Z of the line point is replaced by the shared z value.
        var start = origin + d * s1;
        var end = origin + d * s2;
        emit(new Vector3d(start.X, start.Y, z), new Vector3d(end.X, end.Y, z));
    }

    public static List<IReadOnlyList<Vector3d>> Flatten(IReadOnlyList<CurvePath> loops)
    {
        var extents = BoundingBox3d.Empty;
        foreach (var loop in loops) extents = extents.Union(loop.GetExtents());
        // The tolerance scales with the bounding box diagonal: a diagonal of 100 gives 0.01. It is
        // never below 1e-9, and it is 1e-6 when there are no extents.
        double tolerance = extents.IsEmpty ? 1e-6 : Math.Max((extents.Max - extents.Min).Length * 1e-4, 1e-9);
        var polygons = new List<IReadOnlyList<Vector3d>>(loops.Count);
        foreach (var loop in loops)
        {
            var pts = loop.Flatten(tolerance);
            // A closing point that repeats the first is dropped, because edges already wrap from
            // the last vertex to the first. Loops with fewer than three points enclose no area.
            if (pts.Count > 1 && pts[pts.Count - 1].IsAlmostEqualTo(pts[0], 1e-9)) pts.RemoveAt(pts.Count - 1);
            if (pts.Count >= 3) polygons.Add(pts);
        }

        return polygons;
    }

    /// Un bordo del poligono tra le quote 'TLow' e 'THigh', con ascissa 'SAtLow' in TLow
    /// e variazione lineare 'DsDt'.
    private readonly record struct EdgeEvent(double TLow, double THigh, double SAtLow, double DsDt);
}
