/*
 * Builds the REURB area table for the whole and for each lot. The rows are computed under a busy
 * notice, then the user picks an insertion point, and the table is drawn and committed in one
 * named transaction. The report gives the row count and, when a total row exists, that row's area
 * in square meters.
 */
using JalteTia.Core.Entities;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Lots;
using JalteTia.Rendering;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>Planilha de área do total e de cada lote. REURBAREATABLE.</summary>
public sealed class ReurbAreaTableCommand : EditorCommand
{
    public override string Name => Txt.Cmd("REURBAREATABLE");
    public override string LocalName => Txt.Cmd("REURBAREATABLEL");
    public override string Description => Txt.Rb("DescAreaTable");

    public override async Task RunAsync(EditorSession s)
    {
        var doc = s.Document;
        IReadOnlyList<ReurbAreaRow> rows;
        using (await s.BusyAsync(Txt.Rb("WorkArea")))
            rows = ReurbContext.Of(doc).AreaTable(true);

        // Picking happens after the rows are computed but before any transaction opens, so
        // cancelling here leaves the document unchanged.
        var pick = await s.GetPointAsync(new PointPrompt { Message = Txt.Rb("PickAreaTable") });
        if (!pick.IsOk) return;

        using (await s.BusyAsync(Txt.Rb("WorkAreaBuild")))
        using (var tx = s.StartTransaction(Txt.Cmd("REURBAREATABLEL")))
        {
            ReurbTables.AreaTable(doc, tx, s.TextMeasurer, pick.Point, ReurbTables.ModelK(doc), rows, 0d);
            tx.Commit();

            var total = rows.FirstOrDefault(d => d.Label.StartsWith(Txt.T("ReurbR.Kl"), StringComparison.Ordinal));
            s.Ui.WriteLine(Txt.Rb("InsDonePre") + rows.Count + Txt.Rb("InsDonePost")
                + (total == null ? "." : Txt.Rb("InsLabel") + LotGeometry.SquareMeters(total.Area) + "."));
        }
    }
}
