using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor.Input;
using JalteTia.Editor.Lots;
using JalteTia.Editor.Placemats;
using JalteTia.Editor.Workspace;
using JalteTia.Rendering;

namespace JalteTia.Editor.Commands;

/// <summary>
/// Recompute the text of the selected lot labels. Selecting a lot instead is also accepted:
/// its label is refreshed. Other selected objects are ignored.
/// </summary>
public sealed class UpdateLotLabelsCommand : EditorCommand
{
    public override string Name => Strings.Cmd_UpdateLotLabels;
    public override string LocalName => Strings.Cmd_UpdateLotLabels;
    public override string Description => Strings.Cmd_UpdateLotLabelsDesc;

    public override async Task RunAsync(EditorSession s)
    {
        var document = s.Document;

        var picked = await ObjectSelector.SelectAsync(s, new SelectionOptions
        {
            Prompt = Strings.Prompt_UpdateLotLabelsSelect,
        });
        if (picked.IsCancel)
            return;

        // Null means no restriction: when the selector returns no entities, Update refreshes every
        // label in the document.
        List<Polyline>? labels = null;
        if (picked.Entities is { Count: > 0 } entities)
        {
            // A selected lot counts as its label: map it through its label link, so selecting
            // the lot refreshes that label too.
            var selectedHandles = entities.Select(b => LotRecord.Label(b)?.Item1)
                .OfType<ulong>().ToHashSet();
            // Only labels that already have a lot link are candidates, so a selected object
            // without one drops out here and an empty result ends the command before any
            // transaction starts.
            labels = LotLabeling.Labeled(document)
                .Select(x => x.Item1)
                .Where(b => entities.Contains(b) || selectedHandles.Contains(b.Handle))
                .ToList();

            if (labels.Count == 0)
            {
                s.Ui.WriteLine(Strings.Msg_UpdateLotLabelsNoLabels);
                return;
            }
        }

        using var work = await s.BusyAsync(Strings.Busy_UpdateLotLabels);
        using var tx = s.StartTransaction(this.LocalName);

        var results = LotLabeling.Update(document, tx, s.TextMeasurer, labels, false);
        tx.Commit();

        // The lot summary is reused from the quadra command, with the map-sheet wording swapped
        // for the form this command reports.
        s.Ui.WriteLine(results.Count == 0
            ? Strings.Msg_UpdateLotLabelsNoResult
            : LabelLotCommand.Summarize(results).Replace(Strings.MapSheet, Strings.MapSheet2));
    }
}

/// <summary>
/// Label the quadra of a block of lots. Pick the lots of one quadra; the quadra name of an
/// already-labeled lot is offered as the default, otherwise the next free name.
/// </summary>
public sealed class LabelQuadraCommand : EditorCommand
{
    public override string Name => Strings.Cmd_LabelQuadra;
    public override string LocalName => Strings.Cmd_LabelQuadra;
    public override IReadOnlyList<string> Aliases => new[] { Strings.Cmd_LabelQuadraAlias };
    public override string Description => Strings.Cmd_LabelQuadraDesc;

    public override async Task RunAsync(EditorSession s)
    {
        var document = s.Document;

        var preselected = s.Ui.TakePickFirstSelection();
        if (preselected.Count == 0)
        {
            var picked = await ObjectSelector.SelectAsync(s, new SelectionOptions
            {
                Prompt = Strings.Prompt_LabelQuadra,
            });
            if (picked.IsCancel || picked.Entities is not { Count: > 0 } es)
                return;
            preselected = es;
        }

        var all = preselected.OfType<Polyline>().Where(p => LotOutline.FromPolyline(p, 0.01) != null).ToList();
        var lots = all.Where(LotValidation.IsLot).ToList();          // genuine lot polygons only
        // With no lot among them, a single selected outline is labeled on its own.
        var streetSeg = lots.Count == 0 && all.Count == 1
            ? all[0] : null;
        if (lots.Count == 0 && streetSeg == null)
        {
            s.Ui.WriteLine(Strings.Msg_LabelQuadraNoLot);
            return;
        }

        // The first non-empty quadra name among the selected lots becomes the default; when none
        // has one, the next free name is proposed, so relabeling keeps an existing quadra name.
        var existing = lots
            .Select(p => LotRecord.Of(p)?.Quadra)
            .FirstOrDefault(q => !string.IsNullOrEmpty(q))
            ?? QuadraLabeling.NextName(document);

        var nameResult = await s.GetStringAsync(
            Strings.Prompt_LabelName(existing));
        if (nameResult.IsCancel)
            return;

        // A typed label prefix is stripped, so entering the prefix and then a name gives the same
        // result as entering the name alone, compared without regard to case.
        var name = nameResult.Text.Trim();
        if (name.StartsWith(Strings.Label, StringComparison.OrdinalIgnoreCase))
            name = name[Strings.Label.Length..].Trim();
        // Input that is only the prefix leaves nothing after trimming, and the default name is
        // used instead; any other name is stored in upper case.
        name = name.Length == 0 ? existing : name.ToUpperInvariant();

        using var tx = s.StartTransaction(this.LocalName);
        QuadraLabeling.Label(
            document, tx, s.TextMeasurer, lots, streetSeg, name,
            LotLabeling.DefaultPlotScale(document), 3.8, true);
        tx.Commit();

        s.Ui.WriteLine(Strings.Msg_LabelQuadra(Strings.Label, name,
            lots.Count > 0 ? Strings.Msg_OfLots(lots.Count) : "STREET SEGMENT"));
    }
}

