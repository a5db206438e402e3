/*
 * Lets the user edit one existing hatch entity. RunAsync first picks a target, taking a single
 * pre-selected hatch or asking until a hatch is picked. It then edits the hatch through the hatch
 * dialog when dialogs are enabled and the UI offers one, or otherwise through a keyword prompt
 * that changes one property per run. Every change is made inside a transaction that calls Modify
 * on the hatch before changing it, so each edit can be undone. Re-picking a boundary and
 * recreating boundary objects are separate flows; the dialog can also start the recreation flow.
 */
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Hatching;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor.Geometry;
using JalteTia.Editor.Input;

namespace JalteTia.Editor.Commands;

/// <summary>Edits an existing hatch: its pattern, style, origin, transparency, colour, layer and
/// boundary, through the dialog when one is available and through prompts otherwise.</summary>
public sealed class HatchEditCommand : EditorCommand
{
    /// <summary>Written when a hatch loses its boundary associativity.</summary>
    public const string AssociativityRemoved =
        "A associatividade do limite da hachura foi removida.";

    public override string Name => "HATCHEDIT";
    public override string LocalName => aho.aqe.UG();
    public override IReadOnlyList<string> Aliases => [aho.aqe.Ug(), aho.aqe.UH()];
    private string UndoName => aho.aqe.GA() + LocalName;
    public override string Description => aho.aqe.Uh();

    public override async Task RunAsync(EditorSession s)
    {
        // A null target means the user cancelled selection, so nothing is edited.
        Hatch? target = await AskTargetAsync(s);
        if (target is null) return;

        if (s.UseDialogs && s.Ui.HasHatchDialog)
            await EditViaDialogAsync(s, target);
        else
            await EditPromptingAsync(s, target);
    }

    #region Target selection

    /// <summary>A single pre-selected hatch wins; otherwise ask.</summary>
    private static async Task<Hatch?> AskTargetAsync(EditorSession e)
    {
        // The pre-selection is taken only when it is exactly one hatch; any other pre-selection
        // falls through to an interactive pick.
        var pre = e.Ui.TakePickFirstSelection();
        if (pre is [Hatch h]) return h;

        // The loop leaves only through a return: a null pick means cancel, a hatch is returned,
        // and any other entity prints a message and prompts again.
        while (await ObjectSelector.PickOneAsync(e, PickFilters.Any, aho.aqe.acM(), true) is var pick)
        {
            if (pick is null) return null;
            if (pick.Value.Item1 is Hatch hatch) return hatch;
            e.WriteLine(aho.aqe.acm());
        }
        return null;
    }

    #endregion

    #region Via the dialog

    private async Task EditViaDialogAsync(EditorSession e, Hatch h)
    {
        // The current pattern settings seed the dialog and are used again when the result is
        // applied, so unchanged fields keep their values.
        var cur = HatchPatternSettings.FromEntity(h, e.Defaults);
        var state = HatchCommandSupport.CreateDialogState(e, cur, h.Style, h.IsAssociative, true, false, true, h.Loops.Count)
            with
            {
                Color = HatchEditing.ColorText(h.Color),
                Layer = h.Layer.Name,
                Transparency = h.Transparency.ToString(),
            };

        var r = await e.Ui.ShowHatchDialogAsync(state);
        // Cancelling or closing with any non-Ok action discards the edits, but the
        // RecreateBoundary action still starts the recreation prompts on the unedited hatch.
        if (r is null || r.Action != HatchDialogAction.Ok)
        {
            if (r is { Action: HatchDialogAction.RecreateBoundary })
                await RecreateBoundaryAsync(e, h);
            return;
        }

        var applied = HatchCommandSupport.ApplyDialogState(r.State, cur, e.Defaults);
        using (Transaction t = e.StartTransaction(LocalName))
        {
            // Modify must come before any property change so the transaction records the hatch's
            // prior state for undo.
            t.Modify(h);
            applied.ApplyToEntity(h, e.HatchPatterns, HatchCommandSupport.IsMetric(e));

            // Colour, layer and transparency are each applied only when the field differs from the
            // special text and parses or resolves; otherwise the hatch keeps its current value.
            if (r.State.Color != aho.aqe.ao() && PropertyEdits.TryParseColor(r.State.Color, out var col))
                h.Color = col;
            // A layer that does not exist or is frozen is ignored rather than assigned.
            if (r.State.Layer != aho.aqe.ao() && e.Document.Layers[r.State.Layer] is { IsFrozen: false } layer)
                h.Layer = layer;

            var tr = default(CadTransparency);
            if (r.State.Transparency != aho.aqe.ao() &&
                CadTransparency.TryParse(r.State.Transparency, out tr))
                h.Transparency = tr;

            // Style is always taken from the dialog, even when unchanged.
            h.Style = r.State.Style;

            // The dialog can only remove associativity: a hatch that was already non-associative
            // is not made associative here.
            var lostBoundary = h.IsAssociative && !r.State.Associative;
            if (lostBoundary)
            {
                h.IsAssociative = false;
                h.BoundaryObjects.Clear();
            }
            t.Commit();
            // The message is written after the commit, so it appears only once the change is
            // saved.
            if (lostBoundary)
                e.WriteLine(AssociativityRemoved);
        }
    }

