using JalteTia.Core.Geometry;
using NetTopologySuite.Geometries;

namespace JalteTia.Assistant.Engineering.Division;

/// <summary>
/// Divides a closed outline into the requested parcels by area: straight cuts, all in one
/// direction, each placed (by bisection along the sweep) so the piece behind it holds the
/// parcel's area. The last parcel, or the one marked as rest, takes what remains.
/// </summary>
public static class AreaDivider
{
    private static readonly GeometryFactory Factory = new();

    /// <summary>
    /// Solves the request in its direction and, when <see cref="DivisionRequest.Alternatives"/>
    /// is on, in the other sides' directions too; the solutions come ranked by score.
    /// </summary>
    public static DivisionPlan Plan(DivisionRequest rq, CancellationToken ct = default)
    {
        var mpu = rq.MetersPerUnit > 0 ? rq.MetersPerUnit : 1.0;
        if (rq.Boundary.Count < 3 || Ring(rq.Boundary) is not { } shape || shape.Area <= 0)
            return new DivisionPlan { Error = "Contorno inválido: é preciso um polígono fechado." };
        var planeM2 = shape.Area * mpu * mpu;
        if (rq.Parcels.Count == 0)
            return new DivisionPlan { MatrixAreaM2 = planeM2, MatrixPlaneAreaM2 = planeM2, Error = "Nenhuma parcela pedida." };
        if (Targets(rq, planeM2) is not { } targets)
            return new DivisionPlan { MatrixAreaM2 = planeM2, MatrixPlaneAreaM2 = planeM2,
                Error = "As áreas pedidas somam mais que a área do contorno." };

        var directions = new List<CutDirection> { rq.Direction };
        if (rq.Alternatives)
            for (var side = 0; side < rq.Boundary.Count && directions.Count < Math.Max(1, rq.MaxAlternatives); side++)
            {
                var alternative = new CutDirection { Kind = CutDirectionKind.PerpendicularToSide, Side = side };
                if (directions.All(d => d != alternative)) directions.Add(alternative);
            }

        var solutions = new List<DivisionSolution>();
        foreach (var direction in directions)
        {
            ct.ThrowIfCancellationRequested();
            if (Sweep(rq, direction) is not { } axis) continue;
            if (Cut(rq, shape, axis, targets, mpu) is not { } pieces) continue;
            solutions.Add(Solution(rq, direction, $"s{solutions.Count + 1}", direction.Describe(rq.SideNames), pieces, targets, mpu));
        }
        if (solutions.Count == 0)
            return new DivisionPlan { MatrixAreaM2 = planeM2, MatrixPlaneAreaM2 = planeM2, Error = "Nenhuma direção de corte serviu." };
        // The requested direction stays first among equal scores.
        var ranked = solutions.Select((s, i) => (s, i)).OrderBy(x => x.s.Score).ThenBy(x => x.i).Select(x => x.s).ToList();
        return new DivisionPlan { MatrixAreaM2 = planeM2, MatrixPlaneAreaM2 = planeM2, Solutions = ranked, Recommended = 0 };
    }

    /// <summary>
    /// A solution from pieces already cut, one ring per requested parcel in request order; null
    /// when the count differs or a ring is not a polygon.
    /// </summary>
    public static DivisionSolution? FromPieces(DivisionRequest rq, IReadOnlyList<IReadOnlyList<Vector3d>> pieces, string description)
    {
        if (pieces.Count != rq.Parcels.Count || pieces.Any(p => p.Count < 3)) return null;
        var mpu = rq.MetersPerUnit > 0 ? rq.MetersPerUnit : 1.0;
        var shapes = new List<Geometry>();
        foreach (var piece in pieces)
        {
            if (Ring(piece) is not { } polygon || polygon.Area <= 0) return null;
            shapes.Add(polygon);
        }
        var planeM2 = shapes.Sum(s => s.Area) * mpu * mpu;
        var targets = Targets(rq, planeM2) ?? rq.Parcels.Select(_ => (double?)null).ToList();
        return Solution(rq, rq.Direction, "manual", description, shapes, targets, mpu);
    }

