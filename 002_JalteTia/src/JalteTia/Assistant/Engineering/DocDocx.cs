/*
 * Builds a Word package from a GeoDoc by turning its marker-grouped paragraphs, fields, signature
 * parties, table rows and sketch into a DocxContent, then filling a template with it through
 * DocxFill.Fill. The content's Value callback resolves each template marker in a fixed order: the
 * QR code field, then named fields, then paragraph groups. Paragraph groups become blocks through
 * Blocks, which merges continuation paragraphs into multi-part blocks and splices in comparison
 * change blocks. Write checks EngineeringSeal for "export" before it builds the bytes and copies
 * them to the stream.
 */
using System.IO.Compression;
using System.Text.Json;
using SkiaSharp;

namespace JalteTia.Assistant.Engineering;

public static class DocDocx
{
    /// <summary>
    /// Marker whose first paragraph that carries a table supplies the rows handed to the template.
    /// </summary>
    public const string RowsMarker = "#tabela";

    /// <summary>
    /// Pairs the filled document with named vector drawings; Compose adds only "#croqui-vetor", and
    /// only when the document has sketch data.
    /// </summary>
    public sealed record Composed(
        DocxResult Result,
        IReadOnlyDictionary<string, Action<SKCanvas, SKRect>> Vectors);

    /// <summary>
    /// Forty underscores drawn above each signature; Blocks also treats a block with exactly this
    /// text as the end of a continuation run.
    /// </summary>
    public static readonly string SignatureLine = new('_', 40);

