using JalteTia.Core.Geometry;

namespace JalteTia.Editor.Geometry;

/// <summary>
/// Fillet (rounding arc) and chamfer (cut line) at the corner between two curve ends, and
/// rounding or bevelling of every corner of a curve (a closed curve includes the corner back
/// at its start/end).
/// </summary>
public static class FilletOps
{
    /// <summary>Fillet of a corner. The curves are trimmed to the arc's tangent points and joined
    /// by it; at r = 0 they are trimmed to their crossing nearest the picks.
    ///
    /// Arc centre candidates are the crossings of the two curves' offsets at distance
    /// <paramref name="r"/>; the candidate whose tangent points lie nearest the picked points
    /// <paramref name="p1"/>,<paramref name="p2"/> is used.</summary>
    public static CornerResult? Fillet(Seg s1, Vector3d p1, Seg s2, Vector3d p2, double r, out CornerFailure failure)
    {
        failure = CornerFailure.None;
        if (r <= 1e-12)
        {
            // a fillet of radius 0 joins the corner itself by a bare vertex
            var points = SegIntersect.Points(s1, s2);
            if (points.Count == 0)
            { failure = s1 is LineSeg && s2 is LineSeg ? CornerFailure.Parallel : CornerFailure.Diverge; return null; }
            // Of several crossings, take the one closest to both picks together.
            var cp = points.OrderBy(c => Seg.Dist(c, p1) + Seg.Dist(c, p2)).First();
            return Build(s1, p1, s2, p2, cp, cp, null, out failure);
        }
        // two lines that never meet are joined by a half-circle across the gap
        if (s1 is LineSeg l1 && s2 is LineSeg l2 && SegIntersect.Points(l1, l2).Count == 0)
        { return Build(l1, p1, l2, out failure); }
        CornerResult? best = null;
        double bestScore = double.PositiveInfinity;
        // For two lines, the single crossing serves as the reference corner for the side checks
        // below; for any other pair no side check is made.
        Vector3d? corner = s1 is LineSeg && s2 is LineSeg && SegIntersect.Points(s1, s2) is { Count: >= 1 } pts ? pts[0] : null;
        bool sawBeyondEnd = false;
        foreach (var c1 in Offsets(s1, r))
        foreach (var c2 in Offsets(s2, r))
        foreach (var cp in SegIntersect.Points(c1, c2))
        {
            var a1 = Drop(s1, cp);
            var a2 = Drop(s2, cp);
            // Between two lines, each tangent point must lie on its own line's side of the
            // corner and within the line's length.
            if (corner is { } corner0)
            {
                // Enum order puts OtherSide above Inside and BeyondEnd above both, so the larger
                // of the two results is the worse one; only when both tangent points are Inside is
                // the centre kept.
                var side = (TangentSide)Math.Max((int)TangentBehind((LineSeg)s1, corner0, p1, a1), (int)TangentBehind((LineSeg)s2, corner0, p2, a2));
                if (side != TangentSide.Inside)
                { sawBeyondEnd |= side == TangentSide.BeyondEnd; continue; }
            }
            var score = Seg.Dist(a1, p1) + Seg.Dist(a2, p2);
            // Skip the trim for candidates no nearer the picks than the best found so far, since
            // building is the costly step.
            if (score >= bestScore) continue;
            // The last argument sets addChord; it has no effect here because an arc is always
            // passed.
            var built = Build(s1, p1, s2, p2, a1, a2, (cp, r), out var f, s1 is LineSeg && s2 is LineSeg);
            if (built is null) continue;
            best = built; bestScore = score;
        }
        if (best is null)
        { failure = sawBeyondEnd ? CornerFailure.TooLarge : CornerFailure.Diverge; }
        return best;
    }

