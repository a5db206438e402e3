/*
 * Runs one interactive TRIM or EXTEND session inside a single transaction, committed when the user
 * ends the loop or cancels a keyword option. ExecuteAsync reads picks, typed points and keywords;
 * each pick goes through RunOnAsync to Apply, which turns the entity into a PlanarCurve, gathers
 * boundary curves from Candidates, asks CurveOps to extend or trim, and swaps in the result
 * through ReplaceWithPieces. The boundary list, curve cache, boundary set and crossing flags are
 * shared state, so ResetCaches must run whenever the boundaries, the mode or the undo position
 * change. Each operation sits between PushUndoMark and CloseUndoMark, which lets the Undo keyword
 * roll back one operation at a time. ResultPreview reuses Candidates to show hover previews.
 */
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor.Geometry;
using JalteTia.Editor.Input;
using JalteTia.Rendering;

namespace JalteTia.Editor.Commands;

/// <summary>
/// TRIM / EXTEND: trim cuts a picked object back between its nearest cutting
/// edges, removing the picked side; extend lengthens the picked end of an open
/// curve to the nearest boundary edge. Shift-picking an object performs the
/// other operation, so one run can trim some objects and extend others.
/// </summary>
internal sealed class TrimExtendCommand
{
    public const string TrimObjectPrompt = "Selecione o objeto a ser aparado ou pressione shift para estender ou";
    public const string ExtendObjectPrompt = "Selecione o objeto a ser estendido, pressione shift e selecione para aparar ou";
    public const string SelectCuttingEdgesText = "Selecionar limites de recorte ...";
    public const string SelectBoundaryEdgesText = "Selecionar arestas de limite...";
    public const string SelectObjectsOrModePrompt = "Selecionar objetos ou [mOdo] <selecionar tudo>:";
    public const string TrimModePromptFormat = "Insira uma opção de modo de recorte [Rápido/Padrão] <{0}>:";
    public const string ProjectionPromptFormat = "Inserir uma opção de projeção [Nenhuma/Ucs/Vista] <{0}>:";
    public const string EdgeModePromptFormat = "Inserir um modo de extensão de aresta implícita [Estender/Não estender] <{0}>:";
    public const string EraseSelectPromptText = "Selecionar objetos a serem apagados ou <sair>:";
    public const string EraseNextPromptText = "Selecionar objetos a serem apagados:";
    public const string FullyUndoneText = "O comando foi desfeito completamente.";
    public const string CannotTrimText = "Não é possível APARAR este objeto.";
    public const string CannotExtendText = "Não é possível ESTENDER este objeto.";
    public const string CannotExtendClosedPolylineText = "Não é possível estender uma polilinha fechada.";

    private readonly EditorSession _session;
    /// <summary>
    /// Base operation of the run; RunOnAsync flips it for shift-picks, while fence picks keep it
    /// unchanged.
    /// </summary>
    private readonly bool _isExtend;
    /// <summary>Undo stack of <see cref="Transaction.Savepoint"/> values taken before each operation; Undo rolls back to the last one.</summary>
    private readonly Stack<int> _undoMarks;
    /// <summary>
    /// Keyed by reference. A null curve is cached as well, so an entity that isn't a curve is
    /// converted only once. MarkChanged drops single entries and ResetCaches clears it all.
    /// </summary>
    private readonly Dictionary<Entity, (PlanarCurve? Curve, Rect2d Bounds)> _curveCache;
    /// <summary>Per-candidate edge flags, reset to unknown whenever the boundary set changes.</summary>
    private readonly Dictionary<Entity, bool?> _crossingFlags;
    /// <summary>
    /// Reference set built lazily from _boundaries for IsBoundary lookups; ReplaceWithPieces keeps
    /// it in step, and ResetCaches drops it.
    /// </summary>
    private HashSet<Entity>? _boundarySet;
    /// <summary>
    /// Assigned at the start of ExecuteAsync; every helper that dereferences it with ! depends on
    /// that having happened.
    /// </summary>
    private Transaction? _transaction;
    /// <summary>
    /// Null means every selectable entity in the current space is a boundary, which covers quick
    /// mode and an empty boundary selection.
    /// </summary>
    private List<Entity>? _boundaries;
    /// <summary>
    /// Passed to CurveOps.Trim and to the trim preview. When true, no boundary prompt is shown and
    /// the Edge keyword is hidden.
    /// </summary>
    private bool _quickMode;

    /// <summary>
    /// Offered only inside the boundary selection prompt, where it lets the user switch mode before
    /// picking edges.
    /// </summary>
    private static readonly KeywordList ModeKeywords = KeywordList.Parse(Strings.ModeGlobal(), Strings.ModeLocal());
    private static readonly KeywordList QuickModeKeywords = KeywordList.Parse(Strings.QuickModeGlobal(), Strings.QuickModeLocal());
    /// <summary>
    /// Indexed directly with defaults.ProjectionMode in HandleKeywordAsync, so its items must cover
    /// every stored mode value.
    /// </summary>
    private static readonly KeywordList ProjectionKeywords = KeywordList.Parse(Strings.ProjectionGlobal(), Strings.ProjectionLocal());
    private static readonly KeywordList EdgeModeKeywords = KeywordList.Parse(Strings.EdgeModeGlobal(), Strings.EdgeModeLocal());

