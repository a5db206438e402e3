/*
 * Writes a plan drawing for each chosen regularisation lot into the nucleus's default documents
 * folder. The lots come from the pre-selection or, failing that, from an interactive pick, and are
 * turned into a request that asks only for lot drawings. The prepared job runs as
 * progress-reporting work, and problems and written paths go to the command line.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JalteTia.Core.Entities;
using JalteTia.Editor;
using JalteTia.Editor.Commands;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>One plan drawing per selected lot, written to the nucleus's documents folder.</summary>
public sealed class ReurbLotDwgCommand : EditorCommand
{
    public override string Name => Strings.cmd_reurblotedwg;
    public override string LocalName => Strings.cmdloc_reurblotedwg;
    public override string Description => Strings.desc_reurblotedwg;

    /// <summary>The files written by the last run.</summary>
    public static IReadOnlyList<string> LastFiles { get; private set; } = [];

    public override async Task RunAsync(EditorSession s)
    {
        var doc = s.Document;
        // Without a nucleus nothing is written, and LastFiles keeps the previous run's list.
        if (ReurbStore.Nucleus(doc) is null) { s.Ui.WriteLine(Strings.reurb_no_nucleus); return; }

        // The lots already selected (PICKFIRST) are the job itself; without a selection, ask.
        var lots = s.Ui.TakePickFirstSelection().OfType<Polyline>()
            .Select(ReurbStore.LotOf).OfType<ReurbLot>().ToList();
        // Only polylines that ReurbStore.LotOf maps to a lot count, so a pre-selection of other
        // entities falls through to the prompt.
        if (lots.Count == 0)
        {
            var picked = await ObjectSelector.SelectAsync(s);
            // A null selection means the prompt was abandoned, so the command returns without a
            // message.
            if (picked is null) return;
            lots = picked.OfType<Polyline>()
                .Select(ReurbStore.LotOf).OfType<ReurbLot>().ToList();
        }
        if (lots.Count == 0) { s.Ui.WriteLine(Strings.reurblot_dwg_none); return; }

        var folder = ReurbDocumentsCommand.DefaultFolder(doc);
        // Every output flag except LotDwg is off, and handles are de-duplicated so a polyline
        // picked twice gives one entry.
        var request = new ReurbDocRequest
        {
            Folder = folder,
            // Only the lot drawings, restricted to the selected lots.
            Lots = [.. lots.Select(l => l.Polyline.Handle).Distinct()],
            LotMemorials = false, LotPlans = false, PerimeterMemorial = false,
            GeneralPlan = false, AreaTable = false, Docx = false, Pdf = false, LotDwg = true,
        };

        var job = ReurbDocuments.Prepare(doc, request, null);
        ReurbDocResult result;
        try
        {
            // The progress text is singular when the prepared job holds exactly one lot; it counts
            // job.Lots, which is what Prepare returned, not the selection.
            result = await s.WorkAsync(job.Lots.Count == 1
                ? Strings.reurblot_dwg_on : Strings.reurblot_dwgs_on,
                w => ReurbDocuments.Run(job, w), true);
        }
        catch (System.OperationCanceledException) { s.Ui.WriteLine(Strings.interrupted); return; }

        foreach (var p in result.Problems) s.Ui.WriteLine(p);
        // LastFiles is replaced only when the run completes; a cancelled run leaves the old list.
        LastFiles = result.Files;
        foreach (var f in result.Files) s.Ui.WriteLine(Strings.reurb_wrote + f);
    }
}
