/*
 * Builds Word table and border elements with the Open XML SDK and holds the per-fill state that
 * the DocxFill builders share. BuildTable places groups of blocks two to a row and uses MakeRuns
 * and, when marks are enabled, InsertBookmarkedRuns to fill each cell paragraph. The small helpers
 * convert twips, margins and millimetres, build single-line borders and strip a marker string.
 * DocumentContext carries the document part, content, map and running id counters from one builder
 * call to the next.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace JalteTia.Assistant.Engineering;

public static partial class DocxFill
{
    // ------------------------------------------------------------------
    // Table builders
    // ------------------------------------------------------------------

    /// <summary>
    /// Lays the blocks out in a borderless fixed-layout table of at most two
    /// equal columns: each entry of <paramref name="rows"/> becomes one cell,
    /// rows are kept from splitting across pages and a short last row is
    /// padded with empty cells.
    /// </summary>
    private static Table BuildTable(
        DocumentContext fill,
        IReadOnlyList<IReadOnlyList<DocxBlock>> rows,
        Paragraph? proto,
        float cw2)
    {
        // With three entries, two is 2; with one entry, the table has a single column.
        var two = Math.Min(2, rows.Count);
        // cw2 is scaled by 20 into twips, so cw2 = 450 gives twu = 9000 and colW = 4500 per
        // column.
        var twu = (int)(cw2 * 20f);
        var colW = twu / two;

        const string grey = "1133";

        var table = new Table(
            new TableProperties(
                new TableWidth
                {
                    Width = twu.ToString(CultureInfo.InvariantCulture),
                    Type = TableWidthUnitValues.Dxa,
                },
                new TableBorders(
                    new TopBorder { Val = BorderValues.Nil },
                    new LeftBorder { Val = BorderValues.Nil },
                    new BottomBorder { Val = BorderValues.Nil },
                    new RightBorder { Val = BorderValues.Nil },
                    new InsideHorizontalBorder { Val = BorderValues.Nil },
                    new InsideVerticalBorder { Val = BorderValues.Nil }),
                new TableLayout { Type = TableLayoutValues.Fixed }),
            new TableGrid(Enumerable.Range(0, two)
                .Select(_ => new GridColumn
                {
                    Width = colW.ToString(CultureInfo.InvariantCulture),
                })
                .ToArray()));

        var protoRun = proto?.Descendants<Run>().FirstOrDefault()?.RunProperties;
        TableRow? current = null;
        foreach (var block in rows)
        {
            // A row is pushed only when the next entry finds it full, so with three entries and
            // two columns, entries 0 and 1 share a row and entry 2 opens the second row.
            if (current is null || current.Elements<TableCell>().Count() == two)
            {
                if (current is not null)
                {
                    table.Append(current);
                }
                current = new TableRow(new TableRowProperties(new CantSplit()));
            }

            var cell = new TableCell(
                new TableCellProperties(new TableCellWidth
                {
                    Width = colW.ToString(CultureInfo.InvariantCulture),
                    Type = TableWidthUnitValues.Dxa,
                }));
            // Only the first paragraph in a cell takes its space-before from grey; later ones use
            // the same string-table value as space-after.
            var first = true;
            foreach (var b in block)
            {
                var para = new Paragraph(
                    new ParagraphProperties(
                        new SpacingBetweenLines
                        {
                            Before = first ? grey : Localization.StringTable.GetString17(),
                            After = Localization.StringTable.GetString17(),
                        },
                        new Justification
                        {
                            Val = JustificationValues.Center,
                        }));
                first = false;
                // The prototype's paragraph-mark run properties are cloned deeply, so the
                // prototype paragraph keeps its own element.
                if (proto?.ParagraphProperties?.ParagraphMarkRunProperties is
                    { } pm)
                {
                    para.ParagraphProperties!.Append(pm.CloneNode(true));
                }
                var runs = MakeRuns(protoRun, b.Text);
                // The empty run gives InsertBookmarkedRuns a position inside the paragraph, and it
                // is removed right after the call. Without marks or an id, the runs are appended
                // directly.
                if (b.Id is not null && fill.Content.Marks)
                {
                    var marked = new Run();
                    para.Append(marked);
                    InsertBookmarkedRuns(fill, marked, runs, b.Id);
                    marked.Remove();
                }
                else
                {
                    para.Append(runs);
                }
                cell.Append(para);
            }
            current.Append(cell);
        }

        // Pads the last row to the column count with empty cells, each holding an empty paragraph,
        // so every row has the same number of cells.
        while (current is not null && current.Elements<TableCell>().Count() < two)
        {
            current.Append(
                new TableCell(
                    new TableCellProperties(new TableCellWidth
                    {
                        Width = colW.ToString(CultureInfo.InvariantCulture),
                        Type = TableWidthUnitValues.Dxa,
                    }),
                    new Paragraph()));
        }

        // The loop only appends a row when the next entry starts a new one, so the final row is
        // added here.
        if (current is not null)
        {
            table.Append(current);
        }

        return table;
    }

    /// <summary>
    /// Both caches run their factory once, on first use of Value, and later reads reuse that
    /// result.
    /// </summary>
    private static readonly Lazy<(string, string)[]> PairTableCache =
        new(FillPairs);

    private static readonly Lazy<(HashSet<string>, HashSet<string>)> StringSetCache =
        new(SplitSquareImageHashes);

    /// <summary>
    /// Twips divided by 20 give points, so "240" becomes 12. Negative values clamp to 0, and text
    /// that does not parse as an integer also yields 0.
    /// </summary>
    internal static float ParseTwips(string value)
        => int.TryParse(
            value,
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out var twips)
            ? Math.Max(0f, twips / 20f)
            : 0f;

    /// <summary>
    /// Size 4 is in eighths of a point. This variant differs from CreateSolidBorderDefault only in
    /// where its colour string comes from.
    /// </summary>
    internal static BorderType CreateSolidBorder<T>()
        where T : BorderType, new()
        => new T
        {
            Val = BorderValues.Single,
            Size = 4,
            Color = Localization.StringTable.BfP(),
        };

    /// <summary>
    /// Removes every occurrence of the marker string using ordinal comparison.
    /// </summary>
    internal static string StripMarker(string text)
        => text.Replace(Localization.StringTable.azI(), string.Empty, StringComparison.Ordinal);

    internal static BorderType CreateSolidBorderDefault<T>()
        where T : BorderType, new()
        => new T
        {
            Val = BorderValues.Single,
            Size = 4,
            Color = Localization.StringTable.Bfp(),
        };

    /// <summary>
    /// Left or right page margin of the section (twips); 0 when the section,
    /// its margin element or the requested side is absent.
    /// </summary>
    internal static int GetPageMargin(SectionProperties? page, bool left)
    {
        var m = page?.GetFirstChild<PageMargin>();
        if (m is null)
        {
            return 0;
        }
        // Left and Right are unsigned values cast to int.
        return left
            ? (m.Left is { } l ? (int)l.Value : 0)
            : (m.Right is { } r ? (int)r.Value : 0);
    }

    private static void ClearExtraParagraphs(ref BlankParagraphBuffer buffer)
    {
        // When six or more paragraphs are buffered, all but the first are removed from the
        // document. With five or fewer, none are removed. The buffer is emptied in both cases.
        if (buffer.Paragraphs.Count >= 6)
        {
            foreach (var extra in buffer.Paragraphs.Skip(1))
            {
                extra.Remove();
            }
        }

        buffer.Paragraphs.Clear();
    }

    /// <summary>
    /// Gives the length as a fraction of SealHeightMm.
    /// </summary>
    internal static float MmToSealUnits(double md)
        => (float)(md / SealHeightMm);

    /// <summary>
    /// Shared by the builders of one fill. Drawing ids start at 9000, bookmark ids at 90000 and
    /// NextMark at 0, and callers advance them through the setters. Models is keyed with ordinal
    /// comparison.
    /// </summary>
    private sealed class DocumentContext
    (
        MainDocumentPart main,
        DocxContent content,
        Dictionary<string, string> map)
    {
        public MainDocumentPart Main { get; } = main;
        public DocxContent Content { get; } = content;
        public Dictionary<string, string> Map { get; } = map;
        public Dictionary<string, Paragraph> Models { get; } = new(StringComparer.Ordinal);
        public uint NextDrawing { get; set; } = 9000u;
        public int NextMark { get; set; }
        public int NextBookmark { get; set; } = 90000;
        public string? LgpdText { get; set; }
        public string? LgpdId { get; set; }
        public HashSet<Footer> LgpdFooters { get; } = new();
    }
}
