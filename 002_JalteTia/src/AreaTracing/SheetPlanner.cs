/*
 * Lays out paper sheets for the labeled lots of a drawing. The first sheet is a cover at a general
 * scale, with a legend, an area table and a sheet index. It is followed by one detail sheet per
 * row of lots at a detail scale, and then sheets holding the paged lot table and the area table.
 * GenerateSheetPlan does all the work in order: it checks the paper, picks both scales, annotates
 * lot sides, groups lots into rows that fit the drawing area, deletes earlier generated layouts
 * and then creates each layout. Its local functions share captured state (transaction, layers,
 * sheetNames, sheetCount, texts), so sheet names and the total count must exist before the first
 * CreateSheet call. The result is a SheetPlan with per-sheet info, counts, the smallest text
 * height and any warnings.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Localization;
using Subdivision2;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Editor.Lots;
using JalteTia.Editor.Sheets;

namespace AreaTracing;

internal static partial class SheetPlanner
{
    public const string FrameLayerName = "PRANCHA-MOLDURA";
    public const string ViewportLayerName = "PRANCHA-VIEWPORT";
    public const string TextLayerName = "PRANCHA-TEXTO";
    public const string HighlightLayerName = "PRANCHA-DESTAQUE";
    public const string StampLayerName = "CARIMBO";
    public const double TextOffsetMm = 2d;
    public const double AnnotationScaleFactor = 1.5;

    /// <summary>
    /// Kept in ascending order: GenerateSheetPlan takes the first entry at which the padded content
    /// fits the drawing area, and uses the last entry as the fallback when none fits.
    /// </summary>
    public static readonly IReadOnlyList<int> StandardScales = [500, 750, 1000, 1500, 2000, 2500, 3000, 4000, 5000, 7500, 10000, 15000, 20000, 25000];
    /// <summary>
    /// The paper argument is trimmed and upper-cased before Contains, which compares exactly, so it
    /// only passes if that form equals one of these entries.
    /// </summary>
    public static readonly IReadOnlyList<string> AllowedPaperNames = [StringTable.GetString7026(), StringTable.GetString3532(), StringTable.GetString6905(), StringTable.GetString6904()];
    /// <summary>
    /// Added to the frozen list of every viewport by FrozenLayersForScale; a name with no layer in
    /// the document is skipped there.
    /// </summary>
    private static readonly string[] AlwaysFrozenLayers = [StringTable.GetString4218(), StringTable.GetString2722(), StringTable.GetString7024()];
    /// <summary>
    /// Pairs a layer name with its legend label. Only entries whose layer exists and holds at least
    /// one model-space entity are drawn, and the count of those entries also feeds the cover height
    /// estimate. The third entry's layer is drawn as a line sample, the others as rectangles.
    /// </summary>
    private static readonly (string Layer, string Label)[] LegendLayers =
    [
        (StringTable.GetString1356(), StringTable.GetString8233()),
        (StringTable.GetString1357(), StringTable.GetString4731()),
        (StringTable.GetString2898(), StringTable.GetString8234()),
        (StringTable.GetString4374(), StringTable.GetString8235()),
        (StringTable.GetString4375(), StringTable.GetString4380()),
        (StringTable.GetString4369(), StringTable.GetString4369()),
        (StringTable.GetString4371(), StringTable.GetString4377()),
        (StringTable.GetString4373(), StringTable.GetString4378()),
    ];
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>
    /// Box is the axis-aligned bounds of the outline densified at 0.01, so curved sides are
    /// included in it.
    /// </summary>
    private sealed record LotParcel(Polyline Lot, LotRecord Record, LotOutline Outline, Rect2d Box);
    /// <summary>
    /// Position is the coordinate along Along where an oversized quadra was split, VMin and VMax
    /// give the group's extent along Across, and Neighbor is the index in rows of the adjoining
    /// part. After is true when that neighbor lies further along the axis.
    /// </summary>
    private sealed record CutLine(double Position, Vector3d Along, Vector3d Across, double VMin, double VMax, int Neighbor, bool After);
    /// <summary>
    /// One detail sheet. Cuts stays empty unless the row came from splitting an oversized quadra,
    /// and only a row without cuts may absorb the next quadra group.
    /// </summary>
    private sealed record LotRow(List<LotParcel> Lots, List<string> Quadras, Rect2d Box, List<CutLine> Cuts);

    /// <summary>
    /// Page layout in paper units: a drawing rectangle from x=30 to just left of a 180-wide right
    /// column, and a column that starts 65 above the bottom margin.
    /// </summary>
    private sealed record PageGeometry(double PageWidth, double PageHeight, double Margin, Rect2d Drawing, Rect2d Column)
    {
        public static PageGeometry ForPaper(PaperSize paper)
        {
            // Width is always the longer side, so the geometry is landscape like the page setup.
            // Example for a 420 by 297 paper: margin 7, columnLeft 233, Drawing (30,12)-(228,285),
            // Column (236,72)-(410,285).
            var width = Math.Max(paper.Width, paper.Height);
            var height = Math.Min(paper.Width, paper.Height);
            int margin = width >= 800 ? 10 : 7;
            var columnLeft = width - margin - 180;
            return new PageGeometry(width, height, margin,
                new Rect2d(30, margin + 5, columnLeft - 5, height - margin - 5),
                new Rect2d(columnLeft + 3, margin + 60 + 5, width - margin - 3, height - margin - 5));
        }
    }

    /// <summary>
    /// Resolves or creates the five sheet layers once per run, inside the caller's transaction.
    /// </summary>
    private sealed class SheetLayers
    {
        public SheetLayers(Document document, Transaction transaction)
        {
            Frame = EnsureLayer(document, transaction, StringTable.GetString2724(), 7, true);
            Viewport = EnsureLayer(document, transaction, StringTable.GetString2703(), 8, false);
            Text = EnsureLayer(document, transaction, StringTable.GetString15831(), 7, true);
            Highlight = EnsureLayer(document, transaction, StringTable.GetString15832(), 1, true);
            Stamp = EnsureLayer(document, transaction, StringTable.GetString2722(), 7, true);
        }

        public Layer Frame { get; }
        public Layer Viewport { get; }
        public Layer Text { get; }
        public Layer Highlight { get; }
        public Layer Stamp { get; }

        /// <summary>
        /// An existing layer is returned unchanged, so the color and plottable flag only take
        /// effect when the layer is created here.
        /// </summary>
        private static Layer EnsureLayer(Document document, Transaction transaction, string name, int color, bool plottable)
        {
            var existing = document.Layers[name];
            if (existing is not null) return existing;
            var layer = new Layer(name) { Color = CadColor.FromIndex(color), IsPlottable = plottable };
            ToolCatalog3.AddNamedItem(transaction, document.Layers, layer);
            return layer;
        }
    }

    /// <summary>
    /// Matches layout names that begin with the sheet prefix followed by a 2 or 3 digit number and
    /// " - "; layouts matching this pattern count as generated sheets.
    /// </summary>
    [GeneratedRegex(@"^Prancha \d{2,3} - ", RegexOptions.CultureInvariant)]
    private static partial Regex SheetLayoutPattern();

    /// <summary>
    /// Keeps the document's layout order.
    /// </summary>
    public static List<Layout> FindSheetLayouts(Document document) => document.OrderedLayouts.Where(layout => SheetLayoutPattern().IsMatch(layout.Name)).ToList();

    /// <summary>
    /// Must run inside an open transaction: it creates layers, blocks, annotations and layouts, and
    /// it may roll back to a savepoint partway through.
    /// </summary>
    public static SheetPlan GenerateSheetPlan(EditorSession session, Transaction transaction, SheetOptions args)
    {
        var document = session.Document;
        var textMeasurer = session.TextMeasurer;
        // Sets the active layout to null before any generated layout is deleted or recreated
        // below.
        if (document.ActiveLayout is not null) document.SetActiveLayout(null);
        // Both conditions must hold: the name is in the allowed list after trimming and
        // upper-casing, and PaperSizes resolves it. Otherwise the error lists the allowed names.
        if (!AllowedPaperNames.Contains(args.Paper.Trim().ToUpperInvariant()) || PaperSizes.Named(args.Paper) is not { } paper)
            throw new ToolArgumentException($"{StringTable.GetString2414()}{args.Paper}{StringTable.GetString8197()}{string.Join(StringTable.GetString205(), AllowedPaperNames)}{StringTable.GetString165()}");
        var pageGeometry = PageGeometry.ForPaper(paper);
        // Conversion from model units to meters, used by PaperLengthAtScale for every scale factor
        // in this method.
        var metersPerUnit = PaperUnits.MetersPerUnit(document);
        // Lots whose outline cannot be built are dropped without a warning. A lot's box comes from
        // its densified outline rather than from the raw polyline vertices.
        var lots = LotLabeling.Labeled(document)
            .Select(x => (x.Item1, x.Item2, Outline: LotOutline.FromPolyline(x.Item1, 0.01)))
            .Where(x => x.Outline is not null)
            .Select(x => new LotParcel(x.Item1, x.Item2, x.Outline!, PointBounds(x.Outline!.Densify(0.01))))
            .ToList();
        // Fails before any layer, block or layout is created.
        if (lots.Count == 0) throw new ToolArgumentException(StringTable.GetString8198());
        var warnings = new List<string>();
        // An explicit gleba from the arguments takes precedence. Otherwise FindGleba searches for
        // one, and the result may be null.
        var gleba = args.Gleba ?? FindGleba(document, lots);
        var contentBounds = UnionBounds(lots.Select(x => x.Box));
        // The gleba widens the content bounds only when its outline can be built.
        if (gleba is Polyline glebaPolyline && LotOutline.FromPolyline(glebaPolyline, 0.01) is { } glebaOutline)
            contentBounds = UnionBounds([contentBounds, PointBounds(glebaOutline.Densify(0.01))]);
        // Pads every side by 3% of the larger dimension. Example: content 400 by 250 gives pad 12,
        // so the bounds grow to 424 by 274.
        var pad = Math.Max(contentBounds.Width, contentBounds.Height) * 0.03;
        contentBounds = new Rect2d(contentBounds.MinX - pad, contentBounds.MinY - pad, contentBounds.MaxX + pad, contentBounds.MaxY + pad);
        // FirstOrDefault returns 0 when no standard scale fits, and that case is caught next. An
        // explicit GeneralScale skips the fit check, and a value that is zero or negative also
        // falls through to the fallback.
        var general = args.GeneralScale ?? StandardScales.FirstOrDefault(FitsScale);
        if (general <= 0)
        {
            // Falls back to the largest standard scale and records a warning naming the paper.
            general = StandardScales[^1];
            warnings.Add($"{StringTable.GetString8199()}{PaperLabel(paper)}{StringTable.GetString6907()}{general}{StringTable.GetString8200()}");
        }
        ScaleAnnotationResult? annotation = null;
        // With no explicit detail scale: a general scale of 500 or less reuses the general scale,
        // up to 1000 uses 500, and anything larger tries 1000 first.
        var detail = args.DetailScale.GetValueOrDefault();
        if (detail <= 0)
        {
            if (general <= 500) detail = general;
            else if (general <= 1000) detail = 500;
            else
            {
                // Trial annotation at 1000 inside a savepoint. It is kept only when no lot is
                // incomplete and omitted sides are at most 5% of all outline sides (for example,
                // 10 of 200). Otherwise the rollback removes what the trial added and 500 is used.
                var savepoint = transaction.Savepoint();
                var candidate = ScaleAnnotation.Annotate(document, transaction, textMeasurer, 1000, true, AnnotationScaleFactor);
                var totalSides = lots.Sum(x => x.Outline.Count);
                if (candidate.Incomplete == 0 && candidate.OmittedSides <= totalSides * 0.05)
                {
                    detail = 1000;
                    annotation = candidate;
                }
                else
                {
                    transaction.RollbackTo(savepoint);
                    detail = 500;
                }
            }
        }
        // Reuses the accepted trial result when there is one. The general scale is annotated
        // separately, with the flag set to false, unless both scales are equal, in which case the
        // same result serves both.
        annotation ??= ScaleAnnotation.Annotate(document, transaction, textMeasurer, detail, true, AnnotationScaleFactor);
        var generalAnnotation = general == detail ? annotation : ScaleAnnotation.Annotate(document, transaction, textMeasurer, general, false, AnnotationScaleFactor);
        // OfType<string> drops the null entries, so the warning lists only the problem kinds that
        // actually occurred.
        if (annotation.Incomplete > 0 || annotation.OmittedSides > 0)
        {
            var problems = new[]
            {
                annotation.Incomplete > 0 ? $"{annotation.Incomplete}{StringTable.GetString8201()}" : null,
                annotation.OmittedSides > 0 ? $"{annotation.OmittedSides}{StringTable.GetString8202()}" : null,
            }.OfType<string>();
            warnings.Add($"{StringTable.GetString6911()}{detail}{StringTable.GetString8203()}{FormatNumber(AnnotationScaleFactor)}{StringTable.GetString8204()}{string.Join(StringTable.GetString323(), problems)}{StringTable.GetString8205()}");
        }
        // Despite its name, this is paper length per model unit at the detail scale, not a scale
        // denominator. Example: model in meters at 1:500 gives 2 paper units per meter.
        var currentScale = PaperLengthAtScale(detail);
        // Inset applied to each side of the drawing area by FitsDrawing, so detail rows keep clear
        // of the frame.
        var sheetMargin = 8d;
        // Lots with no quadra share the empty key and sort after the named quadras. Groups then go
        // top to bottom in bands half a drawing height tall, then left to right. Example: a
        // drawing height of 273 at factor 2 gives 68.25-unit bands, so a group centered at Y=300
        // falls in band 4.
        var quadraGroups = lots.GroupBy(x => x.Record.Quadra ?? string.Empty)
            .Select(group => (Quadra: group.Key, Lots: group.ToList(), Box: UnionBounds(group.Select(x => x.Box))))
            .OrderBy(group => group.Quadra.Length == 0)
            .ThenByDescending(group => Math.Round((group.Box.MinY + group.Box.MaxY) / 2 / Math.Max(1e-9, pageGeometry.Drawing.Height / currentScale / 2)))
            .ThenBy(group => (group.Box.MinX + group.Box.MaxX) / 2)
            .ToList();
        var rows = new List<LotRow>();
        foreach (var group in quadraGroups)
        {
            var quadra = group.Quadra.Length == 0 ? StringTable.GetString8206() : group.Quadra;
            // Fitting groups are merged greedily, in sorted order, into the previous row while
            // that row has no cuts and the union still fits; otherwise they start a new row.
            if (FitsDrawing(group.Box))
            {
                if (rows.Count > 0 && rows[^1].Cuts.Count == 0 && FitsDrawing(UnionBounds([rows[^1].Box, group.Box])))
                {
                    var last = rows[^1];
                    rows[^1] = last with { Lots = [.. last.Lots, .. group.Lots], Quadras = [.. last.Quadras, quadra], Box = UnionBounds([last.Box, group.Box]) };
                    continue;
                }
                rows.Add(new LotRow(group.Lots, [quadra], group.Box, []));
            }
            else
            {
                // An oversized group is split along its row axis. A part can still overflow when a
                // single lot is larger than the drawing area, and that raises a warning.
                var parts = SplitIntoRows(group.Lots, FitsDrawing);
                if (parts.Any(part => !FitsDrawing(UnionBounds(part.Select(x => x.Box)))))
                    warnings.Add($"{StringTable.GetString4273()}{quadra}{StringTable.GetString8207()}{detail}{StringTable.GetString8208()}");
                // Recomputes the same axis that SplitIntoRows sorted on, so the cut positions
                // agree with how the parts were formed.
                var angle = LotLabeling.RowAxis(group.Lots.Select(x => x.Outline).ToList());
                var axis = new Vector3d(Math.Cos(angle), Math.Sin(angle), 0);
                var normal = new Vector3d(-axis.Y, axis.X, 0);
                // Extent across the axis of the whole group, so every cut line spans all of its
                // lots.
                var across = group.Lots.SelectMany(x => x.Outline.Vertices).Select(vertex => Dot(vertex, normal)).ToList();
                // Rows index of this group's first part; Neighbor values are offsets from it, and
                // they match sheet numbers after adding 2.
                var firstRow = rows.Count;
                for (var index = 0; index < parts.Count; index++)
                {
                    var cuts = new List<CutLine>();
                    if (index > 0)
                        cuts.Add(new CutLine((MaxAlong(parts[index - 1]) + MinAlong(parts[index])) / 2, axis, normal, across.Min(), across.Max(), firstRow + index - 1, false));
                    if (index < parts.Count - 1)
                        cuts.Add(new CutLine((MaxAlong(parts[index]) + MinAlong(parts[index + 1])) / 2, axis, normal, across.Min(), across.Max(), firstRow + index + 1, true));
                    // Each part is labelled with the quadra plus a 1-based part number.
                    rows.Add(new LotRow(parts[index], [$"{quadra}{StringTable.GetString8209()}{index + 1}"], UnionBounds(parts[index].Select(x => x.Box)), cuts));
                }

                // Project every outline vertex onto the row axis; Dot ignores Z.
                double MaxAlong(List<LotParcel> part) => part.SelectMany(x => x.Outline.Vertices).Max(vertex => Dot(vertex, axis));
                double MinAlong(List<LotParcel> part) => part.SelectMany(x => x.Outline.Vertices).Min(vertex => Dot(vertex, axis));
            }
        }
        var textStyle = LotLabeling.EnsureStyle(document, transaction, textMeasurer);
        // Row 0 is the header. A sixth column appears only when some omission is reported.
        var lotTable = BuildLotTable(lots, annotation);
        // Widths are in multiples of the 2-unit text height that DrawTable uses. The omission
        // column is sized from the widest measured cell, header included, halved plus 2, with a
        // minimum of 16.
        var lotColumns = lotTable[0].Length > 5
            ? new[] { 10d, 7, 12, 12, 13, Math.Max(16, Math.Ceiling(lotTable.Max(MeasureCellWidth) / 2) + 2) }
            : new[] { 10d, 7, 12, 12, 13 };
        var areaColumns = new[] { 30d, 14, 8 };
        var rowHeight = 4.4;
        var tableArea = new Rect2d(pageGeometry.Drawing.MinX, pageGeometry.Column.MinY, pageGeometry.Column.MaxX, pageGeometry.Drawing.MaxY);
        // Paper width taken by one table slot, with a 4-unit gap. Example: lot columns total 54
        // and area columns 52, so (54+4)*2 = 116.
        var tableWidth = (Math.Max(lotColumns.Sum(), areaColumns.Sum()) + 4) * 2;
        // Data rows per table, after leaving room for the caption and header, with a minimum of 5.
        // Example: a table area 213 tall gives floor((213-13.2)/4.4) - 1 = 44.
        var rowsPerTable = Math.Max(5, (int)Math.Floor((tableArea.Height - 3 * rowHeight) / rowHeight) - 1);
        // Example: a table area 380 wide gives floor(388/116) = 3 tables per sheet.
        var tablesPerSheet = Math.Max(1, (int)Math.Floor((tableArea.Width + 8) / tableWidth));
        // Counts data rows only. One extra slot is reserved for the area table, and at least one
        // extra sheet is planned. Example: 100 lots at 44 rows give 3 tables and ceil(4/3) = 2
        // sheets.
        var tableCount = (int)Math.Ceiling((double)(lotTable.Count - 1) / rowsPerTable);
        var extraSheetCount = Math.Max(1, (int)Math.Ceiling((double)(tableCount + 1) / tablesPerSheet));
        // Because && binds tighter than ||, detail rows are dropped when a single sheet is
        // requested or when an automatic detail scale equals the general scale. Only the second
        // case warns, and only if rows existed.
        if (args.SingleSheet || detail == general && args.DetailScale is null)
        {
            if (rows.Count > 0 && !args.SingleSheet)
                warnings.Add($"{StringTable.GetString8210()}{general}{StringTable.GetString1126()}");
            rows.Clear();
        }
        var legendCount = LegendLayers.Count(LayerHasEntities);
        // Rough height of the cover column content (scale note, legend entries at 6 each, area
        // table) used to test whether the whole lot table also fits there.
        var coverHeight = 38 + 6 * legendCount + 2 + (BuildAreaTable(document, gleba, lots).Count + 1) * rowHeight + 8;
        // A single sheet is granted only if the lot table plus its caption fits below the cover
        // content. Otherwise a warning is added and the table sheets are kept.
        var singleSheet = args.SingleSheet && (lotTable.Count + 1) * rowHeight + rowHeight <= pageGeometry.Column.Height - coverHeight;
        if (singleSheet) extraSheetCount = 0;
        else if (args.SingleSheet)
            warnings.Add($"{StringTable.GetString8211()}{lotTable.Count - 1}{StringTable.GetString8212()}{PaperLabel(paper)}{StringTable.GetString8213()}");
        // Cover, detail rows and table sheets; this total must be known before CreateSheet writes
        // page-of-pages into each stamp.
        var sheetCount = 1 + rows.Count + extraSheetCount;
        // CreateSheet looks names up by number-1, so this list must follow sheet numbering: cover,
        // then details, then table sheets.
        var sheetNames = new List<string> { SheetName(1, StringTable.GetString5352()) };
        sheetNames.AddRange(rows.Select((row, index) => SheetName(index + 2, StringTable.GetString15833() + QuadraSummary(row.Quadras))));
        sheetNames.AddRange(Enumerable.Range(0, extraSheetCount).Select(RowLabelText));
        // Deletes every earlier generated layout, so a rerun replaces the previous set instead of
        // adding to it.
        foreach (var layout in FindSheetLayouts(document)) LayoutEdits.Delete(transaction, document, layout);
        var layers = new SheetLayers(document, transaction);
        var stampBlock = GetOrCreateBlock(document, transaction, StringTable.GetString2725(), textStyle);
        var scaleBlock = GetOrCreateBlock(document, transaction, StringTable.GetString1199(), textStyle);
        // Frozen lists for the cover viewport, the detail viewports, and, with scale 0, the
        // overview viewports.
        var generalFrozen = FrozenLayersForScale(document, general);
        var detailFrozen = FrozenLayersForScale(document, detail);
        var overviewFrozen = FrozenLayersForScale(document, 0);
        var pageSetup = CreatePageSetup(paper);
        var sheets = new List<SheetInfo>();
        var indexTable = new List<string[]> { new[] { StringTable.GetString2727(), StringTable.GetString8214() } };
        indexTable.AddRange(sheetNames.Select(MakeTableRow));
        var areaTable = BuildAreaTable(document, gleba, lots);
        var texts = new List<Text>();

        // The cover shows the whole padded content at the general scale and carries the legend,
        // area table and either the index or the full lot table.
        var cover = CreateSheet(1, StringTable.GetString8215(), string.Concat(StringTable.GetString1196(), general.ToString(Invariant)));
        var center = new Vector3d((contentBounds.MinX + contentBounds.MaxX) / 2, (contentBounds.MinY + contentBounds.MaxY) / 2, 0);
        CreateViewport(cover, pageGeometry.Drawing, center, PaperLengthAtScale(general), generalFrozen);
        // The cursor is the next free Y in the right column and moves downward as each block is
        // drawn.
        var cursor = DrawScaleNote(cover, general, pageGeometry.Column.MaxY);
        AddText(cover, StringTable.GetString5853(), new Vector3d(pageGeometry.Column.MinX + 2, cursor, 0), 2.5);
        cursor -= 6;
        foreach (var (layerName, label) in LegendLayers.Where(LayerHasEntities))
        {
            var layer = document.Layers[layerName];
            // This legend layer gets a line sample. The others get a rectangle with line weight
            // -1, which Rectangle leaves at its default.
            if (layerName == StringTable.GetString2898())
                transaction.Add(new Line(layer, new Vector3d(pageGeometry.Column.MinX + 2, cursor, 0), new Vector3d(pageGeometry.Column.MinX + 14, cursor, 0)), cover.Block);
            else
                transaction.Add(Rectangle(layer, pageGeometry.Column.MinX + 2, cursor - 2, pageGeometry.Column.MinX + 14, cursor + 2, -1), cover.Block);
            AddText(cover, label, new Vector3d(pageGeometry.Column.MinX + 17, cursor, 0), 2);
            cursor -= 6;
        }
        cursor = DrawTable(cover, pageGeometry.Column.MinX + 2, cursor - 2, StringTable.GetString4225(), areaTable, areaColumns) - 4;
        // In single-sheet mode the full lot table goes on the cover. Otherwise the index is drawn,
        // but only when there is more than one sheet.
        if (!singleSheet)
        {
            if (sheetCount > 1)
                cursor = DrawTable(cover, pageGeometry.Column.MinX + 2, cursor, StringTable.GetString8216(), indexTable, new[] { 10d, 52 });
        }
        else
        {
            cursor = DrawTable(cover, pageGeometry.Column.MinX + 2, cursor, StringTable.GetString4238(), lotTable, lotColumns);
        }
        // Cover content ran below the column bottom, so the warning names the paper.
        if (cursor < pageGeometry.Column.MinY)
            warnings.Add(string.Concat(StringTable.GetString8217(), PaperLabel(paper), StringTable.GetString8200()));
        // The cover entry lists every quadra in group order and the total lot count.
        sheets.Add(new SheetInfo(cover.Name, StringTable.GetString3325(), general, [.. quadraGroups.Select(group => group.Quadra.Length != 0 ? group.Quadra : StringTable.GetString8206())], lots.Count, string.Empty));

        // Handles of lots fully visible in at least one detail viewport; every lot not in this set
        // is reported after the loop.
        var placedHandles = new HashSet<ulong>();
        for (var index = 0; index < rows.Count; index++)
        {
            var row = rows[index];
            string title;
            // More than four quadras show the first three plus the count of the rest. A single
            // quadra gets a prefix unless it already starts with the given text, and the title is
            // upper-cased.
            if (row.Quadras.Count != 1)
            {
                title = row.Quadras.Count > 4
                    ? $"{StringTable.GetString8218()}{string.Join(StringTable.GetString205(), row.Quadras.Take(3))}{StringTable.GetString8219()}{row.Quadras.Count - 3}"
                    : string.Concat(StringTable.GetString8218(), string.Join(StringTable.GetString205(), row.Quadras));
            }
            else
            {
                title = (row.Quadras[0].StartsWith(StringTable.GetString8220(), StringComparison.Ordinal) ? row.Quadras[0] : string.Concat(StringTable.GetString2793(), row.Quadras[0])).ToUpperInvariant();
            }
            var sheet = CreateSheet(index + 2, string.Concat(StringTable.GetString8221(), title), string.Concat(StringTable.GetString1196(), detail.ToString(Invariant)));
            var rowCenter = new Vector3d((row.Box.MinX + row.Box.MaxX) / 2, (row.Box.MinY + row.Box.MaxY) / 2, 0);
            var viewport = CreateViewport(sheet, pageGeometry.Drawing, rowCenter, currentScale, detailFrozen);
            // Model-space window shown by the detail viewport, centered on the row box. Example: a
            // 198 by 273 drawing area at factor 2 shows 99 by 136.5 model units.
            var drawingCell = new Rect2d(
                rowCenter.X - pageGeometry.Drawing.Width / currentScale / 2,
                rowCenter.Y - pageGeometry.Drawing.Height / currentScale / 2,
                rowCenter.X + pageGeometry.Drawing.Width / currentScale / 2,
                rowCenter.Y + pageGeometry.Drawing.Height / currentScale / 2);
            // Containment is tested on bounding boxes, so a lot that sticks out even slightly is
            // not counted as placed on this sheet.
            placedHandles.UnionWith(lots
                .Where(lot => drawingCell.MinX <= lot.Box.MinX && drawingCell.MinY <= lot.Box.MinY && drawingCell.MaxX >= lot.Box.MaxX && drawingCell.MaxY >= lot.Box.MaxY)
                .Select(lot => lot.Lot.Handle));
            var cutLabels = new List<string>();
            foreach (var cut in row.Cuts)
            {
                // The cut line runs across the axis at Position, extended 2 model units past the
                // group's extent at both ends, then mapped to paper.
                var start = viewport.ModelToPaper(cut.Along * cut.Position + cut.Across * (cut.VMin - 2));
                var end = viewport.ModelToPaper(cut.Along * cut.Position + cut.Across * (cut.VMax + 2));
                transaction.Add(new Line(layers.Highlight, start, end) { LineWeight = new LineWeight(50) }, sheet.Block);
                // The label goes 4 units toward the neighboring part's side. Its number,
                // Neighbor+2, is that part's sheet number, because the cover is sheet 1.
                var direction = cut.After ? cut.Along : -cut.Along;
                var labelPosition = new Vector3d((start.X + end.X) / 2, (start.Y + end.Y) / 2, 0) + direction * 4;
                var cutLabel = string.Concat(StringTable.GetString8222(), (cut.Neighbor + 2).ToString(StringTable.GetString4148(), Invariant));
                // Rotation follows the cut's across direction, adjusted by Readable.
                AddText(sheet, cutLabel, labelPosition, 2.5, TextHorizontalAlignment.Center, LotGeometry.Readable(Math.Atan2(cut.Across.Y, cut.Across.X)));
                cutLabels.Add(cutLabel);
            }
            var top = DrawScaleNote(sheet, detail, pageGeometry.Column.MaxY);
            AddText(sheet, StringTable.GetString8223(), new Vector3d(pageGeometry.Column.MinX + 2, top, 0), 2.5);
            // The overview area is up to 110 tall below the title and is clipped at the column
            // bottom. Its scale fits the whole content bounds in both directions.
            var paperBounds = new Rect2d(pageGeometry.Column.MinX + 2, Math.Max(pageGeometry.Column.MinY, top - 4 - 110), pageGeometry.Column.MaxX - 2, top - 4);
            var overviewScale = Math.Min(paperBounds.Width / contentBounds.Width, paperBounds.Height / contentBounds.Height);
            var paperViewport = CreateViewport(sheet, paperBounds, center, overviewScale, overviewFrozen);
            transaction.Add(Rectangle(layers.Frame, paperBounds.MinX, paperBounds.MinY, paperBounds.MaxX, paperBounds.MaxY, 25), sheet.Block);
            // The detail window's corners are mapped through the overview viewport and clamped
            // into its frame, so the highlight never leaves the overview.
            var outline = new[] { (drawingCell.MinX, drawingCell.MinY), (drawingCell.MaxX, drawingCell.MinY), (drawingCell.MaxX, drawingCell.MaxY), (drawingCell.MinX, drawingCell.MaxY) }
                .Select(corner => paperViewport.ModelToPaper(new Vector3d(corner.Item1, corner.Item2, 0)))
                .ToList();
            var highlight = new Polyline(layers.Highlight, PolylineKind.Lightweight) { IsClosed = true, LineWeight = new LineWeight(50) };
            highlight.Vertices.AddRange(outline.Select(point => new PolylineVertex(new Vector3d(Math.Clamp(point.X, paperBounds.MinX, paperBounds.MaxX), Math.Clamp(point.Y, paperBounds.MinY, paperBounds.MaxY), 0), 0, 0, 0)));
            transaction.Add(highlight, sheet.Block);
            sheets.Add(new SheetInfo(sheet.Name, StringTable.GetString3528(), detail, row.Quadras, row.Lots.Count, string.Join(StringTable.GetString208(), cutLabels)));
        }

        // Warns only when detail sheets exist, and names at most 10 of the unplaced lots.
        var unplaced = lots.Where(lot => !placedHandles.Contains(lot.Lot.Handle)).ToList();
        if (unplaced.Count > 0 && rows.Count > 0)
            warnings.Add($"{unplaced.Count}{StringTable.GetString8224()}{string.Join(StringTable.GetString205(), unplaced.Take(10).Select(lot => LotLabel(lot.Record)))}{StringTable.GetString1126()}");

        // Each slot gets the next lot table. The slot whose index equals tableCount gets the area
        // table, and any later slot stays empty.
        for (var page = 0; page < extraSheetCount; page++)
        {
            var number = rows.Count + 2 + page;
            var title = extraSheetCount != 1
                ? $"{StringTable.GetString4237()}{page + 1}{StringTable.GetString916()}{extraSheetCount}{StringTable.GetString922()}"
                : StringTable.GetString8225();
            var sheet = CreateSheet(number, title, StringTable.GetString7523());
            for (var slot = 0; slot < tablesPerSheet; slot++)
            {
                var tableIndex = page * tablesPerSheet + slot;
                var left = tableArea.MinX + slot * tableWidth;
                if (tableIndex < tableCount)
                {
                    var part = new List<string[]> { lotTable[0] };
                    // Skip(1) drops the header, which is re-added to every part.
                    part.AddRange(lotTable.Skip(1).Skip(tableIndex * rowsPerTable).Take(rowsPerTable));
                    var caption = tableCount != 1
                        ? $"{StringTable.GetString4237()}{tableIndex + 1}{StringTable.GetString916()}{tableCount}{StringTable.GetString922()}"
                        : StringTable.GetString4238();
                    DrawTable(sheet, left, tableArea.MaxY, caption, part, lotColumns);
                }
                else if (tableIndex == tableCount)
                {
                    DrawTable(sheet, left, tableArea.MaxY, StringTable.GetString4225(), areaTable, areaColumns);
                }
            }
            sheets.Add(new SheetInfo(sheet.Name, StringTable.GetString1045(), 0, [], 0, string.Empty));
        }

        // Smallest positive annotation text height, or any text created on these sheets; 0 when
        // there is none.
        var smallestText = new[] { annotation.MinTextMm, generalAnnotation.MinTextMm }.Where(height => height > 0).Concat(texts.Select(entity => entity.Height)).DefaultIfEmpty(0).Min();
        return new SheetPlan(PaperLabel(paper), general, detail, sheets, lots.Count, placedHandles.Count, smallestText, warnings);

        // Paper length of one model unit at 1:scale, through metersPerUnit.
        double PaperLengthAtScale(int scale) => 1000 * metersPerUnit / scale;

        // Tests the full drawing area at a candidate general scale.
        bool FitsScale(int scale) =>
            contentBounds.Width * PaperLengthAtScale(scale) <= pageGeometry.Drawing.Width &&
            contentBounds.Height * PaperLengthAtScale(scale) <= pageGeometry.Drawing.Height;

        // Tests at the detail factor, with sheetMargin removed from each side.
        bool FitsDrawing(Rect2d box) =>
            box.Width * currentScale <= pageGeometry.Drawing.Width - 2 * sheetMargin &&
            box.Height * currentScale <= pageGeometry.Drawing.Height - 2 * sheetMargin;

        // Measures the sixth cell at text height 2, using width factor 1 when the style has none.
        double MeasureCellWidth(string[] cells) => textMeasurer.MeasureWidth(cells[5], textStyle, 2, textStyle.WidthFactor > 0 ? textStyle.WidthFactor : 1);

        // Scans all model-space entities for each legend entry.
        bool LayerHasEntities((string Layer, string Label) entry) =>
            document.Layers[entry.Layer] is not null && document.ModelSpace.Entities.Any(entity => entity.Layer.Name == entry.Layer);

        // Names table sheets, numbered after the detail rows. It is called once rows is final,
        // after the possible Clear.
        string RowLabelText(int index)
        {
            var number = rows.Count + 2 + index;
            var label = extraSheetCount != 1 ? $"{StringTable.GetString15836()}{index + 1}" : StringTable.GetString15837();
            return SheetName(number, label);
        }

        // Takes the text three characters past the start of the separator. If the separator is
        // missing, IndexOf returns -1 and the substring starts at index 2.
        string[] MakeTableRow(string name, int index) =>
            [PageOfPages(index + 1, sheetCount), name.Substring(name.IndexOf(StringTable.GetString8229(), StringComparison.Ordinal) + 3).ToUpperInvariant()];

        // Builds one layout: its name from sheetNames, a clone of the shared page setup, limits
        // equal to the page, an outer frame and a filled title stamp at the bottom-right corner.
        Layout CreateSheet(int number, string title, string scaleText)
        {
            var layout = LayoutEdits.Create(transaction, document, sheetNames[number - 1], null);
            layout.Page = pageSetup.Clone();
            layout.LimitsMin = Vector3d.Zero;
            layout.LimitsMax = new Vector3d(pageGeometry.PageWidth, pageGeometry.PageHeight, 0);
            var block = layout.Block;
            transaction.Add(Rectangle(layers.Frame, pageGeometry.Drawing.MinX - 5, pageGeometry.Margin, pageGeometry.PageWidth - pageGeometry.Margin, pageGeometry.PageHeight - pageGeometry.Margin, 50), block);
            var stampValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [StringTable.GetString4728()] = title,
                [StringTable.GetString2729()] = scaleText,
                [StringTable.GetString2727()] = PageOfPages(number, sheetCount),
            };
            // Project values override the defaults by tag, ignoring case, after the title, scale
            // and page entries are set.
            foreach (var (field, value) in ProjectStamp.StampValues(document.Settings.Project))
                stampValues[field.Tag] = value;
            // When the project supplies no value for this field, the current local time is used,
            // formatted with a table-supplied pattern.
            if (!stampValues.ContainsKey(StringTable.GetString2726()))
                stampValues[StringTable.GetString2726()] = DateTime.Now.ToString(StringTable.GetString1846(), Invariant);
            var stamp = BlockTools.CreateBlockInsert(session, layers.Stamp, stampBlock, new Vector3d(pageGeometry.PageWidth - pageGeometry.Margin, pageGeometry.Margin, 0), 1, 0, key => stampValues.GetValueOrDefault(key));
            FitStampAttributes(stamp, session);
            transaction.Add(stamp, block);
            ProjectStamp.SyncLogo(document, transaction, stamp, block);
            return layout;
        }

        // Places a viewport centered on the paper area, with display locked so the model view
        // cannot be panned or zoomed by accident; the frozen layers are added to its list.
        PaperViewport CreateViewport(Layout layout, Rect2d area, Vector3d modelCenter, double scale, List<Layer> frozen)
        {
            var viewport = new PaperViewport(layers.Viewport, new Vector3d((area.MinX + area.MaxX) / 2, (area.MinY + area.MaxY) / 2, 0), area.Width, area.Height) { Id = layout.NextViewportId() };
            viewport.Scale = scale;
            viewport.ModelCenter = modelCenter;
            viewport.DisplayLocked = true;
            viewport.FrozenLayers.AddRange(frozen);
            transaction.Add(viewport, layout.Block);
            return viewport;
        }

        // The alignment point is the given position with middle vertical alignment, and the insert
        // point is recomputed from the measurer. Every text is kept in texts for the
        // smallest-height figure.
        Text AddText(Layout layout, string value, Vector3d position, double height, TextHorizontalAlignment alignment = TextHorizontalAlignment.Left, double rotation = 0)
        {
            var entity = new Text(layers.Text, value, position, height)
            {
                Style = textStyle,
                WidthFactor = textStyle.WidthFactor > 0 ? textStyle.WidthFactor : 1,
                HorizontalAlignment = alignment,
                VerticalAlignment = TextVerticalAlignment.Middle,
                AlignmentPoint = position,
                Rotation = rotation,
            };
            entity.UpdateInsertPointFromAlignment(textMeasurer);
            transaction.Add(entity, layout.Block);
            texts.Add(entity);
            return entity;
        }

        // Column widths are multiples of textHeight. The caption fills one row above the grid. The
        // first column is left-aligned and the others right-aligned, inset by 0.6 of the text
        // height. Cells beyond the column count are ignored. Returns the grid's bottom Y: with 3
        // rows at top 200, that is 182.4.
        double DrawTable(Layout layout, double left, double top, string caption, List<string[]> table, double[] columns)
        {
            var textHeight = 2d;
            var width = columns.Sum() * textHeight;
            AddText(layout, caption, new Vector3d(left + width / 2, top - rowHeight / 2, 0), textHeight * 1.25, TextHorizontalAlignment.Center);
            var tableTop = top - rowHeight;
            for (var line = 0; line <= table.Count; line++)
                transaction.Add(new Line(layers.Frame, new Vector3d(left, tableTop - line * rowHeight, 0), new Vector3d(left + width, tableTop - line * rowHeight, 0)), layout.Block);
            var edge = left;
            for (var column = 0; column <= columns.Length; column++)
            {
                transaction.Add(new Line(layers.Frame, new Vector3d(edge, tableTop, 0), new Vector3d(edge, tableTop - table.Count * rowHeight, 0)), layout.Block);
                edge += column < columns.Length ? columns[column] * textHeight : 0;
            }
            for (var rowIndex = 0; rowIndex < table.Count; rowIndex++)
            {
                var middle = tableTop - rowIndex * rowHeight - rowHeight / 2;
                var cellLeft = left;
                for (var column = 0; column < columns.Length && column < table[rowIndex].Length; column++)
                {
                    var cellWidth = columns[column] * textHeight;
                    var position = column == 0
                        ? new Vector3d(cellLeft + textHeight * 0.6, middle, 0)
                        : new Vector3d(cellLeft + cellWidth - textHeight * 0.6, middle, 0);
                    AddText(layout, table[rowIndex][column], position, textHeight, column == 0 ? TextHorizontalAlignment.Left : TextHorizontalAlignment.Right);
                    cellLeft += cellWidth;
                }
            }
            return tableTop - table.Count * rowHeight;
        }

        // Puts the scale block near the column's top right and the bar at its left. Returns a Y 4
        // below the bar's labels.
        double DrawScaleNote(Layout layout, int scale, double top)
        {
            var column = pageGeometry.Column;
            var scaleInsert = BlockTools.CreateBlockInsert(session, layers.Text, scaleBlock, new Vector3d(column.MaxX - 12, top - 16, 0), 1.2, 0, _ => null);
            transaction.Add(scaleInsert, layout.Block);
            return DrawScaleBar(layout, column.MinX + 2, top - 8, scale) - 4;
        }

        // Four segments of a nice ground step, from about a quarter of 100 paper units at this
        // scale, with alternate segments filled. Example at 1:1000: meters 100, step NiceStep(25)
        // = 20, segment 20, labels 0 to 80.
        double DrawScaleBar(Layout layout, double left, double top, int scale)
        {
            var meters = 100d * scale / 1000;
            var step = NiceStep(meters / 4);
            var segment = step * 1000 / scale;
            AddText(layout, StringTable.GetString1093() + scale.ToString(Invariant), new Vector3d(left, top, 0), 2.5);
            var barY = top - 8;
            for (var index = 0; index < 4; index++)
            {
                var start = left + index * segment;
                transaction.Add(Rectangle(layers.Frame, start, barY, start + segment, barY + 2, 25), layout.Block);
                if (index % 2 == 0)
                {
                    var fill = new Hatch(layers.Frame) { IsSolid = true, PatternName = StringTable.GetString1091() };
                    fill.SetLoops([CurvePath.FromPoints([new Vector3d(start, barY, 0), new Vector3d(start + segment, barY, 0), new Vector3d(start + segment, barY + 2, 0), new Vector3d(start, barY + 2, 0)], true)]);
                    transaction.Add(fill, layout.Block);
                }
                AddText(layout, FormatBarValue(step * index), new Vector3d(start, barY - 2.5, 0), 2, TextHorizontalAlignment.Center);
            }
            AddText(layout, FormatBarValue(step * 4) + StringTable.GetString1092(), new Vector3d(left + 4 * segment, barY - 2.5, 0), 2, TextHorizontalAlignment.Center);
            return barY - 5;
        }
    }

    /// <summary>
    /// One landscape setup at scale 1:1 that plots the layout area with plot styles and line
    /// weights; CreateSheet clones it for each layout.
    /// </summary>
    private static PageSetup CreatePageSetup(PaperSize paper)
    {
        var setup = new PageSetup { Device = StringTable.GetString2694(), Area = PlotArea.Layout };
        setup.SetPaper(paper);
        setup.SetLandscape(true);
        setup.SetScale(1, 1);
        setup.StyleSheet = StringTable.GetString7023();
        setup.PlotWithStyles = true;
        setup.PlotLineWeights = true;
        return setup;
    }

    /// <summary>
    /// Does nothing without a measurer. An attribute's insert point is recomputed only when FitCell
    /// reports a change.
    /// </summary>
    internal static void FitStampAttributes(Insert insert, EditorSession session)
    {
        var measurer = session.TextMeasurer;
        if (measurer is null) return;
        foreach (var attribute in insert.Attributes)
        {
            if (ProjectStamp.FitCell(insert, attribute, measurer))
                attribute.UpdateInsertPointFromAlignment(measurer);
        }
    }

    /// <summary>
    /// An existing block is returned as it is, so the style matters only when the block is created.
    /// </summary>
    internal static BlockDefinition GetOrCreateBlock(Document document, Transaction transaction, string name, TextStyle style)
    {
        var existing = document.Blocks[name];
        if (existing is not null) return existing;
        var block = TitleBlockCatalog.CreateBlock(document, TitleBlockCatalog.FindDefinition(name), style);
        ToolCatalog3.AddNamedItem(transaction, document.Blocks, block);
        return block;
    }

    /// <summary>
    /// Distinct drops layers that appear both in the scale list and the always-frozen list.
    /// </summary>
    private static List<Layer> FrozenLayersForScale(Document document, int scale) =>
        ScaleAnnotation.FrozenFor(document, scale)
            .Concat(AlwaysFrozenLayers.Select(name => document.Layers[name]).OfType<Layer>())
            .Distinct()
            .ToList();

    /// <summary>
    /// Picks the largest closed polyline that is not on a lot or subdivision layer, is not a lot or
    /// an annotation, and contains at least 80% of the lot centroids (8 of 10, for example).
    /// Returns null when none qualifies.
    /// </summary>
    private static Entity? FindGleba(Document document, List<LotParcel> lots)
    {
        var excludedLayers = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { StringTable.GetString1356(), StringTable.GetString1357() };
        excludedLayers.UnionWith(BlockSubdivisionTool.LayerNames.Values);
        var referencePoints = lots.Select(x => x.Outline.Centroid).ToList();
        return document.ModelSpace.Entities.OfType<Polyline>()
            .Where(polyline => polyline.IsClosed && !excludedLayers.Contains(polyline.Layer.Name) && LotRecord.Of(polyline) is null && !ScaleAnnotation.IsAnnotation(polyline))
            .Select(polyline => (Polyline: polyline, Outline: LotOutline.FromPolyline(polyline, 0.01)))
            .Where(x => x.Outline is not null && referencePoints.Count(point => x.Outline.Contains(point)) >= referencePoints.Count * 0.8)
            .OrderByDescending(x => x.Outline!.Area)
            .Select(x => (Entity)x.Polyline)
            .FirstOrDefault();
    }

    /// <summary>
    /// Greedy sweep along the row axis by centroid projection. A new part starts whenever adding
    /// the next box would make the union fail fits. An oversized lot still forms its own part, and
    /// empty input gives an empty list.
    /// </summary>
    private static List<List<LotParcel>> SplitIntoRows(List<LotParcel> lots, Func<Rect2d, bool> fits)
    {
        var angle = LotLabeling.RowAxis(lots.Select(x => x.Outline).ToList());
        var rowAxis = new Vector3d(Math.Cos(angle), Math.Sin(angle), 0);
        var ordered = lots.OrderBy(x => Dot(x.Outline.Centroid, rowAxis)).ToList();
        var parts = new List<List<LotParcel>>();
        var current = new List<LotParcel>();
        foreach (var lot in ordered)
        {
            if (current.Count > 0)
            {
                var boxes = new List<Rect2d>();
                boxes.AddRange(current.Select(x => x.Box));
                boxes.Add(lot.Box);
                if (!fits(UnionBounds(boxes)))
                {
                    parts.Add(current);
                    current = new List<LotParcel>();
                }
            }
            current.Add(lot);
        }
        if (current.Count > 0) parts.Add(current);
        return parts;
    }

    /// <summary>
    /// Sorts by quadra (ordinal), then by number as an integer with non-numeric numbers last, then
    /// by the number text. For example, "2", "10" and "A" come out in that order.
    /// </summary>
    private static List<string[]> BuildLotTable(List<LotParcel> lots, ScaleAnnotationResult annotation)
    {
        var hasOmissions = annotation.Omissions.Values.Any(entry => entry.Item1.Any(IsReportedOmission));
        var header = new List<string> { StringTable.GetString4227(), StringTable.GetString4232(), StringTable.GetString4233(), StringTable.GetString4234(), StringTable.GetString4221() };
        if (hasOmissions) header.Add(StringTable.GetString8226());
        var table = new List<string[]> { header.ToArray() };
        var ordered = lots
            .OrderBy(x => x.Record.Quadra ?? StringTable.GetString15834(), StringComparer.Ordinal)
            .ThenBy(x => int.TryParse(x.Record.Number, NumberStyles.Integer, Invariant, out var number) ? number : int.MaxValue)
            .ThenBy(x => x.Record.Number, StringComparer.Ordinal);
        foreach (var lot in ordered)
        {
            // The front is the first side's length, or 0 when the record has no sides. The named
            // column shows a placeholder when no side has that name.
            var front = lot.Record.Sides.Count > 0 ? lot.Record.Sides[0].Length : 0;
            var named = lot.Record.Sides.FirstOrDefault(side => side.Name == StringTable.GetString8785())?.Length;
            var cells = new List<string>
            {
                lot.Record.Quadra ?? StringTable.GetString1593(),
                lot.Record.Number,
                LotGeometry.Meters(front),
                named.HasValue ? LotGeometry.Meters(named.Value) : StringTable.GetString1593(),
                LotGeometry.Meters(lot.Record.Area),
            };
            if (hasOmissions)
            {
                // Lots with no entry, or with only unreported omissions, get an empty or joined
                // cell, keeping the column count the same for every row.
                cells.Add(annotation.Omissions.TryGetValue(lot.Lot.Handle, out var entry)
                    ? string.Join(StringTable.GetString208(), entry.Item1.Where(IsReportedOmission).Select(omission => omission.Name + StringTable.GetString170() + omission.Value))
                    : string.Empty);
            }
            table.Add(cells.ToArray());
        }
        return table;
    }

    /// <summary>
    /// Two omission names are excluded from the report.
    /// </summary>
    private static bool IsReportedOmission(LotOmission omission) =>
        omission.Name != StringTable.GetString4738() && omission.Name != StringTable.GetString8785();

    /// <summary>
    /// With a gleba, one row per item of the subdivision report plus a total row. Without one, a
    /// single row with the lot count and summed lot area.
    /// </summary>
    private static List<string[]> BuildAreaTable(Document document, Entity? gleba, List<LotParcel> lots)
    {
        var table = new List<string[]> { new[] { StringTable.GetString4220(), StringTable.GetString4221(), StringTable.GetString4222() } };
        if (gleba is not null)
        {
            var report = BlockSubdivisionTool.BuildReport(document, gleba);
            // A missing total counts as 0.
            var total = ((double?)report[StringTable.GetString1996()]).GetValueOrDefault();
            foreach (var item in report[StringTable.GetString418()]!.AsArray().OfType<JsonObject>())
            {
                table.Add(new[]
                {
                    ((string?)item[StringTable.DescriptionKey()] ?? string.Empty).ToUpperInvariant(),
                    LotGeometry.Meters(((double?)item[StringTable.GetString32()]).GetValueOrDefault()),
                    LotGeometry.Meters(((double?)item[StringTable.PercentKey()]).GetValueOrDefault()),
                });
            }
            table.Add(new[] { StringTable.GetString4223(), LotGeometry.Meters(total), StringTable.GetString4224() });
            return table;
        }
        var area = lots.Sum(x => x.Record.Area);
        table.Add(new[] { $"{StringTable.GetString8227()}{lots.Count}{StringTable.GetString922()}", LotGeometry.Meters(area), StringTable.GetString1593() });
        return table;
    }

    /// <summary>
    /// A negative lineWeight leaves the polyline's default line weight.
    /// </summary>
    private static Polyline Rectangle(Layer layer, double minX, double minY, double maxX, double maxY, short lineWeight)
    {
        var rectangle = new Polyline(layer, PolylineKind.Lightweight) { IsClosed = true };
        if (lineWeight >= 0) rectangle.LineWeight = new LineWeight(lineWeight);
        rectangle.Vertices.AddRange(
        [
            new PolylineVertex(new Vector3d(minX, minY, 0), 0, 0, 0),
            new PolylineVertex(new Vector3d(maxX, minY, 0), 0, 0, 0),
            new PolylineVertex(new Vector3d(maxX, maxY, 0), 0, 0, 0),
            new PolylineVertex(new Vector3d(minX, maxY, 0), 0, 0, 0),
        ]);
        return rectangle;
    }

    /// <summary>
    /// Needs at least one point, since LINQ Min and Max throw on an empty sequence.
    /// </summary>
    private static Rect2d PointBounds(IEnumerable<Vector3d> points)
    {
        var list = points.ToList();
        return new Rect2d(list.Min(p => p.X), list.Min(p => p.Y), list.Max(p => p.X), list.Max(p => p.Y));
    }

    /// <summary>
    /// Needs at least one box, for the same reason.
    /// </summary>
    private static Rect2d UnionBounds(IEnumerable<Rect2d> boxes)
    {
        var list = boxes.ToList();
        return new Rect2d(list.Min(b => b.MinX), list.Min(b => b.MinY), list.Max(b => b.MaxX), list.Max(b => b.MaxY));
    }

    private static double Dot(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y;

    /// <summary>
    /// Rounds down to 1, 2 or 5 times a power of ten: 25 gives 20, 7 gives 5, 0.3 gives 0.2. Values
    /// at or below 1e-9 are clamped before the log.
    /// </summary>
    private static double NiceStep(double value)
    {
        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(Math.Max(value, 1e-9))));
        var ratio = value / magnitude;
        return (ratio >= 5 ? 5 : ratio >= 2 ? 2 : 1) * magnitude;
    }

    /// <summary>
    /// The sheet number is formatted with a table-supplied pattern in the invariant culture.
    /// </summary>
    private static string SheetName(int number, string title) =>
        StringTable.GetString8228() + number.ToString(StringTable.GetString4148(), Invariant) + StringTable.GetString8229() + title;

    private static string PageOfPages(int page, int total) =>
        page.ToString(StringTable.GetString4148(), Invariant) + StringTable.GetString916() + total.ToString(StringTable.GetString4148(), Invariant);

    /// <summary>
    /// More than three quadras show the first two and a count of the rest. Characters from a
    /// table-supplied set are removed from each name.
    /// </summary>
    private static string QuadraSummary(List<string> quadras)
    {
        if (quadras.Count > 3)
            return $"{string.Join(StringTable.GetString170(), quadras.Take(2).Select(StripInvalidChars))}{StringTable.GetString2477()}{quadras.Count - 2}";
        return string.Join(StringTable.GetString170(), quadras.Select(StripInvalidChars));
    }

    private static string StripInvalidChars(string value) =>
        new string(value.Where(ch => StringTable.GetString15835().IndexOf(ch) < 0).ToArray());

    /// <summary>
    /// The prefix depends on whether the record has a non-empty quadra.
    /// </summary>
    private static string LotLabel(LotRecord record)
    {
        var quadra = record.Quadra;
        return (quadra is { Length: > 0 } ? StringTable.GetString8231() + quadra + StringTable.GetString8232() : StringTable.GetString8230()) + record.Number;
    }

    /// <summary>
    /// Keeps the text before a table-supplied separator in the display name, then takes its last
    /// space-separated word.
    /// </summary>
    private static string PaperLabel(PaperSize paper)
    {
        var words = paper.DisplayName.Split(StringTable.GetString1043(), StringSplitOptions.None)[0].Split(' ', StringSplitOptions.None);
        return words[^1];
    }

    /// <summary>
    /// Both formatters use the same named culture with different patterns.
    /// </summary>
    private static string FormatNumber(double value) =>
        value.ToString(StringTable.GetString2054(), CultureInfo.GetCultureInfo(StringTable.GetString1097()));

    private static string FormatBarValue(double value) =>
        value.ToString(StringTable.GetString1094(), CultureInfo.GetCultureInfo(StringTable.GetString1097()));
}
