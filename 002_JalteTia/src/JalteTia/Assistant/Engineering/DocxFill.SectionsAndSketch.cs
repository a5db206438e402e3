/*
 * Sizes a sketch to the page's usable area, renders it to PNG with SkiaSharp and places it in a
 * Word body, either in a placeholder run or under a title paragraph. It also reworks the final
 * section break when the last section shares the page shape of the one before it. Page-area
 * helpers read PageSize and PageMargin from the governing SectionProperties and fall back to fixed
 * defaults. A sketch is placed after an anchor paragraph or table, or before the body's closing
 * SectionProperties.
 */
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using SkiaSharp;

namespace JalteTia.Assistant.Engineering;

public static partial class DocxFill
{
    /// <summary>
    /// Sets the section's type to continuous. The new SectionType is placed before PageSize, or
    /// before PageMargin when PageSize is absent, and appended only when both are missing.
    /// </summary>
    private static void ForceContinuousSection(SectionProperties section)
    {
        var sectionType = section.GetFirstChild<SectionType>();
        // An existing continuous type is kept untouched; any other type is removed so that the
        // section never carries two SectionType children.
        if (sectionType?.Val?.Value == SectionMarkValues.Continuous) return;
        sectionType?.Remove();
        var next = (OpenXmlElement?)section.GetFirstChild<PageSize>() ?? section.GetFirstChild<PageMargin>();
        var continuous = new SectionType { Val = SectionMarkValues.Continuous };
        if (next is null) section.Append(continuous);
        else next.InsertBeforeSelf(continuous);
    }

    /// <summary>
    /// Runs only when the body ends with a SectionProperties and some body-level paragraph carries
    /// a section break. The last section must also match the one before it in width, height and
    /// orientation, and must hold a placeholder paragraph.
    /// </summary>
    private static void ApplySectionBreak(Body body)
    {
        var last = new
        {
            TargetSectionProperties = body.Elements<SectionProperties>().LastOrDefault()
        };
        // The last paragraph carrying SectionProperties marks where the final section's content
        // begins.
        var breakParagraph = body.Elements<Paragraph>().LastOrDefault(p => p.ParagraphProperties?.GetFirstChild<SectionProperties>() != null);
        if (last.TargetSectionProperties is null
            || breakParagraph?.ParagraphProperties?.GetFirstChild<SectionProperties>() is not { } breakSection) return;

        var lastSize = last.TargetSectionProperties.GetFirstChild<PageSize>();
        var breakSize = breakSection.GetFirstChild<PageSize>();
        // Any difference in page shape leaves the break as it is, since a continuous break would
        // then join pages of different shapes.
        if (lastSize?.Width?.Value != breakSize?.Width?.Value
            || lastSize?.Height?.Value != breakSize?.Height?.Value
            || lastSize?.Orient?.Value != breakSize?.Orient?.Value)
            return;
        // The final section's content is every sibling after the break paragraph up to the closing
        // SectionProperties.
        var tail = breakParagraph.ElementsAfter().TakeWhile(c => c != last.TargetSectionProperties).ToList();
        // Table cells are searched too, through Descendants, so a placeholder inside a table still
        // counts.
        if (!tail
            .SelectMany(e => e is Paragraph q ? Enumerable.Repeat(q, 1) : e.Descendants<Paragraph>()).Any(DelegateCache.Instance.ParagraphIsPlaceholder))
        {
            return;
        }

        ForceContinuousSection(last.TargetSectionProperties);
        var paragraphs = tail
            .SelectMany(e => e is Paragraph q ? Enumerable.Repeat(q, 1) : e.Descendants<Paragraph>()).ToList();
        // Every paragraph but the last gets KeepNext, so Word keeps the whole tail with the
        // following content.
        foreach (var paragraph in paragraphs.SkipLast(1))
        {
            paragraph.ParagraphProperties ??= new ParagraphProperties();
            paragraph.ParagraphProperties.KeepNext ??= new();
        }
    }

