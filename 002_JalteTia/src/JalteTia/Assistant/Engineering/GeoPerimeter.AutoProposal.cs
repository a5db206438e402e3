/*
 * Builds an automatic perimeter proposal (polygon, label text, points inside) for a document by
 * trying sources in a fixed order and returning the first that fits. Points named in the exclude
 * list are dropped first. Points already lying inside a gleba ring are also set aside, unless
 * fewer than three would remain. A single tolerance, 0.01 m expressed in drawing units, serves as
 * both distance and minimum area. Every return except the direct active-gleba case goes through
 * IncludeInOutline with the include names; too few usable points or ring vertices throw
 * InvalidOperationException.
 */
using Localization;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Geo.Points;

namespace JalteTia.Assistant.Engineering;

public static partial class GeoPerimeter
{
    /// <summary>
    /// Propuesta automática de polígono perimetral, en cascada:
    ///   1. anillo cerrado existente (o anillo GEO ya registrado);
    ///   2. gleba activa cuando hay varias y ningún punto queda fuera;
    ///   3. vértices de levantamiento del borde, partidos en anillos si
    ///      hace falta;
    ///   4. como último recurso, el casco cóncavo de los puntos.
    /// Lanza si quedan menos de tres puntos utilizables.
    /// </summary>
    public static GeoAutoProposal AutoProposal(
        Document d,
        IReadOnlyCollection<string>? include = null,
        IReadOnlyCollection<string>? exclude = null)
    {
        // The names left out and kept as boundary, the gleba rings and the points the proposal reads.
        var filter = (ExcludedNames: exclude, BoundaryNames: include, RingGroups: GeoGlebas.Polylines(d)
            .Select(p => p.Vertices.Select(v => Flat(v.Location)).ToList())
            .ToList(), MinArea: 0.0, Points: new List<Vector3d>());
        var allPts = PointSurvey.Points(d)
            .Where(x => !ContainsName(filter.ExcludedNames, x.Point.Name))
            .ToList();

        // MinArea is 0.01 m converted to drawing units: with 0.001 metres per unit it becomes 10
        // units. It is used below both as a snapping distance and as an area floor.
        double unitPerU = PaperUnits.MetersPerUnit(d);
        filter.MinArea = 0.01 / unitPerU;

        // Keeps only points not inside any gleba ring of three or more vertices, so later steps
        // work on the part of the survey no gleba covers yet.
        var pts = allPts.Where(x => !filter.RingGroups.Any(r => r.Count >= 3
            && InsideOutline(x.Insert.InsertPoint.X, x.Insert.InsertPoint.Y, r, filter.MinArea))).ToList();
        // With fewer than three uncovered points the whole survey is used instead. fellBack also
        // enables the active-gleba step and turns off splitRings.
        bool fellBack = pts.Count < 3;
        if (fellBack)
        {
            pts = allPts;
        }

        var existing = LocateOutline(d, filter.RingGroups);
        if (!existing.HasValue)
        {
            // Only a GEO ring that matches none of the gleba rings is taken, labelled with a fixed
            // prefix plus its own label.
            var geoRing = GeoRings.All(d).FirstOrDefault(r => !filter.RingGroups.Any(g => SameRing(g, r.Positions, filter.MinArea)));
            if (geoRing is not null)
            {
                existing = (geoRing.Positions.ToList(), StringTable.GetString6564() + geoRing.Label);
            }
        }

        if (existing.HasValue)
        {
            var ring = existing.Value;
            var excluded = PointSurvey.Points(d)
                .Where(x => ContainsName(filter.ExcludedNames, x.Point.Name))
                .Select(x => Flat(x.Insert.InsertPoint))
                .ToList();
            // Drops ring vertices that lie within tolerance of an excluded point, so excluding a
            // point by name also removes it from an existing outline.
            var kept = ring.Item1.Where(v => !excluded.Any(e => PerimeterMath.Distance(e, v) <= filter.MinArea)).ToList();
            if (kept.Count < 3)
            {
                // Removing excluded vertices left fewer than three, so no polygon can be formed.
                throw new InvalidOperationException(StringTable.GetString6565());
            }
            return IncludeInOutline(d, new GeoAutoProposal(
                kept,
                ring.Item2,
                InsidePoints(pts, kept, filter.MinArea)), filter.BoundaryNames!, filter.MinArea);
        }

        if (filter.RingGroups.Count > 1 & fellBack)
        {
            var active = GeoGlebas.Active(d);
            if (active is not null)
            {
                var activeRing = active.Vertices
                    .Select(v => Flat(v.Location))
                    .ToList();
                // With neither include nor exclude names, the active gleba ring is returned as is,
                // with the ring count in its label and inside points taken from the whole survey.
                if ((filter.BoundaryNames == null || filter.BoundaryNames.Count == 0)
                    && (filter.ExcludedNames == null || filter.ExcludedNames.Count == 0))
                {
                    return new GeoAutoProposal(
                        activeRing,
                        $"{StringTable.GetString6566()}{filter.RingGroups.Count}{StringTable.GetString6567()}",
                        InsidePoints(allPts, activeRing, filter.MinArea));
                }
                // Otherwise the survey is narrowed to points named for the boundary or lying
                // inside the active ring, and the later steps run on that set.
                allPts = pts = allPts.Where(x => ContainsName(filter.BoundaryNames, x.Point.Name)
                    || InsideOutline(x.Insert.InsertPoint.X, x.Insert.InsertPoint.Y, activeRing, filter.MinArea)).ToList();
            }
        }

        // splitRings holds when gleba rings exist and at least three points are uncovered. It then
        // skips accepting a whole edge polygon and requires a split ring to match an existing
        // gleba.
        bool splitRings = filter.RingGroups.Count > 0 && !fellBack;
        // Also reached when the whole survey, or the set narrowed above, holds fewer than three
        // points.
        if (pts.Count < 3)
        {
            throw new InvalidOperationException(
                $"{StringTable.GetString6568()}{pts.Count}{StringTable.GetString6569()}");
        }

        // Edge points are the classified boundary vertices; the strict ones also carry a full
        // georeferenced code. Every other point is inner.
        var edgePts = allPts.Where(x => !x.Point.NotBoundary && x.Point.VertexType != SigefVertexType.Unknown).ToList();
        var strictEdgePts = edgePts.Where(x => SigefCatalog.ParseCode(x.Point.Name) is not null).ToList();
        var innerPts = allPts.Except(edgePts).ToList();
        // The hull indices index into this flattened list, so it must stay in the same order as
        // pts.
        filter.Points = pts.Select(x => Flat(x.Insert.InsertPoint)).ToList();
        var hull = ConcaveHull.Compute(filter.Points);
        // Hull area is the yardstick that a non-strict edge polygon has to reach.
        double hullArea = PerimeterMath.Area([.. hull.Boundary.Select(i => filter.Points[i])]);

        foreach (var selection in new[] { strictEdgePts, edgePts }
            .Where(x => x.Count >= 3)
            .Distinct())
        {
            var ringCheck = (Rings: (List<List<Vector3d>>?)null, Index: -1);
            // The coded selection is tried first. strict is known by reference because the two
            // lists are always different objects.
            bool strict = ReferenceEquals(selection, strictEdgePts);
            string kind = strict ? StringTable.GetString6571() : StringTable.GetString6570();
            // Every point outside the selection must lie inside the candidate polygon for it to be
            // accepted.
            var others = edgePts.Except(selection).Concat(innerPts).ToList();
            // Vertices keep the survey order of the points, so a proposal only forms here when
            // that order already traces a simple polygon.
            var polygon = selection.Select(x => Flat(x.Insert.InsertPoint)).ToList();
            if (!splitRings && PerimeterMath.SelfIntersections(polygon).Count == 0
                && AllWithinOutline(others, [polygon], filter.MinArea))
            {
                // A non-strict polygon must cover the concave hull's area to within one part in a
                // billion: for a hull of 1000, at least 999.999999.
                if (strict || PerimeterMath.Area(polygon) >= hullArea * 0.999999999)
                {
                    return IncludeInOutline(d, new GeoAutoProposal(
                        polygon,
                        StringTable.GetString6572() + kind + StringTable.GetString6573(),
                        InsidePoints(allPts, polygon, filter.MinArea)), filter.BoundaryNames!, filter.MinArea);
                }
            }

            // When the survey order does not give one simple polygon, SeekBridges may split it
            // into several rings; only a split into more than one ring is used.
            ringCheck.Rings = SeekBridges(polygon, 0, new HashSet<int>());
            if (ringCheck.Rings != null && ringCheck.Rings.Count > 1)
            {
                // Here MinArea serves as an area floor, so slivers at bridge points reject the
                // split.
                if (ringCheck.Rings.All(r => PerimeterMath.Area(r) > filter.MinArea)
                    && AllWithinOutline(others, ringCheck.Rings, filter.MinArea))
                {
                    // A ring matching an existing gleba is preferred; novelCount counts rings no
                    // gleba matches and only adds text to the label.
                    ringCheck.Index = ringCheck.Rings.FindIndex(r => filter.RingGroups.Any(g => SameRing(g, r, filter.MinArea)));
                    int novelCount = ringCheck.Rings.Count(r => !filter.RingGroups.Any(g => SameRing(g, r, filter.MinArea)));
                    if (splitRings)
                    {
                        if (ringCheck.Index < 0)
                        {
                            continue;
                        }
                        // With splitRings, the matched ring's vertices must all coincide with
                        // uncovered points, or this selection is skipped.
                        if (!ringCheck.Rings[ringCheck.Index].All(v => filter.Points.Any(p => PerimeterMath.Distance(p, v) <= filter.MinArea)))
                        {
                            continue;
                        }
                    }
                    // With no gleba match, the first ring from the split is proposed.
                    ringCheck.Index = ringCheck.Index < 0 ? 0 : ringCheck.Index;
                    string extra = novelCount > 1 ? StringTable.GetString6574() : string.Empty;
                    var chosen = ringCheck.Rings[ringCheck.Index];
                    var inside = allPts.Where(x => InsideOutline(x.Insert.InsertPoint.X, x.Insert.InsertPoint.Y, chosen, filter.MinArea)).ToList();
                    return IncludeInOutline(d, new GeoAutoProposal(
                        chosen,
                        $"{StringTable.GetString6572()}{kind}{StringTable.GetString6575()}{ringCheck.Index + 1}{StringTable.GetString2037()}{ringCheck.Rings.Count}{StringTable.GetString6576()}{ringCheck.Rings.Count}{StringTable.GetString6577()}{extra}{StringTable.GetString922()}",
                        InsidePoints(inside, chosen, filter.MinArea)), filter.BoundaryNames!, filter.MinArea);
                }
            }
        }

        if (splitRings)
        {
            // Without the line-103 classification: any uncovered point not flagged NotBoundary
            // counts as boundary, and the flagged ones must fall inside.
            var boundaryPts = pts.Where(x => !x.Point.NotBoundary).ToList();
            var markedBoundaryPts = boundaryPts.Where(x => x.Point.VertexType != SigefVertexType.Unknown).ToList();
            var unknownPts = pts.Where(x => x.Point.NotBoundary).ToList();
            foreach (var selection in new[] { markedBoundaryPts, boundaryPts }
                .Where(x => x.Count >= 3)
                .Distinct())
            {
                bool strict = ReferenceEquals(selection, markedBoundaryPts);
                string kind = strict ? StringTable.GetString6571() : StringTable.GetString6570();
                var others = boundaryPts.Except(selection).Concat(unknownPts).ToList();
                var polygon = selection.Select(x => Flat(x.Insert.InsertPoint)).ToList();
                if (PerimeterMath.SelfIntersections(polygon).Count == 0
                    && AllWithinOutline(others, [polygon], filter.MinArea))
                {
                    if (strict || PerimeterMath.Area(polygon) >= hullArea * 0.999999999)
                    {
                        return IncludeInOutline(d, new GeoAutoProposal(
                            polygon,
                            StringTable.GetString6572() + kind + StringTable.GetString6578(),
                            InsidePoints(pts, polygon, filter.MinArea)), filter.BoundaryNames!, filter.MinArea);
                    }
                }
            }
        }

        // Último recurso: casco cóncavo de los puntos; si el orden por
        // índice se auto-intersecta, se usa el orden del contorno.
        var boundarySet = hull.Boundary.ToHashSet();
        // Sorting the hull indices follows the order of the points in pts. For example, boundary
        // [4, 0, 2] becomes [0, 2, 4].
        var ordered = hull.Boundary.Order().ToList();
        var orderedPolygon = ordered.Select(i => filter.Points[i]).ToList();
        GeoAutoProposal proposal;
        // If the sorted order crosses itself, the hull's own boundary order is used instead, and
        // the label text differs.
        if (PerimeterMath.SelfIntersections(orderedPolygon).Count != 0)
        {
            var hullPolygon = hull.Boundary.Select(i => filter.Points[i]).ToList();
            proposal = new GeoAutoProposal(
                hullPolygon,
                $"{StringTable.GetString6579()}{boundarySet.Count}{StringTable.GetString2037()}{pts.Count}{StringTable.GetString6580()}",
                []);
        }
        else
        {
            proposal = new GeoAutoProposal(
                orderedPolygon,
                $"{StringTable.GetString6581()}{boundarySet.Count}{StringTable.GetString2037()}{pts.Count}{StringTable.GetString6582()}",
                []);
        }
        // Inside points are filled in after the polygon is chosen, from the uncovered or narrowed
        // points rather than the whole survey.
        proposal = proposal with { Inside = InsidePoints(pts, proposal.Positions, filter.MinArea) };
        return IncludeInOutline(d, proposal, filter.BoundaryNames!, filter.MinArea);
    }

    /// <summary>
    /// Z is dropped so that all distance, area and containment checks are planar.
    /// </summary>
    private static Vector3d Flat(Vector3d p) => new(p.X, p.Y, 0);

    /// <summary>Whether two rings have the same vertices (in any order), each within <paramref name="tolerance"/>.</summary>
    private static bool SameRing(IReadOnlyList<Vector3d> a, IReadOnlyList<Vector3d> b, double tolerance) =>
        a.Count == b.Count && a.All(p => b.Any(q => PerimeterMath.Distance(p, q) <= tolerance));
}
