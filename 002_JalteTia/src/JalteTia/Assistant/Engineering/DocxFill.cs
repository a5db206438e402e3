/*
 * Fills a Word template in memory with the Open XML SDK, keeping each token's run formatting while
 * its text changes. Fill copies the bytes into a stream and first runs Upgrade. Upgrade turns
 * paragraphs in the body, headers and footers whose whole normalized text matches a cached pair
 * into one bracketed token run. Fill then replaces tokens, fills body placeholders, appends rows,
 * signatures and a sketch, and saves the document and every header and footer. Placeholders are
 * found as character offsets in the paragraph's concatenated text, then split out of their runs by
 * SplitParagraphAt and SplitRunAt and merged into one run. Keys left without a value are collected
 * in an ordinal dictionary that is returned with the bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Localization;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// Preenche um DOCX modelo mesclando os campos do conteudo e preservando a formatacao original:
/// cada {token} e substituido dentro do seu run, entao rotulo, negrito, italico, fonte e tamanho
/// ficam intactos; so o texto do token muda. Corpo, cabecalho e rodape.
/// </summary>
public static partial class DocxFill
{
    /// <summary>
    /// English Metric Units per millimetre: 914400 per inch divided by 25.4 gives 36000, so a 64 mm
    /// width is 2,304,000 EMU.
    /// </summary>
    public const long EmuPerMm = 36000;
    /// <summary>
    /// Main WordprocessingML namespace URI.
    /// </summary>
    private const string WordprocessingNamespace = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    private const int TableColumnCount = 6;

    public const double SealHeightMm = 20.0;

    public const double SealWidthMm = 64.0;

    public const string GeneralMarker = "descricao_geral";

    public const string NoteMarker = "nota_coordenadas";

    public const string LgpdMarker = "texto_lgpd";

    public const float FitTableSize = 8.5f;

    private const float FitTableWideSize = 92f;

    private const float FitTableNarrowSize = 84f;

    private const float DefaultHeightRatio = 0.62f;

    /// <summary>
    /// Group 1 is the key: 1 to 60 characters with no brace, CR or LF. In "{{a}}" only the inner
    /// "{a}" matches, with key "a".
    /// </summary>
    [GeneratedRegex("\\{([^{}\\r\\n]{1,60})\\}")]
    private static partial Regex BracePlaceholderRegex();

    /// <summary>
    /// Matches a line of at least eight underscores, with optional whitespace around it.
    /// </summary>
    [GeneratedRegex("^\\s*_{8,}\\s*$")]
    private static partial Regex BlankRuleRegex();

    /// <summary>
    /// Applies a table-driven regex replacement and trims the result; Upgrade compares this key,
    /// and an empty result skips the paragraph.
    /// </summary>
    private static string NormalizeText(string text)
    {
        return Regex.Replace(text, StringTable.GetString29(), StringTable.GetString170()).Trim();
    }

    /// <summary>
    /// Works on a copy, so the caller's array is never written. AutoSave is off, so only the roots
    /// that Upgrade reports are saved. The original array comes back unchanged when there is no
    /// main part or nothing matched.
    /// </summary>
    public static byte[] Upgrade(byte[] template)
    {
        using MemoryStream memoryStream = new MemoryStream();
        memoryStream.Write(template, 0, template.Length);
        memoryStream.Position = 0L;
        MemoryStream document = memoryStream;
        bool isEditable = true;
        OpenSettings settings = new OpenSettings();
        settings.AutoSave = false;
        using (WordprocessingDocument wordprocessingDocument = WordprocessingDocument.Open(document, isEditable, settings))
        {
            // Returning here disposes the package without saving anything.
            if (wordprocessingDocument.MainDocumentPart is not MainDocumentPart main) return template;
            List<OpenXmlPartRootElement> source = Upgrade(main);
            if (source == null || source.Count == 0) return template;
            foreach (OpenXmlPartRootElement root in source)
            {
                root.Save();
            }
        }
        // ToArray runs after the package is disposed, so its writes are already in the stream.
        return memoryStream.ToArray();
    }

    /// <summary>
    /// For each paragraph outside text boxes in the document, headers and footers, the normalized
    /// text is looked up in the pair table. A match replaces the paragraph's direct non-drawing
    /// runs with one run holding the pair's word between two table strings. Each changed root is
    /// listed once so the caller can save just those; Fill ignores the list because it saves every
    /// part itself.
    /// </summary>
    public static List<OpenXmlPartRootElement> Upgrade(MainDocumentPart main)
    {
        List<OpenXmlPartRootElement> roots = new List<OpenXmlPartRootElement>();
        foreach (OpenXmlPartRootElement root in GetRootElements(main))
        {
            foreach (Paragraph par in FindParagraphs(root))
            {
                MarkerLookup lookup = new MarkerLookup();
                lookup.TargetKey = NormalizeText(TextOf(par));
                if (lookup.TargetKey.Length != 0)
                {
                    string palavra = PairTableCache.Value.FirstOrDefault(lookup.MatchesKey).Item2;
                    // A null word means no pair matched this paragraph, and it is left as is.
                    if (palavra != null)
                    {
                        // Properties are cloned from the run of the first text segment so they
                        // outlive that run's removal. Bold is cleared, so the new run is never
                        // bold even if the matched label was.
                        RunProperties props = (RunProperties)GetTextSegments(par).Select(x => x.run.RunProperties).FirstOrDefault()?.CloneNode(true);
                        if (props != null)
                        {
                            props.Bold = null;
                            props.BoldComplexScript = null;
                        }
                        Run run1 = new Run();
                        if (props != null) ((OpenXmlElement)run1).Append(new OpenXmlElement[1] { (OpenXmlElement)props });
                        Run newRun = run1;
                        OpenXmlElement[] openXmlElementArray = new OpenXmlElement[1];
                        OpenXmlElement[] openXmlElementArray1 = openXmlElementArray;
                        int index = 0;
                        // Preserve stops leading or trailing spaces in the wrapped word from being
                        // dropped.
                        Text text = new Text(StringTable.arQ() + palavra + StringTable.arR());
                        text.Space = (EnumValue<SpaceProcessingModeValues>)SpaceProcessingModeValues.Preserve;
                        openXmlElementArray1[index] = (OpenXmlElement)text;
                        ((OpenXmlElement)newRun).Append(openXmlElementArray);
                        ReplaceRuns(par, (IReadOnlyList<Run>)new SingleItemList<Run>(run1));
                        // The Contains check keeps a root listed once even when several of its
                        // paragraphs change.
                        if (!roots.Contains(root)) roots.Add(root);
                    }
                }
            }
        }
        return roots;
    }

    /// <summary>
    /// Order is document, then headers, then footers; OfType drops null roots.
    /// </summary>
    private static IEnumerable<OpenXmlPartRootElement> GetRootElements(MainDocumentPart main)
    {
        return ((IEnumerable<OpenXmlPartRootElement>)new OpenXmlPartRootElement[1]
        {
            (OpenXmlPartRootElement) main.Document
        }).Concat<OpenXmlPartRootElement>(main.HeaderParts.Select<HeaderPart, OpenXmlPartRootElement>((Func<HeaderPart, OpenXmlPartRootElement>)(p => (OpenXmlPartRootElement)p.Header))).Concat<OpenXmlPartRootElement>(main.FooterParts.Select<FooterPart, OpenXmlPartRootElement>((Func<FooterPart, OpenXmlPartRootElement>)(p => (OpenXmlPartRootElement)p.Footer))).OfType<OpenXmlPartRootElement>();
    }

    /// <summary>
    /// Proofing marks are removed first so none is left between the kept runs. Runs containing a
    /// drawing stay, so images survive. Only direct child runs are replaced; runs inside hyperlinks
    /// or other containers are not touched.
    /// </summary>
    private static void ReplaceRuns(Paragraph par, IReadOnlyList<Run> newRuns)
    {
        foreach (ProofError pe in ((OpenXmlElement)par).Elements<ProofError>().ToList<ProofError>())
            ((OpenXmlElement)pe).Remove();
        List<Run> oldRuns = ((IEnumerable<Run>)((OpenXmlElement)par).Elements<Run>()).Where<Run>((Func<Run, bool>)(r => !((OpenXmlElement)r).Descendants<DocumentFormat.OpenXml.Wordprocessing.Drawing>().Any<DocumentFormat.OpenXml.Wordprocessing.Drawing>())).ToList<Run>();
        // The anchor is the sibling before the first removed run. Inserting the new runs in
        // reverse right after it restores their order: for A, B the result is anchor, A, B.
        OpenXmlElement anchor = ((OpenXmlElement)oldRuns.FirstOrDefault<Run>())?.PreviousSibling();
        foreach (Run cur in oldRuns)
            ((OpenXmlElement)cur).Remove();
        foreach (Run item in ((IEnumerable<Run>)newRuns).Reverse<Run>())
        {
            // Without an anchor the runs go first, but after any paragraph properties, which must
            // stay the first child.
            if (anchor == null) ((OpenXmlCompositeElement)par).InsertAt<Run>(item, par.ParagraphProperties != null ? 1 : 0);
            else anchor.InsertAfterSelf<Run>(item);
        }
    }

    /// <summary>
    /// Order matters. Upgrade runs first so the paragraphs it rewrites are then treated as tokens.
    /// Blank collapsing and padding run after all rows are appended. Signatures choose between a
    /// signature table with a cloned title-page footer and a plain section break. The sketch is
    /// inserted last. Throws InvalidDataException when the main part or body is missing.
    /// </summary>
    public static DocxResult Fill(byte[] template, DocxContent c)
    {
        using (MemoryStream memoryStream = new MemoryStream())
        {
            memoryStream.Write(template, 0, template.Length);
            memoryStream.Position = 0L;
            Dictionary<string, string> unresolved = new Dictionary<string, string>((IEqualityComparer<string>)StringComparer.Ordinal);
            using (WordprocessingDocument wordprocessingDocument = WordprocessingDocument.Open((Stream)memoryStream, true))
            {
                MainDocumentPart mainDocumentPart = wordprocessingDocument.MainDocumentPart ?? throw new InvalidDataException(StringTable.BfE());
                Body body = mainDocumentPart.Document?.Body ?? throw new InvalidDataException(StringTable.Bfe());
                Upgrade(mainDocumentPart);
                DocumentContext ctx = new DocumentContext(mainDocumentPart, c, unresolved);
                // Headers and footers get both the run pass and the text pass; the body only gets
                // the text pass before FillBody.
                foreach (OpenXmlPartRootElement root in mainDocumentPart.HeaderParts.Select<HeaderPart, OpenXmlPartRootElement>((Func<HeaderPart, OpenXmlPartRootElement>)(p => (OpenXmlPartRootElement)p.Header)).Concat<OpenXmlPartRootElement>(mainDocumentPart.FooterParts.Select<FooterPart, OpenXmlPartRootElement>((Func<FooterPart, OpenXmlPartRootElement>)(p => (OpenXmlPartRootElement)p.Footer))).OfType<OpenXmlPartRootElement>())
                {
                    ReplaceRunTokens(ctx, root);
                    ReplaceTextTokens(ctx, root);
                }
                ReplaceTextTokens(ctx, (OpenXmlElement)body);
                ApplyBrandImages(ctx);
                FillBody(ctx, body);
                if (c.Rows != null) AppendBlocks(ctx, body, c.Rows);
                if (c.AfterRows.Count > 0) AppendBlocks(ctx, body, c.AfterRows);
                CollapseBlankParagraphs(body);
                PadWithSpacerParagraphs(body);
                if (c.Signatures.Count > 0)
                {
                    AppendSignatureTable(ctx, body);
                    CloneFooterForTitlePage(ctx, body);
                }
                else ApplySectionBreak(body);
                if (c.Sketch != null) InsertSketch(ctx, body, c.Sketch);
                ((OpenXmlPackage)wordprocessingDocument).PackageProperties.Title = c.Title.Length > 0 ? c.Title : ((OpenXmlPackage)wordprocessingDocument).PackageProperties.Title;
                ((OpenXmlPackage)wordprocessingDocument).PackageProperties.Creator = StringTable.GetString314();
                ((OpenXmlPackage)wordprocessingDocument).PackageProperties.LastModifiedBy = StringTable.GetString314();
                ((OpenXmlPartRootElement)mainDocumentPart.Document).Save();
                foreach (HeaderPart headerPart in mainDocumentPart.HeaderParts)
                    ((OpenXmlPartRootElement)headerPart.Header)?.Save();
                foreach (FooterPart footerPart in mainDocumentPart.FooterParts)
                    ((OpenXmlPartRootElement)footerPart.Footer)?.Save();
            }
            // The returned map holds whatever ctx recorded as unresolved during the passes above.
            return new DocxResult(memoryStream.ToArray(), (IReadOnlyDictionary<string, string>)unresolved);
        }
    }

    /// <summary>
    /// Paragraphs inside text-box content are excluded. The list is a snapshot, so callers can
    /// change the tree while they loop over it.
    /// </summary>
    private static List<Paragraph> FindParagraphs(OpenXmlElement e)
    {
        return ((IEnumerable<Paragraph>)e.Descendants<Paragraph>()).Where<Paragraph>(p => !p.Ancestors<TextBoxContent>().Any()).ToList<Paragraph>();
    }

    /// <summary>
    /// Maps each Text in runs whose nearest paragraph ancestor is p to its start offset in the
    /// paragraph text. Runs "Nome: " and "{nome}" give starts 0 and 6. Only Text elements add
    /// length, so tabs and breaks take up no offset. Any split changes runs, so callers must call
    /// this again after splitting.
    /// </summary>
    private static List<(Run run, Text text, int start)> GetTextSegments(Paragraph p)
    {
        List<(Run run, Text text, int start)> items = new List<(Run run, Text text, int start)>();
        int idx = 0;
        foreach (Run r in p.Descendants<Run>().Where(r => ReferenceEquals(r.Ancestors<Paragraph>().FirstOrDefault(), p)))
        {
            foreach (Text t in ((OpenXmlElement)r).Elements<Text>())
            {
                items.Add((r, t, idx));
                idx += t.Text.Length;
            }
        }
        return items;
    }

    /// <summary>
    /// Built from the same segments, so regex indices over this string line up with the segment
    /// starts.
    /// </summary>
    public static string TextOf(Paragraph p)
    {
        return string.Concat(GetTextSegments(p).Select<(Run run, Text text, int start), string>(x => x.text.Text));
    }

    /// <summary>
    /// Moves everything from cut characters into target, and all later siblings, into a new run
    /// with cloned properties right after run. For run "ab{x}" with cut 2, the result is "ab"
    /// followed by "{x}".
    /// </summary>
    private static void SplitRunAt(Run run, Text target, int cut)
    {
        // A cut at 0 when target is the first content after the properties, or at the end when
        // nothing follows, is already a boundary.
        if (cut <= 0 && ((OpenXmlElement)target).PreviousSibling() is null or RunProperties) return;
        if (cut >= target.Text.Length && ((OpenXmlElement)target).NextSibling() == null) return;
        Run run1 = new Run();
        RunProperties runProperties = run.RunProperties;
        if (runProperties != null) ((OpenXmlElement)run1).Append(new OpenXmlElement[1] { (OpenXmlElement)((OpenXmlElement)runProperties).CloneNode(true) });
        OpenXmlElement toMove;
        if (cut <= 0)
        {
            toMove = target;
        }
        else if (cut >= target.Text.Length)
        {
            toMove = ((OpenXmlElement)target).NextSibling();
        }
        else
        {
            Text text1 = new Text(target.Text.Substring(cut));
            text1.Space = (EnumValue<SpaceProcessingModeValues>)SpaceProcessingModeValues.Preserve;
            Text text2 = text1;
            // Both halves get Preserve because the split can leave a space at an edge.
            target.Text = target.Text.Substring(0, cut);
            target.Space = (EnumValue<SpaceProcessingModeValues>)SpaceProcessingModeValues.Preserve;
            ((OpenXmlElement)run1).Append(new OpenXmlElement[1] { (OpenXmlElement)text2 });
            toMove = null;
            foreach (OpenXmlElement after in ((IEnumerable<OpenXmlElement>)((OpenXmlElement)target).ElementsAfter()).ToList<OpenXmlElement>())
            {
                after.Remove();
                ((OpenXmlElement)run1).Append(new OpenXmlElement[1] { after });
            }
            ((OpenXmlElement)run).InsertAfterSelf<Run>(run1);
            return;
        }
        if (toMove != null)
        {
            foreach (OpenXmlElement openXmlElement in ((IEnumerable<OpenXmlElement>)((IEnumerable<OpenXmlElement>)new OpenXmlElement[1] { toMove })
                          .Concat(toMove.ElementsAfter())).ToList<OpenXmlElement>())
            {
                openXmlElement.Remove();
                ((OpenXmlElement)run1).Append(new OpenXmlElement[1] { openXmlElement });
            }
        }
        ((OpenXmlElement)run).InsertAfterSelf<Run>(run1);
    }

    /// <summary>Quebra o run que contem o caractere i do paragrafo. i em borda de run = no-op.</summary>
    private static void SplitParagraphAt(Paragraph p, int i)
    {
        foreach ((Run run, Text text, int start) item in GetTextSegments(p))
        {
            Run run = item.run;
            Text target = item.text;
            int start = item.start;
            // A split inside a segment cuts that text. When i equals a segment's start, the split
            // goes before it, which SplitRunAt skips if the segment is first in its run. An i past
            // the text does nothing.
            if (i > start && i < start + target.Text.Length)
            {
                SplitRunAt(run, target, i - start);
                return;
            }
            if (i == start)
            {
                SplitRunAt(run, target, 0);
                return;
            }
        }
    }

    /// <summary>Parte i..j dentro de p: quebra nos limites, mantém as RProps do primeiro dono,
    /// apaga os runs do trecho e bota o texto final num unico run.</summary>
    private static Run CreateReplacementRun(Paragraph p, int i, int j, string text)
    {
        // Properties are taken, before any split, from the segment containing i, so i must lie
        // inside the text.
        OpenXmlElement original = ((OpenXmlElement)GetTextSegments(p).First<(Run run, Text text, int start)>(c => c.start <= i && i < c.start + c.text.Text.Length).run.RunProperties)?.CloneNode(true);
        SplitParagraphAt(p, i);
        SplitParagraphAt(p, j);
        // After splitting at i and j, the segments fully inside [i, j) belong to runs covering
        // only the token. Distinct is needed because one run can hold several Text elements. A
        // token split as "{no" | "me}" keeps the first run and removes the second.
        List<Run> distinct = GetTextSegments(p).Where<(Run run, Text text, int start)>(c => c.start >= i && c.start + c.text.Text.Length <= j).Select<(Run run, Text text, int start), Run>(c => c.run).Distinct<Run>().ToList<Run>();
        Run run = distinct.First<Run>();
        foreach (Run extra in distinct.Skip<Run>(1))
            ((OpenXmlElement)extra).Remove();
        ((OpenXmlElement)run).RemoveAllChildren();
        if (original != null) ((OpenXmlElement)run).Append(new OpenXmlElement[1] { original });
        Run run2 = run;
        OpenXmlElement[] openXmlElementArray = new OpenXmlElement[1];
        OpenXmlElement[] openXmlElementArray1 = openXmlElementArray;
        int index = 0;
        Text text1 = new Text(text);
        text1.Space = (EnumValue<SpaceProcessingModeValues>)SpaceProcessingModeValues.Preserve;
        openXmlElementArray1[index] = (OpenXmlElement)text1;
        ((OpenXmlElement)run2).Append(openXmlElementArray);
        return run;
    }

    /// <summary>
    /// Each body paragraph with unfiltered {key} matches has every match isolated into its own run,
    /// and then asks the content for each key's value. A clone of the paragraph is stored once
    /// under its first key; TryAdd keeps the first one stored.
    /// </summary>
    private static void FillBody(DocumentContext ctx, Body body)
    {
        MarkerMatchFilter filter = new MarkerMatchFilter();
        filter.SourceContent = ctx;
        List<Paragraph> paragraphs = FindParagraphs((OpenXmlElement)body);
        // Selection flags are computed before any paragraph is edited.
        Dictionary<Paragraph, bool> selected = paragraphs.ToDictionary<Paragraph, Paragraph, bool>(p => p, DelegateCache.Instance.ParagraphIsSelected);
        foreach (Paragraph paragraph in paragraphs)
        {
            // A paragraph detached by an earlier ApplyValue is skipped.
            if (((OpenXmlElement)paragraph).Parent == null) continue;
            string text = TextOf(paragraph);
            List<Match> matches = BracePlaceholderRegex().Matches(text).Cast<Match>().Where<Match>(filter.HasNoMarker).ToList<Match>();
            if (matches.Count == 0) continue;
            filter.SourceContent.Models.TryAdd(matches[0].Groups[1].Value, (Paragraph)((OpenXmlElement)paragraph).CloneNode(true));
            // Alone means exactly one token that is the whole trimmed text, with no drawing in the
            // paragraph.
            bool alone = matches.Count == 1 && text.Trim() == matches[0].Value && !((OpenXmlElement)paragraph).Descendants<DocumentFormat.OpenXml.Wordprocessing.Drawing>().Any<DocumentFormat.OpenXml.Wordprocessing.Drawing>();
            List<(string key, Run run)> targets = new List<(string key, Run run)>();
            // Each replacement run's text is the match itself, so the other offsets don't shift.
            // Walking backwards with Insert(0) leaves targets in document order.
            foreach (Match match in matches.AsEnumerable<Match>().Reverse<Match>())
            {
                targets.Insert(0, (match.Groups[1].Value, CreateReplacementRun(paragraph, match.Index, match.Index + match.Length, match.Value)));
            }
            foreach ((string key, Run run) target in targets)
            {
                // ApplyValue may detach the paragraph, and then its remaining targets are dropped.
                if (((OpenXmlElement)paragraph).Parent == null) break;
                // This key is skipped while a sketch exists; InsertSketch runs later in Fill.
                if (target.key == StringTable.BDe() && filter.SourceContent.Content.Sketch != null) continue;
                DocxValue value = filter.SourceContent.Content.Value(new DocxMarker(target.key, alone, selected[paragraph]));
                // A null value leaves the token text in its run.
                if (value != null) ApplyValue(filter.SourceContent, paragraph, target.run, value, alone, selected[paragraph]);
            }
        }
    }
}
