/*
 * Repeatedly asks for a ReURB lot and lets the user pick its front on an outline built from the
 * lot's polyline. The choice is applied with ReurbOps.SetFront, with one transaction per lot.
 * After each commit it re-reads the lot from ReurbStore and prints its title, plus the first
 * side's neighbor when there is one. The loop ends when either the lot pick or the front pick
 * returns nothing.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Localization;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>ReURB: choose a lot's front — the street side its address follows.</summary>
public sealed class ReurbFrontCommand : EditorCommand
{
    public override string Name => StringTable.GetString712();

    public override string LocalName => StringTable.GetString10220();

    public override IReadOnlyList<string> Aliases => [StringTable.GetString10221()];

    public override string Description => StringTable.GetString10222();

    public override async Task RunAsync(EditorSession s)
    {
        var doc = s.Document;

        for (;;)
        {
            ReurbLot? lot = await ReurbCommands.PickLotAsync(s, StringTable.GetString16659());

            if (lot == null) return;

            Editor.Lots.LotOutline? outl = Editor.Lots.LotOutline.FromPolyline(lot.Polyline, 0.01);

            // If the polyline yields no outline, the message is printed and the loop asks for
            // another lot instead of ending.
            if (outl == null) { s.Ui.WriteLine(StringTable.GetString3179()); continue; }

            var picked = await ReurbFrontPick.PickAsync(s, outl, outl.Centroid);

            if (picked is not { } vp) return;
            
            using Transaction t = s.StartTransaction(StringTable.GetString10220());
            LotLabelResult result = ReurbOps.SetFront(doc, t, s.TextMeasurer, lot, vp.Item1);
            t.Commit();
            var current = ReurbStore.LotOf(result.Lot);
            IReadOnlyList<ReurbSide> sides = ReurbContext.Of(doc).Sides(current);
            // The neighbor part is added only when at least one side exists and the first side's
            // Neighbor is non-empty.
            s.Ui.WriteLine(current.Title + StringTable.GetString16660() + (sides.Count > 0 && sides[0].Neighbor.Length > 0 ? StringTable.GetString1652() + sides[0].Neighbor + StringTable.GetString165() : StringTable.GetString165()));
        }
    }
}