    /// <summary>Where <paramref name="c"/> lies along <paramref name="s"/> relative to
    /// <paramref name="corner"/>: towards the end of <paramref name="s"/> on the side of
    /// <paramref name="p"/>'s foot and no farther than that end (<see cref="TangentSide.Inside"/>),
    /// past that end (<see cref="TangentSide.BeyondEnd"/>), or on the corner's other side
    /// (<see cref="TangentSide.OtherSide"/>). If the foot falls on the corner itself, the end
    /// farther from the corner is taken.</summary>
    private static TangentSide TangentBehind(LineSeg s, Vector3d corner, Vector3d p, Vector3d c)
    {
        var t = s.PointAt(s.ParamOf(p)) - corner;
        // If the pick's foot falls on the corner itself it gives no direction, so the end farther
        // from the corner sets it instead.
        if (Seg.Dot2(t, t) < 1e-12 * 1e-12) t = (Seg.Dist(s.A, corner) >= Seg.Dist(s.B, corner) ? s.A : s.B) - corner;
        var other = Seg.Dot2(s.A - corner, t) >= Seg.Dot2(s.B - corner, t) ? s.A : s.B;
        var dir = other - corner;
        var side = Seg.Dot2(c - corner, dir);
        var len2 = Seg.Dot2(dir, dir);
        // A point at the corner or behind it counts as the other side; the tolerance grows with
        // the side's length squared.
        if (side <= 1e-12 * Math.Max(1, len2)) return TangentSide.OtherSide;
        // side / len2 is the point's fraction along the corner-to-end direction, so anything up to
        // 1 plus a little slack still lies on the line.
        return side <= len2 * (1 + 1e-9) + 1e-12 ? TangentSide.Inside : TangentSide.BeyondEnd;
    }

    /// <summary>Joins two lines that never meet: the end of <paramref name="s1"/> nearest
    /// <paramref name="p1"/> is dropped onto the line of <paramref name="s2"/>, the second line
    /// is cut at that foot keeping the part lying along the first line, and a half-circle spans
    /// the gap between the end and its foot. Fails as parallel if the second line is degenerate
    /// or the end lies on its line.</summary>
    private static CornerResult? Build(LineSeg s1, Vector3d p1, LineSeg s2, out CornerFailure failure)
    {
        failure = CornerFailure.None;
        var p1Near = Seg.Dist(s1.A, p1) <= Seg.Dist(s1.B, p1);
        var corner1 = p1Near ? s1.A : s1.B;   // the end nearest the pick
        var other1 = p1Near ? s1.B : s1.A;
        var dir2 = s2.B - s2.A;
        var denom = dir2.X * dir2.X + dir2.Y * dir2.Y;
        if (denom < 1e-12 * 1e-12) { failure = CornerFailure.Parallel; return null; }
        var t = ((corner1.X - s2.A.X) * dir2.X + (corner1.Y - s2.A.Y) * dir2.Y) / denom;   // the end's foot as a parameter on the second line
        var cp = new Vector3d(s2.A.X + t * dir2.X, s2.A.Y + t * dir2.Y, 0);
        var r = Seg.Dist(corner1, cp);
        // An end lying on the other line leaves no gap to span, so it is treated like parallel
        // lines.
        if (r < 1e-9) { failure = CornerFailure.Parallel; return null; }
        var dir1 = other1 - corner1;
        var dot1 = (s2.A.X - cp.X) * dir1.X + (s2.A.Y - cp.Y) * dir1.Y;
        var dot2 = (s2.B.X - cp.X) * dir1.X + (s2.B.Y - cp.Y) * dir1.Y;
        var a2 = dot1 >= dot2 ? new LineSeg(s2.A, cp) : new LineSeg(cp, s2.B);   // the part running the same way as the first line
        var mid = new Vector3d((corner1.X + cp.X) / 2, (corner1.Y + cp.Y) / 2, 0);
        var a1Start = Math.Atan2(corner1.Y - mid.Y, corner1.X - mid.X);
        // The sign of this cross product says which way the half-circle must turn so that it
        // bulges away from the first line.
        var arcCross = (corner1.X - mid.X) * -(dir1.Y) - (corner1.Y - mid.Y) * -(dir1.X);
        var arc = new ArcSeg(mid, r / 2, a1Start, arcCross > 0 ? Math.PI : -Math.PI);
        return new CornerResult(s1, a2, arc);
    }

    /// <summary>Chamfer of a corner: each line is cut at distance <paramref name="d1"/> /
    /// <paramref name="d2"/> from the line-line corner, towards its pick, and the cut ends are
    /// joined by a line.
    ///
    /// Fails as too large if either cut reaches past its line's end.</summary>
    public static CornerResult? Chamfer(LineSeg s1, Vector3d p1, LineSeg s2, Vector3d p2, double d1, double d2, out CornerFailure failure)
    {
        failure = CornerFailure.None;
        var pts = SegIntersect.Points(s1, s2);
        if (pts.Count == 0) { failure = CornerFailure.Parallel; return null; }
        var corner = pts[0];
        var d1Dir = ChamferDir(s1, p1, corner);
        var d2Dir = ChamferDir(s2, p2, corner);
        var from1 = corner + d1Dir * d1;
        var from2 = corner + d2Dir * d2;
        // A zero distance leaves that line cut at the corner itself, so it is exempt from the
        // length check.
        if (d1 > 1e-12 && TangentBehind(s1, corner, p1, from1) == TangentSide.BeyondEnd ||
            d2 > 1e-12 && TangentBehind(s2, corner, p2, from2) == TangentSide.BeyondEnd)
        { failure = CornerFailure.TooLarge; return null; }
        // with both distances zero the lines are just trimmed to the corner
        return Build(s1, p1, s2, p2, from1, from2, null, out failure, addChord: d1 > 1e-12 || d2 > 1e-12);
    }

