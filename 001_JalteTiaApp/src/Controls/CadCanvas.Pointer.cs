using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using JalteTia.Core.Entities;
using Point = Avalonia.Point;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Input;
using JalteTia.Rendering;

namespace JalteTia.App.Controls;

/// <summary>
/// The drawing surface. Pan: middle-drag or the Pan mode. Zoom: wheel.
/// </summary>
public sealed partial class CadCanvas : Control
{

    static CadCanvas()
    {
        s_openMenus = new List<WeakReference<ContextMenu>>();
        _orthoOverrideDelayMs = ReadKeyboardDelayMs();
        // Stamps the time of every menu item click, so MenuJustClosed can swallow a left press
        // that arrives within 150 ms of it instead of letting it fall through to a pick.
        MenuItem.ClickEvent.AddClassHandler<MenuItem>((_, _) => s_menuClosedTicks = Stopwatch.GetTimestamp(), RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Open context menus are held only by weak reference, so a menu that is never closed does
        // not stay alive through this list.
        MenuBase.OpenedEvent.AddClassHandler<ContextMenu>((menu, _) => s_openMenus.Add(new WeakReference<ContextMenu>(menu)), RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Closing removes that menu together with any entries whose menu has already been
        // collected.
        MenuBase.ClosedEvent.AddClassHandler<ContextMenu>((menu, _) => s_openMenus.RemoveAll(r => !r.TryGetTarget(out var open) || open == menu), RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    /// <summary>Expands picked entities before they join the selection.</summary>
    public Func<List<Entity>, List<Entity>>? ExpandPick
    {
        get => _selectionFilter;
        set => _selectionFilter = value;
    }

    internal Action<string>? NextSceneFrame
    {
        get => _nextSceneFrame;
        set => _nextSceneFrame = value;
    }

    internal long SceneRenderStarted
    {
        get => _sceneRenderStarted;
        set => _sceneRenderStarted = value;
    }

    /// <summary>
    /// Raised when a wheel zoom-in reaches <see cref="Viewport.ZoomInLimit"/>; at most once every five seconds.
    /// </summary>
    public event EventHandler ZoomInLimitReached
    {
        // Lock-free subscribe: the combined delegate is stored only if the field still holds the
        // snapshot it was built from, otherwise it retries, so concurrent subscribers are not
        // lost.
        add { EventHandler? snapshot, combined; do { snapshot = _zoomInLimitReached; combined = (EventHandler?)Delegate.Combine(snapshot, value); } while (!ReferenceEquals(Interlocked.CompareExchange(ref _zoomInLimitReached, combined, snapshot), snapshot)); }
        remove { EventHandler? snapshot, combined; do { snapshot = _zoomInLimitReached; combined = (EventHandler?)Delegate.Remove(snapshot, value); } while (!ReferenceEquals(Interlocked.CompareExchange(ref _zoomInLimitReached, combined, snapshot), snapshot)); }
    }
    private void RaiseZoomInLimitReached()
    {
        // A timestamp of 0 means the event has never been raised. Otherwise a repeat within 5 s is
        // dropped.
        if (_zoomLimitNotifiedTicks != 0 && Stopwatch.GetElapsedTime(_zoomLimitNotifiedTicks).TotalSeconds < 5.0) return;
        _zoomLimitNotifiedTicks = Stopwatch.GetTimestamp();
        _zoomInLimitReached?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Derives the zoom-in limit from the display list's tile size and, when asked, pulls the current zoom back inside it.</summary>
    private void UpdateZoomInLimit(DisplayList? dl, bool clamp = true)
    {
        // Without a display list the limit is effectively off (1e12). With a tile size of 100,
        // PrecisionLimit receives 0.75 * 100 * 32 = 2400.
        Viewport.ZoomInLimit = dl is null ? 1e12 : Viewport.PrecisionLimit(0.75 * dl.TileSize * 32.0);
        if (!clamp || Viewport.Scale <= Viewport.ZoomInLimit) return;
        // Zooms about the centre by limit/scale so the scale lands on the limit. For example,
        // scale 4000 and limit 2400 give a factor of 0.6.
        Viewport.ZoomAt(Viewport.Width / 2, Viewport.Height / 2, Viewport.ZoomInLimit / Viewport.Scale);
    }

    private void Select(IEnumerable<Entity> entities, bool extend)
    {
        if (ExpandPick is { } expand) entities = expand(entities.ToList());
        // With PickAdd non-zero, Shift subtracts from the selection instead of adding to it.
        if (PickAdd != 0) { ApplySelection(entities, extend); return; }
        // Replacing a non-empty selection: the new entities are materialised before both sets are
        // cleared. If the result is empty, ApplySelection sees no change, so the notification and
        // repaint for the clear are raised here.
        if (!extend && _selection.Count > 0) { var ordered = entities.ToList(); _selection.Clear(); _selectionSet.Clear(); _hotGrip = null; ApplySelection(ordered, false); if (ordered.Count == 0) { SelectionChanged?.Invoke(this, EventArgs.Empty); InvalidateScene(); } return; }
        // Reached when extending, or when there was no selection, so the entities are added.
        ApplySelection(entities, false);
    }
    private void ApplySelection(IEnumerable<Entity> entities, bool subtract)
    {
        var changed = false;
        foreach (var e in entities)
            if (subtract) { if (_selectionSet.Remove(e)) { _selection.Remove(e); changed = true; } }
            else if (_selectionSet.Add(e)) { _selection.Add(e); changed = true; }
        // Listeners and the repaint fire only when the selection actually changed.
        if (changed) { _hotGrip = null; SelectionChanged?.Invoke(this, EventArgs.Empty); InvalidateScene(); }
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // The viewport must know the new size before anything converts screen to world
        // coordinates.
        Viewport.SetSize(finalSize.Width, finalSize.Height);
        return base.ArrangeOverride(finalSize);
    }

    /// <summary>Pan-mode toggle — left-drag pans while on.</summary>
    public bool PanMode
    {
        get => _panMode;
        set
        {
            _panMode = value;
            if (!value) _panning = false;
            // Outside pan mode the system cursor is hidden unless _showSystemCursor is set.
            Cursor = new Cursor(value ? StandardCursorType.Hand : _showSystemCursor ? StandardCursorType.Arrow : StandardCursorType.None);
            InvalidateOverlay();
        }
    }

    public override void Render(DrawingContext context)
        // Background only, so the whole canvas stays hit-testable.
        => context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));

    protected override void OnPointerMoved(Avalonia.Input.PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var position = e.GetPosition(this);
        SetShift(e.KeyModifiers.HasFlag(KeyModifiers.Shift));
        // When C claims the position, only the cursor is tracked. Panning, lasso and hover are
        // skipped for this move.
        if (TryDragDivisionHandle(position))
        {
            _cursorCanvas = position; InvalidateOverlay(); return;
        }
        if (_panning)
        {
            Viewport.Pan(position.X - _panFrom.X, position.Y - _panFrom.Y);
            _panFrom = position;
        }
        // A lasso starts only with PickAuto bit 4 and PickDrag set, the left button held, and the
        // cursor more than 4 px from the press point.
        if (_pressPoint is { } pickAnchor && !_lassoing && (PickAuto & 4) != 0 && PickDrag != 0 && e.GetCurrentPoint(this).Properties.IsLeftButtonPressed && Distance(pickAnchor, position) > 4.0)
        {
            _lassoing = true; _lassoPoints.Clear(); _lassoPoints.Add(pickAnchor);
        }
        // Points closer than 3 px are dropped to keep the polygon small.
        if (_lassoing && (_lassoPoints.Count == 0 || Distance(_lassoPoints[^1], position) >= 3.0)) _lassoPoints.Add(position); // freehand: capture along the mouse path
        _cursorCanvas = position;                          // remember where the cursor is
        if (_moveQueued) { InvalidateOverlay(); return; }                    // a refresh is already queued — don't pile up
        // If at least 4 ms have passed since the last processing, the move is handled now.
        // Otherwise it is coalesced into the posted callback.
        if (Stopwatch.GetElapsedTime(_lastMoveTicks).TotalMilliseconds >= 4.0) { ProcessMove(); return; }
        _moveQueued = true;
        InvalidateOverlay();                                        // the overlay updates immediately
        Dispatcher.UIThread.Post(ProcessMove, DispatcherPriority.Input);     // heavy work runs once the burst has coalesced
    }

    /// <summary>
    /// Handles the latest cursor position: hover, grip hover and the world-coordinate readout.
    /// Called on the UI thread; repaints at most once.
    /// </summary>
    private void ProcessMove()
    {
        // The cursor left the canvas after the callback was queued.
        if (_cursorCanvas is not { } position) return;
        _lastMoveTicks = Stopwatch.GetTimestamp();
        UpdateCursor(position);
        RefreshHover(position);
        UpdateAreaPreview();
        var hit = _input != null || _panning ? null : GripUnderPointer(position);  // skip during pan / point-entry
        // Hover listeners are told only when the hovered item changes.
        if (!Equals(hit, _hoverGrip)) { _hoverGrip = hit; HoverGripChanged?.Invoke(this, EventArgs.Empty); }
        if (_cursorWorld is { } w) CursorWorldMoved?.Invoke(this, new CursorWorldEventArgs(w.X, w.Y));
        else
        {
            var snapped = SnappedCursor();
            var (wx, wy) = Viewport.ScreenToWorld(snapped is { } v ? v.X : position.X, snapped is { } z ? z.Y : position.Y);
            CursorWorldMoved?.Invoke(this, new CursorWorldEventArgs(wx, wy));
        }
        InvalidateOverlay();
    }

    /// <summary>
    /// The screen point the crosshair's live X/Y readout reports: the cursor's world point after the drafting snap.
    /// Null → echo the cursor (a command is active, no cursor, or the snap does not apply).
    /// </summary>
    private Point? SnappedCursor()
    {
        if (_input != null || _cursorCanvas is not { } p) return null;
        // The snapped readout applies only with legacy grid snap and snap mode on, polar snap off,
        // and not in pan mode.
        if (!(Drafting.SnapGridLegacy && Drafting.SnapMode && !Drafting.PolarSnap && !PanMode)) return null;
        var (wx, wy) = Viewport.ScreenToWorld(p.X, p.Y);
        var w = Drafting.ApplySnap(new Vector3d(wx, wy, 0));
        var (sx, sy) = Viewport.WorldToScreen(w.X, w.Y);
        return new Point(sx, sy);
    }

    protected override void OnPointerExited(Avalonia.Input.PointerEventArgs e)
    {
        base.OnPointerExited(e);
        _cursorCanvas = null;
        SetHover(null);                 // nothing under the cursor anymore
        InvalidateOverlay();
    }

    /// <summary>Whether a context menu is currently up on this <b>top-level</b> window. Scoped by top level,
    /// so a menu open in another window does not count.</summary>
    internal bool MenuOpen
    {
        get
        {
            s_openMenus.RemoveAll(r => !r.TryGetTarget(out _)); // self-prune collected menus
            var top = TopLevel.GetTopLevel(this);
            return s_openMenus.Exists(r => r.TryGetTarget(out var m) && OwnerTopLevel(m) == top);
        }
    }

    /// <summary>The window a context menu is attached to — popups open in their own top levels
    /// (<c>PopupRoot</c>), so walk up to the window.</summary>
    private static TopLevel? OwnerTopLevel(ContextMenu menu)
    {
        var top = TopLevel.GetTopLevel(menu);
        while (top is PopupRoot popup) top = popup.ParentTopLevel;
        return top;
    }

    /// <summary>True for 150 ms after a menu item was clicked.</summary>
    internal static bool MenuJustClosed => s_menuClosedTicks != 0 && Stopwatch.GetElapsedTime(s_menuClosedTicks) < TimeSpan.FromMilliseconds(150);

    // --- Middle mouse: pan (drag) or zoom extents (double click); right button: shortcut menus; left button: picks and selection. ---
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var point = e.GetCurrentPoint(this);
        var p = point.Position;
        RestartRolloverTimer(null);
        Focus();   // the wheel must zoom the canvas even if a TextBox had the keyboard
        if (point.Properties.IsMiddleButtonPressed)
        {
            // A middle double-click zooms to extents and ends any pan started by the first click.
            if (e.ClickCount >= 2) { _panning = false; ZoomExtents(true); }
            else { _panning = true; _panFrom = p; e.Pointer.Capture(this); }
            e.Handled = true; return;
        }
        if (point.Properties.IsLeftButtonPressed && (MenuOpen || MenuJustClosed)) { e.Handled = true; return; } // the menu dismisses; don't fall through to pick
        if (PanMode && point.Properties.IsLeftButtonPressed) { _panning = true; _panFrom = p; e.Pointer.Capture(this); e.Handled = true; return; }
        var commandActive = IsCommandActive?.Invoke() == true;

        if (point.Properties.IsRightButtonPressed)
        {
            // c gets the right press first, but only with no command running and no layout shown.
            if (_input == null && !commandActive && Layout is null && TryDivisionHandleContext(p)) { e.Handled = true; return; }
            if (e.KeyModifiers.HasFlag(KeyModifiers.Shift)) { TemporarySnapMenuRequested?.Invoke(this, EventArgs.Empty); e.Handled = true; return; }
            // With bit 16 clear, the menu choice below is made at press time.
            if ((ShortcutMenu & 16) != 0)   // timed mode: the menu only appears once the button is held past the duration
            {
                _shortcutMenuTimerFired = false;
                // Clamped, so a setting of 50 still waits 100 ms and one of 60000 waits 10 s.
                _shortcutMenuTimer.Interval = TimeSpan.FromMilliseconds(Math.Clamp(ShortcutMenuDuration, 100, 10_000));
                _shortcutMenuTimer.Start();
            }
            else if (commandActive) EnterRequested?.Invoke(this, EventArgs.Empty);
            else if ((ShortcutMenu & (_selection.Count > 0 ? 2 : 1)) != 0) { CancelSelectionBox(); ContextMenuRequested?.Invoke(this, p); }
            else { CancelSelectionBox(); RepeatRequested?.Invoke(this, EventArgs.Empty); }
            e.Handled = true; return;
        }
        if (!point.Properties.IsLeftButtonPressed) return;

        // A takes the left press before any double-click, command or selection handling.
        if (_input == null && !commandActive && Layout is null && TryPressDivisionHandle(p, e.Pointer)) { e.Handled = true; return; }

        if (e.ClickCount >= 2 && _input == null && !commandActive && Layout is null && TryDivisionLineDoubleClick(p)) { e.Handled = true; return; }

        if (_input != null)
        {
            if (_input.Request.Kind != InputKind.None)
            {
                UpdateCursor(p);                       // land the crosshair on the click
                var (wx, wy) = Viewport.ScreenToWorld(p.X, p.Y);
                // For point requests, the snapped target _cursorWorld wins over the raw cursor position.
                var pick = _input.Request.Kind == InputKind.Point && _cursorWorld is { } pickTarget
                    ? pickTarget
                    : new Vector3d(wx, wy, 0);
                PointPicked?.Invoke(this, new PointPickedEventArgs(pick)
                {
                    Shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift),
                    Ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control),
                    Pick = CurrentVertex ?? -1,
                    Hit = CurrentPick
                });
            }
            e.Handled = true; return;
        }

        // A command that is not waiting for canvas input ignores the press.
        if (commandActive) { e.Handled = true; return; }

        if (e.ClickCount >= 2 && SpaceDoubleClick is { } spaceDoubleClick && DoubleClickTarget(p) is (null or PaperViewport) && spaceDoubleClick(p)) { CancelSelectionBox(); e.Handled = true; return; }  // host-defined empty-space double-click
        // Not while a click-click box is pending, so the second click completes the box instead.
        if (e.ClickCount >= 2 && _pressPoint is null && DoubleClickTarget(p) is { } target)
        {
            // The double-clicked entity replaces the whole selection before the double-click is
            // reported.
            _selection.Clear(); _selectionSet.Clear(); ApplySelection(new[] { target }, false); EntityDoubleClicked?.Invoke(this, target); e.Handled = true; return;
        }
        if (GripUnderPointer(p) is { } gripHit)
        {
            _hotGrip = gripHit;
            // The grip tolerance is the grip size plus 2 px, converted to world units.
            GripClicked?.Invoke(this, new GripClickedEventArgs(_selection.ToArray(), gripHit, Viewport.PixelsToWorld(Options.GripSize + 2)));
            InvalidateOverlay();
            e.Handled = true; return;
        }

        var extend = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        if (_pressPoint is { } anchor)
        {
            // A second click near the anchor is tried as an entity pick first. A rejection or a
            // hit cancels the box.
            if (Distance(anchor, p) <= DragThreshold && _displayList is { } boxList)
            {
                var accepted = PickForSelection(boxList, p, extend, out var boxHit);
                if (!accepted || boxHit is not null)
                {
                    CancelSelectionBox();
                    if (accepted) Select(new[] { boxHit! }, extend);
                    e.Handled = true; return;
                }
            }
            SelectBox(anchor, p, extend);   // the second corner of a click-click box
            e.Handled = true; return;
        }

        if (_displayList is { } dl)
        {
            if (!PickForSelection(dl, p, extend, out var picked)) { e.Handled = true; return; }
            if (picked is not null)
            {
                Select(new[] { picked }, extend);
                e.Handled = true; return;
            }
        }
        // With PickAuto bit 1 clear, a click on empty space does nothing.
        if ((PickAuto & 1) == 0) { e.Handled = true; return; }
        _pressPoint = p;         // no entity under the cursor: a selection box may start here
        _lassoing = false;
        e.Pointer.Capture(this);
        e.Handled = true;
        InvalidateOverlay();
    }

