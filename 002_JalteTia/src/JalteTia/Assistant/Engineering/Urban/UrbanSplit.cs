/*
 * Divides an urban block outline into lot polylines and records, for each lot, which lot or street
 * lies along each of its edges. The count, frontage, area and two-point paths ask AreaDivider for
 * a plan. The ring path takes user rings and computes the leftover area with a NetTopologySuite
 * polygon difference. Each cutting path ends in ApplyRings. ApplyRings erases the previously
 * stored parts and their labels, adds and labels one closed polyline per ring, and works out
 * neighbors edge by edge from the other new lots or from the block sides. It then writes the new
 * parts back onto the block outline through the transaction. Check reads those stored parts back
 * to compare areas and frontages against the memorial and the minimums.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NetTopologySuite.Geometries;
using JalteTia.Assistant.Engineering.Division;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Text;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Urban;
    /// <summary>
    /// "Parcelar": divide um quarteirão urbanizado em lotes — em N partes de área igual, por
    /// testada alvo, por área alvo, por uma reta desenhada ou por contornos escolhidos — e
    /// registra cada lote com a declaração de confrontos.
    ///
    /// <para>A divisão usa o <see cref="AreaDivider"/>; os lotes cortados são numerados pelo
    /// <see cref="LotLabeling"/> e os confrontantes vêm dos outros lotes ou dos lados
    /// (<see cref="ReurbSide"/>) do quarteirão.</para>
    /// </summary>
public static class UrbanSplit
{
    /// <summary>
    /// Corta um lote com a testada alvo (em metros) ao longo do primeiro lado do quarteirão;
    /// o restante vira outro lote.
    /// </summary>
    public static void ByFrontage(Document d, Transaction tr, UrbanItem item, ITextMeasurer measurer, AnnotationHeights heights, double frontage) => SplitByTarget(d, tr, item, measurer, heights, frontage, isFrontageSplit: true);

    /// <summary>
    /// Corta um lote com a área alvo (em m²), paralelo ao primeiro lado do quarteirão;
    /// o restante vira outro lote.
    /// </summary>
    public static void ByArea(Document d, Transaction tr, UrbanItem item, ITextMeasurer measurer, AnnotationHeights heights, double area) => SplitByTarget(d, tr, item, measurer, heights, area, isFrontageSplit: false);

    /// <summary>
    /// Corta em <paramref name="count"/> lotes de área IGUAL, perpendiculares ao primeiro lado.
    /// O último absorve o resíduo, para a soma ser exata.
    /// </summary>
    internal static void SplitByCount(Document document, Transaction tr, UrbanItem item, ITextMeasurer measurer, AnnotationHeights heights, int count)
    {
        // A missing outline polyline, one LotOutline cannot build, or a count below two aborts
        // before anything in the drawing changes.
        Polyline? polyline = item.Outline;
        LotOutline? outline = polyline != null ? LotOutline.FromPolyline(polyline, 0.01) : null;
        if (outline == null || count < 2)
        {
            throw new InvalidOperationException(Strings.Get("u.cut.miss"));
        }

        ReurbContext context = ReurbContext.Of(document);
        // Equal share in square meters, e.g. a 1200 m² block with count 4 asks 300 m² for each of
        // the first three parcels.
        double parcelArea = context.SquareMeters(outline.Area) / count;
        // Parcels are named by letter from 'A' upward (index 0 gives A, index 1 gives B); the last
        // one has no target area and the final flag, so it takes whatever remains and the sum
        // matches the block.
        List<ParcelSpec> parcels = Enumerable.Range(0, count).Select(index => index >= count - 1
            ? new ParcelSpec(Strings.Slice("lote.by.id_") + (char)('A' + index), null, null, true)
            : new ParcelSpec(Strings.Slice("lote.by.id_") + (char)('A' + index), parcelArea, null, false)).ToList();
        // Cuts run perpendicular to the outline's first edge (Side 0), with no alternative
        // solutions and a 0.05 m² area tolerance.
        DivisionPlan divisionPlan = AreaDivider.Plan(new DivisionRequest
        {
            Boundary = [.. outline.Vertices],
            Parcels = parcels,
            Direction = new CutDirection
            {
                Kind = CutDirectionKind.PerpendicularToSide,
                Side = 0
            },
            MetersPerUnit = context.MetersPerUnit,
            Alternatives = false,
            ToleranceM2 = 0.05
        });
        DivisionSolution best = divisionPlan.Best;
        // The plan is rejected when there is no solution, it is invalid, it has fewer parcels than
        // requested, or any parcel has no piece; the planner's own error text is preferred when it
        // is non-empty.
        if (best == null || !best.Valid || best.Parcels.Count < count || best.Parcels.Any(p => p.Pieces.Count == 0))
        {
            throw new InvalidOperationException((divisionPlan.Error.Length > 0) ? divisionPlan.Error : Strings.Get("u.cut.count.fail"));
        }

        // Only the first piece of each parcel is turned into a lot.
        ApplyRings(document, tr, item, measurer, heights, polyline, outline, [.. best.Parcels.Select(p => (p.Name, p.Pieces[0]))]);
    }

    /// <summary>
    /// Confere os lotes já cortados: soma das áreas contra a área do memorial, área mínima e
    /// testada mínima de cada lote.
    /// </summary>
    public static UrbanSplitReport Check(Document d, UrbanItem item)
    {
        // With no memorial the expected area is 0, so the reported difference equals the total lot
        // area.
        double expected = UrbanBook.Memorial(d, item)?.Area ?? 0.0;
        List<string> issues = new List<string>();
        double total = 0.0;
        Polyline? outlinePolyline = item.Outline;
        LotOutline? outline = outlinePolyline != null ? LotOutline.FromPolyline(outlinePolyline, 0.01) : null;
        // The block's first edge is the reference frontage that each lot is measured against.
        LotEdge? front = outline?.Edges().FirstOrDefault();
        foreach (UrbanPart part in item.Data.Parts)
        {
            // Parts are found by handle in model space; one whose polyline is gone or cannot form
            // an outline is listed as missing and adds nothing to the total.
            Polyline? lot = d.ModelSpace.Entities.FirstOrDefault(e => e.Handle == part.Handle) as Polyline;
            LotOutline? lotOutline = lot != null ? LotOutline.FromPolyline(lot, 0.01) : null;
            if (lotOutline == null)
            {
                issues.Add((part.Name.Length > 0 ? part.Name : Strings.Get("u.check.part.unnamed")) + Strings.Get("u.check.missing"));
                continue;
            }

            double area = ReurbContext.Of(d).SquareMeters(lotOutline.Area);
            total += area;
            string name = part.Name.Length > 0 ? part.Name : Strings.Get("u.check.lot.unnamed");
            // The 0.01 m² slack means a lot of 299.995 m² against a 300 m² minimum passes, while
            // 299.98 m² is reported.
            if (area + 0.01 < item.Data.MinArea)
            {
                issues.Add($"{name}{Strings.Get("u.check.sep")}{ReurbMemorial.Meters(area)}{Strings.Get("u.check.area.below")}{ReurbMemorial.Meters(item.Data.MinArea)}{Strings.Get("u.check.area.end")}");
            }

            // Frontage is the summed length of lot edges lying along the block's first edge,
            // converted to meters; a lot that does not touch that side gets 0.
            double frontage = front is LotEdge frontEdge ? ReurbContext.Of(d).Meters(SharedLength(lotOutline, frontEdge)) : 0.0;
            if (frontage + 0.01 < item.Data.MinFrontage)
            {
                // Up to 0.05 m counts as no frontage at all, reported with its own message rather
                // than a numeric shortfall.
                issues.Add(frontage <= 0.05
                    ? name + Strings.Get("u.check.front.none")
                    : $"{name}{Strings.Get("u.check.sep")}{ReurbMemorial.Meters(frontage)}{Strings.Get("u.check.front.below")}{ReurbMemorial.Meters(item.Data.MinFrontage)}{Strings.Get("u.check.front.end")}");
            }
        }

        // With no stored parts the loop adds nothing, so this issue is the only signal.
        if (item.Data.Parts.Count == 0)
        {
            issues.Add(Strings.Get("u.check.no.parts"));
        }

        // The difference is total minus expected, so a positive value means the lots exceed the
        // memorial area.
        return new UrbanSplitReport(expected, total, total - expected, issues);
    }

    /// <summary>
    /// Shared body of ByFrontage and ByArea: it turns the target into a requested area for one
    /// parcel and leaves the remainder as a second parcel.
    /// </summary>
    private static void SplitByTarget(Document document, Transaction tr, UrbanItem item, ITextMeasurer measurer, AnnotationHeights heights, double target, bool isFrontageSplit)
    {
        Polyline? polyline = item.Outline;
        LotOutline? outline = polyline != null ? LotOutline.FromPolyline(polyline, 0.01) : null;
        if (outline == null || outline.Edges().Count == 0)
        {
            throw new InvalidOperationException(Strings.Get("u.cut.miss"));
        }

        ReurbContext context = ReurbContext.Of(document);
        double totalArea = context.SquareMeters(outline.Area);
        // The first edge of the outline is treated as the front for both the range check and the
        // cut direction.
        LotEdge frontEdge = outline.Edges()[0];
        double frontLength = context.Meters(frontEdge.Length);
        double parcelArea;
        CutDirection direction;
        if (isFrontageSplit)
        {
            // The target must lie strictly between 0 and the front length minus 0.01 m, otherwise
            // the remainder would have no frontage.
            if (target <= 0.0 || target >= frontLength - 0.01)
            {
                throw new InvalidOperationException(Strings.Get("u.cut.frontage.range") + ReurbMemorial.Meters(frontLength) + Strings.Get("u.cut.frontage.range.end"));
            }

            // Frontage becomes area in proportion, e.g. a 40 m front on a 2000 m² block with a 12
            // m target asks 2000 × 12 / 40 = 600 m²; the cut frontage equals the target exactly
            // only where area grows linearly along the front, as in a rectangle.
            parcelArea = totalArea * (target / frontLength);
            direction = new CutDirection
            {
                Kind = CutDirectionKind.PerpendicularToSide,
                Side = 0
            };
        }
        else
        {
            // The target area must be positive and at least 0.01 m² below the block area so a
            // remainder exists.
            if (target <= 0.0 || target >= totalArea - 0.01)
            {
                throw new InvalidOperationException(Strings.Get("u.cut.area.range") + ReurbMemorial.Meters(totalArea) + Strings.Get("u.cut.area.range.end"));
            }

            parcelArea = target;
            direction = new CutDirection
            {
                Kind = CutDirectionKind.ParallelToSide,
                Side = 0
            };
        }

        // Two parcels: the one with the requested area and a final remainder with no target, which
        // absorbs the rest.
        DivisionRequest request = new DivisionRequest
        {
            Boundary = [.. outline.Vertices],
            Parcels =
            [
                new ParcelSpec(Strings.Get("u.cut.part"), parcelArea, null, false),
                new ParcelSpec(Strings.Get("u.cut.rest"), null, null, true)
            ],
            Direction = direction,
            MetersPerUnit = context.MetersPerUnit,
            Alternatives = false,
            ToleranceM2 = 0.05
        };
        DivisionPlan divisionPlan = AreaDivider.Plan(request);
        DivisionSolution best = divisionPlan.Best;
        // Fewer than two parcels or an empty parcel means the target could not be placed.
        if (best == null || !best.Valid || best.Parcels.Count < 2 || best.Parcels.Any(p => p.Pieces.Count == 0))
        {
            throw new InvalidOperationException((divisionPlan.Error.Length > 0) ? divisionPlan.Error : Strings.Get("u.cut.too.short"));
        }

        ApplyRings(document, tr, item, measurer, heights, polyline, outline, [.. best.Parcels.Select(p => (p.Name, p.Pieces[0]))]);
    }

    /// <summary>
    /// Corta em dois lotes pela reta A–B: o primeiro lote é apoiado nos dois pontos e o
    /// restante do quarteirão vira o segundo.
    /// </summary>
    public static void ByLine(Document d, Transaction tr, UrbanItem item, ITextMeasurer measurer, AnnotationHeights heights, Vector3d a, Vector3d b)
    {
        Polyline? polyline = item.Outline;
        LotOutline? outline = polyline != null ? LotOutline.FromPolyline(polyline, 0.01) : null;
        if (outline == null || outline.Edges().Count == 0)
        {
            throw new InvalidOperationException(Strings.Get("u.cut.miss"));
        }

        // No Direction is set here; the first parcel is defined by the points a and b instead of
        // by an area.
        DivisionRequest request = new DivisionRequest
        {
            Boundary = [.. outline.Vertices],
            Parcels = 
            [
                new ParcelSpec(Strings.Get("u.cut.part"), null, null, false)
                {
                    // ByPoints with the two fixed points makes the planner place the cut through a
                    // and b, with no target area.
                    ByPoints = true,
                    FixedPoints = [a, b]
                },
                new ParcelSpec(Strings.Get("u.cut.rest"), null, null, true)
            ],
            MetersPerUnit = ReurbContext.Of(d).MetersPerUnit,
            Alternatives = false,
            ToleranceM2 = 0.05
        };
        DivisionPlan divisionPlan = AreaDivider.Plan(request);
        DivisionSolution best = divisionPlan.Best;
        if (best == null || !best.Valid || best.Parcels.Count < 2 || best.Parcels.Any(p => p.Pieces.Count == 0))
        {
            throw new InvalidOperationException((divisionPlan.Error.Length > 0) ? divisionPlan.Error : Strings.Get("u.cut.line.miss"));
        }

        ApplyRings(d, tr, item, measurer, heights, polyline, outline, [.. best.Parcels.Select(p => (p.Name, p.Pieces[0]))]);
    }

    /// <summary>
    /// Corta pelos contornos escolhidos no desenho (exceto o próprio contorno do quarteirão):
    /// cada contorno fechado válido vira um lote.
    /// </summary>
    public static void FromPolylines(Document d, Transaction tr, UrbanItem item, ITextMeasurer measurer, AnnotationHeights heights, IReadOnlyList<Polyline> chosen)
    {
        Polyline? outline = item.Outline;
        if (outline == null)
        {
            throw new InvalidOperationException(Strings.Get("u.cut.miss"));
        }

        // The outline must also be usable as a LotOutline before the chosen polylines are turned
        // into rings.
        if (LotOutline.FromPolyline(outline, 0.01) == null)
        {
            throw new InvalidOperationException(Strings.Get("u.cut.miss"));
        }

        // The block outline is excluded by handle, and polylines LotOutline rejects or with fewer
        // than three vertices are dropped before their vertex lists go to FromRings.
        FromRings(d, tr, item, measurer, heights,
            [.. chosen.Where(p => p.Handle != outline.Handle)
                .Select(p => LotOutline.FromPolyline(p, 0.01))
                .Where(o => o != null && o.Count >= 3)
                .Select(o => o.Vertices)]);
    }

    /// <summary>
    /// Cada anel com ao menos três vértices vira um lote; o que sobra do quarteirão fora deles
    /// vira lote(s) de resto.
    /// </summary>
    public static void FromRings(Document d, Transaction tr, UrbanItem item, ITextMeasurer measurer, AnnotationHeights heights, IReadOnlyList<IReadOnlyList<Vector3d>> chosen)
    {
        Polyline? polyline = item.Outline;
        LotOutline? outline = polyline != null ? LotOutline.FromPolyline(polyline, 0.01) : null;
        if (outline == null)
        {
            throw new InvalidOperationException(Strings.Get("u.cut.miss"));
        }

        List<(string, IReadOnlyList<Vector3d>)> rings = [];
        char letter = 'A';
        // Rings under three points are skipped without using up a letter, so the names stay
        // consecutive: A, B, C.
        foreach (IReadOnlyList<Vector3d> ring in chosen.Where(r => r.Count >= 3))
        {
            rings.Add(($"{Strings.Slice("lote.by.id_")}{letter}", ring));
            letter++;
        }

        if (rings.Count == 0)
        {
            throw new InvalidOperationException(Strings.Get("u.cut.rings.miss"));
        }

        // Leftovers are the block minus every chosen ring; when the difference fails they come
        // back empty and only the chosen rings become lots.
        List<List<Vector3d>> leftovers = Remainders(outline.Vertices, rings.Select(x => x.Item2).ToList());
        int number = 1;
        foreach (List<Vector3d> leftover in leftovers)
        {
            // A single leftover gets the plain leftover name; several get the numbered name with
            // suffixes 1, 2 and so on, in the order the geometry yields them.
            rings.Add((leftovers.Count == 1 ? Strings.Get("u.cut.leftover") : Strings.Get("u.cut.leftover.n") + number.ToString(), leftover));
            number++;
        }

        ApplyRings(d, tr, item, measurer, heights, polyline, outline, rings);
    }

    private static void ApplyRings(Document document, Transaction tr, UrbanItem item, ITextMeasurer measurer, AnnotationHeights heights, Polyline outlinePolyline, LotOutline outline, IReadOnlyList<(string, IReadOnlyList<Vector3d>)> rings)
    {
        // Previously stored parts and their labels are erased, except when a stored handle is the
        // block outline itself.
        foreach (UrbanPart part in item.Data.Parts)
        {
            Entity? entity = document.ModelSpace.Entities.FirstOrDefault(e => e.Handle == part.Handle);
            if (entity != null && entity.Handle != outlinePolyline.Handle)
            {
                if (entity is Polyline label)
                {
                    LotLabeling.RemoveLabels(document, tr, label);
                }

                tr.Erase(entity);
            }
        }

        // Labels on the block outline are removed too, since the lots now carry the labels.
        LotLabeling.RemoveLabels(document, tr, outlinePolyline);
        // Block sides supply the neighbor for lot edges that touch no other new lot.
        List<ReurbSide> sides = UrbanBook.Sides(document, item);
        // Parts is cleared here and refilled after all lots exist, because neighbor detection
        // needs the full set.
        item.Data.Parts.Clear();
        List<(string, Polyline, LotOutline)> lots = [];
        foreach (var (ringName, ring) in rings)
        {
            // Each lot is a new closed polyline on the block outline's layer.
            var polyline = new Polyline(outlinePolyline.Layer)
            {
                IsClosed = true
            };
            // Duplicate consecutive points and a repeated closing point are removed; fewer than
            // three remaining vertices cannot form a lot.
            var vertices = CleanRing(ring);
            if (vertices.Count < 3)
            {
                throw new InvalidOperationException(ringName + Strings.Get("u.cut.poly.open"));
            }

            foreach (Vector3d vertex in vertices)
            {
                polyline.Vertices.Add(new PolylineVertex(new Vector3d(vertex.X, vertex.Y, 0.0)));
            }

            tr.Add(polyline);
            LotOutline lotOutline = LotOutline.FromPolyline(polyline, 0.01) ?? throw new InvalidOperationException(ringName + Strings.Get("u.cut.poly.open"));
            // The label sits at the midpoint of the lot edge that lies on the block's first side.
            var labelPoint = LabelPoint(lotOutline, outline.Edges()[0]);
            // The label shows the name without the lot prefix, while the stored part name keeps
            // the full ring name.
            var name = (ringName.StartsWith(Strings.Slice("lote.by.id_"), StringComparison.Ordinal) ? ringName.Substring(Strings.Slice("lote.by.id_").Length) : ringName);
            // The part is registered with the polyline LotLabeling returns, and its outline is
            // rebuilt from that polyline.
            LotLabelResult result = LotLabeling.Label(document, tr, measurer, [new LotLabelRequest(lotOutline.Cleaned(0.05), polyline, name, null, labelPoint)], ReurbOps.LotSettings(document, heights, null), ReurbStore.Streets(document))[0];
            lots.Add((ringName, result.Lot, LotOutline.FromPolyline(result.Lot, 0.01)));
        }

        for (int index = 0; index < lots.Count; index++)
        {
            var (lotName, lotPolyline, lotOutline) = lots[index];
            // Each lot is compared with every other new lot, itself excluded.
            var others = lots.Where((_, otherIndex) => otherIndex != index).ToList();
            List<string> neighbors = [];
            foreach (LotEdge edge in lotOutline.Edges())
            {
                // The first other lot with an edge overlapping this edge by more than 0.05 drawing
                // units is the neighbor; with no hit the default tuple has no name and the code
                // falls through to the block sides.
                var hit = others.FirstOrDefault(x => x.Item3.Edges().Any(e => Overlap(edge, e) > 0.05));
                if (!string.IsNullOrEmpty(hit.Item1))
                {
                    neighbors.Add(hit.Item1);
                    continue;
                }

                ReurbSide? side = sides.FirstOrDefault(s => Overlap(edge, s.Edge) > 0.05);
                // The neighbors list holds one entry per edge, in edge order: a side's neighbor
                // when set, otherwise a fixed annotation text.
                neighbors.Add(side != null && side.Neighbor.Length > 0 ? side.Neighbor : Strings.AnnoCola("ped"));
            }

            item.Data.Parts.Add(new UrbanPart
            {
                Name = lotName,
                Handle = lotPolyline.Handle,
                Neighbors = neighbors
            });
        }

        // The rebuilt parts are stored on the block outline polyline, which Check later reads
        // through the item.
        UrbanStore.Write(tr, outlinePolyline, item.Data, true);
    }

    private static Vector3d LabelPoint(LotOutline outline, LotEdge front)
    {
        // When no edge overlaps the front, the zero-length check sends the label to the first
        // edge's midpoint instead.
        var seg = outline.Edges().FirstOrDefault(e => Overlap(e, front) > 0.05);
        if (seg.Length <= 0.0)
        {
            return outline.Edges()[0].Mid;
        }

        return seg.Mid;
    }

    private static double SharedLength(LotOutline outline, LotEdge front)
    {
        // Only overlaps above 0.05 units are summed, so lots touching the front at a corner get no
        // frontage.
        var total = 0.0;
        foreach (var edge in outline.Edges())
        {
            var shared = Overlap(edge, front);
            if (shared > 0.05)
            {
                total += shared;
            }
        }

        return total;
    }

    /// <summary>
    /// Returns how much of edge, in drawing units, is covered by other when the two are nearly
    /// collinear, otherwise 0.
    /// </summary>
    private static double Overlap(LotEdge edge, LotEdge other)
    {
        double dx = edge.End.X - edge.Start.X;
        double dy = edge.End.Y - edge.Start.Y;
        double length = Math.Sqrt(dx * dx + dy * dy);
        double ox = other.End.X - other.Start.X;
        double oy = other.End.Y - other.Start.Y;
        double otherLength = Math.Sqrt(ox * ox + oy * oy);
        // Degenerate edges under 1E-06 units have no direction and so overlap nothing.
        if (length < 1E-06 || otherLength < 1E-06)
        {
            return 0.0;
        }

        double unitX = dx / length;
        double unitY = dy / length;
        // The cross product over the other edge's length is the sine of the angle between them;
        // above 0.02 (about 1.15°) they are not parallel.
        if (Math.Abs(unitX * oy - unitY * ox) / otherLength > 0.02)
        {
            return 0.0;
        }

        double sx = other.Start.X - edge.Start.X;
        double sy = other.Start.Y - edge.Start.Y;
        // The other edge's start must lie within 0.05 units of this edge's line.
        if (Math.Abs(unitX * sy - unitY * sx) > 0.05)
        {
            return 0.0;
        }

        // Both ends of other are projected onto this edge's direction, measured from its start.
        double from = Project(other.Start.X, other.Start.Y);
        double to = Project(other.End.X, other.End.Y);
        if (from > to)
        {
            (from, to) = (to, from);
        }

        // The projected interval is clipped to [0, length]; e.g. edge (0,0)-(10,0) and other
        // (12,0.01)-(4,0.01) give from 4 and to 12, so the overlap is 10 − 4 = 6.
        return Math.Max(0.0, Math.Min(length, to) - Math.Max(0.0, from));

        double Project(double x, double y) => (x - edge.Start.X) * unitX + (y - edge.Start.Y) * unitY;
    }

    /// <summary>
    /// Flattens points to Z = 0, drops any point within 1E-06 of the previous one, and drops a last
    /// point equal to the first.
    /// </summary>
    private static List<Vector3d> CleanRing(IReadOnlyList<Vector3d> points)
    {
        List<Vector3d> ring = new List<Vector3d>(points.Count);
        foreach (Vector3d item in points)
        {
            if (ring.Count > 0 && Math.Abs(ring[^1].X - item.X) < 1E-06 && Math.Abs(ring[^1].Y - item.Y) < 1E-06)
            {
                continue;
            }

            ring.Add(new Vector3d(item.X, item.Y, 0.0));
        }

        if (ring.Count > 1 && Math.Abs(ring[0].X - ring[^1].X) < 1E-06 && Math.Abs(ring[0].Y - ring[^1].Y) < 1E-06)
        {
            ring.RemoveAt(ring.Count - 1);
        }

        return ring;
    }

    /// <summary>
    /// Subtracts each taken ring from the block polygon in turn; any TopologyException gives up and
    /// returns no leftovers.
    /// </summary>
    private static List<List<Vector3d>> Remainders(IReadOnlyList<Vector3d> boundary, IReadOnlyList<IReadOnlyList<Vector3d>> taken)
    {
        var factory = new GeometryFactory();
        Geometry geometry = ToPolygon(factory, boundary);
        foreach (var ring in taken)
        {
            try
            {
                geometry = geometry.Difference(ToPolygon(factory, ring));
            }
            catch (TopologyException)
            {
                return [];
            }
        }

        var list = new List<List<Vector3d>>();
        CollectRings(geometry, list);
        // Slivers are discarded: rings under three vertices or with an absolute area of 0.05 or
        // less.
        return list.Select(CleanRing).Where(r => r.Count >= 3 && Math.Abs(new LotOutline(r).Area) > 0.05).ToList();
    }

    /// <summary>
    /// Walks nested collections recursively and keeps only polygon exterior rings, so holes are not
    /// carried into the leftovers.
    /// </summary>
    private static void CollectRings(Geometry geometry, List<List<Vector3d>> rings)
    {
        if (geometry is not Polygon polygon)
        {
            if (geometry is not GeometryCollection geometryCollection)
            {
                return;
            }

            for (int i = 0; i < geometryCollection.NumGeometries; i++)
            {
                CollectRings(geometryCollection.GetGeometryN(i), rings);
            }
        }
        else if (!polygon.IsEmpty)
        {
            // NetTopologySuite exterior rings repeat the first coordinate at the end; CleanRing in
            // Remainders removes it.
            rings.Add(polygon.ExteriorRing.Coordinates.Select((NetTopologySuite.Geometries.Coordinate c) => new Vector3d(c.X, c.Y, 0.0)).ToList());
        }
    }

    /// <summary>
    /// Points are cleaned first, then the first coordinate is appended, because a NetTopologySuite
    /// polygon shell must be explicitly closed.
    /// </summary>
    private static Polygon ToPolygon(GeometryFactory factory, IReadOnlyList<Vector3d> points)
    {
        var list = CleanRing(points).Select((Vector3d v) => new NetTopologySuite.Geometries.Coordinate(v.X, v.Y)).ToList();
        list.Add(list[0]);
        return factory.CreatePolygon(list.ToArray());
    }
}
