using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor.Input;

namespace JalteTia.Editor.Commands;

/// <summary>Lead-in <c>MIRROR</c>: you specify two points of the mirror line, then
/// choose whether to erase the source objects. The mirror is applied as a reflection through
/// <see cref="EntityTransformer"/>.
/// </summary>
public sealed class MirrorCommand : EditorCommand
{
    public override string Name => "MIRROR";
    public override string LocalName => Res.CmdMirrorName;
    public override IReadOnlyList<string> Aliases => new[] { Res.CmdMirrorAlias };
    public override string Description => Res.CmdMirrorDesc;

    private static readonly KeywordList DeleteChoice =
        KeywordList.Parse(Res.MirrorKeywordData, Res.MirrorKeywordDefault);

    public override async Task RunAsync(EditorSession s)
    {
        var sel = await ObjectSelector.SelectAsync(s);
        // An empty or cancelled selection ends the command before any prompt.
        if (sel == null || sel.Count == 0) return;

        // Two arbitrary points define the mirror line. Use a rubber-band preview so the user
        // sees the result live.
        var p1 = await s.GetPointAsync(new PointPrompt
        {
            Message = Res.MirrorFirstPt,
        });
        if (!p1.IsOk) return;

        Vector3d a = p1.Point;
        // Live preview: each preview call produces the mirror image of the selection sampled at
        // the candidate cursor point.
        IReadOnlyList<JalteTia.Core.Entities.Entity> Preview(Vector3d b)
        {
            // While the cursor sits on the first point there is no mirror line yet, so the preview
            // shows nothing instead of building a reflection.
            if (ArcMath.Distance2d(a, b) <= 1e-12) return Array.Empty<JalteTia.Core.Entities.Entity>();
            var m = LinearTransforms.Mirror(a, b);
            return LinearTransforms.Preview(sel, m, s.TextOptions);
        }

        var p2 = await s.GetPointAsync(new PointPrompt
        {
            Message = Res.MirrorSecondPt,
            BasePoint = a,
            Preview = Preview,
        });
        if (!p2.IsOk) return;
        // Coincident points give no line to reflect across, so keep asking until the second point
        // lies more than 1e-6 away in plan, since the bound of 1e-12 applies to the distance
        // itself. Cancelling here ends the command with nothing changed.
        while (ArcMath.Distance2d(a, p2.Point) <= 1e-12)
        {
            s.WriteLine(Res.MirrorSamePt);
            // Re-prompt for a real second point.
            p2 = await s.GetPointAsync(new PointPrompt
            {
                Message = Res.MirrorSecondPt,
                BasePoint = a,
                Preview = Preview,
            });
            if (!p2.IsOk) return;
        }

        var keep = await s.GetKeywordAsync(new KeywordPrompt
        {
            Message = Res.MirrorDeletePrompt,
            Keywords = DeleteChoice,
            Default = Res.MirrorChoiceKeep,
        });
        // Any non-cancel answer proceeds, including accepting the default to keep the originals.
        if (keep.IsCancel) return;

        var m = LinearTransforms.Mirror(a, p2.Point);
        using var tx = s.StartTransaction(LocalName);
        // Choosing delete transforms the selected objects in place; any other answer leaves them
        // and adds reflected copies to the document. Both run inside one transaction, so either
        // outcome undoes as a single step.
        if (keep.IsKeyword(Res.MirrorChoiceDelete))
            LinearTransforms.Apply(tx, sel, m, s.TextOptions);
        else
            LinearTransforms.Copy(tx, s.Document, sel, m, s.TextOptions);
        tx.Commit();
    }
}
