using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using SkiaSharp;

namespace JalteTia.Assistant.Engineering;

public static partial class DocxFill
{
    private static void ForceContinuousSection(SectionProperties section)
    {
        var m = section.GetFirstChild<SectionType>();
        // A section that is already continuous is left as it is.
        if (m?.Val?.Value == SectionMarkValues.Continuous) return;
        m?.Remove();
        // SectionType goes before PageSize, or before PageMargin if there is no PageSize, to keep
        // the schema's element order. It is appended only when neither exists.
        var n = (OpenXmlElement?)section.GetFirstChild<PageSize>() ?? section.GetFirstChild<PageMargin>();
        var o = new SectionType { Val = SectionMarkValues.Continuous };
        if (n is null) section.Append(o);
        else n.InsertBeforeSelf(o);
    }

    private static void ApplySectionBreak(Body body)
    {
        var m = new
        {
            TargetSectionProperties = body.Elements<SectionProperties>().LastOrDefault()
        };
        var n = body.Elements<Paragraph>().LastOrDefault(p => p.ParagraphProperties?.GetFirstChild<SectionProperties>() != null);
        if (m.TargetSectionProperties is null
            || n?.ParagraphProperties?.GetFirstChild<SectionProperties>() is not { } o) return;

        var p = m.TargetSectionProperties.GetFirstChild<PageSize>();
        var q = o.GetFirstChild<PageSize>();
        // Sections are joined only when width, height and orientation all match. A continuous
        // break between different page setups would change the page layout.
        if (p?.Width?.Value != q?.Width?.Value
            || p?.Height?.Value != q?.Height?.Value
            || p?.Orient?.Value != q?.Orient?.Value)
            return;
        // These are the body elements between the last paragraph-level section break and the
        // body's final SectionProperties.
        var r = n.ElementsAfter().TakeWhile(c => c != m.TargetSectionProperties).ToList();
        // Nothing is joined unless that tail holds a placeholder paragraph.
        if (!r
            .SelectMany(e => e is Paragraph q ? Enumerable.Repeat(q, 1) : e.Descendants<Paragraph>()).Any(DelegateCache.Instance.ParagraphIsPlaceholder))
        {
            return;
        }

        ForceContinuousSection(m.TargetSectionProperties);
        var s = r
            .SelectMany(e => e is Paragraph q ? Enumerable.Repeat(q, 1) : e.Descendants<Paragraph>()).ToList();
        // KeepNext goes on every paragraph but the last. This chains the block together without
        // tying it to whatever follows.
        foreach (var t in s.SkipLast(1))
        {
            t.ParagraphProperties ??= new ParagraphProperties();
            t.ParagraphProperties.KeepNext ??= new();
        }
    }

    private static (float W, float H) GetSectionSizeFor(Body body, OpenXmlElement element)
    {
        // Section properties apply to the content before them. The first one found at or after the
        // body-level ancestor therefore governs element.
        var h = element.Ancestors().FirstOrDefault(a => a.Parent is Body) ?? element;
        var g = h.Parent is Body
            ? new[] { h }.Concat(h.ElementsAfter()).Select(e => e as SectionProperties ?? e.Descendants<SectionProperties>().FirstOrDefault()).FirstOrDefault(y => y is not null)
            : null;
        return GetUsableArea(body, g);
    }

    private static (float W, float H) GetUsableArea(Body body, SectionProperties? section = null)
    {
        var q = section ?? body.Elements<SectionProperties>().LastOrDefault()
            ?? body.Descendants<SectionProperties>().LastOrDefault();
        var p = q?.GetFirstChild<PageSize>();
        var m = q?.GetFirstChild<PageMargin>();
        var w = MmToSealUnits((double?)p?.Width?.Value ?? 11906);
        var l = w - MmToSealUnits((double?)m?.Left?.Value ?? 1134) - MmToSealUnits((double?)m?.Right?.Value ?? 1134);
        var h = MmToSealUnits((double?)p?.Height?.Value ?? 16838);
        // Top and bottom margins are treated as no smaller than FitTableWideSize and
        // FitTableNarrowSize.
        var u = h - Math.Max(FitTableWideSize, MmToSealUnits((double?)m?.Top?.Value ?? 1134))
            - Math.Max(FitTableNarrowSize, MmToSealUnits((double?)m?.Bottom?.Value ?? 1134));
        return (l, u);
    }

