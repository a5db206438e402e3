using System.Text.Json.Nodes;
using Localization;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Geo.Points;

namespace JalteTia.Assistant.Engineering;

/// <summary>Helpers of the boundary-completion assistant: locating the parcel perimeter, selecting
/// the points to classify and splitting the outline with bridges.</summary>
public static partial class GeoPerimeter
{
    /// <summary>
    /// Locates the parcel outline: among the closed polylines of the model space (largest area
    /// first), the one whose area matches one of <paramref name="sections"/>; otherwise the largest.
    /// Returns its vertices and the CRS tag read from its app data.
    /// </summary>
    private static (List<Vector3d> Outline, string CrsEnriched)? LocateOutline(Document document,
                                                                               List<List<Vector3d>> sections)
    {
        var polylines = document.ModelSpace.Entities.OfType<Polyline>()
                                .Where(p => p.IsClosed && p.Vertices.Count >= 3)
                                .Select(p => (Polyline: p, Area: PerimeterMath.Area(p.Vertices.Select(v => v.Location).ToList())))
                                .OrderByDescending(x => x.Area)
                                .ToList();
        // The list is sorted by descending area, so the first match is the largest polyline within
        // 2% of some section. The 1 floor gives small areas an absolute band: area 1000 allows
        // ±20, area 0.5 allows ±0.02.
        var match = polylines.FirstOrDefault(x => sections.Any(s => s.Count >= 3 &&
                                                   Math.Abs(PerimeterMath.Area(s) - x.Area) <=
                                                   0.02 * Math.Max(x.Area, 1)));
        // With no match, the largest closed polyline is used.
        if (match.Polyline == null) match = polylines.FirstOrDefault();
        var best = match;
        // A missing or zero-area outline yields null instead of a degenerate ring.
        if (best.Polyline == null || best.Area <= 0) return null;
        var crs = JsonNode.Parse(best.Polyline.GetAppData(StringTable.BLp()))?[StringTable.kh()]?.GetValue<string>()
                  ?? string.Empty;
        return ([.. best.Polyline.Vertices.Select(v => v.Location)], StringTable.BLQ() + crs);
    }

    /// <summary>Every document point inside the outline (tolerance included).</summary>
    private static List<GeoInsidePoint> InsidePoints(List<(Insert, SurveyPoint)> points,
                                                     IReadOnlyList<Vector3d> outline, double tolerance) =>
        points.Where(p => InsideOutline(p.Item1.InsertPoint.X, p.Item1.InsertPoint.Y, outline, tolerance))
              .Select(p => new GeoInsidePoint(p.Item2.Name, p.Item1.InsertPoint, !p.Item2.NotBoundary))
              .ToList();

    /// <summary>Whether every point of the analysis lies inside one of the rings (border and
    /// <paramref name="tolerance"/> included).</summary>
    private static bool AllWithinOutline(List<(Insert, SurveyPoint)> points,
                                         IReadOnlyList<IReadOnlyList<Vector3d>> sections, double tolerance) =>
        points.All(p => sections.Any(ring => InsideOutline(p.Item1.InsertPoint.X, p.Item1.InsertPoint.Y, ring, tolerance)));

    /// <summary>Moves the requested inside points into the proposal's outline, each one on its
    /// nearest side.</summary>
    private static GeoAutoProposal IncludeInOutline(Document document, GeoAutoProposal proposal,
                                                    IReadOnlyCollection<string> include, double tolerance)
    {
        if (include == null || include.Count <= 0) return proposal;
        var positions = proposal.Positions.ToList();
        var inside = proposal.Inside.ToList();
        foreach (var name in include)
        {
            // Names with no matching inside point are silently skipped.
            int index = inside.FindIndex(p => IdentificationMatches(p.Name, name));
            if (index >= 0)
            {
                // Each insertion works on the already-updated ring, so later points can land on
                // sides created by earlier ones.
                positions = InsertOnNearestSide(positions, inside[index].Position);
                // Removed from the inside list so the point is not reported both on the outline
                // and inside it.
                inside.RemoveAt(index);
            }
        }
        return proposal with { Positions = positions, Inside = inside };
    }

    /// <summary>Applies the user's edits to the document: points in <c>include</c> that are marked
    /// as not on the boundary become boundary points; points in <c>exclude</c> that are on the
    /// boundary are marked as not on it.</summary>
    public static void MarkBoundary(EditorSession session, Transaction tr,
                                    IReadOnlyCollection<string> include,
                                    IReadOnlyCollection<string> exclude)
    {
        if (include.Count == 0 && exclude.Count == 0) return;
        var edits = new List<PointEdit>();
        foreach (var (ins, p) in PointSurvey.Points(session.Document))
        {
            // The else-if means a point listed in both collections is only handled as an include.
            if (include.Any(id => IdentificationMatches(p.Name, id)) && p.NotBoundary)
                edits.Add(new PointEdit(ins, NotBoundary: false));
            else if (exclude.Any(id => IdentificationMatches(p.Name, id)) && !p.NotBoundary)
                edits.Add(new PointEdit(ins, NotBoundary: true));
        }
        // Only points whose flag actually changes are written; nothing is updated when all are
        // already in the requested state.
        if (edits.Count > 0) PointSurvey.Update(session, tr, edits, false);
    }

    /// <summary>Whether <paramref name="name"/> designates the identification <paramref name="id"/>
    /// (the same rule as <see cref="Match"/>).</summary>
    private static bool IdentificationMatches(string id, string name) => Match([id], name) is not null;