    /// <summary>Distance along side 2 for a chamfer of <paramref name="length"/> along side 1
    /// whose cut makes <paramref name="angle"/> with side 1, by the sine rule in the corner
    /// triangle; null for lines that don't meet or a degenerate triangle.</summary>
    public static double? ChamferSecondDistance(LineSeg s1, Vector3d p1, LineSeg s2, Vector3d p2, double length, double angle)
    {
        var pts = SegIntersect.Points(s1, s2);
        if (pts.Count == 0) return null;
        var corner = pts[0];
        var d1 = ChamferDir(s1, p1, corner);
        var d2 = ChamferDir(s2, p2, corner);
        var baseAngle = Math.Acos(Math.Clamp(Seg.Dot2(d1, d2), -1, 1));
        var denom = Math.Sin(Math.PI - angle - baseAngle);
        return Math.Abs(denom) < 1e-12 ? null : length * Math.Sin(angle) / denom;
    }

    /// <returns>The unit direction along <paramref name="s"/> from <paramref name="corner"/>
    /// towards the foot of <paramref name="p"/> on it.</returns>
    private static Vector3d ChamferDir(LineSeg s, Vector3d p, Vector3d corner)
    {
        var t = s.TangentAt(0);
        var near = s.PointAt(s.ParamOf(p));
        return Seg.Dot2(near - corner, t) >= 0 ? t : -t;
    }

    /// <summary>The offsets of <paramref name="s"/> at distances <paramref name="r"/> and
    /// -<paramref name="r"/>; an arc is offset as its full circle.</summary>
    private static IEnumerable<Seg> Offsets(Seg s, double r)
    {
        foreach (var sign in new[] { r, -r })
            if ((s is ArcSeg arc ? new ArcSeg(arc.Center, arc.Radius, arc.StartAngle, 2 * Math.PI * Math.Sign(arc.Sweep)).Offset(sign) : s.Offset(sign)) is { } o) yield return o;
    }

    /// <summary>Projects <paramref name="p"/> onto <paramref name="s"/>: an arc radially onto
    /// its circle (also past the arc's ends), anything else by its own projection.</summary>
    private static Vector3d Drop(Seg s, Vector3d p)
    {
        if (s is ArcSeg arc)
        {
            var dx = p.X - arc.Center.X;
            var dy = p.Y - arc.Center.Y;
            var d = Math.Sqrt(dx * dx + dy * dy);
            // This divides by the distance from the centre, so p must not be the arc's centre.
            return new Vector3d(arc.Center.X + dx / d * arc.Radius, arc.Center.Y + dy / d * arc.Radius, arc.Center.Z);
        }
        return s.PointAt(s.ParamOf(p));
    }

    /// <summary>Trims <paramref name="s1"/> at <paramref name="c1"/> and <paramref name="s2"/> at
    /// <paramref name="c2"/>, each keeping its picked side, and joins them by the arc around
    /// <paramref name="arc"/>'s centre if given, or else by a line if
    /// <paramref name="addChord"/> is set.</summary>
    private static CornerResult? Build(Seg s1, Vector3d p1, Seg s2, Vector3d p2, Vector3d c1, Vector3d c2, (Vector3d C, double R)? arc, out CornerFailure failure, bool addChord = false)
    {
        failure = CornerFailure.None;
        var endA = End(s1, p1, c1, out var tanA);
        var endB = End(s2, p2, c2, out var tanB);
        if (endA is null || endB is null) { failure = CornerFailure.TooLarge; return null; }
        Seg? between = null;
        if (arc is { } a) between = Between(c1, c2, a.C, a.R, tanA);
        else if (addChord && Seg.Dist(c1, c2) > 1e-12) between = new LineSeg(c1, c2);
        return new CornerResult(endA, endB, between);
    }

