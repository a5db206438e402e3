/*
 * Fills a placeholder run in a Word document with a DocxValue: it deletes the run or its
 * paragraph, swaps in an inline image, or writes one or more blocks of text, page breaks, images
 * or tables. ApplyValue picks the path. It writes an inline value into the existing run, or clones
 * the original paragraph once per extra block. RenderBlock and RenderSpans put runs in place
 * beside the given run and return any tables, which the caller inserts after the paragraph. When a
 * paragraph carrying section properties is expanded, those properties move to the last new
 * paragraph.
 */
using DocumentFormat.OpenXml;
using Wordprocessing = DocumentFormat.OpenXml.Wordprocessing;
using Localization;

namespace JalteTia.Assistant.Engineering;

public static partial class DocxFill
{
    /// <summary>
    /// True only if the nearest earlier paragraph with any non-placeholder content is a rule line.
    /// Paragraphs holding nothing but brace placeholders are skipped, while a blank paragraph stops
    /// the search.
    /// </summary>
    private static bool HasLeadingMarker(Wordprocessing.Paragraph p)
    {
        for (var prev = p.PreviousSibling<Wordprocessing.Paragraph>(); prev is not null; prev = prev.PreviousSibling<Wordprocessing.Paragraph>())
        {
            var text = TextOf(prev);
            if (BlankRuleRegex().IsMatch(text)) return true;
            if (BracePlaceholderRegex().Replace(text, string.Empty).Trim().Length > 0) return false;
            if (text.Trim().Length == 0) return false;
        }
        return false;
    }

    private static void ApplyValue(DocumentContext c, Wordprocessing.Paragraph p, Wordprocessing.Run run, DocxValue v,
        bool ownsParagraph, bool startsSection)
    {
        if (v.Remove)
        {
            // A paragraph holding the section properties is never deleted, because that would drop
            // the section break; only the run goes.
            if (ownsParagraph && p.ParagraphProperties?.GetFirstChild<Wordprocessing.SectionProperties>() is null)
            {
                if (startsSection)
                {
                    // The rule paragraph and the placeholder-only paragraphs between it and p are
                    // deleted. The loop re-reads end.NextSibling after each removal, so it walks
                    // forward until it meets p or a paragraph with other content.
                    if (FindPreviousParagraph(p, x => BlankRuleRegex().IsMatch(TextOf(x))) is { } end)
                    {
                        for (var s = end.NextSibling<Wordprocessing.Paragraph>(); s is not null && s != p && BracePlaceholderRegex().IsMatch(TextOf(s)); s = end.NextSibling<Wordprocessing.Paragraph>())
                            s.Remove();
                        end.Remove();
                    }
                }
                p.Remove();
                return;
            }
            run.Remove();
            return;
        }

        if (v.Image is { } png)
        {
            // Both dimensions use ImageMm, so the image is always square here.
            var drawing = CreateInlineImage(c, c.Main, png, (long)(v.ImageMm * EmuPerMm), (long)(v.ImageMm * EmuPerMm),
                StringTable.BDT());
            run.RemoveAllChildren<Wordprocessing.Text>();
            run.Append(drawing);
            return;
        }

        var proto = run.RunProperties;
        // A value that does not own its paragraph, or has at most one block, is written in place.
        // With several blocks here, the non-image, non-page-break texts are joined into one inline
        // string.
        if (!ownsParagraph || v.Blocks.Count <= 1)
        {
            if (ownsParagraph && v.Blocks.Count == 1) ApplyAlignment(p, v, v.Blocks[0]);
            else if (ownsParagraph && v.Justify)
            {
                p.ParagraphProperties ??= new Wordprocessing.ParagraphProperties();
                JustifyBoth(p.ParagraphProperties);
            }

            var inserted = new List<OpenXmlElement>();
            if (v.Blocks.Count == 1)
                inserted = ownsParagraph ? RenderBlock(c, run, proto, v.Blocks[0], null) : RenderSpans(c, run, proto, v.Blocks[0]);
            else
            {
                var inline = string.Join(StringTable.BfF(), v.Blocks.Where(b => b.Image is null && !b.PageBreak).Select(b => b.Text));
                InsertBookmarkedRuns(c, run, MakeRuns(proto, inline), null);
            }

            run.Remove();
            // Chaining the anchor keeps the returned elements, such as a table, in their original
            // order directly after p.
            var anchor = (OpenXmlElement)p;
            foreach (var e in inserted)
            {
                anchor.InsertAfterSelf(e);
                anchor = e;
            }
            return;
        }

        // The template is cloned before p is changed, so every extra block starts from the
        // paragraph's original runs and formatting.
        var runIndex = p.Elements<Wordprocessing.Run>().ToList().IndexOf(run);
        var template = (Wordprocessing.Paragraph)p.CloneNode(true);
        ApplyAlignment(p, v, v.Blocks[0]);
        var added = new List<OpenXmlElement>(RenderBlock(c, run, proto, v.Blocks[0], null));
        ApplyKeepNext(p, v.Blocks[0]);
        ApplyShading(p, v.Blocks[0]);
        run.Remove();

        for (var i = 1; i < v.Blocks.Count; i++)
        {
            // A spacer paragraph goes before each non-Tight block and keeps with the previous
            // block when that block asks for it.
            if (v.Spaced && !v.Blocks[i].Tight)
            {
                var spacer = CopyParagraphProperties(template);
                ApplyKeepNext(spacer, v.Blocks[i - 1]);
                added.Add(spacer);
            }

            var para = (Wordprocessing.Paragraph)template.CloneNode(true);
            StripBookmarksAndSections(para);
            // Only the run at the placeholder's original index stays; the other runs of the cloned
            // paragraph are removed.
            var target = para.Elements<Wordprocessing.Run>().ElementAt(runIndex);
            foreach (var other in para.Elements<Wordprocessing.Run>().Where(r => r != target).ToList())
                other.Remove();

            var block = v.Blocks[i];
            ApplyAlignment(para, v, block);
            // Passing p, which is still in the body, lets the section size be found for a clone
            // that is not yet inserted.
            var extra = RenderBlock(c, target, proto, block, p);
            ApplyKeepNext(para, block);
            ApplyShading(para, block);
            target.Remove();
            added.Add(para);
            added.AddRange(extra);
        }

        // A trailing table gets a paragraph after it, so the cast to a paragraph when the section
        // properties are moved below cannot fail.
        if (added.Count > 0 && added[^1] is not Wordprocessing.Paragraph)
            added.Add(CopyParagraphProperties(template));

        var after = (OpenXmlElement)p;
        foreach (var e in added)
        {
            after.InsertAfterSelf(e);
            after = e;
        }

        if (added.Count > 0)
        {
            var section = p.ParagraphProperties?.GetFirstChild<Wordprocessing.SectionProperties>();
            if (section is not null)
            {
                section.Remove();
                var last = (Wordprocessing.Paragraph)added[^1];
                last.ParagraphProperties ??= new Wordprocessing.ParagraphProperties();
                last.ParagraphProperties.Append(section);
            }
        }
    }

