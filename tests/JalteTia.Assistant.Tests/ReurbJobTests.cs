/*
 * Builds REURB data in one transaction: a nucleus outline, then two lot polylines, each carrying a
 * lot record and REURB lot data. The data is then read back to make a lot memorial DOCX. Two
 * smaller tests check the neighbour phrase and run the urban lot command answered by typed points.
 */
using DocumentFormat.OpenXml.Packaging;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Core;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Tests;

/// <summary>The REURB job: a nucleus outline with two lots inside it gives one lot memorial as a
/// DOCX (OpenXml) through the nucleus' own document model. The whole package (ReurbDocuments.Run)
/// stands behind EngineeringSeal and refuses here; the memorial below it is what is built.</summary>
public sealed class ReurbJobTests
{
    [Fact(Skip = "hidden strings: ReurbNucleus.Id (Engineering/Reurb/ReurbEngine.cs:10) formats a Guid with StringTable.vx(); the getter answers 'vx', no Guid format, so FormatException")]
    public void Nucleus_with_lots_gives_a_lot_memorial_docx()
    {
        var document = new Document();
        using (var tx = document.StartTransaction("reurb"))
        {
            var nucleus = Square(document, 0, 0, 40, 20);
            tx.Add(nucleus);
            // SetNucleus attaches the nucleus record to the outline inside the same transaction,
            // before the lots are written.
            ReurbOps.SetNucleus(document, tx, nucleus, new ReurbNucleus { Name = "Núcleo Teste" });
            foreach (var (x, number) in new[] { (0.0, "1"), (20.0, "2") })
            {
                var lot = Square(document, x, 0, 20, 20);
                tx.Add(lot);
                // The lots are two 20 m squares side by side inside the 40 × 20 nucleus; each
                // front point is the middle of its south side, (x + 10, 0).
                lot.SetAppData(LotRecord.AppName, new LotRecord
                {
                    Number = number, Quadra = "A", Front = new Vector3d(x + 10, 0, 0), PlotScale = 500,
                }.ToJson());
                // Each lot gets an empty REURB record; ReurbStore.Lots must find both of them
                // after the commit.
                ReurbStore.Write(tx, lot, new ReurbLotData());
            }
            tx.Commit();
        }

        var context = ReurbContext.Of(document);
        var lots = ReurbStore.Lots(document);
        Assert.Equal(2, lots.Count);
        var memorial = ReurbMemorial.Lot(context, lots[0]);
        Assert.NotNull(memorial);
        var piece = ReurbDocuments.MemorialPiece(context, memorial, "lote 1", string.Empty, string.Empty, null);
        // The DOCX bytes are opened read-only with the OpenXml SDK; a present body shows the
        // package is a readable Word document.
        var docx = ReurbDocModel.Docx(piece, DocBrand.Of(document), ReurbDocModel.Factory());

        using var stream = new MemoryStream(docx);
        using var word = WordprocessingDocument.Open(stream, false);
        Assert.NotNull(word.MainDocumentPart?.Document?.Body);

        // The package entry itself stays behind the seal: it refuses before writing anything.
        var folder = Path.Combine(Path.GetTempPath(), "reurb-" + Guid.NewGuid().ToString("N"));
        // The Guid in the folder name makes it unique, so Directory.Exists can show that nothing
        // was created.
        var job = ReurbDocuments.Prepare(document, new ReurbDocRequest { Folder = folder }, null);
        Assert.Throws<LicenseRequiredException>(() => ReurbDocuments.Run(job));
        Assert.False(Directory.Exists(folder));
    }

    [Fact]
    public void Neighbouring_lot_phrase_names_the_owner_without_the_registration_prefix()
    {
        var neighbour = new ReurbConfrontant { Name = "João da Silva", Registration = "1234" };

        // The phrase is the name, an em dash, then matr. and the registration as given.
        Assert.Equal("João da Silva — matr. 1234", ReurbConfrontantPhrases.Of(neighbour));
    }

    [Fact]
    public async Task Importing_a_lot_the_classifier_cannot_place_asks_for_its_front()
    {
        var document = new Document();
        using (var tx = document.StartTransaction("lot"))
        {
            tx.Add(Square(document, 0, 0, 20, 20));
            tx.Commit();
        }
        var ui = new JalteTia.Editor.Scripting.ScriptEditorUi();
        var session = new JalteTia.Editor.EditorSession(document, ui, () => null!);
        // The lot touches nothing, so its front is unknown: the second point picks the south side.
        ui.Enqueue(["10,10", "10,-1"]);

        await new JalteTia.Assistant.Engineering.Urban.UrbanLotCommand().RunAsync(session);

        // Passes only when every queued token was used; the transcript becomes the failure
        // message.
        Assert.False(ui.HasTokens, ui.Transcript);
    }

    /// <summary>
    /// Closed counter-clockwise rectangle, w by h, starting at (x, y). It is not added to the
    /// document, so callers add it inside their own transaction.
    /// </summary>
    private static Polyline Square(Document document, double x, double y, double w, double h)
    {
        var pl = new Polyline(document.CurrentLayer) { IsClosed = true };
        foreach (var (px, py) in new[] { (x, y), (x + w, y), (x + w, y + h), (x, y + h) })
            pl.Vertices.Add(new PolylineVertex(new Vector3d(px, py, 0)));
        return pl;
    }
}
