using JalteTia.Core.Geometry;

namespace JalteTia.Editor.Geometry;

/// <summary>
/// Planar 2D curve operations (trim, extend and offset) on curves made of line and arc segments.
/// </summary>
public static class CurveOps
{
    /// <summary>
    /// Slack on the curve parameter, whose integer values are segment boundaries; cuts within this
    /// distance of either end of an open curve are ignored.
    /// </summary>
    private const double ParamSlack = 1e-7; // param slack for trim parameters

    public static TrimResult Trim(PlanarCurve curve, double pick, IReadOnlyList<double> cuts, bool deleteIfNoCut = false)
    {
        // An open curve keeps only cuts strictly inside its parameter range; a closed curve keeps
        // every cut, since its ends meet.
        var cs = cuts.Where(p => curve.Closed || (p > ParamSlack && p < curve.Count - ParamSlack)).OrderBy(p => p).ToList();
        if (cs.Count == 0)
            return deleteIfNoCut ? new TrimResult(new List<List<Seg>>()) : null; // modification must affect something - reject pass-through
        if (!curve.Closed)
        {
            // NaN marks a missing cut on that side, so that side of the pick keeps nothing and is
            // trimmed to the curve end.
            var below = cs.Where(p => p < pick).DefaultIfEmpty(double.NaN).Max();
            var above = cs.Where(p => p > pick).DefaultIfEmpty(double.NaN).Min();
            var parts = new List<List<Seg>>();
            if (!double.IsNaN(below)) parts.Add(curve.Slice(0, below));
            if (!double.IsNaN(above)) parts.Add(curve.Slice(above, curve.Count));
            return new TrimResult(parts);
        }
        // A closed curve needs two cuts to separate a piece; one cut only opens the loop.
        if (cs.Count < 2)
            return deleteIfNoCut ? new TrimResult(new List<List<Seg>>()) : null;
        // On a closed curve the nearest cuts wrap around: with no cut below the pick the highest
        // cut is used, and with none above it the lowest. Slicing from b to a keeps the part that
        // does not contain the pick.
        double a = cs.Where(p => p < pick).DefaultIfEmpty(cs[^1]).Max(), b = cs.Where(p => p > pick).DefaultIfEmpty(cs[0])
            .Min();
        return new TrimResult(new List<List<Seg>> { curve.Slice(b, a) }, false);
    }

    /// <summary>The portion removed by trimming at (pick, cuts).</summary>
    public static List<Seg> TrimRemoved(PlanarCurve curve, double pick, IReadOnlyList<double> cuts,
        bool deleteIfNoCut = false)
    {
        var cs = cuts.Where(p => curve.Closed || (p > ParamSlack && p < curve.Count - ParamSlack)).OrderBy(p => p).ToList();
        // This mirrors Trim's filtering, so the removed part is exactly what Trim drops.
        if (cs.Count == 0 || curve.Closed && cs.Count < 2)
            return deleteIfNoCut ? new List<Seg>(curve.Segs) : null;
        if (!curve.Closed)
        {
            // A missing cut on the open curve falls back to the curve end, 0 or Count, the same
            // ends Trim keeps nothing beyond.
            double below = cs.Where(p => p < pick).DefaultIfEmpty(0).Max(), above = cs.Where(p => p > pick)
                .DefaultIfEmpty(curve.Count).Min();
            return curve.Slice(below, above);
        }
        // The cut order is reversed from Trim: a to b is the span through the pick.
        double a = cs.Where(p => p < pick).DefaultIfEmpty(cs[^1]).Max(), b = cs.Where(p => p > pick).DefaultIfEmpty(cs[0])
            .Min();
        return curve.Slice(a, b);
    }