    public TrimExtendCommand(EditorSession session, bool isExtend)
    {
        _session = session;
        _isExtend = isExtend;
        _undoMarks = [];
        // Reference equality keys both maps by entity identity, not by any overridden Equals.
        _curveCache = new Dictionary<Entity, (PlanarCurve? Curve, Rect2d Bounds)>(ReferenceEqualityComparer.Instance);
        _crossingFlags = new Dictionary<Entity, bool?>(ReferenceEqualityComparer.Instance);
    }

    /// <summary>
    /// Used as the transaction name.
    /// </summary>
    private string LocalName => _isExtend ? Strings.ExtendCommandName() : Strings.TrimCommandName();
    /// <summary>
    /// Gives the nested ResultPreview access to the session.
    /// </summary>
    private EditorSession Session => _session;

    public async Task ExecuteAsync()
    {
        CommandDefaults defaults = _session.Defaults;
        // A stored setting wins. Without one, an interactive UI starts in quick mode and so skips
        // the boundary prompt.
        _quickMode = defaults.TrimQuickMode ?? _session.Ui.IsInteractive;
        _session.WriteLine(Strings.SettingsProjection()
                            + ProjectionLabel(defaults.ProjectionMode)
                            + Strings.SettingsEdge()
                            + (defaults.ExtendEdges ? Strings.ExtendLabel() : Strings.NoneLabel())
                            + Strings.SettingsMode()
                            + (_quickMode ? Strings.QuickLabel() : Strings.StandardLabel()));

        using Transaction tr = _session.StartTransaction(LocalName);
        // Kept in a field so savepoints, erasing, rollback and splitting can use the same
        // transaction from helper methods.
        _transaction = tr;

        // Standard mode asks for the boundary edges up front; quick mode
        // treats every candidate edge as a boundary.
        if (!_quickMode && !await SelectBoundariesAsync())
        {
            return;
        }

        // Cleared only after an ignored osnap override, so that the prompt repeats without the
        // hint line.
        bool announce = true;
        while (true)
        {
            if (announce)
            {
                _session.WriteLine(_isExtend ? Strings.ExtendPickHint() : Strings.TrimPickHint());
            }

            announce = true;
            // Rebuilt on every turn because Undo appears only while marks exist and Edge only in
            // standard mode.
            KeywordList keywords = BuildKeywords();
            // Created fresh for each prompt, so its caches never show a result from before the
            // last operation.
            ResultPreview? preview = _session.Ui.CommandPreview ? new ResultPreview(this) : null;

            UserInput? input = await _session.Ui.GetInputAsync(new InputRequest
            {
                Prompt = Strings.KeywordPromptOpen() + string.Join(Strings.KeywordSeparator(), keywords.Items.Select(static kw => kw.Local)) + Strings.KeywordPromptClose(),
                Kind = InputKind.Selection,
                Pick = PickFilters.Any,
                Keywords = keywords,
                // A hovered object previews the result: the extended curve for
                // EXTEND, the removed part for TRIM.
                Preview = preview is null || !_isExtend ? null : preview.ExtendPreview,
                RemovalPreview = preview is null || _isExtend ? null : preview.TrimPreview
            });
            switch (input)
            {
                // Ending input commits, which keeps every operation done so far.
                case null:
                    tr.Commit();
                    return;
                case PointInput point:
                    // Passes the highlighted entity, if any, so RunOnAsync uses it instead of
                    // hit-testing again.
                    await RunOnAsync(point.Point, point.Shift, point.Hit?.Entity);
                    break;
                case TextInput text:
                    string t = text.Text.Trim();
                    if (t.Length == 0) // empty -> done
                    {
                        tr.Commit();
                        return;
                    }
                    // An osnap override typed here is accepted and ignored;
                    // the prompt is shown again without the hint line.
                    if (EditorSession.TryParseOsnapOverride(t, out _))
                    {
                        announce = false;
                        break;
                    }
                    string? kw = keywords.Match(t);
                    if (kw is not null)
                    {
                        // A cancelled option still commits, so earlier trims and extends survive.
                        if (!await HandleKeywordAsync(kw))
                        {
                            tr.Commit();
                            return;
                        }

                        break;
                    }
                    // Anything else is a typed coordinate: one pick at that point.
                    if (InputParser.TryParsePoint(t, _session.LastPoint, _session.Angles, out Vector3d at))
                    {
                        await RunOnAsync(at, false);
                    }
                    else
                    {
                        _session.WriteLine(Strings.InvalidInput());
                        _session.WriteLine(_isExtend ? Strings.ExtendInvalidHint() : Strings.TrimInvalidHint());
                    }
                    break;
            }
        }
    }