    /// <summary>
    /// A non-null model replaces the brand's template for the document kind; a non-null compare
    /// makes Blocks splice change blocks in.
    /// </summary>
    public static Composed Compose(GeoDoc doc, DocBrand brand,
        bool marks = false, byte[]? model = null, DocCompareSet? compare = null)
    {
        // Ordinal grouping keeps each marker's paragraphs in document order.
        var markered = doc.Paragraphs.Where(p => p.Marker is not null)
            .GroupBy(p => p.Marker!, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
        var delimited = doc.Kind != DocKind.Termo;
        // Only a Carta takes its first Signatures paragraph with at least one signature as the
        // parties; that paragraph is later left out of marker blocks so it is rendered only
        // through the Signatures slot.
        var parties = doc.Kind == DocKind.Carta
            ? doc.Paragraphs.FirstOrDefault(p => p.Block == DocBlock.Signatures
                && p.Signatures is { Count: > 0 })
            : null;
        // When no "#tabela" paragraph has a table, both Rows and RowsId end up null.
        var rows = markered.TryGetValue("#tabela", out var tables)
            ? tables.FirstOrDefault(p => p.Table is not null)
            : null;
        // Vetores desenhados no código.
        var vectors = new Dictionary<string, Action<SKCanvas, SKRect>>(
            StringComparer.Ordinal);
        DocxSketch? sketch = null;
        DocSketchData? data = doc.Sketch;
        if (data is not null)
        {
            vectors["#croqui-vetor"] = (c, box) => DocSketch.Draw(c, box, data);
            // In a Carta the sketch is inline, with the longer title and the plain text of the
            // "#croqui-depois" paragraph placed after it.
            var inline = doc.Kind == DocKind.Carta;
            sketch = new DocxSketch
            {
                Title = inline ? "Croqui conforme por todos os confinantes"
                            : "Croqui",
                TitleModel = inline ? "#croqui-titulo" : "#croqui-de",
                Draw = (c, box) => DocSketch.Draw(c, box, data),
                Inline = inline,
                AfterText = inline
                    && doc.Paragraphs.FirstOrDefault(
                        p => p.Marker == "#croqui-depois") is { } following
                    ? DocRender.Plain(following.Text)
                    : null
            };
        }
        var content = new DocxContent
        {
            Value = m =>
            {
                // The QR code is checked before ordinary fields so that it becomes a PNG image
                // instead of text; empty code text yields Nothing.
                if (m.Name == DocRender.CodeQr)
                    return doc.Fields.TryGetValue(DocRender.CodeQr, out var code)
                        && code.Text.Length > 0
                        ? new DocxValue { Image = DocxFill.GenerateQrPng(code.Text) }
                        : DocxValue.Nothing;
                if (doc.Fields.TryGetValue(m.Name, out var field))
                {
                    // For signature markers, a field's Signature text wins when present, and its
                    // id is SignatureId if set, else Id; for example, Signature "X" with
                    // SignatureId null gives text "X" tracked under field.Id.
                    var text = m.Signature && field.Signature is not null
                        ? field.Signature : field.Text;
                    var source = m.Signature && field.Signature is not null
                        ? field.SignatureId ?? field.Id : field.Id;
                    // Empty text, or a source id listed in Removed, gives Nothing.
                    return text.Length > 0 && (source is null
                        || !doc.Removed.Contains(source))
                        ? DocxValue.Text(text, source)
                        : DocxValue.Nothing;
                }
                if (markered.TryGetValue(m.Name, out var page))
                {
                    // Justify is set only for non-Termo documents whose group holds at least one
                    // paragraph that is not a note, place or signatures block.
                    var blocks = Blocks(parties is null ? page
                        : page.Where(p => p != parties).ToList(), compare);
                    return blocks.Count > 0
                        ? new DocxValue
                        {
                            Blocks = blocks,
                            Spaced = true,
                            Justify = delimited && page.Any(p => p.Block
                                is not (DocBlock.Note or DocBlock.Place
                                    or DocBlock.Signatures))
                        }
                        : DocxValue.Nothing;
                }
                // Null, unlike DocxValue.Nothing, is returned when the name matches neither a
                // field nor a marker.
                return null;
            },
            AfterRows = markered.TryGetValue("#depois-tabela", out var after)
                ? Blocks(after, compare) : [],
            Rows = rows?.Table!.Rows,
            CenterRows = doc.Kind == DocKind.Carta,
            RowsId = rows?.Id,
            Brand = brand,
            Sketch = sketch,
            Signatures = parties?.Signatures?.Select(Lines).ToList() ?? [],
            SignaturesId = parties?.Id,
            Marks = marks,
            // Título dentro do pacote.
            Title = doc.FileName
        };
        return new Composed(DocxFill.Fill(
            model ?? brand.Model(doc.Kind), content), vectors);

        // Each party becomes a signature line followed by its text, both tracked under the parties
        // paragraph id; this is only called from the parties?.Signatures projection, where parties
        // is non-null.
        IReadOnlyList<DocxBlock> Lines(DocSignature s) =>
            [new DocxBlock(SignatureLine, null),
             new DocxBlock(SignatureText(s), parties!.Id)];
    }

    /// <summary>
    /// Role "Owner", Name "A" and Lines ["x"] give "Owner; « A »; x".
    /// </summary>
    public static string SignatureText(DocSignature s) => string.Join("; ",
        new[] { s.Role, "« " + s.Name + " »" }.Concat(s.Lines));

    /// Converte os parágrafos de um marcador em blocos; os que continuam o
    /// anterior juntam-se-lhe como partes.
    private static List<DocxBlock> Blocks(List<DocParagraph> page,
        DocCompareSet? compare)
    {
        var blocks = new List<DocxBlock>();
        // Posição onde entram os blocos das alterações comparadas.
        var at = 0;
        var last = (DocParagraph?)null;
        foreach (var p in page)
        {
            // Um parágrafo depois de uma inserção não se junta a ela.
            var orphaned = last is { Inserted: true };
            last = p;
            // Fora de uma continuação, as alterações entram no fim.
            if (p.Block is DocBlock.Title or DocBlock.Subtitle
                or DocBlock.Heading or DocBlock.Info or DocBlock.Table
                or DocBlock.Signatures || !p.Continues || orphaned
                || blocks.Count == 0 || blocks[^1].Text == SignatureLine)
                at = blocks.Count;
            if (compare is not null
                && compare.Changes.TryGetValue(p.Id, out var change))
            {
                // Advancing at keeps later change blocks for the same run in order; since they go
                // before the run's block, blocks[^1] still points at it for merging.
                var act = compare.Blocks(change).ToList();
                blocks.InsertRange(at, act);
                at += act.Count;
            }
            switch (p.Block)
            {
                case DocBlock.Title or DocBlock.Subtitle or DocBlock.Info:
                    // Titles, subtitles and info are not emitted here, but they still reset at.
                    continue;
                case DocBlock.Heading:
                    blocks.Add(new DocxBlock("«" + p.Text + "»", p.Id)
                    {
                        KeepNext = true,
                        Align = p.Inserted ? "center" : null
                    });
                    continue;
                case DocBlock.Table:
                    // Só a tabela inserida se desenha aqui.
                    if (!p.Inserted) continue;
                    blocks.Add(new DocxBlock("", p.Id)
                    { Rows = DocStructure.Rows(p.Text) });
                    continue;
                case DocBlock.Signatures:
                    foreach (var d in p.Signatures ?? [])
                    {
                        // KeepNext holds each signature line on the same page as the name under
                        // it.
                        blocks.Add(new DocxBlock(SignatureLine, p.Id)
                        { KeepNext = true, Left = true });
                        blocks.Add(new DocxBlock(SignatureText(d), p.Id)
                        { Left = true });
                    }
                    continue;
                case DocBlock.Image:
                    if (p.Picture is not { } picture) continue;
                    // The aspect guards against a zero width; a 200 by 100 picture gives 100 / 200
                    // = 0.5.
                    var caption = p.Text.Trim().Length > 0;
                    blocks.Add(new DocxBlock("", p.Id)
                    {
                        Image = picture.Png,
                        ImageWidthMm = picture.WidthMm,
                        ImageAspect = (double)picture.Height / Math.Max(1, picture.Width),
                        Align = picture.Align,
                        KeepNext = caption
                    });
                    if (caption)
                        blocks.Add(new DocxBlock("«" + p.Text.Trim() + "»", p.Id)
                        { Align = "center", Tight = true });
                    continue;
                case DocBlock.Break:
                    blocks.Add(new DocxBlock("", p.Id) { PageBreak = true });
                    continue;
            }
            // The first merge turns the previous block into a parts list that starts with its own
            // text and clears its Text; for example, A then continuation B becomes one block with
            // parts [A, B].
            if (p.Continues && !orphaned && blocks.Count > 0
                && blocks[^1].Text != SignatureLine)
            {
                // Continuação: junta-se ao bloco anterior como mais uma parte.
                var prev = blocks[^1];
                var parts = prev.Parts?.ToList() ?? [new DocxBlock(prev.Text, prev.Id)];
                parts.Add(new DocxBlock(p.Text, p.Id));
                blocks[^1] = prev with { Text = "", Parts = parts };
            }
            else
                blocks.Add(new DocxBlock(p.Text, p.Id));
        }
        return blocks;
    }

    /// <summary>
    /// Uses the brand's template with marks off and no comparison.
    /// </summary>
    public static byte[] Bytes(GeoDoc doc, DocBrand brand) =>
        Compose(doc, brand).Result.Bytes;

    public static void Write(Stream output, GeoDoc doc, DocBrand brand)
    {
        // The seal check runs before any document is composed.
        EngineeringSeal.Require("export");
        var bytes = Bytes(doc, brand);
        output.Write(bytes, 0, bytes.Length);
    }
}
