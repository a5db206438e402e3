/*
 * Lists the distinct blocks among the document's lots, asks for one of them and then for a start
 * number, and renumbers that block's lots inside a single transaction. Each prompt can be
 * cancelled, which ends the command with no change. The message afterwards reports how many lots
 * were renumbered.
 */
using JalteTia.Core.Entities;
using JalteTia.Editor;
using JalteTia.Editor.Commands;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>Numbers the lots of one block from a chosen start number.</summary>
public sealed class ReurbRenumberCommand : EditorCommand
{
    public override string Name => Pt.Reurb.LotNumberQuadra;
    public override string LocalName => Pt.Reurb.LotNumberQuadraNome;
    public override string Description => Pt.Reurb.LotNumberQuadraDesc;

    public override async Task RunAsync(EditorSession s)
    {
        var doc = s.Document;
        // Natural ordering fixes which block is first, and that first block is offered as the
        // default.
        var quadras = ReurbStore.Lots(doc).Select(l => l.Quadra).Distinct().OrderBy(q => q, NaturalComparer.Instance).ToList();
        if (quadras.Count == 0)
        {
            s.Ui.WriteLine(Pt.Reurb.NoLotsYet);
            return;
        }

        PromptResult r = await s.GetStringAsync(Pt.Reurb.PickBlock
            + string.Join(Pt.Reurb.PathSep, quadras.Select(q => string.IsNullOrEmpty(q) ? Pt.Reurb.Unassigned : q))
            + Pt.Reurb.RenumberDef + quadras[0] + Pt.Reurb.RenumberCh);
        if (r.IsCancel) return;

        // Blank or all-space input falls back to the first block.
        string quadra = r.Text.Trim().Length > 0 ? r.Text.Trim() : quadras[0];
        // The matched entry from the list, not the typed text, is used from here on.
        if (quadras.FirstOrDefault(q => ReurbQuadras.Same(q, quadra)) is not { } cur)
        {
            s.Ui.WriteLine(Pt.Reurb.NoQuadra(quadra, string.Join(Pt.Reurb.PathSep, quadras.Select(q => string.IsNullOrEmpty(q) ? Pt.Reurb.Unassigned : q))));
            return;
        }

        PromptResult start = await s.GetIntegerAsync(new IntegerPrompt { Message = Pt.Reurb.StartNumber, Default = 1, Min = 1, Max = 99999 });
        if (start.IsCancel) return;

        using var t = s.StartTransaction(Pt.Reurb.LotNumberQuadraNome);
        // Every lot in the document is checked, not only this block; a number such as "07" sets
        // the flag.
        bool street = ReurbStore.Lots(doc).Any(l => l.Number.Length >= 2 && l.Number[0] == '0');
        int n = ReurbOps.RenumberQuadra(doc, t, s.TextMeasurer, cur, (int)start.Value, street);
        t.Commit();
        // A count of zero gets a separate "no lots" message.
        s.Ui.WriteLine(n != 0
            ? Pt.Reurb.QuadraDone(cur, ReurbText.Done(n, Pt.Reurb.LotF, Pt.Reurb.LotsF), start.Value)
            : Pt.Reurb.QuadraPrefix + cur + Pt.Reurb.NoLots);
    }
}