    private static void InsertSketch(DocumentContext ctx, Body body, DocxSketch sketch)
    {
        var o = new SketchContext
        {
            Sketch = sketch
        };
        var paragraphs = FindParagraphs(body);
        var runs = paragraphs.SelectMany(DelegateCache.Instance.RunsOfParagraph)
            ;
        var sentinelRuns = runs.Where(DelegateCache.Instance.RunTextEqualsSentinel);
        var p = sentinelRuns.FirstOrDefault()
            ;
        var area = GetUsableArea(body);
        var q = area.W;
        var r = area.H;
        var s = q;
        // An inline sketch is the width times the ratio, capped at the height minus 60. For
        // example, 450 wide at a 0.6 ratio gives 270. A full-page sketch gets the height minus 48,
        // but never less than 120.
        var t = o.Sketch.Inline
            ? Math.Min(r - 60f, q * (o.Sketch.HeightRatio > 0 ? (float)o.Sketch.HeightRatio : DefaultHeightRatio))
            : Math.Max(120f, r - 48f);
        if (o.Sketch.Aspect > 0)
        {
            var aspect = (float)o.Sketch.Aspect;
            // Shrinks one side to keep the aspect ratio. For example, 450 by 600 at an aspect of
            // 1.5 gives 450 / 600 = 0.75, so the height becomes 450 / 1.5 = 300.
            if (s / t > aspect) s = t * aspect;
            else t = s / aspect;
        }

        var u = SketchPng(o.Sketch, s, t)
            ;
        // 25.4 * 36000 is 914400 units per inch, so dividing by 72 first treats s and t as points:
        // 72 points become 914400 units, one inch.
        var v = CreateInlineImage(ctx, ctx.Main, u, (long)(s / 72f * 25.4 * EmuPerMm), (long)(t / 72f * 25.4 * EmuPerMm),
                Localization.StringTable.GetSketchImageName())
            ;
        // If a sentinel run exists, only the first one found is replaced and no title is added.
        if (p is not null)
        {
            // Only the Text children are removed, so the run keeps its formatting.
            p.RemoveAllChildren<Text>();
            p.Append(v);
            return;
        }

        var w = body.Elements<SectionProperties>().LastOrDefault();
        var x = FindParagraphs(body).FirstOrDefault(o.MatchesTitle);
        Paragraph y;
        if (x is not null)
        {
            y = (Paragraph)x.CloneNode(true);
            // The clone would otherwise duplicate bookmarks and carry a section break along with
            // it.
            StripBookmarksAndSections(y);
            var textRuns = y.Elements<Run>().Where(r => r.Elements<Text>().Any())
                .ToList();
            var titleProperties = textRuns.FirstOrDefault()
                ?.RunProperties;
            // The first text run's formatting is kept before all runs are removed.
            foreach (var run in y.Elements<Run>().ToList()) run.Remove();
            y.Append(MakeRuns(titleProperties, o.Sketch.Title));
        }
        else
        {
            y = new Paragraph(
                new ParagraphProperties(new Justification
                { Val = JustificationValues.Center }));
            y.Append(MakeRuns(new RunProperties(new RunFonts
                    { Ascii = Localization.StringTable.GetTitleFontName(), HighAnsi = Localization.StringTable.GetTitleFontName(), ComplexScript = Localization.StringTable.GetTitleFontName()
                    },
                    new Bold(), new FontSize{Val=Localization.StringTable.GetTitleFontSize()}),
                o.Sketch.Title));
        }
        if (y.ParagraphProperties is null) y.ParagraphProperties = new ParagraphProperties();
        if (o.Sketch.Inline)
        {
            // KeepNext holds the title on the same page as the image below it.
            y.ParagraphProperties.KeepNext = new KeepNext();
            y.ParagraphProperties.PageBreakBefore = null;
            y.ParagraphProperties.SpacingBetweenLines ??= new SpacingBetweenLines();
            y.ParagraphProperties.SpacingBetweenLines.Before = Localization.StringTable.GetTitleSpacingBefore();
        }
        else
            y.ParagraphProperties.PageBreakBefore = new PageBreakBefore();
        var z2 = new Paragraph(
            new ParagraphProperties(
                new SpacingBetweenLines { Before = Localization.StringTable.GetSketchSpacing(), After = Localization.StringTable.GetSketchSpacing() },
                new Justification
                { Val = JustificationValues.Center }),
            new Run(v));
        if (o.Sketch.Inline && FindSketchAnchor(body, o.Sketch) is { } anchor)
        {
            // Both inserts go directly after the anchor, so the image is inserted first. The
            // result is anchor, then title, then image.
            anchor.InsertAfterSelf(z2);
            anchor.InsertAfterSelf(y);
        }
        else
        {
            // Without an anchor, the title and image are placed before the final section
            // properties, or appended if there are none.
            var j = w;
            InsertBeforeOrAppend(body, j, y);
            InsertBeforeOrAppend(body, j, z2);
        }
    }

    private static OpenXmlElement? FindSketchAnchor(Body body, DocxSketch sketch)
    {
        var n = new AnchorTableMatcher
        {
            Sketch = sketch
        };
        if (n.Sketch.AfterText is { Length: > 0 } o)
        {
            var k = new
            {
                ExpectedText = NormalizeText(o)
            };
            // The last matching paragraph wins. The match ignores case, and both sides are
            // normalized first. If no paragraph matches, the last table with the anchor text is
            // used.
            if (body.Elements<Paragraph>().LastOrDefault(
                    p => NormalizeText(p.InnerText).Contains(k.ExpectedText, StringComparison.OrdinalIgnoreCase))
                is { } p) return p;
        }

        return body.Elements<Table>().LastOrDefault(n.ContainsAnchorText);
    }

    private static void InsertBeforeOrAppend(Body body, OpenXmlElement? before, OpenXmlElement element)
    {
        if (before is not null) before.InsertBeforeSelf(element);
        else body.Append(element);
    }

    public static byte[] SketchPng(DocxSketch sketch, float w, float h)
    {
        // 150/36 pixels per unit means 72 units become 300 pixels. The canvas is scaled by the
        // same factor so Draw works in the caller's w and h.
        const float s = 150 / 36f;
        // Ceiling keeps the bitmap from cutting off the last partial pixel row or column.
        using var l = new SKBitmap((int)Math.Ceiling(w * s), (int)Math.Ceiling(h * s));
        using (var m = new SKCanvas(l))
        {
            m.Clear(SKColors.White);
            m.Scale(s);
            sketch.Draw(m, new SKRect(0, 0, w, h));
        }

        using var n = l.Encode(SKEncodedImageFormat.Png, 100);
        return n.ToArray();
    }
}
