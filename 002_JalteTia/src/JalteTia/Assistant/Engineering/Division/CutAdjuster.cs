/*
 * Keeps an ordered list of cut lines that split a land boundary one parcel at a time: each line
 * cuts one part off the ring left by the lines before it, and the last remainder becomes the final
 * parcel. Lines come from drawn parcels or from JSON, and Rebuild then walks them in order,
 * snapping each line's ends onto its ring, splitting that ring and storing parts, areas and the
 * ring left for the next line in `history`. Edits (Drag, AddBreak, RemoveBreak, Settle) change one
 * line, then Move slides an unlocked end along the ring with a secant search until the measured
 * area meets TargetM2, and AcceptCut rejects invalid geometry. On failure the lines are put back
 * from a snapshot taken before the edit. The nested RingMeasure keeps prefix sums of edge lengths
 * and cross products, so arc positions and trial part areas are cheap to compute.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json.Nodes;
using Localization;
using JalteTia.Core.Geometry;

namespace JalteTia.Assistant.Engineering.Division;

/// <summary>ضبط خطوط قسمة الأرض: كل خط يفصل قطعة عن الباقي حتى تبلغ هدف مساحتها.</summary>
public sealed class CutAdjuster
{
    /// <summary>
    /// Obstacle rings, flattened, deduplicated and made counter-clockwise; those left with fewer
    /// than three points are dropped. AcceptCut rejects any cut segment that enters or touches one.
    /// </summary>
    private readonly List<List<Vector3d>> obstacles;
    /// <summary>
    /// Maps a ring to square metres. Every target comparison and every reported area goes through
    /// it.
    /// </summary>
    private readonly Func<IReadOnlyList<Vector3d>, double> area;
    /// <summary>
    /// Rebuild accepts a line within half of this value. Solve first tries for a twentieth of it
    /// and finally accepts half.
    /// </summary>
    private readonly double eps;     // دقة المساحة بالمتر المربع
    /// <summary>
    /// Set to 0.001 / mpu, which is one millimetre expressed in drawing units.
    /// </summary>
    private readonly double tol;     // دقة الهندسة بوحدة الرسم
    private readonly double mpu;     // المتر في وحدة الرسم
    /// <summary>
    /// history[j] is the ring that line j splits, and history[0] is Boundary. After a full rebuild
    /// it holds Lines.Count + 1 rings, the last being the final remainder.
    /// </summary>
    private readonly List<RingMeasure> history = [];    // الحدّ الباقي قبل كل خط

    /// <summary>حدود الأرض (مغلقة بحسب الاتجاه الموجب).</summary>
    public List<Vector3d> Boundary { get; }
    /// <summary>المتر في وحدة الرسم.</summary>
    public double MetersPerUnit => mpu;
    /// <summary>الخطوط بترتيبها.</summary>
    public List<AdjustLine> Lines { get; } = [];
    /// <summary>القطع كما رُتّبَت وآخرها التتمة؛ العدد = عدد الخطوط + 1 حين لا يُفشَل.</summary>
    public List<List<Vector3d>> Parts { get; } = [];
    /// <summary>مساحة كل قطعة بترتيب <see cref="Parts"/> نفسه.</summary>
    public List<double> Areas { get; } = [];
    /// <summary>سبب الفشل آخر محاولة أو <see langword="null"/>.</summary>
    public string? Fail { get; private set; }
    /// <summary>زمن آخر سحبة بالملّي ثانية.</summary>
    public double LastMs { get; private set; }
    /// <summary>مساحة الحدّ كما تحسبها دالة المساحة.</summary>
    public double TotalM2 { get; private set; }

    /// <summary>
    /// A non-positive metersPerUnit falls back to 1, and so does a non-positive closeM2. Every
    /// input point is flattened to Z = 0.
    /// </summary>
    private CutAdjuster(IReadOnlyList<Vector3d> boundary, Func<IReadOnlyList<Vector3d>, double>? area,
                        double metersPerUnit, IEnumerable<IReadOnlyList<Vector3d>>? obstacles,
                        double closeM2)
    {
        mpu = metersPerUnit > 0 ? metersPerUnit : 1;
        // The default area is the absolute shoelace area times mpu squared. For example, a 100 by
        // 50 unit rectangle with mpu 0.5 gives 5000 × 0.25 = 1250 m².
        this.area = area ?? (p => Math.Abs(SignedArea(p)) * mpu * mpu);
        tol = 0.001 / mpu;
        eps = closeM2 > 0 ? closeM2 : 1;
        // Consecutive points within tol are merged, a closing point that repeats the first is
        // dropped, and the ring is reversed if it runs clockwise.
        Boundary = CounterClockwise(Dedupe(boundary.Select(p => new Vector3d(p.X, p.Y, 0)).ToList(), tol));
        this.obstacles = (obstacles ?? []).Select(Normalize).Where(p => p.Count >= 3).ToList();
    }

    /// <summary>يبني الخطوط من قطع مرسومة: كل قطعة عدا الأخيرة تعطي خطاً واحداً.</summary>
    public static CutAdjuster? FromParcels(IReadOnlyList<Vector3d> boundary,
        IReadOnlyList<IReadOnlyList<Vector3d>> parcels, IReadOnlyList<double?> targets,
        Func<IReadOnlyList<Vector3d>, double> area, double metersPerUnit, out string? fail,
        IEnumerable<Vector3d>? fixedPoints = null,
        IEnumerable<IReadOnlyList<Vector3d>>? obstacles = null, double closeM2 = 1)
    {
        fail = null;
        var adj = new CutAdjuster(boundary, area, metersPerUnit, obstacles, closeM2);
        // With fewer than two parcels no cut line can be derived. The fail message is set and null
        // is returned.
        if (parcels.Count < 2) { fail = StringTable.GetCachedString12407(); return null; }
        // A handle counts as fixed when it lies within ten tol (one centimetre) of any fixed
        // point, after that point is flattened.
        var fixedPts = (fixedPoints ?? []).ToList();

        bool IsFixed(Vector3d p) => fixedPts.Any(f => Vector3d.Distance(new Vector3d(f.X, f.Y, 0), p) <= adj.tol * 10);

        // Starts as the whole boundary and is replaced by the remainder after each parcel. The
        // parcels must therefore be listed in the order they are cut off.
        var ring = new RingMeasure(adj.Boundary);
        double joinTol = adj.tol * 10;

        // The last parcel gives no line of its own; it is whatever remains after the others are
        // cut off.
        for (int k = 0; k < parcels.Count - 1; k++)
        {
            var ringU = CounterClockwise(Dedupe(parcels[k].Select(p => new Vector3d(p.X, p.Y, 0)).ToList(), adj.tol));
            if (ringU.Count < 3)
            {
                fail = $"{StringTable.GetCachedString12408()}{k + 1}{StringTable.GetCachedString12409()}";
                return null;
            }

            // أضلاع القطعة البعيدة عن الحدّ = خطّ القطع، ويجب أن تكون سلسلة واحدة متجاورة.
            int n = ringU.Count;
            // Edge i runs from vertex i to vertex i + 1. It is a cut edge if its midpoint or
            // either end lies more than joinTol from the remaining ring. Only edges that hug the
            // ring at all three points count as boundary.
            var onCut = new bool[n];
            for (int i = 0; i < n; i++)
            {
                var a = ringU[i]; var b = ringU[(i + 1) % n];
                var m = (a + b) * .5;
                onCut[i] = ring.DistanceToEdges(m) > joinTol || ring.DistanceToEdges(a) > joinTol || ring.DistanceToEdges(b) > joinTol;
            }
            // Collects each cut edge whose previous edge is not a cut edge, so each entry starts
            // one contiguous run. Exactly one run is required. A parcel whose edges all count, or
            // none count, yields zero runs.
            var runs = Enumerable.Range(0, n).Where(i => onCut[i] && !onCut[(i - 1 + n) % n]).ToList();
            if (runs.Count != 1)
            {
                fail = runs.Count != 0
                    ? $"{StringTable.GetCachedString12408()}{k + 1}{StringTable.GetCachedString12410()}"
                    : $"{StringTable.GetCachedString12408()}{k + 1}{StringTable.GetCachedString12411()}";
                return null;
            }

            // The loop extends e to the last cut edge of the run. The stop condition keeps it from
            // wrapping back past the start.
            int cut = runs[0];
            int e = cut;                                             // آخر ضلع في خطّ القطع
            while (onCut[(e + 1) % n] && (e + 1) % n != cut) e = (e + 1) % n;
            // Example: with n = 5 and onCut = [F, T, T, F, F], the run starts at 1 and e becomes
            // 2. Entry is ringU[1], Exit is ringU[3], and the breaks are [ringU[2]], listed from
            // Entry toward Exit.
            var line = new AdjustLine { Entry = ringU[cut], Exit = ringU[(e + 1) % n] };
            for (int i = (cut + 1) % n; i != (e + 1) % n; i = (i + 1) % n)
            { line.Breaks.Add(ringU[i]); line.BreakLocked.Add(IsFixed(ringU[i])); }
            line.EntryLocked = IsFixed(line.Entry); line.ExitLocked = IsFixed(line.Exit);

            // Both ends are projected onto the current ring with no vertex snapping before the
            // ring is split.
            var start = ring.NearestPoint(line.Entry, 0);
            var end = ring.NearestPoint(line.Exit, 0);
            var (partA, partB) = ring.SplitRing(start, end, line.Breaks);
            double total = Math.Abs(SignedArea(ringU));
            // The half whose plane area is closer to the drawn parcel's own plane area is taken as
            // the parcel. A tie favours the first half.
            line.PartIsA = Math.Abs(Math.Abs(SignedArea(partA)) - total) <= Math.Abs(Math.Abs(SignedArea(partB)) - total);
            var part = line.PartIsA ? partA : partB;
            // Takes the caller's target when one is given and non-null. Otherwise it uses the
            // part's current measured area, so the derived line already meets its target.
            line.TargetM2 = (k < targets.Count ? targets[k] : null) ?? adj.area(part);
            adj.Lines.Add(line);
            // The half not taken becomes the ring that the next parcel is matched against.
            ring = new RingMeasure(line.PartIsA ? partB : partA);
        }
        // Rebuilds without checking: lines are only snapped and split, never re-solved. Afterwards
        // there must be one part for each drawn parcel.
        adj.Rebuild();
        if (adj.Parts.Count != parcels.Count) { fail = StringTable.GetCachedString12412(); return null; }
        return adj;
    }

    /// <summary>يقرأ الخطوط كما حفظها <see cref="ToJson"/>.</summary>
    public static CutAdjuster? FromJson(IReadOnlyList<Vector3d> boundary, JsonArray lines,
        Func<IReadOnlyList<Vector3d>, double> area, double metersPerUnit,
        IEnumerable<IReadOnlyList<Vector3d>>? obstacles = null, double closeM2 = 1)
    {
        var adj = new CutAdjuster(boundary, area, metersPerUnit, obstacles, closeM2);
        foreach (var line in lines)
        {
            // Each entry must be an object with readable entry and exit points. Otherwise this
            // throws, unlike FromParcels, which returns null.
            if (line is not JsonObject o || ReadPoint(o[StringTable.GetString1570()]) is not { } entry
                || ReadPoint(o[StringTable.GetString1571()]) is not { } exit)
                throw new InvalidOperationException(StringTable.GetCachedString12413());
            // Missing lock flags read as false. The stored target is multiplied by 10000, undoing
            // ToJson's division (square metres to hectares and back). A missing target becomes 0,
            // which Move rejects.
            var al = new AdjustLine
            {
                Entry = entry,
                Exit = exit,
                EntryLocked = (bool?)o[StringTable.GetCachedString12414()] == true,
                ExitLocked = (bool?)o[StringTable.GetCachedString12415()] == true,
                TargetM2 = (GeoDivision.Number(o[StringTable.GetString1109()]) ?? 0) * 10000,
                PartIsA = !string.Equals((string?)o[StringTable.GetCachedString12416()], StringTable.GetString1435(), StringComparison.OrdinalIgnoreCase),
            };
            // Break lock flags are matched to breaks by index; a missing flag reads as false. A
            // break that is not a readable point throws.
            var locks = o[StringTable.GetCachedString12417()] as JsonArray;
            foreach (var (node, index) in (o[StringTable.GetCachedString12418()] as JsonArray ?? new JsonArray()).Select((node, index) => (node, index)))
            {
                al.Breaks.Add(ReadPoint(node) ?? throw new InvalidOperationException(StringTable.GetCachedString12419()));
                al.BreakLocked.Add((bool?)locks?.ElementAtOrDefault(index) == true);
            }
            adj.Lines.Add(al);
        }
        // Rebuilds without checking, so the loaded lines stay exactly as stored apart from
        // snapping their ends onto the rings.
        adj.Rebuild();
        return adj;
    }

    /// <summary>
    /// Needs an array of at least two numeric entries. Further entries are ignored, Z becomes 0,
    /// and anything else yields null.
    /// </summary>
    private static Vector3d? ReadPoint(JsonNode? node) => node is JsonArray a && a.Count >= 2 &&
        GeoDivision.Number(a[0]) is { } x && GeoDivision.Number(a[1]) is { } y ? new Vector3d(x, y, 0) : null;

    /// <summary>الخطوط بصيغة JSON.</summary>
    public JsonArray ToJson()
    {
        var a = new JsonArray();
        foreach (var n in Lines.Select(LineToJson)) a.Add(n);
        return a;
    }

    /// <summary>
    /// Uses the same keys that FromJson reads. The target is written divided by 10000, and the side
    /// is written as one of two strings, which FromJson compares case-insensitively.
    /// </summary>
    private static JsonNode LineToJson(AdjustLine l) => new JsonObject
    {
        [StringTable.GetString1570()] = new JsonArray(l.Entry.X, l.Entry.Y),
        [StringTable.GetString1571()] = new JsonArray(l.Exit.X, l.Exit.Y),
        [StringTable.GetCachedString12418()] = new JsonArray(l.Breaks.Select(p => (JsonNode)new JsonArray(p.X, p.Y)).ToArray()),
        [StringTable.GetCachedString12417()] = new JsonArray(l.BreakLocked.Select(b => (JsonNode)b).ToArray()),
        [StringTable.GetCachedString12414()] = l.EntryLocked,
        [StringTable.GetCachedString12415()] = l.ExitLocked,
        [StringTable.GetString1109()] = l.TargetM2 / 10000,
        [StringTable.GetCachedString12416()] = l.PartIsA ? StringTable.GetString2218() : StringTable.GetString1435(),
    };

    /// <summary>نسخة مستقلة للتجربة لا تمسّ الأصل.</summary>
    public CutAdjuster Clone()
    {
        // The same area function is reused and eps is passed back in as closeM2. Boundary and
        // obstacles go through normalization again, each line is copied with its own Clone, and
        // Rebuild recomputes history and parts for the copy.
        var twin = new CutAdjuster(Boundary, area, MetersPerUnit, obstacles, eps);
        twin.Lines.AddRange(Lines.Select(l => l.Clone()));
        twin.Rebuild();
        return twin;
    }

    /// <summary>مقابض كل خط بترتيبها: المدخل ثمّ المخرج ثمّ نقاط الكسر.</summary>
    public IEnumerable<AdjustHandle> Handles()
    {
        // For each line it yields Entry, then Exit, both with index 0, then each break with its
        // index in Breaks. That index is what Drag and RemoveBreak expect.
        for (int i = 0; i < Lines.Count; i++)
        {
            yield return new(i, AdjustRole.Entry, 0, Lines[i].Entry, Lines[i].EntryLocked);
            yield return new(i, AdjustRole.Exit, 0, Lines[i].Exit, Lines[i].ExitLocked);
            for (int b = 0; b < Lines[i].Breaks.Count; b++)
                yield return new(i, AdjustRole.Break, b, Lines[i].Breaks[b], Lines[i].BreakLocked[b]);
        }
    }

    /// <summary>الحدّ الباقي الذي يقسمه الخطّ.</summary>
    public IReadOnlyList<Vector3d> RingOf(int line)
        => history[Math.Clamp(line, 0, history.Count - 1)].Points;

    /// <summary>يُرسي كل خط على هدفه؛ <paramref name="targets"/> إن أُعطي يحلّ محلّ أهداف الخطوط.</summary>
    public bool Settle(IReadOnlyList<double?>? targets = null)
    {
        // Only non-null entries replace targets. A shorter list leaves the remaining lines'
        // targets untouched.
        for (int i = 0; i < Lines.Count; i++)
        {
            if (targets?.ElementAtOrDefault(i) is { } x) Lines[i].TargetM2 = x;
        }
        Fail = null;
        // Re-checks every line from the first and re-solves any that are off target. No snapshot
        // is restored on failure: lines moved before the failing one keep their new ends, and
        // Parts then holds only the parts before that line, with no remainder.
        return Rebuild(0, true);
    }

    /// <summary>يحرّك مقبضاً ثمّ يزيح الطرف غير المقفل على الحدّ حتى تعود المساحة إلى هدفها.</summary>
    public bool Drag(int line, AdjustRole role, int index, Vector3d to, double snap = 0)
    {
        // The elapsed time is recorded in finally, so LastMs is set even when DragCore throws.
        Stopwatch sw = Stopwatch.StartNew();
        try { return DragCore(line, role, index, new Vector3d(to.X, to.Y, 0), snap); }
        finally { LastMs = sw.Elapsed.TotalMilliseconds; }
    }

    private bool DragCore(int line, AdjustRole role, int index, Vector3d to, double snap)
    {
        Fail = null;
        if (line < 0 || line >= Lines.Count) return Reject(StringTable.GetCachedString12420());
        var l = Lines[line];
        // Snapshot of every line, so any later failure puts all lines back as they were.
        var snap0 = Lines.Select(x => x.Clone()).ToList();
        // history can be shorter than the line index when an earlier checked rebuild stopped at a
        // failure. A full unchecked rebuild regrows it.
        if (history.Count <= line) Rebuild();
        var ring = history[line];

        // Dragging an end snaps it onto the ring, with optional vertex snapping. The opposite end
        // then becomes the one solved for area, so both ends must be unlocked.
        if (role is AdjustRole.Entry or AdjustRole.Exit)
        {
            if (role == AdjustRole.Entry ? l.EntryLocked : l.ExitLocked) return Reject(StringTable.GetCachedString12421());
            var other = role == AdjustRole.Exit ? AdjustRole.Entry : AdjustRole.Exit;
            if (other == AdjustRole.Exit ? l.ExitLocked : l.EntryLocked) return Reject(StringTable.GetCachedString12422());

            var @new = ring.NearestPoint(to, snap);
            if (role == AdjustRole.Entry) l.Entry = @new.Point; else l.Exit = @new.Point;
            role = other;
        }
        else if (role == AdjustRole.Break)
        {
            // A break moves freely, without snapping, and breaks are re-sorted along Entry to
            // Exit. Exit is solved unless it is locked, then Entry. With both ends locked there is
            // nothing to solve, so the edit is undone.
            if (index < 0 || index >= l.Breaks.Count) return Reject(StringTable.GetCachedString12423());
            if (l.BreakLocked[index]) return Reject(StringTable.GetCachedString12424());
            l.Breaks[index] = to;
            SortBreaks(l);
            // الطرف الذي يُحلّ: المخرج إن لم يُقفل، وإلّا المدخل.
            role = l.ExitLocked ? l.EntryLocked ? AdjustRole.Break : AdjustRole.Entry : AdjustRole.Exit;
            if (role == AdjustRole.Break) return Restore(snap0, StringTable.GetCachedString12425());
        }
        else return Reject(StringTable.GetCachedString12426());

        // Move solves the chosen end on this line's ring. The checked rebuild from this line then
        // re-solves later lines whose rings shifted. Either failure restores the snapshot.
        if (!Move(line, role, out string why)) return Restore(snap0, why);
        if (!Rebuild(line, true)) return Restore(snap0, Fail ?? StringTable.GetCachedString12427());
        return true;
    }

    /// <summary>يضيف نقطة كسر في أقرب قطعة من خطّ ثمّ يعيد حلّ المساحة.</summary>
    public bool AddBreak(Vector3d at, int? onLine = null)
    {
        // Searches the chain segments of every line, or only line onLine, for the one nearest the
        // point. The first minimum found wins ties.
        Fail = null;
        at = new Vector3d(at.X, at.Y, 0);
        var best = (Line: -1, Segment: 0, Distance: double.MaxValue);
        for (int i = 0; i < Lines.Count; i++)
        {
            if (onLine is { } only && only != i) continue;
            var chain = Lines[i].Chain();
            for (int s = 0; s < chain.Count - 1; s++)
            {
                double d = PointSegmentDistance(at, chain[s], chain[s + 1]);
                if (d < best.Distance) best = (i, s, d);
            }
        }
        // Reached when there are no lines or onLine matches none.
        if (best.Line < 0) return Reject(StringTable.GetCachedString12428());

        var snap0 = Lines.Select(x => x.Clone()).ToList();
        var l = Lines[best.Line];
        // Inserting at Breaks index s places the point between chain points s and s + 1, provided
        // Chain lists Entry, the breaks and then Exit, the order AcceptCut builds.
        l.Breaks.Insert(best.Segment, at);
        l.BreakLocked.Insert(best.Segment, false);
        // The same end choice as in DragCore: Exit if unlocked, otherwise Entry, otherwise nothing
        // can be solved.
        var role = l.ExitLocked ? l.EntryLocked ? AdjustRole.Break : AdjustRole.Entry : AdjustRole.Exit;
        if (role == AdjustRole.Break) return Restore(snap0, StringTable.GetCachedString12429());
        if (!Move(best.Line, role, out string why)) return Restore(snap0, why);
        if (!Rebuild(best.Line, true)) return Restore(snap0, Fail ?? StringTable.GetCachedString12427());
        return true;
    }

    /// <summary>يحذف نقطة كسر ثمّ يعيد حلّ المساحة.</summary>
    public bool RemoveBreak(int line, int index)
    {
        Fail = null;
        if (line < 0 || line >= Lines.Count || index < 0 || index >= Lines[line].Breaks.Count)
            return Reject(StringTable.GetCachedString12423());

        var snap0 = Lines.Select(x => x.Clone()).ToList();
        var l = Lines[line];
        l.Breaks.RemoveAt(index);
        l.BreakLocked.RemoveAt(index);
        var role = l.ExitLocked ? l.EntryLocked ? AdjustRole.Break : AdjustRole.Entry : AdjustRole.Exit;
        // With both ends locked, Move is skipped. The checked rebuild then fails for this line
        // unless it is still within tolerance, and the removal is undone.
        if (role != AdjustRole.Break && !Move(line, role, out string why)) return Restore(snap0, why);
        if (!Rebuild(line, true)) return Restore(snap0, Fail ?? StringTable.GetCachedString12427());
        return true;
    }

    /// <summary>يقفل كل مقبض يقع على نقطة ثابتة أو يفتح الكلّ.</summary>
    public void LockAll(bool locked, IEnumerable<Vector3d> fixedPoints)
    {
        // With locked false every handle is unlocked. With locked true only handles within ten tol
        // of a fixed point are locked, and all others are unlocked. Nothing is rebuilt.
        var pts = fixedPoints.Select(p => new Vector3d(p.X, p.Y, 0)).ToList();
        bool IsLocked(Vector3d p) => pts.Any(f => Vector3d.Distance(f, p) <= tol * 10);

        foreach (var l in Lines)
        {
            l.EntryLocked = locked && IsLocked(l.Entry);
            l.ExitLocked = locked && IsLocked(l.Exit);
            for (int i = 0; i < l.Breaks.Count; i++)
                l.BreakLocked[i] = locked && IsLocked(l.Breaks[i]);
        }
    }

    /// <summary>نقطة على الحدّ على بعد <paramref name="meters"/> من <paramref name="vertex"/> باتجاه الطرف الأقرب.</summary>
    public Vector3d AlongFrom(int line, AdjustRole role, Vector3d vertex, double meters)
    {
        // Both the vertex and the line's chosen end are projected onto the line's ring. The step
        // goes along whichever direction reaches that end by the shorter arc. Example: ring length
        // 100, vertex at arc 10, end at arc 30. The forward distance 20 is at most 80, so 5 m with
        // mpu 1 lands at arc 15.
        var ring = history[Math.Clamp(line, 0, history.Count - 1)];
        var l = Lines[Math.Clamp(line, 0, Lines.Count - 1)];
        var from = ring.NearestPoint(new Vector3d(vertex.X, vertex.Y, 0), 0);
        var anchor = ring.NearestPoint(role == AdjustRole.Entry ? l.Entry : l.Exit, 0);
        double d = ring.ArcLength(from, anchor);
        int dir = d <= ring.Length - d ? 1 : -1;
        // Metres become drawing units by dividing by MetersPerUnit, and LocateArc wraps the
        // position around the ring.
        return ring.LocateArc(ring.ArcPosition(from) + dir * meters / MetersPerUnit).Point;
    }

    /// <summary>
    /// Records the reason without touching any line or part.
    /// </summary>
    private bool Reject(string why) { Fail = why; return false; }
    private bool Restore(List<AdjustLine> snap, string why)
    {
        // Puts the snapshot back and rebuilds from scratch without checking. Fail is assigned
        // after Rebuild, so it ends up holding the given reason.
        Lines.Clear(); Lines.AddRange(snap);
        Rebuild(); Fail = why; return false;
    }

    private bool Rebuild(int line = 0, bool check = false)
    {
        // line may equal Lines.Count, which rebuilds only parts and areas from the existing rings.
        line = Math.Clamp(line, 0, Lines.Count);
        // The first call seeds history with the boundary, records its total area, and forces the
        // rebuild to start from the first line.
        if (history.Count == 0) { history.Add(new(Boundary)); TotalM2 = area(Boundary); line = 0; }
        // Rings up to and including history[line] do not depend on this line or later ones, so
        // only the rings after it are dropped.
        if (history.Count > line + 1) history.RemoveRange(line + 1, history.Count - line - 1);
        // If an earlier stopped rebuild left fewer rings, the rebuild resumes from the last ring
        // available.
        line = Math.Min(line, history.Count - 1);
        bool ok = true;
        for (int j = line; j < Lines.Count; j++)
        {
            var ring = history[j]; var l = Lines[j];
            // Re-projects both ends, because an earlier line's change may have reshaped this ring.
            l.Entry = ring.NearestPoint(l.Entry, 0).Point;
            l.Exit = ring.NearestPoint(l.Exit, 0).Point;
            // Only checked rebuilds re-solve, and a line counts as on target within half of eps.
            if (check && Math.Abs(Achieved(ring, l) - l.TargetM2) > eps * .5)
            {
                var drove = l.ExitLocked ? l.EntryLocked ? AdjustRole.Break : AdjustRole.Entry : AdjustRole.Exit;
                // Default reason, kept when both ends are locked, because the short-circuit then
                // skips Move's out assignment.
                var why = StringTable.GetCachedString12430();
                if (drove == AdjustRole.Break || !Move(j, drove, out why))
                {
                    // The message includes the 1-based line number and the reason. The loop stops
                    // without adding a ring for this line or any later one.
                    Fail = $"{StringTable.GetCachedString12431()}{j + 1}{StringTable.GetCachedString12432()}{why}";
                    ok = false; break;
                }
            }
            var split = ring.SplitRing(ring.NearestPoint(l.Entry, 0), ring.NearestPoint(l.Exit, 0), l.Breaks);
            // The half not kept as the parcel becomes the ring for the next line.
            history.Add(new(l.PartIsA ? split.Second : split.First));
        }
        Parts.Clear();
        Areas.Clear();
        // Parts are produced only for lines that have a following ring. After a stopped rebuild
        // they cover just the lines before the failure.
        for (int i = 0; i < Lines.Count && i + 1 < history.Count; i++)
        {
            var r = history[i];
            var l = Lines[i];
            var split = r.SplitRing(r.NearestPoint(l.Entry, 0), r.NearestPoint(l.Exit, 0), l.Breaks);
            var part = l.PartIsA ? split.First : split.Second;
            Parts.Add(part);
            Areas.Add(area(part));
        }
        // The remainder is added only when every line produced its ring.
        if (history.Count == Lines.Count + 1)
        {
            Parts.Add(history[^1].Points);
            Areas.Add(area(history[^1].Points));
        }
        return ok;
    }

    /// <summary>
    /// Measured area of the half this line keeps, using the same split as Rebuild.
    /// </summary>
    private double Achieved(RingMeasure ring, AdjustLine l)
    {
        var split = ring.SplitRing(ring.NearestPoint(l.Entry, 0), ring.NearestPoint(l.Exit, 0), l.Breaks);
        return area(l.PartIsA ? split.First : split.Second);
    }

    /// <summary>يزيح الطرف <paramref name="role"/> على الحدّ حتى تبلغ القطعة هدفها، بدءاً من أضلاع موضعه الحالي.</summary>
    private bool Move(int line, AdjustRole role, out string why)
    {
        // The end not being moved stays pinned, and the search begins from the edge holding the
        // moving end's current position.
        var ring = history[line];
        var l = Lines[line];
        why = string.Empty;
        int n = ring.Count;

        var pinned = ring.NearestPoint(role == AdjustRole.Exit ? l.Entry : l.Exit, 0);
        var anchor = ring.NearestPoint(role == AdjustRole.Exit ? l.Exit : l.Entry, 0);
        double total = area(ring.Points);
        // نسبة المساحة المستوية إلى مساحة الدالة، فالبحث الأوّليّ يجري على المساحة المستوية.
        double nf = total > 0 ? Math.Abs(ring.PlaneArea) / total : 1;
        double need = l.TargetM2 * nf;
        // The target must be positive and below the ring's area minus eps. For example, with a
        // total of 100 and eps 1, a target of 99.5 is refused.
        if (l.TargetM2 <= 0 || l.TargetM2 >= total - eps)
        {
            why = $"{StringTable.GetCachedString12351()}{GeoDivision.FormatHa(l.TargetM2)}{StringTable.GetCachedString12433()}{GeoDivision.FormatHa(total)}{StringTable.GetString1126()}";
            return false;
        }

        // Edges are tried outward from the anchor edge, alternating forward and backward. The
        // tried set stops an edge reached from both sides from being tried twice, and edges no
        // longer than tol are skipped.
        var tried = new HashSet<int>();
        for (int o = 0; o < n; o++)
            foreach (int edge in o == 0 ? new[] { anchor.Edge } : new[] { (anchor.Edge + o) % n, (anchor.Edge - o + n) % n })
            {
                if (!tried.Add(edge) || ring.EdgeLength(edge) <= tol) continue;
                // On the pinned end's own edge the range is split around the pinned fraction, with
                // a 1e-9 gap, so the moving end can never land on the pinned one.
                var halves = edge == pinned.Edge
                    ? new (double lo, double hi)[] { (0, Math.Max(0, pinned.Fraction - 1e-9)), (Math.Min(1, pinned.Fraction + 1e-9), 1) }
                    : new (double lo, double hi)[] { (0, 1) };
                foreach (var (lo, hi) in halves)
                {
                    if (hi - lo <= 1e-12) continue;
                    // Uses the cheap plane area to test whether the target lies between the two
                    // ends of the range. A range whose ends differ from need in the same nonzero
                    // sign cannot hold a root and is skipped.
                    double flo = PlaneShare(Walk(edge, lo)) - need;
                    double fhi = PlaneShare(Walk(edge, hi)) - need;
                    if (Math.Sign(flo) == Math.Sign(fhi) && flo != 0) continue;
                    // Linear interpolation of the root. Example: flo = -20 and fhi = 30 over [0,
                    // 1] give a seed of 0.4.
                    double seed = flo == fhi ? lo : lo + (hi - lo) * flo / (flo - fhi);
                    // The first root that AcceptCut approves wins, so edges nearer the current
                    // position are preferred. A rejected root moves the search on to the next
                    // range.
                    if (Solve(edge, lo, hi, ref seed) is { } hit && AcceptCut(ring, Ends(hit), l.Breaks))
                    {
                        if (role == AdjustRole.Exit) l.Exit = hit.Point;
                        else l.Entry = hit.Point;
                        return true;
                    }
                }
            }
        // Reached when no edge range yields an accepted root.
        why = StringTable.GetCachedString12434();
        return false;

        EdgeLocation Walk(int e, double t) => ring.PointAt(e, t);

        // الطرفان مرتّبان من المدخل إلى المخرج.
        (EdgeLocation First, EdgeLocation Second) Ends(EdgeLocation moved)
            => role == AdjustRole.Exit ? (pinned, moved) : (moved, pinned);

        // PartArea is the plane area of the first half, from entry along the ring to exit. The
        // second half is the ring's plane area minus it.
        double PlaneShare(EdgeLocation moved)
        {
            var (first, second) = Ends(moved);
            double part = ring.PartArea(first, second, l.Breaks);
            return l.PartIsA ? part : ring.PlaneArea - part;
        }

        // Full split measured by the area function, so that Solve converges on the same measure
        // Rebuild checks.
        double MeasuredArea(EdgeLocation moved)
        {
            var (first, second) = Ends(moved);
            var (a, b) = ring.SplitRing(first, second, l.Breaks);
            return area(l.PartIsA ? a : b);
        }

        // طريقة القاطع بدءاً من التقدير الخطّيّ، داخل [lo, hi].
        EdgeLocation? Solve(int e, double lo, double hi, ref double start)
        {
            // Secant iteration on the edge fraction t, using measured area. It accepts immediately
            // within a twentieth of eps.
            double t = Math.Clamp(start, lo, hi);
            double f = MeasuredArea(Walk(e, t)) - l.TargetM2;
            if (Math.Abs(f) <= eps * .05) return Walk(e, t);

            double scale = ring.EdgeLength(e) * MetersPerUnit;
            // A first step of about one centimetre along the edge: 0.01 m divided by the edge
            // length in metres. For example, a 50 m edge gives 0.0002. The step is capped by the
            // range width.
            double step = Math.Min(hi - lo, Math.Max(1e-9, .01 / Math.Max(scale, 1e-9)));
            // Steps forward unless that would pass hi, then steps backward.
            double t1 = Math.Clamp(t + (t + step <= hi ? step : -step), lo, hi);
            double f1 = MeasuredArea(Walk(e, t1)) - l.TargetM2;
            for (int i = 0; i < 8; i++)
            {
                // Stops after eight secant steps, on convergence, or when f1 equals f, which would
                // make the secant divide by zero.
                if (Math.Abs(f1) <= eps * .05 || f1 == f) break;
                double t2 = Math.Clamp(t1 - f1 * (t1 - t) / (f1 - f), lo, hi);
                (t, f) = (t1, f1);
                (t1, f1) = (t2, MeasuredArea(Walk(e, t2)) - l.TargetM2);
            }
            // The final result is accepted within half of eps, the same tolerance Rebuild checks.
            // Otherwise null lets Move try other ranges.
            return Math.Abs(f1) <= eps * .5 ? Walk(e, t1) : null;
        }
    }

    /// <summary>الخطّ سلسلة من المدخل عبر نقاط الكسر إلى المخرج: داخل الحدّ، لا يقطعه، ولا يمسّ العوائق.</summary>
    private bool AcceptCut(RingMeasure ring, (EdgeLocation First, EdgeLocation Second) ends, IReadOnlyList<Vector3d> breaks)
    {
        // Builds the cut from entry through the breaks to exit.
        var chain = new List<Vector3d> { ends.First.Point };
        chain.AddRange(breaks);
        chain.Add(ends.Second.Point);
        // Ends that coincide with no breaks between them would cut nothing.
        if (Vector3d.Distance(ends.First.Point, ends.Second.Point) <= tol && breaks.Count == 0) return false;
        // Each break must lie inside the ring and more than tol away from every ring edge.
        foreach (var p in breaks)
            if (!ring.IsInside(p) || ring.DistanceToEdges(p) <= tol) return false;
        for (int i = 0; i < chain.Count - 1; i++)
        {
            var a = chain[i]; var b = chain[i + 1];
            // Each segment must have length, its midpoint must be inside the ring, and it must
            // cross no ring edge except at the line's own two ends.
            if (Vector3d.Distance(a, b) <= tol) return false;
            if (!ring.IsInside((a + b) * .5)) return false;
            for (int j = 0; j < ring.Count; j++)
                if (SegmentCrosses(a, b, ring.Points[j], ring.Points[(j + 1) % ring.Count], ends.First.Point, ends.Second.Point)) return false;
            foreach (var other in obstacles)
            {
                // A segment is refused if its midpoint or either end lies inside an obstacle, or
                // if it touches any obstacle edge.
                if (Contains(other, (a + b) * .5) || Contains(other, a) || Contains(other, b)) return false;
                for (int j = 0; j < other.Count; j++)
                    if (SegmentsIntersect(a, b, other[j], other[(j + 1) % other.Count])) return false;
            }
        }
        return true;
    }

    /// <summary>يقطع الضلعُ الحدَّ في غير طرفَي الخطّ؛ التراكب على الضلع قطعٌ.</summary>
    private bool SegmentCrosses(Vector3d a1, Vector3d a2, Vector3d b1, Vector3d b2,
                                Vector3d ignore1, Vector3d ignore2)
    {
        // Ring edges that the segment does not touch at all are skipped.
        if (!SegmentsIntersect(a1, a2, b1, b2)) return false;
        var d = a2 - a1;
        var e = b2 - b1;
        double den = d.X * e.Y - d.Y * e.X;
        // Nearly parallel, relative to the product of the two lengths. A midpoint within tol of
        // the ring edge means the segment overlaps it, which counts as a crossing. Otherwise
        // collinear contact is allowed only at the line's own ends.
        if (Math.Abs(den) <= 1e-12 * d.Length * e.Length)
        {
            if (PointSegmentDistance((a1 + a2) * .5, b1, b2) <= tol) return true;
            return !NearIgnored(a1) && !NearIgnored(a2);
        }
        // s is the intersection parameter along a1 to a2. A crossing within tol of either end of
        // the cut line is ignored, since those points sit on the ring by design.
        double s = ((b1.X - a1.X) * e.Y - (b1.Y - a1.Y) * e.X) / den;
        var x = a1 + d * s;
        return Vector3d.Distance(x, ignore1) > tol && Vector3d.Distance(x, ignore2) > tol;

        bool NearIgnored(Vector3d p) => Vector3d.Distance(p, ignore1) <= tol || Vector3d.Distance(p, ignore2) <= tol;
    }

    /// <summary>
    /// Orders breaks by their projection onto the Entry to Exit direction and keeps each lock flag
    /// paired with its point. Example: Entry (0,0), Exit (10,0), breaks (7,3) and (2,-1) project to
    /// 0.7 and 0.2, so they become (2,-1), (7,3). Fewer than two breaks, or coinciding ends, leave
    /// the order unchanged.
    /// </summary>
    private static void SortBreaks(AdjustLine l)
    {
        if (l.Breaks.Count < 2) return;
        var d = l.Exit - l.Entry;
        double len = d.LengthSquared;
        if (len < 1e-20) return;
        var pairs = l.Breaks.Select((p, i) => (along: Vector3d.Dot(p - l.Entry, d) / len, p, locked: l.BreakLocked[i]))
                            .OrderBy(x => x.along).ToList();
        l.Breaks.Clear(); l.BreakLocked.Clear();
        l.Breaks.AddRange(pairs.Select(x => x.p));
        l.BreakLocked.AddRange(pairs.Select(x => x.locked));
    }

    /// <summary>مساحة مضلّع بالتوقيع (+ موجب/– سالب).</summary>
    public static double SignedArea(IReadOnlyList<Vector3d> ring)
    {
        // Shoelace sum. Example: the square (0,0), (1,0), (1,1), (0,1) sums to 2 and returns 1.
        // Counter-clockwise rings are positive.
        double s = 0;
        for (int i = 0; i < ring.Count; i++)
        {
            var a = ring[i]; var b = ring[(i + 1) % ring.Count];
            s += a.X * b.Y - b.X * a.Y;
        }
        return s / 2;
    }

    private static List<Vector3d> CounterClockwise(List<Vector3d> ring)
    {
        // Reverses the given list in place and returns that same list.
        if (SignedArea(ring) < 0) ring.Reverse();
        return ring;
    }

    private static List<Vector3d> Dedupe(List<Vector3d> ring, double tolerance)
    {
        // Drops each point within tolerance of the last kept point, then drops trailing points
        // that close back onto the first. Example with tolerance 0.001: (0,0), (0,0.0005), (1,0),
        // (1,1), (0,0) becomes (0,0), (1,0), (1,1).
        var result = new List<Vector3d>(ring.Count);
        foreach (var p in ring)
            if (result.Count == 0 || Vector3d.Distance(result[^1], p) > tolerance) result.Add(p);
        while (result.Count > 1 && Vector3d.Distance(result[0], result[^1]) <= tolerance)
            result.RemoveAt(result.Count - 1);
        return result;
    }

    private static bool Contains(IReadOnlyList<Vector3d> ring, Vector3d p)
    {
        bool inside = false;
        // Even-odd ray casting. The strict Y test skips horizontal edges, so the division never
        // has a zero denominator.
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
        {
            var a = ring[i]; var b = ring[j];
            if (a.Y > p.Y != b.Y > p.Y && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                inside = !inside;
        }
        return inside;
    }

    private static double PointSegmentDistance(Vector3d p, Vector3d a, Vector3d b)
    {
        var d = b - a;
        double len = d.LengthSquared;
        // Clamped projection onto the segment. A zero-length segment measures the distance to a.
        double t = len <= 0 ? 0 : Math.Clamp(Vector3d.Dot(p - a, d) / len, 0, 1);
        return Vector3d.Distance(p, a + d * t);
    }

    private static bool SegmentsIntersect(Vector3d a1, Vector3d a2, Vector3d b1, Vector3d b2)
    {
        // Proper crossings need strict opposite signs on both segments. Touching and collinear
        // overlap are caught by exact zero orientations combined with the inclusive box test.
        double d1 = Orientation(b1, b2, a1), d2 = Orientation(b1, b2, a2), d3 = Orientation(a1, a2, b1), d4 = Orientation(a1, a2, b2);
        if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0))) return true;
        if (d1 == 0 && IsWithinBox(b1, b2, a1)) return true;
        if (d2 == 0 && IsWithinBox(b1, b2, a2)) return true;
        if (d3 == 0 && IsWithinBox(a1, a2, b1)) return true;
        return d4 == 0 && IsWithinBox(a1, a2, b2);
    }

    /// <summary>
    /// An instance method only because it reads tol.
    /// </summary>
    private List<Vector3d> Normalize(IReadOnlyList<Vector3d> ring)
        => CounterClockwise(Dedupe(ring.Select(p => new Vector3d(p.X, p.Y, 0)).ToList(), tol));

    /// <summary>
    /// Twice the signed triangle area: positive when c lies left of a to b.
    /// </summary>
    internal static double Orientation(Vector3d a, Vector3d b, Vector3d c) => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
    internal static bool IsWithinBox(Vector3d a, Vector3d b, Vector3d c)
        => Math.Min(a.X, b.X) <= c.X && c.X <= Math.Max(a.X, b.X) && Math.Min(a.Y, b.Y) <= c.Y && c.Y <= Math.Max(a.Y, b.Y);

    /// <summary>موضع على الحدّ: رقم الضلع ونسبة المسافة عليه والنقطة.</summary>
    private readonly record struct EdgeLocation(int Edge, double Fraction, Vector3d Point);

    /// <summary>حلقة مع مجاميع تراكمية للأطوال وحاصل الضرب المتقاطع.</summary>
    private sealed class RingMeasure
    {
        /// <summary>
        /// crossSums[i] and lengths[i] total the first i edges, so slot n holds the full ring.
        /// Points is kept as the given list, so changing that list later would leave these sums
        /// stale.
        /// </summary>
        private readonly double[] crossSums;
        private readonly double[] lengths;

        public RingMeasure(List<Vector3d> points)
        {
            Points = points;
            int n = points.Count;
            crossSums = new double[n + 1];
            lengths = new double[n + 1];
            for (int i = 0; i < n; i++)
            {
                var a = points[i]; var b = points[(i + 1) % n];
                crossSums[i + 1] = crossSums[i] + (a.X * b.Y - b.X * a.Y);
                lengths[i + 1] = lengths[i] + Vector3d.Distance(a, b);
            }
            PlaneArea = crossSums[n] / 2;
            Length = lengths[n];
        }

        public List<Vector3d> Points { get; }
        public int Count => Points.Count;
        public double PlaneArea { get; }
        public double Length { get; }

        /// <summary>
        /// Difference of prefix lengths: the length of the edge from vertex edge to the next
        /// vertex.
        /// </summary>
        public double EdgeLength(int edge) => lengths[edge + 1] - lengths[edge];

        /// <summary>
        /// t is the fraction from Points[edge] toward the next vertex.
        /// </summary>
        public EdgeLocation PointAt(int edge, double t)
        {
            var a = Points[edge]; var b = Points[(edge + 1) % Count];
            return new(edge, t, a + (b - a) * t);
        }

        /// <summary>
        /// Distance from vertex 0, walking forward, to the location.
        /// </summary>
        public double ArcPosition(EdgeLocation p) => lengths[p.Edge] + EdgeLength(p.Edge) * p.Fraction;

        /// <summary>
        /// Forward distance, wrapped. Example: with Length 100, walking from 90 to 10 gives -80 +
        /// 100 = 20.
        /// </summary>
        public double ArcLength(EdgeLocation from, EdgeLocation to)
        {
            double walk = ArcPosition(to) - ArcPosition(from);
            return walk < 0 ? walk + Length : walk;
        }

        /// <summary>
        /// Wraps s into [0, Length) and finds the edge by binary search over the prefix lengths.
        /// Example: with lengths [0, 3, 7, 12] and s = 5, the search misses, the complement gives
        /// edge 1, and the fraction is (5 - 3) / 4 = 0.5.
        /// </summary>
        public EdgeLocation LocateArc(double s)
        {
            s %= Length;
            if (s < 0) s += Length;
            int edge = Array.BinarySearch(lengths, s);
            if (edge < 0) edge = ~edge - 1;
            edge = Math.Clamp(edge, 0, Count - 1);
            double len = EdgeLength(edge);
            return PointAt(edge, len <= 0 ? 0 : (s - lengths[edge]) / len);
        }

        /// <summary>
        /// Projects onto every edge and keeps the first closest point. A projection at t = 1 is
        /// stored as the next edge at fraction 0, so each vertex has one form.
        /// </summary>
        public EdgeLocation NearestPoint(Vector3d p, double snap)
        {
            EdgeLocation best = default;
            double bestDist = double.MaxValue;
            for (int k = 0; k < Count; k++)
            {
                var a = Points[k]; var b = Points[(k + 1) % Count];
                var d = b - a; double d2 = d.LengthSquared;
                double t = d2 <= 0 ? 0 : Math.Clamp(Vector3d.Dot(p - a, d) / d2, 0, 1);
                var q = a + d * t;
                double dist = Vector3d.Distance(p, q);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = t >= 1 ? new((k + 1) % Count, 0, b) : new(k, t, q);
                }
            }
            // With snapping, the first vertex that lies within snap of the projected point and
            // within twice snap of the raw point is returned instead.
            if (snap > 0)
            {
                for (int k = 0; k < Count; k++)
                    if (Vector3d.Distance(Points[k], best.Point) <= snap && Vector3d.Distance(Points[k], p) <= snap * 2)
                        return new(k, 0, Points[k]);
            }
            return best;
        }

        public double DistanceToEdges(Vector3d p)
        {
            double m = double.MaxValue;
            for (int i = 0; i < Count; i++)
                m = Math.Min(m, CutAdjuster.PointSegmentDistance(p, Points[i], Points[(i + 1) % Count]));
            return m;
        }

        public bool IsInside(Vector3d p) => CutAdjuster.Contains(Points, p);

        /// <summary>
        /// Returns the first vertex after from and how many vertices a forward walk passes before
        /// reaching to's edge. Example: with Count 4, from on edge 1 and to on edge 3, this gives
        /// start 2 and 2 steps. A to at or behind from on the same edge walks the full loop.
        /// </summary>
        private (int Start, int Steps) VerticesBetween(EdgeLocation from, EdgeLocation to)
        {
            int steps;
            if (to.Edge == from.Edge && to.Fraction > from.Fraction) steps = 0;
            else
            {
                steps = (to.Edge - from.Edge + Count) % Count;
                if (steps == 0) steps = Count;
            }
            return ((from.Edge + 1) % Count, steps);
        }

        /// <summary>
        /// Sums the cross terms of count consecutive edges from vertex start, wrapping. Example:
        /// with n = 4, start 3 and count 2, this covers edges 3 and 0.
        /// </summary>
        private double CrossSum(int start, int count)
        {
            int n = Count;
            if (count <= 0) return 0;
            if (start + count > n) return crossSums[n] - crossSums[start] + crossSums[start + count - n];
            return crossSums[start + count] - crossSums[start];
        }

        /// <summary>المساحة المستوية للقطعة من <paramref name="from"/> على الحدّ إلى <paramref name="to"/> ثمّ عائدةً عبر نقاط الكسر.</summary>
        public double PartArea(EdgeLocation from, EdgeLocation to, IReadOnlyList<Vector3d> breaks)
        {
            // Shoelace over the same outline SplitRing builds as its first list: from, the passed
            // vertices, to, then the breaks in reverse back to from.
            var (start, steps) = VerticesBetween(from, to);
            double sum;
            // With no vertex between the two locations they lie on one edge, so the part runs
            // straight from one to the other and then back through the breaks.
            if (steps == 0) sum = Cross2D(from.Point, to.Point);
            else
            {
                int last = (start + steps - 1) % Count;
                // The steps - 1 whole edges between the passed vertices come from prefix sums.
                // Only the partial edges at each end are computed directly.
                sum = Cross2D(from.Point, Points[start]) + CrossSum(start, steps - 1) + Cross2D(Points[last], to.Point);
            }
            var q = to.Point;
            for (int k = breaks.Count - 1; k >= 0; k--) { sum += Cross2D(q, breaks[k]); q = breaks[k]; }
            sum += Cross2D(q, from.Point);
            return sum / 2;
        }

        public (List<Vector3d> First, List<Vector3d> Second) SplitRing(EdgeLocation from, EdgeLocation to, IReadOnlyList<Vector3d> breaks)
        {
            // A tiny tolerance, so only coincident points are merged, such as an end lying exactly
            // on a vertex.
            double tiny = Math.Max(1e-9, Length * 1e-12);
            var first = new List<Vector3d> { from.Point };
            var (start, steps) = VerticesBetween(from, to);
            for (int k = 0; k < steps; k++) first.Add(Points[(start + k) % Count]);
            first.Add(to.Point);
            // The first part returns to from through the breaks in reverse order.
            for (int k = breaks.Count - 1; k >= 0; k--) first.Add(breaks[k]);

            // The second part walks forward from to back to from, then runs through the breaks in
            // order. Both parts share the cut chain.
            var second = new List<Vector3d> { to.Point };
            (start, steps) = VerticesBetween(to, from);
            for (int k = 0; k < steps; k++) second.Add(Points[(start + k) % Count]);
            second.Add(from.Point);
            second.AddRange(breaks);
            return (CutAdjuster.Dedupe(first, tiny), CutAdjuster.Dedupe(second, tiny));
        }

        internal static double Cross2D(Vector3d a, Vector3d b) => a.X * b.Y - b.X * a.Y;
    }
}
