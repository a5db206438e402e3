/*
 * Interactively offsets planar curves. RunAsync first loops over distance and option prompts,
 * writing every choice into the session defaults. It then opens one transaction and hands control
 * to OffsetRun, which repeatedly asks for an object and a side or through point. GhostFor computes
 * the copies both for the live preview and for the real offset. Each committed offset records a
 * savepoint so that Undo can roll it back, and the transaction is committed only after the run
 * returns.
 */
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor.Drafting;
using JalteTia.Editor.Geometry;
using JalteTia.Editor.Input;
using JalteTia.Rendering;

namespace JalteTia.Editor.Commands;

/// <summary>
/// OFFSET — copy an arc, circle, ellipse, spline, line, polyline or xline at a constant
/// distance or through a picked point, mirroring AutoCAD. The copy shows as a live ghost;
/// one pick offsets it, then the command goes on with the next object until Esc or exit.
/// The erase and layer options are kept in the session defaults.
/// </summary>
public sealed class OffsetCommand : EditorCommand
{
    private static readonly KeywordList DistanceKeywords = KeywordList.Parse("Através/Múltiplo/Desfazer/Sair", "t/ms/ss/sk");
    private static readonly KeywordList SelectKeywords = KeywordList.Parse("Desfazer/Sair", "ss/sk");
    private static readonly KeywordList SidePointInput = KeywordList.Parse("Múltiplo/Desfazer/Sair", "ms/ss/sk");
    private static readonly KeywordList MultipleKeywords = KeywordList.Parse("Desfazer", "ss");
    private static readonly KeywordList SourceErase = KeywordList.Parse("Apagar/Sair", "pg/sa");
    private static readonly KeywordList Layer = KeywordList.Parse("Atual/Origem", "co/or");

    public override string Name => Strings.OFFSETCMD_NAME;
    public override string LocalName => Strings.OFFSETCMD_LOCAL_NAME;
    public override IReadOnlyList<string> Aliases => [Strings.OFFSETCMD_ALIAS];
    public override string Description => Strings.OFFSETCMD_DESCRIPTION;

    // ---- strings -------------------------------------------------------------------------
    public const string DistanceThrough = "Especificar distância de deslocamento ou [Através/aPagar/Camada] <Através>:";
    public const string DistanceValue = "Especificar distância de deslocamento ou [Através/aPagar/Camada] <{0}>:";
    public const string SelectObject = "Selecionar objeto a deslocar ou [Sair/Desfazer] <Sair>:";
    public const string SidePoint = "Especificar ponto do lado a deslocar ou [Sair/Múltiplo/Desfazer] <Sair>:";
    public const string ThroughPoint = "Especificar ponto de passagem ou [Sair/Múltiplo/Desfazer] <Sair>:";
    public const string SideMultiple = "Especificar ponto do lado a deslocar ou [Sair/Desfazer] <próximo objeto>:";
    public const string ThroughMultiple = "Especificar ponto de passagem ou [Sair/Desfazer] <próximo objeto>:";
    public const string ErasePrompt = "Apagar objeto de origem após deslocar? [Sim/Não] <{0}>:";
    public const string LayerPrompt = "Inserir opção de camada para objetos de deslocamento [Atual/Origem] <{0}>:";
    public const string CannotOffset = "Não é possível deslocar esse objeto.";