    public static List<Seg> Extend(PlanarCurve curve, double pick, IReadOnlyList<PlanarCurve> boundaries,
        bool extendBoundaries)
    {
        if (curve.Closed) return null;
        // A pick in the upper half of the parameter range extends the last segment's end;
        // otherwise the first segment's start. For example, with four segments a pick of 2.0 is
        // treated as head.
        bool head = pick >= curve.Count / 2.0;
        var seg = head ? curve.Segs[^1] : curve.Segs[0];
        double best = double.NaN;
        foreach (var other in boundaries)
        {
            // The curve is never extended against a boundary built from its own source.
            if (ReferenceEquals(other.Source, curve.Source)) continue;
            for (int k = 0; k < other.Count; k++)
                foreach (var pt in SegIntersect.Points(seg, other.Segs[k]))
                    if (IsBoundaryPoint(other, k, pt, extendBoundaries))
                        foreach (double v in seg.ParamCandidates(pt))
                        {
                            // Only parameters past the segment end count. The nearest one wins, so
                            // the extension stops at the first boundary reached.
                            if (head && v > 1 + 1e-7)
                            {
                                // A parameter of a full period or more on an arc would wrap past
                                // its start circle, so it is skipped.
                                if (seg is ArcSeg a0 && v >= a0.Period)
                                    continue;
                                if (double.IsNaN(best) || v < best)
                                    best = v;
                            }
                            else if (!head && v < -ParamSlack)
                            {
                                // This mirrors the head case: a backward extension must go beyond
                                // -ParamSlack, and more than one full turn back on an arc is skipped.
                                if (seg is ArcSeg a1 && v <= 1 - a1.Period)
                                    continue;
                                if (double.IsNaN(best) || v > best)
                                    best = v;
                            }
                        }
        }
        if (double.IsNaN(best)) return null;

        var segs = new List<Seg>(curve.Segs);
        if (head)
            segs[^1] = seg.Sub(0, best);
        else
            segs[0] = seg.Sub(best, 1);
        return segs;
    }

    private static bool IsBoundaryPoint(PlanarCurve c, int k, Vector3d p, bool extendBoundaries)
    {
        // A hit counts when it lies on the boundary segment. When boundaries may be extended, it
        // also counts on the ray beyond an open boundary's first or last segment.
        foreach (double v in c.Segs[k].ParamCandidates(p))
        {
            if (v >= -1e-9 && v <= 1 + 1e-9) return true;
            if (extendBoundaries && !c.Closed && (k == 0 && v < 0 || k == c.Count - 1 && v > 1)) return true;
        }
        return false;
    }

    /// <summary>Offset the whole curve perpendicular by signed distance d; the offset segments are
    /// joined by intersection, filleting or bridging, self-crossing loops are removed and only the
    /// parts that keep the distance |d| from the curve are returned. Returns null when the offset
    /// collapses.</summary>
    public static List<Seg> Offset(PlanarCurve curve, double d, int gapType = 0)
    {
        var segs = new List<Seg>();
        var src = new List<int>();
        for (int k = 0; k < curve.Count; k++)
        {
            // A segment whose offset vanishes (null, for example an arc whose radius would drop to
            // zero or below) is skipped. When it is the only segment, the whole offset collapses.
            var s = curve.Segs[k].Offset(d);
            if (s == null)
            {
                if (curve.Count == 1) return null;
                continue;
            }
            segs.Add(s);
            src.Add(k);
        }
        if (segs.Count == 0) return null;
        if (segs.Count == 1) return segs;
        var joined = JoinOffset(curve, segs, src, d, gapType);
        // The steps run in this order: join, cut out loops, then keep only the parts that hold the
        // distance |d| from the curve.
        return joined.Count == 0 ? null : KeepClearRun(curve, RemoveLoops(joined, curve.Closed), Math.Abs(d));
    }

