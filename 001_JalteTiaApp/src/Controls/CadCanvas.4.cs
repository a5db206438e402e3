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
        fLt = new List<WeakReference<ContextMenu>>();
        flm = J();
        // Stamps the time of every menu item click, so MenuJustClosed can swallow a left press
        // that arrives within 150 ms of it instead of letting it fall through to a pick.
        MenuItem.ClickEvent.AddClassHandler<MenuItem>((_, _) => fLs = Stopwatch.GetTimestamp(), RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Open context menus are held only by weak reference, so a menu that is never closed does
        // not stay alive through this list.
        MenuBase.OpenedEvent.AddClassHandler<ContextMenu>((menu, _) => fLt.Add(new WeakReference<ContextMenu>(menu)), RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Closing removes that menu together with any entries whose menu has already been
        // collected.
        MenuBase.ClosedEvent.AddClassHandler<ContextMenu>((menu, _) => fLt.RemoveAll(r => !r.TryGetTarget(out var open) || open == menu), RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    /// <summary>Expands picked entities before they join the selection.</summary>
    public Func<List<Entity>, List<Entity>>? ExpandPick
    {
        get => fLr;
        set => fLr = value;
    }

    internal Action<string>? NextSceneFrame
    {
        get => fLv;
        set => fLv = value;
    }

    internal long SceneRenderStarted
    {
        get => fLW;
        set => fLW = value;
    }

    /// <summary>
    /// Raised when a wheel zoom-in reaches <see cref="Viewport.ZoomInLimit"/>; at most once every five seconds.
    /// </summary>
    public event EventHandler ZoomInLimitReached
    {
        // Lock-free subscribe: the combined delegate is stored only if the field still holds the
        // snapshot it was built from, otherwise it retries, so concurrent subscribers are not
        // lost.
        add { EventHandler? snapshot, combined; do { snapshot = fLu; combined = (EventHandler?)Delegate.Combine(snapshot, value); } while (!ReferenceEquals(Interlocked.CompareExchange(ref fLu, combined, snapshot), snapshot)); }
        remove { EventHandler? snapshot, combined; do { snapshot = fLu; combined = (EventHandler?)Delegate.Remove(snapshot, value); } while (!ReferenceEquals(Interlocked.CompareExchange(ref fLu, combined, snapshot), snapshot)); }
    }
    private void RaiseZoomInLimitReached()
    {
        // A timestamp of 0 means the event has never been raised. Otherwise a repeat within 5 s is
        // dropped.
        if (fLV != 0 && Stopwatch.GetElapsedTime(fLV).TotalSeconds < 5.0) return;
        fLV = Stopwatch.GetTimestamp();
        fLu?.Invoke(this, EventArgs.Empty);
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
        if (!extend && fKt.Count > 0) { var ordered = entities.ToList(); fKt.Clear(); fKU.Clear(); fkp = null; ApplySelection(ordered, false); if (ordered.Count == 0) { fLi?.Invoke(this, EventArgs.Empty); InvalidateScene(); } return; }
        // Reached when extending, or when there was no selection, so the entities are added.
        ApplySelection(entities, false);
    }
    private void ApplySelection(IEnumerable<Entity> entities, bool subtract)
    {
        var changed = false;
        foreach (var e in entities)
            if (subtract) { if (fKU.Remove(e)) { fKt.Remove(e); changed = true; } }
            else if (fKU.Add(e)) { fKt.Add(e); changed = true; }
        // Listeners and the repaint fire only when the selection actually changed.
        if (changed) { fkp = null; fLi?.Invoke(this, EventArgs.Empty); InvalidateScene(); }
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
        get => fKx;
        set
        {
            fKx = value;
            if (!value) fKw = false;
            // Outside pan mode the system cursor is hidden unless fko is set.
            Cursor = new Cursor(value ? StandardCursorType.Hand : fko ? StandardCursorType.Arrow : StandardCursorType.None);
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
        if (C(position))
        {
            fKW = position; InvalidateOverlay(); return;
        }
        if (fKw)
        {
            Viewport.Pan(position.X - fKX.X, position.Y - fKX.Y);
            fKX = position;
        }
        // A lasso starts only with PickAuto bit 4 and PickDrag set, the left button held, and the
        // cursor more than 4 px from the press point.
        if (fKY is { } pickAnchor && !fKy && (PickAuto & 4) != 0 && PickDrag != 0 && e.GetCurrentPoint(this).Properties.IsLeftButtonPressed && Distance(pickAnchor, position) > 4.0)
        {
            fKy = true; fkm.Clear(); fkm.Add(pickAnchor);
        }
        // Points closer than 3 px are dropped to keep the polygon small.
        if (fKy && (fkm.Count == 0 || Distance(fkm[^1], position) >= 3.0)) fkm.Add(position); // freehand: capture along the mouse path
        fKW = position;                          // remember where the cursor is
        if (fkL) { InvalidateOverlay(); return; }                    // a refresh is already queued — don't pile up
        // If at least 4 ms have passed since the last processing, the move is handled now.
        // Otherwise it is coalesced into the posted callback.
        if (Stopwatch.GetElapsedTime(fkk).TotalMilliseconds >= 4.0) { ProcessMove(); return; }
        fkL = true;
        InvalidateOverlay();                                        // the overlay updates immediately
        Dispatcher.UIThread.Post(p, DispatcherPriority.Input);     // heavy work runs once the burst has coalesced
    }

    /// <summary>
    /// Handles the latest cursor position: hover, grip hover and the world-coordinate readout.
    /// Called on the UI thread; repaints at most once.
    /// </summary>
    private void ProcessMove()
    {
        // The cursor left the canvas after the callback was queued.
        if (fKW is not { } position) return;
        fkk = Stopwatch.GetTimestamp();
        A(position);
        B(position);
        K();
        var hit = fkA != null || fKw ? null : a(position);  // skip during pan / point-entry
        // Hover listeners are told only when the hovered item changes.
        if (!Equals(hit, fkP)) { fkP = hit; fLL?.Invoke(this, EventArgs.Empty); }
        if (fka is { } w) fLI?.Invoke(this, new CursorWorldEventArgs(w.X, w.Y));
        else
        {
            var snapped = SnappedCursor();
            var (wx, wy) = Viewport.ScreenToWorld(snapped is { } v ? v.X : position.X, snapped is { } z ? z.Y : position.Y);
            fLI?.Invoke(this, new CursorWorldEventArgs(wx, wy));
        }
        InvalidateOverlay();
    }

    /// <summary>
    /// The screen point the crosshair's live X/Y readout reports: the cursor's world point after the drafting snap.
    /// Null → echo the cursor (a command is active, no cursor, or the snap does not apply).
    /// </summary>
    private Point? SnappedCursor()
    {
        if (fkA != null || fKW is not { } p) return null;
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
        fKW = null;
        A((Entity?)null);                 // nothing under the cursor anymore
        InvalidateOverlay();
    }

    /// <summary>Whether a context menu is currently up on this <b>top-level</b> window. Scoped by top level,
    /// so a menu open in another window does not count.</summary>
    internal bool MenuOpen
    {
        get
        {
            fLt.RemoveAll(r => !r.TryGetTarget(out _)); // self-prune collected menus
            var top = TopLevel.GetTopLevel(this);
            return fLt.Exists(r => r.TryGetTarget(out var m) && OwnerTopLevel(m) == top);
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
    internal static bool MenuJustClosed => fLs != 0 && Stopwatch.GetElapsedTime(fLs) < TimeSpan.FromMilliseconds(150);

    // --- Middle mouse: pan (drag) or zoom extents (double click); right button: shortcut menus; left button: picks and selection. ---
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var point = e.GetCurrentPoint(this);
        var p = point.Position;
        a((Entity?)null);
        Focus();   // the wheel must zoom the canvas even if a TextBox had the keyboard
        if (point.Properties.IsMiddleButtonPressed)
        {
            // A middle double-click zooms to extents and ends any pan started by the first click.
            if (e.ClickCount >= 2) { fKw = false; ZoomExtents(true); }
            else { fKw = true; fKX = p; e.Pointer.Capture(this); }
            e.Handled = true; return;
        }
        if (point.Properties.IsLeftButtonPressed && (MenuOpen || MenuJustClosed)) { e.Handled = true; return; } // the menu dismisses; don't fall through to pick
        if (PanMode && point.Properties.IsLeftButtonPressed) { fKw = true; fKX = p; e.Pointer.Capture(this); e.Handled = true; return; }
        var commandActive = IsCommandActive?.Invoke() == true;

        if (point.Properties.IsRightButtonPressed)
        {
            // c gets the right press first, but only with no command running and no layout shown.
            if (fkA == null && !commandActive && Layout is null && c(p)) { e.Handled = true; return; }
            if (e.KeyModifiers.HasFlag(KeyModifiers.Shift)) { fLK?.Invoke(this, EventArgs.Empty); e.Handled = true; return; }
            // With bit 16 clear, the menu choice below is made at press time.
            if ((ShortcutMenu & 16) != 0)   // timed mode: the menu only appears once the button is held past the duration
            {
                fkQ = false;
                // Clamped, so a setting of 50 still waits 100 ms and one of 60000 waits 10 s.
                fkq.Interval = TimeSpan.FromMilliseconds(Math.Clamp(ShortcutMenuDuration, 100, 10_000));
                fkq.Start();
            }
            else if (commandActive) fLj?.Invoke(this, EventArgs.Empty);
            else if ((ShortcutMenu & (fKt.Count > 0 ? 2 : 1)) != 0) { CancelSelectionBox(); fLd?.Invoke(this, p); }
            else { CancelSelectionBox(); fky?.Invoke(this, EventArgs.Empty); }
            e.Handled = true; return;
        }
        if (!point.Properties.IsLeftButtonPressed) return;

        // A takes the left press before any double-click, command or selection handling.
        if (fkA == null && !commandActive && Layout is null && A(p, e.Pointer)) { e.Handled = true; return; }

        if (e.ClickCount >= 2 && fkA == null && !commandActive && Layout is null && D(p)) { e.Handled = true; return; }

        if (fkA != null)
        {
            if (fkA.Request.Kind != InputKind.None)
            {
                A(p);                       // land the crosshair on the click
                var (wx, wy) = Viewport.ScreenToWorld(p.X, p.Y);
                // For point requests, the snapped target fka wins over the raw cursor position.
                var pick = fkA.Request.Kind == InputKind.Point && fka is { } pickTarget
                    ? pickTarget
                    : new Vector3d(wx, wy, 0);
                fLJ?.Invoke(this, new PointPickedEventArgs(pick)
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
        if (e.ClickCount >= 2 && fKY is null && DoubleClickTarget(p) is { } target)
        {
            // The double-clicked entity replaces the whole selection before the double-click is
            // reported.
            fKt.Clear(); fKU.Clear(); ApplySelection(new[] { target }, false); fLl?.Invoke(this, target); e.Handled = true; return;
        }
        if (a(p) is { } gripHit)
        {
            fkp = gripHit;
            // The grip tolerance is the grip size plus 2 px, converted to world units.
            fLk?.Invoke(this, new GripClickedEventArgs(fKt.ToArray(), gripHit, Viewport.PixelsToWorld(Options.GripSize + 2)));
            InvalidateOverlay();
            e.Handled = true; return;
        }

        var extend = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        if (fKY is { } anchor)
        {
            // A second click near the anchor is tried as an entity pick first. A rejection or a
            // hit cancels the box.
            if (Distance(anchor, p) <= fKk && fKv is { } boxList)
            {
                var accepted = A(boxList, p, extend, out var boxHit);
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

        if (fKv is { } dl)
        {
            if (!A(dl, p, extend, out var picked)) { e.Handled = true; return; }
            if (picked is not null)
            {
                Select(new[] { picked }, extend);
                e.Handled = true; return;
            }
        }
        // With PickAuto bit 1 clear, a click on empty space does nothing.
        if ((PickAuto & 1) == 0) { e.Handled = true; return; }
        fKY = p;         // no entity under the cursor: a selection box may start here
        fKy = false;
        e.Pointer.Capture(this);
        e.Handled = true;
        InvalidateOverlay();
    }

    protected override void OnPointerReleased(Avalonia.Input.PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        var p = e.GetPosition(this);
        // a gets the left release before pan and box handling.
        if (e.InitialPressMouseButton == MouseButton.Left && a(p, e.Pointer)) { e.Handled = true; return; }
        if (e.InitialPressMouseButton == MouseButton.Middle || (PanMode && e.InitialPressMouseButton == MouseButton.Left))
        {
            fKw = false;
            e.Pointer.Capture(null);
            B(p);
            InvalidateOverlay();
            return;
        }

        // Released before the shortcut-menu timer fired: with a command active that is just Enter;
        // without one it raises the plain right-click.
        if (e.InitialPressMouseButton == MouseButton.Right && fkq.IsEnabled)
        {
            // The timer fired is shown by fkQ. If it did not fire, the press falls back to the
            // untimed behaviour.
            fkq.Stop();
            if (!fkQ)
            {
                if (IsCommandActive?.Invoke() == true) fLj?.Invoke(this, EventArgs.Empty);
                else fky?.Invoke(this, EventArgs.Empty);
            }
            e.Handled = true; return;
        }

        if (e.InitialPressMouseButton != MouseButton.Left) return;
        // No pending box or lasso anchor, so there is nothing to finish.
        if (fKY is not { } a) return;

        var extend = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        // A short release with PickDrag 1 cancels the box. With other values the anchor stays, and
        // the next click supplies the second corner.
        if (fKy)
        {
            fkm.Add(p);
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
        var points = fkm.ToList();
        // Lasso state is cleared even when fewer than 3 points make no polygon.
        fKY = null;
        fKy = false;
        fkm.Clear();
        if (fKv is { } dl && points.Count >= 3)
        {
            var polygon = points.Select(point => E(point)).ToList();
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
        if (!CombineZoomPan || Stopwatch.GetElapsedTime(fKZ, now).TotalMilliseconds > 600.0) PushView();
        fKZ = now;
        fKT = null;
        if (SmoothWheelZoom && AnimationsEnabled && TopLevel.GetTopLevel(this) is { } top)
        {
            // Zoom is accumulated in log space for the animation frame to apply. A factor of 1.25
            // with a delta of 1 adds about 0.223.
            fKR += e.Delta.Y * Math.Log(WheelZoomFactor);
            fKr = position;
            // Only one animation frame request is outstanding at a time. Later wheel events just
            // add to fKR.
            if (!fKs)
            {
                fKs = true;
                fKS = null;
                top.RequestAnimationFrame(a);
            }
            e.Handled = true;
            return;
        }
        // The factor is compounded per wheel step, so a factor of 1.25 with a delta of 2 scales by
        // 1.5625 about the cursor.
        Viewport.ZoomAt(position.X, position.Y, Math.Pow(WheelZoomFactor, e.Delta.Y));
        // Only zooming in at the limit raises the notice. Zooming out never does.
        if (Viewport.AtZoomInLimit && e.Delta.Y > 0) RaiseZoomInLimitReached();
        A(position);
        B(position);
        var (wx, wy) = Viewport.ScreenToWorld(position.X, position.Y);
        fLI?.Invoke(this, new CursorWorldEventArgs(wx, wy));
        e.Handled = true;
    }

    /// <summary>Selects by box; dragging leftwards selects crossing, rightwards by window.</summary>
    private void SelectBox(Point start, Point end, bool extend)
    {
        fKY = null;
        fKy = false;
        // A drag of 1 px or less selects nothing, but the anchor is still cleared.
        if (fKv is { } dl && Distance(start, end) > 1.0)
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
