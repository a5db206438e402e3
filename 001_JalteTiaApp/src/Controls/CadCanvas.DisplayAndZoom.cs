using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using SkiaSharp;
using JalteTia.App.Controls.Scene;
using JalteTia.App.Editing;
using JalteTia.App.Services;
using JalteTia.Core.Geometry;
using JalteTia.Core.Entities;
using Point = Avalonia.Point;
using JalteTia.Editor.Drafting;
using JalteTia.Editor.Input;
using JalteTia.Rendering;

namespace JalteTia.App.Controls;

/// <summary>
/// CAD canvas: display list, retained input overlay, selection and pan/zoom with view history.
/// </summary>
public sealed partial class CadCanvas : Control
{
    /// <summary>Snap mode → native marker.</summary>
    public static SnapMarker MarkerOf(OsnapModes mode) => mode switch
    {
        OsnapModes.Endpoint => SnapMarker.Endpoint,
        OsnapModes.Midpoint => SnapMarker.Midpoint,
        OsnapModes.Center => SnapMarker.Center,
        OsnapModes.Node => SnapMarker.Node,
        OsnapModes.Quadrant => SnapMarker.Quadrant,
        OsnapModes.Intersection => SnapMarker.Intersection,
        OsnapModes.Insertion => SnapMarker.Insertion,
        OsnapModes.Perpendicular => SnapMarker.Perpendicular,
        OsnapModes.Tangent => SnapMarker.Tangent,
        OsnapModes.Nearest => SnapMarker.Nearest,
        OsnapModes.ApparentIntersection => SnapMarker.ApparentIntersection,
        OsnapModes.Extension => SnapMarker.Extension,
        OsnapModes.Parallel => SnapMarker.Parallel,
        OsnapModes.GeometricCenter => SnapMarker.GeometricCenter,
        _ => (SnapMarker)(-1), // no marker
    };

    /// <summary>Status-line mode name (names from the catalogue).</summary>
    private static string ModeName(OsnapModes mode) =>
        mode == OsnapModes.None
            ? "(none)"
            : OsnapCatalog.Modes.FirstOrDefault(e => e.Mode == mode)?.Label ?? "(none)";

    // ── Grips ─────────────────────────────────────────────────────────────────

    /// <summary>Grip under the pointer.</summary>
    private Vector3d? GripUnderPointer(Point screen)
    {
        // Grips are hit-tested only when shown, with a non-empty selection within GripObjectLimit.
        if (!Options.ShowGrips || _selection.Count == 0 || _selection.Count > Options.GripObjectLimit)
            return null;
        return _grips.GripAt(Viewport, _selection, screen.X, screen.Y, _displayList);
    }