    /// <summary>All offset outcomes of <see cref="Offset" />. For a closed curve of at least three
    /// segments the joined offset is split at its self-crossings into loops; the closed loops that
    /// keep the distance |d| from the curve are returned when there are at least two. Otherwise the
    /// result holds the ordinary <see cref="Offset" />, or nothing.</summary>
    public static List<List<Seg>> OffsetAll(PlanarCurve curve, double d, int gapType = 0)
    {
        if (curve.Closed && curve.Count >= 3)
        {
            var segs = new List<Seg>();
            var src = new List<int>();
            for (int k = 0; k < curve.Count; k++)
            {
                var s = curve.Segs[k].Offset(d);
                if (s == null) continue;
                segs.Add(s);
                src.Add(k);
            }
            if (segs.Count >= 3)
            {
                double D = Math.Abs(d);
                // The tolerance scales with |d| so that large offsets are not rejected by
                // rounding. For example, d = 50 gives a tolerance of 5e-6.
                double tol = ParamSlack * Math.Max(1, D);
                var cands = new List<List<Seg>>();
                AcceptOffset(JoinOffset(curve, segs, src, d, gapType), cands);
                // A candidate must be closed (its end meets its start) and must be sampled at
                // three points per segment at distance |d| or more from the curve.
                var ok = cands.Where(list =>
                        list.Count >= 2 && Seg.Dist(list[0].Start, list[^1].End) < ParamSlack &&
                        list.TrueForAll(s => new[] { 0.25, 0.5, 0.75 }.All(t => curve.DistanceTo(s.PointAt(t)) >= D - tol)))
                    .ToList();
                // One surviving loop is no better than the ordinary Offset, so the split result is
                // used only when it gives two or more.
                if (ok.Count >= 2)
                    return ok;
            }
        }
        var single = Offset(curve, d, gapType);
        return single != null && single.Count > 0 ? new List<List<Seg>> { single } : new List<List<Seg>>();
    }

    private static void AcceptOffset(List<Seg> joined, List<List<Seg>> cands, int depth = 0)
    {
        // Zero-length pieces are removed first, so that degenerate junctions are not taken as
        // crossings.
        joined = joined.Where(s => s.Length > 1e-9).ToList();
        if (joined.Count < 2) return;
        // These caps bound the recursion depth and the number of candidates for paths that cross
        // themselves many times.
        if (depth < 32 && cands.Count < 64)
        {
            // Split the path at its first self-crossing into two loops and handle each of them
            // the same way; a path without crossings becomes a candidate.
            for (int ci = 0; ci < joined.Count; ci++)
                for (int di = ci + 2; di < joined.Count; di++)
                {
                    if (ci == 0 && di == joined.Count - 1) continue; // closing junction, not a cut
                    foreach (var pt in SegIntersect.Points(joined[ci], joined[di]))
                    {
                        double? tc = ParamAt(joined[ci], pt), td = ParamAt(joined[di], pt);
                        if (tc == null || td == null) continue;
                        // These are touches at a shared end between the closing segments, not real
                        // self-crossings.
                        if (tc > 1 - 1e-9 && td < 1e-9) continue; // junction crossing of the closing loop
                        if (tc < 1e-9 && td > 1 - 1e-9) continue; // junction crossing of the closing loop
                        // Here a is the outer path with the loop cut out, and b is the loop
                        // between the two crossings.
                        var a = joined.Take(ci).Concat(new[] { joined[ci].Sub(0, tc.Value), joined[di].Sub(td.Value, 1) })
                            .Concat(joined.Skip(di + 1)).ToList();
                        var b = new List<Seg> { joined[ci].Sub(tc.Value, 1) }
                            .Concat(joined.Skip(ci + 1).Take(di - ci - 1))
                            .Concat(new[] { joined[di].Sub(0, td.Value) }).ToList();
                        AcceptOffset(a, cands, depth + 1);
                        AcceptOffset(b, cands, depth + 1);
                        return;
                    }
                }
        }
        cands.Add(joined);
    }

    /// <summary>Keeps the segments that stay at least D from the curve. When some do not, a closed
    /// curve yields null and an open one the longest connected run of valid segments (null if none).</summary>
    private static List<Seg> KeepClearRun(PlanarCurve curve, List<Seg> segs, double D)
    {
        double tol = ParamSlack * Math.Max(1, D);
        var valid = segs.Select(s => new[] { 0.25, 0.5, 0.75 }.All(t => curve.DistanceTo(s.PointAt(t)) >= D - tol))
            .ToList();
        if (valid.TrueForAll(v => v)) return segs;
        if (curve.Closed) return null;
        var best = new List<Seg>();
        var run = new List<Seg>();
        // The loop runs one step past the end so that the last run is compared as well.
        for (int k = 0; k <= segs.Count; k++)
        {
            // A run continues only while segments are valid and their ends meet within 1e-9.
            if (k < segs.Count && valid[k] && (run.Count == 0 || Seg.Dist(run[^1].End, segs[k].Start) < 1e-9))
            {
                run.Add(segs[k]);
                continue;
            }
            if (run.Sum(s => s.Length) > best.Sum(s => s.Length))
                best = run;
            run = k < segs.Count && valid[k] ? new List<Seg> { segs[k] } : new List<Seg>();
        }
        return best.Count != 0 ? best : null;
    }

