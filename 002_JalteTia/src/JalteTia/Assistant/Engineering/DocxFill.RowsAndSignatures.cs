/*
 * Fills a Word body. One AppendBlocks overload adds table rows after the template row of the table
 * VertexTable returns, and sizes each cell from the table grid. The other inserts rendered blocks
 * as paragraphs cloned from a model paragraph. LineMm estimates a paragraph's line height, and
 * PadWithSpacerParagraphs uses it to add blank paragraphs above drawing-only paragraphs until they
 * reach SealHeightMm. CollapseBlankParagraphs groups runs of blank paragraphs.
 * AppendSignatureTable trims trailing blanks and then places the signature table before the final
 * section properties.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using Localization;
using JalteTia.Editor;
using JalteTia.Geo;
using JalteTia.Assistant;
using JalteTia.Rendering;

namespace JalteTia.Assistant.Engineering;

public static partial class DocxFill
{
    static void AppendBlocks(
        DocumentContext context,
        Body body,
        IReadOnlyList<IReadOnlyList<DocCell>> rows)
    {
        // If the body has no such table, the method returns without adding any rows.
        var matcher = new HeaderRowMatcher { Table = VertexTable(body) };
        if (matcher.Table is null)
            return;
        // Column widths come from the table grid in twentieths of a point, and a column with no
        // width counts as 0.
        List<int> widths = matcher.Table.GetFirstChild<TableGrid>()
            ?.Elements<GridColumn>()
            .Select(x => int.Parse(x.Width?.Value ?? "0", CultureInfo.InvariantCulture))
            .ToList()
            ?? new List<int>();
        // Last throws if no row satisfies IsHeaderOrFirstRow, so the table needs at least one such
        // row; new rows are inserted after it.
        TableRow template = matcher.Table.Elements<TableRow>()
            .Last(matcher.IsHeaderOrFirstRow);
        // Margins are read from the template cells and later indexed by grid position x, not by
        // the new cell's index.
        var margins = template.Elements<TableCell>()
            .Select(c => c.TableCellProperties?.TableCellMargin)
            .ToList();
        TableRow previous = template;
        var first = true;
        foreach (IReadOnlyList<DocCell> cells in rows)
        {
            var row = new TableRow();
            int x = 0;
            foreach (DocCell cell in cells)
            {
                // A span of zero or less is treated as 1, so each cell always advances x by at
                // least one column.
                int span = Math.Max(1, cell.Span);
                // For example, with widths [1000, 2000, 3000], x = 1 and span 2, the width is 2000
                // + 3000 = 5000. Columns past the grid add nothing.
                int width = widths.Skip(x).Take(span).Sum();
                var cellProperties = new TableCellProperties(new TableCellWidth {
                    Width = width.ToString(CultureInfo.InvariantCulture),
                    Type = TableWidthUnitValues.Dxa
                });
                if (span > 1) {
                    cellProperties.Append(new GridSpan { Val = span });
                }
                cellProperties.Append(new Shading {
                    Val = ShadingPatternValues.Clear,
                    Color = StringTable.CellShadingColor(),
                    Fill = StringTable.CellShadingFill()
                });
                // A margin is copied only when the template has a cell at this position, and it is
                // deep-cloned so the template keeps its own node.
                if (x < margins.Count)
                    if (margins[x] is { } margin)
                        cellProperties.Append((TableCellMargin)margin.CloneNode(true));
                cellProperties.Append(new TableCellVerticalAlignment { Val = TableVerticalAlignmentValues.Center });
                var paragraphProperties = new ParagraphProperties(
                    new SpacingBetweenLines {
                        Before = StringTable.GetString17(),
                        After = StringTable.GetString17(),
                        Line = StringTable.CellLineSpacing(),
                        LineRule = LineSpacingRuleValues.Auto
                    },
                    new Justification
                    {
                        Val = !context.Content.CenterRows && span <= 1
                            ? JustificationValues.Left
                            : JustificationValues.Center
                    });
                var runProperties = new RunProperties(
                    new RunFonts {
                        Ascii = StringTable.CellFontName(),
                        HighAnsi = StringTable.CellFontName(),
                        ComplexScript = StringTable.CellFontName(),
                        EastAsia = StringTable.CellFontName()
                    },
                    new FontSize { Val = StringTable.CellFontSize() },
                    new FontSizeComplexScript { Val = StringTable.CellFontSize() });
                var paragraph = new Paragraph(paragraphProperties);
                List<Run> runs = MakeRuns(runProperties, cell.Text);
                // Only the first cell of the first row gets a bookmark, and only when Marks is set
                // and RowsId is present; first is then cleared.
                if (first && context.Content.Marks
                    && context.Content.RowsId is { } rowsId)
                {
                    string prefix = StringTable.RowBookmarkPrefix();
                    int mark = context.NextMark;
                    // The counter is incremented before use, so if NextMark is 4 the name becomes
                    // the prefix plus "5" and NextMark is left at 5.
                    string name = prefix + (context.NextMark = mark + 1)
                        .ToString(CultureInfo.InvariantCulture);
                    // Map links the bookmark name back to the rows' id.
                    context.Map[name] = rowsId;
                    int bookmark = context.NextBookmark;
                    string id = (context.NextBookmark = bookmark + 1)
                        .ToString(CultureInfo.InvariantCulture);
                    paragraph.Append(new BookmarkStart { Name = name, Id = id });
                    paragraph.Append(runs);
                    paragraph.Append(new BookmarkEnd { Id = id });
                    first = false;
                }
                else
                {
                    paragraph.Append(runs);
                }
                row.Append(new TableCell(cellProperties, paragraph));
                x += span;
            }
            // Each row goes after the previous one, which keeps the rows in input order below the
            // template.
            previous.InsertAfterSelf(row);
            previous = row;
        }
    }

    static void AppendBlocks(
        DocumentContext context,
        Body body,
        IReadOnlyList<DocxBlock> blocks)
    {
        // The model is the body model if one exists, else any stored model, else an empty
        // paragraph.
        Paragraph model = context.Models.GetValueOrDefault(StringTable.BodyModelKey())
            ?? context.Models.Values.FirstOrDefault() ?? new Paragraph();
        // The first run that has properties in the model supplies a cloned RunProperties for
        // rendering; it stays null if no run has any.
        RunProperties? runProperties = (RunProperties?)
            model.Descendants<Run>().FirstOrDefault(r => r.RunProperties is not null)
                ?.RunProperties?.CloneNode(true);
        var justified = new DocxValue { Justify = true };
        // Blocks follow the table if there is one, otherwise the element before the last section
        // properties, otherwise the body's last child.
        OpenXmlElement anchor = VertexTable(body)
            ?? body.Elements<SectionProperties>().LastOrDefault()?.PreviousSibling()
            ?? body.LastChild!;
        foreach (DocxBlock block in blocks)
        {
            var elements = new List<OpenXmlElement>();
            // A block that is not Tight is preceded by a paragraph built by
            // CopyParagraphProperties from the model.
            if (!block.Tight)
                elements.Add(CopyParagraphProperties(model));
            var paragraph = (Paragraph)model.CloneNode(true);
            // The cloned paragraph loses its bookmarks, sections and runs, so only its paragraph
            // properties carry over.
            StripBookmarksAndSections(paragraph);
            foreach (Run run in paragraph.Elements<Run>().ToList())
                run.Remove();
            // The empty placeholder run gives RenderBlock a position inside the paragraph; it is
            // removed once rendering is done.
            var placeholder = new Run();
            paragraph.Append(placeholder);
            ApplyAlignment(paragraph, justified, block);
            System.Collections.Generic.List<DocumentFormat.OpenXml.OpenXmlElement> rendered =
                RenderBlock(context, placeholder, runProperties, block, anchor);
            placeholder.Remove();
            ApplyKeepNext(paragraph, block);
            ApplyShading(paragraph, block);
            elements.Add(paragraph);
            elements.AddRange(rendered);
            // The anchor moves forward with each insert, so elements and later blocks stay in
            // order.
            foreach (OpenXmlElement element in elements)
            {
                anchor.InsertAfterSelf(element);
                anchor = element;
            }
        }
    }

    /// <summary>One line's height of a paragraph in millimetres: its font size times 1.15
    /// times its proportional line factor, plus its spacing before and after.</summary>
    public static double LineMm(Paragraph p)
    {
        ParagraphProperties? ppr = p.ParagraphProperties;
        // FontSize is stored in half-points, so the value is halved; without one the size defaults
        // to 11 pt.
        double pt = double.TryParse(
            ppr?.ParagraphMarkRunProperties?.GetFirstChild<FontSize>()?.Val?.Value,
            NumberStyles.Float, CultureInfo.InvariantCulture, out var size) ? size / 2.0 : 11;
        SpacingBetweenLines? ls = ppr?.SpacingBetweenLines;
        // An auto line value is in 240ths of a line, so 276 gives a factor of 1.15; exact and
        // at-least rules keep a factor of 1.
        double factor = ls?.Line?.Value is { } v
            && ls.LineRule?.Value != LineSpacingRuleValues.Exact
            && ls.LineRule?.Value != LineSpacingRuleValues.AtLeast
            && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var l)
                ? l / 240 : 1;
        // Before and after spacing are in twentieths of a point.
        double above = double.TryParse(ls?.Before?.Value,
            NumberStyles.Float, CultureInfo.InvariantCulture, out var before) ? before / 20.0 : 0;
        double below = double.TryParse(ls?.After?.Value,
            NumberStyles.Float, CultureInfo.InvariantCulture, out var after) ? after / 20.0 : 0;
        return (pt * 1.15 * factor + above + below) * 25.4 / 72;
    }

    static void PadWithSpacerParagraphs(Body b)
    { // blank paragraphs above each drawing-only paragraph add up to at least the seal height
        // The matches are copied to a list first because new paragraphs are inserted while the
        // loop runs.
        foreach (Paragraph anchor in FindParagraphs(b).Where(p
                 => p.Descendants<Drawing>().Any() && !TextOf(p).Trim().Any()).ToList())
        {
            double gap = 0;
            Paragraph? spacer = null;
            // This walks upward over blank paragraphs without drawings, adding their heights;
            // spacer ends up as the nearest one.
            for (Paragraph? q = anchor.PreviousSibling<Paragraph>();
                 q is not null && !TextOf(q).Trim().Any() && !q.Descendants<Drawing>().Any();
                 q = q.PreviousSibling<Paragraph>())
            {
                gap += LineMm(q);
                spacer ??= q;
            }
            Paragraph model = spacer ?? CopyParagraphProperties(anchor);
            // The step is at least 1 mm, so the loop always ends even for a zero-height model.
            double step = Math.Max(1, LineMm(model));
            while (gap < SealHeightMm)
            {
                Paragraph extra = CopyParagraphProperties(model);
                (extra.ParagraphProperties ??= new ParagraphProperties()).KeepNext = new KeepNext();
                anchor.InsertBeforeSelf(extra);
                gap += step;
            }
        }
    }

    static void CollapseBlankParagraphs(Body b)
    { // consecutive blank paragraphs are gathered and cleared at the next other element
        // The buffer is a value that ClearExtraParagraphs takes by ref, so its list is set here
        // before the first use.
        BlankParagraphBuffer blanks = default;
        blanks.Paragraphs = new();
        foreach (OpenXmlElement e in b.ChildElements.ToList())
        {
            // Paragraphs with drawings, breaks, section properties or a page break before are not
            // counted as blank.
            if (e is Paragraph p && TextOf(p).Trim().Length == 0
                && !p.Descendants<Drawing>().Any()
                && !p.Descendants<DocumentFormat.OpenXml.Wordprocessing.Break>().Any()
                && p.ParagraphProperties?.GetFirstChild<SectionProperties>() is null
                && p.ParagraphProperties?.PageBreakBefore is null)
                blanks.Paragraphs.Add(p); // a section-break paragraph keeps its properties
            else
                ClearExtraParagraphs(ref blanks);
        }
        // The final call handles a run of blank paragraphs at the end of the body.
        ClearExtraParagraphs(ref blanks);
    }

    static void AppendSignatureTable(DocumentContext context, Body body)
    {
        // Trailing blank paragraphs before the section properties are removed.
        SectionProperties? section = body.Elements<SectionProperties>().LastOrDefault();
        // If the element before the section properties is not a paragraph, last is null and
        // nothing is trimmed.
        Paragraph? last = (section?.PreviousSibling() ?? body.LastChild) as Paragraph;
        while (last is not null && TextOf(last).Trim().Length == 0
            && !last.Descendants<Drawing>().Any()
            && last.ParagraphProperties?.GetFirstChild<SectionProperties>() is null)
        {
            // The walk stops at the first element that is not a paragraph, such as a table.
            Paragraph? previous = last.PreviousSibling() as Paragraph;
            last.Remove();
            last = previous;
        }
        // The last remaining paragraph is kept with the signature table.
        if (last is not null)
            (last.ParagraphProperties ??= new ParagraphProperties()).KeepNext = new KeepNext();
        if (section is not null)
            ForceContinuousSection(section);
        // Without a signature model the last stored model is used; the ! assumes at least one
        // model exists.
        Paragraph model = context.Models.TryGetValue(StringTable.SignatureModelKey(), out Paragraph? found)
            ? found : context.Models.Values.LastOrDefault()!;
        // Passing a null section lets GetUsableArea pick the section; Item1 is taken as the table
        // width.
        float width = GetUsableArea(body, (SectionProperties?)null).Item1;
        Table table = BuildTable(context, context.Content.Signatures, model, width);
        // Every paragraph except those in the last row gets KeepNext, which keeps the table's rows
        // together on one page.
        foreach (TableRow row in table.Elements<TableRow>().SkipLast(1))
            foreach (Paragraph paragraph in row.Descendants<Paragraph>())
                (paragraph.ParagraphProperties ??= new ParagraphProperties()).KeepNext = new KeepNext();
        InsertBeforeOrAppend(body, section, table);
    }
}