    /// <summary>The retained input overlay as plain records: marker/rubber/tracking/prompt.</summary>
    private InputOverlay? OverlayState()
    {
        var st = _input;
        if (st == null || _cursorCanvas is not { } mouse) return null;
        var req = st.Request;

        (SKPoint Point, SnapMarker Kind)? snapMarker = _snap is { } sn
            && ((Drafting.AutoSnap & 1) != 0
                || CurrentVertex != null || (CurrentPick?.Point != null && PickHighlight))
            ? (ToScreen(sn.Point), MarkerOf(sn.Mode))
            : null;
        // The rubber band needs a points request with dynamic dimensions, a base point and a world
        // cursor.
        var rubber = req.Kind == InputKind.Points && req.Dimensions != DynamicDimensions.None
                     && req.BasePoint is { } b && _cursorWorld is { } p
            ? (ToScreen(b), ToScreen(p))
            : ((SKPoint Base, SKPoint Mouse)?)null;
        (Point From, Point To)? numericRayGuide = null;
        if (req.Kind == InputKind.Length && req.BasePoint is { } rayBase)
        {
            var basePoint = ToScreen(rayBase);
            numericRayGuide = (new Point(basePoint.X, basePoint.Y), mouse);
        }
        var vectors = new List<(SKPoint Start, SKPoint End, bool Solid)>();
        SKPoint? tracked = null;
        // Only one guide source is drawn: the snap's own guide wins over tracking, and tracking
        // wins over an acquired path.
        if (_snap is { } snapHit && snapHit.Guide is { } sg)
        {
            vectors.Add((ToScreen(sg), ToScreen(snapHit.Point), (TrackPath & PathMode.Tracking) == 0));
        }
        else if (_rubberband is { } tracking)
        {
            // A tracking line runs from its source point to the tracked point; a second source
            // adds a second line.
            vectors.Add((ToScreen(tracking.Item2), ToScreen(tracking.Item1), (TrackPath & PathMode.Tracking) == 0));
            if (tracking.Item3 is { } second)
                vectors.Add((ToScreen(second), ToScreen(tracking.Item1), (TrackPath & PathMode.Tracking) == 0));
            tracked = ToScreen(tracking.Item1);
        }
        else if (_acquiredPath is { } accepted)
        {
            // An acquired path line is drawn only when its flag is clear, but the tracked point is
            // still marked.
            if ((TrackPath & PathMode.AcquiredPaths) == 0)
                vectors.Add((ToScreen(accepted.Item1), ToScreen(accepted.Item2), true));
            tracked = ToScreen(accepted.Item2);
        }

        var cursor = req.Kind switch
        {
            InputKind.Text => CursorStyle.Idle,
            InputKind.Selection => CursorStyle.Object,
            _ => req.ObjectCursor || req.PickVertices != null || req.Pick != null
                ? CursorStyle.Object
                : CursorStyle.Point,
        };

        // Acquired markers come from both tracker point lists and the request's own track points.
        var acquired = _tracking.Points
            .Concat(_tracking.TrackPoints).Concat(req.TrackPoints)
            .Select(ToScreen).ToList();
        return new InputOverlay(cursor, snapMarker, rubber, numericRayGuide, PromptOf(st))
        {
            Vectors = vectors,
            Tracked = tracked,
            Acquired = acquired,
        };
    }