    private KeywordList BuildKeywords()
    {
        // The globals and locals lists are built in step, so the nth global name pairs with the
        // nth local name when parsed.
        List<string> globals = [];
        List<string> locals = [];
        if (_isExtend)
        {
            Add(Strings.BoundaryEdgesGlobal(), Strings.BoundaryEdgesLocal());
        }
        else
        {
            Add(Strings.CuttingEdgesGlobal(), Strings.CuttingEdgesLocal());
        }

        Add(Strings.FenceGlobal(), Strings.FenceLocal());
        Add(Strings.CrossingGlobal(), Strings.CrossingLocal());
        Add(Strings.ModeGlobal(), Strings.ModeLocal());
        Add(Strings.ProjectGlobal(), Strings.ProjectLocal());
        // Offered only in standard mode.
        if (!_quickMode)
        {
            Add(_isExtend ? Strings.ExtendEdgeGlobal() : Strings.TrimEdgeGlobal(), Strings.EdgeLocal());
        }

        if (!_isExtend)
        {
            Add(Strings.EraseGlobal(), Strings.EraseLocal());
        }

        // Offered only when at least one operation can be rolled back.
        if (_undoMarks.Count > 0)
        {
            Add(Strings.UndoGlobal(), Strings.UndoLocal());
        }

        return KeywordList.Parse(string.Join(Strings.KeywordSeparator(), globals), string.Join(Strings.KeywordSeparator(), locals));

        // The single place both lists grow, which keeps their order matched.
        void Add(string global, string local)
        {
            globals.Add(global);
            locals.Add(local);
        }
    }

    // Runs one keyword option; false means the command was cancelled.
    private async Task<bool> HandleKeywordAsync(string keyword)
    {
        // Returns true to keep the pick loop going. Keywords that don't match any branch fall
        // through to true and do nothing.
        CommandDefaults defaults = _session.Defaults;

        if (keyword == Strings.CuttingEdgesLocal() || keyword == Strings.BoundaryEdgesLocal())
        {
            // Choosing edges explicitly forces standard mode. Cancelling the selection ends the
            // command.
            _quickMode = false;
            return await SelectBoundariesAsync();
        }

        if (keyword == Strings.FenceLocal())
        {
            List<Vector3d>? points = await ObjectSelector.GetPolylinePointsAsync(_session, Strings.FencePointPrompt(), Strings.FenceNextPointPrompt(), false);
            if (points is null)
            {
                // A null point list means the fence prompt was cancelled.
                return false;
            }

            // With fewer than two points there is no fence segment, so nothing runs and the loop
            // continues.
            if (points.Count >= 2)
            {
                // The whole fence shares one undo mark, so a single Undo reverts every object it
                // touched.
                PushUndoMark();
                foreach ((Entity entity, Vector3d at) in FenceHits(points))
                {
                    Apply(entity, at, _isExtend, true);
                }

                CloseUndoMark();
            }

            return true;
        }

        if (keyword == Strings.CrossingLocal())
        {
            PromptResult first = await _session.GetPointAsync(new PointPrompt { Message = Strings.FirstCornerPrompt() });
            if (!first.IsOk)
            {
                // A cancel ends the command; any other result that isn't OK just returns to the
                // pick loop.
                return !first.IsCancel;
            }

            Vector3d? corner = await _session.GetCornerAsync(Strings.OppositeCornerPrompt(), first.Point, SelectionArea.Crossing);
            if (corner is not { } second)
            {
                // A missing opposite corner counts as a cancel.
                return false;
            }

            CrossingSelect(first.Point, second, _isExtend);
            return true;
        }

        if (keyword == Strings.ModeLocal())
        {
            PromptResult mode = await _session.GetKeywordAsync(new KeywordPrompt
            {
                Message = string.Format(Strings.TrimModePrompt(), _quickMode ? Strings.QuickLabel() : Strings.StandardLabel()),
                Keywords = QuickModeKeywords,
                Default = _quickMode ? Strings.QuickKeyword() : Strings.StandardKeyword()
            });
            if (mode.IsCancel)
            {
                return false;
            }

            bool quick = mode.IsKeyword(Strings.QuickKeyword());
            // Saved even when unchanged, so the next run starts with this mode.
            defaults.TrimQuickMode = quick;
            if (quick == _quickMode)
            {
                return true;
            }

            _quickMode = quick;
            // Switching either way drops the boundary list. Quick mode then uses every selectable
            // entity; standard mode asks for boundaries again, and cancelling that ends the
            // command.
            _boundaries = null;
            ResetCaches();
            return quick || await SelectBoundariesAsync();
        }

        if (keyword == Strings.ProjectLocal())
        {
            PromptResult projection = await _session.GetKeywordAsync(new KeywordPrompt
            {
                Message = string.Format(Strings.ProjectionPrompt(), ProjectionKeywords.Items[defaults.ProjectionMode].Local),
                Keywords = ProjectionKeywords,
                Default = ProjectionKeywords.Items[defaults.ProjectionMode].Global
            });
            if (projection.IsCancel)
            {
                return false;
            }

            string? chosen = projection.Keyword;
            // None maps to 0, View to 2 and anything else to 1, the same numbering ProjectionLabel
            // uses.
            defaults.ProjectionMode = chosen == Strings.NoneKeyword() ? 0 : chosen == Strings.ViewKeyword() ? 2 : 1;
            return true;
        }

        if (keyword == Strings.EdgeLocal())
        {
            PromptResult edge = await _session.GetKeywordAsync(new KeywordPrompt
            {
                Message = string.Format(Strings.EdgeModePrompt(), defaults.ExtendEdges ? Strings.ExtendLabel() : Strings.NoExtendLabel()),
                Keywords = EdgeModeKeywords,
                Default = defaults.ExtendEdges ? Strings.ExtendKeyword() : Strings.NoExtendKeyword()
            });
            if (edge.IsCancel)
            {
                return false;
            }

            // Changes how intersections are found in Apply and disables the spatial windowing in
            // Candidates.
            defaults.ExtendEdges = edge.IsKeyword(Strings.ExtendKeyword());
            return true;
        }

        if (keyword == Strings.EraseLocal())
        {
            SelectionOutcome outcome = await ObjectSelector.SelectAsync(_session, new SelectionOptions
            {
                Prompt = Strings.EraseSelectPrompt(),
                NextPrompt = Strings.EraseNextPrompt(),
                UsePickFirst = false
            });
            if (outcome.IsCancel)
            {
                return false;
            }

            List<Entity>? picked = outcome.Entities;
            if (picked is { Count: > 0 })
            {
                PushUndoMark();
                // Erased inside the transaction, then flagged as gone so Candidates never offers
                // them as edges again.
                _transaction!.Erase(picked, null);
                MarkChanged(picked, false);
                CloseUndoMark();
            }

            return true;
        }

        if (keyword == Strings.UndoLocal())
        {
            if (_undoMarks.Count > 0)
            {
                // Rolls back to the savepoint taken before the latest operation. Caches are reset
                // because entities may reappear or vanish.
                _transaction!.RollbackTo(_undoMarks.Pop());
                _transaction.Flush();
                ResetCaches();
                if (_undoMarks.Count == 0)
                {
                    _session.WriteLine(Strings.CommandFullyUndone());
                }
            }

            return true;
        }

        return true;
    }

