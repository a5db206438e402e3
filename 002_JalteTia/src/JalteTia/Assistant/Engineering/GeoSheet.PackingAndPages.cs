using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// A folha de planta: as glebas da planta postas em folhas do formato e da escala escolhidos, com as tabelas no
/// espaço que sobra.
/// </summary>
public static partial class GeoSheet
{
    /// <summary>Chave dos dados de aplicação que marcam uma folha de planta.</summary>
    private const string RecordKey = "gel.sheet";

    /// <summary>
    /// Dispõe as peças em fileiras, da esquerda para a direita: abre fileira nova abaixo quando a peça não cabe mais
    /// na largura livre. <c>null</c> se alguma não couber na largura mesmo sozinha. Devolve também a altura total das
    /// fileiras, com o espaçamento entre elas.
    /// </summary>
    private static (List<(double Height, List<(PartPlacement Option, double X)> Blocks)> Columns, double Height)? PackSheetRows(Rect2d area,
        List<PartPlacement> options)
    {
        var columns = new List<(double Height, List<(PartPlacement Option, double X)> Blocks)>();
        var row = new List<(PartPlacement Option, double X)>();
        double x = area.MinX, height = 0;
        // The 1e-06 tolerance lets a part exactly as wide as the area pass despite floating-point
        // rounding. Without it, a part filling the full width could fail the check and make the
        // whole packing return null.
        bool fits(PartPlacement part) => part.Width <= area.Width + 1e-06;
        foreach (PartPlacement part in options)
        {
            if (!fits(part))
                return null;
            // O espaçamento só separa as peças já na fileira: a primeira se encosta no bordo esquerdo.
            if (row.Count > 0 && x + part.Width > area.MaxX + 1e-06)
            {
                // Each finished row is stored with its tallest part, so the rows stack by their
                // tallest member. The X positions in each row stay as they were assigned.
                columns.Add((height, row));
                var next = new List<(PartPlacement Option, double X)>();
                double left = area.MinX;
                height = 0;
                x = left;
                row = next;
            }
            row.Add((part, x));
            // Advancing by the part width plus 5 keeps a 5-unit gap before the next part. The
            // overflow test above ignores this gap, so only parts after the first carry it.
            x += part.Width + 5;
            height = Math.Max(height, part.Height);
        }
        if (row.Count > 0)
            columns.Add((height, row));
        // Total height is the sum of the row heights plus the 5-unit gap between rows only, never
        // after the last row: rows 40, 30 and 20 give 90 + 2·5 = 100. An empty list of options
        // gives no rows and a height of 0.
        return (columns, columns.Sum(c => c.Height) + Math.Max(0, columns.Count - 1) * 5);
    }

    private static GeoSheetTable BuildTable(PartPlacement option, int index, Rect2d box)
        => new(option.Need.Id, option.Need.Name, option.Part.Index, option.Parts, option.Part.Count,
            option.Rows, index, box, new Vector3d(box.MinX, box.MaxY - option.Title, 0));

    /// <summary>
    /// O retângulo livre mais alto, e dentre esses o mais à esquerda, em que cabem a largura e a altura pedidas;
    /// devolve o trecho do seu canto superior esquerdo com esse tamanho.
    /// </summary>
    internal static Rect2d? FindFreeArea(IEnumerable<Rect2d> free, double width, double height)
        => free.Where(rect => rect.Width >= width - 1e-06 && rect.Height >= height - 1e-06)
            .OrderByDescending(rect => rect.MaxY)
            .ThenBy(rect => rect.MinX)
            .Select(rect => (Rect2d?)new Rect2d(rect.MinX, rect.MaxY - height, rect.MinX + width, rect.MaxY))
            .FirstOrDefault();

    /// <summary>Recorta, um a um, os retângulos que se sobrepõem a cada tampão, e o que sobra de cada um passa a ser
    /// um retângulo livre.</summary>
    internal static List<Rect2d> SubtractRects(IEnumerable<Rect2d> free, IEnumerable<Rect2d> obstacles)
    {
        List<Rect2d> result = free.ToList();
        foreach (Rect2d obstacle in obstacles)
        {
            var pieces = new List<Rect2d>();
            foreach (Rect2d rect in result)
                if (!Overlaps(rect, obstacle))
                    pieces.Add(rect);
                else
                {
                    // A rectangle that meets an obstacle is split into up to four strips: left,
                    // right, below and above it. The strips overlap at the corners, which is why
                    // containment is checked below.
                    if (obstacle.MinX > rect.MinX) pieces.Add(new Rect2d(rect.MinX, rect.MinY, obstacle.MinX, rect.MaxY));
                    if (obstacle.MaxX < rect.MaxX) pieces.Add(new Rect2d(obstacle.MaxX, rect.MinY, rect.MaxX, rect.MaxY));
                    if (obstacle.MinY > rect.MinY) pieces.Add(new Rect2d(rect.MinX, rect.MinY, rect.MaxX, obstacle.MinY));
                    if (obstacle.MaxY < rect.MaxY) pieces.Add(new Rect2d(rect.MinX, obstacle.MaxY, rect.MaxX, rect.MaxY));
                }
            // Duplicatas, e áreas desprezíveis que sobram do recorte, não são lugares para pôr peça.
            var occupied = pieces.Where(piece => piece.Width >= MinArea && piece.Height >= MinArea).Distinct().ToList();
            // Any piece lying wholly inside another is dropped, so the corner overlaps from the
            // four-way split do not leave redundant rectangles. For two equal pieces, Distinct has
            // already kept only one, so neither removes the other.
            result = occupied.Where(piece => !occupied.Any(other => other != piece && Contains(other, piece))).ToList();
        }
        return result;
    }

