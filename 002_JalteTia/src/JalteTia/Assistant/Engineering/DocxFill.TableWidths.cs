/*
 * Builds a bordered Word table from rows of strings, and computes column widths that fit a given
 * total width. BuildTable gives every column an equal share of the total. It sets Arial at the
 * shared half-point size in each run and brackets the first row's text. It can also place a
 * bookmark on the first cell, recording the bookmark's name against an id in the document context.
 * FitColumns measures the text with SkiaSharp to find each column's natural and minimum width,
 * keeps numeric columns unwrapped, and then widens or shrinks columns until they reach the total.
 */
using System.CodeDom.Compiler;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using SkiaSharp;

namespace JalteTia.Assistant.Engineering;

public static partial class DocxFill
{
    // The fitted table's font (as BuildFittedTable's tables), its size in half-points (FitTableSize, 8.5 pt)
    // and the prefix of the anchor bookmarks.
    private const string Font = "Arial", Hp = "17", Mark = "anchor";

    /// <summary>
    /// total and indent are in points, and both are multiplied by 20 to get dxa; total is first
    /// raised to at least 72 pt. rows must hold at least one row, since Max throws on an empty
    /// sequence.
    /// </summary>
    private static Table BuildTable(DocumentContext d, IReadOnlyList<IReadOnlyList<string>> rows, string? id, float total, float indent)
    {
        int w = (int)(Math.Max(6 * 12, total) * 20);
        int n = Math.Max(1, rows.Max(r => r.Count));
        // Every grid column and every cell gets this same width: for example, total 400 with 3
        // columns gives w 8000 and col 2666.
        int col = w / n;
        var t = new Table(new TableProperties(
            new TableWidth { Width = w.ToString(CultureInfo.InvariantCulture), Type = TableWidthUnitValues.Dxa },
            new TableIndentation { Width = (int)(indent * 20), Type = TableWidthUnitValues.Dxa },
            new TableBorders(CreateSolidBorder<TopBorder>(), CreateSolidBorder<LeftBorder>(), CreateSolidBorder<BottomBorder>(), CreateSolidBorder<RightBorder>(),
                CreateSolidBorder<InsideHorizontalBorder>(), CreateSolidBorder<InsideVerticalBorder>())),
            new TableGrid(Enumerable.Range(0, n).Select(_ => new GridColumn { Width = col.ToString(CultureInfo.InvariantCulture) }).ToArray()));
        bool first = true;
        foreach (var cells in rows)
        {
            var tr = new TableRow();
            foreach (var txt in cells)
            {
                var rPr = new RunProperties(new RunFonts
                {
                    Ascii = Font, HighAnsi = Font, ComplexScript = Font, EastAsia = Font,
                }, new FontSize { Val = Hp }, new FontSizeComplexScript { Val = Hp });
                var p = new Paragraph(new ParagraphProperties(new SpacingBetweenLines { Before = "0", After = "0" }));
                // first is true only while the first row is built, so only the header cells are
                // wrapped in brackets.
                var vals = MakeRuns(rPr, first ? "[" + txt + "]" : txt);
                // tr has no children only while its first cell is built, so a call adds at most
                // one bookmark, on the top-left cell, and only when marks are enabled.
                if (id != null && d.Content.Marks && tr.ChildElements.Count == 0 && first)
                {
                    // Both counters live on the shared context, so names and ids keep counting
                    // across tables of one document, and the map resolves the bookmark name back
                    // to id.
                    string bm = Mark + ++d.NextMark;
                    d.Map[bm] = id;
                    string bid = (++d.NextBookmark).ToString(CultureInfo.InvariantCulture);
                    p.Append(new BookmarkStart { Name = bm, Id = bid }); p.Append(vals);
                    p.Append(new BookmarkEnd { Id = bid });
                }
                else
                    p.Append(vals);
                tr.Append(new TableCell(new TableCellProperties(new TableCellWidth { Width = col.ToString(CultureInfo.InvariantCulture), Type = TableWidthUnitValues.Dxa }), p));
            }
            t.Append(tr);
            first = false;
        }
        return t;
    }
    [GeneratedRegex(@"^[\d\.\,\-\+\s°º'""—–%]+$")]
    private static partial Regex NumericCharsRegex();