    public override async Task RunAsync(EditorSession s)
    {
        CommandDefaults d = s.Defaults;

        // An explicitly selected curve seeds the first pick.
        Entity? seed = s.Ui.TakePickFirstSelection() is { Count: 1 } sel && PlanarCurve.From(sel[0]) is { } ? sel[0] : null;

        // Echoes the current erase, layer and gap-type settings before the first prompt.
        s.WriteLine($"{(d.OffsetErase ? Strings.OFFSETCMD_YES : Strings.OFFSETCMD_NO)} " +
                    $"{(d.OffsetCurrentLayer ? Strings.OFFSETCMD_CURRENT_LAYER : Strings.OFFSETCMD_ORIGIN_LAYER)} " +
                    $"TIPOBR = {d.OffsetGapType}");

        while (true)
        {
            // A positive stored distance is offered as the default and shown in the message;
            // otherwise the prompt advertises through mode.
            PromptResult r = await s.GetDistanceAsync(new DistancePrompt
            {
                Message = d.OffsetDistance > 0 ? string.Format(Strings.OFFSETCMD_DISTANCE_VALUE_PROMPT, s.FormatLinear(d.OffsetDistance)) : Strings.OFFSETCMD_DISTANCE_THROUGH_PROMPT,
                Keywords = DistanceKeywords,
                AllowNone = true,
                Default = d.OffsetDistance > 0 ? d.OffsetDistance : null,
            }).ConfigureAwait(true);
            // Cancelling here returns before any transaction is opened, so nothing is recorded.
            if (r.IsCancel) return;
            // A None result is treated the same as choosing the through keyword.
            if (r.Status == PromptStatus.None || r.IsKeyword(Strings.OFFSETCMD_KEYWORD_THROUGH))
            {
                // Through mode is encoded in the distance itself: OffsetRun.Through tests for a
                // distance of zero or less. A typed distance of 0 stored below therefore also
                // behaves as through.
                d.OffsetDistance = -1; // Through
                break;
            }
            if (r.IsKeyword(Strings.OFFSETCMD_KEYWORD_ERASE))
            {
                PromptResult k = await s.GetKeywordAsync(new KeywordPrompt
                {
                    Message = string.Format(Strings.OFFSETCMD_ERASE_PROMPT, (d.OffsetErase ? Strings.OFFSETCMD_YES : Strings.OFFSETCMD_NO)),
                    Keywords = SourceErase,
                    Default = d.OffsetErase ? Strings.OFFSETCMD_KEYWORD_YES : Strings.OFFSETCMD_KEYWORD_NO,
                }).ConfigureAwait(true);
                if (k.IsCancel) return;
                d.OffsetErase = k.IsKeyword(Strings.OFFSETCMD_KEYWORD_YES);
                // After an option changes, the loop returns to the distance prompt, so several
                // options can be set before a distance is given.
                continue;
            }
            if (r.IsKeyword(Strings.OFFSETCMD_KEYWORD_CURRENT_LAYER))
            {
                PromptResult k = await s.GetKeywordAsync(new KeywordPrompt
                {
                    Message = string.Format(Strings.OFFSETCMD_LAYER_PROMPT, (d.OffsetCurrentLayer ? Strings.OFFSETCMD_CURRENT_LAYER : Strings.OFFSETCMD_ORIGIN_LAYER)),
                    Keywords = Layer,
                    Default = d.OffsetCurrentLayer ? Strings.OFFSETCMD_KEYWORD_CURRENT_LAYER_UPPERCASE : Strings.OFFSETCMD_KEYWORD_CURRENT,
                }).ConfigureAwait(true);
                if (k.IsCancel) return;
                d.OffsetCurrentLayer = k.IsKeyword(Strings.OFFSETCMD_KEYWORD_CURRENT_LAYER_UPPERCASE);
                // The new layer choice is saved in the defaults, and the loop goes back to the
                // distance prompt.
                continue;
            }
            d.OffsetDistance = r.Value;
            break;
        }

        using Transaction tx = s.StartTransaction(LocalName);
        // The distance and options are fixed for the whole run; OffsetRun reads them from
        // s.Defaults rather than from parameters.
        await new OffsetRun(s, tx).RunAsync(seed).ConfigureAwait(true);
        // Commit runs however the run ended, including Esc or exit, so copies made before that are
        // kept; only Undo removes them.
        tx.Commit();
    }

    /// <summary>One OFFSET run: copies accumulate in the transaction, each one with its own
    /// savepoint so that Undo rolls back the latest offset.</summary>
    private sealed class OffsetRun(EditorSession s, Transaction tx)
    {
        /// <summary>
        /// Holds one savepoint id per successful Offset call. Popping it in LIFO order undoes
        /// offsets newest first, even across different source objects.
        /// </summary>
        private readonly Stack<int> undos = new();

        private bool Through => s.Defaults.OffsetDistance <= 0;