    #endregion

    #region Prompting fallback

    private async Task EditPromptingAsync(EditorSession e, Hatch h)
    {
        var doc = e.Document;
        // The prompt changes one property per run. Each branch either returns on cancel or applies
        // its change as its own undoable transaction through Apply.
        var r = await e.GetKeywordAsync(new KeywordPrompt
        {
            Message  = aho.aqe.acy(),
            Keywords = Options,
            Default  = aho.aqe.acp(),
        });

        if (r.IsCancel) return;
        switch (r.Keyword)
        {
            case var k when k == aho.aqe.acp():
                var cur = HatchPatternSettings.FromEntity(h, e.Defaults);
                if ((await HatchCommandSupport.PromptPatternAsync(e, cur)) is not { } nc) return;
                Apply(e, h, x => nc.ApplyToEntity(x, e.HatchPatterns, HatchCommandSupport.IsMetric(e)));
                break;

            // Unlike the other branches, this keyword is matched against a fixed literal.
            case "Style":
                if ((await HatchCommandSupport.PromptStyleAsync(e, h.Style)) is not { } st) return;
                Apply(e, h, x => x.Style = st);
                break;

            case var k when k == aho.aqe.acz():
                if (h.IsAssociative)
                    Apply(e, h, x =>
                    {
                        x.IsAssociative = false;
                        x.BoundaryObjects.Clear();
                    });
                // The message is printed even when the hatch was already non-associative and
                // nothing changed.
                e.WriteLine(AssociativityRemoved);
                break;

            case var k when k == aho.aqe.acq():
                if ((await HatchCommandSupport.PromptOriginAsync(e, h.PatternOrigin, HatchCommandSupport.BoundsOf(h.Loops))) is not { } o) return;
                Apply(e, h, x =>
                {
                    x.PatternOrigin = o;
                    // The pattern is rebuilt after the origin moves, because the generated pattern
                    // depends on the origin.
                    x.RebuildPattern(e.HatchPatterns, HatchCommandSupport.IsMetric(e));
                });
                break;

            case var k when k == aho.aqe.aDA():
                await RepickBoundaryAsync(e, h);
                break;

            case var k when k == aho.aqe.aDa():
                await RecreateBoundaryAsync(e, h);
                break;

            case var k when k == aho.aqe.acR():
                var trans = await HatchCommandSupport.PromptTransparencyAsync(e, h.Transparency.ToString());
                if (trans is null) return;
                Apply(e, h, x =>
                    x.Transparency = trans == aho.aqe.ao()
                        ? CadTransparency.Parse(doc.Settings.CurrentTransparency)
                        : CadTransparency.Parse(trans));
                break;

            case var k when k == aho.aqe.acr():
                var cText = await HatchCommandSupport.PromptColorAsync(e, h.Color.IsByLayer ? aho.aqe.Bo() :
                    h.Color.IsByBlock ? aho.aqe.BR() : h.Color.ToString());
                if (cText is null) return;
                // The special text selects the document's current colour. Text that does not parse
                // leaves the colour as it was, though a transaction is still recorded.
                var c = cText == aho.aqe.ao() ? doc.Settings.CurrentColor
                    : PropertyEdits.TryParseColor(cText, out var parsed) ? parsed : h.Color;
                Apply(e, h, x => x.Color = c);
                break;

            case var k when k == aho.aqe.Xe():
                var lText = await HatchCommandSupport.PromptLayerAsync(e, h.Layer.Name);
                if (lText is null) return;
                var layer = lText == aho.aqe.ao()
                    ? doc.CurrentLayer : doc.Layers[lText] ?? h.Layer;
                Apply(e, h, x => x.Layer = layer);
                break;

            default:
                e.WriteLine(aho.aqe.tE());
                break;
        }
    }

    /// <summary>Runs one change to the hatch as its own undoable step.</summary>
    private void Apply(EditorSession e, Hatch h, Action<Hatch> change)
    {
        using (Transaction t = e.StartTransaction(UndoName))
        {
            t.Modify(h);
            change(h);
            t.Commit();
        }
    }

    #endregion

    #region Re-picking a plain hatch's boundary

