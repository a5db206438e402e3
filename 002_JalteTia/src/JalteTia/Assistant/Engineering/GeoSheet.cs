/*
 * Plans the georeferenced property sheet and holds its static settings: the scale list, the
 * default paper format and the grid-reference flag. It also parses and formats scale lists.
 * PlanSheet scales the drawing extent onto an ABNT frame and rejects it when it does not fit the
 * stamp scheme's view area. It then stacks the tables below the drawing with PackTables. In
 * landscape, when tables spill onto more sheets, FindTablePlacement tries corner and center
 * anchors for the drawing instead. Both packing routes split tables with SplitTableParts and retry
 * with fewer rows per part, down to MinRows.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Localization;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;

namespace JalteTia.Assistant.Engineering;

/// Escala numérica, formato ABNT e tabelas do <c>MONTARPLANTA</c>.
public static partial class GeoSheet
{
    public const string Auto = "auto";
    public const string CustomKey = "personalizado";
    /// Registro da prancha principal e nome do passo de desfazer.
    public const string RecordName = "UMB_GEO_PRANCHA";
    public const string UndoName = "PRANCHAGEO";
    public const string LayoutName = "Planta SIGEF";
    public const string Drawing = "PLANTA DO IMÓVEL GEORREFERENCIADO";
    public const string DrawingTables = "PLANTA DO IMÓVEL GEORREFERENCIADO - QUADROS";
    /// Margem de impressão da Planta SIGEF, em milímetros do papel.
    public const double PadMm = 12.0;
    /// Espaço entre quadros e entre quadros e desenho, em milímetros do papel.
    public const double GapMm = 5.0;
    public const double ContentPadMm = 3.0;
    public const double SurroundingsFactor = 0.15;
    public const double NotesFactor = 0.5;
    /// <summary>
    /// Lowest rows-per-part that the packing retries go down to before falling back to additional
    /// sheets.
    /// </summary>
    public const int MinRows = 5;
    public const string FactoryFormat = "A2";
    public const double MinStampTextMm = 1.8;
    public const string StampMark = "carimbo";
    public const string FoldMark = "{\"dobra\":true}";
    public const string GridMark = "{\"malha_ref\":true}";
    public const string TextReserved = "Texto de situação (reservado)";
    public const string NoSheet = "Ainda não há planta neste desenho: use Montar planta (MONTARPLANTA).";
    public const string ColorStyle = "umbrella-cores.ctb";
    public const string MonochromeStyle = "umbrella-monocromatico.ctb";

    public static IReadOnlyList<int> DefaultScales
    {
        get => defaultScales;
    }
    public static IReadOnlyList<int> Scales
    {
        get => activeScales;
        set => activeScales = value;
    }
    public static string? DefaultFormat
    {
        // An ambient value set through ScopedDefaultFormat takes precedence; the setter only
        // changes the static fallback, so it has no visible effect while a scope's value is set.
        get => ambientValue.Value ?? defaultFormatName;
        set => defaultFormatName = value;
    }
    public static IDisposable ScopedDefaultFormat(string name)
    {
        // The current ambient value is captured before it is overwritten and handed to the
        // returned scope object.
        string? previous = ambientValue.Value;
        ambientValue.Value = name;
        return new AmbientValueScope(previous);
    }

    public static bool DefaultGridReference
    {
        get => gridReferenceEnabled;
        set => gridReferenceEnabled = value;
    }

    public static string NormalizeDefaultFormat(string? name)
    {
        AbntSheet? format = AbntSheet.Named(name ?? FactoryFormat);
        // A null name looks up FactoryFormat, while an unknown name becomes A3 and A4 is promoted
        // to A3; for example "A4" gives "A3".
        return format == null ? "A3" : format.Name == "A4" ? "A3" : format.Name;
    }
    public static IReadOnlyList<AbntSheet> AutoFormats()
    {
        AbntSheet? named = AbntSheet.Named(DefaultFormat);
        // Unlike NormalizeDefaultFormat, an unknown or A4 default falls back to FactoryFormat
        // here, and the null-forgiving operator relies on FactoryFormat always resolving.
        AbntSheet format = named == null ? AbntSheet.Named(FactoryFormat)! : named.Name == "A4" ? AbntSheet.Named(FactoryFormat)! : named;
        FormatContext context = new() { MinWidth = format.Size(true).Item1 };
        List<AbntSheet> list = [];
        // Keeps the Series entries whose width passes the minimum taken from the first component
        // of format.Size(true), in Series order.
        list.AddRange(AbntSheet.Series.Where(context.IsWideEnough));
        return new System.Collections.ObjectModel.ReadOnlyCollection<AbntSheet>(list);
    }
    public static string FormatScales(IEnumerable<int> scales)
    {
        // Joined with ";", which ParseScales accepts as a separator.
        return string.Join(";", scales.Select(DelegateCache.Instance.FormatLabel));
    }

    /// <c>1:</c>, espaços e pontuação de milhar são tolerados; zero, negativo ou vazio resultam em nulo.
    public static IReadOnlyList<int>? ParseScales(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        List<int> parsed = [];
        // Commas are separators, so "1,000" splits into "1" and "000"; the second parses to 0 and
        // voids the whole list, so only dots work as thousands marks.
        foreach (string item in text.Split([';', ',', ' ', '\n', '\r', '\t'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // "1:2.000" becomes "2000"; NumberStyles.None then rejects signs, inner spaces and
            // decimal points.
            string value = (item.StartsWith("1:", StringComparison.Ordinal) ? item[2..] : item).Replace(".", string.Empty, StringComparison.Ordinal);
            // One bad or out-of-range item (outside 1 to 1,000,000) makes the whole result null
            // rather than skipping it.
            if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int number) || number is < 1 or > 1_000_000)
            {
                return null;
            }
            parsed.Add(number);
        }
        // Duplicates are removed and the list is sorted ascending, so "1:500; 250 500" yields 250
        // and 500.
        return parsed.Count == 0 ? null : new System.Collections.ObjectModel.ReadOnlyCollection<int>(new List<int>(parsed.Distinct().Order()));
    }

    internal static string JoinWithConjunction(IEnumerable<string> items)
    {
        List<string> list = items.ToList();
        // With two or more items, all but the last are comma-joined and the last is appended after
        // a string-table separator; one item returns itself and none returns an empty string.
        if (list.Count > 1)
        {
            return string.Join(", ", list.Take(list.Count - 1)) + StringTable.GetString323() + list[list.Count - 1];
        }
        return string.Concat(list);
    }

    private static GeoSheetPlan WithDrawingFrame(this GeoSheetPlan plan, Rect2d drawing)
    {
        GeoSheetPlan moved = plan with { Drawing = drawing };
        Vector3d center = plan.ModelCenter;
        // The model center moves by the paper-space shift of the drawing's center divided by
        // PaperPerUnit, with the sign reversed; with PaperPerUnit 2, moving the drawing 10 mm
        // right lowers center.X by 5.
        return moved with { ModelCenter = new Vector3d(center.X - (((drawing.MinX + drawing.MaxX) / 2 - (plan.Drawing.MinX + plan.Drawing.MaxX) / 2) / plan.PaperPerUnit), center.Y - (((drawing.MinY + drawing.MaxY) / 2 - (plan.Drawing.MinY + plan.Drawing.MaxY) / 2) / plan.PaperPerUnit), 0) };
    }

    private static GeoStampModel? ResolveStamp(Document document, string? id, GeoStampModel drawing)
    {
        // Only the first page's record is consulted for a registered stamp.
        JsonObject? record = Pages(document).FirstOrDefault()?.Record;
        if (record != null &&
            GeoStampModel.FromJson(record[GeoStamp.Key]) is { } registered &&
            (id == null || id == registered.Id))
        {
            GeoStampModel? exact = GeoStampModels.Find(registered.Id, drawing);
            // With no id, the stored stamp is returned unchanged. With a matching id, the catalog
            // entry found for that id and drawing is preferred when one exists.
            return exact == null || id == null ? registered : exact;
        }
        // A requested id that neither matches the registered stamp nor the catalog for this
        // drawing is rejected, and the message lists the models available for the drawing.
        if (id != null && GeoStampModels.Match(id, drawing) == null)
        {
            throw new ArgumentException($"Carimbo '{id}' requer {string.Join(", ", GeoStampModels.Available(drawing).Select(DelegateCache.Instance.GetStampModelName))}.");
        }
        return id == null ? GeoStampModels.Resolve(drawing, null) : GeoStampModels.Match(id, drawing)!;
    }

    private static GeoSheetPlan? PlanSheet(AbntSheet format, bool landscape, int drawingScale, Rect2d drawing, double tableScale, IReadOnlyList<TableSpec> tables, GeoStampModel model, bool viewFit, bool portrait, bool overflow = false)
    {
        SheetBounds bounds = default;
        Rect2d frame = format.Frame(landscape);
        GeoSheetScheme scheme = GeoSheetSchemes.Of(model, frame, viewFit);
        bounds.ViewBounds = scheme.Left;
        // Paper millimetres per drawing unit: with tableScale 1 and drawingScale 500, this is 2,
        // so a drawing 100 units wide needs 200 mm.
        double stampFactor = 1000 * tableScale / drawingScale;
        Vector3d drawingCenter = new((drawing.MinX + drawing.MaxX) / 2, (drawing.MinY + drawing.MaxY) / 2, 0);
        double modelW = drawing.Width * stampFactor, modelH = drawing.Height * stampFactor;
        bounds.ViewScaleY = modelH;
        bounds.ViewScaleX = modelW;
        // Unless overflow is requested, a drawing larger than the scheme's view area makes this
        // format and orientation unusable, signalled by null.
        if ((bounds.ViewScaleX > bounds.ViewBounds.Width + 1e-6 || bounds.ViewScaleY > bounds.ViewBounds.Height + 1e-6) && !overflow)
        {
            return null;
        }
        // In landscape the table limit is the height left under a top-placed drawing minus the
        // gap, e.g. 400 − 250 − 5 = 145 mm. In portrait, −1 fails PackTables' single-sheet check
        // for any non-negative packed height, so tables go to additional sheets.
        double first = portrait ? -1 : bounds.ViewBounds.Height - bounds.ViewScaleY - GapMm;
        PlanResult fill = PackTables(bounds.ViewBounds, first, tables, true);
        Rect2d drawingRect = ComputeSheetRect(fill, ref bounds);
        // Alternatives are only tried in landscape and only when the tables spilled past one
        // sheet.
        if (fill.Sheets > 1 && !portrait)
        {
            // Order matters: anchors in overflow mode, then a repack allowing fewer rows, then
            // anchors without overflow; the first success replaces the layout.
            if (FindTablePlacement(bounds.ViewBounds, bounds.ViewScaleX, bounds.ViewScaleY, tables, true) is { } alternative)
            {
                drawingRect = alternative.Item1;
                fill = alternative.Item2;
            }
            else
            {
                fill = PackTables(bounds.ViewBounds, first, tables, false);
                drawingRect = ComputeSheetRect(fill, ref bounds);
                if (fill.Sheets > 1 &&
                    FindTablePlacement(bounds.ViewBounds, bounds.ViewScaleX, bounds.ViewScaleY, tables, false) is { } fallback)
                {
                    drawingRect = fallback.Item1;
                    fill = fallback.Item2;
                }
            }
        }
        // The model center is shifted so the drawing's midpoint lands on the view area's midpoint,
        // using the same millimetres-per-unit factor.
        Rect2d view = ViewArea(scheme);
        GeoSheetPlan plan = new(new GeoSheetOptions(GeoSheetPlan.DefaultAuxiliaryRole),
            format, landscape, drawingScale, frame, view,
            ShiftCenter(drawingCenter, drawingRect, view, stampFactor), stampFactor, scheme.Stamp, scheme.StampFactor, fill.Sheets,
            fill.Tables, fill.Warnings)
        {
            SheetStamp = model,
            StampFit = StampFit(model, format, landscape),
            Scheme = scheme,
            Drawing = drawingRect,
        };
        return plan;
    }

    public static Rect2d ViewArea(GeoSheetScheme scheme)
    {
        // A row scheme leaves the area above the stamp row across the full width; a column scheme
        // leaves the area left of the column at full height.
        if (!scheme.IsColumn)
        {
            return new Rect2d(scheme.Left.MinX, scheme.Column.MaxY, scheme.Left.MaxX, scheme.Left.MaxY);
        }
        return new Rect2d(scheme.Left.MinX, scheme.Left.MinY, scheme.Column.MinX, scheme.Left.MaxY);
    }

    internal static Vector3d ShiftCenter(Vector3d center, Rect2d from, Rect2d to, double scale)
    {
        // Converts the paper offset between the two rect centers to model units: centers at x=100
        // and x=150 with scale 2 move center.X by +25.
        return new Vector3d(center.X + (((to.MinX + to.MaxX) / 2) - ((from.MinX + from.MaxX) / 2)) / scale, center.Y + (((to.MinY + to.MaxY) / 2) - ((from.MinY + from.MaxY) / 2)) / scale, 0);
    }

    /// Tenta o desenho em cada canto e no centro da área e distribui os quadros no espaço que sobra.
    private static (Rect2d, PlanResult)? FindTablePlacement(Rect2d left, double width, double height, IReadOnlyList<TableSpec> tables, bool overflow)
    {
        if (tables.Count == 0)
        {
            return null;
        }
        double cx = (left.MinX + left.MaxX) / 2, cy = (left.MinY + left.MaxY) / 2;
        // Anchor order is top-left, top-right, bottom-left, bottom-right, then center; the first
        // anchor that fits every table wins.
        Rect2d[] anchors =
        [
            new Rect2d(left.MinX, left.MaxY - height, left.MinX + width, left.MaxY),
            new Rect2d(left.MaxX - width, left.MaxY - height, left.MaxX, left.MaxY),
            new Rect2d(left.MinX, left.MinY, left.MinX + width, left.MinY + height),
            new Rect2d(left.MaxX - width, left.MinY, left.MaxX, left.MinY + height),
            new Rect2d(cx - width / 2, cy - height / 2, cx + width / 2, cy + height / 2),
        ];
        int preferredRows = tables.Max(DelegateCache.Instance.GetTemplateRowLimit);
        // In overflow mode only the preferred row count is tried; otherwise the limit drops toward
        // MinRows.
        int minimumRows = overflow ? preferredRows : MinRows;
        foreach (Rect2d possible in anchors)
            {
                // The equality term guarantees one attempt even when the preferred count is below
                // the minimum.
                for (int maxRows = preferredRows; maxRows >= minimumRows || maxRows == preferredRows; maxRows--)
                {
                    List<GeoSheetTable> placed = [];
                    // Free space starts as the whole area minus the drawing enlarged by
                    // InflateRect.
                    List<Rect2d> free = SubtractRects(new[] { left }, new[] { InflateRect(possible) });
                    // Parts of the same table are grouped so they sit side by side in one block.
                    // Two 60 mm parts need 60 + 60 + 5 = 125 mm.
                    foreach (IGrouping<string, PartPlacement> block in SplitTableParts(tables, maxRows).GroupBy(DelegateCache.Instance.GetSpecNeedId))
                    {
                        List<PartPlacement> items = block.ToList();
                        double blockWidth = items.Sum(DelegateCache.Instance.GetSpecWidth) + GapMm * (items.Count - 1),
                            blockHeight = items.Max(DelegateCache.Instance.GetSpecHeight);
                        if (FindFreeArea(free, blockWidth, blockHeight) is not Rect2d rect)
                        {
                            // If any block fails to fit, the whole attempt for this anchor and row
                            // count is discarded.
                            placed.Clear();
                            break;
                        }
                        double x = rect.MinX;
                        foreach (PartPlacement item in items)
                        {
                            // Parts are top-aligned inside the block's free rect.
                            placed.Add(BuildTable(item, 1, new Rect2d(x, rect.MaxY - item.Height, x + item.Width, rect.MaxY)));
                            x += item.Width + GapMm;
                        }
                        // The used rect, inflated, is removed so later blocks cannot overlap it.
                        free = SubtractRects(free, new[] { InflateRect(rect) });
                    }
                    if (placed.Count > 0)
                    {
                        return (possible, new PlanResult(1, placed, Array.Empty<string>()));
                    }
                    // Row reduction stops at one row per part, or after the single overflow
                    // attempt.
                    if (maxRows <= 1 || overflow)
                    {
                        break;
                    }
                }
            }
        return null;
    }

    public static double StampFactor(GeoStampModel model, Rect2d frame)
    {
        return GeoSheetSchemes.Of(model, frame, true).StampFactor;
    }

    public static GeoStampFit StampFit(GeoStampModel model, AbntSheet format, bool landscape)
    {
        Rect2d frame = format.Frame(landscape);
        // Signature areas sized for the stamp width on this frame are added before measuring.
        model = GeoStamp.WithSignatureAreas(model, GeoSheetSchemes.StampWidth(model, frame));
        double factor = StampFactor(model, frame), text = model.TextHeight * factor;
        // The stamp counts as fitting at full scale or with text of at least MinStampTextMm, and
        // only when the signature areas are not too short.
        bool perimeter = (factor >= 1 - 1e-9 || text >= MinStampTextMm - 1e-9) && !GeoSheetSchemes.SignaturesShort(model, frame);
        // Occupancy is stamp height over frame height.
        return new GeoStampFit(model.Height / frame.Height, factor, text, perimeter, format.Describe(landscape));
    }

    public static string? StampWarning(GeoStampModel model, GeoStampFit fit, GeoStampModel? compact)
    {
        // The message depends on whether the stamp must shrink (factor below 1) or exceeds the
        // accepted minimum size.
        string warning = fit.Factor < 1 - 1e-9
            ? string.Create(culture, $"{model.Name} precisa a escala {fit.Occupancy:0.000} em {fit.Format}; texto de {fit.TextMm:0.0} mm causa corte ({MinStampTextMm:0.0} mm)") + ". "
            : string.Create(culture, $"{model.Name} precisa a escala {fit.Occupancy:0.000} em {fit.Format}; excede o ponto mínimo aceito") + ". ";
        return warning +
            (compact != null && compact.Id != model.Id ? $" Use --carimbo {compact.Name}." : string.Empty) +
            " Use --escala ou --carimbo.";
    }

    public static Rect2d? ColumnOf(GeoStampModel model, Rect2d frame)
    {
        GeoSheetScheme scheme = GeoSheetSchemes.Of(model, frame, true);
        // Null when the scheme places the stamp in a row rather than a column.
        return scheme is { IsColumn: true } ? scheme.Column : null;
    }

    /// Empilha os quadros abaixo do desenho numa única prancha; se não couberem, distribui
    /// em pranchas adicionais e registra um aviso para cada quadro maior que a área.
    private static PlanResult PackTables(
        Rect2d frame, double cambiteY, IReadOnlyList<TableSpec> groups, bool overflow = false)
    {
        PackingState state = new() { Frame = frame };
        if (groups.Count == 0)
        {
            return new PlanResult(1, Array.Empty<GeoSheetTable>(), Array.Empty<string>());
        }
        int preferredRows = groups.Max(DelegateCache.Instance.GetTemplateRowCount), rows = overflow ? preferredRows : MinRows;
        // Retries with one fewer row per part each time until the packing fits under cambiteY.
        for (int maxRows = preferredRows; maxRows >= rows || maxRows == preferredRows; maxRows--)
        {
            List<PartPlacement> parts = SplitTableParts(groups, maxRows);
            // Accepted only when rows pack, their height stays within cambiteY and every label
            // group passes the GetPlacedGroupKey check.
            if (PackSheetRows(state.Frame, parts) is { } packed &&
                packed.Item2 <= cambiteY + 1e-6 &&
                packed.Item1.SelectMany(DelegateCache.Instance.BuildLabelPairs).Distinct().GroupBy(DelegateCache.Instance.GetGroupTotal).All(DelegateCache.Instance.GetPlacedGroupKey))
            {
                // Packed height is measured up from the frame's bottom.
                RowPlacement placement = new() { Top = state.Frame.MinY + packed.Item2 };
                int sheet = 1;
                List<GeoSheetTable> placed = [];
                placed.AddRange(packed.Item1.SelectMany(placement.StackTables));
                return new PlanResult(sheet, new System.Collections.ObjectModel.ReadOnlyCollection<GeoSheetTable>(placed), Array.Empty<string>());
            }
            if (maxRows <= 1)
            {
                break;
            }
        }
        List<GeoSheetTable> tables = [];
        List<string> warnings = [];
        // The fallback numbers start at 2, so the sheet count always exceeds one once tables reach
        // this path.
        int sheetNumber = 2;
        double x = state.Frame.MinX, tableY = state.Frame.MaxY, rowH = 0;
        // The fallback uses the smallest row count that RowsFor gives across the groups.
        foreach (PartPlacement entry in SplitTableParts(groups, groups.Select(state.RowsFor).DefaultIfEmpty(MinRows).Min()))
        {
            // Wraps to a new row only when the current row already holds a table, so a single
            // oversized table is still placed.
            if (x > state.Frame.MinX && x + entry.Width > state.Frame.MaxX + 1e-6) { x = state.Frame.MinX; tableY -= rowH + GapMm; rowH = 0; }
            if (tableY - entry.Height < state.Frame.MinY - 1e-6)
            {
                // Starts a new sheet on vertical overflow, unless the cursor is already at the
                // top-left of a fresh sheet.
                if (x > state.Frame.MinX || tableY < state.Frame.MaxY) { sheetNumber++; x = state.Frame.MinX; tableY = state.Frame.MaxY; rowH = 0; }
            }
            // Oversized tables are still placed but produce a warning.
            if (entry.Width > state.Frame.Width + 1e-6 || entry.Height > state.Frame.Height + 1e-6)
            {
                warnings.Add(string.Create(culture, $"{entry.Need.Name}: quadro de {entry.Width:F1} x {entry.Height:F1} mm excede a área do desenho"));
            }
            tables.Add(BuildTable(entry, sheetNumber, new Rect2d(x, tableY - entry.Height, x + entry.Width, tableY)));
            x += entry.Width + GapMm;
            rowH = Math.Max(rowH, entry.Height);
        }
        // sheetNumber is the last sheet used, which serves as the sheet count.
        return new PlanResult(sheetNumber, tables, warnings);
    }

    private static List<PartPlacement> SplitTableParts(IReadOnlyList<TableSpec> groups, int maxRows)
    {
        List<PartPlacement> parts = [];
        foreach (TableSpec spec in groups)
        {
            PartLayoutFactory factory = new() { Spec = spec };
            // A MaxRows of zero or less means the table has no limit of its own.
            int limit = factory.Spec.MaxRows > 0 ? factory.Spec.MaxRows : int.MaxValue;
            // Clamped to at least one row: a spec with MaxRows 20 and maxRows 12 gets 12 rows per
            // part.
            factory.RowsPerPart = Math.Max(1, Math.Min(limit, maxRows));
            factory.Parts = GeoAnalyticTable.Parts(factory.Spec.Size.Rows, factory.RowsPerPart);
            parts.AddRange(factory.Parts.Select(factory.CreatePartLayout));
        }
        return parts;
    }
}