        /// <summary>The whole run; ends on Esc, Enter or exit.</summary>
        public async Task RunAsync(Entity? first = null)
        {
            // The seed gets the same highlight and side prompt as a picked object. A false result
            // ends the run, while null falls through to the selection loop.
            if (first is not null)
            {
                s.Ui.Highlight([first]);
                bool? w = await PickSide(first).ConfigureAwait(true);
                s.Ui.Highlight([]);
                if (w is false) return;
            }
            while (true)
            {
                // A null input ends the run.
                UserInput pick = await s.Ui.GetInputAsync(new InputRequest { Prompt = Strings.OFFSETCMD_SELECT_OBJECT_PROMPT, Kind = InputKind.Selection, Keywords = SelectKeywords, Pick = PickFilters.Any }).ConfigureAwait(true);
                if (pick is null) return;

                Entity? hit = null;
                Vector3d point;
                switch (pick)
                {
                    case PointInput pi:
                        point = pi.Point;
                        hit = pi.Hit?.Entity;
                        break;
                    case TextInput ti:
                        string text = ti.Text.Trim();
                        // Empty text acts like the default exit.
                        if (text.Length == 0 || SelectKeywords.Match(text) == Strings.OFFSETCMD_KEYWORD_SKIP_UPPERCASE) return;
                        // An object-snap override typed here has no meaning for selection, so it
                        // is ignored and the prompt repeats.
                        if (EditorSession.TryParseOsnapOverride(text, out _)) continue;
                        if (SelectKeywords.Match(text) == Strings.OFFSETCMD_KEYWORD_UNDO)
                        {
                            Undo();
                            continue;
                        }
                        // A typed coordinate is parsed relative to the last point, and the object
                        // is then looked up at that point.
                        if (!InputParser.TryParsePoint(text, s.LastPoint, s.Angles, out point))
                        {
                            s.WriteLine(Strings.CMD_INVALID_POINT);
                            continue;
                        }
                        break;
                    // Any other input kind simply re-prompts.
                    default:
                        continue;
                }

                // An entity already hit by the pointer pick is preferred; otherwise a pick at the
                // point is attempted.
                Entity? entity = hit ?? s.PickAt(PickFilters.Any, point)?.Entity;
                if (entity is null) continue;
                // Only entities that PlanarCurve.From can convert are offset.
                if (PlanarCurve.From(entity) is null) { s.WriteLine(Strings.OFFSETCMD_CANNOT_OFFSET); continue; }

                s.Ui.Highlight([entity]);
                bool? keep = await PickSide(entity).ConfigureAwait(true);
                s.Ui.Highlight([]);
                if (keep is false) return;
            }
        }

        /// <summary>Offsets to one side; false on Esc or exit (abort the whole run), null to go on with the next object.</summary>
        private async Task<bool?> PickSide(Entity entity)
        {
            // The preview delegate recomputes the ghost copies for every cursor position.
            PromptResult p = await s.GetPointAsync(new PointPrompt { Message = Through ? Strings.OFFSETCMD_THROUGH_POINT_PROMPT : Strings.OFFSETCMD_SIDE_POINT_PROMPT, Keywords = SidePointInput, AllowNone = true, Preview = t => Preview(entity, t) }).ConfigureAwait(true);
            // Here Enter, Esc and exit all end the whole run; only in Multiple does Enter move on
            // to the next object.
            if (p.IsCancel || p.Status == PromptStatus.None || p.IsKeyword(Strings.OFFSETCMD_KEYWORD_SKIP_UPPERCASE)) return false;

            if (p.IsKeyword(Strings.OFFSETCMD_KEYWORD_UNDO))
            {
                // Undo may roll back an offset made from an earlier object, because the savepoint
                // stack is shared across the run.
                Undo();
                return null;
            }
            if (p.IsKeyword(Strings.OFFSETCMD_KEYWORD_MULTIPLE))
            {
                return await MultipleSides(entity).ConfigureAwait(true);
            }
            // The result of Offset is ignored. Even when no copy is made, for example on a zero
            // through distance, the run moves on to the next object.
            Offset(entity, p.Point);
            return null;
        }