    /// <summary>
    /// Images and page breaks go inline beside the run and return nothing. Tables are returned for
    /// the caller to place, and they use the section width less the paragraph's left and right
    /// indents.
    /// </summary>
    private static List<OpenXmlElement> RenderBlock(DocumentContext c, Wordprocessing.Run run, Wordprocessing.RunProperties proto, DocxBlock b, OpenXmlElement? where = null)
    {
        var (indentLeft, indentRight) = ClearSectionBreak(run);

        var (availWidth, availH) = GetSectionSizeFor(c.Main.Document.Body, where ?? run);

        if (b.Image is { } png)
        {
            // Sizes are in points at 72 per inch. For example, a 100 mm request gives 100 / 25.4 ×
            // 72 ≈ 283.5 pt, capped to the available width, which is never below 72.
            var width = Math.Max(72f, availWidth - indentLeft - indentRight);
            var imgWidth = b.ImageWidthMm > 0 ? Math.Min(width, (float)(b.ImageWidthMm / 25.4 * 72)) : width;
            var imgHeight = (float)(imgWidth * b.ImageAspect);
            // The height is kept 40 below the available height, with the width scaled to match.
            // For example, 400 × 800 with availH 700 becomes 330 × 660.
            if (imgHeight > availH - 40) { var s = imgWidth * (availH - 40) / imgHeight; imgHeight = availH - 40; imgWidth = s; }
            var drawing = CreateInlineImage(c, c.Main, png, (long)(imgWidth / 72f * 25.4 * EmuPerMm),
                (long)(imgHeight / 72f * 25.4 * EmuPerMm), StringTable.Bff());
            InsertBookmarkedRuns(c, run, [new Wordprocessing.Run(drawing)], b.Id);
            return [];
        }

        if (b.PageBreak)
        {
            InsertBookmarkedRuns(c, run, [new Wordprocessing.Run(new Wordprocessing.Break { Type = Wordprocessing.BreakValues.Page })], b.Id);
            return [];
        }
        if (b.Rows is { } rows)
        {
            if (rows.Count == 0)
                return [];
            if (!b.Fit)
                return [BuildTable(c, rows, b.Id, availWidth - indentLeft - indentRight, indentLeft)];
            return [BuildFittedTable(c, rows, b.Id, availWidth - indentLeft - indentRight, indentLeft)];
        }

        return RenderSpans(c, run, proto, b);
    }

    /// <summary>
    /// Returns the left and right indents of the run's paragraph, falling back to Start and End
    /// when Left and Right are absent.
    /// </summary>
    private static (float Left, float Right) ClearSectionBreak(Wordprocessing.Run run)
    {
        var paraInd = run.Ancestors<Wordprocessing.Paragraph>().FirstOrDefault()?.ParagraphProperties?.Indentation;
        var left = ParseTwips(paraInd?.Left?.Value ?? paraInd?.Start?.Value);
        var right = ParseTwips(paraInd?.Right?.Value ?? paraInd?.End?.Value);
        return (left, right);
    }

    /// <summary>
    /// Always returns an empty list, since every form is written as runs beside the given run.
    /// </summary>
    private static List<OpenXmlElement> RenderSpans(DocumentContext c, Wordprocessing.Run run, Wordprocessing.RunProperties proto, DocxBlock b)
    {
        if (b.Spans is { } spans)
        {
            InsertBookmarkedRuns(c, run, spans.Select(s => CreateRun(proto, s)).ToList(), null);
            return [];
        }

        if (b.Parts is not { } parts)
        {
            InsertBookmarkedRuns(c, run, MakeRuns(proto, b.Text), b.Id);
            return [];
        }

        // Each part gets its own bookmark Id, and a separator run without a bookmark goes between
        // neighbouring parts.
        for (var i = 0; i < parts.Count; i++)
        {
            if (i > 0)
                InsertBookmarkedRuns(c, run, MakeRuns(proto, StringTable.GetString170()), null);
            InsertBookmarkedRuns(c, run, MakeRuns(proto, parts[i].Text), parts[i].Id);
        }
        return [];
    }
}