    /// <summary>Planar distance between two world points.</summary>
    private static double ScreenDistance(Vector3d a, Vector3d b) =>
        Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));

    // ── Model content ─────────────────────────────────────────────────────────

    /// <summary>
    /// Prepare the GPU scene's preview window for the current display list in model space
    /// when the list is large enough.
    /// </summary>
    public void PrepareSceneMesh()
    {
        // The preview window is seeded only in model space and when the list reaches
        // WindowLeafThreshold leaves.
        if (_sceneLayer is GpuSceneLayer gpu && Layout == null
            && _displayList is { } listSnap && listSnap.LeafCount >= WindowLeafThreshold)
            gpu.ApplyNavigationState(listSnap, DisplayViewport());
    }

    /// <summary>
    /// Load a completed display list. On the same document and space the swap counts as a visual
    /// commit; otherwise loading is signalled. The previous list is handed to
    /// <paramref name="disposeOld"/> or disposed.
    /// </summary>
    [SuppressMessage("Design", "CA1002", Justification = "Display-list swap callback is an object graph producer.")]
    public void SetDisplayList(DisplayList list, bool keepSelection = false,
        Action<DisplayList>? disposeOld = null)
    {
        // A swap within the same document and space is a visual commit and raises no loading
        // signal.
        bool commitVisual = list is not null && _displayList is not null
                            && _displayList.Document == list.Document && _displayList.Space == list.Space;
        if (!commitVisual) LoadingStarted?.Invoke();
        lock (_renderLock)
        {
            var old = _displayList;
            _displayList = list;
            var frame = Layout;
            if (frame is not null && list is not null)
            {
                // A layout frame holding the old list by reference is pointed at the new one, so
                // it never keeps a list about to be disposed.
                if (ReferenceEquals(frame.Model, old)) frame.Model = list;
                else if (ReferenceEquals(frame.Paper, old)) frame.Paper = list;
            }
            // The old list is disposed only when it is a different object; passing the current
            // list again leaves it alive.
            if (!ReferenceEquals(old, list) && old is not null)
            {
                if (disposeOld is not null) disposeOld(old);
                else old.Dispose();
            }
        }
        if (commitVisual) VisualCommitted?.Invoke();
        RebuildImages(list);
        DisplaySceneAsync(list, true);
        // Kept selection is filtered to entities still in the new list; otherwise selection is
        // cleared.
        if (keepSelection && list is not null)
        {
            var kept = _selection.Where(e => list.ByEntity.ContainsKey(e)).ToList();
            ApplySelection(kept, true);
        }
        else ClearSelection();
        InvalidateScene();
    }

    /// <summary>Current layout frame while a paper-space space is displayed; null in model space.</summary>
    public LayoutFrame? Layout { get; private set; }

    /// <summary>Paper-space viewport-sized window in layout-local pixels; null in model space.</summary>
    public SKRect? PaneRect { get; set; }

    /// <summary>
    /// Handler for a double-click on displayed geometry; returns true when the press was accepted.
    /// Null → ordinary point input.
    /// </summary>
    public Func<Point, bool>? SpaceDoubleClick { get; set; }

    /// <summary>The twist used while model space is displayed.</summary>
    public double ModelTwist { get; set; }

    private double ViewportTwistOf(LayoutFrame? frame) =>
        frame is not null ? frame.Active?.TwistAngle ?? 0d : ModelTwist;

    /// <summary>
    /// Display a display list with an optional layout frame; clears zoom history and selection.
    /// Returns the previous list.
    /// </summary>
    public DisplayList? SetSpace(DisplayList? list, LayoutFrame? frame, (double X, double Y, double Height)? view)
    {
        LoadingStarted?.Invoke();
        DisplayList? old;
        lock (_renderLock)
        {
            old = _displayList;
            _displayList = list;
            Layout = frame;
        }
        if (frame is null) PaneRect = null;
        // Changing space drops any running transition and the zoom history, since saved views
        // belong to the previous space.
        _zoomTransition = null;
        _viewHistory.Clear();
        ClearSelection();
        // The twist follows the active layout viewport, or ModelTwist in model space; it is set
        // before the view is restored or fitted.
        Viewport.Twist = ViewportTwistOf(frame);
        DisplaySceneAsync(list, false);
        // A saved view wins; an empty or missing list shows the new-drawing view; otherwise the
        // extents are fitted with a 0.02 margin.
        if (view is { } v) Viewport.Restore(v);
        else if (list is null || list.Extents.IsEmpty) Viewport.ShowNewDrawing();
        else Viewport.ZoomToBox(list.Extents, 0.02);
        InvalidateScene();
        return old;
    }

    /// <summary>Update a retained list of a layout under the display lock.</summary>
    public void UpdateLayoutList(DisplayList list, Action<DisplayList> update)
    {
        lock (_renderLock) update(list);
        InvalidateScene();
    }

    /// <summary>Replace retained Model/Paper lists of the active layout.</summary>
    [SuppressMessage("Design", "CA1002", Justification = "Display-list swap callback is an object graph producer.")]
    public void ReplaceLayoutList(DisplayList? model, DisplayList? paper)
    {
        lock (_renderLock)
        {
            var frame = Layout;
            if (frame is null) return;
            if (model is not null && !ReferenceEquals(frame.Model, model))
            {
                // A retained layout list that is also the displayed list is not disposed here,
                // since _displayList still refers to it.
                if (!ReferenceEquals(frame.Model, _displayList)) frame.Model?.Dispose();
                frame.Model = model;
            }
            if (paper is not null && !ReferenceEquals(frame.Paper, paper))
            {
                if (!ReferenceEquals(frame.Paper, _displayList)) frame.Paper?.Dispose();
                frame.Paper = paper;
            }
        }
        InvalidateScene();
    }

    /// <summary>Swap model geometry: model list, history, selection, paper exit, redraw.</summary>
    [SuppressMessage("Design", "CA1002", Justification = "Display-list swap callback is an object graph producer.")]
    public DisplayList? SwapDisplayList(DisplayList list, (double X, double Y, double Height)? view)
    {
        LoadingStarted?.Invoke();
        DisplayList? old;
        lock (_renderLock)
        {
            old = _displayList;
            _displayList = list;
            Layout = null;
            PaneRect = null;
        }
        _zoomTransition = null;
        _viewHistory.Clear();
        ClearSelection();
        // Back in model space: the model twist applies.
        Viewport.Twist = ModelTwist;
        DisplaySceneAsync(list, false);
        if (view is { } v) Viewport.Restore(v);
        else if (list is null || list.Extents.IsEmpty) Viewport.ShowNewDrawing();
        else Viewport.ZoomToBox(list.Extents, 0.02);
        InvalidateScene();
        return old;
    }

    /// <summary>
    /// Edit the current list in place; the view, history and paper space survive.
    /// </summary>
    public void UpdateDisplayList(Action<DisplayList> update)
    {
        var list = UpdateDisplayListLocked(update);
        if (list is not null) AfterDisplayListUpdated(list);
    }

    /// <summary>Run an edit on the current list under the display lock; returns the list or null.</summary>
    [SuppressMessage("Design", "CA1002", Justification = "Display-list mutation callback belongs to the edit-history boundary.")]
    public DisplayList? UpdateDisplayListLocked(Action<DisplayList> update)
    {
        lock (_renderLock)
        {
            var list = _displayList;
            if (list is null) return null;
            Probe?.Mark(ProbeMark.UpdateStart);
            update(list);
            Probe?.Mark(ProbeMark.UpdateEnd);
            return list;
        }
    }

    /// <summary>Keep the selection that is still in the list and redraw after <see cref="UpdateDisplayListLocked"/>.</summary>
    [SuppressMessage("Design", "CA1002", Justification = "Display-list query callback is an object graph consumer.")]
    public void AfterDisplayListUpdated(DisplayList list)
    {
        var kept = _selection.Where(e => list.ByEntity.ContainsKey(e)).ToList();
        ApplySelection(kept, true);
        InvalidateScene();
    }

    /// <summary>Zoom extents.</summary>
    public void ZoomExtents(bool animate = true)
    {
        PushView();
        Animated(ZoomToModelExtents, animate);
    }

    /// <summary>Zoom to a box, inside the pane rectangle when one is set.</summary>
    private void ZoomToBoxInPane(BoundingBox3d box)
    {
        if (PaneRect is { } pane) Viewport.ZoomToBoxIn(box, pane.Left, pane.Top, pane.Width, pane.Height, 0.02);
        else Viewport.ZoomToBox(box, 0.02);
    }

    /// <summary>Restore the previous view from the zoom history; false when the history is empty.</summary>
    public bool ZoomPrevious()
    {
        if (_viewHistory.Count == 0) return false;
        var prev = _viewHistory.Pop();
        Animated(() => Viewport.Restore(prev));
        return true;
    }

    /// <summary>Zoom to a window given by two corners.</summary>
    public void ZoomWindow(double x1, double y1, double x2, double y2)
    {
        // A degenerate window with both sides under 1e-12 is ignored and pushes no history.
        if (Math.Abs(x2 - x1) < 1e-12 && Math.Abs(y2 - y1) < 1e-12) return;
        PushView();
        if (Viewport.IsTwisted)
        {
            // Fit in the rotated view frame.
            var (vw, vh) = Viewport.ToView(x2 - x1, y2 - y1);
            double cx = (x1 + x2) / 2, cy = (y1 + y2) / 2;
            Animated(() => ZoomView(cx, cy, Math.Abs(vw), Math.Abs(vh)));
            return;
        }
        Animated(() => ZoomScreenWindow((x1 + x2) / 2, (y1 + y2) / 2, x2 - x1, y2 - y1));
    }

    /// <summary>ZOOM&lt;scale&gt; around the view center (pushed).</summary>
    public void ZoomScale(double factor)
    {
        PushView();
        Animated(() => Viewport.ZoomAt(Viewport.Width / 2, Viewport.Height / 2, factor));
    }

    public bool IsTransitioning => _zoomTransition is not null;

    private void Animated(Action change, bool animate = true)
    {
        // If a transition is already running, the new one starts from the view on screen now, so a
        // zoom issued mid-animation does not jump back to the last committed view.
        var from = _zoomTransition is not null ? DisplayViewport().Snapshot() : Viewport.Snapshot();
        // The change is applied to the committed viewport at once; the transition only affects
        // what DisplayViewport presents.
        change();
        var to = Viewport.Snapshot();
        // Motion needs animations enabled, the zoom-command transition flag, a positive duration
        // and a real change of view.
        bool wantMotion = animate && AnimationsEnabled
            && (ViewTransitions & ViewTransitionMode.ZoomCommand) != 0
            && ViewTransitionMs > 0 && from != to;
        // Without a TopLevel no frame can be requested; the committed view is already correct.
        if (!wantMotion || TopLevel.GetTopLevel(this) is not { } top) _zoomTransition = null;
        else
        {
            _zoomTransition = new ViewTransition(
                from, to, Stopwatch.GetTimestamp(), ViewTransitionMs);
            top.RequestAnimationFrame(AnimateZoomFrame);
        }
    }

    private void AnimateZoomFrame(TimeSpan _)
    {
        if (_zoomTransition is not { } t) return;
        InvalidateScene();
        // The frame loop reschedules itself until the duration has passed, then drops the
        // transition so DisplayViewport returns the committed view.
        if (Stopwatch.GetElapsedTime(t.Start).TotalMilliseconds < t.DurationMs)
            TopLevel.GetTopLevel(this)?.RequestAnimationFrame(AnimateZoomFrame);
        else _zoomTransition = null;
    }

    /// <summary>The presented viewport: committed destination interpolated by zoom height in log space.</summary>
    public Viewport DisplayViewport()
    {
        var viewport = Viewport.Clone();
        if (_zoomTransition is not { } t) return viewport;
        // Progress is elapsed time over the duration, clamped to 0..1; once it reaches 1 the
        // committed destination is shown unchanged, so a late frame can never overshoot.
        double t1 = Math.Clamp(Stopwatch.GetElapsedTime(t.Start).TotalMilliseconds / t.DurationMs, 0, 1);
        if (t1 >= 1) return viewport;
        // One eased alpha for centre and height; logarithmic height keeps the zoom smooth.
        double eased = t1 * t1 * (3 - 2 * t1), fromH = t.From.Item3, toH = t.To.Item3;
        // Height is interpolated geometrically: from 100 to 1 at eased 0.5 gives 10, not 50.5, so
        // each frame zooms by the same ratio.
        double height = Math.Exp(Math.Log(fromH) + (Math.Log(toH) - Math.Log(fromH)) * eased);
        double c0 = ScreenHeightScalar(fromH), c1 = ScreenHeightScalar(toH);
        // Centre motion follows the screen-height scalar of the current height instead of the raw
        // alpha, so the pan keeps pace with the zoom; when both ends give the same scalar the
        // eased alpha is used, avoiding a division by zero.
        double altitude = Math.Abs(c1 - c0) < 1e-300 ? eased : (ScreenHeightScalar(height) - c0) / (c1 - c0);
        viewport.Restore((t.From.Item1 + (t.To.Item1 - t.From.Item1) * altitude,
                          t.From.Item2 + (t.To.Item2 - t.From.Item2) * altitude, height));
        return viewport;
    }

    /// <summary>
    /// Per-frame exponential wheel zoom at the last wheel point; the remaining zoom decays each
    /// frame and the cursor state follows the view.
    /// </summary>
    private void FrameStep(TimeSpan now)
    {
        // The first frame, or one whose timestamp has not advanced, assumes a 60 Hz step.
        double dt = _animLastFrame is { } lf && now > lf ? (now - lf).TotalSeconds : 1.0 / 60.0;
        _animLastFrame = now;
        // A remainder below 0.002 (log units) is applied whole so the decay ends; otherwise the
        // fraction applied is 1 - exp(-dt/0.035), with dt capped at 0.1 s: at 60 Hz about 38 % of
        // the remainder per frame.
        double step = Math.Abs(_zoomRemaining) < 0.002
            ? _zoomRemaining
            : _zoomRemaining * (1 - Math.Exp(-Math.Min(dt, 0.1) / 0.035));
        _zoomRemaining -= step;
        // The remainder is a log-scale factor, so Math.Exp turns each step into a multiplicative
        // zoom about the wheel anchor.
        Viewport.ZoomAt(_zoomAnchor.X, _zoomAnchor.Y, Math.Exp(step));
        // Zooming in at the limit would leave a remainder that never drains, so it is discarded.
        if (Viewport.AtZoomInLimit && step > 0)  // pinned at max: stop chasing
        {
            _zoomRemaining = 0;
            RaiseZoomInLimitReached();
        }
        if (_cursorCanvas is { } cs)
        {
            // The view moved under a still pointer, so the world cursor, hover and reported
            // coordinates are refreshed every frame.
            UpdateCursor(cs);
            RefreshHover(cs);
            double sx, sy;
            if (_cursorWorld is { } p) { sx = p.X; sy = p.Y; }
            else
            {
                var (wx, wy) = Viewport.ScreenToWorld(cs.X, cs.Y);
                sx = wx; sy = wy;
            }
            CursorWorldMoved?.Invoke(this, new CursorWorldEventArgs(sx, sy));
        }
        // Another frame is requested only while zoom remains and a TopLevel exists; otherwise the
        // remainder is dropped and the loop is disarmed.
        if (_zoomRemaining != 0 && TopLevel.GetTopLevel(this) is { } top)
        {
            top.RequestAnimationFrame(FrameStep);
            return;
        }
        _zoomRemaining = 0;
        _zoomFrameArmed = false;
    }

    // ── Zoom history & view ops ────────────────────────────────────────────

    /// <summary>Push current view (capped at 50; trimmed to the newest 25).</summary>
    public void PushView()
    {
        _viewHistory.Push(Viewport.Snapshot());
        // At 51 entries the stack is cut to the 25 newest, so trimming happens rarely rather than
        // on every push.
        if (_viewHistory.Count <= 50) return;
        // Stack.ToArray lists the newest first; taking 25 and reversing pushes them back oldest
        // first, so the newest ends on top again.
        var arr = _viewHistory.ToArray();            // top-down
        _viewHistory.Clear();
        foreach (var s in arr.Take(25).Reverse())    // newest 25 back, newest on top
            _viewHistory.Push(s);
    }

    /// <summary>Clear selection, redrawing when it was non-empty.</summary>
    public void ClearSelection()
    {
        if (_selection.Count == 0) return;
        _selection.Clear();
        _selectionHandleSet.Clear();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
        InvalidateScene();
    }

    /// <summary>Select the given entities that belong to the current display list.</summary>
    public void SetSelection(IEnumerable<JalteTia.Core.Entities.Entity> entities)
    {
        var live = _displayList;
        var list = entities.Where(e => live is not null && live.ByEntity.ContainsKey(e)).ToList();
        _selection.Clear();
        _selectionHandleSet.Clear();
        _selection.AddRange(list.Where(_selectionHandleSet.Add));
        SelectionChanged?.Invoke(this, EventArgs.Empty);
        InvalidateScene();
    }

    /// <summary>Cancel a pending selection box; false when none was open.</summary>
    public bool CancelSelectionBox()
    {
        if (_selectionDrag is null) return false;
        _selectionDrag = null;
        _selectionDragMoved = false;
        _boxHits.Clear();
        InvalidateOverlay();
        return true;
    }

    // Hover highlight: the entity under the pointer gets a one-entity retained overlay.
    private void SetHover(JalteTia.Core.Entities.Entity? entity)
    {
        // Setting the same entity again does nothing, so the overlay is recomposed only on change.
        if (ReferenceEquals(entity, _hoverEntity)) return;
        _hoverEntity = entity;
        ComposeOverlay(entity);
        InvalidateOverlay();
    }

    /// <summary>Refresh the hover highlight for the pointer position.</summary>
    private void RefreshHover(Point screen)
    {
        if (_input is not null)
        {
            RefreshPickState();
            JalteTia.Core.Entities.Entity? hover = null;
            // During input, only a bare entity pick without point, source or outline is
            // highlighted.
            if (ActivePick is not null && PickHighlight && !_suppressHover
                && CurrentPick is { } pick && pick.Entity is { } entity
                && !pick.From.HasValue && !pick.Point.HasValue && pick.Outline == null)
                hover = entity;
            SetHover(hover);
            return;
        }
        bool commandActive = IsCommandActive?.Invoke() ?? false;
        // Outside input, hover selection needs no active command, the hover mode flag and no open
        // selection box.
        bool hoverAllowed = !commandActive
            && (_selectionPreview & PointerMode.HoverSelection) != 0 && _selectionDrag is null;
        if (hoverAllowed && _displayList is { } doc && !_suppressHover)
        {
            UpdateHoverHits(doc, screen);
            return;
        }
        RefreshPickState();
        SetHover(null);
    }
}
