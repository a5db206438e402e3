using System;
using System.Collections.Generic;
using System.Linq;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Text;

namespace JalteTia.Editor.Lots;

/// <summary>
/// Places the number, area and side labels of the lots in a drawing, records what was placed on
/// each lot's polyline, and refreshes the labels when lots change or disappear.
/// </summary>
public static partial class LotLabeling
{
    /// <summary>
    /// Refers to constants declared further down. Const fields are compile-time values, so the
    /// order of declaration does not matter here.
    /// </summary>
    public static readonly IReadOnlyList<string> LabelLayers = new[]
        { LotLabeling.NumberLayer, LotLabeling.AreaLayer, LotLabeling.SidesLayer };

    /// <summary>
    /// Colour indexes used for newly created layers. Any layer name not listed falls back to 7 in
    /// EnsureLayer.
    /// </summary>
    private static readonly Dictionary<string, int> LayerColours = new(StringComparer.Ordinal)
    {
        [LotLabeling.NumberLayer] = 4, [LotLabeling.AreaLayer] = 8, [LotLabeling.SidesLayer] = 7,
        [LotLabeling.OccupantLayer] = 8,
    };
    public const string NumberLayer = "LOTE-NUMERO";
    public const string AreaLayer = "LOTE-AREA";
    public const string SidesLayer = "LOTE-MEDIDAS";
    public const string OutlineLayer = "LOTES";
    public const string StyleName = "UMB-LOTE";
    public const string LotRecordName = "UMB_LOTE";
    public const string LabelRecordName = "UMB_ROTULO";
    public const string OccupantLayer = "LOTE-OCUPANTE";

    /// <summary>
    /// Label options for the given text heights, in millimetres of the sheet. With a
    /// <see cref="LotLabelStyle"/> the layout also keeps labels inside the lot, labels all sides,
    /// centres on the visual centre and widens the gap when shared sides are labelled twice.
    /// </summary>
    public static LotLabelOptions Options(double numberMm, double areaMm, double sideMm,
        bool azimuth = false, bool sharedOnce = true, bool showQuadra = false,
        string numberFormat = "numero", LotLabelStyle? style = null)
        => new()
        {
            NumberMm = numberMm,
            AreaMm = areaMm,
            SideMm = sideMm,
            SideMaxMm = Math.Max(2d, sideMm),
            Azimuth = azimuth,
            SharedOnce = sharedOnce,
            ShowQuadra = showQuadra,
            GapMm = style != null && !sharedOnce ? 1.1d : 0.6d,
            KeepInside = style != null,
            AllSides = style != null,
            NumberFormat = numberFormat,
            Style = style,
            VisualCenter = style != null,
        };

    /// <summary>Every polyline in the current space that carries a lot record, with that record.</summary>
    public static IEnumerable<(Polyline Lot, LotRecord Record)> Labeled(Document d)
        => d.CurrentSpace.Entities.OfType<Polyline>()
            .Select(l => (l, Record: LotRecord.Of(l)))
            .Where(x => x.Record != null)
            .Select(x => (x.l, x.Record!));

    public static List<Entity> LabelsOf(Document d, Polyline lot) =>
        d.CurrentSpace.Entities.Where(e => LotRecord.Label(e) is { } r &&
            r.Owner == lot.Handle).ToList();