    /// <summary>
    /// Returns widths in the units of total, plus a flag per column marking it as numeric and not
    /// to be wrapped. The first row is the header: it is measured in bold, and the other rows in
    /// regular weight.
    /// </summary>
    public static (float[] Widths, bool[] Fixed) FitColumns(IReadOnlyList<IReadOnlyList<string>> rows, float total)
    {
        int n = Math.Max(1, rows.Max(r => r.Count));
        using var reg = new SKPaint { Typeface = DocLayout.Face(Font, false, false), TextSize = FitTableSize };
        using var bold = new SKPaint { Typeface = DocLayout.Face(Font, true, false), TextSize = FitTableSize };
        var nat = new float[n]; var min = new float[n]; var fix = new bool[n];
        for (int c = 0; c < n; c++)
        {
            var data = rows.Skip(1).Select(r => c < r.Count ? StripMarker(r[c]) : "").ToList();
            string head = c < rows[0].Count ? StripMarker(rows[0][c]) : "";
            // A column is fixed when some data cell holds only digits, signs, spaces and the
            // listed symbols, and no data cell is blank.
            fix[c] = data.Any(d => Regex.IsMatch(d, @"^[\d\.\,\-\+\s°º'""—–%]+$")) && data.All(d => d.Trim() != "");
            float widest = Math.Max(bold.MeasureText(head), data.Select(reg.MeasureText).DefaultIfEmpty(0).Max());
            // longest is the widest single word, which is the narrowest the column can be without
            // breaking a word; data cells are also split at slash, comma, hyphen and colon.
            float longest = Math.Max(head.Split(new[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(bold.MeasureText).DefaultIfEmpty(0).Max(),
                data.SelectMany(d => d.Split(new[] { "\n", " ", "/", ",", "-", ":" }, StringSplitOptions.RemoveEmptyEntries)).Select(reg.MeasureText).DefaultIfEmpty(0).Max());
            nat[c] = widest + 9 + 2;
            min[c] = Math.Min(nat[c], longest + 9 + 2);
            if (fix[c]) min[c] = nat[c];
        }
        var w1 = (float[])nat.Clone();
        float sum = nat.Sum();
        var flex = Enumerable.Range(0, n).Where(c => !fix[c]).ToList();
        // When every column is fixed, all of them are treated as flexible so that the widths can
        // still change.
        if (flex.Count == 0) flex = Enumerable.Range(0, n).ToList();
        // Extra space goes to the flexible columns in proportion to the square of their natural
        // width: natural widths 20 and 40 with 50 extra gain 10 and 40.
        if (sum <= total) { float extra = total - sum; float fs = flex.Sum(c => nat[c] * nat[c]); foreach (int c in flex) w1[c] += extra * nat[c] * nat[c] / Math.Max(1f, fs);}
        else
        {
            // This is the room left for the flexible columns once the fixed ones keep their
            // natural width.
            float canShrink = total - Enumerable.Range(0, n).Where(c => !flex.Contains(c)).Sum(c => nat[c]);
            float sFlex = flex.Sum(c => min[c]);
            // When even the minimums do not fit, the else branch scales every minimum, fixed ones
            // included, so that together they add up to total.
            if (canShrink >= sFlex)
            {
                // Fixed columns are in flex only when every column is fixed, and they are then
                // sized first.
                var order = flex.OrderBy(c => fix[c] ? -1 : 1).ToList();
                float left = canShrink; float rest = sFlex;
                for (int i = 0; i < order.Count; i++)
                {
                    int c = order[i];
                    rest -= min[c];
                    // Each column aims at an equal share of what is left, clamped between its
                    // minimum and natural width, then capped so later columns still get their
                    // minimums; the last column takes the remainder.
                    float want = left / (order.Count - i);
                    float s = Math.Max(min[c], Math.Min(nat[c], want));
                    s = i == order.Count - 1 ? left : Math.Min(s, left - rest);
                    w1[c] = s; left -= s;
                }
            }
            else { float smin = min.Sum(); for (int c = 0; c < n; c++) w1[c] = min[c] * total / Math.Max(1f, smin); }
        }
        return (w1, fix);
    }
}