    /// <summary>
    /// This grows the rectangle by the same 5-unit gap used between parts, so anything placed
    /// against it keeps that clearance.
    /// </summary>
    private static Rect2d InflateRect(Rect2d rect)
        => new(rect.MinX - 5, rect.MinY - 5, rect.MaxX + 5, rect.MaxY + 5);

    private static bool Overlaps(Rect2d first, Rect2d second)
        => first.MinX < second.MaxX - 1e-06 && second.MinX < first.MaxX - 1e-06
            && first.MinY < second.MaxY - 1e-06 && second.MinY < first.MaxY - 1e-06;

    private static bool Contains(Rect2d outer, Rect2d inner)
        => inner.MinX >= outer.MinX - 1e-06 && inner.MaxX <= outer.MaxX + 1e-06
            && inner.MinY >= outer.MinY - 1e-06 && inner.MaxY <= outer.MaxY + 1e-06;

    /// <summary>
    /// As glebas pedidas pelo nome, número, parcela ou identificador; sem pedido, as incluídas, ou todas se nenhuma
    /// estiver incluída.
    /// </summary>
    internal static List<GeoGleba> SelectGlebas(List<GeoGleba> glebas, IReadOnlyList<string>? wanted, bool allowEmpty = false)
    {
        if (glebas.Count == 0)
        {
            if (allowEmpty)
                return new List<GeoGleba>();
            throw new InvalidOperationException("O documento não tem glebas.");
        }
        if (wanted == null || wanted.Count == 0)
        {
            List<GeoGleba> included = glebas.Where(gleba => gleba.Included).ToList();
            // When nothing is marked as included, all glebas are used instead, so the result is
            // never empty here.
            return included.Count > 0 ? included : glebas;
        }
        List<GeoGleba> chosen = glebas.Where(gleba => wanted.Any(name => MatchesGleba(gleba, name))).ToList();
        if (chosen.Count <= 0)
            throw new InvalidOperationException("Nenhuma gleba encontrada para " + string.Join(", ", wanted) + ".");
        return chosen;
    }

    /// <summary>Os nomes guardados que ainda correspondem a alguma gleba do documento, ou <c>null</c> sem nenhum.</summary>
    private static List<string>? CollectManualPositions(Document d, List<string> names)
    {
        if (names.Count == 0)
            return null;
        var glebas = GeoGlebas.All(d);
        List<string> found = names.Where(name => glebas.Any(gleba => MatchesGleba(gleba, name))).ToList();
        // Names that no longer match any gleba are dropped. If none are left, the result is null
        // rather than an empty list, so the caller falls back to selecting glebas with no request.
        return found.Count > 0 ? found : null;
    }

    /// <summary>Se o rótulo é o nome, o número, a parcela ou o identificador da gleba.</summary>
    private static bool MatchesGleba(GeoGleba gleba, string name) => string.Equals(name, gleba.Name, StringComparison.OrdinalIgnoreCase)
        || name == gleba.Number.ToString(CultureInfo.InvariantCulture) || name == gleba.Parcela || name == gleba.State.Settings.Id;

    private static AbntSheet ResolveSheet(GeoSheetOptions options)
        => AbntSheet.Named(options.Format) ?? (IsCustom(options.Format) ? AbntSheet.Custom(options.CustomWidth, options.CustomHeight)
            : throw new ArgumentException($"Folha '{options.Format}' desconhecida; use '{AbntSheet.CustomName}' com a largura e a altura, ou '{AutoSize}'."));

    /// <summary>Se o nome de folha é a folha sob medida.</summary>
    public static bool IsCustom(string? format) => string.Equals(format, AbntSheet.CustomName, StringComparison.OrdinalIgnoreCase)
        || string.Equals(format, AutoSize, StringComparison.OrdinalIgnoreCase);

