using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Text;
using JalteTia.Editor;
using JalteTia.Editor.Lots;
using System.Globalization;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>
/// Tables drawn into the model as Line and Text entities on the REURB-QUADROS layer, inside
/// the caller's transaction. Area table: lot or function, count, area, percentage. Mandatory
/// sidewalk table: lot, street, front, width and status.
/// They share the formatting and the drawing; only the rows and title change.
/// </summary>
public static class ReurbTables
{
    public const string TableLayer = "REURB-QUADROS";
    // Record marks: recognize its own tables without confusing with nucleus or crops.
    public const string AreaTableRecord = "UMB_REURB_QUADRO_AREAS";
    public const string SidewalkTableRecord = "UMB_REURB_QUADRO_CALCADAS";
    private static readonly CultureInfo Pt = CultureInfo.GetCultureInfo("pt-BR");

    private static readonly IReadOnlyList<string> AreaHeaderList =
        ["LOTE / FUNÇÃO", "QTDE", "ÁREA (m²)", "%"];

    private static readonly IReadOnlyList<double> AreaWidthList = [62, 14, 32, 18];

    private static readonly IReadOnlyList<string> SidewalkHeaderList =
        ["QUADRA/LOTE", "LOCAL", "TESTADA (m)", "LARGURA (m)", "STATUS"];

    private static readonly IReadOnlyList<double> SidewalkWidthList = [40, 44, 18, 18, 26];

    /// <summary>Draws a simple table into <paramref name="owner"/> and returns its height (drawing units).
    /// <paramref name="textMm"/> sets the text size; row heights follow it while the column
    /// widths stay fixed, so long texts are shortened to fit their column.</summary>
    public static double Draw(
        Document d, Transaction tr, ITextMeasurer measurer, BlockDefinition? owner, Layer layer, Vector3d topLeft, double k,
        string title, IReadOnlyList<string> headers,
        IReadOnlyList<IReadOnlyList<string>> rows, IReadOnlyList<double> widthsMm,
        double textMm = 2.0, string? record = null)
    {
        TextStyle style = LotLabeling.EnsureStyle(d, tr, measurer);
        // Each row is 2.1 times the text height, so 2 mm text at k = 1 gives 4.2-unit rows. The
        // title row is 1.2 times that.
        double cellH = textMm * 2.1 * k;
        double tableW = widthsMm.Sum() * k;
        double y = topLeft.Y;
        List<Entity> pieces = [];

        void Hrule(double yy) =>
            pieces.Add(new Line(layer, new Vector3d(topLeft.X, yy, 0), new Vector3d(topLeft.X + tableW, yy, 0)));

        void Cell(string text, double x, double yTop, double width, bool center, double size)
        {
            string t = text;
            // Long dynamic text is shortened to the column width so it does not invade the neighbor column.
            while (t.Length > 3 && measurer.MeasureWidth(t, style, size, style.WidthFactor) > width - 1.2 * k) t = t[..^2] + "…";
            Vector3d at = new(center ? x + width / 2 : x + 0.8 * k, yTop - cellH / 2, 0);
            pieces.Add(new Text(layer, t, at, size)
            {
                Style = style,
                HorizontalAlignment = center ? TextHorizontalAlignment.Center : TextHorizontalAlignment.Left,
                VerticalAlignment = TextVerticalAlignment.Middle,
                AlignmentPoint = at,
            });
        }

        Hrule(y);
        if (title.Length > 0)
        {
            Cell(title, topLeft.X, y, tableW, true, textMm * 1.2 * k);
            y -= cellH * 1.2;
            Hrule(y);
        }
        double x = topLeft.X;
        for (int i = 0; i < headers.Count; i++)
        {
            Cell(headers[i], x, y, widthsMm[i] * k, true, textMm * k);
            x += widthsMm[i] * k;
        }
        double headerBottom = y - cellH;
        y = headerBottom;
        Hrule(y);
        // From here on the body: lots aligned left, metrics centered.
        foreach (IReadOnlyList<string> row in rows)
        {
            x = topLeft.X;
            // Rows with fewer cells than headers leave the rest empty, and extra cells are
            // dropped. The column widths are indexed by header position, so widths must have at
            // least as many entries as headers.
            for (int i = 0; i < headers.Count && i < row.Count; i++)
            {
                Cell(row[i], x, y, widthsMm[i] * k, i > 0, textMm * 0.9 * k);
                x += widthsMm[i] * k;
            }
            y -= cellH;
            Hrule(y);
        }
        double top = topLeft.Y;
        pieces.Add(new Line(layer, new Vector3d(topLeft.X, top, 0), new Vector3d(topLeft.X, y, 0)));
        x = topLeft.X;
        // Internal verticals start below the title row, which spans the whole width.
        double innerTop = title.Length > 0 ? top - cellH * 1.2 : top;
        for (int i = 0; i < widthsMm.Count; i++)
        {
            x += widthsMm[i] * k;
            // The outer limit (right) runs the full height.
            pieces.Add(new Line(layer, new Vector3d(x, i == widthsMm.Count - 1 ? top : innerTop, 0), new Vector3d(x, y, 0)));
        }

        foreach (Entity piece in pieces)
        {
            // Pieces follow the layer color, so recoloring the layer recolors the whole table.
            piece.Color = CadColor.ByLayer;
            // The record mark is what AreaTable, SidewalkTable and RescaleAreaTable use to find
            // and erase a previous table. A null record leaves the pieces unmarked and never
            // replaced.
            if (record is not null) piece.SetAppData(record, "1");
            tr.Add(piece, owner);
        }

        // The height is positive, from the top rule down to the last row rule.
        return top - y;
    }

