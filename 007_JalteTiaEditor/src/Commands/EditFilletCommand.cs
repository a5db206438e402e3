/*
 * Runs the interactive fillet or chamfer command on 2D geometry. The user picks two objects, or
 * one polyline, and the corner where they meet is replaced by an arc, a bevel segment or a sharp
 * join, all inside one transaction. RunAsync repeats StepAsync, which reads the first pick or an
 * option keyword, then a second pick with a live preview, and passes both to PlanCorner.
 * PlanCorner handles a polyline against itself, a line against a polyline, or two separate
 * objects, and returns a CornerPlan that ApplyCorner writes into the transaction. Each applied
 * corner pushes a savepoint so the Undo option can step back one corner at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor.Geometry;
using JalteTia.Editor.Input;

namespace JalteTia.Editor.Commands;

/// <summary>Concordância (fillet) ou chanfro (chamfer) de 2D.</summary>
internal sealed class EditFilletCommand
{
    /// <summary>
    /// Portuguese prompt and message texts. {0} and {1} are format placeholders for the current
    /// default value and, in the distance prompt, for which distance is being asked.
    /// </summary>
    public const string FilletFirstPrompt = "Selecionar primeiro objeto ou [desFazer/Polilinha/Raio/Aparar/múlTiplo]:";
    public const string ChamferFirstPrompt = "Selecionar primeira linha ou [desFazer/Polilinha/Distância/Ângulo/Aparar/Método/múlTiplo]:";
    public const string FilletSecondPrompt = "Selecionar segundo objeto ou selecionar com a tecla Shift pressionada para aplicar canto ou [Raio]:";
    public const string ChamferSecondPrompt = "Selecionar a segunda linha ou selecionar com a tecla Shift pressionada para aplicar canto ou [Distância/Ângulo/Método]:";
    public const string FilletRadiusPrompt = "Especificar raio de concordância <{0}>:";
    public const string ChamferDistancePrompt = "Especificar {0} distância do chanfro <{1}>:";
    public const string ChamferLengthPrompt = "Especificar comprimento do chanfro na primeira linha <{0}>:";
    public const string ChamferAnglePrompt = "Especificar ângulo do chanfro na primeira linha <{0}>:";
    public const string TrimModePromptText = "Inserir opção de modo 'Aparar' [Aparar/Não aparar] <{0}>:";
    public const string ChamferMethodPrompt = "Inserir método de aparar [Distância/âNgulo] <{0}>:";
    public const string FilletPolylinePrompt = "Selecionar polilinha 2D ou [Raio]:";
    public const string NotA2DPolylineText = "O objeto selecionado não é uma polilinha 2D";
    public const string LinesParallelText = "As linhas são paralelas";
    public const string NoPolylineIntersectionText = "Não é possível encontrar intersecção entre segmentos da linha e da polilinha.";
    public const string LinesDivergeText = "As linhas divergem";
    public const string LinesNotCoplanarText = "As linhas são não coplanares.";
    public const string RadiusTooLargeText = "Raio da concordância é grande demais";
    public const string ChamferTooLargeText = "Distância do chanfro é grande demais";
    public const string ChamferPolylinePrompt = "Selecionar polilinha 2D ou [Distância/Ângulo/Método]:";
    public const string CommandFullyUndoneText = "O comando foi desfeito completamente.";

    /// <summary>
    /// Keyword lists are parsed once from paired local and global keyword strings and shared by
    /// every instance. Both the fillet second-pick list and the fillet polyline list offer only the
    /// radius keyword.
    /// </summary>
    private static readonly KeywordList FilletFirstKeywords = KeywordList.Parse(Strings.EditCommands.FilletFirstKeywordsLocal, Strings.EditCommands.FilletFirstKeywordsGlobal);
    private static readonly KeywordList ChamferFirstKeywords = KeywordList.Parse(Strings.EditCommands.ChamferFirstKeywordsLocal, Strings.EditCommands.ChamferFirstKeywordsGlobal);
    private static readonly KeywordList FilletSecondKeywords = KeywordList.Parse(Strings.EditCommands.RadiusKeywordLocal, Strings.EditCommands.RadiusKeyword);
    private static readonly KeywordList ChamferSecondKeywords = KeywordList.Parse(Strings.EditCommands.ChamferSecondKeywordsLocal, Strings.EditCommands.ChamferSecondKeywordsGlobal);
    private static readonly KeywordList TrimKeywords = KeywordList.Parse(Strings.EditCommands.TrimKeywordsLocal, Strings.EditCommands.TrimKeywordsGlobal);
    private static readonly KeywordList MethodKeywords = KeywordList.Parse(Strings.EditCommands.MethodKeywordsLocal, Strings.EditCommands.MethodKeywordsGlobal);
    private static readonly KeywordList FilletPolylineKeywords = KeywordList.Parse(Strings.EditCommands.RadiusKeywordLocal, Strings.EditCommands.RadiusKeyword);

    /// <summary>
    /// _transaction is assigned only in RunAsync, so StepAsync and everything it calls must run
    /// inside RunAsync. _savepoints holds one savepoint for each corner that actually changed the
    /// drawing, which is what the Undo option pops. Once _multiple is set it stays set for the rest
    /// of the command.
    /// </summary>
    private readonly EditorSession _session;
    private readonly bool _chamfer;
    private readonly Stack<int> _savepoints;
    private Transaction _transaction;
    private bool _multiple;

    /// <summary>
    /// When chamfer is true the same flow computes bevels from distances or a length and angle
    /// instead of arcs from a radius.
    /// </summary>
    public EditFilletCommand(EditorSession session, bool chamfer)
    {
        _session = session;
        _chamfer = chamfer;
        _savepoints = new Stack<int>();
    }

    /// <summary>
    /// D holds per-session command defaults (trim mode, chamfer method) and S holds drawing
    /// settings (radius, chamfer distances, length and angle). Only changes to S are followed by
    /// MarkModified.
    /// </summary>
    private CommandDefaults D => _session.Defaults;
    private DrawingSettings S => _session.Document.Settings;
    private string What => _chamfer ? Strings.EditCommands.Chamfer : Strings.EditCommands.Fillet;

    /// <summary>
    /// These are the refusal messages for unsupported entity types and for picking the same object
    /// twice. The text depends on whether this is a fillet or a chamfer.
    /// </summary>
    private string EntitiesRefused => _chamfer ? Strings.EditCommands.ChamferEntitiesRefused : Strings.EditCommands.FilletEntitiesRefused;

    private string SelfRefused => _chamfer ? Strings.EditCommands.ChamferSelfRefused : Strings.EditCommands.FilletSelfRefused;

    /// <summary>
    /// The loop ends on Step.End, such as a cancel or empty input, or on the first Step.Done unless
    /// Multiple was chosen. In both cases the transaction commits, so corners applied before a
    /// cancel are kept. Step.Again repeats the first-pick prompt.
    /// </summary>
    public async Task RunAsync()
    {
        _session.WriteLine(SelectOptions());
        using var transaction = _session.StartTransaction(_chamfer ? Strings.Undo.Chamfer : Strings.Undo.Fillet);
        _transaction = transaction;
        while (true)
        {
            var step = await StepAsync();
            if (step == Step.End || step == Step.Done && !_multiple)
            {
                transaction.Commit();
                return;
            }
        }
    }

    /// <summary>
    /// Builds the status line of current settings. For a fillet it shows trim mode and radius. For
    /// a chamfer by angle it shows length and angle, with a different prefix and angle token when
    /// trim is off. Otherwise it shows distances A and B.
    /// </summary>
    private string SelectOptions()
    {
        if (!_chamfer)
            return Strings.EditCommands.SelectFirstObjectOptions + (D.TrimMode ? Strings.EditCommands.TrimToken : Strings.EditCommands.NoTrimToken) + Strings.EditCommands.MultipleToken + _session.FormatLinear(S.FilletRadius);
        if (D.ChamferByAngle)
        {
            if (!D.TrimMode)
                return Strings.EditCommands.SelectFirstLineNoTrimAngleOptions + _session.FormatLinear(S.ChamferLength) + Strings.EditCommands.AngleTokenNoTrim + _session.FormatLinear(S.ChamferAngle);
            return Strings.EditCommands.SelectFirstLineTrimAngleOptions + _session.FormatLinear(S.ChamferLength) + Strings.EditCommands.AngleToken + _session.FormatLinear(S.ChamferAngle);
        }
        return (D.TrimMode ? Strings.EditCommands.SelectFirstLineTrimOptions : Strings.EditCommands.SelectFirstLineNoTrimOptions)
            + Strings.EditCommands.DistanceToken + _session.FormatLinear(S.ChamferA) + Strings.EditCommands.AngleToken + _session.FormatLinear(S.ChamferB);
    }

    /// <summary>
    /// Performs one round: a first pick or option, then a second pick and one corner. Option
    /// keywords return Again so the first prompt is shown again. A cancelled option prompt returns
    /// End, which ends the whole command.
    /// </summary>
    private async Task<Step> StepAsync()
    {
        var keywords = _chamfer ? ChamferFirstKeywords : FilletFirstKeywords;
        var (pick, keyword) = await SelectObjectAsync(_chamfer ? Strings.EditCommands.SelectFirstLinePrompt : Strings.EditCommands.SelectFirstObjectPrompt, keywords);
        if (!pick.HasValue && keyword == null)
            return Step.End;

        // Undo pops the most recent savepoint and rolls back to it, removing exactly one applied
        // corner or polyline pass. With an empty stack nothing happens, and the prompt is simply
        // repeated.
        if (keyword == Strings.EditCommands.UndoKeyword)
        {
            if (_savepoints.Count > 0)
            {
                _transaction.RollbackTo(_savepoints.Pop());
                _transaction.Flush();
                // The fully-undone message appears only when the last savepoint is popped, meaning
                // the transaction is back to its starting state.
                if (_savepoints.Count == 0)
                    _session.WriteLine(Strings.EditCommands.CommandFullyUndone);
            }
            return Step.Again;
        }
        if (keyword == Strings.EditCommands.PolylineKeyword)
            return await FilletPolylineAsync();
        // After the first prompt, a successful option change continues only in interactive
        // sessions. AfterOptionStep returns End when the UI is not interactive.
        if (keyword == Strings.EditCommands.RadiusKeyword)
            return await SetRadiusAsync() ? AfterOptionStep() : Step.End;
        if (keyword == Strings.EditCommands.DistanceKeyword)
            return await SetChamferDistancesAsync() ? AfterOptionStep() : Step.End;
        if (keyword == Strings.EditCommands.AngleKeyword)
            return await SetChamferLengthAngleAsync() ? AfterOptionStep() : Step.End;
        if (keyword == Strings.EditCommands.TrimKeyword)
        {
            var trim = await _session.GetKeywordAsync(new KeywordPrompt
            {
                Message = string.Format(Strings.EditCommands.TrimModePrompt, D.TrimMode ? Strings.EditCommands.TrimModeTrimLabel : Strings.EditCommands.TrimModeNoTrimLabel),
                Keywords = TrimKeywords,
                Default = D.TrimMode ? Strings.EditCommands.TrimKeyword : Strings.EditCommands.NoTrimKeyword,
            });
            if (trim.IsCancel) return Step.End;
            // Any keyword other than Trim, such as the no-trim choice, turns trim mode off.
            D.TrimMode = trim.IsKeyword(Strings.EditCommands.TrimKeyword);
            return Step.Again;
        }
        if (keyword == Strings.EditCommands.MethodKeyword)
            return await SetChamferMethodAsync() ? Step.Again : Step.End;
        if (keyword == Strings.EditCommands.MultipleKeyword)
        {
            _multiple = true;
            return Step.Again;
        }

        // The first pick's shift flag is discarded. Only the second pick's shift flag chooses a
        // sharp corner.
        var (first, firstPoint, _) = pick.Value;
        while (true)
        {
            // The first object stays highlighted while the second is chosen, and the highlight is
            // cleared right after the selection returns. A preview callback is supplied only when
            // the UI has command preview enabled.
            _session.Ui.Highlight([first]);
            Func<Vector3d, IReadOnlyList<Entity>> preview = _session.Ui.CommandPreview ? cursor => PreviewCorner(first, firstPoint, cursor) : null;
            var (second, secondKeyword) = await SelectObjectAsync(
                _chamfer ? Strings.EditCommands.SelectSecondLinePrompt : Strings.EditCommands.SelectSecondObjectPrompt,
                _chamfer ? ChamferSecondKeywords : FilletSecondKeywords,
                preview);
            _session.Ui.Highlight([]);
            if (!second.HasValue && secondKeyword == null)
                return Step.End;

            // Option keywords given at the second prompt keep the first pick and ask for the
            // second object again with the new settings. A cancelled option ends the command.
            if (secondKeyword == Strings.EditCommands.RadiusKeyword)
            {
                if (await SetRadiusAsync()) continue;
                return Step.End;
            }
            if (secondKeyword == Strings.EditCommands.DistanceKeyword)
            {
                if (await SetChamferDistancesAsync()) continue;
                return Step.End;
            }
            if (secondKeyword == Strings.EditCommands.AngleKeyword)
            {
                if (await SetChamferLengthAngleAsync()) continue;
                return Step.End;
            }
            if (secondKeyword == Strings.EditCommands.MethodKeyword)
            {
                if (await SetChamferMethodAsync()) continue;
                return Step.End;
            }

            var (secondEntity, secondPoint, shift) = second.Value;
            // A savepoint is taken before applying the corner. If the operation count did not move
            // past it, ApplyCorner wrote nothing, usually because PlanCorner reported an error, so
            // the savepoint is discarded. Undo then never rolls back an empty step.
            _savepoints.Push(_transaction.Savepoint());
            ApplyCorner(first, firstPoint, secondEntity, secondPoint, shift);
            if (_savepoints.Peek() == _transaction.OperationCount) _savepoints.Pop(); // nothing valid got applied this pass
            else _transaction.Flush();
            // Done is returned even when the corner failed with an error message. Outside Multiple
            // mode a failed pick therefore still ends the command.
            return Step.Done;
        }
    }

    /// <summary>
    /// Lets scripted or non-interactive input set one option and then stop, instead of waiting for
    /// another pick.
    /// </summary>
    private Step AfterOptionStep()
    {
        if (!_session.Ui.IsInteractive)
            return Step.End;
        return Step.Again;
    }

    /// <summary>
    /// Loops until it gets a pick on an entity, a matching keyword, or an end signal. A null input
    /// or blank text returns (null, null), which callers treat as ending the command. Osnap
    /// override text, unknown input kinds, unparsable text and points that hit no entity all ask
    /// again.
    /// </summary>
    private async Task<((Entity Entity, Vector3d Point, bool Shift)? Pick, string Keyword)> SelectObjectAsync(string prompt, KeywordList keywords, Func<Vector3d, IReadOnlyList<Entity>> preview = null)
    {
        while (true)
        {
            var input = await _session.Ui.GetInputAsync(new InputRequest
            {
                Prompt = prompt,
                Kind = InputKind.Selection,
                Preview = preview,
                Pick = PickFilters.Any,
            });
            Vector3d point;
            Entity hit = null;
            bool shift = false;
            switch (input)
            {
                case null:
                    return (null, null);
                case PointInput pointInput:
                    point = pointInput.Point;
                    hit = pointInput.Hit?.Entity;
                    shift = pointInput.Shift;
                    break;
                case TextInput textInput:
                    var txt = textInput.Text.Trim();
                    if (txt.Length == 0)
                        return (null, null);
                    if (EditorSession.TryParseOsnapOverride(txt, out _))
                        continue;
                    var keyword = keywords.Match(txt);
                    if (keyword != null)
                        return (null, keyword);
                    // Text that is neither an osnap override nor a keyword is parsed as a
                    // coordinate relative to the last point using the session's angle settings.
                    // The point is then used to pick an entity below.
                    if (!InputParser.TryParsePoint(txt, _session.LastPoint, _session.Angles, out point))
                    {
                        _session.WriteLine(Strings.EditCommands.InvalidPointAndOptions);
                        _session.WriteLine(Strings.Coordinates.SpecifyPoint + (_chamfer ? Strings.EditCommands.MethodToken : Strings.EditCommands.MultipleRadiusToken));
                        continue;
                    }
                    break;
                default:
                    continue;
            }
            // A pick that carries its own hit entity is used directly. Typed coordinates fall back
            // to a pick at that point.
            var entity = hit ?? _session.PickAt(PickFilters.Any, point)?.Entity;
            if (entity == null)
                continue;
            return ((entity, point, shift), null);
        }
    }

    /// <summary>
    /// Negative radii are let through the prompt and then rejected with a message, returning false,
    /// so a negative value ends the command. A radius of zero is accepted and gives sharp corners.
    /// </summary>
    private async Task<bool> SetRadiusAsync()
    {
        var res = await _session.GetDistanceAsync(new DistancePrompt { Message = string.Format(Strings.Prompting.SpecifyNewRadiusBracket, _session.FormatLinear(S.FilletRadius)), Default = S.FilletRadius, RequirePositive = false });
        if (!res.IsOk) return false;
        if (res.Value < 0) { _session.WriteLine(Strings.EditCommands.RadiusMustBeNonNegative); return false; }
        S.FilletRadius = res.Value;
        _session.Document.MarkModified();
        return true;
    }

    /// <summary>
    /// The second distance defaults to the first value just entered. For example, entering 5 makes
    /// the second prompt default to 5. Both are stored as absolute values, and choosing distances
    /// switches the chamfer method to two distances.
    /// </summary>
    private async Task<bool> SetChamferDistancesAsync()
    {
        var first = await _session.GetDistanceAsync(new DistancePrompt { Message = string.Format(Strings.Prompting.SpecifyChamferDistanceBracket, Strings.EditCommands.FirstDistance, _session.FormatLinear(S.ChamferA)), Default = S.ChamferA, RequirePositive = false });
        if (!first.IsOk) return false;
        var second = await _session.GetDistanceAsync(new DistancePrompt { Message = string.Format(Strings.Prompting.SpecifyChamferDistanceBracket, Strings.EditCommands.SecondDistance, _session.FormatLinear(first.Value)), Default = first.Value, RequirePositive = false });
        if (!second.IsOk) return false;
        S.ChamferA = Math.Abs(first.Value);
        S.ChamferB = Math.Abs(second.Value);
        D.ChamferByAngle = false;
        _session.Document.MarkModified();
        return true;
    }

    /// <summary>
    /// S.ChamferAngle is kept in radians and converted to degrees only for the prompt text. For
    /// example, 0.7853981634 rad is shown as 45. The stored angle is negated when the session
    /// measures angles clockwise, and the method switches to length and angle.
    /// </summary>
    private async Task<bool> SetChamferLengthAngleAsync()
    {
        var length = await _session.GetDistanceAsync(new DistancePrompt { Message = string.Format(Strings.Prompting.SpecifyChamferLengthBracket, _session.FormatLinear(S.ChamferLength)), Default = S.ChamferLength, RequirePositive = false });
        if (!length.IsOk) return false;
        var degrees = S.ChamferAngle * 180d / Math.PI;
        var angle = await _session.GetAngleAsync(new AnglePrompt { Message = string.Format(Strings.Prompting.SpecifyChamferAngleBracket, _session.FormatDegrees(degrees)), Default = S.ChamferAngle, BasePoint = null });
        if (!angle.IsOk) return false;
        S.ChamferLength = Math.Abs(length.Value);
        S.ChamferAngle = _session.Angles.Clockwise ? -angle.Value : angle.Value;
        D.ChamferByAngle = true;
        _session.Document.MarkModified();
        return true;
    }

    /// <summary>
    /// Only the method flag changes, so the document is not marked modified here. Any keyword other
    /// than Angle selects two distances.
    /// </summary>
    private async Task<bool> SetChamferMethodAsync()
    {
        var res = await _session.GetKeywordAsync(new KeywordPrompt { Message = string.Format(Strings.Prompting.MethodBracketDefault, D.ChamferByAngle ? Strings.EditCommands.LengthAndAngleToken : Strings.EditCommands.TwoDistancesToken), Keywords = MethodKeywords, Default = D.ChamferByAngle ? Strings.EditCommands.AngleKeyword : Strings.EditCommands.DistanceKeyword });
        if (res.IsCancel) return false;
        D.ChamferByAngle = res.IsKeyword(Strings.EditCommands.AngleKeyword);
        return true;
    }

    /// <summary>
    /// Corners every vertex of one 2D polyline with the current radius or chamfer settings, asking
    /// again until a usable polyline is picked. Option keywords loop back, cancelled options end
    /// the command, and a missing pick ends it too.
    /// </summary>
    private async Task<Step> FilletPolylineAsync()
    {
        while (true)
        {
            var (pick, keyword) = await SelectObjectAsync(
                _chamfer ? Strings.EditCommands.SelectChamferPolylinePrompt : Strings.EditCommands.SelectFilletPolylinePrompt,
                _chamfer ? ChamferSecondKeywords : FilletPolylineKeywords);

            bool? optionResult = null;
            if (keyword == Strings.EditCommands.RadiusKeyword)
                optionResult = await SetRadiusAsync();
            else if (keyword == Strings.EditCommands.DistanceKeyword)
                optionResult = await SetChamferDistancesAsync();
            else if (keyword == Strings.EditCommands.AngleKeyword)
                optionResult = await SetChamferLengthAngleAsync();
            else if (keyword == Strings.EditCommands.MethodKeyword)
                optionResult = await SetChamferMethodAsync();
            if (optionResult.HasValue)
            {
                if (optionResult.Value) continue;
                return Step.End;
            }

            if (!pick.HasValue)
                return Step.End;
            // Entities that are not polylines, 3D polylines, and polylines for which
            // PlanarCurve.From(polyline, true) returns null all give the not-a-2D-polyline message
            // and a new prompt.
            if (pick.Value.Entity is not Polyline polyline || polyline.Is3D || PlanarCurve.From(polyline, true) is not { } curve)
            {
                _session.WriteLine(Strings.EditCommands.NotA2DPolyline);
                continue;
            }

            List<Seg> segments;
            int corners, skipped, rejected;
            bool changed;
            // CornerPolyline is called in one of three ways: fillet uses the radius with zero
            // distances; chamfer by distances uses A and B; chamfer by angle uses the length plus
            // the angle.
            if (!_chamfer)
                (segments, corners, skipped, changed) = FilletOps.CornerPolyline(curve, S.FilletRadius, out rejected, 0d, 0d, false, null);
            else if (!D.ChamferByAngle)
                (segments, corners, skipped, changed) = FilletOps.CornerPolyline(curve, 0d, out rejected, S.ChamferA, S.ChamferB, true, null);
            else
                (segments, corners, skipped, changed) = FilletOps.CornerPolyline(curve, 0d, out rejected, S.ChamferLength, 0d, true, S.ChamferAngle);

            // A savepoint is pushed only when the polyline changed, so Undo has nothing to revert
            // for a pass that changed nothing. The summary is printed either way.
            if (changed)
            {
                _savepoints.Push(_transaction.Savepoint());
                JalteTia.Editing.GeometryHelper.SplitBoundary(_transaction, polyline, [(segments, polyline.IsClosed)], true);
                _transaction.Flush();
            }

            // Reports how many corners were processed, then how many were rejected or skipped,
            // choosing singular or plural nouns for a count of 1.
            _session.WriteLine($"{Strings.EditCommands.PolylineSummaryPrefix}{corners}{Strings.EditCommands.PolylineSummaryInfix}{(corners == 1 ? Strings.EditCommands.SingularNoun : Strings.EditCommands.PluralNoun)}{Strings.EditCommands.PolylineSummarySuffix}{What}");
            if (rejected > 0)
                _session.WriteLine($"{rejected}{Strings.Common.Separator}{(rejected == 1 ? Strings.EditCommands.ItemSingular : Strings.EditCommands.ItemPlural)}{Strings.EditCommands.RejectedSuffix}");
            if (skipped > 0)
                _session.WriteLine($"{skipped}{Strings.Common.Separator}{(skipped == 1 ? Strings.EditCommands.ItemSingular : Strings.EditCommands.ItemPlural)}{Strings.EditCommands.SkippedSuffix}");
            return Step.Done;
        }
    }

    /// <summary>
    /// Applies a plan in order: edits replace entities' geometry through SplitBoundary, erased
    /// entities are removed, and the bridge arc or bevel is built as a new entity. A null plan only
    /// prints its error, when there is one.
    /// </summary>
    private void ApplyCorner(Entity first, Vector3d firstPoint, Entity second, Vector3d secondPoint, bool sharp)
    {
        var plan = PlanCorner(first, firstPoint, second, secondPoint, sharp, out var error);
        if (plan == null)
        {
            if (error != null)
                _session.WriteLine(error);
            return;
        }
        foreach (var (entity, segments, closed) in plan.Edits)
            JalteTia.Editing.GeometryHelper.SplitBoundary(_transaction, entity, [(segments, closed)], true);
        foreach (var entity in plan.Erase)
            _transaction.Erase(entity, null);
        var bridge = plan.Bridge;
        if (bridge != null)
        {
            // The bridge copies the template entity's properties. When the two objects sit on
            // different layers it is moved to the current layer with by-layer properties, and it
            // is placed in draw order just above plan.Above.
            var bridgeEntity = CurveFactory.Build(plan.BridgeTemplate, [bridge], false);
            if (plan.BridgeOnCurrentLayer)
                ApplyCurrentLayer(bridgeEntity);
            _transaction.AddAbove(bridgeEntity, plan.Above, null);
        }
    }

    /// <summary>
    /// Builds preview entities for the corner the cursor would make, treating the cursor as the
    /// second pick point and never as a sharp corner. Errors are ignored, and an empty list means
    /// no preview. Erasures are not shown, and edits with no segments are skipped.
    /// </summary>
    private IReadOnlyList<Entity> PreviewCorner(Entity first, Vector3d firstPoint, Vector3d cursor)
    {
        var second = _session.PickAt(PickFilters.Any, cursor)?.Entity;
        if (second == null)
            return Array.Empty<Entity>();
        var plan = PlanCorner(first, firstPoint, second, cursor, false, out _);
        if (plan == null)
            return Array.Empty<Entity>();
        var preview = new List<Entity>();
        foreach (var (entity, segments, closed) in plan.Edits)
        {
            if (segments.Count > 0)
                preview.Add(CurveFactory.Build(entity, segments, closed));
        }
        var bridge = plan.Bridge;
        if (bridge != null)
            preview.Add(CurveFactory.Build(plan.BridgeTemplate, [bridge], false));
        return preview;
    }

    /// <summary>
    /// Chooses the planning path. The same entity twice is a polyline self-corner. A line with a 2D
    /// polyline in trim mode extends the polyline. Everything else is two simple segments. The
    /// result is either a plan or null with an error message.
    /// </summary>
    private CornerPlan PlanCorner(Entity first, Vector3d firstPoint, Entity second, Vector3d secondPoint, bool sharp, out string error)
    {
        error = null;
        if (ReferenceEquals(first, second))
        {
            // Picking one object twice only works for a 2D polyline with at least two segments.
            // The corner is then made between the two picked segments.
            if (first is Polyline polyline && !polyline.Is3D)
            {
                var curve = PlanarCurve.From(polyline);
                if (curve != null && curve.Count >= 2)
                    return PlanPolylineCorner(polyline, curve, firstPoint, secondPoint, sharp, out error);
            }
            error = SelfRefused;
            return null;
        }
        if (AreNonCoplanar(first, second))
        {
            error = Strings.EditCommands.LinesNotCoplanar;
            return null;
        }

        // The line-to-polyline path is used only in trim mode. With trim off, a polyline falls
        // through to SegmentOf, which returns null for it and gives the refused message.
        bool lineWithPolyline = D.TrimMode
            && (first is Polyline { Is3D: false } && second is Line || first is Line && second is Polyline { Is3D: false });
        if (lineWithPolyline)
        {
            if (((Polyline)(first is Polyline ? first : second)).IsClosed)
            {
                error = Strings.EditCommands.PolylineEndRequired;
                return null;
            }
            return PlanLineToPolyline(first, firstPoint, second, secondPoint, sharp, out error);
        }

        var firstSeg = SegmentOf(first);
        var secondSeg = SegmentOf(second);
        // Only lines, arcs and circles are accepted. A chamfer also requires both to be straight
        // segments.
        if (firstSeg == null || secondSeg == null || _chamfer && (firstSeg is not LineSeg || secondSeg is not LineSeg))
        {
            error = EntitiesRefused;
            return null;
        }
        var corner = Corner(firstSeg, firstPoint, secondSeg, secondPoint, sharp, out error);
        if (corner == null)
            return null;

        var plan = new CornerPlan();
        // With trim mode off the original objects are left untouched and only the bridge is added.
        if (D.TrimMode)
        {
            AddTrim(plan, first, corner.First);
            AddTrim(plan, second, corner.Second);
        }
        var bridge = corner.Bridge;
        if (bridge != null)
        {
            var space = _session.Document.CurrentSpace;
            plan.Bridge = bridge;
            plan.BridgeTemplate = first;
            // The bridge goes above whichever object has the higher sort key. When the two objects
            // share a layer it keeps the first object's layer and properties.
            plan.BridgeOnCurrentLayer = !ReferenceEquals(first.Layer, second.Layer);
            plan.Above = space.SortKeyOf(first) > space.SortKeyOf(second) ? first : second;
        }
        return plan;
    }

    /// <summary>
    /// Joins two segments of the same polyline. Like the other paths, it returns null with an error
    /// when the request is refused. The segments must be adjacent or have exactly one segment
    /// between them. In the one-between case that middle segment is dropped, and the outer two are
    /// extended to meet.
    /// </summary>
    private CornerPlan PlanPolylineCorner(Polyline polyline, PlanarCurve curve, Vector3d firstPoint, Vector3d secondPoint, bool sharp, out string error)
    {
        error = null;
        int count = curve.Count;
        int firstIndex = SegmentIndex(curve, firstPoint);
        int secondIndex = SegmentIndex(curve, secondPoint);
        if (firstIndex == secondIndex)
        {
            error = SelfRefused;
            return null;
        }

        // forward is the step count from the first to the second index going forward, wrapped into
        // 0..count-1. For example, with count 5, first 4 and second 1: (1-4)%5 = -3, +5 = 2, %5 =
        // 2. A closed curve takes the shorter direction: forward 2 is not more than 5-2 = 3, so
        // from is 4, to is 1 and between is 1.
        int forward = ((secondIndex - firstIndex) % count + count) % count;
        int from, to, between;
        if (!curve.Closed)
        {
            // An open polyline cannot wrap, so the lower index is always from. For indices 1 and
            // 3, between is 3-1-1 = 1.
            from = Math.Min(firstIndex, secondIndex);
            to = Math.Max(firstIndex, secondIndex);
            between = to - from - 1;
        }
        else if (forward <= count - forward)
        {
            from = firstIndex;
            to = secondIndex;
            between = forward - 1;
        }
        else
        {
            from = secondIndex;
            to = firstIndex;
            between = count - forward - 1;
        }
        if (between >= 2)
        {
            error = Strings.EditCommands.LinesDiverge;
            return null;
        }

        var fromSeg = curve.Segs[from];
        var toSeg = curve.Segs[to];
        // When a middle segment is removed, both neighbours must be straight lines so they can be
        // extended to meet. A chamfer needs straight segments in every case.
        if (_chamfer || between == 1)
        {
            if (fromSeg is not LineSeg || toSeg is not LineSeg)
            {
                error = EntitiesRefused;
                return null;
            }
        }
        if (between == 1 && !ExtensionsMeet((LineSeg)fromSeg, (LineSeg)toSeg, out var parallel))
        {
            error = parallel ? Strings.EditCommands.LinesParallel : Strings.EditCommands.LinesDiverge;
            return null;
        }

        // Corner is called with the segments in the user's pick order so each pick point matches
        // its own segment. The trimmed results are then mapped back to from and to.
        bool inOrder = from == firstIndex;
        var corner = inOrder
            ? Corner(fromSeg, firstPoint, toSeg, secondPoint, sharp, out error)
            : Corner(toSeg, firstPoint, fromSeg, secondPoint, sharp, out error);
        if (corner == null)
            return null;

        var trimmedFrom = inOrder ? corner.First : corner.Second;
        var trimmedTo = inOrder ? corner.Second : corner.First;
        var rawBridge = corner.Bridge;
        // The bridge is oriented so it starts at the end of the trimmed from segment, keeping the
        // rebuilt polyline's segments continuous in order.
        var bridge = rawBridge != null
            ? Seg.Dist(rawBridge.Start, trimmedFrom.End) <= Seg.Dist(rawBridge.End, trimmedFrom.End) ? rawBridge : rawBridge.Reversed()
            : null;

        var plan = new CornerPlan();
        // Without trim the polyline is left as it is. The plan only adds the bridge as a separate
        // entity styled like the polyline and drawn above it.
        if (!D.TrimMode)
        {
            if (bridge != null)
            {
                plan.Bridge = bridge;
                plan.BridgeTemplate = polyline;
                plan.Above = polyline;
            }
            return plan;
        }

        var segments = new List<Seg>();
        // In the non-wrapping case the segments before from and after to are kept, and segments
        // strictly between from and to are dropped. When the corner wraps past the closing vertex,
        // the kept run is to+1..from-1, which lies between the trimmed to and trimmed from.
        if (to > from)
        {
            segments.AddRange(curve.Segs.Take(from));
            segments.Add(trimmedFrom);
            if (bridge != null)
                segments.Add(bridge);
            segments.Add(trimmedTo);
            segments.AddRange(curve.Segs.Skip(to + 1));
        }
        else
        {
            segments.Add(trimmedTo);
            for (int index = to + 1; index < from; index++)
                segments.Add(curve.Segs[index]);
            segments.Add(trimmedFrom);
            if (bridge != null)
                segments.Add(bridge);
        }
        // Segments shorter than 1e-9 are removed, such as a trim that used up a whole segment or a
        // zero-radius bridge.
        segments.RemoveAll(s => s.Length < 1e-9);
        plan.Edits.Add((polyline, segments, curve.Closed));
        return plan;
    }

    /// <summary>
    /// Maps a point to the segment whose parameter range holds it by flooring its curve parameter.
    /// For example, 2.7 gives 2. Clamping keeps the end parameter (Count) and any out-of-range
    /// value on a valid index.
    /// </summary>
    private static int SegmentIndex(PlanarCurve curve, Vector3d point)
    {
        return Math.Clamp((int)Math.Floor(curve.ParamOf(point)), 0, curve.Count - 1);
    }

    /// <summary>
    /// Solves first.End + t*d1 = second.Start + s*d2 with 2D cross products, giving alongFirst = t
    /// and alongSecond = s. The segments meet only if t ≥ 0 and s ≤ 0, each within 1e-9, meaning
    /// the meeting point lies past the first segment's end and before the second segment's start.
    /// Nearly parallel directions, judged by a cross product scaled to their lengths, report
    /// parallel.
    /// </summary>
    private static bool ExtensionsMeet(LineSeg first, LineSeg second, out bool parallel)
    {
        var firstDir = first.End - first.Start;
        var secondDir = second.End - second.Start;
        double cross = Seg.Cross(firstDir, secondDir);
        parallel = Math.Abs(cross) < 1e-12 * Math.Max(1d, firstDir.Length * secondDir.Length);
        if (parallel)
            return false;
        var gap = second.Start - first.End;
        double alongFirst = Seg.Cross(gap, secondDir) / cross;
        double alongSecond = Seg.Cross(gap, firstDir) / cross;
        return alongFirst >= -1e-09 && alongSecond <= 1e-09;
    }

    /// <summary>
    /// Only checks two Line entities; any other pair counts as coplanar. Parallel lines have no
    /// unique common plane, so they are also treated as coplanar.
    /// </summary>
    private static bool AreNonCoplanar(Entity first, Entity second)
    {
        if (first is not Line a || second is not Line b)
            return false;
        var normal = Vector3d.Cross(a.End - a.Start, b.End - b.Start);
        double length = normal.Length;
        if (length < 1e-12 * Math.Max(1d, (a.End - a.Start).Length * (b.End - b.Start).Length))
            return false;
        // The distance from b.Start to the plane through a.Start whose normal is the cross product
        // of both directions must stay within 1e-9 for the lines to count as coplanar.
        return Math.Abs(Vector3d.Dot(b.Start - a.Start, normal)) / length > 1e-09;
    }

    /// <summary>
    /// Extends an open polyline with a line in trim mode. The corner is made between the picked
    /// polyline segment and the line, and the line is erased. It is then added to the polyline
    /// together with the bridge, and the result is one open polyline.
    /// </summary>
    private CornerPlan PlanLineToPolyline(Entity first, Vector3d firstPoint, Entity second, Vector3d secondPoint, bool sharp, out string error)
    {
        error = null;
        bool firstIsPolyline = first is Polyline;
        var polyline = (Polyline)(firstIsPolyline ? first : second);
        var line = (Line)(firstIsPolyline ? second : first);
        var polylinePoint = firstIsPolyline ? firstPoint : secondPoint;
        var curve = PlanarCurve.From(polyline);
        PlanarCurve lineCurve = null;
        if (curve == null || (lineCurve = PlanarCurve.From(line)) == null)
        {
            error = EntitiesRefused;
            return null;
        }

        int index = SegmentIndex(curve, polylinePoint);
        var segment = curve.Segs[index];
        var lineSegment = lineCurve.Segs[0];
        if (_chamfer && segment is not LineSeg)
        {
            error = EntitiesRefused;
            return null;
        }
        // Corner receives the segments in pick order so each pick point matches its own segment.
        // trimmedSegment and trimmedLine are then recovered from the result.
        var corner = firstIsPolyline
            ? Corner(segment, firstPoint, lineSegment, secondPoint, sharp, out error)
            : Corner(lineSegment, firstPoint, segment, secondPoint, sharp, out error);
        if (corner == null)
            return null;

        var trimmedSegment = firstIsPolyline ? corner.First : corner.Second;
        var trimmedLine = firstIsPolyline ? corner.Second : corner.First;
        // The corner must be at a free end of the polyline. atEnd needs the last segment with its
        // start unchanged, so only its tail was trimmed. atStart needs the first segment with its
        // end unchanged. A one-segment polyline is checked as atEnd first.
        bool atEnd = index == curve.Count - 1 && Seg.Dist(trimmedSegment.Start, segment.Start) < 1e-09;
        bool atStart = !atEnd && index == 0 && Seg.Dist(trimmedSegment.End, segment.End) < 1e-09;
        if (!atEnd && !atStart)
        {
            error = Strings.EditCommands.PolylineEndRequired;
            return null;
        }

        // Starting at the joint, the bridge and then the line are each oriented to begin at the
        // current cursor point, so the added chain runs continuously away from the polyline.
        var joint = atEnd ? trimmedSegment.End : trimmedSegment.Start;
        var added = new List<Seg>();
        var cursor = joint;
        var bridge = corner.Bridge;
        if (bridge != null)
        {
            var oriented = Seg.Dist(bridge.Start, cursor) < Seg.Dist(bridge.End, cursor) ? bridge : bridge.Reversed();
            added.Add(oriented);
            cursor = oriented.End;
        }
        added.Add(Seg.Dist(trimmedLine.Start, cursor) < Seg.Dist(trimmedLine.End, cursor) ? trimmedLine : trimmedLine.Reversed());

        var segments = curve.Segs.ToList();
        segments[index] = trimmedSegment;
        if (atEnd)
            segments.AddRange(added);
        else
            segments.InsertRange(0, Enumerable.Reverse(added).Select(s => s.Reversed()));
        segments.RemoveAll(s => s.Length < 1e-09);

        var plan = new CornerPlan();
        plan.Edits.Add((polyline, segments, false));
        plan.Erase.Add(line);
        return plan;
    }

    /// <summary>
    /// Computes the trimmed pieces and bridge for two segments. A sharp pick sets the chamfer
    /// distances or the fillet radius to zero. On failure it maps CornerFailure to a message, and
    /// any unrecognised failure is reported together with the current radius.
    /// </summary>
    private CornerResult Corner(Seg first, Vector3d firstPoint, Seg second, Vector3d secondPoint, bool sharp, out string error)
    {
        error = null;
        CornerResult result;
        CornerFailure failure;
        if (_chamfer)
        {
            double firstDistance, secondDistance;
            if (sharp)
            {
                firstDistance = 0d;
                secondDistance = 0d;
            }
            else if (D.ChamferByAngle)
            {
                firstDistance = S.ChamferLength;
                // In the length-and-angle method the second distance is derived from the first
                // length and the angle. A null result is turned into -1 so it fails the check
                // below.
                secondDistance = FilletOps.ChamferSecondDistance((LineSeg)first, firstPoint, (LineSeg)second, secondPoint, S.ChamferLength, S.ChamferAngle) ?? -1d;
                if (secondDistance < 0d)
                {
                    error = Strings.EditCommands.ChamferAngleFailed;
                    return null;
                }
            }
            else
            {
                firstDistance = S.ChamferA;
                secondDistance = S.ChamferB;
            }
            result = FilletOps.Chamfer((LineSeg)first, firstPoint, (LineSeg)second, secondPoint, firstDistance, secondDistance, out failure);
        }
        else
        {
            result = FilletOps.Fillet(first, firstPoint, second, secondPoint, sharp ? 0d : S.FilletRadius, out failure);
        }

        if (result == null)
        {
            error = failure switch
            {
                CornerFailure.Parallel => Strings.EditCommands.LinesParallel,
                CornerFailure.Diverge => Strings.EditCommands.LinesDiverge,
                CornerFailure.TooLarge => _chamfer ? Strings.EditCommands.ChamferTooLarge : Strings.EditCommands.RadiusTooLarge,
                _ => Strings.EditCommands.CornerFailedRadius + _session.FormatLinear(S.FilletRadius),
            };
        }
        return result;
    }

    /// <summary>
    /// Resets the bridge to the current layer with by-layer color, line type and line weight, and a
    /// line type scale of 1.
    /// </summary>
    private void ApplyCurrentLayer(Entity entity)
    {
        entity.Layer = _session.Document.CurrentLayer;
        entity.Color = CadColor.ByLayer;
        entity.LineTypeName = Strings.Common.LineTypeByLayer;
        entity.LineWeight = LineWeight.ByLayer;
        entity.LineTypeScale = 1d;
    }

    /// <summary>
    /// Only Line, Arc and Circle entities give a segment, taken as the first segment of their
    /// planar curve. Other types, polylines included, return null.
    /// </summary>
    private static Seg SegmentOf(Entity entity)
    {
        if (entity is Line || entity is Arc || entity is Circle)
            return PlanarCurve.From(entity)?.Segs[0];
        return null;
    }

    /// <summary>
    /// A Circle that is not an Arc is never trimmed. Only the bridge touches it, and the circle
    /// stays whole.
    /// </summary>
    private static void AddTrim(CornerPlan plan, Entity entity, Seg segment)
    {
        if (entity is Circle && entity is not Arc)
            return;
        plan.Edits.Add((entity, new List<Seg> { segment }, false));
    }

    /// <summary>
    /// Edits replace an entity's geometry with the listed segments. Erase removes entities. Bridge
    /// is the new arc or bevel, built from BridgeTemplate's properties and placed above Above.
    /// </summary>
    private sealed class CornerPlan
    {
        public List<(Entity Entity, List<Seg> Segments, bool Closed)> Edits { get; } = new List<(Entity Entity, List<Seg> Segments, bool Closed)>();

        public List<Entity> Erase { get; } = new List<Entity>();

        public Seg Bridge { get; set; }

        public Entity BridgeTemplate { get; set; }

        public bool BridgeOnCurrentLayer { get; set; }

        public Entity Above { get; set; }
    }

    /// <summary>
    /// Again repeats the first-pick prompt, Done means one corner pass finished, and End stops the
    /// command.
    /// </summary>
    private enum Step
    {
        Again = 0,
        Done = 1,
        End = 2,
    }
}
