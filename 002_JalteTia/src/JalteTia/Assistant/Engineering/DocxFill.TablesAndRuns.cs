/*
 * Turns extracted document content into WordprocessingML elements: fixed-layout tables whose
 * column widths come from FitColumns, formatted runs, and paragraph-level shading, alignment and
 * keep-with-next settings. BuildFittedTable converts fitted point widths to twips and uses the
 * same values for the grid and for every cell. It can also bookmark the table's first header cell
 * and record that bookmark in the shared DocumentContext counters and map. CreateRun and the Apply
 * helpers each create ParagraphProperties or RunProperties only when they need to set something.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace JalteTia.Assistant.Engineering;

public static partial class DocxFill
{
    /// <summary>
    /// The first row becomes the header row and the rest become body rows. Because rows.Max throws
    /// on an empty sequence, rows needs at least one row.
    /// </summary>
    private static Table BuildFittedTable(DocumentContext context, IReadOnlyList<IReadOnlyList<string>> rows, string? id, float width, float indent)
    {
        // Widths below 72 points are raised to 72 before fitting.
        float available = System.Math.Max(72f, width);
        int columnCount = System.Math.Max(1, rows.Max(row => row.Count));
        (float[] widths, bool[] rightAligned) = FitColumns(rows, available);
        // Points become twips at 20 per point, so a 90.5 pt column is stored as 1810. Grid, table
        // width and cell widths all reuse these rounded values so that they add up exactly.
        int[] twips = widths.Select(w => (int)System.Math.Round(w * 20f)).ToArray();
        Table table = new Table(new OpenXmlElement[]
        {
            new TableProperties(new OpenXmlElement[]
            {
                new TableWidth{ Width=twips.Sum().ToString(CultureInfo.InvariantCulture), Type=TableWidthUnitValues.Dxa },
                new TableIndentation{ Width=(int)(indent*20f), Type=TableWidthUnitValues.Dxa },
                new TableBorders(new OpenXmlElement[]
                {
                    CreateSolidBorderDefault<TopBorder>(),
                    CreateSolidBorderDefault<LeftBorder>(),
                    CreateSolidBorderDefault<BottomBorder>(),
                    CreateSolidBorderDefault<RightBorder>(),
                    CreateSolidBorderDefault<InsideHorizontalBorder>(),
                    CreateSolidBorderDefault<InsideVerticalBorder>()
                }),
                new TableLayout{ Type=TableLayoutValues.Fixed },
                new TableCellMarginDefault(new OpenXmlElement[]
                {
                    new TopMargin{ Width="0", Type=TableWidthUnitValues.Dxa },
                    new TableCellLeftMargin{ Width=90, Type=TableWidthValues.Dxa },
                    new BottomMargin{ Width="0", Type=TableWidthUnitValues.Dxa },
                    new TableCellRightMargin{ Width=90, Type=TableWidthValues.Dxa }
                })
            }),
            new TableGrid(twips.Select(w => new GridColumn{ Width=w.ToString(CultureInfo.InvariantCulture) }).ToArray())
        });
        // Font sizes are in half-points, so 17 means 8.5 pt.
        string fontSize = ((int)System.Math.Round(17d)).ToString(CultureInfo.InvariantCulture);
        bool isHeader = true;
        foreach (IReadOnlyList<string> cells in rows)
        {
            // CantSplit keeps each row on one page. TableHeader, added only to the first row,
            // makes Word repeat that row at the top of each page.
            TableRow row = new TableRow(new OpenXmlElement[]
            {
                new TableRowProperties(isHeader
                    ? new OpenXmlElement[]{ new CantSplit(), new TableHeader() }
                    : new OpenXmlElement[]{ new CantSplit() })
            });
            // Rows with fewer cells than the widest row are padded with empty cells, so every row
            // has columnCount cells.
            for (int column = 0; column < columnCount; column++)
            {
                string text = column >= cells.Count
                    ? string.Empty
                    : cells[column];
                RunProperties runProperties = new RunProperties(new OpenXmlElement[]
                {
                    new RunFonts{ Ascii="Arial",
                        HighAnsi="Arial",
                        ComplexScript="Arial",
                        EastAsia="Arial" },
                    new FontSize{ Val=fontSize },
                    new FontSizeComplexScript{ Val=fontSize }
                });
                Paragraph paragraph = new Paragraph(new OpenXmlElement[]
                {
                    new ParagraphProperties(new OpenXmlElement[]
                    {
                        new SpacingBetweenLines{ Before="0", After="0" },
                        new Justification{ Val=rightAligned[column]
                            ? JustificationValues.Right
                            : JustificationValues.Left }
                    })
                });
                // In header cells, any '[' already in the text is removed and the text is then
                // wrapped in '[' on both sides, so "a[b" becomes "[ab[".
                List<Run> runs = MakeRuns(runProperties, !isHeader
                    ? text
                    : "[" + text.Replace("[", string.Empty, StringComparison.Ordinal) + "[");
                // A bookmark is added only to the first cell of the header row, and only when an
                // id is given and Marks is enabled. Both counters are incremented before use,
                // which gives each table a fresh name and bookmark id.
                if (id != null && context.Content.Marks && column == 0 && isHeader)
                {
                    string name = "anchor" + (++context.NextMark).ToString(CultureInfo.InvariantCulture);
                    // The generated bookmark name is mapped back to the caller's id in the shared
                    // context map.
                    context.Map[name] = id;
                    string bookmarkId = (++context.NextBookmark).ToString(CultureInfo.InvariantCulture);
                    // BookmarkStart and BookmarkEnd share bookmarkId and enclose the runs, so the
                    // bookmark covers the header text.
                    paragraph.Append(new OpenXmlElement[]
                    {
                        new BookmarkStart{ Name=name, Id=bookmarkId }
                    });
                    paragraph.Append(runs);
                    paragraph.Append(new OpenXmlElement[]
                    {
                        new BookmarkEnd{ Id=bookmarkId }
                    });
                }
                else
                {
                    paragraph.Append(runs);
                }
                // Child elements are appended in the order width, shading, vertical alignment,
                // which follows the order the cell-properties schema expects.
                TableCellProperties cellProperties = new TableCellProperties(new OpenXmlElement[]
                {
                    new TableCellWidth{ Width=twips[column].ToString(CultureInfo.InvariantCulture), Type=TableWidthUnitValues.Dxa }
                });
                if (isHeader)
                {
                    cellProperties.Append(new OpenXmlElement[]
                    {
                        new Shading{ Val=ShadingPatternValues.Clear, Color="auto", Fill="F2F2F2" }
                    });
                }
                cellProperties.Append(new OpenXmlElement[]
                {
                    new TableCellVerticalAlignment{ Val=TableVerticalAlignmentValues.Center }
                });
                row.Append(new OpenXmlElement[]{ new TableCell(new OpenXmlElement[]{ cellProperties, paragraph }) });
            }
            table.Append(new OpenXmlElement[]{ row });
            // Cleared after the first pass, so only the first row gets header formatting, bracket
            // wrapping and the bookmark.
            isHeader = false;
        }
        return table;
    }

    /// <summary>
    /// The prototype is deep-cloned so that changing bold, strike and the other settings on this
    /// run leaves the caller's shared properties untouched.
    /// </summary>
    private static Run CreateRun(RunProperties? prototype, DocxSpan span)
    {
        RunProperties runProperties = (RunProperties?)((OpenXmlElement?)prototype)?.CloneNode(true) ?? new RunProperties();
        runProperties.Bold = (span.Bold ? new Bold() : null);
        runProperties.BoldComplexScript = (span.Bold ? new BoldComplexScript() : null);
        // Italic and underline are always cleared, and the size is always 20 half-points (10 pt),
        // whatever the prototype carries.
        runProperties.Italic = null;
        runProperties.ItalicComplexScript = null;
        runProperties.Underline = null;
        runProperties.FontSize = new FontSize{ Val="20" };
        runProperties.FontSizeComplexScript = new FontSizeComplexScript{ Val="20" };
        // Strike, shading and colour are set from the span when present. Assigning null removes
        // any value copied from the prototype.
        runProperties.Strike = (span.Strike ? new Strike() : null);
        RunProperties runProperties2 = runProperties;
        string? text = span.Shade;
        runProperties2.Shading = ((text == null) ? null : new Shading{ Val=ShadingPatternValues.Clear, Color="auto", Fill=text });
        RunProperties runProperties3 = runProperties;
        text = span.Color;
        runProperties3.Color = ((text == null) ? null : new Color{ Val=text });
        Run run = new Run(new OpenXmlElement[]{ runProperties });
        run.Append(new OpenXmlElement[]
        {
            new Text(span.Text){ Space=SpaceProcessingModeValues.Preserve }
        });
        return run;
    }

    /// <summary>
    /// Does nothing when the block has no shade. Otherwise it fills the paragraph background with
    /// the shade value as a clear pattern.
    /// </summary>
    private static void ApplyShading(Paragraph paragraph, DocxBlock block)
    {
        string? shade = block.Shade;
        if (shade != null)
        {
            paragraph.ParagraphProperties ??= new ParagraphProperties();
            paragraph.ParagraphProperties.Shading = new Shading{ Val=ShadingPatternValues.Clear, Color="auto", Fill=shade };
        }
    }

    /// <summary>
    /// An explicit Align value takes precedence over the Left flag and the Justify setting.
    /// Matching is exact and case-sensitive: only "left" and "right" are recognised, and any other
    /// string, such as "Left", centres the paragraph.
    /// </summary>
    private static void ApplyAlignment(Paragraph paragraph, DocxValue value, DocxBlock block)
    {
        string? align = block.Align;
        if (align != null)
        {
            paragraph.ParagraphProperties ??= new ParagraphProperties();
            Justification justification = new Justification();
            JustificationValues val;
            if (align == "left")
            {
                val = JustificationValues.Left;
            }
            else if (align == "right")
            {
                val = JustificationValues.Right;
            }
            else
            {
                val = JustificationValues.Center;
            }
            justification.Val = val;
            paragraph.ParagraphProperties.Justification = justification;
            return;
        }
        // With Left set, an existing justification is switched to left, but no new one is added.
        // Empty ParagraphProperties may still be created here.
        if (block.Left)
        {
            paragraph.ParagraphProperties ??= new ParagraphProperties();
            Justification? existing = paragraph.ParagraphProperties.Justification;
            if (existing != null)
            {
                existing.Val = JustificationValues.Left;
            }
        }
        else
        {
            // Justified text is applied only when the block has neither Align nor Left and the
            // value asks for it.
            if (!value.Justify)
            {
                return;
            }
            paragraph.ParagraphProperties ??= new ParagraphProperties();
            JustifyBoth(paragraph.ParagraphProperties);
        }
    }

    /// <summary>
    /// KeepNext keeps this paragraph on the same page as the one after it.
    /// </summary>
    private static void ApplyKeepNext(Paragraph paragraph, DocxBlock block)
    {
        if (block.KeepNext)
        {
            paragraph.ParagraphProperties ??= new ParagraphProperties();
            paragraph.ParagraphProperties.KeepNext = new KeepNext();
        }
    }

    /// <summary>
    /// Walks back through earlier sibling paragraphs under the same parent, skipping tables and
    /// other elements. It returns the nearest one that matches the predicate, or null if none does.
    /// </summary>
    private static Paragraph? FindPreviousParagraph(Paragraph start, Func<Paragraph, bool> predicate)
    {
        Paragraph? paragraph = start.PreviousSibling<Paragraph>();
        while (paragraph != null)
        {
            if (predicate(paragraph))
            {
                return paragraph;
            }
            paragraph = paragraph.PreviousSibling<Paragraph>();
        }
        return null;
    }
}