    /// <summary>
    /// <paramref name="count"/> equal parts named <paramref name="prefix"/> and a number from
    /// <paramref name="start"/>; the last one takes the rest, so the sum closes exactly.
    /// </summary>
    public static IEnumerable<ParcelSpec> EqualParts(int count, string prefix, int start)
    {
        for (var i = 0; i < count; i++)
            yield return i == count - 1
                ? new ParcelSpec(prefix + (start + i), Rest: true)
                : new ParcelSpec(prefix + (start + i), Percent: 100.0 / count);
    }

    /// <summary>The target of each parcel in m²; null for the one that takes the rest. Null when they do not fit.</summary>
    private static List<double?>? Targets(DivisionRequest rq, double totalM2)
    {
        var targets = rq.Parcels.Select(p => p.Rest ? null
            : p.AreaM2 is { } a ? a
            : p.Percent is { } pct ? totalM2 * pct / 100.0
            : (double?)null).ToList();
        // Without a marked rest, the last parcel without a target (or the last one) closes the sum.
        if (targets.All(t => t.HasValue)) targets[^1] = null;
        var open = targets.Count(t => !t.HasValue);
        var fixedSum = targets.Where(t => t.HasValue).Sum(t => t!.Value);
        if (fixedSum > totalM2 + rq.ToleranceM2) return null;
        // Several parcels without a target share what remains equally; the last of them keeps the rest.
        if (open > 1)
        {
            var share = (totalM2 - fixedSum) / open;
            var seen = 0;
            for (var i = 0; i < targets.Count; i++)
                if (!targets[i].HasValue && ++seen < open) targets[i] = share;
        }
        return targets;
    }

    /// <summary>Unit vector the cuts advance along (cuts are perpendicular to it); null when undefined.</summary>
    private static Vector3d? Sweep(DivisionRequest rq, CutDirection d)
    {
        var n = rq.Boundary.Count;
        var side = d.Side >= 0 && d.Side < n ? d.Side : 0;
        var a = rq.Boundary[side];
        var b = rq.Boundary[(side + 1) % n];
        Vector3d along = d.Kind == CutDirectionKind.ParallelToLine ? d.LineB - d.LineA : b - a;
        along = new Vector3d(along.X, along.Y);
        if (along.Length < 1e-12) return null;
        along /= along.Length;
        var normal = new Vector3d(-along.Y, along.X);
        // Cuts parallel to the side (or line) advance across it; every other kind cuts across the side.
        var axis = d.Kind is CutDirectionKind.ParallelToSide or CutDirectionKind.ParallelToLine ? normal : along;
        return d.FromEnd ? -axis : axis;
    }

    /// <summary>The pieces in parcel order, or null when a cut cannot be placed.</summary>
    private static List<Geometry>? Cut(DivisionRequest rq, Geometry shape, Vector3d axis, List<double?> targets, double mpu)
    {
        var coords = shape.Coordinates;
        var ts = coords.Select(c => c.X * axis.X + c.Y * axis.Y).ToList();
        double tMin = ts.Min(), tMax = ts.Max();
        var span = Math.Max(tMax - tMin, 1e-9);
        var reach = span * 4 + coords.Max(c => Math.Abs(c.X) + Math.Abs(c.Y));
        var pieces = new List<Geometry>();
        var remaining = shape;
        var order = Enumerable.Range(0, targets.Count).Where(i => targets[i].HasValue).ToList();
        var rest = Enumerable.Range(0, targets.Count).FirstOrDefault(i => !targets[i].HasValue);
        var byIndex = new Geometry?[targets.Count];
        foreach (var i in order)
        {
            var wanted = targets[i]!.Value / (mpu * mpu);
            double lo = tMin, hi = tMax;
            Geometry? piece = null;
            for (var k = 0; k < 80 && hi - lo > span * 1e-12; k++)
            {
                var mid = (lo + hi) / 2;
                piece = remaining.Intersection(HalfPlane(axis, mid, reach));
                if (piece.Area < wanted) lo = mid; else hi = mid;
            }
            piece = remaining.Intersection(HalfPlane(axis, hi, reach));
            if (piece.IsEmpty) return null;
            byIndex[i] = piece;
            remaining = remaining.Difference(piece);
            tMin = hi;
        }
        byIndex[rest] = remaining;
        foreach (var g in byIndex)
        {
            if (g is null || g.IsEmpty) return null;
            pieces.Add(g);
        }
        return pieces;
    }