    /// <summary>
    /// A zero count shows a dash instead of "0". The area and percent go through Zero so that
    /// rounding residue prints as zero.
    /// </summary>
    public static List<IReadOnlyList<string>> AreaRows(IReadOnlyList<ReurbAreaRow> rows) => rows
        .Select(r => (IReadOnlyList<string>)[r.Display,
            r.Count > 0 ? r.Count.ToString("N0", Pt) : "—",
            LotGeometry.SquareMeters(ReurbText.Zero(r.Area)),
            ReurbText.Zero(r.Percent).ToString("0.00", Pt) + "%"])
        .ToList();

    /// <summary>Area table headers.</summary>
    public static IReadOnlyList<string> AreaHeaders => AreaHeaderList;

    /// <summary>Area table widths (mm).</summary>
    public static IReadOnlyList<double> AreaWidths => AreaWidthList;

    /// <summary>Model <c>k</c> = project scale × units per mm (plotting).</summary>
    public static double ModelK(Document d) => ProjectScale.Current(d) * PaperUnits.UnitsPerMm(d);

    /// <summary>Account table (lot, area, percentage). Replaces the previous one in the model:
    /// recalculated data do not stack.</summary>
    public static double AreaTable(
        Document d, Transaction tr, ITextMeasurer measurer, Vector3d topLeft, double k,
        IReadOnlyList<ReurbAreaRow> rows, double textMm = 0)
    {
        // Every model-space entity carrying the area record is erased first, so a redraw replaces
        // the table instead of stacking a copy.
        List<Entity> old = d.ModelSpace.Entities.Where(e => e.GetAppData(AreaTableRecord) is not null).ToList();
        if (old.Count > 0) tr.Erase(old, null);
        // A textMm of zero or less falls back to the default table annotation height.
        double size = textMm > 0 ? textMm : AnnotationHeights.Default.Table;
        return Draw(
            d, tr, measurer, null, ReurbStore.EnsureLayer(d, tr, TableLayer, 7), topLeft, k,
            "QUADRO DE ÁREAS", AreaHeaders, AreaRows(rows), AreaWidths, size, AreaTableRecord);
    }

    /// <summary>Mandatory sidewalk table headers.</summary>
    public static IReadOnlyList<string> SidewalkHeaders => SidewalkHeaderList;