    /// <summary>Join offset segments, dropping a segment that vanishes at its joins and trying again
    /// until every join succeeds or only two segments remain.</summary>
    private static List<Seg> JoinOffset(PlanarCurve curve, List<Seg> segs, List<int> src, double d, int gapType)
    {
        segs = segs.ToList();
        var srcl = src.ToList();
        while (true)
        {
            var r = FindJoin(curve, segs, srcl, d, gapType);
            var list = r.List;
            int j = r.Index;
            // With two or fewer segments, dropping another would leave nothing to join, so the
            // pass result is returned even if it failed (an empty list).
            if (j < 0 || segs.Count <= 2)
                return j >= 0 ? list.Where(s => s.Length > 1e-9).ToList() : list;
            segs.RemoveAt(j);
            srcl.RemoveAt(j);
        }
    }

    /// <summary>One join pass: neighbours are trimmed to their intersection, or connected by a fillet
    /// (gapType 1), a cut line (gapType 2) or a bridge. Returns the joined segments with index -1, or
    /// the index of a segment that vanished so the caller can drop it.</summary>
    private static (List<Seg> List, int Index) FindJoin(PlanarCurve curve, List<Seg> segs, List<int> src, double d,
        int gapType)
    {
        int n = segs.Count;
        var T0 = new double[n];
        var T1 = Enumerable.Repeat(1.0, n).ToArray();
        var gapA = new Seg[n]; // connector inserted after segment i
        for (int i = 0; i < (curve.Closed ? n : n - 1); i++)
        {
            var a0 = segs[i];
            var b0 = segs[(i + 1) % n];
            double gap = Seg.Dist(a0.End, b0.Start);
            if (gap < 1e-9) continue;
            // Neighbours that came from consecutive source segments share a corner, and that
            // corner is the fillet centre. Otherwise the midpoint of the gap stands in for it.
            bool inner = src[(i + 1) % n] == (src[i] + 1) % curve.Count; // neighbours share an original vertex
            var oV = inner ? curve.Segs[src[i]].End : (a0.End + b0.Start) * 0.5;
            double turn = Seg.Cross(a0.TangentAt(1), b0.TangentAt(0));
            // The turn sign against the offset sign tells whether this is an outside corner, where
            // the offsets part and leave a gap.
            bool belt = turn * d < 0;
            if (belt && gapType == 1 && inner)
            {
                // Fillet joint: the source corner's radius-|d| circle
                gapA[i] = Fillet(a0.End, b0.Start, oV, a0.TangentAt(1));
                continue;
            }
            var hits = SegIntersect.Points(a0, b0);
            if (hits.Count == 0)
            {
                gapA[i] = new LineSeg(a0.End, b0.Start); // no intersection - bridge
                continue;
            }
            // When there are several intersections, the one nearest the corner is used.
            var best = hits.OrderBy(p => Seg.Dist(p, oV)).First();
            if (belt && gapType == 2)
            {
                var F = Fillet(a0.End, b0.Start, oV, a0.TangentAt(1));
                var T = F.PointAt(0.5);
                var rDir = T - oV;
                // The cut line runs through the fillet's midpoint, perpendicular to the radius
                // there, which gives a chamfer tangent to the fillet.
                var perp = new LineSeg(T, T + new Vector3d(-rDir.Y, rDir.X, 0));
                var h0 = SegIntersect.Points(a0, perp);
                var h1 = SegIntersect.Points(b0, perp);
                if (h0.Count > 0 && h1.Count > 0) // else: single-sided hit, treat as trim
                {
                    T0[(i + 1) % n] = Ratio(b0, h1[0]);
                    T1[i] = Ratio(a0, h0[0]);
                    gapA[i] = new LineSeg(h0[0], h1[0]);
                    continue;
                }
            }
            T1[i] = Ratio(a0, best);
            T0[(i + 1) % n] = Ratio(b0, best);
        }

        for (int i = 0; i < n; i++)
            if (T1[i] - T0[i] <= 1e-9)
                return (new List<Seg>(), i); // over-offset: the segment inverted or vanished

        var r = new List<Seg>();
        for (int i = 0; i < n; i++)
        {
            r.Add(segs[i].Sub(T0[i], T1[i]));
            if (gapA[i] != null && gapA[i].Length > 1e-9) r.Add(gapA[i]);
        }

        return (r, -1);
    }