    private static Polygon HalfPlane(Vector3d axis, double t, double reach)
    {
        var o = axis * t;
        var side = new Vector3d(-axis.Y, axis.X) * reach;
        var back = axis * -reach;
        Coordinate C(Vector3d v) => new(v.X, v.Y);
        return Factory.CreatePolygon([C(o + side), C(o - side), C(o - side + back), C(o + side + back), C(o + side)]);
    }

    private static DivisionSolution Solution(DivisionRequest rq, CutDirection direction, string id, string description,
        IReadOnlyList<Geometry> pieces, IReadOnlyList<double?> targets, double mpu)
    {
        var issues = new List<DivisionIssue>();
        var parcels = new List<DivisionParcel>();
        for (var i = 0; i < pieces.Count; i++)
        {
            var spec = rq.Parcels[i];
            var rings = Rings(pieces[i]);
            var areaM2 = pieces[i].Area * mpu * mpu;
            var target = targets[i];
            parcels.Add(new DivisionParcel
            {
                Name = spec.Name,
                Pieces = rings,
                AreaM2 = areaM2,
                PlaneAreaM2 = areaM2,
                TargetM2 = target,
                PerimeterM = pieces[i].Length * mpu,
                BelowFmp = rq.FmpM2 is { } fmp && areaM2 < fmp,
            });
            if (target is { } want && Math.Abs(areaM2 - want) > rq.ToleranceM2)
                issues.Add(new DivisionIssue(DivisionIssueLevel.Error, "area",
                    $"{spec.Name}: {areaM2:0.00} m² para {want:0.00} m² pedidos."));
            if (rq.MinAreaM2 is { } min && areaM2 < min)
                issues.Add(new DivisionIssue(DivisionIssueLevel.Warning, "min_area",
                    $"{spec.Name}: {areaM2:0.00} m² abaixo do mínimo de {min:0.00} m²."));
            if (rings.Count > 1 && !rq.AllowPieces)
                issues.Add(new DivisionIssue(DivisionIssueLevel.Error, "pieces",
                    $"{spec.Name} ficou em {rings.Count} partes.", "permita parcelas em partes ou mude a direção"));
        }

        var cuts = new List<DivisionCut>();
        for (var i = 0; i < pieces.Count; i++)
            for (var j = i + 1; j < pieces.Count; j++)
            {
                var shared = pieces[i].Boundary.Intersection(pieces[j].Boundary);
                if (shared.IsEmpty || shared.Length <= 0) continue;
                var line = shared.Coordinates.Select(c => new Vector3d(c.X, c.Y)).Distinct().ToList();
                cuts.Add(new DivisionCut(line, i, j, shared.Length * mpu));
            }

        return new DivisionSolution
        {
            Id = id,
            Description = description,
            Direction = direction,
            FixedSide = Math.Max(direction.Side, 0),
            Parcels = parcels,
            Cuts = cuts,
            Issues = issues,
        };
    }

    private static Polygon? Ring(IReadOnlyList<Vector3d> points)
    {
        var coords = points.Select(p => new Coordinate(p.X, p.Y)).ToList();
        if (coords.Count < 3) return null;
        if (!coords[0].Equals2D(coords[^1])) coords.Add(coords[0].Copy());
        if (coords.Count < 4) return null;
        var polygon = Factory.CreatePolygon(coords.ToArray());
        return polygon.IsValid ? polygon : polygon.Buffer(0) as Polygon;
    }

    /// <summary>Each polygon of the piece as its outer ring, open (no repeated closing vertex).</summary>
    private static IReadOnlyList<IReadOnlyList<Vector3d>> Rings(Geometry g)
    {
        var rings = new List<IReadOnlyList<Vector3d>>();
        for (var i = 0; i < g.NumGeometries; i++)
            if (g.GetGeometryN(i) is Polygon p && p.Area > 0)
            {
                var c = p.ExteriorRing.Coordinates;
                rings.Add(c.Take(c.Length - 1).Select(x => new Vector3d(x.X, x.Y)).ToList());
            }
        return rings;
    }
}