    /// <summary>The kept portion of <paramref name="s"/>: from <paramref name="p"/> to the end on
    /// the pick's side (or on to the pick if that lies beyond), and the direction at
    /// <paramref name="p"/> pointing away from the kept portion; null if nothing is left.
    /// </summary>
    private static Seg? End(Seg s, Vector3d pick, Vector3d p, out Vector3d outward)
    {
        var p0 = s is ArcSeg arc0 ? ParamNear(arc0, p) : s.ParamOf(p);
        // The pick is read as an angle just like the cut point, so the two parameters can be
        // compared on the same scale.
        var u1 = s is ArcSeg la ? ParamNear(la, la.PointAt(Math.Clamp(s.ParamOf(pick), 0, 1))) : s.ParamOf(pick);  // the pick clamped onto the arc, then read by angle like the cut point
        // The pick lying at or after the cut keeps the part from the cut on to the end, stretched
        // on to the pick if it lies past the end; otherwise the part from the start, or from the
        // pick, up to the cut is kept.
        if (u1 >= p0)
        { outward = -s.TangentAt(p0); var u = Math.Max(1, u1); return u - p0 <= 1e-9 ? null : s.Sub(p0, u); }
        outward = s.TangentAt(p0); var e = Math.Min(0, u1); return p0 - e <= 1e-9 ? null : s.Sub(e, p0);
    }

    /// <summary>The arc parameter of <paramref name="p"/>'s angle on the arc's circle: as is if
    /// it lies up to the arc's end, otherwise whichever of it and its value one period earlier
    /// lies nearer the arc.</summary>
    private static double ParamNear(ArcSeg arc, Vector3d p)
    {
        var v = arc.ParamOfAngle(Math.Atan2(p.Y - arc.Center.Y, p.X - arc.Center.X));
        if (v <= 1 + 1e-9) return v;
        var down = v - arc.Period;
        // An angle past the arc's end might equally lie before its start; keep whichever reading
        // lies closer to the arc's range.
        return v - 1 <= -down ? v : down;
    }

    private static ArcSeg Between(Vector3d c1, Vector3d c2, Vector3d ctr, double r, Vector3d cross)
    {
        var a1 = Math.Atan2(c1.Y - ctr.Y, c1.X - ctr.X);
        var a2 = Math.Atan2(c2.Y - ctr.Y, c2.X - ctr.X);
        // The direction leaving the kept first curve decides whether the arc runs
        // counter-clockwise or clockwise from c1.
        var pos = Seg.Cross(c1 - ctr, cross) >= 0;
        var d = a2 - a1;
        // Lift the sweep into a strictly positive range for a counter-clockwise arc, or a strictly
        // negative one otherwise, so the arc never has zero or reversed sweep.
        for (; pos && d <= 1e-12; d += 2 * Math.PI) { }
        for (; !pos && d >= -1e-12; d -= 2 * Math.PI) { }
        return new ArcSeg(new Vector3d(ctr.X, ctr.Y, c1.Z), r, a1, d);
    }

    /// <summary>A segment's chord as a line with a unit direction from its start, for
    /// <see cref="CornerPolyline(PlanarCurve, double, out int, double, double, bool, double?)"/>.</summary>
    private sealed class EndLine(Seg seg)
    {
        public Vector3d From { get; } = seg.Start;
        public double Length { get; } = Seg.Dist(seg.Start, seg.End);
        /// <summary>
        /// A chord of no length has no direction of its own, so the tangent at the start is used.
        /// </summary>
        public Vector3d Dir { get; } = Seg.Dist(seg.Start, seg.End) < 1e-12 ? seg.TangentAt(0) : Seg.Flat(seg.End - seg.Start) * (1.0 / Seg.Dist(seg.Start, seg.End));
        public Vector3d At(double t) => From + Dir * t;
        public double FootParam(Vector3d p) => Seg.Dot2(Seg.Flat(p - From), Dir);