    private static double Ratio(Seg s, Vector3d p)
    {
        double best = 0;
        double bd = double.PositiveInfinity;
        foreach (double c in s.ParamCandidates(p))
        {
            // Among the parameter candidates, the one least outside [0,1] is preferred, so a point
            // on an arc maps to the nearest period.
            double over = c < 0 ? -c : c > 1 ? c - 1 : 0;
            if (over < bd)
            {
                bd = over;
                best = c;
            }
        }

        return best;
    }

    /// <summary>Arc around v from a towards b, turning the way of tangent c0 at a.</summary>
    private static ArcSeg Fillet(Vector3d a, Vector3d b, Vector3d v, Vector3d c0)
    {
        double r = Seg.Dist(a, v);
        double sa = Math.Atan2(a.Y - v.Y, a.X - v.X);
        double ta = Math.Atan2(b.Y - v.Y, b.X - v.X);
        // The sweep direction follows which side of the radius the incoming tangent points. The
        // loops that follow force the sweep into (0, 2π] or [-2π, 0).
        bool ccw = Seg.Cross(a - v, c0) >= 0;
        double sw = ta - sa;
        if (ccw)
        {
            while (sw <= 0) sw += 2 * Math.PI;
        }
        else
        {
            while (sw >= 0) sw -= 2 * Math.PI;
        }

        return new ArcSeg(new Vector3d(v.X, v.Y, a.Z), r, sa, sw);
    }

    /// <summary>Cuts self-crossing loops out of the path, repeating until none is left. On a closed
    /// path the part between the crossings is kept instead when it is the longer one.</summary>
    public static List<Seg> RemoveLoops(List<Seg> segs, bool closed)
    {
        // There is an iteration cap in case trimming keeps producing new crossings.
        for (int iter = 0; iter < 1000; iter++)
        {
            bool removed = false;
            for (int i = 0; i < segs.Count && !removed; i++)
            for (int j = i + 2; j < segs.Count && !removed; j++)
            {
                // The closing junction of a closed path is not a loop.
                if (closed && i == 0 && j == segs.Count - 1) continue;
                foreach (var p in SegIntersect.Points(segs[i], segs[j]))
                {
                    double? ti = ParamAt(segs[i], p), tj = ParamAt(segs[j], p);
                    if (ti == null || tj == null) continue;
                    // A crossing at the end of segment i and the start of segment j is not a loop.
                    if (ti > 1 - 1e-9 && tj < 1e-9) continue;
                    if (closed)
                    {
                        // On a closed path keep whichever side of the crossing is longer.
                        double total = TotalLength(segs);
                        double over = TouchFootprintCurve(segs, i, j, ti.Value, tj.Value);
                        if (over > total / 2)
                        {
                            // The part between the crossings is the longer one: keep it.
                            var a = new List<Seg> { segs[i].Sub(ti.Value, 1) }
                                .Concat(segs.Skip(i + 1).Take(j - i - 1))
                                .Concat(new[] { segs[j].Sub(0, tj.Value) }).ToList();
                            segs = a.Where(s => s.Length > 1e-9).ToList();
                        }
                        else
                        {
                            var g = segs.Take(i).Concat(new[] { segs[i].Sub(0, ti.Value), segs[j].Sub(tj.Value, 1) })
                                .Concat(segs.Skip(j + 1)).ToList();
                            segs = g.Where(s => s.Length > 1e-9).ToList();
                        }
                    }
                    else
                    {
                        var list = segs.Take(i).Concat(new[] { segs[i].Sub(0, ti.Value), segs[j].Sub(tj.Value, 1) })
                            .Concat(segs.Skip(j + 1)).ToList();
                        segs = list.Where(s => s.Length > 1e-9).ToList();
                    }

                    removed = true;
                    break;
                }
            }

            if (!removed) break;
        }

        return segs;
    }