    protected override void OnPointerReleased(Avalonia.Input.PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        var p = e.GetPosition(this);
        // TryReleaseDivisionHandle gets the left release before pan and box handling.
        if (e.InitialPressMouseButton == MouseButton.Left && TryReleaseDivisionHandle(p, e.Pointer)) { e.Handled = true; return; }
        if (e.InitialPressMouseButton == MouseButton.Middle || (PanMode && e.InitialPressMouseButton == MouseButton.Left))
        {
            _panning = false;
            e.Pointer.Capture(null);
            RefreshHover(p);
            InvalidateOverlay();
            return;
        }

        // Released before the shortcut-menu timer fired: with a command active that is just Enter;
        // without one it raises the plain right-click.
        if (e.InitialPressMouseButton == MouseButton.Right && _shortcutMenuTimer.IsEnabled)
        {
            // The timer fired is shown by _shortcutMenuTimerFired. If it did not fire, the press falls back to the
            // untimed behaviour.
            _shortcutMenuTimer.Stop();
            if (!_shortcutMenuTimerFired)
            {
                if (IsCommandActive?.Invoke() == true) EnterRequested?.Invoke(this, EventArgs.Empty);
                else RepeatRequested?.Invoke(this, EventArgs.Empty);
            }
            e.Handled = true; return;
        }

        if (e.InitialPressMouseButton != MouseButton.Left) return;
        // No pending box or lasso anchor, so there is nothing to finish.
        if (_pressPoint is not { } a) return;

        var extend = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        // A short release with PickDrag 1 cancels the box. With other values the anchor stays, and
        // the next click supplies the second corner.
        if (_lassoing)
        {
            _lassoPoints.Add(p);
            FinishLasso(extend);
            e.Pointer.Capture(null);
        }
        else if (PickDrag != 0 && Distance(a, p) > 4.0) // a real drag — window or crossing box
        {
            SelectBox(a, p, extend);
            e.Pointer.Capture(null);
        }
        else if (PickDrag == 1) { CancelSelectionBox(); e.Pointer.Capture(null); }
    }