/// <summary>
/// Add the scale annotation to the lots, quadras, streets and public areas of an existing
/// drawing at a chosen scale, without rebuilding it. The Remove option strips an annotation
/// of that scale again.
/// </summary>
public sealed class AnnotateScaleCommand : EditorCommand
{
    private static readonly KeywordList Keywords =
        KeywordList.Parse(Strings.Kw_AnnotateScale, Strings.Kw_AnnotateScaleLocal);

    public override string Name => Strings.Cmd_AnnotateScale;
    public override string LocalName => Strings.Cmd_AnnotateScale;
    public override string Description => Strings.Cmd_AnnotateScaleDesc;

    public override async Task RunAsync(EditorSession s)
    {
        var document = s.Document;

        var scales = ScaleAnnotation.Scales(document);
        if (scales.Count > 0)
            s.Ui.WriteLine(Strings.Msg_ScalesInFile(string.Join(Strings.S, scales.Select(n => Strings.OneOver + n.ToString(System.Globalization.CultureInfo.InvariantCulture)))));

        // The last scale reported by the file is offered as the default, falling back to 1:1000
        // when the drawing has none.
        var defaultScale = scales.Count > 0 ? scales[^1] : 1000;

        var picked = await s.GetIntegerAsync(new IntegerPrompt
        {
            Message = Strings.Prompt_AnnotateScale(defaultScale),
            Default = defaultScale,
            Min = 1,
            Max = 100000,
        });
        if (picked.IsCancel)
            return;

        var keyword = await s.GetKeywordAsync(new KeywordPrompt
        {
            Message = Strings.Prompt_AnnotateDetail + Keywords.Display + Strings.Prompt_AnnotateDetailTail,
            Keywords = Keywords,
            Default = Strings.File,
        });
        if (keyword.IsCancel)
            return;

        // The prompt only gets this far when it was not cancelled, and Min and Max keep the value
        // within 1 to 100000, so the cast cannot overflow.
        int scale = (int)picked.Value!;

        using var work = await s.BusyAsync(Strings.Busy_AnnotateScale + scale.ToString(System.Globalization.CultureInfo.InvariantCulture));
        using var tx = s.StartTransaction(this.LocalName);

        // Remove only strips annotations of the chosen scale and returns early, so the detail
        // keyword plays no part on this path.
        if (keyword.IsKeyword(Strings.Remove))
        {
            var removed = ScaleAnnotation.Remove(document, tx, scale);
            tx.Commit();
            s.Ui.WriteLine(Strings.Msg_AnnotationRemoved(removed, scale));
            return;
        }

        var result = ScaleAnnotation.Annotate(
            document, tx, s.TextMeasurer, scale, detail: !keyword.IsKeyword(Strings.Scale));
        tx.Commit();

        s.Ui.WriteLine(Summary(result));
    }

    /// <summary>
    /// One-line summary of a scale annotation run. Omitted sides are reported only when there
    /// are any.
    /// </summary>
    public static string Summary(ScaleAnnotationResult r)
    {
        var line = Strings.Msg_AnnotationApplied(r.Scale, r.Detail ? Strings.Detail : Strings.Estate,
            r.Lots, r.Quadras, r.Streets, r.PublicAreas, r.Created.Count,
            string.Join(Strings.S, r.Layers));
        // The omitted-sides note is appended only when at least one side was left out, keeping the
        // usual line short.
        return r.OmittedSides > 0
            ? line + Strings.Msg_AnnotationSides(r.OmittedSides)
            : line;
    }
}