    private static double? ParamAt(Seg s, Vector3d p)
    {
        foreach (double t in s.ParamCandidates(p))
            if (t >= -1e-9 && t <= 1 + 1e-9)
                return Math.Clamp(t, 0, 1);
        return null;
    }

    private static double TotalLength(List<Seg> s) => s.Sum(x => x.Length);

    /// <summary>Length of the path between the crossing on segment i (at ti) and the crossing on
    /// segment j (at tj).</summary>
    private static double TouchFootprintCurve(List<Seg> segs, int i, int j, double ti, double tj) =>
        segs[i].Sub(ti, 1).Length + segs.Skip(i + 1).Take(j - i - 1).Sum(x => x.Length) + segs[j].Sub(0, tj).Length;

    /// <summary>Side of a point relative to a curve: +1 or -1. A single arc is decided by whether the
    /// point lies outside its radius; at a vertex of a closed curve by containment and orientation.</summary>
    public static int SideOf(PlanarCurve curve, Vector3d p)
    {
        if (curve.Count == 1 && curve.Segs[0] is ArcSeg a)
        {
            bool outside = Seg.Dist(p, a.Center) > a.Radius;
            // The result is +1 when the point is inside a CCW arc or outside a CW arc, and -1
            // otherwise.
            return (a.Sweep > 0) != outside ? 1 : -1;
        }

        double t = curve.ParamOf(p);
        var on = curve.PointAt(t);
        var tan = curve.TangentAt(t);
        double cr = Seg.Cross(tan, p - on);
        // A point lying on a closed curve always counts as +1.
        if (Math.Abs(cr) < 1e-12 && curve.Closed) // point on a closed curve
            return 1;
        // At a vertex the tangent is ambiguous, so containment together with orientation decides
        // the side.
        if (curve.Closed && Math.Abs(t - Math.Round(t)) < 1e-9)
        {
            bool inside = Contains(curve, p);
            bool ccw = SignedArea(curve) > 0;
            return inside != ccw ? -1 : 1; // vertex: sector of the interior angle
        }

        return cr >= 0 ? 1 : -1;
    }

    /// <summary>Signed area (CCW positive); arcs by the standard circular-segment term.</summary>
    public static double SignedArea(PlanarCurve curve)
    {
        double sum = 0;
        foreach (var s in curve.Segs)
        {
            // This is the shoelace term for the chord. An arc adds its circular segment,
            // r²(θ−sinθ)/2, which carries the sign of its sweep.
            sum += Seg.Cross(s.Start, s.End) / 2;
            if (s is ArcSeg a) sum += a.Radius * a.Radius * (a.Sweep - Math.Sin(a.Sweep)) / 2;
        }

        return sum;
    }

    public static bool Contains(PlanarCurve curve, Vector3d p)
    {
        var pts = new List<Vector3d>();
        foreach (var s in curve.Segs)
        {
            // Arcs are approximated by 32 chords for the even-odd ray test; lines need only their
            // start point.
            int n = s is ArcSeg ? 32 : 1;
            for (int k = 0; k < n; k++) pts.Add(s.PointAt(k / (double)n));
        }
        bool inside = false;
        for (int k = 0, j = pts.Count - 1; k < pts.Count; j = k++)
            if (pts[k].Y > p.Y != pts[j].Y > p.Y)
            {
                double x = (pts[j].X - pts[k].X) * (p.Y - pts[k].Y) / (pts[j].Y - pts[k].Y) + pts[k].X;
                if (p.X < x)
                    inside = !inside;
            }

        return inside;
    }
}
