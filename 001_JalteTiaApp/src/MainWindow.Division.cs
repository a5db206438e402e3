/*
 * Divides areas (glebas) into parcels. It builds the division panel and wires its callbacks and
 * the viewport's handle events. It opens division sessions from stored records or from the active
 * gleba, and it runs adjustment sessions in which handles on dividing lines are dragged. The
 * members share `_document`, `_divisionSession`, `_divisionPanel`, `_matrixWasOn` and
 * `_quietAdjustmentDepth`. Adjustments are written to the document through `SetAdjustmentQuietly`,
 * so `OnDivisionAdjustmentChanged` reacts only to changes made elsewhere. A handle press first
 * starts adjusting (`StartAdjust` or `OpenAdjust`), and each move then goes through
 * `DragHandleTo`, either at once or deferred by a timer when the adjuster is slow.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using JalteTia.App.Commands;
using JalteTia.App.Controls;
using JalteTia.App.Dialogs;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Division;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;

namespace JalteTia.App;

// Divisao de areas em partes (gleba).
public partial class MainWindow : Window, ICadHost
{
    // Arestas do estado dentro da janela (ou que a cruzam, se crossing).
    private static List<int> EdgesInBox(GeoState state, Vector3d corner1, Vector3d corner2, bool crossing)
    {
        // The corners may come in any order, so min and max are taken per axis; corners (5,2) and
        // (1,8) give x from 1 to 5 and y from 2 to 8.
        var minX = Math.Min(corner1.X, corner2.X);
        var maxX = Math.Max(corner1.X, corner2.X);
        var minY = Math.Min(corner1.Y, corner2.Y);
        var maxY = Math.Max(corner1.Y, corner2.Y);

        // The bounds are inclusive, so a point lying on the border counts as inside.
        bool Inside(Vector3d p) => p.X >= minX && p.X <= maxX && p.Y >= minY && p.Y <= maxY;

        var count = state.Vertices.Count;
        var edges = new List<int>();
        for (var i = 0; i < count; i++)
        {
            var start = state.Vertices[i].Position;
            // The modulo wraps the last vertex back to the first, so edge i joins vertex i to
            // vertex i+1 and the last edge closes the ring; with 4 vertices, edge 3 runs from
            // vertex 3 to vertex 0. With no vertices the loop does not run and the list stays
            // empty.
            var end = state.Vertices[(i + 1) % count].Position;
            // `&&` binds tighter than `||`. Without crossing, both ends must be inside; with
            // crossing, one end inside or a segment that passes through the box is enough.
            if (Inside(start) && Inside(end)
                || crossing && (Inside(start) || Inside(end) || SegmentHitsBox(start, end, minX, minY, maxX, maxY)))
            {
                edges.Add(i);
            }
        }
        return edges;
    }

    // Recorte parametrico do segmento contra o retangulo.
    private static bool SegmentHitsBox(Vector3d start, Vector3d end, double minX, double minY, double maxX, double maxY)
    {
        // The segment is P(t) = start + t·(end − start) for t in [0,1]. Each box side narrows the
        // allowed range [enter, leave], and the segment touches the box only if that range stays
        // non-empty.
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        var enter = 0d;
        var leave = 1d;
        // Each pair (p, q) stands for one side of the box, and a point P(t) is inside that side
        // when p·t ≤ q.
        foreach (var (p, q) in new[]
        {
            (-dx, start.X - minX),
            (dx, maxX - start.X),
            (-dy, start.Y - minY),
            (dy, maxY - start.Y)
        })
        {
            // A near-zero p means the segment runs parallel to this side; it can then only touch
            // the box if the start already lies on the inner side (q ≥ 0).
            if (Math.Abs(p) < 1e-15)
            {
                if (q < 0d)
                {
                    return false;
                }
            }
            else
            {
                var t = q / p;
                // A negative p means the segment moves into this side, so t is an entry that
                // raises enter; a positive p is an exit that lowers leave.
                if (p < 0d)
                {
                    enter = Math.Max(enter, t);
                }
                else
                {
                    leave = Math.Min(leave, t);
                }
                // Example: start (0,0), end (10,0), box x 2..4 and y −1..1. The left side gives
                // p=−10, q=−2, so enter=0.2; the right side gives p=10, q=4, so leave=0.4. Both y
                // sides have p=0 and q=1, so the result is true.
                if (enter > leave)
                {
                    return false;
                }
            }
        }
        return true;
    }

    internal void ZoomToEntities(params Entity[] entities)
    {
        if (this._document is not { } document)
        {
            return;
        }
        var extents = document.ComputeExtents(entities, null);
        if (extents.IsEmpty)
        {
            return;
        }
        // The margin is 10% of the larger extent, with a floor of 0.001 so a single point still
        // gives a window of non-zero size; extents of 200×50 give a margin of 20.
        var margin = Math.Max(Math.Max(extents.Max.X - extents.Min.X, extents.Max.Y - extents.Min.Y) * 0.1, 0.001);
        GaW.ZoomWindow(extents.Min.X - margin, extents.Min.Y - margin, extents.Max.X + margin, extents.Max.Y + margin);
    }

    internal DivisionPanel DivisionPanelControl => this._divisionPanel;

    internal DivisionSession DivisionState => this._divisionSession;

    internal Func<Task<string>> DivisionCloseAnswer
    {
        get => this._divisionCloseAnswer;
        set => this._divisionCloseAnswer = value;
    }

    /// <summary>
    /// Besides filling the panel's callbacks, this subscribes to the viewport's handle and line
    /// events. It keeps the adjustment listener in a field before registering it, so the same
    /// delegate instance stays available.
    /// </summary>
    private DivisionPanel CreateDivisionPanel()
    {
        var panel = new DivisionPanel
        {
            PickPoint = PickSurveyPointAsync,
            PickPolygon = prompt => PickPolylinePointsAsync(_editor, prompt),
            PickEntity = PickDivisionEntityAsync,
            AcceptRequested = () => ApplyDivision(),
            AdjustRequested = () => StartAdjust(),
            AddBreakRequested = AddDivisionBreakAsync,
            PickEdges = PickDivisionEdgesAsync,
            HideLabelsChanged = this.SetDivisionLabelsHidden,
            LockFixedChanged = LockDivisionVertices,
            CancelRequested = () => CancelDivision(),
            ToolChosen = this.UseDivisionTool,
            PickSide = PickDivisionSidesAsync,
            PickAreaSide = PickDivisionSidesAsync,
            NodeAction = this.OnDivisionNodeAction,
            Renamed = this.RenameDivisionParcel,
            PointNames = SurveyPointNames,
            AccessNames = GlebaNames,
            BeforeChanged = this.SetDivisionBefore,
            MatrixShownChanged = OnMatrixShownChanged,
            SolutionChosen = this.SelectDivisionCriterion
        };
        // Parameter edits only schedule a refit instead of recomputing on each change.
        panel.ParamsChanged += ScheduleDivisionRefit;
        GaW.DivisionHandlePressed += this.BeginDivisionHandleEdit;
        GaW.DivisionHandleDragged += this.OnDivisionHandleDragged;
        GaW.DivisionHandleContext += this.OnDivisionHandleContext;
        GaW.DivisionLineDoubleClicked += this.OnDivisionLineDoubleClicked;
        this._divisionAdjustmentListener = this.OnDivisionAdjustmentChanged;
        DivisionAdjustment.Listen(this._divisionAdjustmentListener);
        return panel;
    }

    // "Ver matrizes" e por projeto: grava no desenho.
    internal void OnMatrixShownChanged(bool shown)
    {
        // Returns early when there is no document or when `MatrixShown` reports null for it.
        if (this._document is not { } document || GeoDivision.MatrixShown(document) is null)
        {
            return;
        }
        // The flag is written inside a document transaction, so it is stored with the drawing
        // rather than in the window.
        using (var tr = document.StartTransaction(shown ? cpk.iqh.qL() : cpk.iqh.Bax()))
        {
            GeoDivision.ShowMatrix(tr, document, shown);
            tr.Commit();
        }
        // Drops any layer state saved by `HoldMatrixLayer`, so a later release does not override
        // the choice just made.
        this._matrixWasOn = null;
        WriteLine(shown ? cpk.iqh.Bay() : cpk.iqh.BaY());
        this._divisionPanel?.SetMatrixShown(GeoDivision.MatrixShown(document));
    }

    private void HoldMatrixLayer(bool visible)
    {
        var doc = this._document;
        if (doc is null || doc.Layers[cpk.iqh.BaZ()] is not { } matri)
        {
            return;
        }
        // `??=` saves the layer's original state only on the first hold, so repeated holds still
        // restore the state from before the first one. A release with nothing saved leaves the
        // layer as it is.
        if (visible)
        {
            this._matrixWasOn ??= matri.IsOn;
            matri.IsOn = true;
        }
        else if (this._matrixWasOn is { } was)
        {
            matri.IsOn = was;
            this._matrixWasOn = null;
        }
        this._divisionPanel?.SetMatrixShown(matri.IsOn);
    }

    // Grava o ajuste sem reagir ao proprio aviso.
    private void SetAdjustmentQuietly(Document document, DivisionAdjustment open)
    {
        // A depth counter is used instead of a flag so nested quiet calls stay muted, and
        // `finally` restores it even if `Set` throws; otherwise the listener would stay muted.
        this._quietAdjustmentDepth++;
        try
        {
            DivisionAdjustment.Set(document, open);
        }
        finally
        {
            this._quietAdjustmentDepth--;
        }
    }

    private void OnDivisionAdjustmentChanged(Document document)
    {
        // Ignores its own quiet writes, changes to other documents, and any change that arrives
        // before the panel exists.
        if (this._quietAdjustmentDepth > 0 || document != this._document || this._divisionPanel is null)
        {
            return;
        }
        var open = DivisionAdjustment.Of(document);
        if (open is null)
        {
            // When the adjustment is removed, only a session that was adjusting is dropped and the
            // panel closed; a plain division session is kept.
            if (this._divisionSession?.Adjust is not null)
            {
                this._divisionSession = null;
                this._divisionPanel.Close();
                this._divisionPanel.SetHint(cpk.iqh.Rc());
            }
            this.RefreshDivisionTree();
            this.RefreshDivisionView();
            return;
        }
        // The comparison is by reference, so a different adjustment replaces the session. The
        // params are deep-cloned so edits in the session do not change the adjustment's setup.
        if (this._divisionSession?.Adjust != open)
        {
            this._divisionSession?.C();
            this._divisionSession = new DivisionSession(document, open.Setup.Matrix,
                (JsonObject)open.Setup.Params.DeepClone(), open.Redo)
            {
                Adjust = open,
                AdjustOnly = true,
                PlainSource = open.PlainSource
            };
            this.Docking.SetVisible(cpk.iqh.aT(), true);
            this._divisionPanel.Load(ToolFor(open.Setup.Params),
                open.Setup.Matrix, this._divisionSession.Params, open.Redo is not null,
                open.PlainSource is not null);
            this._divisionPanel.ShowAdjust(true, open.FixedPoints.Count > 0);
            this._divisionPanel.SetHint(cpk.iqh.Baz());
        }
        this.RefreshDivisionView();
    }

    /// <summary>
    /// Parts is chosen when that key is present. Otherwise Points is chosen when the lines array
    /// has at least one entry, and Area is used in every other case; `OpenVirtualMatrix` repeats
    /// the same rule inline.
    /// </summary>
    private static DivisionTool ToolFor(JsonObject parameters)
    {
        if (parameters[cpk.iqh.aP()] is null)
        {
            if (parameters[cpk.iqh.am()] is not JsonArray lines || lines.Count <= 0)
            {
                return DivisionTool.Area;
            }
            return DivisionTool.Points;
        }
        return DivisionTool.Parts;
    }

    internal bool StartAdjust()
    {
        if (this._divisionSession is not { } session || this._document is not { } document || this._divisionPanel is null)
        {
            return false;
        }
        // Returns true when already adjusting. It fails and reports the cause while the session is
        // busy or has no setup or valid solution.
        if (session.Adjust is not null)
        {
            return true;
        }
        if (session.Busy || session.Setup is null || session.Solution is not { Valid: true } solution)
        {
            this.WriteLine(cpk.iqh.BBA() + (session.Busy ? cpk.iqh.BBB() : cpk.iqh.BBa()));
            return false;
        }
        string? reason = null;
        // A clone of the preview adjuster is preferred so the adjustment does not share the
        // preview's instance; only without one is a new adjuster built, which can also set a
        // failure reason.
        var adjuster = session.PreviewAdjuster?.Clone()
            ?? GeoDivision.Adjuster(session.Setup, solution, out reason);
        if (adjuster is null)
        {
            this._divisionPanel.SetHint(cpk.iqh.BBb() + reason + cpk.iqh.BBC());
            return false;
        }
        var adjust = new DivisionAdjustment(document, session.Setup, adjuster, session.Redo)
        {
            PlainSource = session.PlainSource
        };
        // The session and the document hold the same adjustment, and the quiet write keeps the
        // listener from rebuilding the session that was just set.
        session.Adjust = adjust;
        this.SetAdjustmentQuietly(document, adjust);
        this._divisionPanel.ShowAdjust(true, adjust.FixedPoints.Count > 0);
        this._divisionPanel.SetHint(cpk.iqh.BBc());
        this.WriteLine(cpk.iqh.BBD());
        this.RefreshDivisionView();
        return true;
    }

    internal bool OpenAdjust(DivisionRecord record)
    {
        if (this._document is not { } document || this._divisionPanel is null)
        {
            return false;
        }
        var adjust = GeoDivision.Adjust(document, record, out var reason);
        if (adjust is null)
        {
            this._divisionPanel.SetHint(cpk.iqh.BBd() + reason + cpk.iqh.BBE());
            this.WriteLine(cpk.iqh.BBe() + reason);
            return false;
        }
        // The current division is cancelled only after the record has produced an adjustment, so a
        // failed open leaves the running session untouched.
        this.CancelDivision(true);
        this.Docking.SetVisible(cpk.iqh.aT(), true);
        this._divisionSession = new DivisionSession(document, adjust.Setup.Matrix,
            (JsonObject)adjust.Setup.Params.DeepClone(), record)
        {
            Adjust = adjust,
            AdjustOnly = true
        };
        this.SetAdjustmentQuietly(document, adjust);
        this._divisionPanel.Load(ToolFor(adjust.Setup.Params), adjust.Setup.Matrix, this._divisionSession.Params, true, false);
        this._divisionPanel.ShowAdjust(true, adjust.FixedPoints.Count > 0);
        this._divisionPanel.SetHint(cpk.iqh.BBF() + record.MatrixName + cpk.iqh.BBf());
        this.RefreshDivisionView();
        return true;
    }

    private void OnDivisionHandleDragged(int handle, Vector3d point, DivisionDragPhase phase)
    {
        // With no session open, a press on the selected adjustment first reopens its record. The
        // handle index is checked against that adjustment's handles before `Dry(true)` runs on the
        // new session.
        if (this._divisionSession is null && phase == DivisionDragPhase.Press && this._selectedDivisionAdjustment?.Redo is { } redo)
        {
            var handles = this._selectedDivisionAdjustment.Adjuster.Handles().ToList();
            if (!this.OpenAdjust(redo) || handle >= handles.Count)
            {
                return;
            }
            this._divisionSession!.Dry(true);
        }
        if (this._divisionSession is not { } session)
        {
            return;
        }
        if (phase == DivisionDragPhase.Press)
        {
            if (session.Adjust is null)
            {
                // The handle count is kept from before adjusting starts. If the count changes, the
                // pressed index may point to another handle, so the press is dropped.
                var loaded = session.AdjustHandles.ToList();
                if (!this.StartAdjust())
                {
                    return;
                }
                session.Dry(true);
                if (loaded.Count != session.AdjustHandles.Count)
                {
                    return;
                }
            }
            // An index out of range leaves nothing held, and locked handles are refused with a
            // hint.
            session.Dragging = handle >= 0 && handle < session.AdjustHandles.Count
                ? session.AdjustHandles[handle] : null;
            if (session.Dragging is { Locked: true })
            {
                this._divisionPanel?.SetHint(cpk.iqh.BBG());
                session.Dragging = null;
            }
            return;
        }
        if (session.Adjust is not { } open || session.Dragging is not { } held)
        {
            return;
        }
        // When the adjuster's last run exceeded `fzd` ms, moves are coalesced. Only the latest
        // point is kept, and the timer restarts on each move, so it fires 60 ms after the last
        // one. Presses and ends are never deferred.
        var batch = open.Adjuster.LastMs > fzd;
        if (phase == DivisionDragPhase.Move && batch)
        {
            // Recalculo lento: adia o movimento para o temporizador.
            this._pendingDivisionDrag = (handle, point);
            this._divisionDragTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(60d), DispatcherPriority.Input, OnDragTimerTick);
            this._divisionDragTimer.Stop();
            this._divisionDragTimer.Start();
            return;
        }
        // Clearing the pending move keeps the timer from replaying an older point after this one.
        this._pendingDivisionDrag = null;
        this.DragHandleTo(point, phase == DivisionDragPhase.End);
        if (phase == DivisionDragPhase.End)
        {
            session.Dragging = null;
        }
    }

    // Um movimento: durante o arraste so o preview; no fim grava.
    private void DragHandleTo(Vector3d point, bool end)
    {
        if (this._divisionSession is not { } session || session.Adjust is not { } adjust
            || session.Dragging is not { } held)
        {
            return;
        }
        var areas = adjust.Adjuster;
        var before = held;
        // The tolerance is 10 pixels converted to world units, so it stays the same size on screen
        // at any zoom.
        var ok = areas.Drag(held.Line, held.Role, held.Index, point,
            this.GaW.Viewport.PixelsToWorld(10d));
        // A successful break drag can reorder the breaks, so the held handle is re-pointed to the
        // break nearest the drop point.
        if (ok && before.Role == AdjustRole.Break)
        {
            // Os indices das quebras mudam: segue a mais perto do ponto.
            var order = areas.Lines[held.Line].Breaks;
            var anchor = point;
            var order2 = Enumerable.Range(0, order.Count)
                .MinBy(i => Vector3d.Distance(anchor, order[i]));
            session.Dragging = before with { Index = order2 };
        }
        // During the drag the preview comes from `Dry(true)`; only the final step uses `Preview()`
        // and calls `Touch` on the adjustment.
        this.GaW.SetDivisionPreview(end ? session.Preview() : session.Dry(true));
        this.ShowAdjustAreas(session);
        if (end)
        {
            adjust.Touch();
        }
    }

    private void ShowAdjustAreas(DivisionSession session)
    {
        if (session.Adjust is not { } adjust || this._divisionPanel is not { } panel)
        {
            return;
        }
        var adjuster = adjust.Adjuster;
        // Targets are passed as nullable doubles, one per line, next to the computed areas and the
        // adjuster's failure text.
        panel.ShowAdjustAreas(adjust.Names, adjuster.Areas,
            [.. adjuster.Lines.Select(l => (double?)l.TargetM2)],
            adjuster.Fail);
    }

    internal void OnDivisionHandleContext(int handle)
    {
        if (this._divisionSession is not { } session || session.Adjust is not { } adjust
            || handle < 0 || handle >= session.AdjustHandles.Count)
        {
            return;
        }
        var held = session.AdjustHandles[handle];
        // Only break handles can be removed; any other role gets a hint and nothing changes.
        if (held.Role != AdjustRole.Break)
        {
            this._divisionPanel?.SetHint(cpk.iqh.BBg());
            return;
        }
        if (!adjust.Adjuster.RemoveBreak(held.Line, held.Index))
        {
            this._divisionPanel?.SetHint(cpk.iqh.BBH() + adjust.Adjuster.Fail);
        }
        this.RefreshDivisionView();
    }

    private void OnDivisionLineDoubleClicked(int handle)
    {
        // A double click reopens the selected adjustment only when no session is open.
        if (this._divisionSession is null && this._selectedDivisionAdjustment?.Redo is { } redo)
        {
            this.OpenAdjust(redo);
        }
    }

    internal void SetBaseSide(BaseSide side)
    {
        if (this._divisionSession is not { } session || this._divisionPanel is null)
        {
            return;
        }
        // When the params have no view object, one is created with a default entry. Since it lives
        // in `session.Params`, the panel's refresh shows the new base side.
        if (session.Params[cpk.iqh.ae()] is not JsonObject view)
        {
            session.Params[cpk.iqh.ae()] = view = new JsonObject
            {
                [cpk.iqh.aZ()] = cpk.iqh.Rt()
            };
        }
        GeoDivision.SetBase(view, side);
        this._divisionPanel.Refresh();
        this._divisionPanel.SetHint(cpk.iqh.ro() + side.Label + cpk.iqh.BBh());
    }

    public Task DivideAsync()
    {
        if (!this.TryGetActiveSession(out var document, out _, false))
        {
            return Task.CompletedTask;
        }
        // Continues only when the document has at least one gleba or a polyline in model space.
        if (GeoGlebas.All(document).Count == 0 && !document.ModelSpace.Entities.Any(
            e => e is Polyline || e is Polyline { Is3D: true, IsClosed: true }))
        {
            this.WriteLine(cpk.iqh.BBI());
            return Task.CompletedTask;
        }
        this.Docking.SetVisible(cpk.iqh.aT(), true);
        // Clears the selected node so the refreshed tree starts without a selection.
        this._selectedDivisionNode = null;
        this.RefreshDivisionTree();
        this._divisionPanel.SetHint(cpk.iqh.BBi());
        this.WriteLine(cpk.iqh.BBJ());
        return Task.CompletedTask;
    }

    // Redivide a gleba selecionada pela ultima memoria que a tem.
    public Task RedoDivisionAsync()
    {
        if (!this.TryGetActiveSession(out var document, out _, false))
        {
            return Task.CompletedTask;
        }
        // The active gleba is found by its polyline, and the last stored record with that gleba's
        // settings id is the one redone.
        var gleba = GeoGlebas.All(document).FirstOrDefault(g => g.Polyline == GeoGlebas.Active(document));
        if (gleba is null || GeoDivision.All(document).LastOrDefault(r => r.MatrixId == gleba.State.Settings.Id) is not { } memory)
        {
            this.WriteLine(cpk.iqh.BBj());
            return Task.CompletedTask;
        }
        this.Docking.SetVisible(cpk.iqh.aT(), true);
        this.OpenVirtualMatrix(memory);
        // After the virtual matrix is loaded, resolution runs and its task is returned to the
        // caller.
        return this.ResolveDivisionAsync();
    }

    private void RefreshDivisionTree()
    {
        if (this._document is not { } document || this._divisionPanel is null)
        {
            return;
        }
        var tree = GeoDivision.Tree(document);
        var first = GeoDivision.All(document).FirstOrDefault();
        // The root table comes from the first record and is null when there are none; the panel's
        // matrix toggle is then shown as null too.
        ParcelTable? presumida = first is null ? null
            : GeoDivision.Root(document, first);
        this._divisionPanel.ShowTree(tree, presumida, this._selectedDivisionNode);
        // The matrix layer is held only while a session is open, so a refresh with no session
        // restores its saved state and shows the stored divisions as the preview.
        if (this._divisionSession is null)
        {
            this.HoldMatrixLayer(false);
        }
        this._divisionPanel.SetMatrixShown(presumida is null
            ? null : GeoDivision.MatrixShown(document));
        if (this._divisionSession is null)
        {
            this.GaW.SetDivisionPreview(this.BuildDivisionPreview());
        }
    }

    // Memoria virtual: reabre a divisao sobre a matriz, sem as linhas.
    private void OpenVirtualMatrix(DivisionRecord record)
    {
        if (this._document is not { } document || this._divisionPanel is null
            || GeoDivision.VirtualMatrix(document, record) is not { } matrix)
        {
            return;
        }
        this.CancelDivision(true);
        // The stored params are used without their dividing lines, so the matrix reopens
        // undivided; the tool is chosen by the same rule as `ToolFor`.
        var parameters = GeoDivision.WithoutLines(record.Params);
        parameters[cpk.iqh.BBK()] = false;
        DivisionTool tool = parameters[cpk.iqh.aP()] is not null
            ? DivisionTool.Parts
            : parameters[cpk.iqh.am()] is not JsonArray div || div.Count <= 0
                ? DivisionTool.Area
                : DivisionTool.Points;
        // The record is passed to the session, and the panel is loaded with the same params
        // instance, so edits made in the panel reach the session.
        this._divisionSession = new DivisionSession(document, matrix, parameters, record);
        this._divisionPanel.Load(tool, matrix, parameters, true, false);
        this._divisionPanel.SetHint(cpk.iqh.BBk());
    }
}