    /// <summary>One past the largest numeric <c>UMB_LOTE.Number</c> in the drawing.</summary>
    public static int NextNumber(Document d) =>
        Labeled(d).Select(x => int.TryParse(x.Record.Number,
            System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : 0)
            .DefaultIfEmpty(0).Max() + 1;

    /// <summary>
    /// Reading order over a set of lots: rows along the common street axis, read back and forth
    /// from one row to the next.
    /// </summary>
    public static List<T> ReadingOrder<T>(IReadOnlyList<T> lots, Func<T, LotOutline> outline)
    {
        // Zero or one lot needs no ordering; returning early also keeps the median lookup from
        // running on an empty list.
        if (lots.Count < 2)
            return lots.ToList();

        var items = lots.Select(l => (Lot: l, Centre: outline(l).Centroid)).ToList();
        var axis = RowAxis(lots.Select(outline).ToList());
        var along = new Vector3d(Math.Cos(axis), Math.Sin(axis), 0d);

        // The axis is turned to point east (north when vertical), so the walk starts from the
        // same end whichever way the axis was found.
        if (Math.Abs(along.X) < 1e-9 ? along.Y < 0 : along.X < 0)
            along = new Vector3d(-along.X, -along.Y, 0d);
        var across = new Vector3d(-along.Y, along.X, 0d);

        // A new row starts when a lot's centre lies more than half the median across-street
        // extent of the lots below the first lot of the current row.
        var extent = lots.Select(l => Extent(outline(l), across)).Order().ElementAt(lots.Count / 2);
        // The floor of 1e-6 keeps the margin positive for degenerate zero-width lots. Without it,
        // every lot would open a row of its own.
        double margin = Math.Max(1e-6, extent / 2d);

        var rows = new List<List<(T Lot, Vector3d Centre)>>();
        var nearEdge = double.MaxValue;
        // Lots are walked from the far side of the across axis downward. nearEdge holds the offset
        // of the first lot of the current row, not of the last lot added, so a row cannot creep
        // across the street one lot at a time.
        foreach (var item in items.OrderByDescending(i => i.Centre.X * across.X + i.Centre.Y * across.Y))
        {
            var offset = item.Centre.X * across.X + item.Centre.Y * across.Y;
            // Example: with a margin of 10 and a row started at offset 100, a lot at 92 joins that
            // row, while a lot at 89 starts a new row.
            if (rows.Count == 0 || nearEdge - offset > margin)
            {
                rows.Add(new List<(T, Vector3d)>());
                nearEdge = offset;
            }

            rows[^1].Add(item);
        }

        var ordered = new List<T>();
        for (int r = 0; r < rows.Count; r++)
        {
            var row = rows[r].OrderBy(i => i.Centre.X * along.X + i.Centre.Y * along.Y).ToList();
            // Odd rows are reversed, so numbering snakes back and forth along the block instead of
            // jumping back to the start of each row.
            if (r % 2 == 1)
                row.Reverse();
            ordered.AddRange(row.Select(i => i.Lot));
        }

        return ordered;
    }

    /// <summary>
    /// The direction, in radians, the lots run along: the most common orientation (in 2 degree
    /// bins, folded into 0..pi) of the minimum rectangles of the elongated lots, turned a quarter.
    /// When fewer than half the lots are elongated, the minimum rectangle around all their
    /// vertices decides.
    /// </summary>
    public static double RowAxis(IReadOnlyList<LotOutline> lots)
    {
        // Only elongated lots vote: minimum rectangles with a length-to-width ratio above 1.15.
        // Near-square lots give no reliable long direction. A width at or below 1e-9 is dropped to
        // avoid dividing by zero.
        var sides = lots.Select(o => LotGeometry.MinimumRectangle(o.Vertices)).Where(r => r.Item3 > 1e-9 && r.Item2 / r.Item3 > 1.15).ToList();

        // When fewer than half the lots are elongated, the angle of one rectangle fitted around
        // all the vertices is used as it stands, without the quarter turn.
        if (sides.Count * 2 < lots. Count)
        {
            var pool = new List<Vector3d>();
            pool.AddRange(lots.SelectMany(l => l.Vertices));
            return LotGeometry.MinimumRectangle(pool).Item1;
        }

        const int STEP = 2; // degrees
        // Angles are folded into 0..pi, then binned in 2 degree steps. The modulo by 90 merges the
        // bin at pi with the bin at 0, because both describe the same direction.
        var bin = sides.GroupBy(r => (int)Math.Round(Fold(r.Item1) / (STEP * Math.PI / 180d)) % (180 / STEP))
            .MaxBy(g => g.Count())!;
        // The angle of the first member of the winning bin, not the bin's mean, is used. The
        // quarter turn changes the lot's long side, which runs back from the street, into the
        // street direction.
        return Fold(bin.First().Item1) + (Math.PI / 2d);
    }

    /// <summary>
    /// A double modulo is needed because % keeps the sign of a negative angle. Example: -0.5
    /// becomes pi - 0.5.
    /// </summary>
    internal static double Fold(double a) => ((a % Math.PI) + Math.PI) % Math.PI;

    private static double Extent(LotOutline lot, Vector3d direction)
    {
        var offsets = lot.Vertices.Select(p => p.X * direction.X + p.Y * direction.Y).ToList();
        return offsets.Max() - offsets.Min();
    }

    /// <summary>The scale a lot labelled now would be given: the last labelled lot's record wins,
    /// and without one the drawing's scale is estimated from its text heights.</summary>
    public static double DefaultPlotScale(Document d)
    {
        // The record of the last lot in entity order wins. A zero or missing scale falls through
        // to the estimate from text heights.
        var scale = Labeled(d).Select(x => x.Record.PlotScale).LastOrDefault();
        if (scale > 0d)
            return scale;

        var sizes = d.CurrentSpace.Entities.Select(Height).Where(h => h > 0d).Order().ToList();
        double perUnit = PaperUnits.UnitsPerMm(d);
        // Example: median text height 250 with 1 unit per mm gives 250 / 1 / 2.5 = scale 100.
        // Without any texts, a units-per-mm value below 0.01 is taken to mean a metre-based
        // drawing, and 1000 is returned.
        return sizes.Count > 0
            ? Math.Max(1d, Math.Round(sizes[sizes.Count / 2] / perUnit / 2.5d))   // texts taken as 2.5 mm on the sheet
            : perUnit < 0.01 ? 1000d : 1d;
    }

    private static double Height(Entity e) => e switch
    {
        Text t => t.Height,
        MText m => m.Height,
        _ => 0d,
    };

    public static Layer EnsureLayer(Document d, Transaction tr, string name)
    {
        var existing = d.Layers[name];
        if (existing != null)
            return existing;

        var layer = new Layer(name)
        {
            Color = CadColor.FromIndex(LayerColours.GetValueOrDefault(name, 7))
        };
        d.Layers.Add(layer);
        // The undo and redo actions are registered with the transaction so that creating the layer
        // can be reverted together with the labels.
        tr.Record(() => d.Layers.Remove(layer), () => d.Layers.Add(layer));
        return layer;
    }

    /// <summary>
    /// The lot text style; when the drawing has none it is created with the font the host
    /// suggests.
    /// </summary>
    public static TextStyle EnsureStyle(Document d, Transaction tr, ITextMeasurer measurer)
    {
        var existing = d.TextStyles[StyleName];
        if (existing != null)
            return existing;

        string font = UmbrellaFonts.Suggested(measurer);
        var style = new TextStyle(StyleName)
        {
            FontFile = font,
            BigFontFile = string.Empty,
            TrueTypeFamily = font.EndsWith(UmbrellaFonts.SingleLineFileName, StringComparison.OrdinalIgnoreCase)
                ? UmbrellaFonts.SingleLineProbeFamily : string.Empty,
        };
        d.TextStyles.Add(style);
        tr.Record(() => d.TextStyles.Remove(style), () => d.TextStyles.Add(style));
        return style;
    }

    /// <summary>Supplies the occupant text of a lot when labels are refreshed; null leaves it out.</summary>
    public static Func<Document, Polyline, LotRecord, string?>? OccupantOf { get; set; }

    /// <summary>Erases every label tagged as belonging to <paramref name="lot"/>.</summary>
    public static void RemoveLabels(Document d, Transaction tr, Polyline lot) =>
        tr.Erase(LabelsOf(d, lot));

    /// <summary>
    /// Labels <paramref name="requests"/> together. A request with a polyline has that polyline's
    /// prior labels erased, together with stray texts of other lots lying inside it; a request
    /// without one gets its outline drawn. The labels are placed clear of the drawing's content
    /// and the lot record is written back to each polyline. With
    /// <paramref name="settings"/>.<see cref="LotLabelSettings.Auto"/> the records are marked for
    /// later re-evaluation by <see cref="UpdateLots"/>.
    /// </summary>
    public static IReadOnlyList<LotLabelResult> Label(Document d, Transaction tr, ITextMeasurer measurer,
        IReadOnlyList<LotLabelRequest> requests, LotLabelSettings settings,
        IReadOnlyList<LotStreet>? streets = null)
    {
        // Returning early also keeps AddDrawingObstacles from taking Min and Max over an empty
        // vertex list.
        if (requests.Count == 0)
            return Array.Empty<LotLabelResult>();

        // Label sizes are millimetres of the sheet; this converts them to drawing units.
        double perMm = settings.PlotScale * PaperUnits.UnitsPerMm(d);

        var style = EnsureStyle(d, tr, measurer);
        var layers = LotLabeling.LabelLayers.ToDictionary(n => n, n => LotLabeling.EnsureLayer(d, tr, n), StringComparer.Ordinal);

        streets ??= LotStreets.Collect(d);
        var placements = new List<(Polyline Placed, bool Appended)>();

        // Outlines of the lots already labelled, to tell whether a stray text still sits on its
        // own lot.
        var carried = Labeled(d).ToDictionary(x => x.Lot.Handle, x => LotOutline.FromPolyline(x.Lot, 0.01));
        var labelEntities = d.CurrentSpace.Entities.Select(e => (Entity: e, Label: LotRecord.Label(e)))
            .Where(x => x.Label.HasValue)
            .Select(x => (Entity: x.Entity, Lot: x.Label.Value.Owner)).ToList();
        var old = new Dictionary<ulong, List<Entity>>(
            labelEntities.GroupBy(x => x.Lot).ToDictionary(g => g.Key, g => g.Select(x => x.Entity).ToList()));

        // The label texts alone, so stale ones of other lots lying inside a relabelled lot can
        // be erased.
        var oldTexts = labelEntities.Where(x => x.Entity is Text)
            .Select(x => (Entity: (Text)x.Entity, x.Lot)).ToList();

        var erased = new HashSet<Entity>(ReferenceEqualityComparer.Instance);

        foreach (var request in requests)
        {
            if (request.Polyline is Polyline text)
            {
                var prior = old.GetValueOrDefault(text.Handle) ?? new List<Entity>();
                // erased.Add filters out labels that an earlier request in the same batch has
                // already erased, so no entity is erased twice.
                tr.Erase(new List<Entity>(prior.Where(erased.Add)));
                var rebuilt = request.Outline.Densify(0.01);
                double xmin = rebuilt.Min(p => p.X);
                double ymin = rebuilt.Min(p => p.Y);
                double xmax = rebuilt.Max(p => p.X);
                double ymax = rebuilt.Max(p => p.Y);
                // The cheap bounding-box test runs before the exact containment test. A text of
                // another lot is erased only when it lies inside this lot and no longer lies
                // inside its own lot's recorded outline.
                tr.Erase(new List<Entity>(oldTexts.Where(t => t.Lot != text.Handle &&
                    t.Entity.AlignmentPoint is { X: var x, Y: var y } &&
                    x >= xmin && x <= xmax && y >= ymin && y <= ymax &&
                    !erased.Contains(t.Entity) &&
                    LotGeometry.Contains(rebuilt, t.Entity.AlignmentPoint) &&
                    !(carried.GetValueOrDefault(t.Lot)?.Contains(t.Entity.AlignmentPoint) ?? false))
                    .Select(t => (Entity)t.Entity).Where(erased.Add)));
                placements.Add((text, false));
            }
            else
            {
                // A drawn lot gets a clockwise outline, so that vertex order agrees with the
                // fixedRequests built below.
                var rebuilt = request.Outline.Clockwise();
                var placed = rebuilt.ToPolyline(LotLabeling.EnsureLayer(d, tr, LotStrings.DrawnLotLayer()));
                LotLabeling.ResetToLayer(placed);
                tr.Add(placed);
                placements.Add((placed, true));
            }
        }

        // Reference equality is used because these polylines may be newly created and not yet told
        // apart by handle.
        var own = new HashSet<Entity>(placements.Select(p => (Entity)p.Placed), ReferenceEqualityComparer.Instance);
        var others = LotLabeling.Labeled(d).Where(x => !own.Contains(x.Lot))
            .Select(x => (Outline: LotOutline.FromPolyline(x.Lot, 0.01), Number: x.Record.Number))
            .Where(x => x.Outline != null)
            .Select(x => (Outline: x.Outline!.Clockwise(), Number: x.Number)).ToList();
        var fixedRequests = requests.Select(r => r.Outline.Clockwise()).ToList();

        // Each lot's front is chosen against the streets and the lots whose bounds touch it.
        var oriented = new List<LotOutline>();
        // Requests come first, so candidate index i matches request i. The filter on x.Index != i
        // relies on this to skip the lot itself.
        var candidates = fixedRequests.Concat(others.Select(x => x.Outline))
            .Select((o, index) => (Outline: o, Index: index, Bounds: PaddedBounds(o))).ToList();
        for (int i = 0; i < requests.Count; i++)
        {
            // Padding of 1 drawing unit each way, so lots that only touch along an edge still
            // count as adjacent.
            var box = PaddedBounds(fixedRequests[i]);
            var obstacles = candidates.Where(x => x.Index != i &&
                    x.Bounds.MinX <= box.MaxX && x.Bounds.MaxX >= box.MinX &&
                    x.Bounds.MinY <= box.MaxY && x.Bounds.MaxY >= box.MinY)
                .Select(x => x.Outline).ToList();
            int frontIndex = LotSides.FrontIndex(fixedRequests[i], streets, obstacles, requests[i].FrontHint, requests[i].FrontLine);
            oriented.Add(LotSides.Oriented(fixedRequests[i], frontIndex));
        }

        // Records store metres whatever the drawing's unit is.
        double metersPerUnit = PaperUnits.MetersPerUnit(d);
        // The layout reads metres per unit through the options record; a copy made with `with`
        // leaves the caller's settings unchanged.
        var layout = new LotLabelLayout(measurer, style, perMm, settings.Options with { MetersPerUnit = metersPerUnit });
        // The drawing obstacles are gathered around the requested lots only, before any new label
        // is added.
        LotLabeling.AddDrawingObstacles(d, measurer, layout, fixedRequests, perMm);
        foreach (var outline in oriented)
        {
            layout.AddLot(outline.Densify(0.01));
            foreach (var side in outline.Edges())
                layout.ExpectSegment(LotLabelLayout.SegmentKey(side));
        }

        // With all sides labelled, the other labelled lots are fixed ground for the layout.
        if (settings.Options.AllSides)
            foreach (var neighbour in others)
            {
                var outline = neighbour.Outline;
                layout.AddLot(outline.Densify(0.01));
            }

        // A style supplies its own colours for numbers and areas.
        var colourStyle = settings.Options.Style;

        // Padded bounds of every lot, used to find each lot's neighbours.
        var all = oriented.Select((o, index) => (Outline: o, Number: requests[index].Number)).Concat(others).ToList();
        var numbers = all.Select(x => PaddedBounds(x.Outline)).ToList();
        var results = new List<LotLabelResult>();
        for (int i = 0; i < requests.Count; i++)
        {
            var (host, original) = placements[i];
            var outline = oriented[i];

            var result = layout.Place(new LotLabelInput(outline, requests[i].Number, requests[i].Quadra, requests[i].Occupant));
            var sides = LotSides.Of(outline);
            var (minx, miny, maxx, maxy) = numbers[i];
            // The lot itself goes first, because Neighbors is asked about index 0.
            var neighbourInput = new List<(LotOutline, string)> { all[i] };
            neighbourInput.AddRange(all.Where((_, j) => j != i &&
                numbers[j].MinX <= maxx && numbers[j].MaxX >= minx &&
                numbers[j].MinY <= maxy && numbers[j].MaxY >= miny));
            var neighbours = LotSides.Neighbors(neighbourInput, 0, streets);
            var labels = new List<Entity>();
            foreach (var line in result.Texts)
            {
                var layer = line.Kind switch
                {
                    LotTextKind.Side => layers[LotLabeling.SidesLayer],
                    LotTextKind.Area or LotTextKind.Perimeter => layers[LotLabeling.AreaLayer],
                    LotTextKind.Occupant => LotLabeling.EnsureLayer(d, tr, LotLabeling.OccupantLayer),
                    _ => layers[LotLabeling.NumberLayer],
                };
                var entity = new Text(layer, line.Value, line.At, line.Height)
                {
                    Style = style,
                    WidthFactor = style.WidthFactor > 0d ? style.WidthFactor : 1d,
                    Rotation = line.Rotation,
                    HorizontalAlignment = TextHorizontalAlignment.Center,
                    VerticalAlignment = TextVerticalAlignment.Middle,
                    AlignmentPoint = line.At,
                };
                entity.UpdateInsertPointFromAlignment(measurer);
                LotLabeling.ResetToLayer(entity);
                // A style declares its colours; otherwise texts and markers read from their layers.
                if (colourStyle != null && line.Kind != LotTextKind.Side)
                    entity.Color = LotLabeling.Colour(line.Kind == LotTextKind.Number ||
                                                      line.Kind == LotTextKind.Quadra
                        ? colourStyle.NumberColor : colourStyle.AreaColor);
                // Every label stores its host handle and kind. Side texts also store the key of
                // their segment, which AddDrawingObstacles reads later to mark segments already
                // labelled.
                entity.SetAppData(LotStrings.LabelRecordKey(),
                    LotRecord.LabelJson(host.Handle,
                        line.Kind switch
                        {
                            LotTextKind.Side => LotStrings.SideKind(),
                            LotTextKind.Area => LotStrings.AreaKind(),
                            LotTextKind.Quadra => LotStrings.QuadraKind(),
                            LotTextKind.Perimeter => LotStrings.PerimeterKind(),
                            LotTextKind.Occupant => LotStrings.OccupantKind(),
                            _ => LotStrings.NumberKind(),
                        }, line.Side,
                        line.Kind == LotTextKind.Side ? LotLabelLayout.SegmentKey(sides[line.Side].Edge) : null));
                tr.Add(entity);
                labels.Add(entity);
                if (line.CircleRadius > 0d && line.Square)
                {
                    // Builds a square marker turned to the text's rotation. The corners are at At
                    // ± the half-axis (hx, hy) ± its perpendicular, so each side is twice
                    // CircleRadius long.
                    double hx = Math.Cos(line.Rotation) * line.CircleRadius;
                    double hy = Math.Sin(line.Rotation) * line.CircleRadius;
                    var ring = new Polyline(layers[LotLabeling.NumberLayer])
                    {
                        IsClosed = true,
                        Vertices =
                        {
                            new PolylineVertex(new Vector3d(line.At.X - hx + hy, line.At.Y - hy - hx, 0d)),
                            new PolylineVertex(new Vector3d(line.At.X + hx + hy, line.At.Y + hy - hx, 0d)),
                            new PolylineVertex(new Vector3d(line.At.X + hx - hy, line.At.Y + hy + hx, 0d)),
                            new PolylineVertex(new Vector3d(line.At.X - hx - hy, line.At.Y - hy + hx, 0d)),
                        },
                    };
                    LotLabeling.ResetToLayer(ring);
                    // Index 0 maps to ByLayer in Colour.
                    ring.Color = LotLabeling.Colour(colourStyle?.NumberColor ?? 0);
                    ring.SetAppData(LotStrings.LabelRecordKey(), LotRecord.LabelJson(host.Handle,
                        LotStrings.MarkerKind(), -1, null));
                    tr.Add(ring);
                    labels.Add(ring);
                }
                else if (line.CircleRadius > 0d)
                {
                    var circle = new Circle(layers[LotLabeling.NumberLayer], line.At, line.CircleRadius);
                    LotLabeling.ResetToLayer(circle);
                    circle.Color = LotLabeling.Colour(colourStyle?.NumberColor ?? 0);
                    circle.SetAppData(LotStrings.LabelRecordKey(),
                        LotRecord.LabelJson(host.Handle,
                            LotStrings.MarkerKind(), -1, null));
                    tr.Add(circle);
                    labels.Add(circle);
                }
            }

            if (result.Leader is { } leader)
            {
                var line = new Line(layers[LotLabeling.NumberLayer], leader.Item1, leader.Item2);
                LotLabeling.ResetToLayer(line);
                line.SetAppData(LotStrings.LabelRecordKey(), LotRecord.LabelJson(host.Handle,
                    LotStrings.LeaderKind(), -1, null));
                tr.Add(line);
                labels.Add(line);
            }

            foreach (var (index, leaderStart, leaderEnd) in result.SideLeaders)
            {
                var line = new Line(layers[LotLabeling.SidesLayer], leaderStart, leaderEnd);
                LotLabeling.ResetToLayer(line);
                line.SetAppData(LotStrings.LabelRecordKey(), LotRecord.LabelJson(host.Handle,
                    LotStrings.SideLeaderKind(), index, null));
                tr.Add(line);
                labels.Add(line);
            }

            var labelledSides = result.Texts.Where(t => t.Kind == LotTextKind.Side).Select(t => t.Side).ToHashSet();
            // Lengths are stored in metres and areas in square metres. Example: an area of 400 in
            // a millimetre drawing (0.001 m per unit) is stored as 0.0004.
            var record = new LotRecord
            {
                Number = requests[i].Number,
                Quadra = requests[i].Quadra,
                Front = outline.Edge(0).Mid,
                PlotScale = settings.PlotScale,
                Azimuth = settings.Options.Azimuth,
                SharedOnce = settings.Options.SharedOnce,
                ShowQuadra = settings.Options.ShowQuadra,
                Auto = settings.Auto,
                NumberFormat = settings.Options.NumberFormat,
                Style = settings.Options.Style,
                NumberMm = settings.Options.NumberMm,
                AreaMm = settings.Options.AreaMm,
                SideMm = settings.Options.SideMm,
                Labels = [.. labels.Select(e => e.HandleHex)],
                Class = result.Class,
                Reasons = result.Reasons,
                Suggestion = result.Suggestion,
                Omitted = result.Omitted,
                AreaShown = result.AreaShown,
                Fit = result.Fit,
                Area = oriented[i].Area * metersPerUnit * metersPerUnit,
                Perimeter = oriented[i].Perimeter * metersPerUnit,
                Sides = [.. sides.Select(side => new LotSideRecord(side.Name, side.Length * metersPerUnit,
                    side.Azimuth * 180d / Math.PI, side.Edge.Radius * metersPerUnit, neighbours[side.Index].Text,
                    labelledSides.Contains(side.Index)))],
                // The exact polygon the record describes; later edits are detected against it.
                Signature = oriented[i].Signature(),
            };
            // Modify is registered before the app data changes, so the transaction can restore the
            // previous record.
            tr.Modify(host);
            host.SetAppData(LotStrings.LotRecordKey(), record.ToJson());
            results.Add(new LotLabelResult(host, record, result, sides, neighbours, labels, original));
        }

        // The quadra labels are settled within the same transaction.
        QuadraLabeling.Settle(d, tr, measurer);
        return results;
    }

    public static IReadOnlyList<LotLabelResult> Update(Document d, Transaction tr, ITextMeasurer measurer,
        IEnumerable<Polyline>? only = null, bool changedOnly = false)
    {
        // The quadras are read before the lots are relabelled: once the records are rewritten, a
        // quadra whose lots moved would look no different from one that was clean already.
        var onlyList = only is null ? null : new List<Polyline>(only);
        // Must run before UpdateLots; see the comment above.
        var refreshedQuadras = QuadraLabeling.Refresh(d, tr, measurer, onlyList, changedOnly);

        var relabeled = UpdateLots(d, tr, measurer, onlyList, changedOnly).ToList();

        // Lots of a refreshed quadra that were not relabelled above are relabelled now.
        var done = new HashSet<Entity>(relabeled.Select(r => (Entity)r.Lot), ReferenceEqualityComparer.Instance);
        // Distinct is used because one lot can belong to more than one refreshed quadra.
        var pending = refreshedQuadras.Where(p => !done.Contains(p)).Distinct().ToList();
        if (pending.Count > 0)
            relabeled.AddRange(UpdateLots(d, tr, measurer, pending, false));

        QuadraLabeling.Settle(d, tr, measurer);
        return relabeled;
    }

    public static IReadOnlyList<LotLabelResult> UpdateLots(Document d, Transaction tr, ITextMeasurer measurer,
        IEnumerable<Polyline>? only = null, bool changedOnly = false)
    {
        // Every labelled Polyline plus its record, once, before anything is erased.
        var labeled = new List<(Polyline Lot, LotRecord Record)>(Labeled(d));

        // Orphans are labels whose lot is gone: deleting the lot must not strand its
        // numbers, areas and sides blocks in the drawing.
        tr.Erase(LotLabeling.Orphans(d));

        var keepSource = only == null ? null : new HashSet<Entity>(only, ReferenceEqualityComparer.Instance);
        var candidates = labeled.Where(x => keepSource == null || keepSource.Contains(x.Lot))
            .Select(x => (x.Lot, x.Record, Outline: LotOutline.FromPolyline(x.Lot, 0.01)))
            .Where(x => x.Outline != null && (!changedOnly || x.Record.Auto && LotLabeling.IsStale(x.Record, x.Outline)))
            .ToList();

        var relabeled = new List<LotLabelResult>();
        // Lots are batched by every setting the record stores, because one Label call applies a
        // single settings object. The tuple is nested because ValueTuple equality takes at most
        // seven elements before it must nest.
        foreach (var group in candidates.GroupBy(t => (t.Record.PlotScale, t.Record.Azimuth, t.Record.SharedOnce,
                     t.Record.ShowQuadra, t.Record.Auto, t.Record.NumberFormat, t.Record.NumberMm,
                     (t.Record.AreaMm, t.Record.SideMm, t.Record.Style))))
        {
            var requests = group.Select(t => new LotLabelRequest(t.Outline!, t.Lot, t.Record.Number,
                    t.Record.Quadra, t.Record.Front, null)
                // Occupant comes from the occupant source rather than the record.
                { Occupant = OccupantOf?.Invoke(d, t.Lot, t.Record) })
                .ToList();
            relabeled.AddRange(LotLabeling.Label(d, tr, measurer, requests,
                LotLabelSettings.From(group.First().Record)));
        }

        return relabeled;
    }

    /// <summary>
    /// Whether any automatic lot record disagrees with its geometry, any label has lost its lot,
    /// or a quadra is pending.
    /// </summary>
    public static bool HasStale(Document d) =>
        Labeled(d).Any(x => x.Record.Auto && LotOutline.FromPolyline(x.Lot, 0.01) is { } o &&
                             LotLabeling.IsStale(x.Record, o)) ||
        LotLabeling.Orphans(d).Count > 0 ||
        QuadraLabeling.HasStale(d);

    /// <summary>Label entities whose owning lot no longer exists.</summary>
    public static List<Entity> Orphans(Document d)
    {
        var live = new HashSet<ulong>(Labeled(d).Select(x => x.Lot.Handle));
        return d.CurrentSpace.Entities.Where(e => LotRecord.Label(e) is { } r && !live.Contains(r.Owner)).ToList();
    }

    internal static bool IsStale(LotRecord record, LotOutline outline) =>
        record.Signature.Length > 0 && !SameGeometry(record, outline);

    /// <summary>Whether the rebuilt outline reproduces what the record describes.</summary>
    public static bool SameGeometry(LotRecord record, LotOutline outline) =>
        record.Signature == outline.Signature() ||
        record.Signature == outline.Cleaned(0.05).Signature();

    /// <summary>
    /// The box of a text rotated by <paramref name="rotation"/> recovered from its axis-aligned
    /// <paramref name="bounds"/>. Falls back to the axis-aligned box when the angle is too close
    /// to 45 degrees or the result is not positive.
    /// </summary>
    private static LabelBox RotatedBox(BoundingBox3d bounds, double rotation)
    {
        double dx = bounds.Max.X - bounds.Min.X, dy = bounds.Max.Y - bounds.Min.Y;
        var (width, height) = (dx, dy);
        var c = (bounds.Min + bounds.Max) * 0.5;
        double ca = Math.Abs(Math.Cos(rotation)), sa = Math.Abs(Math.Sin(rotation));
        // The determinant cos²a − sin²a equals cos 2a. It reaches zero at 45 degrees, where the
        // two equations cannot be told apart, so below 0.3 the axis-aligned box is used instead.
        // Example: at 30 degrees, cos 2a is 0.5 and the solve goes ahead; at 40 degrees, it is
        // about 0.17 and the fallback is taken.
        double d = (ca * ca) - (sa * sa);
        if (Math.Abs(d) < 0.3)
            return new LabelBox(c, Vector3d.UnitX, width / 2d, height / 2d);

        // Width and height along the text's own axes, solved from the axis-aligned extents.
        double major = ((width * ca) - (height * sa)) / d, minor = ((height * ca) - (width * sa)) / d;
        // A non-positive width or height means the extents did not come from a plain rotated box,
        // so the axis-aligned box is kept.
        return major > 0d && minor > 0d
            ? new LabelBox(c, new Vector3d(Math.Cos(rotation), Math.Sin(rotation), 0d), major / 2d, minor / 2d)
            : new LabelBox(c, Vector3d.UnitX, width / 2d, height / 2d);
    }

    private static void ResetToLayer(Entity entity)
    {
        entity.Color = CadColor.ByLayer;
        entity.LineTypeName = LotStrings.ByLayerLineType();
        entity.LineWeight = LineWeight.ByLayer;
        entity.Transparency = CadTransparency.ByLayer;
    }

    /// <summary>
    /// Adds the visible content around <paramref name="lots"/> as obstacles of the layout: label
    /// markers, guide lines, texts, multiline texts, block references and dimensions. Side texts
    /// already in the drawing also mark their segment as labelled.
    /// </summary>
    private static void AddDrawingObstacles(Document d, ITextMeasurer measurer, LotLabelLayout layout,
        IReadOnlyList<LotOutline> lots, double perMm)
    {
        var points = lots.SelectMany(l => l.Vertices).ToList();
        // Only content within 20 mm of the sheet around the lots is considered.
        double margin = 20d * perMm;
        double minX = points.Min(p => p.X) - margin;
        double minY = points.Min(p => p.Y) - margin;
        double maxX = points.Max(p => p.X) + margin;
        double maxY = points.Max(p => p.Y) + margin;
        var context = new GeometryContext(d, measurer);

        foreach (var entity in d.CurrentSpace.Entities)
        {
            bool visible = entity.Layer.IsOn && !entity.Layer.IsFrozen;

            // Marker circles and squares are handled before the visibility test further down, but
            // they still require a visible layer.
            if (entity is Circle circle && LotRecord.Label(circle) is { } circleLabel &&
                circleLabel.Item2 == LotStrings.MarkerKind() && visible)
            {
                var box = new LabelBox(circle.Center, Vector3d.UnitX, circle.Radius, circle.Radius);
                layout.AddObstacle(box.Inflate(layout.Options.ClearanceMm * perMm));
                continue;
            }

            if (entity is Polyline square && square.Vertices is { Count: 4 } &&
                LotRecord.Label(square) is { } squareLabel && squareLabel.Item2 == LotStrings.MarkerKind() && visible)
            {
                var centre = (square.Vertices[0].Location + square.Vertices[2].Location) * 0.5;
                // Half the diagonal of the square is used as the half-size, so the axis-aligned
                // box covers the square at any rotation.
                double half = (square.Vertices[0].Location - centre).Length;
                var box = new LabelBox(centre, Vector3d.UnitX, half, half);
                layout.AddObstacle(box.Inflate(layout.Options.ClearanceMm * perMm));
                continue;
            }

            // Guide lines with zero length are skipped, because normalising their direction would
            // divide by zero.
            if (entity is Line guide &&
                string.Equals(entity.Layer.Name, LotStrings.GuideLineLayer(), StringComparison.OrdinalIgnoreCase) &&
                LotRecord.Label(entity) == null && visible && (guide.End - guide.Start).Length > 1e-9)
            {
                var direction = guide.End - guide.Start;
                var mid = (guide.Start + guide.End) * 0.5;
                if (!(mid.X >= minX && mid.X <= maxX && mid.Y >= minY && mid.Y <= maxY))
                    continue;
                var box = new LabelBox(mid, direction * (1d / direction.Length), direction.Length / 2d, 0d);
                layout.AddObstacle(box.Inflate(layout.Options.ClearanceMm * perMm));
                continue;
            }

            if (!visible || entity.IsInvisible)
                continue;
            if (entity is not (Text or MText or Insert or Dimension))
                continue;

            LabelBox obstacle;
            if (entity is Text text)
            {
                var at = text.InsertPoint;
                if (at.X < minX || at.X > maxX || at.Y < minY || at.Y > maxY)
                    continue;

                double width = measurer.MeasureWidth(text.Value, text.Style, text.Height,
                    text.WidthFactor > 0d ? text.WidthFactor : 1d);
                var along = new Vector3d(Math.Cos(text.Rotation), Math.Sin(text.Rotation), 0d);
                var up = new Vector3d(-along.Y, along.X, 0d);
                // The text box is centred half a width along the baseline from the insert point
                // and half a height above it. The half-height of 0.6 adds a small margin.
                obstacle = new LabelBox(at + along * (width / 2d) + up * (text.Height / 2d), along,
                    width / 2d, text.Height * 0.6);

                // Existing side texts mark their segment, so a side that is already labelled is
                // not labelled again.
                if (LotRecord.Label(text) is { } textLabel && textLabel.Item2 == LotStrings.SideKind() &&
                    textLabel.Item3 is { } segment)
                    layout.MarkSegment(segment, text.Value, text.UsesAlignmentPoint ? text.AlignmentPoint : obstacle.Center);
            }
            else
            {
                var extents = d.ComputeExtents([entity], context);
                if (extents.IsEmpty)
                    continue;
                if (extents.Max.X < minX || extents.Min.X > maxX || extents.Max.Y < minY || extents.Min.Y > maxY)
                    continue;

                obstacle = entity is MText rotated
                    ? RotatedBox(extents, rotated.Rotation)
                    : new LabelBox((extents.Min + extents.Max) * 0.5, Vector3d.UnitX,
                        (extents.Max.X - extents.Min.X) / 2d, (extents.Max.Y - extents.Min.Y) / 2d);
                if (entity is MText mtext && mtext.Background != MTextBackground.None)
                    obstacle = obstacle.Inflate(mtext.Height * 0.3);
            }

            layout.AddObstacle(obstacle.Inflate(layout.Options.ClearanceMm * perMm));
        }
    }

    /// <summary>
    /// Padding of 1 drawing unit, which is the same in every drawing unit.
    /// </summary>
    internal static (double MinX, double MinY, double MaxX, double MaxY) PaddedBounds(LotOutline o) =>
        (o.Vertices.Min(p => p.X) - 1d, o.Vertices.Min(p => p.Y) - 1d,
         o.Vertices.Max(p => p.X) + 1d, o.Vertices.Max(p => p.Y) + 1d);

    internal static CadColor Colour(int index) => index > 0 ? CadColor.FromIndex((short)index) : CadColor.ByLayer;
}