    /// <summary>Inserts a point into the ring between the endpoints of its nearest side.</summary>
    public static List<Vector3d> InsertOnNearestSide(IReadOnlyList<Vector3d> outline, Vector3d p)
    {
        int bestPos = 0;
        double bestD = double.MaxValue;
        for (int i = 0; i < outline.Count; i++)
        {
            var a = outline[i];
            var b = outline[(i + 1) % outline.Count];
            double d = PointToSegment(p, a, b);
            // The strict comparison keeps the first side on ties. The last side closes the ring,
            // so inserting at the end also places the point between the last and first vertices.
            if (d < bestD) { bestD = d; bestPos = i; }
        }
        var result = outline.ToList();
        result.Insert(bestPos + 1, p);  // between the endpoints of the chosen side
        return result;
    }

    /// <summary>Distance from a point to the segment <c>a→b</c> (operates in plan: X/Y).</summary>
    private static double PointToSegment(Vector3d p, Vector3d a, Vector3d b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double len2 = dx * dx + dy * dy;
        // A zero-length side projects onto its start point; otherwise t is clamped so the nearest
        // point stays on the segment.
        double t = len2 <= 0 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2, 0, 1);
        return PerimeterMath.Distance(p, new Vector3d(a.X + t * dx, a.Y + t * dy, 0));
    }

    /// <summary>Even-odd inclusion test with tolerance (border counts as inside).</summary>
    private static bool InsideOutline(double x, double y, IReadOnlyList<Vector3d> ring, double tolerance)
    {
        var p = new Vector3d(x, y, 0);
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
        {
            // The border is tested first because the crossing count is unreliable for points lying
            // on a side; within tolerance counts as inside.
            if (PointToSegment(p, ring[j], ring[i]) <= tolerance) return true;
        }
        bool inside = false;
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
        {
            var (xi, yi) = (ring[i].X, ring[i].Y);
            var (xj, yj) = (ring[j].X, ring[j].Y);
            // The first half of the condition ensures yi differs from yj, so the division never
            // hits a zero denominator.
            if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi) inside = !inside;
        }
        return inside;
    }

    /// <summary>Tries up to 8 bridges from vertex <paramref name="pos"/> (farthest first) that split
    /// the ring into simple sections that do not overlap; null when none works.</summary>
    private static List<List<Vector3d>>? SeekBridges(IReadOnlyList<Vector3d> outline, int pos,
                                                     HashSet<int> tried)
    {
        int m = outline.Count - pos;
        // A failed start position is recorded in tried and is not explored again by other branches
        // of the recursion.
        if (m < 6 || tried.Contains(pos)) return null;
        var candidates = Enumerable.Range(pos + 3, m - 5)
                                   .OrderByDescending(j => PerimeterMath.Distance(outline[pos], outline[j]))
                                   .Take(8);
        foreach (int cut in candidates)
        {
            // Cut bounds keep both pieces at three or more vertices: for a ring of 10 and pos 0, m
            // is 10 and cut runs from 3 to 7. At 7, piece a has 7 vertices and b keeps 3.
            var a = outline.Skip(pos).Take(cut - pos).ToList();
            if (PerimeterMath.SelfIntersections(a).Count > 0) continue;
            var b = outline.Skip(cut).ToList();
            List<List<Vector3d>>? res;
            if (PerimeterMath.SelfIntersections(b).Count == 0) res = [b];
            else res = SeekBridges(outline, cut, tried);
            if (res != null)
            {
                var geometry = GeometryOps.Valid(GeometryOps.Polygon(a, null));
                // Sections may touch but must not share area; a positive intersection area rejects
                // this cut even when both pieces are simple.
                if (!res.Any(h => geometry.Intersection(GeometryOps.Valid(GeometryOps.Polygon(h, null))).Area > 0))
                    return [a, .. res];
            }
        }
        tried.Add(pos);
        return null;
    }

    /// <summary>Document points that shape the <paramref name="names"/> outline in the order named
    /// (absent ones go in <paramref name="missing"/> instead of stopping the operation).</summary>
    public static List<Vector3d> PositionsOf(Document d, IReadOnlyList<string> names, List<string> missing)
    {
        var points = PointSurvey.Points(d).ToList();
        var ids = points.Select(p => p.Item2.Name).ToList();
        var result = new List<Vector3d>();
        foreach (var name in names)
        {
            if (Match(ids, name) is { } i)
                result.Add(new Vector3d(points[i].Item1.InsertPoint.X, points[i].Item1.InsertPoint.Y, 0));
            else missing.Add(name);
        }
        return result;
    }

    /// <summary>Index of the identification that <paramref name="name"/> designates: exact
    /// (case-insensitive) first, otherwise the single identification matching its parsed key.</summary>
    public static int? Match(IReadOnlyList<string> names, string name)
    {
        // An exact match, ignoring case, wins before any parsed comparison, so a literal
        // identification is never shadowed by a key match.
        string n = (name ?? string.Empty).Trim();
        for (int i = 0; i < names.Count; i++)
            if (string.Equals(names[i], n, StringComparison.OrdinalIgnoreCase)) return i;
        // Fallback is used only when the name parses. It compares the whole parsed key, and an
        // ambiguous match (two or more candidates) gives null rather than guessing.
        if (SigefCatalog.ParseId(n) is not { } key) return null;
        var same = Enumerable.Range(0, names.Count)
                             .Where(i => Equals(SigefCatalog.ParseId(names[i]), key))
                             .ToList();
        return same.Count == 1 ? same[0] : null;
    }
}