        /// <returns>The part of the segment between chord parameters <paramref name="t0"/> and
        /// <paramref name="t1"/>: a line, or for an arc the arc of the same radius, turning the
        /// same way, through the two chord points.</returns>
        public Seg Sub(double t0, double t1)
        {
            var p0 = At(t0); var p1 = At(t1);
            if (seg is not ArcSeg arc) return new LineSeg(p0, p1);
            var halfChord = Seg.Dist(p0, p1) / 2;
            var r = arc.Radius;
            var longArc = Math.Abs(arc.Sweep) > Math.PI;
            // Despite the name this is the full sweep of the shorter arc: a half-chord of 0.5 r
            // gives 2·asin(0.5), that is 60 degrees.
            var halfAngle = 2 * Math.Asin(Math.Min(1, halfChord / r));   // sweep of the shorter arc over the chord
            var crossSign = Math.Sign(arc.Sweep);
            var sweep = crossSign * (longArc ? 2 * Math.PI - halfAngle : halfAngle);
            var chordMid = (p0 + p1) * 0.5;
            var radialDir = new Vector3d(-Dir.Y, Dir.X, 0);
            // The centre sits off the chord's midpoint by sqrt(r² - h²), on the turning side for a
            // short arc and on the opposite side for a long one.
            var offset = Math.Sqrt(Math.Max(0, r * r - halfChord * halfChord)) * Math.Sign(arc.Sweep) * (longArc ? -1 : 1);
            var centre = chordMid + radialDir * offset;
            return new ArcSeg(new Vector3d(centre.X, centre.Y, arc.Center.Z), r, Math.Atan2(p0.Y - centre.Y, p0.X - centre.X), sweep);
        }
    }

    private enum TangentSide { Inside, OtherSide, BeyondEnd }

    /// <summary>Rounds or bevels every corner of <paramref name="curve"/>.</summary>
    /// <param name="curve">any open or closed curve.</param>
    /// <param name="r">corner rounding radius (a fillet for <paramref name="chamfer"/> false).</param>
    /// <param name="d1">chamfer distance along the side before the corner.</param>
    /// <param name="d2">chamfer distance along the side after the corner.</param>
    /// <param name="chamfer">cut a bevel instead of a fillet at each corner.</param>
    /// <param name="chamferAngle">angle of the cut against the side before the corner; the
    /// distance along the side after it then follows from <paramref name="d1"/>, and
    /// <paramref name="d2"/> is unused.</param>
    /// <returns>The new segments, the number of corners rounded or bevelled, the number of
    /// corners left as they were because the cut didn't fit, and whether anything changed.</returns>
    public static (List<Seg> Segs, int Trimmed, int Collapse, bool Changed) CornerPolyline(PlanarCurve curve, double r, double d1 = 0, double d2 = 0, bool chamfer = false, double? chamferAngle = null) => CornerPolyline(curve, r, out _, d1, d2, chamfer, chamferAngle);

