/*
 * Fills a Word document's text from rendered content using the Open XML SDK. Brace markers are
 * replaced with runs built by MakeRuns, from running values in ReplaceRunTokens or brand values in
 * ReplaceTextTokens. ReplaceTextTokens also fixes the data-protection text once per
 * DocumentContext and then has AddLgpdNotices overwrite every paragraph holding the clause,
 * optionally inside numbered bookmarks. The context carries the shared state: mark and bookmark
 * counters, the name-to-id map, the notice text and id, and the footers that got the notice.
 * CloneFooterForTitlePage then copies one of those footers into a new first-page footer part.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System.Text.RegularExpressions;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace JalteTia.Assistant.Engineering;

public static partial class DocxFill
{
    // Drops the paragraph's bookmarks and the section properties held in its paragraph properties.
    private static void StripBookmarksAndSections(W.Paragraph paragraph)
    {
        // The matches are collected with ToList first, because removing elements while enumerating
        // Descendants would change the sequence being walked.
        foreach (OpenXmlElement item in paragraph.Descendants<W.BookmarkStart>().Cast<OpenXmlElement>().Concat(paragraph.Descendants<BookmarkEnd>()).ToList()) item.Remove();
        ((W.ParagraphProperties?)paragraph.ParagraphProperties)?.GetFirstChild<W.SectionProperties>()?.Remove();
    }

    /// <summary>
    /// Returns a new empty paragraph carrying a deep copy of the source's paragraph properties. The
    /// copied section properties are removed so the copy does not also end a section.
    /// </summary>
    private static W.Paragraph CopyParagraphProperties(W.Paragraph paragraph)
    {
        W.Paragraph result = new W.Paragraph();
        W.ParagraphProperties? pPr = paragraph.ParagraphProperties;
        if (pPr != null)
        {
            result.Append(pPr.CloneNode(true));
            result.ParagraphProperties!.GetFirstChild<W.SectionProperties>()?.Remove();
        }
        return result;
    }

    /// <summary>Sets <c>w:jc val="both"</c>, overriding any other alignment the paragraph had.</summary>
    private static void JustifyBoth(W.ParagraphProperties properties)
    {
        W.Justification? justification = properties.Justification;
        if (justification != null) justification.Val = W.JustificationValues.Both;
        else properties.Justification = new W.Justification { Val = W.JustificationValues.Both };
    }

    /// <summary>Places the built runs before the original run: wrapped in a fresh bookmark pair when
    /// the content asks for marks and an id is given (the bookmark name is recorded in the map against
    /// that id), else inserted bare.</summary>
    private static void InsertBookmarkedRuns(DocumentContext ctx, W.Run run, List<W.Run> runs, string? id)
    {
        // The bookmark name comes from NextMark and the id from a separate NextBookmark counter.
        // With NextMark at 4 and NextBookmark at 9, the name is "C_5", the id is "10", and
        // Map["C_5"] gets the content id.
        BookmarkStart? bookmark = null;
        if (id != null && ctx.Content.Marks)
        {
            string name = "C_" + (++ctx.NextMark).ToString(System.Globalization.CultureInfo.InvariantCulture);
            ctx.Map[name] = id;
            string num = (++ctx.NextBookmark).ToString(System.Globalization.CultureInfo.InvariantCulture);
            bookmark = new BookmarkStart { Name = name, Id = num };
            run.InsertBeforeSelf(bookmark);
            foreach (W.Run r in runs) run.InsertBeforeSelf(r);
            run.InsertBeforeSelf(new BookmarkEnd { Id = num });
            return;
        }
        foreach (W.Run r in runs) run.InsertBeforeSelf(r);
    }

    /// <summary>Builds runs from the rendered text pieces: bold and italic pieces turn Bold/Italic on
    /// when the cloned prototype properties lack them, and every line after the first of a piece
    /// starts a new run with a <c>&lt;w:br/&gt;</c>.</summary>
    public static List<W.Run> MakeRuns(W.RunProperties? proto, string text)
    {
        // Each piece from DocRender.Runs becomes one run per line. For a plain piece "a\nb" this
        // gives a run with text "a", then a run holding a break followed by "b". An empty line
        // still yields a run, with only the break if it is not the first line.
        List<W.Run> list = new List<W.Run>();
        foreach ((string, bool Bold, bool Italic) item4 in DocRender.Runs(text))
        {
            string part = item4.Item1;
            bool bold = item4.Bold;
            bool italic = item4.Italic;
            string[] array = part.Split('\n');
            for (int i = 0; i < array.Length; i++)
            {
                W.Run run = new W.Run();
                W.RunProperties runProperties = (W.RunProperties?)proto?.CloneNode(true) ?? new W.RunProperties();
                // Bold is added only when the prototype has no Bold element at all, so an explicit
                // Bold in the prototype, even one switched off, is kept as it is. The
                // complex-script flag is set together with it.
                if (bold && runProperties.Bold == null)
                {
                    runProperties.Bold = new W.Bold();
                    runProperties.BoldComplexScript = new W.BoldComplexScript();
                }
                if (italic && runProperties.Italic == null)
                {
                    runProperties.Italic = new W.Italic();
                    runProperties.ItalicComplexScript = new W.ItalicComplexScript();
                }
                // Empty run properties are left out rather than written as a bare rPr.
                if (runProperties.HasChildren) run.Append(runProperties);
                if (i > 0) run.Append(new W.Break());
                if (array[i].Length > 0)
                {
                    // Preserve keeps leading and trailing spaces of the piece from being collapsed
                    // by Word.
                    run.Append(new W.Text(array[i]) { Space = SpaceProcessingModeValues.Preserve });
                }
                list.Add(run);
            }
        }
        return list;
    }

    /// <summary>Replaces every marker whose key has a running value with runs built from that value,
    /// keeping the marker run's properties.</summary>
    private static void ReplaceRunTokens(DocumentContext ctx, OpenXmlElement root)
    {
        var known = ctx.Content.Running;
        // With no running values there is nothing to match, so the paragraph scan is skipped.
        if (known.Count == 0) return;

        foreach (W.Paragraph item in root.Descendants<W.Paragraph>().ToList())
        {
            // Matches are found on the paragraph's joined text, so a marker split across several
            // runs is still found. Only markers whose key is in the running values are kept.
            List<Match> list = BracePlaceholderRegex().Matches(TextOf(item)).Cast<Match>().Where(x => known.ContainsKey(x.Groups[1].Value)).ToList();
            // Working from the last match backwards keeps the character offsets of earlier matches
            // valid while later ones are rewritten.
            foreach (Match item2 in list.Reverse<Match>())
            {
                // The run returned for the match's character range is used both as the insertion
                // anchor and as the source of the properties. It is removed once the new runs sit
                // before it.
                W.Run run = CreateReplacementRun(item, item2.Index, item2.Index + item2.Length, item2.Value);
                foreach (W.Run newChild in MakeRuns(run.RunProperties, known[item2.Groups[1].Value]))
                {
                    run.InsertBeforeSelf(newChild);
                }
                run.Remove();
            }
        }
    }

    private static void ReplaceTextTokens(DocumentContext ctx, OpenXmlElement root)
    {
        // The data-protection text comes from the served value when there is one, else from the brand.
        // Brand markers are then replaced; paragraphs left empty or ending in a colon are dropped.
        var brand = ctx.Content.Brand;
        // The notice text is resolved only once per context, so later roots such as headers and
        // footers reuse the same text and id.
        if (ctx.LgpdText == null)
        {
            // A served value for the data-protection marker wins; its first block gives the text
            // and id. Without one, the brand text is used with no id, and InsertBookmarkedRuns
            // then adds no bookmark.
            DocxBlock? docxBlock = ctx.Content.Value(new DocxMarker(DocxFile.LgpdKind, true, false))?.Blocks?.FirstOrDefault();
            DocxBlock docxBlock2 = docxBlock ?? new DocxBlock(brand.LgpdText, null);
            ctx.LgpdText = docxBlock2.Text;
            ctx.LgpdId = docxBlock2.Id;
        }
        // This must follow the resolution above, because AddLgpdNotices dereferences ctx.LgpdText.
        AddLgpdNotices(ctx, root, brand.Lgpd != null);
        IEnumerable<W.Paragraph> first = FindParagraphs(root);
        // Text-box paragraphs are gathered separately and scanned in the same way as the root's
        // own paragraphs.
        IEnumerable<W.Paragraph> second = root.Descendants<W.TextBoxContent>().SelectMany<W.TextBoxContent, W.Paragraph>(FindParagraphs);
        List<W.Paragraph> source = first.Concat(second)
            .ToList();
        foreach (W.Paragraph item in source.ToList())
        {
            string text = TextOf(item);
            List<Match> list = BracePlaceholderRegex().Matches(text).Cast<Match>().Where(x => brand.Marker(x.Groups[1].Value) != null).ToList();
            // Paragraphs without a brand marker are skipped before the cleanup below, so only
            // paragraphs that held a marker can be emptied or dropped.
            if (list.Count == 0) continue;
            foreach (Match item2 in list.Reverse<Match>())
            {
                W.Run run = CreateReplacementRun(item, item2.Index, item2.Index + item2.Length, item2.Value);
                string replacement = brand.Marker(item2.Groups[1].Value)!;
                foreach (W.Run newChild in MakeRuns(run.RunProperties, replacement))
                {
                    run.InsertBeforeSelf(newChild);
                }
                run.Remove();
            }
            string paraText = TextOf(item).Trim();
            // A paragraph is dropped when its marker rendered to nothing or left only a label, for
            // example "Phone:" with an empty value. Paragraphs holding a drawing are kept, and so
            // are those carrying section properties, since removing those would merge their
            // section into the next.
            if ((paraText.Length == 0 || paraText.EndsWith(':')) && !item.Descendants<Drawing>().Any() && item.ParagraphProperties?.GetFirstChild<SectionProperties>() == null)
            {
                if (root is W.Header)
                {
                    // In a header the paragraph stays; only its content goes.
                    foreach (OpenXmlElement item3 in item.Elements().Where(e => e is not ParagraphProperties).ToList()) item3.Remove();
                }
                else
                {
                    item.Remove();
                }
            }
        }
        // A final pass over the elements the filter selects replaces any marker still present in
        // their inner text. Markers the brand does not know are written back unchanged.
        foreach (OpenXmlElement item4 in root.Descendants().Where(DelegateCache.ElementNamespaceFilter ?? (DelegateCache.ElementNamespaceFilter = DelegateCache.Instance.IsNamedElementInNamespace)).ToList())
        {
            string text2 = BracePlaceholderRegex().Replace(item4.InnerText, x => brand.Marker(x.Groups[1].Value) ?? x.Value);
            if (!(text2 == item4.InnerText))
            {
                OpenXmlElement? openXmlElement = item4;
                Text? text3 = openXmlElement as W.Text;
                if (text3 != null)
                {
                    text3.Text = text2;
                    continue;
                }
                // Elements other than Text get the new string as escaped inner XML, so characters
                // such as '<' or '&' stay literal text.
                item4.InnerXml = System.Security.SecurityElement.Escape(text2);
            }
        }
    }

    /// <summary>Every paragraph holding the data-protection clause (or, when <paramref name="n"/> is set,
    /// one of its translations) loses its runs and receives the data-protection text, built on the
    /// first run properties found with bold removed. Footers touched this way are recorded.</summary>
    private static void AddLgpdNotices(DocumentContext ctx, OpenXmlElement root, bool brandLgpd)
    {
        // The scan covers the root's paragraphs plus those inside text boxes, matching the set
        // ReplaceTextTokens uses.
        foreach (W.Paragraph item in FindParagraphs(root).Concat(root.Descendants<W.TextBoxContent>().SelectMany<W.TextBoxContent, W.Paragraph>(FindParagraphs)).ToList())
        {
            string text = TextOf(item);
            // The main clause always qualifies. The French and Spanish clauses count only when the
            // brand defines its own data-protection setting.
            if (!text.Contains(DocxFile.LgpdClause, StringComparison.Ordinal) && (!brandLgpd || (!text.Contains(DocxFile.LgpdClauseFrench, StringComparison.Ordinal) && !text.Contains(DocxFile.LgpdClauseSpanish, StringComparison.Ordinal)))) continue;
            // The first non-null run properties in the paragraph are cloned as the style for the
            // notice, with bold removed so the notice is never bold. When no run has properties,
            // the notice runs carry only what MakeRuns adds.
            RunProperties? runProperties = (RunProperties?)GetTextSegments(item).Select(x => x.run.RunProperties).FirstOrDefault(x => x != null)?.CloneNode(true);
            if (runProperties != null)
            {
                runProperties.Bold = null;
                runProperties.BoldComplexScript = null;
            }
            W.Run run = new W.Run();
            // All existing runs are swapped for one empty placeholder run. The notice runs,
            // bookmarked when there is an id, go in before it, and the placeholder is then
            // removed.
            ReplaceRuns(item, new SingleItemList<W.Run>(run));
            InsertBookmarkedRuns(ctx, run, MakeRuns(runProperties, ctx.LgpdText!), ctx.LgpdId);
            run.Remove();
            if (root is Footer item2) ctx.LgpdFooters.Add(item2);
        }
    }

    /// <summary>
    /// Runs only when the first section properties in the body ask for a distinct title page but
    /// have no first-page footer reference. It also needs a footer part that passes HasLgpdFooter.
    /// </summary>
    private static void CloneFooterForTitlePage(DocumentContext ctx, Body body)
    {
        FooterCloner cloner = new FooterCloner();
        cloner.HolderContent = ctx;
        SectionProperties? sectionProperties = body.Descendants<SectionProperties>().FirstOrDefault();
        if (sectionProperties?.GetFirstChild<W.TitlePage>() == null || sectionProperties.Elements<FooterReference>().Any(r => r.Type?.Value == HeaderFooterValues.First)) return;
        cloner.CurrentFooter = cloner.HolderContent.Main.FooterParts.FirstOrDefault(cloner.HasLgpdFooter);
        if (cloner.CurrentFooter == null) return;
        SectionProperties? footerSection = body.Descendants<SectionProperties>().FirstOrDefault(cloner.HasLgpdFooterReference);
        // Saving writes the in-memory footer, including the inserted notice, to the part stream
        // before its bytes are copied.
        cloner.CurrentFooter.Footer.Save();
        FooterPart footerPart = cloner.HolderContent.Main.AddNewPart<FooterPart>();
        using (Stream stream = cloner.CurrentFooter.GetStream()) footerPart.FeedData(stream);
        // Child parts are re-added under their original relationship ids, so r:id references in
        // the copied XML still resolve.
        foreach (IdPartPair part in cloner.CurrentFooter.Parts)
        {
            footerPart.AddPart(part.OpenXmlPart, part.RelationshipId);
        }
        foreach (ExternalRelationship externalRelationship in cloner.CurrentFooter.ExternalRelationships)
        {
            footerPart.AddExternalRelationship(externalRelationship.RelationshipType, externalRelationship.Uri, externalRelationship.Id);
        }
        // The margin differences between the section using the copied footer and the first section
        // shift the copy's indents. With a left margin of 1440 there and 1134 here, num is 306,
        // and a Left indent of "0" becomes "306". The right side works the same way through num2.
        int num = GetPageMargin(footerSection, true) - GetPageMargin(sectionProperties, true);
        int num2 = GetPageMargin(footerSection, false) - GetPageMargin(sectionProperties, false);
        if (num != 0 || num2 != 0)
        {
            foreach (W.Paragraph item in footerPart.Footer.Descendants<W.Paragraph>().Where(DelegateCache.PlainBodyParagraphFilter ?? (DelegateCache.PlainBodyParagraphFilter = DelegateCache.Instance.IsPlainBodyParagraph)))
            {
                ParagraphProperties paragraphProperties = item.ParagraphProperties ?? (item.ParagraphProperties = new ParagraphProperties());
                Indentation indentation = paragraphProperties.Indentation ?? (paragraphProperties.Indentation = new Indentation());
                indentation.Left = (ParseIntOrZero(indentation.Left?.Value) + num).ToString(System.Globalization.CultureInfo.InvariantCulture);
                indentation.Right = (ParseIntOrZero(indentation.Right?.Value) + num2).ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            footerPart.Footer.Save();
        }
        FooterReference footerReference = new FooterReference
        {
            Type = HeaderFooterValues.First,
            Id = cloner.HolderContent.Main.GetIdOfPart(footerPart)
        };
        // The new reference goes after the last footer reference, or else after the last header
        // reference, or else first in the section properties.
        OpenXmlElement? openXmlElement = (OpenXmlElement?)sectionProperties.Elements<FooterReference>().LastOrDefault() ?? sectionProperties.Elements<HeaderReference>().LastOrDefault();
        if (openXmlElement != null) openXmlElement.InsertAfterSelf(footerReference);
        else sectionProperties.PrependChild(footerReference);
    }

    private static int ParseIntOrZero(string? text)
    {
        // Null, empty or non-numeric text gives 0, so a missing indent counts as zero; "-120"
        // parses to -120.
        if (!int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int result)) return 0;
        return result;
    }

    private static byte[] ReadPartBytes(OpenXmlPart part)
    {
        using Stream stream = part.GetStream(FileMode.Open, FileAccess.Read);
        using MemoryStream memoryStream = new MemoryStream();
        stream.CopyTo(memoryStream);
        return memoryStream.ToArray();
    }

    private static string ComputeSha256Hex(byte[] bytes)
    {
        // Gives the uppercase hex form of the 32-byte SHA-256 digest, which is 64 characters.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
    }
}
