/*
 * Builds scale-specific copies of a drawing's annotations on layers named base-scale, and lets
 * callers query, clear and rebuild them. These annotations are street names, public-area texts,
 * quadra labels and lot labels. Each created entity carries a JSON app-data record that names its
 * base entity, a subject, the scale and, for lot texts, the lot signature. Annotate clears the
 * scale's earlier annotations and then runs in order: streets, public areas, quadras, lots, then
 * moving quadra labels that overlap others. Of reads the record back, and Scales, Stale and Remove
 * are built on it.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Text;

namespace JalteTia.Editor.Lots;

/// <summary>O resumo de <c>montaEscala</c>: a anotação por escala nas layers <c>-&lt;escala&gt;</c>.</summary>
public static partial class ScaleAnnotation
{
    /// <summary>O carimbo da linha, no <c>UMB_DATA</c>.</summary>
    public const string RecordName = "UMB_ANOTACAO";

    public const string StreetLayer = "RUA-NOME";
    public const string PublicAreaLayer = "AREAS-PUBLICAS";
    /// <summary>
    /// Paper heights in millimetres. Step 2 multiplies them by the scale factor, and PublicNameMm
    /// also widens the search radius for leader lines.
    /// </summary>
    public const double PublicNameMm = 2.5;
    public const double PublicAreaMm = 2d;

    /// <summary>
    /// Values written to the record's subject field. Step 5 uses QuadraSubject to tell quadra
    /// labels apart from all other annotations.
    /// </summary>
    private const string StreetSubject = "rua";
    private const string PublicSubject = "area-publica";
    private const string QuadraSubject = "quadra";
    private const string AreaSubject = "area";
    private const string SideSubject = "lado";
    private const string NumberSubject = "numero";
    private const string LeaderSubject = "chamada";

    /// <summary>As layers-base que uma escala anota.</summary>
    public static readonly IReadOnlyList<string> BaseLayers =
        [LotStreets.Layer, LotLabelSettings.Layer, StreetNames.Layer, "QUADRAS", StreetLayer, PublicAreaLayer];

    /// <summary>Os códigos das áreas públicas, pela layer.</summary>
    public static readonly IReadOnlyDictionary<string, string> PublicAreas =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["AVN-COMUNITARIA"] = "AVN",
            ["AVN-COM-LAGAOVO"] = "AVN",
            ["AREA-VERDE"] = "AV",
            ["EI"] = "EI",
            ["ES"] = "ES",
        };

    /// <summary>As cores do AutoCAD das camadas-base.</summary>
    private static readonly Dictionary<string, int> BaseColors = new(StringComparer.Ordinal)
    {
        [LotStreets.Layer] = 4,
        [LotLabelSettings.Layer] = 8,
        [StreetNames.Layer] = 7,
        ["QUADRAS"] = 8,
        [StreetLayer] = 7,
        [PublicAreaLayer] = 3,
    };

    /// <summary><c>NOME-&lt;escala&gt;</c>.</summary>
    public static string LayerName(string baseLayer, int scale) =>
        string.Create(CultureInfo.InvariantCulture, $"{baseLayer}-{scale}");

    /// <summary>
    /// The greedy base group backtracks to the last hyphen before 2 to 6 digits. "RUA-NOME-1000"
    /// gives base "RUA-NOME" and scale 1000, while "QUADRAS-5" does not match.
    /// </summary>
    [GeneratedRegex(@"^(?<base>.+)-(?<scale>\d{2,6})$", RegexOptions.CultureInvariant)]
    private static partial Regex ScaleLayerPattern();

    /// <summary>A escala que uma layer carrega: só vale a convenção sobre layers-base, para não tomar
    /// uma layer de outro código que termine em <c>-número</c> pela de uma escala.</summary>
    public static int? ScaleOfLayer(string name)
    {
        // The base must be one of BaseLayers, ignoring case. At most six digits means int.Parse
        // cannot overflow.
        var m = ScaleLayerPattern().Match(name);
        return m.Success && BaseLayers.Contains(m.Groups["base"].Value, StringComparer.OrdinalIgnoreCase)
            ? int.Parse(m.Groups["scale"].Value, CultureInfo.InvariantCulture)
            : null;
    }

    /// <summary>Uma anotação por escala: apagável e refazível sem tocar na base.</summary>
    public static bool IsAnnotation(Entity e)
    {
        // Only the presence of a non-empty record is checked here, not whether it parses.
        var tag = e.GetAppData(RecordName);
        return tag is not null && tag.Length > 0;
    }

    /// <summary>O registo do <c>UMB_ANOTACAO</c>: o lote-base, a coisa anotada, a escala e o carimbo da
    /// linha.</summary>
    public static (ulong Handle, string Subject, int Scale, string Source)? Of(Entity e)
    {
        // Returns null when there is no record, when it is not a JSON object, or when base is not
        // hex. A missing subject or source becomes an empty string, and a missing scale becomes 0.
        var tag = e.GetAppData(RecordName);
        if (tag is null)
            return null;

        try
        {
            // Tag writes the handle as hexadecimal, so "1A3" reads back as 419.
            if (JsonNode.Parse(tag) is not JsonObject j
                || !ulong.TryParse((string?)j["base"], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var b))
                return null;
            return (b, (string?)j["subject"] ?? string.Empty, (int?)j["scale"] ?? 0,
                (string?)j["source"] ?? string.Empty);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>As escalas já anotadas no título.</summary>
    public static IReadOnlyList<int> Scales(Document d) =>
        [.. d.CurrentSpace.Entities
            .Select(Of)
            .Where(x => x is not null)
            .Select(x => x!.Value.Scale)
            .Distinct()
            .Order()];

    /// <summary>As layers a congelar para mostrar uma escala: as da base e as das outras escalas.</summary>
    public static List<Layer> FrozenFor(Document d, int scale) =>
        [.. d.Layers.Where(l => BaseLayers.Contains(l.Name, StringComparer.OrdinalIgnoreCase)
                                || (ScaleOfLayer(l.Name) is { } s && s != scale))];

    /// <summary>As anotações que não acompanham a base atual: o que se apagou dela, ou o que lhe mudou.</summary>
    public static List<Entity> Stale(Document d)
    {
        // Maps each labeled lot's handle to its current signature, for comparison with the
        // signature stored when the annotation was made.
        var current = LotLabeling.Labeled(d).ToDictionary(x => x.Lot.Handle, x => x.Record.Signature);
        // Handles of every entity in the current space. An annotation whose base handle is missing
        // here has lost its base.
        var handles = d.CurrentSpace.Entities.Select(x => x.Handle).ToHashSet();
        return [.. d.CurrentSpace.Entities.Where(x =>
        {
            var r = Of(x);
            // Annotations with an empty source (streets, public areas, quadras) are stale only
            // when their base is gone. A base that still exists but is no longer a labeled lot
            // does not count as stale.
            return r is not null
                   && (!handles.Contains(r.Value.Handle)
                       || (current.TryGetValue(r.Value.Handle, out var now) && r.Value.Source.Length > 0
                                                                            && now != r.Value.Source));
        })];
    }

    /// <summary>Apaga uma escala, ou todas: as anotações criadas.</summary>
    public static int Remove(Document d, Transaction tr, int? scale)
    {
        // A null scale matches annotations of every scale. The list is materialised before erasing
        // so the enumeration is not read while it changes.
        var doomed = d.CurrentSpace.Entities
            .Where(e => Of(e) is { } r && (scale is null || r.Scale == scale))
            .ToList();
        tr.Erase(doomed);
        return doomed.Count;
    }

    /// <summary>Faz uma escala: apaga a anterior, copia os nomes das ruas e das áreas públicas para as layers
    /// da escala e acrescenta os rótulos dos lotes e das quadras.
    /// <paramref name="minTextMm"/> é o limite inferior imposto às alturas dos textos.</summary>
    public static ScaleAnnotationResult Annotate(Document d, Transaction tr, ITextMeasurer measurer,
        int scale, bool detail, double? minTextMm = null)
    {
        // Rejected before anything is removed or created.
        if (scale <= 0)
            throw new ArgumentOutOfRangeException(nameof(scale), "Indique uma escala (por exemplo 500).");

        // Clearing this scale first makes a rerun replace its annotations instead of doubling
        // them, inside the same transaction.
        Remove(d, tr, scale);

        // factor turns paper millimetres into drawing units. If UnitsPerMm were 0.001, a 2.5 mm
        // text at 500 would be 2.5 × 500 × 0.001 = 1.25 units high.
        var u = PaperUnits.UnitsPerMm(d);
        var factor = scale * u;
        // Used both for square-metre areas and by the lot layout.
        var mpu = PaperUnits.MetersPerUnit(d);
        // Copied texts are resized by scale / plotScale. For example, height 1.0 with plot scale
        // 1000 becomes 0.5 at scale 500.
        var plotScale = LotLabeling.DefaultPlotScale(d);
        // texts gathers every entity created here for the result. ensured caches each scale layer
        // by base name, and its values give the result's layer list.
        var texts = new List<Entity>();
        var ensured = new Dictionary<string, Layer>(StringComparer.Ordinal);

        // Lot texts use the lot style, and quadra labels use the quadra style.
        var style = LotLabeling.EnsureStyle(d, tr, measurer);
        var netStyle = QuadraLabeling.EnsureStyle(d, tr);

        // As opções dos rótulos vêm das que a maioria dos lotes já usa; sem lote, das padrão.
        var lots = LotLabeling.Labeled(d)
            .Select(x => (Polyline: x.Lot, x.Record, Outline: LotOutline.FromPolyline(x.Lot, 0.01)))
            .Where(x => x.Outline is not null)
            .ToList();
        // Lots are grouped on six record fields, and the largest group's first record supplies the
        // options. With no labeled lots, fixed defaults are used.
        var labelOptions = lots.Count > 0
            ? LotLabelSettings.From(lots.GroupBy(x => (x.Record.NumberMm, x.Record.AreaMm, x.Record.SideMm,
                    x.Record.SharedOnce, x.Record.Azimuth, x.Record.NumberFormat))
                .MaxBy(g => g.Count())!.First().Record).Options
            : LotLabeling.Options(2.6, 1.8, 1.6, false, true, false, NumberSubject, null);
        // Each size below the floor is raised to it and larger sizes stay. With floor 2.0, AreaMm
        // 1.8 becomes 2.0 and NumberMm 2.6 is unchanged.
        if (minTextMm is { } floor)
            labelOptions = labelOptions with
            {
                SideMinMm = Math.Max(labelOptions.SideMinMm, floor), SideMm = Math.Max(labelOptions.SideMm, floor),
                SideMaxMm = Math.Max(labelOptions.SideMaxMm, floor),
                CenterMinMm = Math.Max(labelOptions.CenterMinMm, floor),
                AreaMm = Math.Max(labelOptions.AreaMm, floor), NumberMm = Math.Max(labelOptions.NumberMm, floor)
            };
        // Quadra text is turned off in the lot layout because step 3 draws quadra labels
        // separately.
        var scaleLayout = new LotLabelLayout(measurer, style, factor,
            labelOptions with { MetersPerUnit = mpu, ShowQuadra = false });

        // Counts street-name copies made.
        var renames = 0;

        // 1. Os nomes das ruas: o original vai para a layer-base, a cópia reduzida para a da escala.
        var baseLayer = EnsureLayer(d, tr, StreetLayer, BaseColors[StreetLayer]);
        // Taken as a list before the loop, which changes layers and adds entities.
        foreach (var t in d.CurrentSpace.Entities.OfType<Text>().Where(t =>
                     !IsAnnotation(t) && LotStreets.IsStreetName(t.Value)).ToList())
        {
            // The original moves to the base street layer. The transaction is told before the
            // layer is set, as at every edit of an existing entity here.
            if (t.Layer != baseLayer)
            {
                tr.Modify(t);
                t.Layer = baseLayer;
            }
            // The clone's handle is set to 0 so it does not carry the original's handle.
            var copy = (Text)t.Clone();
            copy.Handle = 0;
            copy.Layer = ScaleLayer(StreetLayer);
            // Height is multiplied before dividing, so a whole-number plotScale does not truncate
            // the ratio.
            copy.Height = t.Height * scale / plotScale;
            // Texts anchored at an alignment point need their insert point recomputed after the
            // height change.
            if (copy.UsesAlignmentPoint)
                copy.UpdateInsertPointFromAlignment(measurer);
            // The base is the original street text, not a lot, so the source stays empty.
            Add(copy, t.Handle, StreetSubject);
            renames++;
        }

        // 2. As áreas públicas: os textos escritos à mão e, onde faltam, o código e a área.
        var byPublicLayer = 0;
        // Public polygons are closed, non-annotation polylines on a PublicAreas layer whose
        // outline can be built.
        var baseArea = EnsureLayer(d, tr, PublicAreaLayer, BaseColors[PublicAreaLayer]);
        var publicByHand = d.CurrentSpace.Entities.OfType<Polyline>()
            .Where(x => x.IsClosed && !IsAnnotation(x) && PublicAreas.ContainsKey(x.Layer.Name))
            .Select(x => (Plan: x, Outline: LotOutline.FromPolyline(x, 0.01)))
            .Where(z => z.Outline is not null)
            .ToList();
        // Compared by reference. Polygons that already have a hand-written text get no generated
        // code in the later loop.
        var claimed = new HashSet<Polyline>(ReferenceEqualityComparer.Instance);

        // Texts that are lot or quadra labels, or annotations, are excluded. The rest are listed
        // before the loop because it edits and adds entities.
        foreach (var t in d.CurrentSpace.Entities.Where(e =>
                         (e is Text or MText) && !IsAnnotation(e)
                         && LotRecord.Label(e) is null && QuadraRecord.Of(e) is null).ToList())
        {
            // The anchor is the alignment point when a Text uses one, otherwise the insert point.
            var (s, at) = t switch
            {
                Text tx => (tx.Value, tx.UsesAlignmentPoint ? tx.AlignmentPoint : tx.InsertPoint),
                MText mx => (mx.PlainText, mx.InsertPoint),
                _ => (string.Empty, Vector3d.Zero),
            };
            // Street names were handled in step 1.
            if (LotStreets.IsStreetName(s))
                continue;
            // The first listed public polygon containing the anchor wins when areas overlap.
            var topIndex = publicByHand.FindIndex(z => z.Outline!.Contains(at));
            if (topIndex >= 0)
            {
                if (t.Layer != baseArea)
                {
                    tr.Modify(t);
                    t.Layer = baseArea;
                }
                // The copy goes on the scale layer with a resized height, as with street names.
                var copy = t.Clone();
                copy.Handle = 0;
                copy.Layer = ScaleLayer(PublicAreaLayer);
                if (copy is Text ct)
                {
                    ct.Height *= scale / plotScale;
                    if (ct.UsesAlignmentPoint)
                        ct.UpdateInsertPointFromAlignment(measurer);
                }
                else if (copy is MText mt)
                    mt.Height *= scale / plotScale;
                // Tagged with the polygon rather than the text, and the polygon is marked as
                // claimed.
                Add(copy, publicByHand[topIndex].Plan.Handle, PublicSubject);
                claimed.Add(publicByHand[topIndex].Plan);
            }
            else
            {
                // Um código de área pública fora das áreas: ele e as linhas de chamada que levam a uma
                // delas passam para a layer-base.
                var leader = s.Split('\n')[0].Trim();
                // Skipped when there are no public polygons or the first line starts with no code.
                if (publicByHand.Count == 0 || !PublicAreas.Values.Any(v => leader.StartsWith(v, StringComparison.OrdinalIgnoreCase)))
                    continue;
                // The search radius is half the text box width times PublicNameMm. A half-width of
                // 4 gives 10. Without a box the radius is 0.
                var h = (BoxOf(t, measurer)?.HalfW ?? 0) * PublicNameMm;
                // Lines on the text's layer qualify when one end lies within the radius of the
                // anchor and the other end lies inside a public polygon.
                var segments = d.CurrentSpace.Entities.OfType<Line>()
                    .Where(g => !IsAnnotation(g) && g.Layer == t.Layer
                                && (((g.End - at).Length <= h
                                     && publicByHand.Exists(z => z.Outline!.Contains(g.Start)))
                                    || ((g.Start - at).Length <= h
                                        && publicByHand.Exists(z => z.Outline!.Contains(g.End)))))
                    .ToList();
                // The text and its leader lines are only moved to the base layer. No scale copy is
                // made, and no polygon is claimed.
                foreach (var e in segments.Cast<Entity>().Append(t))
                {
                    tr.Modify(e);
                    e.Layer = baseArea;
                }
            }
        }

        // Polygons without a hand-written text get a generated code and area at the point Pole
        // returns. Its tolerance is √area / 200, but never below 0.001.
        foreach (var (plan, outline) in publicByHand.Where(z => !claimed.Contains(z.Plan)))
        {
            var ring = outline!.Densify(0.01);
            var pole = LotGeometry.Pole(ring, Math.Max(0.001, Math.Sqrt(outline.Area) / 200)).Item1;
            var code = PublicAreas[plan.Layer.Name];
            // Square drawing units become square metres through mpu squared.
            var area = LotGeometry.SquareMeters(outline.Area * mpu * mpu);
            var nameHeight = PublicNameMm * factor;
            var areaHeight = PublicAreaMm * factor;
            // The code sits 0.9 area-height above the point and the area 0.9 name-height below it.
            // With factor f that is 1.8f up and 2.25f down.
            Add(NewText(ScaleLayer(PublicAreaLayer), code, pole + new Vector3d(0, areaHeight * 0.9, 0), 0, nameHeight, style),
                plan.Handle, PublicSubject);
            Add(NewText(ScaleLayer(PublicAreaLayer), area, pole - new Vector3d(0, nameHeight * 0.9, 0), 0, areaHeight, style),
                plan.Handle, PublicSubject);
            // Counts polygons that got generated texts.
            byPublicLayer++;
        }

        // 3. As quadras.
        var quadraCount = 0;
        // Keeps what step 5 needs to move a label again.
        var quadraLabels = new List<(Entity Label, ulong Owner, List<IReadOnlyList<Vector3d>> Rings, double? Axis,
            string Name, QuadraRecord Record, List<Vector3d> Mids, bool SingleRow, int BackSide)>();
        var byHandle = d.CurrentSpace.Entities.ToDictionary(e => e.Handle);
        foreach (var (entity, quadra) in QuadraLabeling.Labeled(d).ToList())
        {
            // Lot handles are resolved to polylines, and those without a buildable outline are
            // dropped.
            var members = quadra.Lots
                .Select(x => byHandle.GetValueOrDefault(x))
                .OfType<Polyline>()
                .Select(x => LotOutline.FromPolyline(x, 0.01))
                .OfType<LotOutline>()
                .ToList();
            List<IReadOnlyList<Vector3d>> rings;
            // A border outline (handle not 0, resolvable, buildable) gives a single ring.
            // Otherwise each member lot supplies its own ring.
            if (quadra.Outline != 0
                && byHandle.GetValueOrDefault(quadra.Outline) is Polyline border
                && LotOutline.FromPolyline(border, 0.01) is { } borderOutline)
                rings = [borderOutline.Densify(0.01)];
            else
                rings = members.Select<LotOutline, IReadOnlyList<Vector3d>>(x => x.Densify(0.01)).ToList();
            // With no ring there is nowhere to place the label.
            if (rings.Count == 0)
                continue;

            // The row axis exists only when there are member lots.
            double? axis = members.Count > 0 ? LotLabeling.RowAxis(members) : null;
            var name = "Q" + quadra.Name;
            var mids = members.SelectMany(x => x.Edges().Select(g => g.Mid)).ToList();
            var singleRow = QuadraLabeling.SingleRow(members, axis);
            // The back side is computed only for single-row quadras; otherwise it is 1.
            var backSide = singleRow ? QuadraLabeling.BackSide(d, rings, axis) : 1;
            // Edge midpoints are passed only in detail mode.
            var (at, rotation, height) = QuadraLabeling.Place(rings, name, measurer, netStyle, factor, quadra.HeightMm,
                axis, detail ? mids : null, singleRow, backSide);
            var label = NewText(ScaleLayer("QUADRAS"), name, at, rotation, height, netStyle);
            label.Transparency = CadTransparency.FromPercent(55);
            Add(label, entity.Handle, QuadraSubject);
            quadraLabels.Add((label, entity.Handle, rings, axis, name, quadra, mids, singleRow, backSide));
            quadraCount++;
        }

        // 4. Os lotes: cada contorno orientado pela frente e planejado antes de se pôr qualquer rótulo.
        var outlines = new List<LotOutline>();
        // Each lot is made clockwise, then rotated so its first edge is the one whose midpoint is
        // nearest the record's front.
        foreach (var (_, record, outline) in lots)
        {
            var clockwise = outline!.Clockwise();
            var edges = clockwise.Edges();
            var front = Enumerable.Range(0, edges.Count).MinBy(i => (edges[i].Mid - record.Front).Length);
            var oriented = LotSides.Oriented(clockwise, front);
            outlines.Add(oriented);
            scaleLayout.AddLot(oriented.Densify(0.01));
            foreach (var edge in oriented.Edges())
                scaleLayout.ExpectSegment(LotLabelLayout.SegmentKey(edge));
        }

        var omittedCount = 0;
        var crampedCount = 0;
        var smallestHeight = double.MaxValue;
        var omissions = new Dictionary<ulong, (IReadOnlyList<LotOmission>, bool)>();

        // outlines[i] matches lots[i] because both loops walk lots in the same order.
        for (var i = 0; i < lots.Count; i++)
        {
            var (p, record, _) = lots[i];
            var plan = scaleLayout.Place(new LotLabelInput(outlines[i], record.Number, record.Quadra, null));
            // Omissions required by rule are not counted.
            omittedCount += plan.Omitted.Count(o => !o.ByRule);
            // A lot counts as cramped when its area is hidden or its centre fit is Leader,
            // NumberOnly or None.
            if (!plan.AreaShown ||
                plan.Fit is CenterFit.Leader or CenterFit.NumberOnly or CenterFit.None)
                crampedCount++;
            // Omission details are kept only in detail mode.
            if (detail)
            {
                if (plan.Omitted.Count > 0 || !plan.AreaShown)
                    omissions[p.Handle] = (plan.Omitted, !plan.AreaShown);
            }

            // Recorded in paper millimetres by dividing by factor, and only for texts that will be
            // drawn.
            foreach (var t in plan.Texts.Where(Shown))
                smallestHeight = Math.Min(smallestHeight, t.Height / factor);

            foreach (var t in plan.Texts.Where(Shown))
            {
                // Area texts go to the LotLabelSettings layer, side texts to the StreetNames
                // layer, and the rest to the LotStreets layer.
                var (layer, subject) = t.Kind switch
                {
                    LotTextKind.Area => (LotLabelSettings.Layer, AreaSubject),
                    LotTextKind.Side => (StreetNames.Layer, SideSubject),
                    _ => (LotStreets.Layer, NumberSubject),
                };
                // The lot signature is stored as the source so Stale can detect later changes to
                // the lot.
                Add(NewText(ScaleLayer(layer), t.Value, t.At, t.Rotation, t.Height, style), p.Handle, subject,
                    record.Signature);
            }

            // A leader is drawn in detail mode, or when a number text is shown.
            if (plan.Leader is { } leaderLine
                && (detail || plan.Texts.Any(t => t.Kind == LotTextKind.Number)))
            {
                // Created without Add, so it is tagged and returned but not registered as a layout
                // obstacle.
                var line = new Line(ScaleLayer(LotStreets.Layer), leaderLine.Item1, leaderLine.Item2)
                {
                    Color = CadColor.ByLayer,
                    LineTypeName = "ByLayer",
                    LineWeight = LineWeight.ByLayer,
                };
                line.SetAppData(RecordName, Tag(p.Handle, LeaderSubject, scale, record.Signature));
                tr.Add(line);
                texts.Add(line);
            }
        }

        // 5. Os rótulos de quadra que caem em cima dos dos lotes procuram outro lugar.
        var placedBoxes = texts
            .Where(e => (e is Text or MText) && Of(e) is { } r && r.Subject != QuadraSubject)
            .Select(e => BoxOf(e, measurer))
            .OfType<LabelBox>()
            .ToList();
        // Lot rings that moved quadra labels should keep off.
        var lotRings = outlines.Select<LotOutline, IReadOnlyList<Vector3d>>(x => x.Densify(0.01)).ToList();

        // Only labels whose box overlaps a non-quadra annotation are moved.
        for (var i = 0; i < quadraLabels.Count; i++)
        {
            var q = quadraLabels[i];
            // Overlap is checked against every street, public-area and lot annotation box.
            if (BoxOf(q.Label, measurer) is not { } box || !placedBoxes.Exists(box.Overlaps))
                continue;
            // Because the tuple is written back below, labels placed later see earlier moved
            // positions.
            var others = quadraLabels
                .Where((_, j) => j != i)
                .Select(x => BoxOf(x.Label, measurer))
                .OfType<LabelBox>();
            var blocked = QuadraLabeling.Obstacles(q.Rings, placedBoxes.Concat(others), factor);
            var spot = QuadraLabeling.PlaceFree(q.Rings, q.Name, measurer, netStyle, factor, q.Record.HeightMm, q.Axis,
                detail ? q.Mids : null, blocked, lotRings, q.SingleRow, q.BackSide, null);
            // With no free spot, the original label stays.
            if (spot is null)
                continue;

            // The old label is erased and dropped from the result before its replacement is added.
            tr.Erase(q.Label);
            texts.Remove(q.Label);
            var moved = QuadraLabeling.Build(d, tr, measurer, ScaleLayer("QUADRAS"), q.Name, spot, netStyle);
            Add(moved, q.Owner, QuadraSubject);
            // The tuple is a copy, so the change must be stored back into the list.
            q.Label = moved;
            quadraLabels[i] = q;
        }

        // Omitted and cramped counts are reported only in detail mode. A smallest height still at
        // MaxValue means no text was shown, and is reported as 0.
        return new ScaleAnnotationResult(scale, detail, lots.Count, quadraCount, renames, byPublicLayer,
            detail ? omittedCount : 0, detail ? crampedCount : 0,
            smallestHeight == double.MaxValue ? 0 : smallestHeight, texts,
            [.. ensured.Values.Select(l => l.Name).Order(StringComparer.Ordinal)])
        {
            Omissions = omissions
        };

        // Detail mode shows every kind except quadra text; otherwise only lot numbers are shown.
        bool Shown(LotPlacedText t) =>
            detail ? t.Kind != LotTextKind.Quadra : t.Kind == LotTextKind.Number;

        // Each scale layer is created at most once per call. Its colour comes from BaseColors,
        // with 7 for unknown bases.
        Layer ScaleLayer(string baseName)
        {
            if (!ensured.TryGetValue(baseName, out var layer))
            {
                layer = EnsureLayer(d, tr, LayerName(baseName, scale), BaseColors.GetValueOrDefault(baseName, 7));
                ensured[baseName] = layer;
            }
            return layer;
        }

        // Colour, line type and weight are set ByLayer so the scale layer controls them. The box
        // is registered as an obstacle for later lot placements.
        Entity Add(Entity e, ulong baseHandle, string subject, string source = "")
        {
            e.Color = CadColor.ByLayer;
            e.LineTypeName = "ByLayer";
            e.LineWeight = LineWeight.ByLayer;
            e.SetAppData(RecordName, Tag(baseHandle, subject, scale, source));
            tr.Add(e);
            texts.Add(e);
            if (BoxOf(e, measurer) is { } box)
                scaleLayout.AddObstacle(box);
            return e;
        }

        // Texts are centred both ways on the given point, with a width factor of 1 when the style
        // has none.
        Text NewText(Layer layer, string value, Vector3d at, double rotation, double height, TextStyle textStyle)
        {
            var t = new Text(layer, value, at, height)
            {
                Style = textStyle,
                WidthFactor = textStyle.WidthFactor > 0 ? textStyle.WidthFactor : 1,
                Rotation = rotation,
                HorizontalAlignment = TextHorizontalAlignment.Center,
                VerticalAlignment = TextVerticalAlignment.Middle,
                AlignmentPoint = at,
            };
            // The insert point is derived from the alignment point.
            t.UpdateInsertPointFromAlignment(measurer);
            return t;
        }
    }

    /// <summary>A caixa que um texto ocupa no desenho.</summary>
    internal static LabelBox? BoxOf(Entity e, ITextMeasurer measurer)
    {
        // The box is built from the insert point. With rotation 0, insert (0,0), width 10 and
        // height 2, the centre is (5,1) and the box is 10 × 2.4.
        if (e is Text t)
        {
            var width = measurer.MeasureWidth(t.Value, t.Style, t.Height, t.WidthFactor > 0 ? t.WidthFactor : 1);
            var along = new Vector3d(Math.Cos(t.Rotation), Math.Sin(t.Rotation), 0);
            var up = new Vector3d(-along.Y, along.X, 0);
            var center = t.InsertPoint + along * (width / 2) + up * (t.Height / 2);
            return LabelBox.At(center, t.Rotation, width, t.Height * 1.2);
        }
        if (e is MText m)
        {
            // The box uses the widest line and 1.7 times the height per line. An empty text still
            // gives one line, so Max has input.
            var lines = m.PlainText.Split('\n');
            var widest = lines.Max(l => measurer.MeasureWidth(l, m.Style, m.Height, 1));
            return LabelBox.At(m.InsertPoint, m.Rotation, widest, m.Height * 1.7 * lines.Length);
        }
        return null;
    }

    private static Layer EnsureLayer(Document d, Transaction tr, string name, int color)
    {
        // An existing layer is reused as it is, and its colour is not changed.
        var existing = d.Layers[name];
        if (existing is not null)
            return existing;

        var layer = new Layer(name) { Color = CadColor.FromIndex(color) };
        d.Layers.Add(layer);
        // The new layer is registered with the transaction, with one action removing it and
        // another adding it back.
        tr.Record(() => d.Layers.Remove(layer), () => d.Layers.Add(layer), false);
        return layer;
    }

    /// <summary>
    /// The base handle is written as uppercase hexadecimal, matching the HexNumber parse in Of.
    /// </summary>
    private static string Tag(ulong baseHandle, string subject, int scale, string source) =>
        new JsonObject
        {
            ["base"] = baseHandle.ToString("X", CultureInfo.InvariantCulture),
            ["subject"] = subject,
            ["scale"] = scale,
            ["source"] = source,
        }.ToJsonString();
}