    /// <summary>
    /// Ancestors excludes the element itself, so a direct child of Body yields null and the element
    /// is used as its own top-level block.
    /// </summary>
    private static (float W, float H) GetSectionSizeFor(Body body, OpenXmlElement element)
    {
        // Section properties apply to the content before them. The first one found at or after the
        // body-level ancestor therefore governs element.
        var topLevel = element.Ancestors().FirstOrDefault(a => a.Parent is Body) ?? element;
        // The first block at or after the top-level one that is, or contains, a SectionProperties
        // is taken. Elements outside a Body get null and so use the document's last section.
        var governing = topLevel.Parent is Body
            ? new[] { topLevel }.Concat(topLevel.ElementsAfter()).Select(e => e as SectionProperties ?? e.Descendants<SectionProperties>().FirstOrDefault()).FirstOrDefault(y => y is not null)
            : null;
        return GetUsableArea(body, governing);
    }

    private static (float W, float H) GetUsableArea(Body body, SectionProperties? section = null)
    {
        // When no section is given, the last body-level SectionProperties is used, then the last
        // one anywhere in the body.
        var properties = section ?? body.Elements<SectionProperties>().LastOrDefault()
            ?? body.Descendants<SectionProperties>().LastOrDefault();
        var pageSize = properties?.GetFirstChild<PageSize>();
        var margin = properties?.GetFirstChild<PageMargin>();
        // Missing page size and margin attributes fall back to fixed defaults, so a body without
        // any section still yields an area.
        var width = MmToSealUnits((double?)pageSize?.Width?.Value ?? 11906);
        var usableWidth = width - MmToSealUnits((double?)margin?.Left?.Value ?? 1134) - MmToSealUnits((double?)margin?.Right?.Value ?? 1134);
        var height = MmToSealUnits((double?)pageSize?.Height?.Value ?? 16838);
        // Top and bottom margins are each raised to at least FitTableWideSize and
        // FitTableNarrowSize respectively before being subtracted.
        var usableHeight = height - Math.Max(FitTableWideSize, MmToSealUnits((double?)margin?.Top?.Value ?? 1134))
            - Math.Max(FitTableNarrowSize, MmToSealUnits((double?)margin?.Bottom?.Value ?? 1134));
        return (usableWidth, usableHeight);
    }

