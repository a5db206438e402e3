/*
 * Builds the display pages for a regularization GeoDoc. The three drawing kinds become one image
 * page per paragraph that carries a picture strip. Every other kind goes through ToPiece, which
 * gathers paragraph texts by Id, the first table and named fields into a ReurbPiece.
 * ReurbDocModel.Compose turns that piece and the brand drawing into document bytes plus vector
 * drawings, and DocxRender paginates the result.
 */
using Localization;
using JalteTia.Core.Model;
using JalteTia.Rendering;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>Page layout for the regularization documents.</summary>
public static class ReurbDocLayout {
    /// <summary>The pages of a GeoDoc: drawing kinds become one page per
    /// picture strip; every other kind is composed as the official document
    /// from its fields, with the brand's drawing attached.</summary>
    public static IReadOnlyList<DocPage> Pages(GeoDoc doc, DocBrand brand, DocCompareSet? compare = null) {
        // These kinds skip composition, so neither brand nor compare affects their pages.
        if (doc.Kind is DocKind.ReurbLotPlan or DocKind.ReurbDrawing or DocKind.ReurbExhibits) {
            return BuildPicturePages(doc);
        }

        // The brand drawing is read from its path and passed with the piece, so the composed
        // document embeds it.
        var composed = ReurbDocModel.Compose(ToPiece(doc), brand, ReurbDocModel.Bytes(brand.DrawingPath));
        // The vectors are handed to the renderer so that the named drawings are painted into the
        // pages the bytes produce.
        return DocxRender.Pages(composed.Bytes, vectors: composed.Vectors);
    }

    /// <summary>One page per picture paragraph, sized to the picture's
    /// millimetre width or an A4 page.</summary>
    internal static IReadOnlyList<DocPage> BuildPicturePages(GeoDoc d) {
        var pages = new List<DocPage>();
        var number = 1;
        foreach (var paragraph in d.Paragraphs) {
            // Paragraphs without a picture add no page and do not use up a page number.
            if (paragraph.Picture is not { } strip) {
                continue;
            }
            // The factor converts millimetres to points (72/25.4); for example, 100 mm gives about
            // 283.46 pt. A non-positive WidthMm falls back to the A4 width in points.
            var width = (float)(strip.WidthMm > 0 ? strip.WidthMm * 2.8346457481384277 : 595.275634765625);
            // The height keeps the strip's aspect ratio: a 1000 by 500 strip at 283.46 pt wide
            // gives about 141.73 pt. A non-positive Width avoids division by zero and uses the A4
            // height instead.
            var height = strip.Width > 0 ? width * strip.Height / strip.Width : 841.8898f;
            var page = new DocPage { Number = number++, Width = width, Height = height, MarkX = DocLayout.Mm(8) };
            page.Items.Add(new DocDraw(DocDrawKind.Image, 0, 0, width, height) {
                Image = strip.Png,
                Paragraph = paragraph.Id,
                Body = true
            });
            // The hit rectangle covers the whole page, so a click anywhere on it resolves to this
            // paragraph.
            page.Hits.Add(new DocHit(paragraph.Id, new SkiaSharp.SKRect(0, 0, width, height)));
            pages.Add(page);
        }

        return pages;
    }

    /// <summary>Collects the document's paragraphs, table and fields into a
    /// ReurbPiece.</summary>
    public static ReurbPiece ToPiece(GeoDoc doc) {
        // A missing section yields empty content rather than an exception.
        var identification = ParagraphText(StringTable.GetString10375(), doc)?.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? [];
        // Description keeps, in document order, the texts of the paragraphs whose Id contains the
        // description key.
        var description = doc.Paragraphs
            .Where(p => p.Id.Contains(StringTable.GetString10377(), StringComparison.Ordinal) || p.Block == DocBlock.Text && !p.Id.Contains(StringTable.GetString10378(), StringComparison.Ordinal))
            .Where(p => p.Id.Contains(StringTable.GetString10377(), StringComparison.Ordinal))
            .Select(p => p.Text).ToList();
        // The fallback applies only to these three kinds and only when the first pass found
        // nothing.
        if (description.Count == 0 && doc.Kind is DocKind.ReurbMergeDissect or DocKind.ReurbRegularize or DocKind.ReurbTables) {
            description = doc.Paragraphs.Where(p => p.Block == DocBlock.Text && p.Id.Contains(StringTable.GetString10377(), StringComparison.Ordinal)).Select(p => p.Text).ToList();
        }

        var occupant = doc.Paragraphs.Where(p => p.Id.Contains(StringTable.GetString10378(), StringComparison.Ordinal)).Select(p => p.Text).ToList();
        // Only the first table paragraph is used. Rows starts with its header and then holds one
        // list of cell texts per row.
        var table = doc.Paragraphs.FirstOrDefault(p => p.Block == DocBlock.Table && p.Table is not null)?.Table;
        var rows = new List<IReadOnlyList<string>>();
        if (table is not null) {
            rows.Add(table.Header.ToList());
            foreach (var row in table.Rows) {
                rows.Add(row.Select(c => c.Text).ToList());
            }
        }

        // Optional sections become empty strings, and Occupant becomes null rather than an empty
        // list. Title falls back to the document title.
        return new ReurbPiece {
            Title = ParagraphText(StringTable.GetString10374(), doc) ?? doc.Title,
            Identification = identification,
            DescriptionTitle = ParagraphText(StringTable.GetString10376(), doc) ?? string.Empty,
            Description = description,
            TableTitle = ParagraphText(StringTable.GetString10379(), doc) ?? string.Empty,
            Rows = rows,
            Occupant = occupant.Count > 0 ? occupant : null,
            PlaceDate = ParagraphText(StringTable.GetString10381(), doc) ?? string.Empty,
            Technician = ParagraphText(StringTable.GetString10382(), doc) ?? string.Empty,
            Signers = FieldText(StringTable.GetString10385(), doc).Split(StringTable.GetString5990(), StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            FileTitle = doc.FileName,
            Sketch = doc.Sketch,
            Footer = FieldText(StringTable.GetString10383(), doc),
            Nucleus = FieldText(StringTable.GetString10384(), doc)
        };
    }

    /// <summary>
    /// Paragraphs are matched by Id suffix, and the first match wins. Null signals absence so that
    /// callers can pick their own default.
    /// </summary>
    private static string? ParagraphText(string suffix, GeoDoc doc) => doc.Paragraphs.FirstOrDefault(p => p.Id.EndsWith(suffix, StringComparison.Ordinal))?.Text;

    /// <summary>
    /// A missing field yields an empty string, so the Signers split gives an empty array.
    /// </summary>
    private static string FieldText(string key, GeoDoc doc) => doc.Fields.TryGetValue(key, out var field) ? field.Text : string.Empty;
}