    // Boundary selection for standard mode. An empty selection means every
    // selectable entity is a boundary; the mode keyword may switch to quick
    // mode instead.
    private async Task<bool> SelectBoundariesAsync()
    {
        // Loops until the user makes an actual selection or picks quick mode; returns false only
        // on cancel.
        SelectionOutcome outcome;
        while (true)
        {
            _session.WriteLine(_isExtend ? Strings.SelectBoundaryEdges() : Strings.SelectCuttingEdges());
            SelectionOptions options = new()
            {
                Prompt = Strings.SelectObjectsOrMode(),
                NextPrompt = Strings.SelectObjectsNext(),
                Keywords = ModeKeywords,
                UsePickFirst = false // boundaries always take a fresh select
            };
            outcome = await ObjectSelector.SelectAsync(_session, options);
            if (outcome.IsCancel)
            {
                return false;
            }

            // No keyword means the result is a selection, which may be empty.
            if (outcome.Keyword is null)
            {
                break;
            }

            PromptResult m = await _session.GetKeywordAsync(new KeywordPrompt
            {
                Message = string.Format(Strings.TrimModePrompt(), Strings.StandardLabel()),
                Keywords = QuickModeKeywords,
                Default = Strings.StandardKeyword()
            });
            if (m.IsCancel)
            {
                return false;
            }

            // Quick mode ends boundary selection at once, with every selectable entity acting as a
            // boundary.
            if (m.IsKeyword(Strings.QuickKeyword()))
            {
                _session.Defaults.TrimQuickMode = true;
                _quickMode = true;
                _boundaries = null;
                ResetCaches();
                return true;
            }

            // Standard: ask for the boundaries again.
            _session.Defaults.TrimQuickMode = false;
        }

        // An empty selection is stored as null, the same as "every selectable entity".
        _boundaries = outcome.Entities.Count == 0 ? null : outcome.Entities;
        // The boundary set changed, so cached curves and presence flags are no longer valid.
        ResetCaches();
        return true;
    }

    private void PushUndoMark()
    {
        // The mark is later compared with OperationCount, so the savepoint value is used as an
        // operation count.
        _undoMarks.Push(_transaction!.Savepoint());
    }

    // Drops the mark again when the operation changed nothing.
    private void CloseUndoMark()
    {
        // Must follow a PushUndoMark, because Peek throws on an empty stack. If no operation was
        // recorded since the mark, the mark is dropped so that Undo never targets a no-op.
        if (_undoMarks.Peek() == _transaction!.OperationCount)
        {
            _undoMarks.Pop();
            return;
        }

        _transaction.Flush();
    }

