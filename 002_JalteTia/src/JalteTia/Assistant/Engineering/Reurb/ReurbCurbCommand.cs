/*
 * Marks the chosen open lines, polylines and arcs as curbs in one undo step, then tells the user
 * how many were marked and how many lots now front a sidewalk. Entities already tagged as streets
 * or lots are left out before marking.
 */
using Localization;
using JalteTia.Core.Entities;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>
/// Marks the selected open lines, polylines and arcs as curbs and reports how many lots front them.
/// </summary>
public sealed partial class ReurbCurbCommand : EditorCommand
{
    public override string Name => StringTable.GetString721();

    public override string LocalName => StringTable.CurbLocalName();

    public override string Description => StringTable.CurbDescription();

    /// <summary>Marks each eligible selected entity as a curb in one undo step.</summary>
    public override async Task RunAsync(EditorSession s)
    {
        s.Ui.WriteLine(StringTable.CurbIntro());
        List<Entity>? picked = await ObjectSelector.SelectAsync(s);

        // A null selection means the user cancelled, so nothing is written or changed.
        if (picked is null)
            return;

        var document = s.Document;
        // An entity is kept only if it carries none of the three app-data tags checked here, and a
        // polyline is kept only if it is not a lot outline.
        var lines = picked.Where(static d => d is Line or Polyline or Arc
                               && d.GetAppData(StringTable.ReurbStreetKey()) is null && d.GetAppData(StringTable.DvStreetKey()) is null
                               && d.GetAppData(StringTable.ScKey()) is null && (d is not Polyline polyline || LotRecord.Of(polyline) is null)).ToList();

        if (lines.Count == 0)
        {
            s.Ui.WriteLine(StringTable.CurbNone());
            return;
        }

        int marked;

        using (var tx = s.StartTransaction(StringTable.CurbLocalName()))
        {
            // The count returned can be lower than the number of candidates, and the report below
            // adds a note when that happens.
            marked = ReurbAxes.MarkCurbs(document, tx, lines);
            tx.Commit();
        }

        var lots = ReurbContext.Of(document);
        // Lots are measured again after the commit, so the count includes fronts created by this
        // run.
        var fronted = ReurbSidewalks.Measure(lots).Count(IsFrontingSidewalk);

        s.Ui.WriteLine(StringTable.Arrow() + ReurbText.Count(lines.Count, StringTable.LotFrontingEdge(), StringTable.LotFrontingEdges(), true)
                     + StringTable.CurbMarked()
                     + (marked < lines.Count ? StringTable.CurbMarkedOther() : StringTable.GetString165())
                     + (fronted > 0 ? StringTable.CurbNow() + ReurbText.Lots(fronted) + StringTable.GetString165() : string.Empty));
    }
}