    /// <summary>Gives a plain hatch an associative boundary: picked points trace loops, selected
    /// objects add theirs, and Enter replaces the hatch's loops with everything collected.</summary>
    private async Task RepickBoundaryAsync(EditorSession e, Hatch h)
    {
        // Only non-associative hatches can be re-picked; associative ones get a message and are
        // left alone.
        if (h.IsAssociative)
        {
            e.WriteLine(aho.aqe.acW());
            return;
        }

        var doc = e.Document;
        var loops = new List<CurvePath>();
        var objects = new List<Entity>();
        var seeds = new List<Vector3d>();
        // The hatch being edited is excluded so its own loops are never traced as boundary.
        bool IsCandidate(Entity x) => EditorSession.IsSelectable(x) && !ReferenceEquals(x, h);

        while (true)
        {
            var p = await e.GetPointAsync(new PointPrompt
            {
                Message      = aho.aqe.acw(),
                Keywords     = BoundaryOptions,
                AllowNone    = true,
                InvalidMessage = aho.aqe.kX(),
            });

            if (p.IsCancel) return;

            switch (p.Status)
            {
                // Enter before any loop is collected ends without changing the hatch.
                case PromptStatus.None when loops.Count == 0:
                    return;

                case PromptStatus.None:
                    Commit();
                    return;

                case PromptStatus.Ok:
                    // Each picked point traces a region against all selectable entities in the
                    // current space. The point is stored as a seed flattened to z = 0, for example
                    // (4, 7, 2) becomes (4, 7, 0).
                    var candidates = doc.CurrentSpace.Entities.Where(IsCandidate);
                    var one = HatchBoundary.Trace(
                        HatchBoundary.Collect(doc, candidates), p.Point, h.Style,
                        e.Defaults.HatchGapTolerance);
                    if (one is not null)
                    {
                        seeds.Add(new(p.Point.X, p.Point.Y, 0));
                        loops.AddRange(one.Loops);
                        objects.AddRange(one.Objects);
                    }
                    else
                        e.WriteLine(aho.aqe.acf());
                    break;

                default:
                    // Any other status is treated as the boundary keyword and switches to object
                    // selection. Cancelling that selection abandons everything collected so far.
                    var chosen = await ObjectSelector.SelectAsync(e);
                    if (chosen is null) return;
                    // Loops from selected objects are added without a seed point, so only traced
                    // regions leave seeds.
                    if (HatchBoundary.FromObjects(doc, chosen, h.Style) is { } picked)
                        AddLoops(picked);
                    else
                        e.WriteLine(aho.aqe.acf());
                    break;
            }
        }

        void AddLoops(HatchBoundaryResult a)
        {
            loops.AddRange(a.Loops);
            objects.AddRange(a.Objects);
        }

        void Commit()
        {
            Apply(e, h, x =>
            {
                x.SetLoops(loops);
                x.IsAssociative = true;
                x.BoundaryObjects.Clear();
                // Distinct removes duplicates, since the same object can bound several traced
                // regions or be picked twice.
                x.BoundaryObjects.AddRange(objects.Distinct());
                // Existing seeds are replaced, not merged, so they match the new loops.
                x.SeedPoints.Clear();
                x.SeedPoints.AddRange(seeds);
            });
        }
    }

    #endregion

    #region Recreating boundary objects

    /// <summary>Draws the hatch's loops as polylines above it and, if asked, makes the hatch
    /// associative to them.</summary>
    private async Task RecreateBoundaryAsync(EditorSession e, Hatch h)
    {
        var r = await e.GetKeywordAsync(new KeywordPrompt
        {
            Message  = aho.aqe.acX(),
            Keywords = RecreateOptions,
            Default  = aho.aqe.Tf(),
        });

        if (r.IsCancel) return;
        // This keyword ends the flow with a message and creates no outlines.
        if (r.Keyword == aho.aqe.acx())
        {
            e.WriteLine(aho.aqe.tE());
            return;
        }

        // A null answer means the yes/no prompt was cancelled. The answer defaults to false, so by
        // default the outlines are created without tying the hatch to them.
        bool? associate = await HatchCommand.PromptYesNoAsync(e, aho.aqe.acY(), false);
        if (associate is null) return;

        using (Transaction t = e.StartTransaction(UndoName))
        {
            // Outlines take the hatch's layer and normal, and AddAbove places each one above the
            // hatch.
            var outlines = HatchCommandSupport.ToPolylines(h.Layer, h.Loops);
            foreach (var outline in outlines)
            {
                outline.Normal = h.Normal;
                t.AddAbove(outline, h);
            }

            // When associating, the hatch's boundary list is replaced by exactly the new outlines,
            // which are recorded in the same transaction.
            if (associate.Value)
            {
                t.Modify(h);
                h.IsAssociative = true;
                h.BoundaryObjects.Clear();
                h.BoundaryObjects.AddRange(outlines);
            }
            t.Commit();
        }
    }

    /// <summary>
    /// These keyword lists are parsed once per type and shared by every run of the command.
    /// </summary>
    private static readonly KeywordList Options = KeywordList.Parse(aho.aqe.UI(), aho.aqe.Ui());
    private static readonly KeywordList BoundaryOptions = KeywordList.Parse(aho.aqe.UK(), aho.aqe.Uk());
    private static readonly KeywordList RecreateOptions = KeywordList.Parse(aho.aqe.UJ(), aho.aqe.Uj());

    #endregion
}