    // One trim/extend pick at `point`. A pick on empty space starts a
    // crossing window at that point.
    private async Task RunOnAsync(Vector3d point, bool shift, Entity? lit = null)
    {
        // Shift flips the operation: in EXTEND (_isExtend true) a shift-pick gives extend = false,
        // so the object is trimmed; in TRIM a shift-pick extends it.
        bool extend = _isExtend != shift;
        Entity? target = lit ?? _session.PickAt(PickFilters.Any, point)?.Entity;
        if (target is null)
        {
            // Empty space starts a crossing window whose first corner is the pick point, using the
            // per-pick operation.
            Vector3d? corner = await _session.GetCornerAsync(Strings.OppositeCornerPrompt(), point, SelectionArea.Crossing);
            if (corner is { } second)
            {
                CrossingSelect(point, second, extend);
            }

            return;
        }

        // One undo mark per single pick.
        PushUndoMark();
        Apply(target, point, extend, false);
        CloseUndoMark();
    }

    private void CrossingSelect(Vector3d first, Vector3d second, bool extend)
    {
        // Without a display list nothing can be window-selected, so the pick does nothing.
        if (_session.DisplayList is not { } list)
        {
            return;
        }

        // The crossing rectangle is tested in screen terms, allowing for the view twist.
        List<Entity> crossed = SelectionRegion.SelectScreenRectangle(list, first, second, true, _session.Ui.ViewTwist);
        // Each crossed object is picked at its point nearest the window's centre.
        Vector3d center = new((first.X + second.X) / 2, (first.Y + second.Y) / 2, 0);
        PushUndoMark();
        foreach (Entity entity in crossed)
        {
            PlanarCurve? curve = PlanarCurve.From(entity);
            if (curve is not null)
            {
                // The centre is projected onto the curve with ParamOf and then PointAt. That point
                // decides which end is extended or which piece is removed. Entities without a
                // planar curve are skipped silently.
                Apply(entity, curve.PointAt(curve.ParamOf(center)), extend, true);
            }
        }

        CloseUndoMark();
    }

    // Objects crossed by the fence, each with the first point where a fence
    // segment meets it.
    private IEnumerable<(Entity Entity, Vector3d At)> FenceHits(List<Vector3d> points)
    {
        // A lazy iterator: each hit is produced only as the caller's foreach asks for it, while
        // Apply runs between hits.
        if (_session.DisplayList is not { } list)
        {
            yield break;
        }

        foreach (Entity entity in HitTester.SelectFence(list, points))
        {
            PlanarCurve? curve = PlanarCurve.From(entity);
            if (curve is null)
            {
                // A non-curve hit is still handed on, at the first fence point, so Apply can
                // reject it quietly.
                yield return (entity, points[0]);
                continue;
            }

            // Curves picked by the fence test with no crossing found here are skipped.
            if (FirstFenceCrossing(curve, points) is { } hit)
            {
                yield return (entity, hit);
            }
        }
    }

