/*
 * Builds, draws and keeps up to date the analytic table of a gleba, with one row per contour
 * vertex. Build turns the gleba state and a GeoTableModel into Content, which holds text cells,
 * headers, a title and a footer. Parts splits the rows into pages, and BuildLook measures the
 * columns and draws every part into a block definition through BlockDrawer. The block's name is a
 * hash of everything drawn, so identical input reuses the existing block. InsertTables places or
 * updates Insert entities and stores a JSON TableData record on each one, which Read and Tables
 * use to find them again. Regenerate and the Set/Revert/Refresh/Remove commands redraw or erase
 * them inside an undo transaction, and RemoveOrphanBlocks then drops unused prefixed blocks.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Hatching;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Text;
using JalteTia.Editor;
using JalteTia.Editor.Scripting;
using JalteTia.Geo.Points;
using JalteTia.Geo.Projections;
using JalteTia.Geo.Sgl;

namespace JalteTia.Assistant.Engineering;

public static class GeoAnalyticTable
{
    /// <summary>
    /// App-data key under which Write stores and Read looks for the JSON table record on an Insert.
    /// </summary>
    public const string RecordName = "UMB_GEO_QUADRO";
    /// <summary>
    /// Every generated block name starts with this prefix, followed by a content hash.
    /// RemoveOrphanBlocks deletes only unreferenced blocks that carry it.
    /// </summary>
    public const string BlockPrefix = "UMB_QUADRO_";
    public const string LayerName = "UMB_QUADRO_ANALITICO";
    public const string StyleName = "UMB-QUADRO";
    public const string UndoName = "QUADROANALITICO";
    /// <summary>
    /// Gap in drawing units between parts inside one block and between consecutive separate
    /// inserts. It is also part of the vertical step between glebas.
    /// </summary>
    public const double PartGap = 6;
    /// <summary>
    /// Appended to the title of every part after the first.
    /// </summary>
    public const string ContinuedTitle = " (continuação)";

    // Uma linha por vértice, na ordem do contorno; a coluna composta vira duas: vértice de origem e vértice seguinte
    public static Content Build(GeoGleba gleba, GeoTableModel model)
    {
        var state = gleba.State;
        var n = state.Vertices.Count;
        var columns = new List<Column>();
        // Parallel to columns: cell[i] returns the text of columns[i] for a vertex index. Both
        // lists must grow in the same order, because the row builder pairs them by position.
        var cell = new List<Func<int, string>>();
        foreach (var c in model.Columns)
        {
            var key = GeoTableModels.KeyOf(c.Key);
            // Columns whose key GeoTableModels doesn't know are dropped completely, with no header
            // and no cells.
            if (key is null) continue;
            // The composite azimuth column becomes two left-aligned name columns under one group.
            // The second column uses (p + 1) % n, so the last vertex pairs with the first; for
            // example, with n = 4, row 3 shows vertex 3 and vertex 0.
            if (c.Key == GeoTableModel.AzimuthDmsKey)
            {
                // Group title falls back from the column's group to its header, then to the key's
                // default header.
                var group = c.Group.Length > 0 ? c.Group : c.Header.Length > 0 ? c.Header : key.Header;
                columns.Add(new Column(GeoTableModel.AzimuthKey, GeoTableModel.AzimuthMark, group, false));
                cell.Add((p) => state.Vertices[p].Name);
                columns.Add(new Column(GeoTableModel.BearingKey, GeoTableModel.BearingMark, group, false));
                cell.Add((p) => state.Vertices[(p + 1) % n].Name);
                continue;
            }

            var header = c.Header.Length > 0 ? c.Header : key.Header;
            // Every non-text kind is right-aligned; Draw and Dashed read this flag.
            columns.Add(new Column(c.Key, header, c.Group, key.Kind != GeoTableValue.Text));
            cell.Add(Format(state, c, key));
        }
        // Each of the n vertices yields one row by calling every cell function in column order. A
        // gleba with no vertices gives no rows, so the modulo never runs with n = 0.
        var rows = Enumerable.Range(0, n).Select(i => (IReadOnlyList<string>)cell.Select(f => f(i)).ToList()).ToList();
        return new Content(Title(gleba, model), columns, rows, Footer(gleba, model));
    }

    // Célula em texto, na unidade e na quantidade de casas que o usuário escolheu
    private static Func<int, string> Format(GeoState s, GeoTableColumn c, GeoTableKey key)
    {
        // Format and decimal count are resolved once per column and captured by the returned
        // lambdas.
        var fmt = FormatOf(c, key);
        var dec = DecimalsOf(c, key);
        SurveyPoint? VertexPoint(int p) => s.Vertices[p].Point;
        // A missing value prints as a dash. Otherwise the number is formatted with MetricFormat
        // followed by the decimal count, in the shared Culture.
        string FormatNumber(double? value) => value is double v
            ? v.ToString(GeoTableColumn.MetricFormat + dec.ToString(CultureInfo.InvariantCulture), Culture)
            : "–";
        return c.Key switch
        {
            GeoTableModel.VertexKey => (p) => s.Vertices[p].Name,
            GeoTableModel.TypeKey => (p) => VertexPoint(p) is { } point ? SigefCatalog.Code(point.VertexType) : string.Empty,
            GeoTableModel.EastKey => (p) => FormatNumber(s.Vertices[p].Position.X * s.MetersPerUnit),
            GeoTableModel.NorthKey => (p) => FormatNumber(s.Vertices[p].Position.Y * s.MetersPerUnit),
            GeoTableModel.LatitudeKey => (p) => s.LatLong(p) is { } ll ? LatLong(ll.Item1, fmt, dec) : "–",
            GeoTableModel.LongitudeKey => (p) => s.LatLong(p) is { } ll ? LatLong(ll.Item2, fmt, dec) : "–",
            GeoTableModel.HeightKey => (p) => FormatNumber(GeoSgl.Height(s.Vertices[p])),
            GeoTableModel.SideAzimuthKey => (p) => Angle(s.SideAzimuth(p), fmt, dec),
            GeoTableModel.PlaneSideAzimuthKey => (p) => Angle(s.PlaneSideAzimuth(p), fmt, dec),
            GeoTableModel.SideBearingKey => (p) => Bearing(s.SideAzimuth(p), fmt, dec),
            GeoTableModel.SideLengthKey => (p) => FormatNumber(s.SideLength(p)),
            GeoTableModel.PlaneSideLengthKey => (p) => FormatNumber(s.PlaneSideLength(p)),
            GeoTableModel.SideNameKey => (p) => s.Sides[p].Name,
            GeoTableModel.LimitKey => s.LimitOf,
            GeoTableModel.LimitNameKey => (p) => SigefCatalog.Limit(s.LimitOf(p))?.Name ?? string.Empty,
            GeoTableModel.MethodKey => (p) => VertexPoint(p)?.Method ?? string.Empty,
            GeoTableModel.SigmaXKey => (p) => FormatNumber(VertexPoint(p)?.SigmaX),
            GeoTableModel.SigmaYKey => (p) => FormatNumber(VertexPoint(p)?.SigmaY),
            GeoTableModel.SigmaZKey => (p) => FormatNumber(VertexPoint(p)?.SigmaZ),
            _ => (p) => string.Empty
        };
    }

    // Coluna sem formato (tabelas antigas) cai no da chave
    public static string FormatOf(GeoTableColumn c, GeoTableKey key) => key.Kind is GeoTableValue.LatLong or GeoTableValue.Azimuth
        ? c.Format.Length > 0 ? c.Format : key.Format
        : string.Empty;

    /// <summary>
    /// An explicit column decimal count wins. Otherwise, in decimal-degree format, LatLong keys get
    /// 8 places and other keys 4; in any other format the key's own default applies. For example, a
    /// latitude column with no decimals set and decimal format shows 8 places.
    /// </summary>
    public static int DecimalsOf(GeoTableColumn c, GeoTableKey key) => c.Decimals ?? (FormatOf(c, key) == GeoTableModel.FormatDecimal ? key.Kind == GeoTableValue.LatLong ? 8 : 4 : key.Decimals);

    /// <summary>
    /// Decimal format prints fixed digits plus the degree mark; every other format goes to
    /// SurveyAngles.Dms.
    /// </summary>
    public static string LatLong(double degrees, string format, int decimals) => format == GeoTableModel.FormatDecimal
        ? degrees.ToString(GeoTableColumn.DegreesFormat + decimals, Culture) + GeoTableModel.Degrees
        : SurveyAngles.Dms(degrees, decimals);

    // Arredondado a 360 volta a 0, em graus decimais e em graus-minutos
    public static string Angle(double degrees, string format, int decimals)
    {
        // The input passes through SurveyAngles.Azimuth before any rounding or formatting.
        var direction = SurveyAngles.Azimuth(degrees);
        if (format == GeoTableModel.FormatDecimal)
        {
            // Rounding happens before the wrap check, so 359.99996 at 4 places rounds to 360.0000
            // and prints as 0.0000.
            var rounded = Math.Round(direction, decimals, MidpointRounding.AwayFromZero);
            return (rounded >= 360 ? rounded - 360 : rounded).ToString(GeoTableColumn.DegreesFormat + decimals.ToString(CultureInfo.InvariantCulture), Culture) + GeoTableModel.Degrees;
        }
        if (format == GeoTableModel.FormatMinutes)
        {
            // Rounds the total minutes first and only then splits them into whole degrees and
            // remaining minutes, so rounding can't produce 60 minutes. Example: 10.99999° at 2
            // places gives 659.9994 min, which rounds to 660.00, so whole is 11 and minutes is
            // 0.00.
            var total = Math.Round(direction * 60, decimals, MidpointRounding.AwayFromZero);
            var whole = Math.Floor(total / 60);
            var minutes = total - whole * 60;
            // Minutes are padded to two integer digits, with the chosen number of fraction digits.
            var minutesFormat = decimals == 0 ? "00" : "00." + new string('0', decimals);
            return (whole >= 360 ? whole - 360 : whole).ToString("0", Culture) + GeoTableModel.Degrees + minutes.ToString(minutesFormat, Culture) + GeoTableModel.Signature;
        }
        // If the rounded total in seconds reaches a full turn, 0 is passed instead of the
        // direction, so Dms can't print 360. Otherwise the unrounded direction is passed and Dms
        // does its own rounding.
        return SurveyAngles.Dms(Math.Round(direction * 3600, decimals, MidpointRounding.AwayFromZero) >= 360 * 3600 ? 0 : direction, decimals);
    }

    // Rumo: o ângulo no quadrante seguido do quadrante
    public static string Bearing(double azimuth, string format, int decimals)
    {
        // The switch reduces the azimuth to its angle inside the quadrant and formats that angle.
        // Boundaries fall to the lower quadrant: exactly 90 gives 90NE, 180 gives 0SE, 270 gives
        // 90SW, and 300 gives 60NW.
        var direction = SurveyAngles.Azimuth(azimuth);
        return direction switch
        {
            <= 90 => Angle(direction, format, decimals) + "NE",
            <= 180 => Angle(180 - direction, format, decimals) + "SE",
            <= 270 => Angle(direction - 180, format, decimals) + "SW",
            _ => Angle(360 - direction, format, decimals) + "NW"
        };
    }

    /// <summary>
    /// Placeholders are replaced ordinally, and a missing property denomination becomes empty.
    /// Trailing hyphens or en dashes left behind by an empty placeholder are trimmed, so "Quadro -
    /// " becomes "Quadro".
    /// </summary>
    public static string Title(GeoGleba gleba, GeoTableModel model) => model.Title
        .Replace(GeoTableModel.NameMark, gleba.Name, StringComparison.Ordinal)
        .Replace(GeoTableModel.ParcelMark, gleba.Parcela, StringComparison.Ordinal)
        .Replace(GeoTableModel.DenominationMark, gleba.State.Settings.Property?.Denominacao ?? string.Empty, StringComparison.Ordinal)
        .Trim().TrimEnd('-', '–').Trim();

    /// <summary>
    /// Builds up to two footer segments, joined by five spaces. With both switched off the footer
    /// is empty, and Draw then writes nothing.
    /// </summary>
    public static string Footer(GeoGleba gleba, GeoTableModel model)
    {
        var parts = new List<string>();
        // Perimeter comes from the official SgL result when there is one, otherwise from the plane
        // length.
        var perimeter = gleba.Official?.Perimeter ?? gleba.State.PlaneLength;
        // Area in m² divided by 10000 gives hectares, rounded by SglMath. The closure notice is
        // appended only when there is no official result.
        if (model.FooterSgl)
            parts.Add("SgL: " + SglMath.RoundHectares(gleba.Area / 10000).ToString("N4", Culture) + " ha • Perímetro: " + perimeter.ToString("N2", Culture) + " m"
            + (gleba.Official is null ? GeoGleba.ClosureNotice : string.Empty));
        if (model.FooterUtm && gleba.Official is not null)
        {
            // The UTM line appears only with an official result; its plane area subtracts every
            // hole's plane area before converting to hectares.
            var areaPlane = (gleba.State.PlaneArea - gleba.Holes.Sum(h => h.PlaneArea)) / 10000; // furos subtraídos
            parts.Add($"{GeoSgl.UtmLabel}: SgL: {SglMath.RoundHectares(areaPlane).ToString("N4", Culture)} ha • Perímetro: {gleba.State.PlaneLength.ToString("N2", Culture)} m");
        }
        return string.Join("     ", parts);
    }

    // maxRows<=0 ou tabela que cabe: uma parte só
    public static List<Part> Parts(int rows, int maxRows)
    {
        // Ceiling division gives the page count. Example: 25 rows with maxRows 10 give 3 parts:
        // (0, 0, 10), (1, 10, 10) and (2, 20, 5, last). Zero rows still give one part with Count
        // 0.
        if (maxRows <= 0 || rows <= maxRows) return [new Part(0, 0, rows, true)];
        var count = (rows + maxRows - 1) / maxRows;
        return Enumerable.Range(0, count).Select(i => new Part(i, i * maxRows, Math.Min(maxRows, rows - i * maxRows), i == count - 1)).ToList();
    }

    // Larguras das colunas pelo texto mais largo; com grupos, o título do grupo alarga as colunas dele
    private static TableLayout Measure(ITextMeasurer measurer, TextStyle text, Content content, GeoTableModel model)
    {
        // Padding is 0.7 text heights on each side of every column.
        var pad = model.TextHeight * 0.7;
        var widthFactor = GeoTextStyles.WidthOf(text);
        // A second header band is used only when grouping is enabled and at least one column has a
        // group.
        int headRows = model.Groups && content.Columns.Any(c => c.Group.Length > 0) ? 2 : 1;
        var w = new double[content.Columns.Count];
        for (int i = 0; i < w.Length; i++)
        {
            // Headers are measured at HeaderHeight and cells at TextHeight; the widest of these
            // plus padding gives the column width.
            double width = measurer.MeasureWidth(content.Columns[i].Header, text, model.HeaderHeight, widthFactor);
            foreach (var r in content.Rows) width = Math.Max(width, measurer.MeasureWidth(r[i], text, model.TextHeight, widthFactor));
            w[i] = width + 2 * pad;
        }
        if (headRows == 2)
            foreach (var (from, to, title) in GroupSlices(content.Columns, true))
            {
                if (title.Length == 0) continue;
                double gw = measurer.MeasureWidth(title, text, model.HeaderHeight, widthFactor) + 2 * pad;
                // When a group title is wider than its columns, the excess is spread evenly.
                // Example: a title of 30 over columns of 10 and 12 adds 4 to each.
                double ws = w[from..to].Sum();
                if (gw > ws)
                    for (int i = from; i < to; i++) w[i] += (gw - ws) / (to - from); // distribui entre as colunas do título
            }
        // Row height is twice the text height, and each header band is 2.2 header heights.
        return new TableLayout(w, model.TextHeight * 2, model.HeaderHeight * 2.2, headRows, pad);
    }

    // Fatias consecutivas de colunas com o mesmo grupo
    private static List<(int From, int To, string Group)> GroupSlices(IReadOnlyList<Column> columns, bool grouped)
    {
        var slices = new List<(int, int, string)>();
        for (int i = 0; i < columns.Count; )
        {
            // When ungrouped, every column is its own slice with an empty title. When grouped,
            // only adjacent columns with the same non-empty group merge; the same group appearing
            // further along starts a new slice.
            string group = grouped ? columns[i].Group : string.Empty;
            int j = i + 1;
            while (group.Length > 0 && j < columns.Count && columns[j].Group == group) j++;
            slices.Add((i, j, group));
            i = j;
        }
        return slices;
    }

    // Uma definição de bloco por conteúdo: a mesma assinatura reaproveita o bloco existente
    private static Look BuildLook(EditorSession session, Transaction? transaction, Content content, GeoTableModel model, IReadOnlyList<Part> parts, TextStyle text)
    {
        var document = session.Document;
        var l = Measure(session.TextMeasurer, text, content, model);
        // All parts in one block share the frame height of the tallest part.
        double total = l.Widths.Sum(), tall = parts.Max(p => p.Count);
        // The title band is two title heights when a title exists. The body holds the header
        // bands, the rows and 2.6 text heights for the footer or continuation text.
        double title = content.Title.Length > 0 ? model.TitleHeight * 2 : 0, body = l.HeadRows * l.HeadRowH + tall * l.RowH + model.TextHeight * 2.6;
        // Parts are laid side by side, separated by PartGap.
        double width = parts.Count * total + (parts.Count - 1) * PartGap;
        var dims = (width, title + body, title);
        // The fingerprint covers content, model JSON, part layout, style name and style signature,
        // and is hashed into the block name. The same input therefore returns the existing block
        // without drawing, and any change produces a new name, leaving the old block for
        // RemoveOrphanBlocks.
        var fp = string.Join(GeoTextStyles.Sep, content.Key, ((JsonNode)model.ToJson()).ToJsonString(), string.Join(GeoTextStyles.Sec, parts.Select(p => $"{p.Index}.{p.First}.{p.Count}.{p.Last}")), text.Name, GeoTextStyles.Signature(document, GeoTextKind.Quadro));
        var name = BlockPrefix + Hash(fp);
        var reuse = document.Blocks[name];
        if (reuse is not null) return new Look(reuse, dims.width, dims.Item2, dims.Item3);
        // Falls back to the default layer if the table layer doesn't exist.
        var layer = document.Layers[LayerName] ?? document.DefaultLayer;
        var block = new BlockDefinition(name) { Description = "Tabela analítica do Python-Sgl" };
        var drawer = new BlockDrawer(layer, block, text, session.TextMeasurer, Weight(model.Lines),
            GeoTextStyles.ColorOf(GeoTextStyles.Spec(document, GeoTextKind.Quadro)) ?? CadColor.ByBlock);
        // Each part is drawn shifted right by its index times (width + gap).
        for (int p = 0; p < parts.Count; p++) Draw(drawer, content, model, l, parts[p], p * (total + PartGap));
        // Handles are allocated only after drawing, one per entity in the block.
        foreach (var e in block.Entities) e.Handle = document.AllocateHandle();
        // Without a transaction, as in Sample, the block goes straight into the table. Otherwise
        // it is added through Subdivision2.ToolCatalog3.AddNamedItem with the transaction.
        if (transaction is null)
            document.Blocks.Add(block);
        else
            Subdivision2.ToolCatalog3.AddNamedItem(transaction, document.Blocks, block);
        // Top is the title band height; Height includes the title and body.
        return new Look(block, dims.width, dims.Item2, dims.Item3);
    }

    private static void Draw(BlockDrawer p, Content content, GeoTableModel model, TableLayout l, Part part, double dx)
    {
        // The block origin is the top-left of the grid, and y grows downward as negative values.
        // The header spans 0 to y1, and the rows span y1 to y2.
        double total = l.Widths.Sum(), right = dx + total;
        double headH = l.HeadRows * l.HeadRowH;
        double y1 = -headH, y2 = y1 - part.Count * l.RowH;
        double headText = model.HeaderHeight, bodyText = model.TextHeight;

        // Título acima da grade; as partes seguintes levam a marca de continuação
        if (content.Title.Length > 0)
            p.AddText(part.Index == 0 ? content.Title : content.Title + ContinuedTitle, dx + total / 2, model.TitleHeight * 0.6, model.TitleHeight, TextHorizontalAlignment.Center);

        // With solid zebra, the header fill uses 10 points less transparency (not below 0) than
        // the shaded rows, so it appears darker.
        if (model.ZebraStyle == GeoTableZebra.Solid) p.AddHatchFill(dx, 0, right, y1, model.ZebraColor, Math.Max(0, model.ZebraTransparency - 10));
        for (int r = 0; r < part.Count; r++)
        {
            double y = y1 - r * l.RowH;
            // Only odd rows (the second, fourth and so on) are shaded. The Lines style leaves gaps
            // around each cell's text by passing Dashed boxes as islands. Separator lines are
            // drawn only when Zebra is off, and never above the first row, because the header
            // frame already closes that edge.
            if (model.ZebraStyle == GeoTableZebra.Solid && r % 2 == 1) p.AddHatchFill(dx, y, right, y - l.RowH, model.ZebraColor, model.ZebraTransparency);
            // Tracejado com os textos da linha como ilhas
            else if (model.ZebraStyle == GeoTableZebra.Lines && r % 2 == 1) p.AddHatchWithIslands(dx, y, right, y - l.RowH, Math.Max(0.4, bodyText * 0.45), model.ZebraColor, [.. Dashed(p, content, l, part.First + r, dx, y - l.RowH / 2d - bodyText / 2d, bodyText)]);
            else if (!model.Zebra && r > 0) p.AddLine(dx, y, right, y);
        }

        // Cabeçalho: com grupos, o título do grupo na faixa de cima e as colunas abaixo
        var x = dx;
        // A vertical separator is drawn at the start of every slice except the first, through
        // header and body down to y2.
        foreach (var (from, to, title) in GroupSlices(content.Columns, l.HeadRows == 2))
        {
            if (x > dx) p.AddLine(x, 0, x, y2);
            if (title.Length == 0)
            {
                // A slice without a title has exactly one column, so its header is centred across
                // the full header height.
                p.AddText(content.Columns[from].Header, x + l.Widths[from] / 2, -(headH / 2d) - headText / 2d, headText, TextHorizontalAlignment.Center);
                x += l.Widths[from];
            }
            else
            {
                double wg = l.Widths[from..to].Sum();
                // The group title sits in the top band, with a rule under it spanning the group.
                // Column headers go in the lower band, and inner separators start below the group
                // band.
                p.AddText(title, x + wg / 2, -(l.HeadRowH / 2d) - headText / 2d, headText, TextHorizontalAlignment.Center);
                p.AddLine(x, -l.HeadRowH, x + wg, -l.HeadRowH);
                double colX = x;
                for (int i = from; i < to; i++)
                {
                    if (i > from) p.AddLine(colX, -l.HeadRowH, colX, y2);
                    p.AddText(content.Columns[i].Header, colX + l.Widths[i] / 2, -l.HeadRowH - l.HeadRowH / 2d - headText / 2d, headText, TextHorizontalAlignment.Center);
                    colX += l.Widths[i];
                }
                x += wg;
            }
        }
        // Two outlines with the model's frame width are drawn: one around the header and one
        // around the whole grid.
        p.AddFilledBox(dx, 0, right, y1, model.Frame);
        p.AddFilledBox(dx, 0, right, y2, model.Frame);

        // Texto: números à direita, o resto à esquerda
        x = dx;
        // Text goes column by column. The insertion y sits half a text height below each row's
        // centre so the text is centred vertically; right-aligned cells end one pad before the
        // column edge.
        for (int c = 0; c < content.Columns.Count; c++)
        {
            for (int r = 0; r < part.Count; r++)
            {
                double y = y1 - r * l.RowH - l.RowH / 2d - bodyText / 2d;
                string v = content.Rows[part.First + r][c];
                if (content.Columns[c].Right) p.AddText(v, x + l.Widths[c] - l.Pad, y, bodyText, TextHorizontalAlignment.Right);
                else p.AddText(v, x + l.Pad, y, bodyText, TextHorizontalAlignment.Left);
            }
            x += l.Widths[c];
        }

        // Parts that aren't last get the continuation text at their right and return early, so the
        // footer appears only under the last part.
        if (!part.Last)
        {
            p.AddText("111111…", right, y2 - bodyText * 1.7, bodyText * 0.9, TextHorizontalAlignment.Right);
            return;
        }
        if (content.Footer.Length > 0)
            p.AddText(content.Footer, dx, y2 - bodyText * 1.8, bodyText, TextHorizontalAlignment.Left);
    }

    // Caixas em torno dos textos de uma linha, usadas como ilhas do tracejado
    private static IEnumerable<(double, double, double, double)> Dashed(BlockDrawer drawer, Content content, TableLayout look, int row, double dx, double y, double height)
    {
        double x = dx;
        for (int i = 0; i < content.Columns.Count; i++)
        {
            string cell = content.Rows[row][i];
            if (cell.Length > 0)
            {
                // Each box mirrors where Draw places the cell text. It is padded by 0.3 heights on
                // each side, 0.35 below and 1.25 above the y passed in, which is the same baseline
                // Draw uses.
                double cellWidth = drawer.MeasureText(cell, height);
                double start = content.Columns[i].Right ? x + look.Widths[i] - look.Pad - cellWidth : x + look.Pad;
                yield return (start - height * 0.3, y - height * 0.35, start + cellWidth + height * 0.3, y + height * 1.25);
            }
            x += look.Widths[i];
        }
    }

    // LineWeight padrão mais próximo do traço escolhido
    private static LineWeight Weight(double mm) => new(LineWeight.Standard.OrderBy(w => Math.Abs(w - (short)Math.Round(mm * 100))).First());

    internal static TextStyle GetTableStyle(Document document, Transaction? transaction)
    {
        return GeoTextStyles.Style(document, transaction, GeoTextKind.Quadro, null);
    }

    internal static GeoTableModel ScaleModel(Document d, GeoTableModel m)
    {
        double f = GeoTextStyles.Ratio(d, GeoTextKind.Quadro);
        // A ratio within 1e-9 of 1 returns the same model instance. Otherwise the three text
        // heights are scaled.
        return Math.Abs(f - 1) < 1e-9 ? m : m with { TextHeight = m.TextHeight * f, HeaderHeight = m.HeaderHeight * f, TitleHeight = m.TitleHeight * f };
    }

    // Fora do espaço do modelo o fator vale 1
    public static double ScaleFor(Document d, BlockDefinition? owner)
    {
        // For model space, the factor is project scale / 1000 / meters per unit; for example, 2000
        // and 1 give 2. Any other owner gets 1.
        if (owner != d.ModelSpace) return 1;
        return PointSurvey.ProjectScale(d) / 1000 / PaperUnits.MetersPerUnit(d);
    }

    public static TableData? Read(Entity? e)
    {
        // Only Inserts carrying the record are read. Malformed JSON, a missing or empty Id, or a
        // model FromJson rejects all yield null.
        if (e is not Insert || e.GetAppData(RecordName) is not { } text) return null;
        try
        {
            if (JsonNode.Parse(text) is not JsonObject o || (string?)o[nameof(TableData.Id)] is not { Length: > 0 } id
                || GeoTableModel.FromJson(o[nameof(TableData.Model)]) is not { } model) return null;
            // Missing optional fields fall back to defaults: Part 0, Separate null, an empty
            // Signature and Custom false. Non-integer entries in Only are dropped.
            return new TableData(id, (string?)o[nameof(TableData.Gleba)] ?? string.Empty, model,
                o[nameof(TableData.Part)] as JsonValue is { } part && part.TryGetValue<int>(out var index) ? index : 0,
                o[nameof(TableData.Separate)] as JsonValue is { } s && s.TryGetValue<bool>(out var sep) ? sep : null,
                (string?)o[nameof(TableData.Signature)] ?? string.Empty,
                o[nameof(TableData.Only)] is JsonArray only ? (IReadOnlyList<int>)[.. only.Select(n => n as JsonValue is { } v && v.TryGetValue<int>(out var i) ? i : -1).Where(i => i >= 0)] : null,
                o[nameof(TableData.Custom)] as JsonValue is { } custom && custom.TryGetValue<bool>(out var c) && c);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Whether <paramref name="insert"/> is a placed table (carries a readable table record).</summary>
    public static bool IsGeoTable(Insert insert) => Read(insert) is not null;

    /// <summary>The placed table <paramref name="insert"/> is, found among the drawing's tables.</summary>
    public static Placed PlacedIn(Document d, Insert insert) => Tables(d).First(p => ReferenceEquals(p.Insert, insert));

    public static void Write(Insert insert, TableData data)
    {
        // Optional fields are written only when set, so Read restores the same defaults on the way
        // back.
        var o = new JsonObject { [nameof(TableData.Id)] = data.Id, [nameof(TableData.Gleba)] = data.Gleba, [nameof(TableData.Model)] = data.Model.ToJson(),
            [nameof(TableData.Part)] = data.Part, [nameof(TableData.Signature)] = data.Signature };
        if (data.Separate is { } sep) o[nameof(TableData.Separate)] = sep;
        if (data.Only is not null) o[nameof(TableData.Only)] = new JsonArray([.. data.Only.Select(i => (JsonNode)i)]);
        if (data.Custom) o[nameof(TableData.Custom)] = true;
        insert.SetAppData(RecordName, o.ToJsonString(AssistantJson.Options));
    }

    // O espaço do modelo e os blocos das abas de desenho
    private static IEnumerable<BlockDefinition> Owners(Document d) => new[] { d.ModelSpace }.Concat(d.Layouts.Select(l => l.Block)).Distinct();

    /// <summary>
    /// Scans only the direct entities of model space and layout blocks, keeping the Inserts whose
    /// record reads.
    /// </summary>
    public static List<Placed> Tables(Document d) => [.. Owners(d)
        .SelectMany(o => o.Entities.OfType<Insert>().Select(i => (i, o)))
        .Select(x => Read(x.i) is { } data ? new Placed(x.i, x.o, data) : null)
        .OfType<Placed>()];

    /// <summary>
    /// Matches the gleba by settings Id. A record with an empty Gleba is accepted only when the
    /// document has exactly one gleba.
    /// </summary>
    public static GeoGleba? GlebaOf(IReadOnlyList<GeoGleba> glebas, TableData data) =>
        glebas.FirstOrDefault(g => g.State.Settings.Id == data.Gleba)
        ?? (data.Gleba.Length == 0 && glebas.Count == 1 ? glebas[0] : null); // anterior à chave na gleba

    internal static (List<Insert> Tables, double Height) InsertTables(EditorSession s, Transaction t, string id, GeoGleba gleba,
        GeoTableModel model, bool? separate, BlockDefinition owner, Vector3d origin, double rotation, IReadOnlyList<Placed> keep, bool force,
        IReadOnlyList<int>? only = null, bool source = false)
    {
        var document = s.Document;
        double scale = ScaleFor(document, owner);
        // Content comes from the unscaled model; only the layout later uses the scaled copy.
        var content = Build(gleba, model);
        bool grouped = separate ?? model.Blocks;
        var parts = Parts(content.Rows.Count, model.MaxRows);
        // Separate mode makes one group, and so one block and insert, per part. Otherwise a single
        // group holds all parts.
        List<IReadOnlyList<Part>> groups = !grouped ? [parts] : parts.Select(IReadOnlyList<Part> (Part p) => [p]).ToList(); // separadas: um bloco por parte
        // Only filters by group index, so a subset of the groups can be placed.
        var newKeys = Enumerable.Range(0, groups.Count).Where(g => only is null || only.Contains(g)).ToList();
        // The signature covers content, model, scale, grouping and style, but not position, Only
        // or Custom, which are checked separately below.
        var fp = Hash(string.Join(GeoTextStyles.Sep, content.Key, ((JsonNode)model.ToJson()).ToJsonString(), scale.ToString("0.######", CultureInfo.InvariantCulture), grouped ? "1" : "0", GeoTextStyles.Signature(document, GeoTextKind.Quadro)));
        var doc = ScaleModel(document, model);
        // When not forced and every kept insert already matches count, signature, gleba and Custom
        // flag, the existing inserts are returned unchanged, with height 0.
        if (!force && keep.Count == newKeys.Count && keep.All(k => k.Data.Signature == fp && k.Data.Gleba == gleba.State.Settings.Id && k.Data.Custom == source))
            return (keep.Select(k => k.Insert).ToList(), 0); // nada muda
        var text = GetTableStyle(document, t);
        var layer = PointSurvey.EnsureLayer(document, t, LayerName, 7);
        var inserts = new List<Insert>();
        double offset = 0, h = 0, cos = Math.Cos(rotation), sin = Math.Sin(rotation);
        foreach (var gi in newKeys)
        {
            var look = BuildLook(s, t, content, doc, groups[gi], text);
            h = Math.Max(h, look.Height);
            var data = new TableData(id, gleba.State.Settings.Id, model, gi, separate, fp, only, source);
            // An existing insert with the same part index, not yet reused in this call, keeps its
            // position and rotation; only its block and scale change.
            var placed = keep.FirstOrDefault(k => k.Data.Part == gi && !inserts.Contains(k.Insert))?.Insert; // a mesma parte fica na posição dela
            Insert insert;
            if (placed is not null)
            {
                t.Modify(placed, owner);
                placed.Block = look.Block;
                placed.Scale = new Vector3d(scale, scale, scale);
                insert = placed;
            }
            else
            {
                // New inserts are offset along the rotated x axis by the accumulated width,
                // converted by the owner's scale.
                var inside = origin + new Vector3d(cos * offset * scale, sin * offset * scale, 0);
                insert = new Insert(layer, look.Block, inside)
                { Scale = new Vector3d(scale, scale, scale), Rotation = rotation };
                t.Add(insert, owner);
            }
            Write(insert, data);
            inserts.Add(insert);
            // The offset accumulates in unscaled block units; scale is applied when placing.
            offset += look.Width + PartGap;
        }
        // Partes a mais (a tabela encolheu) saem
        var extra = keep.Select(k => k.Insert).Where(i => !inserts.Contains(i)).ToList();
        if (extra.Count > 0) t.Erase(extra, owner);
        return (inserts, h);
    }

    public static (List<Insert> Tables, string? Aviso) InsertTables(EditorSession s, IReadOnlyList<GeoGleba> glebas, GeoTableModel model,
        BlockDefinition owner, Vector3d position, bool? separate = null, string undoName = UndoName, bool drawingDefault = false)
    {
        if (glebas.Count == 0) return ([], "Não há gleba de Python-Sgl neste documento. Use a ferramenta SIGEF antes.");
        if (model.Columns.Count == 0) return ([], $"O modelo '{model.Name}' não mostra coluna nenhuma.");
        using var t = s.StartTransaction(undoName);
        if (drawingDefault)
            foreach (var g in GeoGlebas.All(s.Document))
                GeoPerimeter.SetTableModel(t, g.State, model);
        var inserts = new List<Insert>();
        var origin = position;
        double scale = ScaleFor(s.Document, owner);
        foreach (var g in glebas)
        {
            // Each gleba gets a fresh Id, a forced insert with nothing to keep, and rotation 0.
            var (batch, h) = InsertTables(s, t, GeoGlebas.NewId(), g, model, separate, owner, origin, 0, [], true);
            inserts.AddRange(batch);
            // The next origin moves down by the table height, the gap and two title heights, all
            // times the owner's scale.
            origin -= new Vector3d(0, (h + PartGap + model.TitleHeight * 2) * scale, 0); // a próxima gleba abaixo da anterior
        }
        RemoveOrphanBlocks(s.Document, t);
        t.Commit();
        return (inserts, null);
    }

    /// <summary>
    /// Measures the table without drawing it, using the scaled model and the named style, or a
    /// detached style if the named one doesn't exist.
    /// </summary>
    public static Dimensions Dimension(EditorSession s, GeoGleba gleba, GeoTableModel model)
    {
        var text = s.Document.TextStyles[StyleName] ?? GeoTextStyles.Detached(s.Document, GeoTextKind.Quadro, null);
        model = ScaleModel(s.Document, model);
        var content = Build(gleba, model);
        var l = Measure(s.TextMeasurer, text, content, model);
        double title = content.Title.Length > 0 ? model.TitleHeight * 2 : 0;
        // Fixed covers the header bands plus the 2.6 text heights below the rows, so Height(rows)
        // rebuilds the body size.
        return new Dimensions(l.Widths.Sum(), title, l.HeadRows * l.HeadRowH + model.TextHeight * 2.6, l.RowH, content.Rows.Count);
    }

    // Tamanho da tabela montada num documento à parte, na escala do dono
    public static (double X, double Y) Size(EditorSession s, GeoGleba gleba, GeoTableModel model, BlockDefinition owner)
    {
        // Draws the table in a separate document from Sample and takes its extents. An empty box
        // gives (0, 0); otherwise the size is multiplied by the owner's scale.
        var sample = Sample(model, gleba);
        var box = sample.ComputeExtents(sample.ModelSpace.Entities)!;
        double scale = ScaleFor(s.Document, owner);
        return box.IsEmpty ? (0, 0) : ((box.Max.X - box.Min.X) * scale, (box.Max.Y - box.Min.Y) * scale);
    }

    // Redesenha as tabelas colocadas, agrupadas por tabela e dono; conta as que mudaram
    public static int Regenerate(EditorSession s, Transaction tr, bool force = false, IReadOnlyCollection<string>? only = null,
        Func<TableData, TableData>? change = null)
    {
        var d = s.Document;
        var placed = Tables(d);
        if (placed.Count == 0) return 0;
        var glebas = GeoGlebas.All(d);
        int count = 0;
        // Tables are grouped by Id and owner, so the same Id in model space and in a layout is
        // regenerated separately.
        foreach (var g in placed.GroupBy(p => (p.Data.Id, p.Owner)))
        {
            if (only is not null && !only.Contains(g.Key.Id)) continue;
            // The lowest part's record drives the redraw, and its insert point and rotation anchor
            // every part.
            var ordered = g.OrderBy(p => p.Data.Part).ToList();
            var data = change is null ? ordered[0].Data : change(ordered[0].Data);
            if (GlebaOf(glebas, data) is not { } gleba) continue;
            var signatures = ordered.Select(p => p.Data.Signature).ToList();
            // Passing a change forces the redraw, even when the signatures would match.
            var made = InsertTables(s, tr, data.Id, gleba, data.Model, data.Separate, g.Key.Owner,
            ordered[0].Insert.InsertPoint, ordered[0].Insert.Rotation, ordered, force || change is not null,
            data.Only, data.Custom).Tables;
            // The table is not counted when the insert count is unchanged and each new signature
            // equals the old one at the same position in part order.
            if (made.Count == ordered.Count && !made.Select(i => Read(i)!.Signature).Where((sig, i) => i >= signatures.Count || sig != signatures[i]).Any()) continue;
            count++;
        }
        // Orphan blocks are cleaned up only when at least one table changed.
        if (count > 0) RemoveOrphanBlocks(d, tr);
        return count;
    }

    internal static void RemoveOrphanBlocks(Document d, Transaction t)
    {
        // Referenced blocks are gathered from Inserts directly in model space and layout blocks.
        var blocks = Owners(d).SelectMany(o => o.Entities).OfType<Insert>().Select(i => i.Block).ToHashSet();
        foreach (var b in d.Blocks.Where(b => b.Name.StartsWith(BlockPrefix, StringComparison.Ordinal) && !blocks.Contains(b)).ToList())
        {
            d.Blocks.Remove(b);
            // Records the removal so undo re-adds the block and redo removes it again.
            t.Record(() => d.Blocks.Add(b), () => d.Blocks.Remove(b), false);
        }
    }

    // Depois de uma edição: tabela copiada ganha Id nova; qualquer mudança que não seja só de tabelas regenera
    public static void Follow(Transaction tr, EditorSession s)
    {
        var changed = tr.TouchedEntities.Concat(tr.AddedEntities).ToList();
        var added = tr.AddedEntities.OfType<Insert>().Where(i => Read(i) is not null).ToList();
        if (added.Count > 0)
        {
            // Collects (Id, Part) pairs from tables that were already present. An added group
            // whose Id and part collide with one of them is a copy and gets a new Id, shared by
            // all inserts in that group.
            var existing = Tables(s.Document).Where(p => !added.Contains(p.Insert)).Select(p => (p.Data.Id, p.Data.Part)).ToHashSet();
            foreach (var g in added.GroupBy(i => Read(i)!.Id).Where(g => g.Any(i => existing.Contains((g.Key, Read(i)!.Part)))))
            {
                var id = GeoGlebas.NewId();
                foreach (var i in g) Write(i, Read(i)! with { Id = id });
            }
        }
        // If every changed entity is a table record, for example after only moving tables, nothing
        // is regenerated. Any other change triggers a non-forced Regenerate.
        if (changed.Count > 0 && changed.All(e => Read(e) is not null))
            return;
        Regenerate(s, tr);
    }

    public static string? SetModel(EditorSession s, GeoTableModel model,
        IReadOnlyCollection<Insert>? tables, bool drawingDefault, string undoName = UndoName)
    {
        var d = s.Document;
        var selected = tables ?? [.. Tables(d).Select(p => p.Insert)];
        var ids = selected.Select(Read).OfType<TableData>().Select(g => g.Id).ToHashSet();
        // Returns a message on failure and null on success; the same convention holds for the
        // other commands.
        if (ids.Count == 0 && !drawingDefault) return "Nenhuma tabela selecionada — R06 condicional: seleciona uma mesa.";
        if (model.Columns.Count == 0) return $"O modelo '{model.Name}' não mostra coluna nenhuma.";
        using var t = s.StartTransaction(undoName);
        if (drawingDefault)
            foreach (var g in GeoGlebas.All(d))
                GeoPerimeter.SetTableModel(t, g.State, model);
        // Applies the model to every selected Id and marks the tables as not custom.
        Regenerate(s, t, false, ids, g => g with { Model = model, Custom = false });
        t.Commit();
        return null;
    }

    public static string? SetOwn(EditorSession s, Insert table, GeoTableModel model,
        string undoName = UndoName)
    {
        if (Read(table) is not { } data) return "A entidade selecionada não é uma tabela analítica.";
        if (model.Columns.Count == 0) return "O modelo não mostra coluna nenhuma.";
        using var t = s.StartTransaction(undoName);
        // Only this table's Id receives the model, and it is marked custom.
        Regenerate(s, t, false, [data.Id], g => g with { Model = model, Custom = true });
        t.Commit();
        return null;
    }

    // Tabelas do mesmo plano: todas as das folhas, se a tabela está numa folha; senão as do mesmo dono
    public static List<Placed> SamePlan(Document d, Insert table)
    {
        var all = Tables(d);
        var target = all.FirstOrDefault(p => p.Insert == table);
        if (target is null) return [];
        // Layout blocks of the sheet pages form one plan; for any other owner, only that owner
        // counts.
        var owners = GeoSheet.Pages(d).Select(p => p.Layout.Block).ToHashSet();
        return owners.Contains(target.Owner) ? [.. all.Where(p => owners.Contains(p.Owner))] : [.. all.Where(p => p.Owner == target.Owner)];
    }

    public static string? ApplyToPlan(EditorSession s, Insert table, GeoTableModel? model = null, string undoName = UndoName)
    {
        if (Read(table) is not { } grid) return "A entidade selecionada não é uma tabela analítica.";
        var group = SamePlan(s.Document, table).Select(p => p.Data.Id).Where(id => id != grid.Id).ToHashSet();
        if (group.Count == 0 && model is null) return "Não há outra tabela na prancheta nem na folha de colagem — nada a replicar.";
        var target = model ?? grid.Model;
        // When a model is given explicitly, the selected table is included too; otherwise only the
        // others copy its model.
        if (model is not null) group.Add(grid.Id); // modelo explícito: a selecionada também recebe
        using var t = s.StartTransaction(undoName);
        // Each table keeps its own MaxRows; only the selected table takes the target's.
        Regenerate(s, t, false, group, g => g with { Model = target with { MaxRows = g.Id == grid.Id ? target.MaxRows : g.Model.MaxRows }, Custom = true });
        t.Commit();
        return null;
    }

    // Volta ao modelo da gleba, mantendo o número de linhas por parte
    public static string? Revert(EditorSession s, IReadOnlyCollection<Insert>? tables, string undoName = UndoName)
    {
        var d = s.Document;
        var selected = tables ?? [.. Tables(d).Select(p => p.Insert)];
        var grids = selected.Select(Read).OfType<TableData>().ToHashSet();
        if (grids.Count == 0) return "Nenhuma tabela selecionada — R06 condicional: seleciona uma mesa.";
        var glebas = GeoGlebas.All(d);
        using var t = s.StartTransaction(undoName);
        Regenerate(s, t, true, grids.Select(g => g.Id).ToHashSet(), g =>
        {
            var state = GlebaOf(glebas, g)?.State;
            // Looks up the record's model Id for the gleba, falling back to Resolve's default. The
            // old MaxRows is kept.
            var resolved = GeoTableModels.Find(g.Model.Id, state) ?? GeoTableModels.Resolve(state, null);
            return g with { Model = resolved with { MaxRows = g.Model.MaxRows }, Custom = false };
        });
        t.Commit();
        return null;
    }

    public static string? SetSeparate(EditorSession s, IReadOnlyCollection<Insert> tables, bool? separate, string undoName = UndoName)
    {
        var grids = tables.Select(Read).OfType<TableData>().ToHashSet();
        if (grids.Count == 0) return "A entidade selecionada não é uma tabela analítica.";
        using var t = s.StartTransaction(undoName);
        // A null value makes InsertTables fall back to the model's Blocks setting.
        Regenerate(s, t, false, grids.Select(g => g.Id).ToHashSet(), g => g with { Separate = separate });
        t.Commit();
        return null;
    }

    public static string? SetZebra(EditorSession s, IReadOnlyCollection<Insert>? tables, GeoTableZebra style, int? color, int? transparency, string undoName = UndoName)
    {
        var selected = tables ?? [.. Tables(s.Document).Select(p => p.Insert)];
        var grids = selected.Select(Read).OfType<TableData>().ToHashSet();
        if (grids.Count == 0) return "Nenhuma tabela selecionada — R06 condicional: seleciona uma mesa.";
        using var t = s.StartTransaction(undoName);
        Regenerate(s, t, false, grids.Select(g => g.Id).ToHashSet(),
            g => g with { Model = g.Model with { ZebraStyle = style, ZebraColor = Math.Clamp(color ?? g.Model.ZebraColor, 1, 255), ZebraTransparency = Math.Clamp(transparency ?? g.Model.ZebraTransparency, 0, 90) }, Custom = true });
        t.Commit();
        return null;
    }

    public static string? Remove(EditorSession s, IReadOnlyCollection<Insert>? tables, string undoName = UndoName)
    {
        var d = s.Document;
        var placed = Tables(d);
        IReadOnlyCollection<Insert> source = tables ?? [.. placed.Select(p => p.Insert)];
        var selected = source.Select(Read).OfType<TableData>().Select(g => g.Id).ToHashSet();
        if (selected.Count == 0) return "Nenhuma tabela selecionada — R06 condicional: seleciona uma mesa.";
        using var t = s.StartTransaction(undoName);
        // Erase works per owner, so the inserts are grouped by owner. Their blocks become orphans
        // and are removed right after.
        foreach (var g in placed.Where(p => selected.Contains(p.Data.Id)).GroupBy(p => p.Owner))
        {
            t.Erase([.. g.Select(p => (Entity)p.Insert)], g.Key);
        }
        RemoveOrphanBlocks(d, t);
        t.Commit();
        return null;
    }

    // Redesenha; a que não é avulsa relê o modelo da gleba
    public static string? Refresh(EditorSession s, IReadOnlyCollection<Insert>? tables, string undoName = UndoName)
    {
        Document d = s.Document;
        IReadOnlyCollection<Insert> selected = tables ?? [.. Tables(d).Select(p => p.Insert)];
        HashSet<TableData> grids = [.. selected.Select(Read).OfType<TableData>()];
        if (grids.Count == 0) return "Nenhuma tabela selecionada — R06 condicional: seleciona uma mesa.";
        var glebas = GeoGlebas.All(d); using var t = s.StartTransaction(undoName);
        // Non-custom tables re-read their model by Id from the gleba and keep the old one if it
        // isn't found. Custom tables keep their model but are still redrawn, because force is
        // true.
        Regenerate(s, t, true, grids.Select(g => g.Id).ToHashSet(), g => !g.Custom ? g with { Model = GeoTableModels.Find(g.Model.Id, GlebaOf(glebas, g)?.State) ?? g.Model } : g);
        t.Commit();
        return null;
    }

    // Documento avulso com a tabela no espaço do modelo, para prévia e medidas
    public static Document Sample(GeoTableModel model, GeoGleba? gleba = null, int rows = 6)
    {
        var d = new Document();
        // A ScriptRunner supplies a session over the new document and is disposed at the end of
        // the method.
        using var runner = new ScriptRunner(d); var s = runner.Session; var gleba_ = gleba ?? SampleGleba(rows);
        var content = Build(gleba_, model);
        var parts = Parts(content.Rows.Count, model.MaxRows);
        var text = GetTableStyle(d, null);
        var look = BuildLook(s, null, content, ScaleModel(d, model), parts, text);
        var layer = d.Layers[LayerName] ?? d.DefaultLayer;
        // The insert is added at the origin directly, with no transaction.
        d.ModelSpace.Entities.Add(new Insert(layer, look.Block, Vector3d.Zero) { Handle = d.AllocateHandle() });
        return d;
    }

    // Gleba de exemplo para a prévia
    public static GeoGleba SampleGleba(int rows = 6)
    {
        // At least three vertices are generated.
        int n = Math.Max(3, rows);
        var layer = new Layer(LayerName);
        var crs = CoordinateSystems.Find(31984);
        var vertices = new List<GeoVertex>();
        var sides = new List<GeoSide>();
        var contour = new Polyline(layer, PolylineKind.Lightweight) { IsClosed = true };
        var limits = new[] { GeoSgl.LimitNorth, GeoSgl.LimitSouth, GeoSgl.LimitOthers };
        for (int i = 0; i < n; i++)
        {
            // Vertices go clockwise from the top of a rough circle, with the radius varying by
            // 25·sin(1.7·i) around 140.
            double angle = Math.PI / 2 - 2 * Math.PI * i / n, p = 140 + 25 * Math.Sin(i * 1.7);
            var v = new Vector3d(334500 + p * Math.Cos(angle), 8961500 + p * Math.Sin(angle), 0);
            contour.Vertices.Add(new PolylineVertex(v));
            // Every third vertex, starting with the first, is virtual.
            var type = i % 3 == 0 ? SigefVertexType.Virtual : SigefVertexType.Point;
            vertices.Add(new GeoVertex(i, v, null, new SurveyPoint
            {
                Name = $"AAA-{SigefCatalog.Code(type)}-{i + 1:0000}", EllipsoidalHeight = 372.5 + i * 0.37,
                SigmaX = 0.012, SigmaY = 0.015, SigmaZ = 0.024, VertexType = type, Method = GeoSgl.GnssLabel
            }));
            // The limits are split into thirds by index. For n = 6: 0 and 1 get LimitNorth, 2 and
            // 3 get LimitSouth as frontage, and 4 and 5 get LimitOthers.
            int q = i * limits.Length / n;
            sides.Add(new GeoSide { Name = limits[q], Kind = q == 1 ? GeoSide.KindFrontage : GeoSide.KindNoncontiguous, Limit = q == 1 ? GeoSide.LimitConfronting : GeoSide.LimitOthers });
        }
        var state = new GeoState(contour, new GeoSettings(), vertices, sides, 1, p => crs.ToLatLong(p.X, p.Y));
        // Official is set to the state's own Sgl result, so the footer takes the official branch.
        return new GeoGleba(state, 1, "1", false, null!, "Gleba 1") { Official = state.Sgl };
    }

    private static string Hash(string s)
    {
        // Per character: xor into a 64-bit state, then multiply with wrap-around. The result is
        // printed as 16 lowercase hex digits.
        ulong h = 14695981039346656037ul;
        foreach (char c in s) h = (h ^ c) * 1099511628211ul;
        return h.ToString("x16", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Shared culture for all number formatting in the tables.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo(GeoState.BrazilCulture);

    public sealed record Column(string Key, string Header, string Group, bool Right);

    public sealed record Content(string Title, IReadOnlyList<Column> Columns, IReadOnlyList<IReadOnlyList<string>> Rows, string Footer)
    {
        public string Key
        {
            get
            {
                // Title, footer, column descriptors and every row are joined, so any visible text
                // change alters both fingerprints.
                List<string> parts = [Title, Footer, string.Join("\t", Columns.Select(c => $"{c.Key}|{c.Header}|{c.Group}|{c.Right}"))];
                parts.AddRange(Rows.Select(r => string.Join("\t", r)));
                return string.Join("\n", parts);
            }
        }
    }

    /// <summary>
    /// Index is the page number, First the first row, Count the rows on the page and Last whether
    /// the footer goes under it.
    /// </summary>
    public sealed record Part(int Index, int First, int Count, bool Last);

    /// <summary>
    /// Record stored on each insert: Part is the group index and Signature the hash compared by
    /// InsertTables. Only lists the placed group indices, and Custom marks a model set on the table
    /// itself.
    /// </summary>
    public sealed record TableData(string Id, string Gleba, GeoTableModel Model, int Part = 0, bool? Separate = null, string Signature = "", IReadOnlyList<int>? Only = null, bool Custom = false);

    public sealed record Placed(Insert Insert, BlockDefinition Owner, TableData Data);

    public sealed record Look(BlockDefinition Block, double Width, double Height, double Top);

    private sealed record TableLayout(double[] Widths, double RowH, double HeadRowH, int HeadRows, double Pad);

    public sealed record Dimensions(double Width, double Title, double Fixed, double Row, int Rows)
    {
        public double Height(int rows) => Title + Fixed + rows * Row;

        /// <summary>
        /// Example: Title 10, Fixed 20, Row 5 and height 62 give floor(32 / 5) = 6 rows. 1e-9 lets
        /// exact fits count, and negative results clamp to 0.
        /// </summary>
        public int RowsIn(double height) => Math.Max(0, (int)Math.Floor((height - Title - Fixed + 1e-9) / Row));
    }

    // Desenha as entidades da tabela dentro da definição de bloco
    private sealed class BlockDrawer(Layer layer, BlockDefinition block, TextStyle style, ITextMeasurer measurer, LineWeight weight, CadColor textColor)
    {
        private T Add<T>(T entity, CadColor color) where T : Entity
        {
            // Every entity gets its colour and joins the block being drawn.
            entity.Color = color;
            block.Entities.Add(entity);
            return entity;
        }

        public void AddLine(double x1, double y1, double x2, double y2)
        {
            // Lines are ByBlock, with the weight chosen from the model.
            Add(new Line(layer, new Vector3d(x1, y1, 0), new Vector3d(x2, y2, 0)) { LineWeight = weight }, CadColor.ByBlock);
        }

        public void AddFilledBox(double x1, double y1, double x2, double y2, double width)
        {
            // The frame is a closed four-vertex polyline whose constant width gives the line
            // thickness.
            var box = new Polyline(layer, PolylineKind.Lightweight) { IsClosed = true, ConstantWidth = width };
            box.Vertices.AddRange([new PolylineVertex(new Vector3d(x1, y1, 0)), new PolylineVertex(new Vector3d(x2, y1, 0)),
                new PolylineVertex(new Vector3d(x2, y2, 0)), new PolylineVertex(new Vector3d(x1, y2, 0))]);
            Add(box, CadColor.ByBlock);
        }

        /// <summary>
        /// Falls back to a width factor of 1 when the style's factor is zero or negative.
        /// </summary>
        public double MeasureText(string text, double height) =>
            measurer.MeasureWidth(text, style, height, style.WidthFactor > 0 ? style.WidthFactor : 1);

        private static CurvePath Rectangle(double x1, double y1, double x2, double y2) =>
            CurvePath.FromPoints([new Vector3d(x1, y1, 0), new Vector3d(x2, y1, 0), new Vector3d(x2, y2, 0), new Vector3d(x1, y2, 0)], true);

        public void AddHatchFill(double x1, double y1, double x2, double y2, int color, int transparency)
        {
            var hatch = new Hatch(layer)
            {
                IsSolid = true, PatternName = "SOLID", PatternType = HatchPatternType.Predefined,
                LineWeight = new LineWeight(0), Transparency = CadTransparency.FromPercent(transparency)
            };
            // A single rectangular loop filled solid, in an indexed colour with percent
            // transparency.
            hatch.SetLoops([Rectangle(x1, y1, x2, y2)]);
            Add(hatch, CadColor.FromIndex(color));
        }

        public void AddHatchWithIslands(double x1, double y1, double x2, double y2, double spacing, int color, IReadOnlyList<(double, double, double, double)> islands)
        {
            var hatch = new Hatch(layer)
            {
                IsSolid = false, PatternName = "_USER", PatternType = HatchPatternType.UserDefined,
                PatternScale = spacing, PatternAngle = Math.PI / 4, LineWeight = new LineWeight(0)
            };
            // The outer rectangle comes first, followed by one rectangle per island to be left
            // blank.
            List<CurvePath> loops = [Rectangle(x1, y1, x2, y2)];
            loops.AddRange(islands.Select(i => Rectangle(i.Item1, i.Item2, i.Item3, i.Item4)));
            hatch.SetLoops(loops);
            // User-defined pattern lines at 45°, with the given spacing.
            hatch.SetPatternLines(HatchPatternDefinition.UserDefined(hatch.PatternAngle, spacing, false));
            Add(hatch, CadColor.FromIndex(color));
        }

        public void AddText(string text, double x, double y, double height, TextHorizontalAlignment alignment)
        {
            // Empty strings add no entity, so empty cells and an empty footer leave nothing
            // behind.
            if (text.Length == 0) return;
            var entity = new JalteTia.Core.Entities.Text(layer, text, new Vector3d(x, y, 0), height) { Style = style, WidthFactor = GeoTextStyles.WidthOf(style) };
            // Left-aligned text keeps its insert point. Other alignments set the alignment point
            // and recompute the insert point through the measurer.
            if (alignment != TextHorizontalAlignment.Left)
            {
                entity.HorizontalAlignment = alignment;
                entity.AlignmentPoint = new Vector3d(x, y, 0);
                entity.UpdateInsertPointFromAlignment(measurer);
            }
            Add(entity, textColor);
        }
    }
}
