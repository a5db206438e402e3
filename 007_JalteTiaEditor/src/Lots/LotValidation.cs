using System.Globalization;
using System.Text.RegularExpressions;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Text;

namespace JalteTia.Editor.Lots;

/// <summary>
/// Lot-subsystem audit for a floor plan: lot outlines, numbering, area labels, stray lot texts,
/// dimensions on lot outlines, quadra labels and scale annotations are checked in one place.
/// </summary>
public static partial class LotValidation
{
    /// <summary>Tolerance, in drawing units, used to build and densify lot outlines.</summary>
    private const double BoundaryMargin = 0.01;

    /// <summary>
    /// A value that reads as a lot label ("LOTE 12", "Lote nº7"), an area, a quadra name or a <c>D=</c>/<c>R=</c> annotation.
    /// </summary>
    [GeneratedRegex(
        @"^(?:(?:LOTE|LT\.?)\s*[-.:nNº°]*\s*\d+|\d{1,3}(?:[.,]\d{3})*(?:[.,]\d+)?\s*(?:m²|m2|ha)?" +
        @"|(?:QUADRA|QD\.?|Q)\s*[-.:]?\s*[A-Z0-9]{1,4}|[DR]\s*=.*)$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex LotLabelShape();

    /// <summary>
    /// Whether <paramref name="e"/> is a closed polyline that looks like a lot — has a lot record, or sits on the configured lot layer.
    /// </summary>
    public static bool IsLot(Entity e) =>
        e is Polyline { IsClosed: true } d && (LotRecord.Of(d) is not null || string.Equals(d.Layer.Name, CadStrings.LotLayerLoteamento, StringComparison.OrdinalIgnoreCase));

    /// <summary>Whether any non-empty line of this text value reads as a lot label on its own.</summary>
    public static bool LooksLikeLotLabel(string value) =>
        value.Split(['\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Any(static l => LotLabelShape().IsMatch(l));

    /// <summary>Lot outlines of the current space with their densified vertices.</summary>
    public static List<(Polyline Entity, List<Vector3d> Vertices)> LotPolygons(Document d) =>
        d.CurrentSpace.Entities.Where(IsLot).Cast<Polyline>()
         .Select(static p => (Polyline: p, Outline: LotOutline.FromPolyline(p, BoundaryMargin)))
         .Where(static x => x.Outline is not null)
         .Select(static x => (x.Polyline, x.Outline!.Densify(BoundaryMargin)))
         .ToList();

    /// <summary>Whether a point lies on the outline of the polygon (vertex or edge), within <paramref name="tol"/>.</summary>
    public static bool OnBoundary(IReadOnlyList<Vector3d> polygon, Vector3d p, double tol)
    {
        for (var i = 0; i < polygon.Count; i++)
        {
            var o = polygon[i];
            // The modulo wraps the last vertex back to the first, so the closing edge is tested
            // too. An empty polygon never enters the loop and yields false.
            var e = polygon[(i + 1) % polygon.Count] - o;
            var len2 = e.X * e.X + e.Y * e.Y;
            // Projects p onto the edge and clamps t to [0, 1] so the nearest point stays on the
            // segment. A zero-length edge (repeated vertex) uses t = 0 and is judged as a single
            // point, avoiding a division by zero.
            var t = len2 < 1e-18 ? 0.0 : Math.Clamp(((p.X - o.X) * e.X + (p.Y - o.Y) * e.Y) / len2, 0.0, 1.0);
            var v = o + e * t - p;
            if (Math.Sqrt(v.X * v.X + v.Y * v.Y) <= tol)
                return true;
        }
        return false;
    }

    /// <summary>Every lot issue in the given space, in a deterministic order.</summary>
    public static LotCheck Check(Document d, ITextMeasurer? measurer = null)
    {
        var issues = new List<LotIssue>();
        List<(Polyline Line, LotRecord Lot)> labelled = LotLabeling.Labeled(d).ToList();
        var metersPerUnit = PaperUnits.MetersPerUnit(d);

        // Closed polylines on the lot layer that carry no lot record.
        var unlabelled = d.CurrentSpace.Entities.OfType<Polyline>()
            .Where(static p => p.IsClosed && LotRecord.Of(p) is null && IsLot(p)).ToList();
        if (unlabelled.Count > 0)
            issues.Add(new(LotIssueKind.MissingNumber, true,
                $"{unlabelled.Count}{CadStrings.MarkerLoteBalaoPapel}{CadStrings.LotLayerLoteamento}{CadStrings.LoteBalaoNaoLoteDraConfigPapel}",
                new List<ulong>(unlabelled.Select(static p => p.Handle))));

        // Groups are visited in ordinal key order so the issue list stays deterministic. Lots
        // without a quadra share the empty-string key.
        foreach (var g in labelled.GroupBy(static x => x.Lot.Quadra ?? string.Empty, StringComparer.Ordinal).OrderBy(static g => g.Key, StringComparer.Ordinal))
            CheckQuadra(g.Key, g.ToList(), issues);

        foreach (var (line, lot) in labelled)
        {
            var outline = LotOutline.FromPolyline(line, BoundaryMargin);
            if (outline is null)
                continue;
            var title = Title(lot);
            if (LotLabeling.LabelIsStale(lot, outline))
            {
                issues.Add(new(LotIssueKind.StaleLabels, true, title + CadStrings.LoteBalaoDesatualizado, new List<ulong> { line.Handle }));
                // A stale label already covers this lot, so the area checks are skipped to avoid
                // reporting the same lot twice.
                continue;
            }
            // Drawing units are converted to square meters by squaring the meters-per-unit factor;
            // e.g. at 0.001 m per unit, 1 000 000 square units is 1 m².
            var actual = outline.Area * metersPerUnit * metersPerUnit;
            // The tolerance is the larger of the boundary margin and one part per million of the
            // measured area; e.g. 500 m² allows 0.01 m², while 20 000 m² allows 0.02 m².
            if (Math.Abs(actual - lot.Area) > Math.Max(BoundaryMargin, actual * 1e-6))
            {
                issues.Add(new(LotIssueKind.StaleLabels, true,
                    $"{title}{CadStrings.LoteAnotadoPorQuadraDiverge}{LotGeometry.SquareMeters(lot.Area)}{CadStrings.LoteLabelViaEdicao2}{LotGeometry.SquareMeters(actual)}{CadStrings.LoteTabelaDesatualizada}",
                    new List<ulong> { line.Handle }));
                continue;
            }
            var area = LotGeometry.SquareMeters(actual);
            foreach (var area_t in LotLabeling.LabelsOf(d, line).OfType<Text>().Where(static t => LotRecord.Label(t)?.Kind == CadStrings.LotLabelKindArea))
                if (!string.Equals(area_t.Value.Trim(), area, StringComparison.Ordinal))
                    issues.Add(new(LotIssueKind.StaleLabels, true,
                        $"{title}{CadStrings.LoteAnotacaoDeArea}{area_t.Value}{CadStrings.LoteDiverge}{area}{CadStrings.LoteDiverge2}",
                        new List<ulong> { line.Handle, area_t.Handle }));
        }

        // Only texts pointing at lots marked SharedOnce are considered for duplicate ids; a group
        // needs two or more texts to be reported.
        var lotHandles = labelled.Where(static x => x.Lot.SharedOnce).Select(static x => x.Line.Handle).ToHashSet();
        foreach (var g in d.CurrentSpace.Entities.OfType<Text>()
                     .Select(static t => (Text: t, Label: LotRecord.Label(t)))
                     .Where(x => x.Label is { } label && label.Kind == CadStrings.LotLabelKindUnknown && label.Segment is not null && lotHandles.Contains(label.Owner))
                     .GroupBy(static x => x.Label!.Value.Segment)
                     .Where(static g => g.Count() > 1))
        {
            var labels = g.Select(static x => x.Text).ToList();
            issues.Add(new(LotIssueKind.DuplicateNumber, true,
                $"{CadStrings.TodoBalaoDeQuadraUni}{labels[0].Value}{CadStrings.LoteTemCasCCopiaExtras}{labels.Count}{CadStrings.LoteTemCasCCopiaExtras2}",
                new List<ulong>(labels.Select(static t => t.Handle))));
        }

        CheckOverlaps(d, issues);
        CheckQuadras(d, issues, measurer ?? ApproximateTextMeasurer.Instance);

        var staleScales = ScaleAnnotation.Stale(d);
        // Distinct scale values are listed in ascending order, each carrying the scale prefix and
        // formatted with the invariant culture.
        if (staleScales is { Count: > 0 })
            issues.Add(new(LotIssueKind.StaleAnnotation, false,
                $"{staleScales.Count}{CadStrings.LoteBalaoDesatualizadoPelaGeometriaQueAnota}{string.Join(", ", staleScales.Select(static e => ScaleAnnotation.Of(e).Value.Item3).Distinct().Order().Select(static n => CadStrings.ScaleLabelPrefix + n.ToString(CultureInfo.InvariantCulture)))}{CadStrings.DescincavelCambiar2}",
                new List<ulong>(staleScales.Select(static e => e.Handle))));

        // The quadra count includes the empty key once whenever any lot lacks a quadra.
        return new(labelled.Count, labelled.Select(static x => x.Lot.Quadra ?? string.Empty).Distinct(StringComparer.Ordinal).Count(), issues);
    }

    private static void CheckQuadra(string quadra, List<(Polyline Line, LotRecord Lot)> lots, List<LotIssue> issues)
    {
        var name = quadra.Length == 0 ? CadStrings.ScopeNoQuadra : CadStrings.QuadraBuscar + quadra;
        var numbered = new List<(Polyline Line, int Number)>();
        foreach (var (line, lot) in lots)
            if (int.TryParse(lot.Number, NumberStyles.None, CultureInfo.InvariantCulture, out var number))
                numbered.Add((line, number));
            else
                issues.Add(new(LotIssueKind.InvalidNumber, false,
                    $"{name}{CadStrings.LoteTemRotuloCComNumeroIlegivel}{lot.Number}{CadStrings.DeslocarRodarAtribuirSuplantarPapelBalao}",
                    new List<ulong> { line.Handle }));

        foreach (var tied in numbered.GroupBy(static x => x.Number).Where(static g => g.Count() > 1))
            issues.Add(new(LotIssueKind.DuplicateNumber, true,
                $"{name}{CadStrings.NumeroNumeroCasaobaETXNumeroAoColoraAnexo}{tied.Key}{CadStrings.ExcluirLimite}{tied.Count()}{CadStrings.AnexarLayerTamanhoTextoLimite}",
                new List<ulong>(tied.Select(static x => x.Line.Handle))));
        // With no readable numbers there is no range to examine, and Min/Max on an empty set would
        // throw.
        if (numbered.Count == 0)
            return;

        var present = numbered.Select(static x => x.Number).ToHashSet();
        var lo = present.Min();
        var hi = present.Max();
        // Every integer from the lowest to the highest number present that has no lot; e.g.
        // numbers {3, 4, 7} give lo 3, hi 7 and missing [5, 6]. Numbers below the lowest present,
        // such as 1 and 2 here, are never reported.
        var missing = Enumerable.Range(lo, hi - lo + 1).Where(n => !present.Contains(n)).ToList();
        if (missing.Count > 0)
            issues.Add(new(LotIssueKind.OutOfOrder, true,
                $"{name}{CadStrings.FaltandoDeslocarRodarAtribuirSuplantarPapelBalao}{Ranges(missing)}{CadStrings.LoteRenumeraRecontagemDeExtras}{lo}{CadStrings.LoteRenumeraAte}{hi}{CadStrings.DescincavelCambiar2}",
                Array.Empty<ulong>()));

        // The reading order is only judged for a complete, gap-free, duplicate-free numbering.
        if (numbered.Count < 2 || present.Count != numbered.Count || missing.Count > 0)
            return;
        // When any lot's outline fails to build the reading order is not judged, since a null
        // would throw inside ReadingOrder.
        var outlines = numbered.ToDictionary(static x => x, static x => LotOutline.FromPolyline(x.Line, BoundaryMargin));
        if (outlines.ContainsValue(null))
            return;
        var order = LotLabeling.ReadingOrder(numbered, x => outlines[x]!).Select(static x => x.Number).ToList();
        // Reading order must step by exactly one in a single direction; e.g. [1, 2, 3] is rising,
        // [3, 2, 1] is falling, and [1, 3, 2] is neither.
        var rising = order.Zip(order.Skip(1)).All(static p => p.Second == p.First + 1);
        var falling = order.Zip(order.Skip(1)).All(static p => p.Second == p.First - 1);
        if (!rising && !falling)
            issues.Add(new(LotIssueKind.OutOfOrder, false, name + CadStrings.LoteNumeracaoDeCasa + Ranges(order) + CadStrings.DescincavelCambiar2, numbered.Select(static x => x.Line.Handle).ToList()));
    }

    /// <summary>Lot-like texts without a lot record standing inside a lot, and linear dimensions with both ends on a lot outline.</summary>
    private static void CheckOverlaps(Document d, List<LotIssue> issues)
    {
        var lots = LotPolygons(d);
        if (lots.Count == 0)
            return;

        var inside = new List<ulong>();     // a lot-like text standing inside a lot
        var detached = new List<ulong>();   // a dimension whose ends both sit on a lot outline

        foreach (var e in d.CurrentSpace.Entities)
        {
            if (e is Text label)
            {
                // Texts that carry their own record are judged by other checks.
                if (LotRecord.Label(label) is not null || QuadraRecord.Of(label) is not null || ScaleAnnotation.IsAnnotation(label))
                    continue;
                if (!LooksLikeLotLabel(label.Value))
                    continue;  // not a lot label at all (site name, wall note), so its position means nothing
                // Aligned texts are located by their alignment point, because the insert point
                // alone may not reflect where the text is shown.
                var at = label.UsesAlignmentPoint ? label.AlignmentPoint : label.InsertPoint;
                if (lots.Exists(p => LotGeometry.Contains(p.Vertices, at)))
                    inside.Add(label.Handle);
                continue;
            }
            if (e is MText mtext)
            {
                // Imported drawings may carry plain MText lot numbers; they are judged by their plain text and insert point.
                if (!LooksLikeLotLabel(mtext.PlainText))
                    continue;
                if (lots.Exists(p => LotGeometry.Contains(p.Vertices, mtext.InsertPoint)))
                    inside.Add(mtext.Handle);
                continue;
            }
            if (e is not Dimension { Type: DimensionType.Rotated or DimensionType.Aligned } dim)
                continue;

            // Only a dimension whose two ends sit on a lot outline is judged.
            var tolerance = Math.Max(1e-6, (dim.SecondPoint - dim.FirstPoint).Length * 1e-4);
            var pass = lots.Exists(p => OnBoundary(p.Vertices, dim.FirstPoint, tolerance)
                                        && OnBoundary(p.Vertices, dim.SecondPoint, tolerance));
            if (pass)
                detached.Add(dim.Handle);
        }

        if (inside.Count > 0)
            issues.Add(new(LotIssueKind.LooseText, true, $"{inside.Count}{CadStrings.BalaoTextoOuCotaEntraNoInte}", inside));
        if (detached.Count > 0)
            issues.Add(new(LotIssueKind.LooseDimension, true, $"{detached.Count}{CadStrings.RuleDimensaoPisaOLimiteMasSe}", detached));
    }

    private static void CheckQuadras(Document d, List<LotIssue> issues, ITextMeasurer measurer)
    {
        List<(Entity Entity, QuadraRecord Quadra)> quadras = QuadraLabeling.Labeled(d).ToList();
        var labels = d.CurrentSpace.Entities.OfType<Text>()
            .Where(static t => LotRecord.Label(t) is { } label && label.Kind != CadStrings.LotLabelKindQuadra)
            .Select(t => (Text: t, Box: ScaleAnnotation.BoxOf(t, measurer))).Where(static x => x.Box is not null).ToList();
        foreach (var (e, q) in quadras)
        {
            if (ScaleAnnotation.BoxOf(e, measurer) is not { } qbox)
                continue;
            // The quadra box is shrunk to 90% in each half-extent so that labels only grazing its
            // edge are not counted as overlaps.
            var inner = qbox with { HalfW = qbox.HalfW * .9, HalfH = qbox.HalfH * .9 };
            var crossed = labels.Where(x => x.Box!.Value.Overlaps(inner)).Select(static x => x.Text).ToList();
            if (crossed.Count > 0)
                issues.Add(new(LotIssueKind.QuadraOverLabel, false,
                    $"{CadStrings.QuadraBalaoCruzaOutroBalao}{q.Name}{CadStrings.QuadraBalaoCruzaOutroBalao2}{crossed.Count}{CadStrings.QuadraBalaoCruzaLista}{string.Join(", ", crossed.Take(3).Select(static t => t.Value))}{')'}",
                    new List<ulong> { e.Handle }.Concat(crossed.Select(static t => t.Handle)).ToList()));
        }
        // Quadra names are compared ignoring case, so "A" and "a" count as the same quadra.
        foreach (var g in quadras.GroupBy(static x => x.Quadra.Name, StringComparer.OrdinalIgnoreCase).Where(static g => g.Count() > 1))
            issues.Add(new(LotIssueKind.DuplicateQuadra, true,
                $"{CadStrings.BalaoDeQuadraStrQuadraContemVezesEntIAnexarAscendenteExcluir}{CadStrings.QuadraBalaoCruzaOutroBalao}{g.Key}{CadStrings.QuadraRepetidaVezes}{g.Count()}{CadStrings.QuadraRepetidaFim}",
                new List<ulong>(g.Select(static x => x.Entity.Handle))));
        if (QuadraLabeling.HasStale(d))
            issues.Add(new(LotIssueKind.StaleQuadra, false, CadStrings.RuleBalaoDeQuadraDesatualizado, Array.Empty<ulong>()));
    }

    private static string Title(LotRecord d) => (d.Quadra is { Length: > 0 } s ? CadStrings.QuadraBuscar + s + CadStrings.VistaQuadraBalao : CadStrings.LotLayerLoteamento2) + d.Number;

    /// <summary>Lists up to twenty numbers, followed by how many more were left out.</summary>
    private static string Ranges(IEnumerable<int> xs)
    {
        // The input is materialized once, so the count and the first twenty items come from a
        // single enumeration; e.g. 25 numbers list 20 of them followed by a count of 5.
        var all = xs.ToList();
        return string.Join(", ", all.Take(20).Select(static n => n.ToString(CultureInfo.InvariantCulture))) + (all.Count > 20 ? $"{CadStrings.SelRepeatAnexoRegua}{all.Count - 20}" : string.Empty);
    }
}