    /// <inheritdoc cref="CornerPolyline(JalteTia.Core.Geometry.PlanarCurve,double,double,double,bool,double?)"/>
    /// <param name="parallel">corners skipped because an adjoining segment has no length.</param>
    public static (List<Seg> Segs, int Trimmed, int Collapse, bool Changed) CornerPolyline(PlanarCurve curve, double r, out int parallel, double d1 = 0, double d2 = 0, bool chamfer = false, double? chamferAngle = null)
    {
        parallel = 0;
        var segs = curve.Segs.ToList();
        var n = segs.Count;
        var lines = segs.Select(s => new EndLine(s)).ToArray();
        var proj = lines.Select(l => (t0: 0.0, t1: l.Length)).ToArray();   // the kept chord range of each segment
        var dropped = new bool[n];               // a non-line segment replaced by the fillet of its two neighbouring lines
        var joins = new Seg?[n];                 // the arc or cut line following each segment
        int collapsed = 0, trimmed = 0;
        var m = curve.Closed ? n : n - 1;        // number of corners

        for (int i = 0; i < m; i++)
        {
            int j = (i + 1) % n;
            int? skipped = null;
            // A side with no length has no direction to measure a corner angle from. On a closed
            // curve of one segment j equals i, and that case does not count here.
            if (j != i && (lines[i].Length < 1e-12 || lines[j].Length < 1e-12))
            { parallel++; continue; }
            int k;
            if (chamfer)
            {
                if (segs[i] is ArcSeg && segs[j] is ArcSeg) continue;
                k = j;
            }
            else
            {
                if (segs[i] is not LineSeg) continue;
                if (segs[j] is LineSeg) k = j;
                else
                {
                    // a fillet between two lines may replace one segment lying between them
                    if (n < 3 || !curve.Closed && i + 2 >= n || segs[(i + 2) % n] is not LineSeg || (i + 2) % n == i) continue;
                    k = (i + 2) % n;
                    skipped = j;
                }
            }

            var a = lines[i];
            var b = lines[k];
            Vector3d corner;
            // Without a skipped segment the corner is the shared end of the two chords; otherwise
            // it is where the two lines cross, which must lie past the end of the first and before
            // the start of the other.
            if (skipped is null) corner = a.At(a.Length);
            else if (Corner(a, b) is { } crossing) corner = crossing;
            else continue;
            var inDir = -a.Dir;
            var outDir = b.Dir;
            var angle = Math.Acos(Math.Clamp(Seg.Dot2(inDir, outDir), -1, 1));
            // With angle taken between the reversed incoming direction and the outgoing one, near
            // pi means the path runs straight on and near 0 means it doubles back; neither has a
            // corner to round.
            if (angle > Math.PI - 1e-9 || angle < 1e-9) continue;   // straight on, or folded back on itself
            double dA, dB;
            if (chamfer && chamferAngle is { } ca)
            {
                // Sine rule in the corner triangle: the cut makes ca with the side before, so the
                // angle at the far cut point is pi - ca - angle. With ca = angle = 60 degrees the
                // triangle is equilateral and dB equals d1.
                var denom = Math.Sin(Math.PI - ca - angle);
                if (Math.Abs(denom) < 1e-12) { collapsed++; continue; }
                dA = d1;
                dB = d1 * Math.Sin(ca) / denom;
            }
            else if (chamfer) { dA = d1; dB = d2; }
            else dA = dB = r / Math.Tan(angle / 2);
            var tA = a.FootParam(corner) - dA;
            var tB = b.FootParam(corner) + dB;
            // A cut reaching past what an earlier corner already kept on either side would overlap
            // it, so this corner is counted as not fitting and left untouched.
            if (tA < proj[i].t0 - 1e-9 || tB > proj[k].t1 + 1e-9)
            { collapsed++; continue; }
            // Trimming moves only the end that faces this corner, so on a closed curve the first
            // segment keeps the start trim made by the last corner.
            proj[i].t1 = tA;
            proj[k].t0 = tB;
            if (skipped is { } s) dropped[s] = true;
            var pA = a.At(tA);
            var pB = b.At(tB);
            if (chamfer) joins[i] = Seg.Dist(pA, pB) > 1e-9 ? new LineSeg(pA, pB) : null;
            else if (r > 1e-12)
            {
                // The fillet turns by pi minus the interior angle, towards the side where the path
                // bends; the centre lies r off the first side at the tangent point, on that same
                // side.
                var sweep = (Math.PI - angle) * Math.Sign(Seg.Cross(a.Dir, outDir));
                var centre = pA + new Vector3d(-a.Dir.Y, a.Dir.X, 0) * (r * Math.Sign(sweep));
                joins[i] = new ArcSeg(centre, r, Math.Atan2(pA.Y - centre.Y, pA.X - centre.X), sweep);
            }
            trimmed++;
        }

        var result = new List<Seg>();
        bool changed = false;
        for (int seg = 0; seg < n; seg++)
        {
            var el = lines[seg];
            // A segment replaced by a fillet is left out entirely, so its join never appears; the
            // join for that corner sits on the segment before it.
            if (dropped[seg]) changed = true;
            else if (el.Length < 1e-12) result.Add(segs[seg]);
            else if (proj[seg].t1 - proj[seg].t0 > 1e-9)
            {
                // A segment whose kept range is still the whole chord is passed through unchanged,
                // so an arc keeps its exact sweep and nothing counts as changed.
                var whole = Math.Abs(proj[seg].t0) < 1e-12 && Math.Abs(proj[seg].t1 - el.Length) < 1e-12;
                result.Add(whole ? segs[seg] : el.Sub(proj[seg].t0, proj[seg].t1));
                changed |= !whole;
            }
            else changed = true;   // trimmed away completely
            if (joins[seg] is { } join)
            { result.Add(join); changed = true; }
        }
        return (result, trimmed, collapsed, changed);
    }

    /// <returns>Where the lines of <paramref name="e1"/> and <paramref name="e2"/> cross, if that
    /// point lies at or past the end of <paramref name="e1"/> and at or before the start of
    /// <paramref name="e2"/>; otherwise null.</returns>
    private static Vector3d? Corner(EndLine e1, EndLine e2)
    {
        var denom = Seg.Cross(e1.Dir, e2.Dir);     // 0 for parallel lines
        if (Math.Abs(denom) < 1e-12) return null;
        var relative = Seg.Flat(e2.From - e1.From);
        var t1 = Seg.Cross(relative, e2.Dir) / denom; // the crossing's parameter along e1
        var t2 = Seg.Cross(relative, e1.Dir) / denom; // ... along e2
        return t1 >= e1.Length - 1e-9 && t2 <= 1e-9 ? e1.At(t1) : null;
    }
}