    /// <summary>A lasso drawn leftwards (its points lie mostly left of the start) selects crossing.</summary>
    public static bool IsCrossingLasso(IReadOnlyList<Point> points)
        => points.Count > 1 && points.Skip(1).Average(point => point.X) < points[0].X;

    private void FinishLasso(bool extend)
    {
        var points = _lassoPoints.ToList();
        // Lasso state is cleared even when fewer than 3 points make no polygon.
        _pressPoint = null;
        _lassoing = false;
        _lassoPoints.Clear();
        if (_displayList is { } dl && points.Count >= 3)
        {
            var polygon = points.Select(point => ToWorld(point)).ToList();
            Select(HitTester.SelectPolygon(dl, polygon, IsCrossingLasso(points)), extend);
        }
        InvalidateOverlay();
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        var position = e.GetPosition(this);
        var now = Stopwatch.GetTimestamp();
        // Each wheel burst pushes one view onto the history. With CombineZoomPan, events less than
        // 600 ms apart share it.
        if (!CombineZoomPan || Stopwatch.GetElapsedTime(_lastWheelTicks, now).TotalMilliseconds > 600.0) PushView();
        _lastWheelTicks = now;
        _zoomTransition = null;
        if (SmoothWheelZoom && AnimationsEnabled && TopLevel.GetTopLevel(this) is { } top)
        {
            // Zoom is accumulated in log space for the animation frame to apply. A factor of 1.25
            // with a delta of 1 adds about 0.223.
            _zoomRemaining += e.Delta.Y * Math.Log(WheelZoomFactor);
            _zoomAnchor = position;
            // Only one animation frame request is outstanding at a time. Later wheel events just
            // add to _zoomRemaining.
            if (!_zoomFrameArmed)
            {
                _zoomFrameArmed = true;
                _animLastFrame = null;
                top.RequestAnimationFrame(FrameStep);
            }
            e.Handled = true;
            return;
        }
        // The factor is compounded per wheel step, so a factor of 1.25 with a delta of 2 scales by
        // 1.5625 about the cursor.
        Viewport.ZoomAt(position.X, position.Y, Math.Pow(WheelZoomFactor, e.Delta.Y));
        // Only zooming in at the limit raises the notice. Zooming out never does.
        if (Viewport.AtZoomInLimit && e.Delta.Y > 0) RaiseZoomInLimitReached();
        UpdateCursor(position);
        RefreshHover(position);
        var (wx, wy) = Viewport.ScreenToWorld(position.X, position.Y);
        CursorWorldMoved?.Invoke(this, new CursorWorldEventArgs(wx, wy));
        e.Handled = true;
    }

    /// <summary>Selects by box; dragging leftwards selects crossing, rightwards by window.</summary>
    private void SelectBox(Point start, Point end, bool extend)
    {
        _pressPoint = null;
        _lassoing = false;
        // A drag of 1 px or less selects nothing, but the anchor is still cleared.
        if (_displayList is { } dl && Distance(start, end) > 1.0)
        {
            var crossing = end.X < start.X;
            // In a twisted view the screen rectangle is not axis-aligned in world space, so its
            // four corners are tested as a polygon.
            if (Viewport.IsTwisted)
            {
                var corners = Viewport.ScreenCorners(Math.Min(start.X, end.X), Math.Min(start.Y, end.Y), Math.Max(start.X, end.X), Math.Max(start.Y, end.Y));
                Select(HitTester.SelectPolygon(dl, corners, crossing), extend);
            }
            else
            {
                var (x1, y1) = Viewport.ScreenToWorld(start.X, start.Y);
                var (x2, y2) = Viewport.ScreenToWorld(end.X, end.Y);
                Select(HitTester.SelectRectangle(dl, x1, y1, x2, y2, crossing), extend);
            }
        }
        InvalidateOverlay();
    }

    private static double Distance(Point a, Point b)
        => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
}