    /// <summary>As folhas de planta que o documento já guarda, pela numeração e pela ordem das abas.</summary>
    public static List<GeoSheetPage> Pages(Document d)
    {
        var pages = new List<GeoSheetPage>();
        foreach (Layout layout in d.Layouts)
        {
            JsonObject? record = Record(layout);
            if (record is not null)
                pages.Add(new GeoSheetPage(layout, ((int?)record[RecordPage] ?? 1), record));
        }
        return pages.OrderBy(page => page.Number).ThenBy(page => page.Layout.TabOrder).ToList();
    }

    /// <summary>As propriedades guardadas numa folha, ou <c>null</c> se a folha não é uma folha de planta.</summary>
    public static JsonObject? Record(Layout layout)
    {
        foreach (Polyline polyline in layout.Block.Entities.OfType<Polyline>())
        {
            string? data = polyline.GetAppData(RecordKey);
            if (data is null)
                continue;
            JsonObject? record = ParseRecord(data);
            // A polyline carries this key but is not treated as the sheet marker unless its record
            // has a page number. Unreadable JSON is skipped, and the search moves on to the next
            // polyline.
            if (record?[RecordPage] is not null)
                return record;
        }
        return null;
    }

    /// <summary>Se a folha é uma folha de planta.</summary>
    public static bool IsSheet(Layout layout) => Record(layout) is not null;

    /// <summary>As opções guardadas na primeira folha de planta do documento, para Fazer de novo, ou <c>null</c> sem folha.</summary>
    public static GeoSheetOptions? Current(Document d)
    {
        GeoSheetPage? page = Pages(d).FirstOrDefault();
        if (page is null)
            return null;
        JsonObject record = page.Record;
        var glebas = record[RecordGlebas] as JsonArray;
        var area = record[RecordArea] as JsonArray;
        return new GeoSheetOptions(
            (string?)record[RecordFormat] ?? "A0",
            (bool?)record[RecordLandscape],
            (int?)record[RecordScale] ?? 0,
            (double?)record[RecordSheetWidth] ?? 0,
            (double?)record[RecordSheetHeight] ?? 0,
            glebas is not null
                ? CollectManualPositions(d, glebas.Select(x => (string?)x).OfType<string>().ToList())
                : null,
            (string?)record[RecordName])
        {
            Blocks = GeoSheetBlocks.Options(d),
            Details = (bool?)record[RecordDetails] == true ? GeoSheetDetails.Specs(record) : null,
            Tables = (bool?)record[RecordTables] ?? true,
            TablesApart = (bool?)record[RecordTablesApart] ?? false,
            FoldMarks = (bool?)record[RecordFoldMarks] ?? false,
            GridReference = (bool?)record[RecordGridReference] ?? DefaultGridReference,
            SignatureGuides = (bool?)record[RecordSignatureGuides] ?? true,
            Monochrome = (bool?)record[RecordMonochrome] ?? false,
            LimitMarks = GeoPerimeter.LimitMarksOn(d),
            Info = (bool?)record[RecordInfo] ?? true,
            InfoColor = (string?)record[RecordInfoColor] ?? "",
            InfoModel = (string?)record[RecordInfoModel],
            Area = area is { Count: 4 }
                ? new Rect2d((double?)area[0] ?? 0, (double?)area[1] ?? 0, (double?)area[2] ?? 0, (double?)area[3] ?? 0)
                : null,
        };
    }

    /// <summary>O formato, a orientação e a escala em que a última folha saiu, para o <c>autotamanho</c> reusar primeiro, ou <c>null</c> sem ela.</summary>
    public static (string Format, bool Landscape, int Scale)? Chosen(Document d)
    {
        JsonObject? choice = (Pages(d).FirstOrDefault() is GeoSheetPage page && page.Record[RecordChoice] is JsonObject found)
            ? found : null;
        // Landscape defaults to true when it is missing. An empty format means "no usable choice",
        // and Keep then returns the options unchanged.
        return choice is null ? default((string, bool, int)?) : ((string?)choice[RecordFormat] ?? "", (bool?)choice[RecordLandscape] ?? true, (int?)choice[RecordScale] ?? 0);
    }

    /// <summary>O formato em que a última folha saiu, para o <c>autotamanho</c> reusar primeiro, ou <c>null</c> sem ela.</summary>
    public static (AbntSheet Format, bool Landscape)? ChosenSheet(Document d)
    {
        if (Chosen(d) is not { } chosen || Pages(d).FirstOrDefault() is not GeoSheetPage page)
            return null;
        JsonObject record = page.Record;
        // A custom sheet takes its size from the page record, because the stored choice keeps only
        // the name.
        AbntSheet? sheet = chosen.Format == AbntSheet.CustomName
            ? AbntSheet.Custom((double?)record[RecordSheetWidth] ?? 0, (double?)record[RecordSheetHeight] ?? 0)
            : AbntSheet.Named(chosen.Format);
        return sheet is null ? null : (sheet, chosen.Landscape);
    }