    private static Vector3d? FirstFenceCrossing(PlanarCurve curve, List<Vector3d> points)
    {
        // Fence segments are walked in order and curve segments in order. The first hit wins, even
        // if a later fence segment crosses the curve nearer its start.
        for (int i = 1; i < points.Count; i++)
        {
            LineSeg chord = new(points[i - 1], points[i]);
            for (int j = 0; j < curve.Count; j++)
            {
                foreach (Vector3d hit in SegIntersect.Points(curve.Segs[j], chord))
                {
                    double u = chord.ParamOf(hit);
                    // Only points on the fence chord itself count, with about 1e-9 slack at each
                    // end of its 0..1 range, and the point must lie within 1e-6 of the curve.
                    if (u >= -1e-9 && u <= 1.000000001 && curve.DistanceTo(hit) < 1e-6)
                    {
                        return hit;
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// One object under a trim/extend pick: extend its picked end to the
    /// nearest boundary, or cut it at its intersections with the cutting
    /// edges and remove the picked part. <c>quiet</c> suppresses the
    /// "cannot trim/extend" messages for window and fence picks.
    /// </summary>
    private bool Apply(Entity entity, Vector3d point, bool extend, bool quiet)
    {
        // A fence or window can list an entity that an earlier Apply in the same batch already
        // replaced.
        if (!_session.Document.CurrentSpace.Entities.Contains(entity))
        {
            return false; // an earlier operation already removed it
        }

        PlanarCurve? curve = PlanarCurve.From(entity);
        if (curve is null)
        {
            if (!quiet)
            {
                _session.WriteLine(extend ? Strings.CannotExtend() : Strings.CannotTrim());
            }

            return false;
        }

        // The picked parameter chooses the end to extend or the piece to remove.
        double param = curve.ParamOf(point);
        if (extend)
        {
            // A closed curve has no free end, so it can never be extended.
            if (curve.Closed)
            {
                if (!quiet)
                {
                    _session.WriteLine(entity is Polyline ? Strings.CannotExtendClosedPolyline() : Strings.CannotExtend());
                }

                return false;
            }
            // Boundary curves come from the extension path (nearEnd true). A null result means no
            // boundary was reached, and this is reported as a plain false with no message.
            List<Seg>? extended = CurveOps.Extend(curve, param, Candidates(curve, param, true), _session.Defaults.ExtendEdges);
            if (extended is null)
            {
                return false;
            }

            // An extension always yields one open piece.
            ReplaceWithPieces(entity, [extended], false);
            return true;
        }
        List<double> cuts = [];

        foreach (PlanarCurve candidate in Candidates(curve, param, false))
        {
            // The target is skipped as its own cutting edge.
            if (candidate.Source != entity)
            {
                // With ExtendEdges on, intersections with the implied extensions of edges also
                // count as cuts.
                cuts.AddRange(curve.IntersectionParams(candidate, _session.Defaults.ExtendEdges));
            }
        }

        // A null result means there was nothing to trim at this pick.
        if (CurveOps.Trim(curve, param, cuts, _quickMode) is not { } result)
        {
            return false;
        }

        ReplaceWithPieces(entity, result.Pieces, result.Closed);
        return true;
    }

    // Swaps the original for entities built from the pieces; when the
    // original was a selected boundary, its replacements become boundaries.
    private void ReplaceWithPieces(Entity old, List<List<Seg>> pieces, bool closed)
    {
        // The same closed flag is applied to every piece.
        List<Entity> replacements = JalteTia.Editing.GeometryHelper.SplitBoundary(_transaction!, old, pieces.Select(piece => (piece, closed)).ToList(), true);
        // The original is flagged gone first. If SplitBoundary returns it among the replacements,
        // the next call flags it present again.
        MarkChanged(new Entity[] { old }, false);
        MarkChanged(replacements, true);
        // Pieces of a chosen boundary inherit its boundary role, so later picks can still cut
        // against the split edge.
        if (_boundaries is not null && replacements.Count > 0 && _boundaries.Contains(old))
        {
            foreach (Entity piece in replacements.Where(p => p != old))
            {
                _boundaries.Add(piece);
                _boundarySet?.Add(piece);
            }
        }
    }

    private void MarkChanged(IEnumerable<Entity> changed, bool added)
    {
        // Dropping the cached curve forces a rebuild from the changed geometry. Flagged entities
        // reach Candidates through the flags as well as through the spatial index.
        foreach (Entity e in changed)
        {
            _curveCache.Remove(e);
            _crossingFlags[e] = added;
        }
    }

    // Boundary curves the target could meet. With a display list for the
    // current document, only boundaries whose bounds touch the search window
    // (the target's bounds, or the extension path when `nearEnd` is set) are
    // returned, together with the entities flagged as present; otherwise every
    // boundary is returned.
    private List<PlanarCurve> Candidates(PlanarCurve target, double param, bool nearEnd)
    {
        // Example: with ExtendEdges off and a display list for this document, a trim pick searches
        // only the target's padded bounds. Otherwise every boundary in the current space is
        // returned.
        List<PlanarCurve> acc = [];
        DisplayList? list = _session.DisplayList;
        Rect2d? window = null;
        // Windowing is skipped when ExtendEdges is on, so that edges reached only through their
        // extension are not missed.
        if (!_session.Defaults.ExtendEdges && list is not null && list.Document == _session.Document)
        {
            // The param argument is used only for the extension path; trim calls pass any value.
            window = nearEnd ? ExtensionWindow(target, param, list.Extents) : Bounds(target);
        }

        // A null window can also come from ExtensionWindow for an empty curve, a segment that is
        // neither arc nor line, a zero-length end line or empty extents.
        if (window is not { } area)
        {
            foreach (Entity boundary in BoundaryEntities())
            {
                PlanarCurve? curve = CachedCurve(boundary).Curve;
                if (curve is not null)
                {
                    acc.Add(curve);
                }
            }

            return acc;
        }
        foreach (EntityGeometry geometry in list!.Index.Query(area))
        {
            // Flagged entities are skipped here. False ones were erased or replaced, and true ones
            // are added by the loop below.
            if (!_crossingFlags.ContainsKey(geometry.Root))
            {
                AddCandidate(geometry.Root, false);
            }
        }
        // Unknown flags must be resolved before they are read.
        ResolveFlags();
        foreach ((Entity flagged, bool? present) in _crossingFlags)
        {
            if (present == true)
            {
                // For extension, every present flagged boundary is included even if its bounds
                // miss the window.
                AddCandidate(flagged, nearEnd);
            }
        }

        return acc;

        void AddCandidate(Entity candidate, bool always)
        {
            // This filter applies to both sources of candidates, so entities that aren't
            // boundaries never pass.
            if (!IsBoundary(candidate))
            {
                return;
            }

            (PlanarCurve? curve, Rect2d bounds) = CachedCurve(candidate);
            if (curve is not null && (always || bounds.Intersects(area)))
            {
                acc.Add(curve);
            }
        }
    }

    // Search window along the extension path of the curve's picked end: the
    // end arc's full circle, or the end line's ray clipped to the drawing
    // extents.
    private static Rect2d? ExtensionWindow(PlanarCurve curve, double param, BoundingBox3d bounds)
    {
        // The end is chosen by position along the parameter: with 3 segments, param 1.4 is below
        // 1.5, so the first segment's start is extended.
        if (curve.Count == 0)
        {
            return null;
        }
        bool atEnd = param >= curve.Count / 2.0;
        Seg tip = atEnd ? curve.Segs[^1] : curve.Segs[0];
        if (tip is ArcSeg arc)
        {
            // An arc end can extend along its own circle, so the window is that circle's box,
            // padded by 1e-6.
            return new Rect2d(arc.Center.X - arc.Radius - 1e-6,
                              arc.Center.Y - arc.Radius - 1e-6,
                              arc.Center.X + arc.Radius + 1e-6,
                              arc.Center.Y + arc.Radius + 1e-6);
        }

        if (tip is not LineSeg || bounds.IsEmpty)
        {
            return null;
        }
        // The ray runs from the inner point of the end line through its outer end, continuing
        // outward.
        Vector3d end = atEnd ? tip.End : tip.Start, other = atEnd ? tip.Start : tip.End;
        double dx = end.X - other.X, dy = end.Y - other.Y;
        if (dx == 0 && dy == 0)
        {
            return null;
        }
        // Example: end (10,0), other (0,0), extents X 0..100 and Y -50..50. X gives (100-10)/10 =
        // 9, Y gives infinity, so t = 9 and the window runs from about (10,0) to (100,0). Clamping
        // t at 0 reduces the window to the end point when it already lies outside the extents.
        double t = Math.Max(
            0, Math.Min(ClipParam(end.X, dx, bounds.Min.X, bounds.Max.X),
                        ClipParam(end.Y, dy, bounds.Min.Y, bounds.Max.Y)));
        double x = end.X + dx * t, y = end.Y + dy * t;
        return new Rect2d(Math.Min(end.X, x) - 1e-6,
                          Math.Min(end.Y, y) - 1e-6,
                          Math.Max(end.X, x) + 1e-6,
                          Math.Max(end.Y, y) + 1e-6);
    }

    private bool IsBoundary(Entity entity)
    {
        // Matches BoundaryEntities: with no chosen list, every selectable entity counts.
        if (_boundaries is null)
        {
            return EditorSession.IsSelectable(entity);
        }

        // Built once after each reset, so repeated lookups cost a hash probe and not a list scan.
        _boundarySet ??= new HashSet<Entity>(_boundaries, ReferenceEqualityComparer.Instance);
        return _boundarySet.Contains(entity);
    }

    internal static double ClipParam(double origin, double delta, double min, double max)
    {
        // Returns the t at which origin + delta * t reaches max (when moving up) or min (when
        // moving down). Example: origin 10, delta -5, min 0 gives (0-10)/-5 = 2. A zero delta
        // never reaches either side, so infinity lets the other axis decide.
        if (delta > 0)
        {
            return (max - origin) / delta;
        }

        return delta < 0 ? (min - origin) / delta : double.PositiveInfinity;
    }

    private IEnumerable<Entity> BoundaryEntities()
    {
        // Unlike IsBoundary, chosen boundaries are also filtered to those still in the current
        // space.
        if (_boundaries is null)
        {
            return _session.Document.CurrentSpace.Entities.Where(EditorSession.IsSelectable);
        }
        HashSet<Entity> current = new(_session.Document.CurrentSpace.Entities, ReferenceEqualityComparer.Instance);
        return _boundaries.Where(current.Contains);
    }

    // Unknown flags become "still in the current space".
    private void ResolveFlags()
    {
        // Nothing to do unless some flag is unknown. Otherwise the current space is scanned once
        // and every unknown flag gets that answer.
        if (!_crossingFlags.ContainsValue(null))
        {
            return;
        }
        HashSet<Entity> current = new(_session.Document.CurrentSpace.Entities, ReferenceEqualityComparer.Instance);
        foreach (Entity key in _crossingFlags.Keys.ToList())
        {
            if (_crossingFlags[key] is null)
            {
                _crossingFlags[key] = current.Contains(key);
            }
        }
    }

    private (PlanarCurve? Curve, Rect2d Bounds) CachedCurve(Entity entity)
    {
        // A miss builds the curve and its padded bounds; a null curve gets default bounds.
        if (!_curveCache.TryGetValue(entity, out (PlanarCurve? Curve, Rect2d Bounds) cached))
        {
            PlanarCurve? curve = PlanarCurve.From(entity);
            cached = (curve, curve is null ? default : Bounds(curve));
            _curveCache[entity] = cached;
        }

        return cached;
    }

    private void ResetCaches()
    {
        // Flag keys are kept and only set back to unknown, so every entity already seen is checked
        // again for presence.
        _curveCache.Clear();
        _boundarySet = null;
        foreach (Entity key in _crossingFlags.Keys.ToList())
        {
            _crossingFlags[key] = null;
        }
    }

    private static Rect2d Bounds(PlanarCurve curve)
    {
        // Each arc contributes its full circle's box, which can be larger than the arc itself.
        // Other segments contribute only their endpoints. The result is padded by 1e-6 on each
        // side.
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        foreach (Seg seg in curve.Segs)
        {
            if (seg is ArcSeg arc)
            {
                minX = Math.Min(minX, arc.Center.X - arc.Radius);
                minY = Math.Min(minY, arc.Center.Y - arc.Radius);
                maxX = Math.Max(maxX, arc.Center.X + arc.Radius);
                maxY = Math.Max(maxY, arc.Center.Y + arc.Radius);
            }
            else
            {
                foreach (Vector3d p in new[] { seg.Start, seg.End })
                {
                    minX = Math.Min(minX, p.X);
                    minY = Math.Min(minY, p.Y);
                    maxX = Math.Max(maxX, p.X);
                    maxY = Math.Max(maxY, p.Y);
                }
            }
        }

        return new Rect2d(minX - 1e-6, minY - 1e-6, maxX + 1e-6, maxY + 1e-6);
    }

    /// <summary>The projection mode label: None, View, or Ucs.</summary>
    private static string ProjectionLabel(int mode) => mode switch
    {
        0 => Strings.NoneLabel(),
        2 => Strings.ViewLabel(),
        _ => Strings.UcsLabel(),
    };

    /// <summary>Cached hover previews: the part a trim would remove, or the curve an extend would produce.</summary>
    private sealed class ResultPreview
    {
        private static readonly IReadOnlyList<Entity> Empty = Array.Empty<Entity>();

        private readonly TrimExtendCommand _command;
        /// <summary>
        /// Intersection params per hovered entity. The 0 passed to Candidates only matters for
        /// extension windows, so any value is correct here.
        /// </summary>
        private readonly Dictionary<Entity, (PlanarCurve? Curve, List<double> Cuts)> _cuts;
        /// <summary>
        /// Keyed by entity and the nearest cuts on either side. Example: with cuts {0.5, 2.3},
        /// hovers at 1.1 and 1.9 both key (e, 0.5, 2.3) and share one built preview.
        /// </summary>
        private readonly Dictionary<(Entity, double, double), IReadOnlyList<Entity>> _removed;
        /// <summary>
        /// Keyed by entity and end, so the first hover near an end decides that end's cached
        /// preview.
        /// </summary>
        private readonly Dictionary<(Entity, bool), IReadOnlyList<Entity>> _extended;

        public ResultPreview(TrimExtendCommand command)
        {
            _command = command;
            _cuts = new Dictionary<Entity, (PlanarCurve? Curve, List<double> Cuts)>(ReferenceEqualityComparer.Instance);
            _removed = new Dictionary<(Entity, double, double), IReadOnlyList<Entity>>();
            _extended = new Dictionary<(Entity, bool), IReadOnlyList<Entity>>();
        }

        public IReadOnlyList<Entity> TrimPreview(Vector3d point)
        {
            EditorSession session = _command.Session;
            // Hit-tests the hovered point directly, with no shift handling: the preview always
            // shows the command's base operation.
            Entity? entity = session.PickAt(PickFilters.Any, point)?.Entity;
            if (entity is null)
            {
                return Empty;
            }

            if (!_cuts.TryGetValue(entity, out (PlanarCurve? Curve, List<double> Cuts) entry))
            {
                PlanarCurve? curve = PlanarCurve.From(entity);
                List<double> cuts = [];
                if (curve is not null)
                {
                    foreach (PlanarCurve candidate in _command.Candidates(curve, 0, false))
                    {
                        if (candidate.Source != entity)
                        {
                            cuts.AddRange(curve.IntersectionParams(candidate, session.Defaults.ExtendEdges));
                        }
                    }
                }

                entry = (curve, cuts);
                _cuts[entity] = entry;
            }

            if (entry.Curve is not { } target)
            {
                return Empty;
            }

            double param = target.ParamOf(point);
            // The nearest cut below and above the hover point, with infinities when none exist on
            // a side.
            double below = entry.Cuts.Where(c => c < param).DefaultIfEmpty(double.NegativeInfinity).Max();
            double above = entry.Cuts.Where(c => c > param).DefaultIfEmpty(double.PositiveInfinity).Min();
            if (!_removed.TryGetValue((entity, below, above), out IReadOnlyList<Entity>? removed))
            {
                List<Seg>? segs = CurveOps.TrimRemoved(target, param, entry.Cuts, _command._quickMode);
                // Null or empty removal gives the shared empty list, which is cached too.
                removed = segs is null || segs.Count <= 0
                    ? Empty
                    : new Entity[] { CurveFactory.Build(entity, segs, false) };
                _removed[(entity, below, above)] = removed;
            }

            return removed;
        }

        public IReadOnlyList<Entity> ExtendPreview(Vector3d point)
        {
            EditorSession session = _command.Session;
            Entity? entity = session.PickAt(PickFilters.Any, point)?.Entity;
            // Closed curves and non-curves never get an extend preview.
            if (entity is null || PlanarCurve.From(entity) is not { Closed: false } curve)
            {
                return Empty;
            }

            double param = curve.ParamOf(point);
            // The same half-way split as ExtensionWindow, so the cache key matches the end that
            // would be extended.
            bool atEnd = param >= curve.Count / 2.0;
            if (!_extended.TryGetValue((entity, atEnd), out IReadOnlyList<Entity>? preview))
            {
                List<Seg>? segs = CurveOps.Extend(curve, param, _command.Candidates(curve, param, true), session.Defaults.ExtendEdges);
                preview = segs is not null
                    ? new Entity[] { CurveFactory.Build(entity, segs, false) }
                    : Empty;
                _extended[(entity, atEnd)] = preview;
            }

            return preview;
        }
    }
}