        /// <summary>Multiple: each pick offsets the latest copy again; Enter goes on with the next object, Esc or exit ends the run.</summary>
        private async Task<bool?> MultipleSides(Entity entity)
        {
            // Each new copy becomes the next source, so picks step outward. With a distance of 5,
            // the second pick offsets the first copy and lands 10 from the original.
            var sources = new Stack<Entity>();
            sources.Push(entity);
            while (true)
            {
                Entity current = sources.Peek();
                PromptResult r = await s.GetPointAsync(new PointPrompt { Message = Through ? Strings.OFFSETCMD_THROUGH_MULTIPLE_PROMPT : Strings.OFFSETCMD_SIDE_MULTIPLE_PROMPT, Keywords = MultipleKeywords, AllowNone = true, Preview = t => Preview(current, t) }).ConfigureAwait(true);
                if (r.IsCancel || r.IsKeyword(Strings.OFFSETCMD_KEYWORD_SKIP_UPPERCASE)) return false;
                if (r.Status == PromptStatus.None) return null;
                if (r.IsKeyword(Strings.OFFSETCMD_KEYWORD_UNDO))
                {
                    // Only copies made in this step are undone; the picked object stays the source.
                    if (sources.Count > 1 && Undo())
                        sources.Pop();
                    continue;
                }
                // A failed offset leaves the current source unchanged.
                Entity? made = Offset(current, r.Point);
                if (made is not null)
                    sources.Push(made);
            }
        }

        /// <summary>Rolls back the latest offset; false when there is none.</summary>
        private bool Undo()
        {
            // With no recorded offset, nothing is rolled back and the caller sees false.
            if (undos.Count == 0) return false;
            // Rolling back to the savepoint taken before the latest offset removes all of its
            // copies and any source erase together.
            tx.RollbackTo(undos.Pop());
            tx.Flush();
            return true;
        }
        
        /// <summary>The copies that a pick at <paramref name="target"/> would make, for the live ghost.</summary>
        private IReadOnlyList<Entity> Preview(Entity entity, Vector3d target)
        {
            // The preview only builds entities and never touches the transaction, so the ghost is
            // never committed.
            return GhostFor(entity, target);
        }
        
        private Entity? Offset(Entity entity, Vector3d target)
        {
            // The same computation as the preview is used, so the committed copies match the
            // ghost.
            List<Entity> ghost = GhostFor(entity, target);
            // No savepoint is taken for an empty result, so Undo never consumes a step that
            // changed nothing.
            if (ghost.Count == 0) return null;

            // When OffsetAll yields several passes, the first copy is the one returned for
            // Multiple chaining.
            Entity last = ghost[0];
            // The savepoint is taken before adding and erasing, so one rollback reverts both.
            undos.Push(tx.Savepoint());
            foreach (Entity e in ghost)
                tx.AddAbove(e, entity);
            // The source is erased only when the erase option is on and the source is found among
            // the current space's entities.
            if (s.Defaults.OffsetErase && s.Document.CurrentSpace.Entities.Contains(entity))
                tx.Erase(entity);
            tx.Flush();
            return last;
        }
        
        /// <summary>The offset copies of the curve: through the target point or at the set distance, on the target's side.</summary>
        private List<Entity> GhostFor(Entity entity, Vector3d target)
        {
            var result = new List<Entity>();
            var curve = PlanarCurve.From(entity);
            if (curve is null) return result;
            // In through mode, the distance is the gap from the curve to the picked point, so a
            // pick 3 units from a line gives a copy 3 units away.
            double distance = Through ? curve.DistanceTo(target) : s.Defaults.OffsetDistance;
            // A pick on the curve in through mode gives a near-zero distance, so no copies are
            // produced.
            if (distance <= 1e-12) return result;
            // The signed side from SideOf, multiplied by the distance, selects the target's side;
            // the gap type is passed through from the defaults.
            foreach (var pass in CurveOps.OffsetAll(curve, CurveOps.SideOf(curve, target) * distance, s.Defaults.OffsetGapType))
            {
                // Joints are sealed only for a closed source whose pass starts where it ends,
                // within 1e-9.
                bool sealJoints = curve.Closed && Seg.Dist(pass[0].Start, pass[^1].End) < 1e-9;
                var e = CurveFactory.Build(entity, pass, sealJoints);
                // Without the current-layer option, the copy keeps whatever layer
                // CurveFactory.Build gives it.
                if (s.Defaults.OffsetCurrentLayer) e.Layer = s.Document.CurrentLayer;
                result.Add(e);
            }
            return result;
        }
    }
}
