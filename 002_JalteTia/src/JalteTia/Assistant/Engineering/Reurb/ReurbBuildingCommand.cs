using JalteTia.Core.Entities;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>
/// Picks lots and/or closed polylines and marks each as a building. Polylines
/// that are not parcels are used only for the shape — no lot record is created
/// for them.
/// </summary>
public sealed class ReurbBuildingCommand : EditorCommand
{
    public override string Name => Pt.Reurb.MarcaEdif;
    public override string LocalName => Pt.Reurb.MarcaEdifNome;
    public override string Description => Pt.Reurb.MarcaEdifDesc;

    private static readonly KeywordList Keywords = KeywordList.Parse(Pt.Reurb.ShapeKw, Pt.Reurb.ShapeKwDescriptions);

    /// <summary>
    /// Loops until the point prompt is cancelled or answered with nothing; each round is committed
    /// before the next prompt.
    /// </summary>
    public override async Task RunAsync(EditorSession s)
    {
        var doc = s.Document;

        while (true)
        {
            var p = new PointPrompt
            {
                Message = Pt.Reurb.ChooseLotOrMancha + Keywords.Display + Pt.Reurb.ChooseLotOrManchaID,
                Keywords = Keywords,
                AllowNone = true,
                Pick = ReurbCommands.CreateLotPickFilter(s, false),
            };

            PromptResult r = await s.GetPointAsync(p);
            if (r.IsCancel || r.Status == PromptStatus.None) return;

            // Source stays null when the outline does not come from a non-parcel polyline, so a
            // lot's own polyline is never handed on as a shape.
            List<(LotOutline Outline, Polyline? Source)> targets = [];

            // Selecting several objects takes the chosen closed polylines; the
            // automatic option prompts for an outline; a plain pick takes the lot
            // at the point. A source that is not a parcel is passed on only for
            // the shape — it is never converted into or deleted as a lot.
            if (r.IsKeyword(Pt.Reurb.SelectMulti))
            {
                var objs = await ObjectSelector.SelectAsync(s);
                if (objs is null) return;
                // The null-forgiving operator assumes FromPolyline returns an outline for every
                // closed polyline PolylinesOf yields, with a tolerance of 0.01.
                targets.AddRange(ReurbCommands.PolylinesOf(objs).Select(
                    d => (LotOutline.FromPolyline(d, 0.01)!, (Polyline?)d)));
            }
            else if (r.IsKeyword(Pt.Reurb.Automatic))
            {
                LotOutline? picked = await ReurbCommands.PromptOutlineAsync(s, Pt.Reurb.BuildingPick);
                if (picked is not null) targets.Add((picked, null));
            }
            else
            {
                LotBoundaryResult? b = ReurbCommands.PickLotAt(s, r.Point, false);
                if (b is not null)
                    targets.Add((b.Outline, b.Source is { } src && LotRecord.Of(src) is null ? src : null));
            }
            // Nothing picked means no empty transaction is opened; the loop just prompts again.
            if (targets.Count == 0) continue;

            // All targets of one round share a single transaction, so one undo removes the whole
            // batch.
            using var t = s.StartTransaction(Pt.Reurb.MarcaEdifNome);
            foreach (var (o, src) in targets)
                ReurbOps.MarkBuilding(doc, t, o, src);
            t.Commit();

            // The context is read again after the commit so that each lot's built area includes
            // the buildings just marked.
            var after = ReurbContext.Of(doc);
            foreach (var (o, _) in targets)
            {
                // The owning lot is the first whose outline contains the building's centroid; when
                // none does, only the area is reported.
                var owner = after.Lots.FirstOrDefault(l => after.Outline(l)?.Contains(o.Centroid) == true);
                s.Ui.WriteLine(Pt.Reurb.MarcaEdifDone + LotGeometry.SquareMeters(after.SquareMeters(o.Area))
                    + (owner is not null ? $" ({owner.Title} · {LotGeometry.SquareMeters(after.BuiltArea(owner))})" : ""));
            }
        }
    }
}