    private static JsonObject? ParseRecord(string text)
    {
        try { return JsonNode.Parse(text) as JsonObject; }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Monta a planta: as glebas postas nas folhas do formato escolhido, prontas para imprimir, com as tabelas do
    /// documento.
    /// </summary>
    public static GeoSheetResult Make(EditorSession s, GeoSheetOptions options)
    {
        GeoSheetPlan plan = Plan(s, options);
        using Transaction tr = s.StartTransaction("gel.sheet");
        GeoSheetResult result = Build(s, tr, plan);
        tr.Commit();
        return result;
    }

    /// <summary>
    /// Planeja a folha; se a planta não couber e a escala estiver definida, tenta as escalas maiores da lista, da
    /// menor para a maior, e avisa da troca; senão aponta a folha seguinte, maior, quando houver.
    /// </summary>
    public static GeoSheetPlan Replan(EditorSession s, GeoSheetOptions o)
    {
        GeoSheetOptions options = Keep(s.Document, o);
        GeoSheetPlan plan = Plan(s, options);
        // With an automatic format, the plan is returned even when it overflows. Only a fixed
        // format goes on to try coarser scales or suggest a larger sheet.
        if (!plan.Overflow || options.AutoFormat)
            return plan;
        if (options.Scale > 0)
            foreach (int scale in Scales.Where(x => x > options.Scale).Order())
            {
                GeoSheetPlan? candidate = Plan(s, options with { Scale = scale });
                if (candidate is not null && !candidate.Overflow)
                    return candidate with { Warnings = [.. candidate.Warnings, $"Folha {candidate.Format.Describe(candidate.Landscape)} a escala 1:{ProjectScale.Format(options.Scale)} " +
                        $"sairia pequena; a escala das peças caiu para 1:{ProjectScale.Format(candidate.Scale)}."] };
            }
        string? larger = LargerFormat(plan.Format);
        string warning = larger is null
            ? $"folha {plan.Format.Name} é a maior disponível"
            : $"folha {plan.Format.Name} pequena; passe para a {larger}: use --format {plan.Format.Name} --sheet-size {larger}.";
        // Earlier warnings starting with "folha" are removed, so the size warning appears only
        // once.
        return plan with { Larger = larger, Warnings = [.. plan.Warnings.Where(w => !w.StartsWith("folha")), warning] };
    }

    /// <summary>O próximo formato da ABNT acima do dado, ou <c>null</c> para a maior e para a folha sob medida.</summary>
    public static string? LargerFormat(AbntSheet format)
    {
        var series = AbntSheet.Series.ToList();
        // A custom sheet, or a name not found in the series, gives index -1, so no larger format
        // is suggested.
        int index = format.IsCustom ? -1 : series.FindIndex(sheet => sheet.Name == format.Name);
        return index >= 0 && index + 1 < series.Count ? series[index + 1].Name : null;
    }

    /// <summary>
    /// Com formato automático, reusa a folha e a orientação em que a última planta saiu; senão devolve as opções
    /// pedidas.
    /// </summary>
    public static GeoSheetOptions Keep(Document d, GeoSheetOptions o)
    {
        if (!o.AutoFormat
            || Chosen(d) is not { } chosen
            || string.IsNullOrEmpty(chosen.Format)) return o;
        return o with { Format = chosen.Format, Landscape = chosen.Landscape };
    }

    /// <summary>Troca a escala do documento e refaz a folha de planta com as opções guardadas.</summary>
    public static ProjectScaleChange ApplyScale(EditorSession s, Transaction tr, int scale, bool cards = true)
    {
        Document d = s.Document;
        ProjectScaleChange change = ProjectScale.Apply(s, tr, scale, cards);
        // The sheet is rebuilt only when one exists and was built at a different scale. Otherwise
        // only the document scale changes.
        if (Current(d) is not { } o || Chosen(d) is not { } chosen || chosen.Scale == scale)
            return change;
        GeoSheetPlan plan;
        try
        {
            plan = Plan(s, Keep(d, o) with { Scale = scale });
        }
        catch (ArgumentException) { return change; }
        Build(s, tr, plan);
        return change;
    }

    /// <summary>A janela do espaço do papel marcada pela planta, na primeira folha de planta.</summary>
    public static PaperViewport? MainViewport(Document d)
        => Pages(d).FirstOrDefault()?.Layout.Block.Entities.OfType<PaperViewport>()
            .FirstOrDefault(v => v.GetAppData(RecordKey) is not null);
}
