using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using JalteTia.Assistant.Engineering;
using JalteTia.Core;

namespace JalteTia.Assistant.Tests;

/// <summary>The document job: a DOCX model is filled into a .docx that OpenXml reads back. The export
/// (DocDocx.Write) stands behind EngineeringSeal and refuses here; the fill below it (DocxFill) and the
/// pages drawn from its result (DocxRender) are what is built.</summary>
public sealed class DocJobTests
{
    [Fact]
    public void A_model_is_filled_into_a_docx_that_OpenXml_reads_back()
    {
        var memorial = new GeoDoc("d1", DocKind.Memorial, "Memorial", "memorial", []);
        Assert.Throws<LicenseRequiredException>(() => DocDocx.Write(Stream.Null, memorial, DocBrand.Factory));

        byte[] model;
        using (var ms = new MemoryStream())
        {
            using (var doc = WordprocessingDocument.Create(ms, WordprocessingDocumentType.Document))
                doc.AddMainDocumentPart().Document = new Document(new Body(
                    new Paragraph(new Run(new RunProperties(new Bold()), new Text("{titulo}"))),
                    // A token split across runs, as Word leaves it.
                    new Paragraph(new Run(new Text("Proprietário: {no")), new Run(new Text("me}."))),
                    new Paragraph(new Run(new Text("{sumido}")))));
            model = ms.ToArray();
        }
        var result = DocxFill.Fill(model, new DocxContent
        {
            Value = m => m.Name switch
            {
                "titulo" => DocxValue.Text("MEMORIAL DESCRITIVO", "p1"),
                "nome" => DocxValue.Text("Maria da Silva"),
                "sumido" => DocxValue.Nothing,
                _ => null!,
            },
            Marks = true,
            Title = "Memorial",
        });

        using (var back = WordprocessingDocument.Open(new MemoryStream(result.Bytes), false))
        {
            var body = back.MainDocumentPart!.Document!.Body!;
            Assert.Equal(new[] { "MEMORIAL DESCRITIVO", "Proprietário: Maria da Silva." }, body.Elements<Paragraph>().Select(DocxFill.TextOf));
            Assert.NotNull(body.Descendants<Run>().First(r => r.InnerText == "MEMORIAL DESCRITIVO").RunProperties?.Bold);
            Assert.Equal("Memorial", back.PackageProperties.Title);
        }
        // The bookmarked title maps back to its paragraph id on the drawn page.
        Assert.Equal("p1", Assert.Single(result.Map).Value);
        Assert.Contains(DocxRender.Pages(result.Bytes, result.Map)[0].Hits, h => h.Paragraph == "p1");
    }

    [Fact]
    public void A_compare_counts_removed_words_after_the_minus_and_added_after_the_plus()
    {
        Assert.Equal("−1 +3", DocDiff.Compare("a b", "a c d e").Counts);
    }

    [Fact]
    public void Removing_an_inserted_entry_drops_its_pending_suggestion()
    {
        var now = new DateTime(2024, 1, 1);
        var state = new DocState { Inserts = [new DocInsert { Id = DocStructure.NextId(new DocState()), DocumentId = "d1" }] };
        string id = state.Inserts[0].Id;
        state = DocStructure.Suggest(state, id, new System.Text.Json.Nodes.JsonObject(), "", "novo", "motivo", now);

        Assert.Empty(DocStructure.Remove(state, id, DocOrigin.User, now).Suggestions);
    }
}
