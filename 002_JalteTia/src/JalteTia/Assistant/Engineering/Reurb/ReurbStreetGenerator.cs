/*
 * Builds street-area polygons inside a nucleus from the street axes drawn in a document. Snapshot
 * reads the document into an immutable Input: the nucleus, obstacle outlines, the axes and, when a
 * search is asked for, labels, hints and names. Compute derives a Plan from that Input by pure
 * geometry: open space is the nucleus minus the obstacles, axes of different keys meet at
 * junctions that get corner pieces, and the remaining open polygons are shared out among the axes.
 * Apply writes the plan in a transaction and passes the vias to ReurbStreetOrganizer.Organize.
 * Follow and Refresh rerun Generate after edits; a thread-static flag and a per-transaction table
 * stop them from reacting to the generator's own writes, and slow documents are marked stale
 * instead of being regenerated.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;

using Localization;

using NetTopologySuite.Geometries;
using NetTopologySuite.Geometries.Prepared;
using NetTopologySuite.Operation.Buffer;
using NetTopologySuite.Operation.Distance;
using NetTopologySuite.Operation.Overlay;
using NetTopologySuite.Triangulate;

using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Editor.Lots;

using Point = NetTopologySuite.Geometries.Point;
using Polygon = NetTopologySuite.Geometries.Polygon;

namespace JalteTia.Assistant.Engineering.Reurb;

public static class ReurbStreetGenerator
{
    /// <summary>
    /// In meters, divided by the units scale before use: the farthest a loose axis end may be
    /// extended to reach a neighbouring axis, and the length of the probe in FollowDistance.
    /// </summary>
    public const double EndSnap = 15.0;
    /// <summary>
    /// Densify tolerance for lot and area outlines; the nucleus outline uses 0.01 instead.
    /// </summary>
    public const double ArcSag = 0.001;
    /// <summary>
    /// In square meters; Voids skips open polygons smaller than this.
    /// </summary>
    public const double MinVoidArea = 1.0;

    /// <summary>
    /// Set while Refresh runs Generate, so that Follow or Refresh, called again on the same thread
    /// by the generator's own edits, returns at once instead of nesting.
    /// </summary>
    [ThreadStatic] private static bool generating;

    /// <summary>
    /// Culture from the string table, used by VoidText to format coordinates.
    /// </summary>
    private static readonly CultureInfo culture = CultureInfo.GetCultureInfo(StringTable.CultureName());

    /// <summary>
    /// Only the presence of a document key matters here: Refresh adds it when it defers
    /// regeneration, Apply removes it, and IsStale reads it.
    /// </summary>
    private static readonly ConditionalWeakTable<Document, object> stale = new();

    /// <summary>
    /// Transactions that Apply has written into; Follow ignores them so the generator's own changes
    /// don't start another run. The stored value is only a non-null marker.
    /// </summary>
    private static readonly ConditionalWeakTable<Transaction, object> pending = new();

    /// <summary>
    /// Duration in seconds of the last timed Generate for each document, read by IsTooSlowToFollow.
    /// </summary>
    private static readonly ConditionalWeakTable<Document, TimingRecord> gauge = new();

    private sealed class TimingRecord
    {
        public double elapsedSeconds;
    }

    /// <summary>
    /// Seconds; once a measured run takes longer than this, automatic following is deferred.
    /// </summary>
    public const double FollowBudget = 0.75;

    /// <summary>
    /// True when any polyline carries area app data whose text contains the generated marker.
    /// Follow requires this, so following starts only after streets have been generated at least
    /// once.
    /// </summary>
    public static bool HasGenerated(Document d) =>
        d.ModelSpace.Entities.OfType<Polyline>().Any(P => P.GetAppData(StringTable.AreaAppId()) is string s && s.Contains(StringTable.GeneratedMarker(),
            StringComparison.Ordinal));

    /// <summary>
    /// Returns null with problem set when the nucleus outline is missing, when no usable axis
    /// exists and search is None, or when search is All and there are no lots. Obstacles are every
    /// lot plus only the non-generated areas, so streets generated earlier become open space again
    /// and can be redrawn.
    /// </summary>
    public static Input? Snapshot(Document d, out string problem, Search search = Search.None)
    {
        problem = "";
        ReurbContext C = ReurbContext.Of(d);
        LotOutline? nucleus = C.NucleusOutline;
        if (nucleus == null)
        {
            problem = StringTable.NucleusMissing();
            return null;
        }
        // Axes with fewer than two points or zero length are dropped here and never reach Compute.
        var spine = ReurbAxes.All(d).Where(Ax => Ax.Points.Count >= 2 && Ax.Length > 0).ToList();
        // With Missing or All an empty axis list is accepted, because the finder may supply the
        // axes.
        if (spine.Count == 0 && search == Search.None)
            { problem = StringTable.NoAxes(); return null; }
        if (C.Lots.Count == 0 && search == Search.All)
            { problem = StringTable.FollowNeedsLots(); return null; }

        var obstacles = new List<Geometry>();

        foreach (ReurbLot s in C.Lots)
        {
            LotOutline? o = C.Outline(s);
            if (o != null) obstacles.Add(GeometryOps.Valid(GeometryOps.Polygon(o.Densify(ArcSag), null)));
        }

        foreach (ReurbArea m in C.Areas.Where(Ar => !Ar.Data.Generated))
        {
            LotOutline? o = C.Outline(m);
            if (o != null) obstacles.Add(GeometryOps.Valid(GeometryOps.Polygon(o.Densify(ArcSag), null)));
        }

        var nc = C.Nucleus ?? new ReurbNucleus();
        double scale = C.MetersPerUnit;
        // The nucleus is densified with a tolerance of 0.01 rather than ArcSag.
        Geometry nu = GeometryOps.Valid(GeometryOps.Polygon(nucleus.Densify(0.01), null));
        List<Geometry> ob = obstacles;
        var axes = new List<ReurbStreetGenerator.AxisInput>();
        axes.AddRange(spine.Select(Ax => new ReurbStreetGenerator.AxisInput(Ax.Key, Ax.Data, Ax.Points)));
        // Reach falls back to 30 m when the nucleus has no positive StreetReach; a missing nucleus
        // record is replaced by a default ReurbNucleus.
        var i = new ReurbStreetGenerator.Input(scale, nu, ob, axes,
            nc.StreetReach > 0 ? nc.StreetReach : 30.0, nc.GapTolerance);
        // Without a search, Labels, Hints and Names keep their empty defaults.
        if (search == Search.None) return i;

        var discovered = spine.Select(Ax => Ax.Key).ToHashSet(StringComparer.Ordinal);
        var hints = new List<ReurbStreetFinder.Hint>();
        // Hints are generated street areas, crossings excluded, whose key matches no current axis.
        // Each is passed to the finder with its polygon and a fresh copy of its naming fields.
        foreach (ReurbArea Ar in C.Areas.Where(Ar => Ar.IsStreet && !Ar.IsCrossing && Ar.Data.Generated && !discovered.Contains(ReurbStreets.Key(Ar))))
        {
            LotOutline? o = C.Outline(Ar);
            if (o != null) hints.Add(new ReurbStreetFinder.Hint(GeometryOps.Valid(GeometryOps.Polygon(o.Densify(ArcSag), null)),
                new ReurbAxisData
                {
                    Name = Ar.Data.Name.Trim(), StreetKind = Ar.Data.StreetKind, Code = Ar.Data.Code,
                    Roadway = Ar.Data.Roadway, District = Ar.Data.District
                }));
        }

        // Known names are the axis names plus the trimmed names of all non-crossing street areas.
        // Empty names are dropped, and case-insensitive duplicates keep the first spelling met.
        List<string> names = spine.Select(Ax => Ax.Name)
            .Concat(C.Areas.Where(Ar => Ar.IsStreet && !Ar.IsCrossing).Select(Ar => Ar.Data.Name.Trim()))
            .Where(N => N.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        return i with { Search = search, Labels = Labels(d), Hints = hints, Names = names };
    }

    /// <summary>
    /// Collects Text and MText whose value passes LotStreets.IsStreetName, on layers that are on
    /// and not frozen, skipping entities tagged with the label-block app id. Each label position is
    /// moved along its rotation by 0.3 × height × character count, a rough middle of the text.
    /// Example: height 2 and "RUA A" (5 characters) shift the point by 3 units. MText, and Text
    /// placed by its alignment point, get height 0, so their point is not moved.
    /// </summary>
    private static List<ReurbStreetFinder.Label> Labels(Document k)
    {
        var rs = new List<ReurbStreetFinder.Label>();
        foreach (Entity E in k.ModelSpace.Entities)
        {
            if (!E.Layer.IsOn || E.Layer.IsFrozen || E.GetAppData(StringTable.LabelBlockAppId()) != null) continue;

            (string txt, Vector3d At, double rot, double h) =
                E is JalteTia.Core.Entities.Text T && LotStreets.IsStreetName(T.Value)
                    ? (T.Value, T.UsesAlignmentPoint ? T.AlignmentPoint : T.InsertPoint, T.Rotation,
                        T.UsesAlignmentPoint ? 0.0 : T.Height)
                    : E is MText M && LotStreets.IsStreetName(M.PlainText)
                        ? (M.PlainText, M.InsertPoint, M.Rotation, 0.0)
                        : (string.Empty, Vector3d.Zero, 0.0, 0.0);
            if (txt.Length == 0) continue;

            // Splitting on null separators splits on any whitespace, so "Rua   das\tFlores"
            // becomes "Rua das Flores".
            string s = string.Join(' ', txt.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
            if (s.Length == 0) continue;

            double span = 0.3 * h * s.Length;
            rs.Add(new ReurbStreetFinder.Label(s,
                new Vector3d(At.X + Math.Cos(rot) * span, At.Y + Math.Sin(rot) * span, 0), rot));
        }
        return rs;
    }

    /// <summary>
    /// Open space: the union of the nucleus minus the union of the obstacles, or just the nucleus
    /// when there are no obstacles.
    /// </summary>
    private static Geometry Leave(ReurbStreetOrganizer.GeometryOps C, Geometry nu, IReadOnlyList<Geometry> ob)
    {
        Geometry whole = C.UnionSingle(nu);
        return ob.Count == 0 ? whole : C.OverlayGeometries(whole, C.UnionGeometries(ob), SpatialFunction.Difference);
    }

    /// <summary>
    /// Corta as faixas do recinto que têm menos de <paramref name="w"/> de largo: o que era recinto sozinho, mas não chega para uma via
    /// correr por dentro dele entre os dois lados.
    /// </summary>
    private static Geometry Comporta(ReurbStreetOrganizer.GeometryOps C, Geometry rc, double w, double e)
    {
        // Erosion by w/2 followed by dilation by w/2, with mitre joins, keeps the parts at least w
        // wide; the difference from rc gives the narrow strips. A strip is removed only when half
        // its perimeter is at least e and its boundary touching the wide part (buffered by 2% of
        // w) is at most max(3w, 15% of its perimeter). Example: w = 4 and a 20 × 2 strip attached
        // by its short end give a half-perimeter of 22 and about 2 of touching boundary, within
        // 12, so the strip is cut. When no strip qualifies, rc is returned unchanged.
        if (w <= 0 || rc.IsEmpty) return rc;
        var mite = new BufferParameters
        {
            JoinStyle = NetTopologySuite.Operation.Buffer.JoinStyle.Mitre, MitreLimit = 5, QuadrantSegments = 2
        };
        Geometry ok = rc.Buffer(-w / 2, mite).Buffer(w / 2, mite);
        Geometry corte = C.OverlayGeometries(rc, ok, SpatialFunction.Difference);

        Geometry toca = ok.Buffer(w * 0.02);
        var aprovados = ReurbStreetOrganizer.PolygonsOf(corte).Where(P => P.Length / 2 >= e && P.Boundary.Intersection(toca).Length <= Math.Max(3 * w, P.Length * 0.15)).Cast<Geometry>().ToList();
        return aprovados.Count == 0 ? rc : C.OverlayGeometries(rc, C.UnionGeometries(aprovados), SpatialFunction.Difference);
    }

    /// <summary>Toma o desenho como está e deriva o traçado que falta.</summary>
    public static Plan Compute(Input input, IProgress<double>? progress = null, CancellationToken cancel = default)
    {
        // Geometry is in drawing units and the Input distances are in meters, so each is divided
        // by MetersPerUnit. Example: at 0.5 m per unit, snap 0.02 m becomes 0.04 units and minArea
        // 0.005 m² becomes 0.02 square units.
        double scale = input.MetersPerUnit;
        var C = new ReurbStreetOrganizer.GeometryOps(1e-07 / scale);
        double snap = 0.02 / scale;
        double reach = input.Reach / scale;
        double minArea = 0.005 / (scale * scale);
        var notes = new List<string>();
        var vias = new Dictionary<string, (Geometry, ReurbAreaData)>(StringComparer.Ordinal);

        // The gap tolerance sets the minimum width, and strips with a half-perimeter under 1 m are
        // kept.
        Geometry open = Comporta(C, Leave(C, input.Nucleus, input.Obstacles), input.GapTolerance / scale, 1.0 / scale);
        progress?.Report(0.25);
        cancel.ThrowIfCancellationRequested();

        // Returns with no vias; Found stays empty because the search has not run yet.
        if (open.IsEmpty) { notes.Add(StringTable.NothingOpen()); return new Plan(vias, notes); }

        // Manual axes are always kept. An auto axis with at least two points survives only when at
        // least half its length lies in the open space.
        var spine = input.Axes.Where(a =>
        {
            if (!a.Data.Auto || a.Points.Count < 2) return true;
            LineString x = GeometryOps.Line(a.Points);
            return x.Intersection(open).Length >= 0.5 * x.Length;
        }).ToList();

        IReadOnlyList<ReurbStreetFinder.Street> found = [];
        if (input.Search != Search.None)
        {
            // With Missing the finder is limited to hinted streets. Each street it finds becomes
            // an axis keyed from its name and 0UL, joining the same grouping as the drawn axes.
            found = ReurbStreetFinder.Find(new ReurbStreetFinder.Request(open, C.UnionSingle(input.Nucleus), input.Obstacles, scale, input.Reach,
                input.Labels, input.Hints, [.. spine.Select(a => a.Points)], input.Names)
            {
                OnlyHinted = input.Search == Search.Missing
            }, cancel);
            spine.AddRange(found.Select(s => new AxisInput(ReurbStreets.Key(s.Data.Name, 0UL), s.Data, s.Points)));
            progress?.Report(0.30);
        }

        if (spine.Count == 0)
            { notes.Add(StringTable.NoAxesLeft()); return new Plan(vias, notes); }

        // Each StreetLine gets its own copy of the points, because FindJunctions extends line ends
        // in place.
        var traced = spine.Select(a => new StreetLine(a, a.Points.ToList())).ToList();
        List<StreetNode> junctions = FindJunctions(traced, open, snap, scale);
        progress?.Report(0.35);

        MultiLineString axisLines = GeometryOps.Factory.CreateMultiLineString(traced.Select(X => X.Geometry).ToArray());
        // Only open polygons within snap of some axis become street zone; open space away from all
        // axes is left out.
        List<Polygon> zones = ReurbStreetOrganizer.PolygonsOf(open)
            .Where(P => P.EnvelopeInternal.Intersects(axisLines.EnvelopeInternal) && P.Distance(axisLines) <= snap).ToList();
        if (zones.Count == 0)
            { notes.Add(StringTable.NoStreetArea()); return new Plan(vias, notes) { Found = found }; }
        Geometry streetZone = zones.Count == 1 ? zones[0] : GeometryOps.Factory.CreateMultiPolygon(zones.ToArray());

        var corners = new List<(Geometry piece, HashSet<string> keys)>();
        foreach (StreetNode node in junctions)
        {
            cancel.ThrowIfCancellationRequested();
            Geometry? piece = CornerPiece(C, node, streetZone, reach, scale);
            // Corner pieces of 0.5 m² or less are discarded. A kept piece remembers the keys of
            // every line at its node.
            if (piece != null && piece.Area > 0.5 / (scale * scale))
                corners.Add((piece, node.Lines.Select(l => l.Key).ToHashSet()));
        }
        progress?.Report(0.55);

        Geometry rest = corners.Count == 0
            ? streetZone
            : C.OverlayGeometries(streetZone, C.UnionGeometries(corners.Select(c => c.piece)), SpatialFunction.Difference);
        // Built after FindJunctions, so each key's lines include the extensions added to reach a
        // neighbouring axis.
        Dictionary<string, Geometry> lineSets = traced.GroupBy(l => l.Key)
            .ToDictionary(g => g.Key, g => (Geometry)GeometryOps.Factory.CreateMultiLineString(g.Select(l => l.Geometry).ToArray()), StringComparer.Ordinal);
        var viaCache = new Dictionary<string, Geometry>(StringComparer.Ordinal);
        // 5 m in drawing units: the extra length added beyond an axis tip when a via is buffered.
        double endClearance = 5.0 / scale;
        var grouped = new Dictionary<string, List<Geometry>>(StringComparer.Ordinal);

        // Quanto a via ainda corre dentro do recinto para lá da ponta do eixo, mais a folga do remate
        double FollowDistance(Vector3d from, Vector3d dir)
        {
            // Probes up to EndSnap along dir, keeping only the zone pieces that start within snap
            // of the tip, and measures the farthest end. Example at 1 m per unit: zone running 8 m
            // past the tip gives 13; zone running the whole 15 m probe gives just the 5 m
            // clearance.
            double limit = EndSnap / scale;
            Geometry hit = GeometryOps.Line([from, from + dir * limit]).Intersection(streetZone);
            double far = 0;
            for (int h = 0; h < hit.NumGeometries; h++)
            {
                if (hit.GetGeometryN(h) is not LineString piece || piece.IsEmpty) continue;
                Coordinate[] cs = piece.Coordinates;
                double d0 = Distance2d(from, new Vector3d(cs[0].X, cs[0].Y, 0));
                double d1 = Distance2d(from, new Vector3d(cs[cs.Length - 1].X, cs[cs.Length - 1].Y, 0));
                if (Math.Min(d0, d1) <= snap) far = Math.Max(far, Math.Max(d0, d1));
            }
            return far >= limit - snap ? endClearance : far + endClearance;
        }

        // Cached per key. Each line of the key is extended at both ends by FollowDistance and
        // buffered by reach with flat caps, which bounds how far any area given to that key can
        // spread. A tip whose first two points coincide gets a zero direction and is not extended.
        Geometry ViaBuffer(string key)
        {
            if (viaCache.TryGetValue(key, out Geometry? cached)) return cached;
            var par = new BufferParameters { QuadrantSegments = 12, EndCapStyle = EndCapStyle.Flat };
            var pieces = new List<Geometry>();
            foreach (StreetLine line in traced.Where(t => t.Key == key))
            {
                List<Vector3d> pts = line.Points.ToList();
                Vector3d head = Unit(pts[0] - pts[1]);
                Vector3d tail = Unit(pts[pts.Count - 1] - pts[pts.Count - 2]);
                pts.Insert(0, pts[0] + head * FollowDistance(pts[0], head));
                pts.Add(pts[pts.Count - 1] + tail * FollowDistance(pts[pts.Count - 1], tail));
                pieces.Add(GeometryOps.Line(pts).Buffer(reach, par));
            }
            return viaCache[key] = pieces.Count == 1 ? pieces[0] : C.UnionGeometries(pieces);
        }

        // Clips a piece to the key's via buffer and drops it unless its area is above minArea; the
        // negated comparison also rejects a NaN area.
        void AddPiece(string key, Geometry part)
        {
            Geometry g = C.OverlayGeometries(part, ViaBuffer(key), SpatialFunction.Intersection);
            if (g.IsEmpty || !(g.Area > minArea)) return;
            if (!grouped.TryGetValue(key, out List<Geometry>? list)) grouped[key] = list = [];
            list.Add(g);
        }

        List<Polygon> remnants = ReurbStreetOrganizer.PolygonsOf(rest).Where(P => P.Area > minArea).ToList();
        for (int i = 0; i < remnants.Count; i++)
        {
            cancel.ThrowIfCancellationRequested();
            Polygon poly = remnants[i];
            IPreparedGeometry prepared = PreparedGeometryFactory.Prepare(poly);
            // A key counts as touching only when its lines run more than 0.05 m inside the
            // polygon; a mere point contact does not count.
            List<string> touching = lineSets
                .Where(kv => kv.Value.EnvelopeInternal.Intersects(poly.EnvelopeInternal) && prepared.Intersects(kv.Value)
                    && kv.Value.Intersection(poly).Length > 0.05 / scale)
                .Select(kv => kv.Key).ToList();
            // One touching key takes the whole polygon, none hands it to the nearest key if that
            // key lies within reach, and several split it by nearest axis.
            if (touching.Count == 1)
                AddPiece(touching[0], poly);
            else if (touching.Count == 0)
            {
                // lineSets is not empty here, because spine had at least one axis.
                KeyValuePair<string, Geometry> nearest = lineSets.MinBy(kv => kv.Value.Distance(poly));
                if (nearest.Value.Distance(poly) <= reach) AddPiece(nearest.Key, poly);
            }
            else
            {
                foreach ((string key, Geometry part) in SplitByNearest(C, poly, touching.ToDictionary(t => t, t => lineSets[t]), scale))
                    AddPiece(key, part);
            }
            // Progress moves from 0.55 to 0.90 over the remnants.
            progress?.Report(0.55 + 0.35 * (i + 1) / remnants.Count);
        }

        // A corner piece is added to every street at its node, so streets that meet there share it
        // before the organizer runs.
        foreach ((Geometry piece, HashSet<string> keys) in corners)
        {
            foreach (string key in keys)
            {
                if (!grouped.TryGetValue(key, out List<Geometry>? list)) grouped[key] = list = [];
                list.Add(piece);
            }
        }

        // One via per key. The name used in notes falls back to the unnamed text, while the stored
        // Name stays the trimmed first name even when empty.
        foreach (IGrouping<string, AxisInput> group in spine.GroupBy(a => a.Key))
        {
            cancel.ThrowIfCancellationRequested();
            AxisInput first = group.First();
            string name = first.Data.Name.Trim().Length > 0 ? first.Data.Name.Trim() : StringTable.UnnamedStreet();
            if (!grouped.TryGetValue(group.Key, out List<Geometry>? parts))
            {
                notes.Add(name + StringTable.StreetWithoutArea());
                continue;
            }
            Geometry merged = C.UnionGeometries(parts);
            // After the union, only pieces above minArea that lie within snap of the key's own
            // lines are kept; pieces cut off from the axis are dropped.
            List<Geometry> kept = ReurbStreetOrganizer.PolygonsOf(merged)
                .Where(P => P.Area > minArea && P.Distance(lineSets[group.Key]) <= snap).Cast<Geometry>().ToList();
            if (kept.Count == 0)
            {
                notes.Add(name + StringTable.StreetWithoutArea());
                continue;
            }
            var data = new ReurbAreaData
            {
                Kind = StringTable.StreetAreaKind(),
                Name = first.Data.Name.Trim(),
                StreetKind = group.Select(a => a.Data.StreetKind).FirstOrDefault(v => !string.IsNullOrEmpty(v)),
                Code = group.Select(a => a.Data.Code).FirstOrDefault(v => !string.IsNullOrEmpty(v)),
                Roadway = group.Select(a => a.Data.Roadway).FirstOrDefault(v => v.HasValue && v.GetValueOrDefault() > 0),
                District = group.Select(a => a.Data.District).FirstOrDefault(v => !string.IsNullOrEmpty(v)),
                Drawing = StringTable.GeneratedDrawing()
            };
            vias[group.Key] = (kept.Count == 1 ? kept[0] : C.UnionGeometries(kept), data);
        }

        progress?.Report(1.0);
        return new Plan(vias, notes) { Found = found };
    }

    /// <summary>
    /// Planar distance: Z is ignored here, as in Dot2d, Unit and Rotate.
    /// </summary>
    private static double Distance2d(Vector3d a, Vector3d b) =>
        Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    private static double Dot2d(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y;

    /// <summary>
    /// Vectors shorter than 1e-12 give the zero vector, so callers get no direction instead of a
    /// division by zero.
    /// </summary>
    private static Vector3d Unit(Vector3d v)
    {
        double l = Math.Sqrt(Dot2d(v, v));
        return l < 1e-12 ? Vector3d.Zero : new Vector3d(v.X / l, v.Y / l, 0);
    }

    /// <summary>
    /// Turns v counterclockwise by angle radians in the XY plane.
    /// </summary>
    private static Vector3d Rotate(Vector3d v, double angle) =>
        new(v.X * Math.Cos(angle) - v.Y * Math.Sin(angle), v.X * Math.Sin(angle) + v.Y * Math.Cos(angle), 0);

    // Ponto da polilinha mais perto de p: a distância ao longo dela, o ponto e a distância até p
    private static (double station, Vector3d point, double distance) Project(IReadOnlyList<Vector3d> pts, Vector3d p)
    {
        // Zero-length segments are skipped, and on equal distances the earlier segment wins.
        // Example: for (0,0),(10,0),(10,10) and p = (12,5), the foot is (10,5) with station 15 and
        // distance 2.
        var best = (station: 0.0, point: pts[0], distance: double.MaxValue);
        double run = 0;
        for (int i = 0; i + 1 < pts.Count; i++)
        {
            Vector3d a = pts[i], b = pts[i + 1];
            double len = Distance2d(a, b);
            if (len > 1e-12)
            {
                double t = Math.Clamp(Dot2d(p - a, b - a) / (len * len), 0, 1);
                Vector3d foot = a + (b - a) * t;
                double dist = Distance2d(p, foot);
                if (dist < best.distance) best = (run + t * len, foot, dist);
            }
            run += len;
        }
        return best;
    }

    /// <summary>
    /// Stations beyond the end give the last point, and negative stations give the first point,
    /// because the offset is clamped at zero.
    /// </summary>
    private static Vector3d PointAt(IReadOnlyList<Vector3d> pts, double station)
    {
        double run = 0;
        for (int i = 0; i + 1 < pts.Count; i++)
        {
            double len = Distance2d(pts[i], pts[i + 1]);
            if (station <= run + len && len > 1e-12)
                return pts[i] + (pts[i + 1] - pts[i]) * (Math.Max(0, station - run) / len);
            run += len;
        }
        return pts[pts.Count - 1];
    }

    // Os cruzamentos entre eixos de vias diferentes, e as pontas soltas que se prolongam até ao eixo vizinho
    private static List<StreetNode> FindJunctions(List<StreetLine> lines, Geometry open, double snap, double scale)
    {
        // Intersections closer than 2 m to an existing node join that node, the first match found.
        // An overlap between two lines uses its centroid as the node position.
        var nodes = new List<StreetNode>();
        double nodeTolerance = 2.0 / scale;

        StreetNode NodeAt(Vector3d p)
        {
            StreetNode? found = nodes.FirstOrDefault(x => Distance2d(x.At, p) <= nodeTolerance);
            if (found == null) nodes.Add(found = new StreetNode(p));
            return found;
        }

        for (int i = 0; i < lines.Count; i++)
        {
            for (int j = i + 1; j < lines.Count; j++)
            {
                if (lines[i].Key == lines[j].Key || !lines[i].Geometry.EnvelopeInternal.Intersects(lines[j].Geometry.EnvelopeInternal)) continue;
                Geometry cross = lines[i].Geometry.Intersection(lines[j].Geometry);
                for (int h = 0; h < cross.NumGeometries; h++)
                {
                    Geometry g = cross.GetGeometryN(h);
                    if (g.IsEmpty) continue;
                    Coordinate c = g is Point P ? P.Coordinate : g.Centroid.Coordinate;
                    StreetNode node = NodeAt(new Vector3d(c.X, c.Y, 0));
                    node.Lines.Add(lines[i]);
                    node.Lines.Add(lines[j]);
                }
            }
        }

        // The second pass extends loose ends. An end that already sits at a node of its own line
        // is skipped. Otherwise the nearest line of another key within EndSnap is found, and a
        // line already extended earlier in this loop can be the target.
        double endSnap = EndSnap / scale;
        Geometry area = open.Buffer(snap);
        foreach (StreetLine line in lines)
        {
            foreach (bool atStart in new[] { true, false })
            {
                List<Vector3d> pts = line.Points;
                Vector3d end = atStart ? pts[0] : pts[pts.Count - 1];
                if (nodes.Exists(n => n.Lines.Contains(line) && Distance2d(n.At, end) <= nodeTolerance)) continue;

                (StreetLine? other, Vector3d at, double dist) best = (null, end, endSnap);
                foreach (StreetLine candidate in lines)
                {
                    if (candidate.Key == line.Key) continue;
                    (_, Vector3d p, double d) = Project(candidate.Points, end);
                    if (d < best.dist) best = (candidate, p, d);
                }
                // An end already lying on the other line (distance under 1e-9) is left as it is.
                if (best.other == null || best.dist < 1e-09) continue;

                Vector3d dir = Unit(atStart ? pts[0] - pts[Math.Min(1, pts.Count - 1)] : pts[pts.Count - 1] - pts[Math.Max(0, pts.Count - 2)]);
                // The extension must head within about 75.5° of the end's own direction (dot
                // product at least 0.25) and stay inside the open space buffered by snap.
                if (Dot2d(dir, Unit(best.at - end)) < 0.25 || !area.Covers(GeometryOps.Line([end, best.at]))) continue;

                // Changes the line's point list in place, so the line geometry must be rebuilt
                // next. Later ends and every step after this see the longer line.
                if (atStart) pts.Insert(0, best.at);
                else pts.Add(best.at);
                line.Geometry = GeometryOps.Line(pts);
                StreetNode node = NodeAt(best.at);
                node.Lines.Add(line);
                node.Lines.Add(best.other);
            }
        }
        return nodes;
    }

    // A peça de esquina de um cruzamento: os cantos dos lotes entre ramos vizinhos fecham o polígono
    private static Geometry? CornerPiece(ReurbStreetOrganizer.GeometryOps C, StreetNode node, Geometry zone, double reach, double scale)
    {
        // Branch directions are sampled 6 m each way from the node along each line; a direction
        // within 10° of one already kept is merged. Fewer than three directions give null, so a
        // single bend gets no corner piece, a T gives three directions and an X four.
        Vector3d q = node.At;
        var dirs = new List<Vector3d>();
        double step = 6.0 / scale;
        foreach (StreetLine line in node.Lines)
        {
            double station = Project(line.Points, q).station;
            foreach (double offset in new[] { step, -step })
            {
                Vector3d p = PointAt(line.Points, station + offset);
                if (Distance2d(p, q) > 0.5 / scale)
                {
                    Vector3d dir = Unit(p - q);
                    if (!dirs.Exists(v => Dot2d(v, dir) > Math.Cos(0.17453292519943295))) dirs.Add(dir);
                }
            }
        }
        if (dirs.Count < 3) return null;

        // Directions are sorted by angle, so each one and the next bound one counterclockwise gap
        // between neighbouring branches.
        dirs = dirs.OrderBy(v => Math.Atan2(v.Y, v.X)).ToList();
        double radius = reach * 1.5;
        Point anchor = GeometryOps.Point(q);
        int count = dirs.Count;
        var hits = new Vector3d?[count];
        var angles = new double[count];
        for (int i = 0; i < count; i++)
        {
            Vector3d a = dirs[i], b = dirs[(i + 1) % count];
            double angle = Math.Atan2(a.X * b.Y - a.Y * b.X, Dot2d(a, b));
            if (angle <= 0) angle += 6.283185307179586;
            angles[i] = angle;
            // Gaps wider than 150° (5π/6) get no hit here and are closed in the second pass.
            if (angle > 2.6179938779914944) continue;

            // The wedge is inset from both branch rays by the smaller of 2° and an eighth of the
            // gap. The point of the wedge outside the zone that lies nearest the node (a lot
            // corner) is the hit, kept only within reach.
            double inset = Math.Min(0.03490658503988659, angle / 8);
            Polygon wedge = GeometryOps.Polygon([q, q + Rotate(a, inset) * radius, q + Rotate(a, angle / 2) * radius, q + Rotate(a, angle - inset) * radius], null);
            Geometry outside = C.OverlayGeometries(wedge, zone, SpatialFunction.Difference);
            if (outside.IsEmpty || outside.Area <= 0) continue;
            Coordinate c = DistanceOp.NearestPoints(outside, anchor)[0];
            var hit = new Vector3d(c.X, c.Y, 0);
            if (Distance2d(hit, q) <= reach) hits[i] = hit;
        }

        var ring = new List<Vector3d>();
        for (int i = 0; i < count; i++)
        {
            if (hits[i] is Vector3d hit)
            {
                ring.Add(hit);
                continue;
            }
            // A wide gap is closed only when both neighbouring gaps produced hits; otherwise the
            // ring skips it.
            if (angles[i] <= 2.6179938779914944) continue;
            if (hits[(i + count - 1) % count] is not Vector3d before || hits[(i + 1) % count] is not Vector3d after) continue;

            Vector3d bisector = Rotate(dirs[i], angles[i] / 2);
            Geometry free = GeometryOps.Line([q, q + bisector * radius]).Difference(zone);
            // Depth is where the bisector ray first leaves the zone, capped at reach; a ray that
            // stays in the zone uses reach.
            double depth = Math.Min(free.IsEmpty ? reach : free.Distance(anchor), reach);
            double pad = 0.05 / scale;
            // Each neighbouring hit keeps its sideways offset but moves along the bisector to
            // depth + pad from the node: the dot product cancels the hit's own projection on the
            // bisector.
            ring.Add(before + bisector * (depth + Dot2d(q - before, bisector) + pad));
            ring.Add(after + bisector * (depth + Dot2d(q - after, bisector) + pad));
        }
        if (ring.Count < 3) return null;

        Geometry shape = GeometryOps.Valid(GeometryOps.Polygon(ring, null));
        Polygon? best = ReurbStreetOrganizer.PolygonsOf(C.OverlayGeometries(shape, zone, SpatialFunction.Intersection))
            .MinBy(P => P.Distance(anchor));
        // Of the ring clipped to the zone, only the polygon nearest the node is used, and only
        // when it lies within 1 m of the node.
        return best != null && best.Distance(anchor) <= 1.0 / scale ? best : null;
    }

    // Reparte um bocado de recinto entre as vias que o tocam, pela via mais próxima (diagrama de Voronoi sobre os eixos)
    private static List<(string key, Geometry part)> SplitByNearest(ReurbStreetOrganizer.GeometryOps C, Geometry poly,
        Dictionary<string, Geometry> sets, double scale)
    {
        // Sites are sampled every 0.5 m along each key's lines, inside the polygon envelope
        // expanded by max(width, height) + 10 m. A duplicate coordinate keeps the first key it was
        // given.
        double spacing = 0.5 / scale;
        Envelope env = poly.EnvelopeInternal.Copy();
        env.ExpandBy(Math.Max(env.Width, env.Height) + 10.0 / scale);

        var sites = new Dictionary<Coordinate, string>();
        foreach ((string key, Geometry geo) in sets)
        {
            for (int g = 0; g < geo.NumGeometries; g++)
            {
                Coordinate[] cs = geo.GetGeometryN(g).Coordinates;
                for (int i = 0; i + 1 < cs.Length; i++)
                {
                    double len = cs[i].Distance(cs[i + 1]);
                    for (int steps = Math.Max(1, (int)Math.Ceiling(len / spacing)), s = 0; s <= steps; s++)
                    {
                        double t = (double)s / steps;
                        var c = new Coordinate(cs[i].X + (cs[i + 1].X - cs[i].X) * t, cs[i].Y + (cs[i + 1].Y - cs[i].Y) * t);
                        if (env.Contains(c)) sites.TryAdd(c, key);
                    }
                }
            }
        }

        var result = new List<(string key, Geometry part)>();
        // With a single site its key takes the whole polygon; with none the list stays empty and
        // nothing of the polygon is assigned.
        if (sites.Count < 2)
        {
            if (sites.Count == 1) result.Add((sites.Values.First(), poly));
            return result;
        }

        var builder = new VoronoiDiagramBuilder { ClipEnvelope = env };
        builder.SetSites(sites.Keys.ToList());
        GeometryCollection cells = builder.GetDiagram(GeometryOps.Factory);

        var byKey = new Dictionary<string, List<Geometry>>(StringComparer.Ordinal);
        for (int i = 0; i < cells.NumGeometries; i++)
        {
            Geometry cell = cells.GetGeometryN(i);
            // Cells are matched back to their key through the site coordinate held in UserData,
            // and cells whose envelope misses the polygon are ignored.
            if (cell.UserData is Coordinate site && sites.TryGetValue(site, out string? owner) && cell.EnvelopeInternal.Intersects(poly.EnvelopeInternal))
            {
                if (!byKey.TryGetValue(owner, out List<Geometry>? list)) byKey[owner] = list = [];
                list.Add(cell);
            }
        }

        Geometry left = poly;
        // Keys are taken in ordinal order, skipping the first. Each takes its cells' share of what
        // remains, and the first key then gets the whole remainder, including any slivers no cell
        // covered. Example: with keys A and B, B gets the polygon ∩ cells(B) and A gets the rest.
        foreach ((string key, List<Geometry> cellsOfKey) in byKey.OrderBy(kv => kv.Key, StringComparer.Ordinal).Skip(1))
        {
            Geometry part = C.OverlayGeometries(left, C.UnionGeometries(cellsOfKey), SpatialFunction.Intersection);
            if (part.IsEmpty || !(part.Area > 0)) continue;
            result.Add((key, part));
            left = C.OverlayGeometries(left, part, SpatialFunction.Difference);
        }
        if (byKey.Count > 0 && !left.IsEmpty && left.Area > 0)
            result.Add((byKey.Keys.Order(StringComparer.Ordinal).First(), left));
        return result;
    }

    public static ReurbGenerateResult Apply(Document d, Transaction tr, Core.Text.ITextMeasurer measurer, Plan plan)
    {
        bool changed = false;
        double m = PaperUnits.MetersPerUnit(d);
        // Applying clears the stale mark and registers this transaction, so Follow will not react
        // to it.
        stale.Remove(d);
        pending.AddOrUpdate(tr, stale);

        foreach (ReurbStreetFinder.Street s in plan.Found)
        {
            // Axes found by the search are added with cloned data, so the plan's data is not
            // shared with the document.
            ReurbAxes.Add(d, tr, s.Points, s.Data.Clone());
            changed = true;
        }

        // Registered auto axes whose key got no via are erased.
        foreach (ReurbAxis axis in ReurbAxes.Registered(d).Where(Ax => Ax.Data.Auto && !plan.Vias.ContainsKey(Ax.Key)).ToList())
        {
            tr.Erase(axis.Entity, null);
            changed = true;
        }

        // Generated street areas without a via are erased. The others receive the plan's data but
        // keep their own SegmentName and Width, and are rewritten only when the serialized JSON
        // differs.
        foreach (ReurbArea area in ReurbStore.RawAreas(d).Where(Ar => Ar.IsStreet && Ar.Data.Generated).ToList())
        {
            if (area.IsCrossing) continue;
            string key = ReurbStreets.Key(area);
            if (!plan.Vias.TryGetValue(key, out (Geometry, ReurbAreaData) via))
            {
                tr.Erase(area.Polyline, null);
                changed = true;
                continue;
            }
            ReurbAreaData data = via.Item2.Clone();
            data.SegmentName = area.Data.SegmentName;
            data.Width = area.Data.Width;
            if (ReurbJson.Write(data) != ReurbJson.Write(area.Data))
            {
                ReurbStore.Write(tr, area.Polyline, data);
                changed = true;
            }
        }

        ReurbOrganizeResult? organized = null;
        // The non-short-circuit | evaluates both operands. When this run changed something but the
        // organizer changed nothing, labels and fronts are refreshed here directly.
        if (plan.Vias.Count > 0 | changed)
        {
            organized = ReurbStreetOrganizer.Organize(d, tr, measurer, null, plan.Vias);
            if (changed && !organized.Changed)
            {
                ReurbOps.RefreshLabels(d, tr, measurer, null, null, false);
                ReurbFrontAuto.Refresh(d, tr, measurer, null);
            }
            changed |= organized.Changed;
        }

        List<ReurbArea> generated = ReurbStore.RawAreas(d).Where(Ar => Ar.IsStreet && Ar.Data.Generated).ToList();
        // Total area of the generated street areas in square meters, from outlines densified at
        // 0.01; a polyline without an outline adds zero.
        double total = generated.Sum(Ar => LotOutline.FromPolyline(Ar.Polyline, 0.01)?.Area ?? 0) * m * m;
        List<string> notes = plan.Notes.Concat(organized?.Notes ?? Array.Empty<string>()).ToList();
        return new ReurbGenerateResult(plan.Vias.Count, generated.Count(Ar => !Ar.IsCrossing), total,
            Voids(ReurbContext.Of(d)), notes, changed, organized);
    }

    /// <summary>Toma o que o mapa tem e gera as vias que lhe faltam, numa transacção dada.</summary>
    public static ReurbGenerateResult Generate(Document d, Transaction tr, Core.Text.ITextMeasurer measurer,
        IProgress<double>? progress = null, CancellationToken cancel = default, Search search = Search.None)
    {
        // A failed snapshot returns a result with the problem as its only note and nothing
        // changed. The stopwatch covers Compute and Apply but not Snapshot, and no time is
        // recorded if either throws.
        Input? i = Snapshot(d, out string problem, search);
        if (i == null)
            return new ReurbGenerateResult(0, 0, 0, [], [problem], false, null);
        var x= new Stopwatch(); x.Start();
        ReurbGenerateResult r = Apply(d, tr, measurer, Compute(i, progress, cancel));
        Timed(d, x.Elapsed);
        return r;
    }

    /// <summary>
    /// Stores the duration that IsTooSlowToFollow compares with FollowBudget.
    /// </summary>
    public static void Timed(Document d, TimeSpan elapsed) => gauge.GetOrCreateValue(d).elapsedSeconds = elapsed.TotalSeconds;

    /// <summary>
    /// Unlike the open space used by Compute, every area is an obstacle here, generated ones
    /// included, and no narrow strips are cut. Pieces below MinVoidArea are skipped. A void is kept
    /// only when twice the radius returned by GeometryOps.Pole exceeds the gap tolerance, and the
    /// list is sorted largest first. Example: a gap of 0.5 m at 1 m per unit passes max(0.125,
    /// 0.01) as the Pole tolerance.
    /// </summary>
    public static List<ReurbVoid> Voids(ReurbContext c)
    {
        var voids = new List<ReurbVoid>();
        LotOutline? nucleus = c.NucleusOutline;
        if (nucleus == null) return voids;

        double m = c.MetersPerUnit;
        var ops = new ReurbStreetOrganizer.GeometryOps(1e-07 / m);
        var obstacles = new List<Geometry>();
        foreach (ReurbLot lot in c.Lots)
        {
            LotOutline? o = c.Outline(lot);
            if (o != null) obstacles.Add(GeometryOps.Valid(GeometryOps.Polygon(o.Densify(ArcSag), null)));
        }
        foreach (ReurbArea ar in c.Areas)
        {
            LotOutline? o = c.Outline(ar);
            if (o != null) obstacles.Add(GeometryOps.Valid(GeometryOps.Polygon(o.Densify(ArcSag), null)));
        }

        Geometry open = Leave(ops, GeometryOps.Valid(GeometryOps.Polygon(nucleus.Densify(0.01), null)), obstacles);
        double gap = (c.Nucleus ?? new ReurbNucleus()).GapTolerance / m;
        foreach (Polygon p in ReurbStreetOrganizer.PolygonsOf(open))
        {
            double size = p.Area * m * m;
            if (size < MinVoidArea) continue;
            (Vector3d at, double radius) = GeometryOps.Pole(p, Math.Max(gap / 4, 0.01 / m));
            if (radius * 2 <= gap) continue;
            voids.Add(new ReurbVoid(size, at, p));
        }
        return voids.OrderByDescending(v => v.Area).ToList();
    }

    /// <summary>
    /// Area, then X and Y converted to meters, formatted with the string-table coordinate format
    /// and the configured culture.
    /// </summary>
    public static string VoidText(ReurbContext c, ReurbVoid v) =>
        string.Create(culture,
            $"{StringTable.VoidTextStart()}{LotGeometry.SquareMeters(v.Area)}{StringTable.VoidTextAt()}{c.Meters(v.At.X).ToString(StringTable.CoordinateFormat(), culture)}{StringTable.CoordinateSeparator()}{c.Meters(v.At.Y).ToString(StringTable.CoordinateFormat(), culture)}{StringTable.VoidTextEnd()}");

    public static bool IsStale(Document d) => stale.TryGetValue(d, out _);

    /// <summary>
    /// Uses the last measured run when one exists. Before any run is timed, more than 400 lot
    /// polylines count as too slow.
    /// </summary>
    private static bool IsTooSlowToFollow(Document d)
    {
        if (!gauge.TryGetValue(d, out TimingRecord? timing))
            return d.ModelSpace.Entities.OfType<Polyline>().Count(P => LotRecord.Of(P) != null) > 400;
        return timing.elapsedSeconds > FollowBudget;
    }

    public static void Follow(Transaction tr, EditorSession s)
    {
        Document d = s.Document;
        // Nothing happens while generating, for a transaction Apply wrote into, when the
        // street-area layer is missing, when no street input was touched, or before anything has
        // been generated.
        if (generating || pending.TryGetValue(tr, out _) || d.Layers[ReurbStore.AreaLayerName(StringTable.StreetAreaKind())] == null
            || !TouchesStreetInputs(tr) || !HasGenerated(d))
            return;
        Refresh(tr, s);
    }

    public static void Refresh(Transaction tr, EditorSession s)
    {
        Document d = s.Document;
        if (generating) return;
        // When too slow, the document is marked stale and the deferral message printed once, until
        // Apply clears the mark.
        if (IsTooSlowToFollow(d))
        {
            if (!stale.TryGetValue(d, out _))
            {
                stale.Add(d, new object());
                s.Ui.WriteLine(StringTable.FollowDeferred());
            }
            return;
        }

        // The flag is reset in finally, so an exception from Generate does not leave following
        // switched off on this thread.
        generating = true;
        try
        {
            ReurbGenerateResult r = Generate(d, tr, s.TextMeasurer);
            if (r.Changed)
                s.Ui.WriteLine(StringTable.StreetsRegenerated()
                    + (r.Segments == 1 ? StringTable.OneSegment() : ReurbText.Number(r.Segments) + StringTable.SegmentsSuffix())
                    + StringTable.GetString205() + LotGeometry.SquareMeters(r.Area) + StringTable.GetString165());
        }
        finally
        {
            generating = false;
        }
    }

    // Se a transacção mexeu em algo de que o traçado depende: eixos, lotes, contornos ou áreas não geradas
    private static bool TouchesStreetInputs(Transaction tr)
    {
        // Triggers on lines with axis app data or on an axis layer, on lot, outline and axis
        // polylines, and on open polylines on an axis layer. The pre-edit state counts too, so
        // turning a lot, axis or non-generated area into something else triggers as well.
        // Generated areas alone never trigger, so Apply's own area writes are not counted.
        foreach (Entity e in tr.TouchedEntities.Concat(tr.AddedEntities))
        {
            if (e is JalteTia.Core.Entities.Line
                && (e.GetAppData(StringTable.AxisAppId()) != null || e.Layer.Name.Contains(StringTable.AxisLayerMarker(), StringComparison.OrdinalIgnoreCase)))
                return true;

            if (e is not Polyline p) continue;
            if (LotRecord.Of(p) != null || p.GetAppData(StringTable.OutlineAppId()) != null || p.GetAppData(StringTable.AxisAppId()) != null
                || !p.IsClosed && p.Layer.Name.Contains(StringTable.AxisLayerMarker(), StringComparison.OrdinalIgnoreCase))
                return true;

            if (tr.Before(p) is Polyline before)
            {
                if (LotRecord.Of(before) != null || before.GetAppData(StringTable.AxisAppId()) != null) return true;
                ReurbAreaData? old = ReurbJson.Parse<ReurbAreaData>(before.GetAppData(StringTable.AreaAppId()));
                if (old != null && !old.Generated) return true;
            }

            ReurbAreaData? now = ReurbJson.Parse<ReurbAreaData>(p.GetAppData(StringTable.AreaAppId()));
            if (now != null && !now.Generated) return true;
        }
        return false;
    }

    /// <summary>
    /// Axes sharing a Key are merged into one via.
    /// </summary>
    public sealed record AxisInput(string Key, ReurbAxisData Data, IReadOnlyList<Vector3d> Points);

    /// <summary>
    /// Nucleus and Obstacles are in drawing units; Reach and GapTolerance are in meters and are
    /// divided by MetersPerUnit in Compute.
    /// </summary>
    public sealed record Input(double MetersPerUnit, Geometry Nucleus, IReadOnlyList<Geometry> Obstacles,
        IReadOnlyList<AxisInput> Axes, double Reach, double GapTolerance)
    {
        public Search Search { get; init; }
        public IReadOnlyList<ReurbStreetFinder.Label> Labels { get; init; } = Array.Empty<ReurbStreetFinder.Label>();
        public IReadOnlyList<ReurbStreetFinder.Hint> Hints { get; init; } = Array.Empty<ReurbStreetFinder.Hint>();
        public IReadOnlyCollection<string> Names { get; init; } = Array.Empty<string>();
    }

    /// <summary>
    /// Vias are keyed by axis key. Found holds the streets discovered by the search, which Apply
    /// adds as axes.
    /// </summary>
    public sealed record Plan(IReadOnlyDictionary<string, (Geometry, ReurbAreaData)> Vias, IReadOnlyList<string> Notes)
    {
        public IReadOnlyList<ReurbStreetFinder.Street> Found { get; init; } = Array.Empty<ReurbStreetFinder.Street>();
    }

    /// <summary>
    /// Points is the list FindJunctions extends; Geometry must be rebuilt whenever Points changes,
    /// because the two are not linked.
    /// </summary>
    private sealed class StreetLine
    {
        public StreetLine(AxisInput input, List<Vector3d> points)
        {
            Input = input;
            Points = points;
            Geometry = GeometryOps.Line(points);
        }

        public AxisInput Input { get; }

        public List<Vector3d> Points { get; }

        public LineString Geometry { get; set; }

        public string Key => Input.Key;
    }

    /// <summary>
    /// Lines uses reference equality, so adding the same line twice keeps one entry while distinct
    /// lines of the same key stay separate.
    /// </summary>
    private sealed class StreetNode
    {
        public StreetNode(Vector3d at)
        {
            At = at;
        }

        public Vector3d At { get; }

        public HashSet<StreetLine> Lines { get; } = new(ReferenceEqualityComparer.Instance);
    }

    /// <summary>
    /// None uses only the drawn axes; Missing lets the finder add hinted streets only; All searches
    /// freely and requires lots.
    /// </summary>
    public enum Search
    {
        None = 0,
        Missing = 1,
        All = 2
    }
}