    private static void InsertSketch(DocumentContext ctx, Body body, DocxSketch sketch)
    {
        var context = new SketchContext
        {
            Sketch = sketch
        };
        var paragraphs = FindParagraphs(body);
        var runs = paragraphs.SelectMany(DelegateCache.Instance.RunsOfParagraph)
            ;
        var sentinelRuns = runs.Where(DelegateCache.Instance.RunTextEqualsSentinel);
        var sentinel = sentinelRuns.FirstOrDefault()
            ;
        var area = GetUsableArea(body);
        var usableWidth = area.W;
        var usableHeight = area.H;
        var width = usableWidth;
        // Inline sketches take a height from the width times the height ratio, capped 60 below the
        // usable height. Page-sized sketches fill the height less 48, but never go under 120.
        var height = context.Sketch.Inline
            ? Math.Min(usableHeight - 60f, usableWidth * (context.Sketch.HeightRatio > 0 ? (float)context.Sketch.HeightRatio : DefaultHeightRatio))
            : Math.Max(120f, usableHeight - 48f);
        // The aspect ratio shrinks whichever side is too long. With width 450, height 300 and
        // aspect 1, 450/300 exceeds 1, so width becomes 300.
        if (context.Sketch.Aspect > 0)
        {
            var aspect = (float)context.Sketch.Aspect;
            if (width / height > aspect) width = height * aspect;
            else height = width / aspect;
        }

        var png = SketchPng(context.Sketch, width, height)
            ;
        // 25.4 * 36000 is 914400 units per inch, so dividing by 72 first treats width and height as points:
        // 72 points become 914400 units, one inch.
        var drawing = CreateInlineImage(ctx, ctx.Main, png, (long)(width / 72f * 25.4 * EmuPerMm), (long)(height / 72f * 25.4 * EmuPerMm),
                Localization.StringTable.GetSketchImageName())
            ;
        // A run whose text equals the sentinel has its text replaced by the drawing, and no title
        // or extra paragraph is added.
        if (sentinel is not null)
        {
            sentinel.RemoveAllChildren<Text>();
            sentinel.Append(drawing);
            return;
        }

        var finalSection = body.Elements<SectionProperties>().LastOrDefault();
        // An existing title paragraph is cloned to keep its layout. Its runs are replaced by the
        // sketch title, using the run properties of the first run that has text.
        var titleSource = FindParagraphs(body).FirstOrDefault(context.MatchesTitle);
        Paragraph title;
        if (titleSource is not null)
        {
            title = (Paragraph)titleSource.CloneNode(true);
            StripBookmarksAndSections(title);
            var textRuns = title.Elements<Run>().Where(r => r.Elements<Text>().Any())
                .ToList();
            var titleProperties = textRuns.FirstOrDefault()
                ?.RunProperties;
            foreach (var run in title.Elements<Run>().ToList()) run.Remove();
            title.Append(MakeRuns(titleProperties, context.Sketch.Title));
        }
        else
        {
            title = new Paragraph(
                new ParagraphProperties(new Justification
                { Val = JustificationValues.Center }));
            title.Append(MakeRuns(new RunProperties(new RunFonts
                    { Ascii = Localization.StringTable.GetTitleFontName(), HighAnsi = Localization.StringTable.GetTitleFontName(), ComplexScript = Localization.StringTable.GetTitleFontName()
                    },
                    new Bold(), new FontSize{Val=Localization.StringTable.GetTitleFontSize()}),
                context.Sketch.Title));
        }
        if (title.ParagraphProperties is null) title.ParagraphProperties = new ParagraphProperties();
        // An inline title stays with the image below it. A page-sized sketch starts on a new page
        // instead.
        if (context.Sketch.Inline)
        {
            title.ParagraphProperties.KeepNext = new KeepNext();
            title.ParagraphProperties.PageBreakBefore = null;
            title.ParagraphProperties.SpacingBetweenLines ??= new SpacingBetweenLines();
            title.ParagraphProperties.SpacingBetweenLines.Before = Localization.StringTable.GetTitleSpacingBefore();
        }
        else
            title.ParagraphProperties.PageBreakBefore = new PageBreakBefore();
        var image = new Paragraph(
            new ParagraphProperties(
                new SpacingBetweenLines { Before = Localization.StringTable.GetSketchSpacing(), After = Localization.StringTable.GetSketchSpacing() },
                new Justification
                { Val = JustificationValues.Center }),
            new Run(drawing));
        // Both inserts go directly after the anchor: the image first, then the title, giving
        // anchor, title, image.
        if (context.Sketch.Inline && FindSketchAnchor(body, context.Sketch) is { } anchor)
        {
            anchor.InsertAfterSelf(image);
            anchor.InsertAfterSelf(title);
        }
        else
        {
            InsertBeforeOrAppend(body, finalSection, title);
            InsertBeforeOrAppend(body, finalSection, image);
        }
    }

    /// <summary>
    /// A body-level paragraph containing AfterText, normalized and compared without regard to case,
    /// is preferred, and the last such match wins. Otherwise, or when nothing matches, the last
    /// table accepted by the matcher is returned.
    /// </summary>
    private static OpenXmlElement? FindSketchAnchor(Body body, DocxSketch sketch)
    {
        var matcher = new AnchorTableMatcher
        {
            Sketch = sketch
        };
        if (matcher.Sketch.AfterText is { Length: > 0 } afterText)
        {
            var expected = new
            {
                ExpectedText = NormalizeText(afterText)
            };
            if (body.Elements<Paragraph>().LastOrDefault(
                    p => NormalizeText(p.InnerText).Contains(expected.ExpectedText, StringComparison.OrdinalIgnoreCase))
                is { } p) return p;
        }

        return body.Elements<Table>().LastOrDefault(matcher.ContainsAnchorText);
    }

    private static void InsertBeforeOrAppend(Body body, OpenXmlElement? before, OpenXmlElement element)
    {
        if (before is not null) before.InsertBeforeSelf(element);
        else body.Append(element);
    }

    /// <summary>
    /// The bitmap is sized from w and h multiplied by the scale and rounded up. The canvas is
    /// scaled by the same factor, so the sketch draws in w by h units.
    /// </summary>
    public static byte[] SketchPng(DocxSketch sketch, float w, float h)
    {
        // Dividing 150 by 36 gives 300 pixels for every 72 units, so a width of 300 renders 1250
        // pixels wide.
        const float scale = 150 / 36f;
        using var bitmap = new SKBitmap((int)Math.Ceiling(w * scale), (int)Math.Ceiling(h * scale));
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            canvas.Scale(scale);
            sketch.Draw(canvas, new SKRect(0, 0, w, h));
        }

        using var encoded = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return encoded.ToArray();
    }
}