    /// <summary>Mandatory sidewalk table widths (mm).</summary>
    public static IReadOnlyList<double> SidewalkWidths => SidewalkWidthList;

    /// <summary>Status of one mandatory sidewalk against the nucleus classification.</summary>
    public static string SidewalkStatus(ReurbNucleus n, ReurbSidewalk s)
    {
        // A sidewalk with no recorded width is reported as pending rather than compared.
        if (s.Width is not { } width) return "A DEFINIR";
        // The 0.005 tolerance keeps a width that prints as the limit at two decimals from being
        // flagged. A limit of zero or less disables that check.
        if (n.MinSidewalk > 0 && width < n.MinSidewalk - 0.005) return "ABAIXO DO MÍNIMO";
        if (n.MaxSidewalk > 0 && width > n.MaxSidewalk + 0.005) return "ACIMA DO MÁXIMO";
        return "OK";
    }

    public static List<IReadOnlyList<string>> SidewalkRows(ReurbContext c, IReadOnlyList<ReurbSidewalk> rows)
    {
        // Without a nucleus, an empty one is used, and SidewalkStatus compares against its limits.
        ReurbNucleus n = c.Nucleus ?? new ReurbNucleus();
        return rows.Select(s => (IReadOnlyList<string>)
        [
            s.Lot.Title, s.Street, LotGeometry.Meters(s.Front) + " m",
            s.Width is { } w ? LotGeometry.Meters(w) + " m" : "—",
            SidewalkStatus(n, s),
        ]).ToList();
    }

    /// <summary>Mandatory sidewalk table. Replaces the previous one in the model.</summary>
    public static double SidewalkTable(
        Document d, Transaction tr, ITextMeasurer measurer, Vector3d topLeft, double k,
        ReurbContext c, IReadOnlyList<ReurbSidewalk> rows, double textMm = 0)
    {
        List<Entity> old = d.ModelSpace.Entities.Where(e => e.GetAppData(SidewalkTableRecord) is not null).ToList();
        if (old.Count > 0) tr.Erase(old, null);
        double size = textMm > 0 ? textMm : AnnotationHeights.Default.Table;
        return Draw(
            d, tr, measurer, null, ReurbStore.EnsureLayer(d, tr, TableLayer, 7), topLeft, k,
            "QUADRO DE CALÇADAS", SidewalkHeaders, SidewalkRows(c, rows), SidewalkWidths, size, SidewalkTableRecord);
    }

    /// <summary>Redraws the area table already in the model at the current scale and
    /// annotation heights, keeping its top-left corner. Does nothing when there is no
    /// table or no nucleus.</summary>
    public static void RescaleAreaTable(Document d, Transaction tr, ITextMeasurer measurer,
        AnnotationHeights? heights = null)
    {
        List<Entity> tables = d.ModelSpace.Entities
            .Where(e => e.GetAppData(AreaTableRecord) is not null)
            .ToList();
        // Returns before erasing anything, so the existing table stays as drawn.
        if (tables.Count == 0 || ReurbStore.Nucleus(d) is null) return;
        // The corner: bounding box of the grip points of all pieces.
        IEnumerable<double> xs = tables.SelectMany(e => e.GetGripPoints().Select(p => p.X));
        IEnumerable<double> ys = tables.SelectMany(e => e.GetGripPoints().Select(p => p.Y));
        // The top-left corner is the minimum X and maximum Y over all pieces. Since the outer
        // rules start at the original corner, redrawing keeps it in place.
        Vector3d topLeft = new(xs.DefaultIfEmpty(0).Min(), ys.DefaultIfEmpty(0).Max(), 0);
        ReurbContext ctx = ReurbContext.Of(d);
        double k = ModelK(d);
        double textMm = (heights ?? AnnotationHeights.Default).Table;
        // Goes through AreaTable so the old pieces are erased in the same transaction before the
        // new ones are drawn.
        AreaTable(d, tr, measurer, topLeft, k, ctx.AreaTable(true), textMm);
    }
}
