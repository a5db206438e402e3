using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using JalteTia.App.Controls;

namespace JalteTia.App.Docking;

/// <summary>
/// The window's docking mechanics and layout state. It is given the fixed geometry of the
/// window — the edge zones, the flyout host spanning the interior and the guide arrows —
/// and from that: registers panels, hosts them, docks, floats and hides them, preserves hidden
/// states, redocks, reports the arrangement and restores it.
///
/// A panel has exactly one home: a dock zone, a floating window, a flyout over the interior, or
/// the hidden list. Every move goes through <see cref="SetVisible"/> / <see cref="Dock"/> /
/// <see cref="Float"/>, so the content is always detached from its old parent before it joins a
/// new one — an Avalonia control can live in only one parent at a time.
/// </summary>
public sealed class DockManager
{
    /// <summary>The layers panel's id, as the main window registers it.</summary>
    public static string Layers => cpk.iqh.aQ();

    /// <summary>The points panel's id, as the main window registers it.</summary>
    public static string PointsPanelId => cpk.iqh.aq();

    private const double MinSizeLength = 140;
    private const double DefaultSideLength = 300;

    private readonly Window fOwner;
    private readonly Dictionary<string, DockablePanel> fPanels = [];
    private readonly Dictionary<string, FloatingPanelWindow> fFloats = [];
    private readonly Dictionary<DockSide, DockZone> fZones;
    private readonly Panel fFlyoutHost;
    private readonly DockGuides fGuides;
    private readonly Func<Rect> fGuideArea;
    private readonly Func<InterfaceLayout> fDefaults;
    private readonly DispatcherTimer fFlyoutTimer = new() { Interval = TimeSpan.FromMilliseconds(600) };
    private InterfaceLayout fLayout;
    private bool fUpdating;
    private bool fClosing;
    private Border? fFlyoutContainer;
    private string? fFlyoutId;
    private bool fSuppressed;
    private Action? fChanged;
    private Action<DockSide, double>? fSideResized;
    private Func<Rect>? fGuideOuter;

    /// <summary>
    /// Asked when a panel is to be shown while the interface is suppressed. Returning true lets
    /// the panel be shown anyway.
    /// </summary>
    private Func<bool>? fShowWhileSuppressed;

    /// <summary>The keys of the panels shown at the last rebuild (with a suffixed key for a panel
    /// at the front of its tab group), so that Shown is raised only for what became visible.</summary>
    private HashSet<string> fHiddenNow = new(StringComparer.Ordinal);

    public DockManager(Window owner, IReadOnlyDictionary<DockSide, DockZone> zones, Panel flyoutHost,
        DockGuides guides, Func<Rect> guideArea, Func<InterfaceLayout> defaults)
    {
        fOwner = owner;
        // The zones are copied, so changes the caller makes to its own dictionary do not reach the
        // manager.
        fZones = new Dictionary<DockSide, DockZone>(zones);
        fFlyoutHost = flyoutHost;
        fGuides = guides;
        fGuideArea = guideArea;
        fDefaults = defaults;
        fLayout = defaults();

        // fClosing stops posted hides and delayed shows once the owner has closed.
        owner.Closed += (_, _) => fClosing = true;
        foreach (DockZone zone in fZones.Values)
        {
            // Reported, not executed: the host decides how the other zones follow the new size.
            zone.SizeChanged += (_, _) =>
            {
                // Only left and right have an opposite partner. Top and bottom zones store just
                // their own size.
                DockSide? other = zone.Side switch
                {
                    DockSide.Left => DockSide.Right,
                    DockSide.Right => DockSide.Left,
                    _ => null,
                };
                // An opposite side that is hidden or holds no groups is left out, so an empty
                // zone's size cannot overwrite the width stored for it.
                if (other is DockSide otherSide && fZones.TryGetValue(otherSide, out DockZone? otherZone)
                    && otherZone.IsVisible && otherZone.Groups.Count > 0)
                {
                    // The opposite side may have been resized along with this one, so its
                    // current size is stored too.
                    fLayout.Sides[otherSide] = otherZone.GroupsSize;
                }
                fLayout.Sides[zone.Side] = zone.GroupsSize;
                fSideResized?.Invoke(zone.Side, zone.GroupsSize);
                fChanged?.Invoke();
            };

            // Fires when the user drags a splitter between adjacent panels.
            zone.WeightsChanged += (_, _) => SaveGroupWeights(zone);
        }

        fFlyoutTimer.Tick += (_, _) => HideFlyoutIfOutside();
    }

    /// <summary>
    /// Raised whenever the dock arrangement changes — a panel is shown, hidden, moved, floats or
    /// docks, or its width, weight or opacity changes.
    /// </summary>
    public event Action? Changed
    {
        add => fChanged += value;
        remove => fChanged -= value;
    }

    /// <summary>
    /// A dock side's size changed while the user drags its splitter — reported so the host can
    /// keep the rest of the layout in step.
    /// </summary>
    public event Action<DockSide, double>? SideResized
    {
        add => fSideResized += value;
        remove => fSideResized -= value;
    }

    /// <summary>The width held for <paramref name="side"/> — for the host to resize the others to match, or to grow back to later.</summary>
    public double SideSize(DockSide side) =>
        fLayout.Sides.TryGetValue(side, out double size) ? size : 300;

    /// <summary>Resize a side — the drag handler calls this, then lets the layout rebuild at the new width.</summary>
    public void SetSideSize(DockSide side, double size)
    {
        size = Math.Max(MinSizeLength, size);
        fLayout.Sides[side] = size;

        // The zone takes the new size directly as well as the stored layout.
        fZones[side].GroupsSize = size;

        fChanged?.Invoke();
    }

    /// <summary>
    /// Shrink the open left and right sides proportionally so that together they fit
    /// <paramref name="room"/>, never below the minimum size.
    ///
    /// Nothing is stored at the shrunk width: a window that grows back lets the proportion
    /// follow the new room, and the user's own chosen side widths stay the ones kept in the layout.
    /// </summary>
    public void FitSides(double room)
    {
        List<DockSide> opened = new[] { DockSide.Left, DockSide.Right }.Where(Opened).ToList();
        double wanted = opened.Sum(SideSize);
        // The sides shrink only when together they want more than the room. For example, with
        // sides at 400 and 300 and room 500, the scale is 500 / 700 ≈ 0.714, giving about 286 and
        // 214. A room of 0 or less scales everything to 0, and the minimum below then takes over.
        double scale = wanted > room && wanted > 0 ? Math.Max(0, room) / wanted : 1;
        foreach (DockSide side in opened)
        {
            // The 140 floor is applied after scaling. Two sides can therefore still need more than
            // the room when it is very small.
            double newSize = Math.Max(MinSizeLength, SideSize(side) * scale);
            // Differences under half a pixel are not assigned, so rounding noise does not resize
            // the zone again.
            if (Math.Abs(fZones[side].GroupsSize - newSize) > 0.5) fZones[side].GroupsSize = newSize;
        }
    }

    /// <summary>Every panel the manager knows about.</summary>
    public IReadOnlyCollection<DockablePanel> Panels => fPanels.Values;

    /// <summary>The current placements, copied so callers cannot mutate the manager's map
    /// underneath it.</summary>
    public InterfaceLayout Layout => fLayout.Clone();

    public DockGuides Guides => fGuides;

    /// <summary>
    /// The outer rect the guide buttons spread themselves over, in the owner window's client
    /// coordinates. Left unset the guides use the guide area alone.
    /// </summary>
    public Func<Rect>? GuideOuterArea
    {
        get => fGuideOuter;
        set => fGuideOuter = value;
    }

    /// <summary>The zone on <paramref name="side"/> — the host places it and toggles its visibility.</summary>
    public DockZone Zone(DockSide side) => fZones[side];

    /// <summary>The floating window a panel is currently shown in, if it is floating.</summary>
    public FloatingPanelWindow? FloatingWindow(string id) => fFloats.GetValueOrDefault(id);

    public string? FlyoutPanel => fFlyoutId;

    /// <summary>
    /// Every panel hidden at once, without anyone choosing to — set while the host suspends the
    /// interface, then cleared to bring it back. Persisted placements are left alone.
    /// </summary>
    public bool Suppressed
    {
        get => fSuppressed;
        set
        {
            if (fSuppressed == value) return;
            fSuppressed = value;
            // An open flyout is closed on every change of suppression.
            HideFlyout();

            foreach (DockZone zone in fZones.Values)
                if (zone.Parent is Control host) host.IsVisible = !value;

            foreach (FloatingPanelWindow floating in fFloats.Values)
            {
                // Showing a window again needs a visible owner. Windows that are still visible are
                // left alone.
                if (value) floating.Hide();
                else if (fOwner.IsVisible && !floating.IsVisible) floating.Show(fOwner);
            }
        }
    }

    /// <summary>Asked when a panel is to be shown while the interface is suppressed. Answering
    /// true shows the panel anyway; otherwise it stays as it is.</summary>
    public Func<bool>? ShowWhileSuppressed
    {
        get => fShowWhileSuppressed;
        set => fShowWhileSuppressed = value;
    }

    /// <summary>Put a control in the manager, shown in its registered place.</summary>
    public void Register(DockablePanel panel)
    {
        fPanels[panel.Id] = panel;
        panel.Content.PropertyChanged += (_, e) =>
        {
            if (e.Property != Visual.IsVisibleProperty || fUpdating) return;
            // A change that already matches the placement's state is ignored. This covers the
            // manager's own writes, and it stops a show from re-entering SetVisible.
            if (e.NewValue is not bool visible || visible == IsVisible(panel.Id)) return;

            // Hiding the panel's control directly is treated as if the user had closed it.
            SetVisible(panel.Id, visible);
        };
    }

    public PanelState StateOf(string id) => Placement(id).State;
    public bool IsVisible(string id) => StateOf(id) != PanelState.Hidden;

    private PanelPlacement Placement(string id)
    {
        // Looking up an unknown id adds a placement for it, so every later call finds the same
        // object.
        if (fLayout[id] is { } existing) return existing;

        // A panel the layout does not know yet takes its registered default, so a layout
        // saved before the panel existed degrades to the new panel's own default.
        PanelPlacement placement = fDefaults()[id]?.Clone()
            ?? new PanelPlacement { Id = id, State = PanelState.Hidden };
        fLayout.Panels.Add(placement);
        return placement;
    }

    // ────────────────────────────── whole-arrangement moves ──────────────────────────────

    /// <summary>Replace the arrangement with a serialized one — restoring persisted state.</summary>
    public void Apply(InterfaceLayout layout)
    {
        // The layout is cloned, so the caller's object is never changed by later moves.
        fLayout = layout.Clone();

        // Anything the loaded layout does not mention keeps its registered default, so a
        // panel added after the user's last save still opens somewhere sensible.
        foreach (PanelPlacement placement in fDefaults().Panels.Where(IsNew))
            fLayout.Panels.Add(placement.Clone());

        Rebuild();
    }

    /// <summary>Put every panel back where it was when the application started.</summary>
    public void ResetToDefault() => Apply(fDefaults());

    // ──────────────────────── visibility, docking, floating ────────────────────────

    public void Show(string id) => SetVisible(id, true);
    public void Hide(string id) => SetVisible(id, false);

    /// <summary>
    /// Show or hide a panel.
    ///
    /// Hiding uses <see cref="PanelState.Hidden"/>, a state of its own: the panel keeps its
    /// width, floating position and group, so showing it again returns it where it was.
    /// </summary>
    public void SetVisible(string id, bool visible)
    {
        PanelPlacement placement = Placement(id);

        // Suppression must not rewrite what the user has the panel set to — that state is what
        // the persisted layout stores. Control visibility is all that is withheld.
        if (visible && fSuppressed)
        {
            // A missing callback counts as "no", so the panel stays withheld while suppression
            // lasts.
            if (ShowWhileSuppressed?.Invoke() != true)
            {
                if (fPanels.TryGetValue(id, out DockablePanel? suppressed))
                {
                    fUpdating = true;
                    // The control is put back to match the stored state, undoing whatever
                    // visibility change started this call. fUpdating keeps the property handler
                    // from reacting to that write.
                    try { suppressed.Content.IsVisible = placement.State != PanelState.Hidden; }
                    finally { fUpdating = false; }
                }
                return;
            }
        }

        // Showing a shown panel, or hiding a hidden one, changes nothing in the layout.
        if (visible == (placement.State != PanelState.Hidden))
        {
            // Already where it wants to be: bring a floating window forward and report it shown.
            if (visible && placement.State == PanelState.Floating
                && fFloats.TryGetValue(id, out FloatingPanelWindow? already)) already.Activate();
            if (visible && fPanels.TryGetValue(id, out DockablePanel? shown)) shown.Shown?.Invoke();
            return;
        }

        if (visible)
        {
            // A panel hidden without a remembered state, or whose LastState is itself Hidden,
            // comes back docked. Otherwise it returns to the state it had before hiding, such as
            // floating or auto-hidden.
            placement.State = placement.LastState == PanelState.Hidden ? PanelState.Docked : placement.LastState;
        }
        else
        {
            // The panel may decline to be hidden.
            if (fPanels.TryGetValue(id, out DockablePanel? panel) && panel.Hiding is { } hiding && !hiding())
            {
                // A floating panel whose window is already gone gets its window back.
                if (placement.State == PanelState.Floating && !fFloats.ContainsKey(id)) Rebuild();
                return;
            }

            // LastState has to be written before State changes to Hidden, or the state the panel
            // should come back to is lost.
            placement.LastState = placement.State;
            placement.State = PanelState.Hidden;
        }

        Rebuild();
    }

    /// <summary>
    /// Dock a panel into a zone.
    ///
    /// When <paramref name="tabWith"/> names a docked panel, this one joins its group as a tab.
    /// Anything else docks alone, as a new group at the end of the side.
    /// </summary>
    public void Dock(string id, DockSide side, string? tabWith = null)
    {
        PanelPlacement placement = Placement(id);
        // The floating window's position and size are read into the placement while the window
        // still exists. The rebuild closes it afterwards.
        if (placement.State == PanelState.Floating) RememberFloat(id);

        List<PanelPlacement> onSide =
        [
            .. fLayout.Panels.Where(p => p.Id != id && p.Side == side && p.State == PanelState.Docked)
        ];

        if (tabWith is not null && fLayout[tabWith] is { } partner && partner.State == PanelState.Docked)
        {
            placement.Side = partner.Side;
            placement.Group = partner.Group;
            // The tab goes after the last tab of the partner's group. For example, with tabs at
            // orders 0 and 2 the new one gets 3. DefaultIfEmpty gives 0 when the partner is the
            // only member found, so the newcomer gets 1.
            placement.Order = onSide.Where(p => p.Group == partner.Group).Select(p => p.Order).DefaultIfEmpty().Max() + 1;
        }
        else
        {
            placement.Side = side;
            // The new group comes after the highest group number on this side. An empty side gives
            // -1 + 1 = 0, so the first group is numbered 0.
            placement.Group = onSide.Select(p => p.Group).DefaultIfEmpty(-1).Max() + 1;
            placement.Order = 0;
            placement.Weight = 1;
        }

        placement.State = PanelState.Docked;
        Rebuild();
    }

    /// <summary>
    /// Move a panel out into its own window.
    /// </summary>
    /// <param name="at">Where the window's left top goes. Absent, the stored position is used.</param>
    public void Float(string id, PixelPoint? at = null)
    {
        PanelPlacement placement = Placement(id);
        // LastState records where the panel came from before floating. A hidden panel is recorded
        // as docked, so a later show does not pick Hidden.
        if (placement.State != PanelState.Floating) placement.LastState = placement.State == PanelState.Hidden ? PanelState.Docked : placement.State;

        if (at is { } anchored)
        {
            placement.X = anchored.X;
            placement.Y = anchored.Y;
        }

        placement.State = PanelState.Floating;
        Rebuild();
    }

    /// <summary>
    /// Whether the user is allowed to drag this panel into a zone.
    /// </summary>
    public bool AllowsDocking(string id) => Placement(id).AllowDocking;

    /// <summary>
    /// Allow or forbid docking this panel. A docked or auto-hidden panel that may no longer
    /// be docked is floated.
    /// </summary>
    public void SetAllowDocking(string id, bool allow)
    {
        PanelPlacement placement = Placement(id);
        placement.AllowDocking = allow;

        // A panel that may not dock cannot stay in a zone or strip. Moving it to a floating window
        // is the only other visible home.
        if (!allow && placement.State is PanelState.Docked or PanelState.AutoHide)
            Float(id);
        else
            Rebuild();
    }

    /// <summary>
    /// Whether this panel's floating window collapses when the pointer leaves it.
    /// </summary>
    public bool IsFloatAutoHide(string id) => Placement(id).FloatAutoHide;

    /// <summary>
    /// Flip this panel's hide behaviour: for a floating panel its window's collapse setting,
    /// otherwise between docked and auto-hidden.
    /// </summary>
    public void ToggleAutoHide(string id)
    {
        PanelPlacement placement = Placement(id);
        if (placement.State == PanelState.Floating)
        {
            placement.FloatAutoHide = !placement.FloatAutoHide;
            Rebuild();
            return;
        }

        SetAutoHide(id, placement.State != PanelState.AutoHide);
    }

    /// <summary>Pick a floating window up and move it to follow the pointer.
    ///
    /// Floating is set first and the window is found afterwards, because Float is what opens
    /// the window of a panel that was not floating.</summary>
    public void BeginMove(string id)
    {
        if (StateOf(id) != PanelState.Floating) Float(id);
        // After Float the window exists only if the panel is registered, so a missing window
        // simply does nothing.
        fFloats.GetValueOrDefault(id)?.BeginPointerMode(PalettePointerMode.Move);
    }

    /// <summary>Pick a floating window's lower edge up for an explicit height resize.</summary>
    public void BeginSize(string id)
    {
        // Resizing applies only to a window that is already floating. Nothing is floated for it.
        if (StateOf(id) != PanelState.Floating) return;
        fFloats.GetValueOrDefault(id)?.BeginPointerMode(PalettePointerMode.Size);
    }

    /// <summary>
    /// Make a panel auto-hide at its side, or dock it again.
    /// </summary>
    public void SetAutoHide(string id, bool autoHide)
    {
        PanelPlacement placement = Placement(id);
        // Leaving a floating window stores its geometry first, so floating again returns the
        // window to the same spot.
        if (autoHide && placement.State == PanelState.Floating) RememberFloat(id);
        placement.State = autoHide ? PanelState.AutoHide : PanelState.Docked;
        Rebuild();
    }

    /// <summary>
    /// How opaque a panel's own window is, 30–100%. Only a floating window can be see-through,
    /// so the value is kept on the placement regardless and takes effect the next time the
    /// panel floats. Clamped at both ends — a fully transparent window is impossible to find
    /// again, so there is no zero setting.
    /// </summary>
    public void SetOpacity(string id, double opacity)
    {
        PanelPlacement placement = Placement(id);
        // For example, 0 becomes 0.3 and 1.5 becomes 1.
        placement.Opacity = Math.Clamp(opacity, 0.3, 1);
        if (fFloats.TryGetValue(id, out FloatingPanelWindow? floating)) ApplyOpacity(floating, placement.Opacity);

        // No rebuild is needed, but the arrangement has changed.
        fChanged?.Invoke();
    }

    /// <summary>Move a panel to the front of its tab group, so switching to the panel shows it.</summary>
    public void Activate(string id)
    {
        PanelPlacement current = Placement(id);

        foreach (PanelPlacement placement in fLayout.Panels.Where(p =>
            p.State == PanelState.Docked && p.Side == current.Side && p.Group == current.Group))
        {
            // The chosen panel goes to -1 and every other tab shifts up by one, so it sorts first
            // and the others keep their relative order. For example, orders 0, 1, 2 with the
            // middle one chosen become 1, -1, 3.
            placement.Order = placement.Id == id ? -1 : placement.Order + 1;
        }

        Rebuild();
    }

    // ────────────────────────────── drag and drop ──────────────────────────────

    /// <summary>
    /// Which guide, if any, is under a client point.
    /// </summary>
    public DockSide? HitTest(Point client) => fGuides.HitTest(client);

    /// <summary>
    /// Dock a panel that the user dropped at a client point, against the guides.
    /// Returns true if a guide was under the point and the panel docked there.
    ///
    /// The guides are shown here regardless, so the result does not depend on whether they
    /// were already on screen.
    /// </summary>
    public bool DropAt(string id, Point client)
    {
        // The hit test needs the guides laid out over the current area. Otherwise it could be done
        // against positions from an earlier layout.
        fGuides.ShowOver(fGuideArea(), GuideOuterArea?.Invoke());

        // The hit test comes before the guides are hidden again.
        DockSide? side = fGuides.HitTest(client);
        fGuides.HideGuides();
        if (side is not null) { Dock(id, side.Value); return true; }
        return false;
    }

    /// <summary>
    /// The grip of a dock group was pressed. The panel tears off as a floating window that
    /// follows the pointer, then redocks if dropped on a guide, or stays floating if released
    /// in the open.
    /// </summary>
    internal void BeginGripDrag(string id, DockGroup group, PointerPressedEventArgs e, Point client)
    {
        // This is in screen pixels, so the torn-off window appears exactly where the group was.
        PixelPoint groupTopLeft = group.PointToScreen(new Point(0, 0));

        // size before Float: Float is what opens the window, and the window takes the size the
        // placement holds at that moment as its width and height.
        PanelPlacement placement = Placement(id);
        // A very small group would otherwise become a window too small to use. The 200 by 160
        // floor stops that.
        placement.Width = Math.Max(200, group.Bounds.Width);
        placement.Height = Math.Max(160, group.Bounds.Height);
        Float(id, groupTopLeft);
        // No window exists for an unregistered panel, so there is nothing to drag.
        if (!fFloats.TryGetValue(id, out FloatingPanelWindow? floating)) return;
        floating.BeginManualMove(client);

        void OnMoved(object? sender, PointerEventArgs me) => floating.MoveGrabTo(
            fOwner.PointToScreen(me.GetPosition(fOwner)), me.KeyModifiers);

        void OnReleased(object? sender, PointerReleasedEventArgs re)
        {
            // Both handlers are removed on the first release, so each grip drag subscribes only
            // once.
            fOwner.RemoveHandler(InputElement.PointerMovedEvent, OnMoved);
            fOwner.RemoveHandler(InputElement.PointerReleasedEvent, OnReleased);
            re.Pointer.Capture(null);
            if (floating.IsMoveDragging)
            {
                // One last move to the release point, then the drag ends there.
                floating.MoveGrabTo(
                    fOwner.PointToScreen(re.GetPosition(fOwner)), re.KeyModifiers);
                floating.EndManualMove();
            }
        }

        // The handlers tunnel from the window and pass handledEventsToo, so they see every move
        // and release even when a child control has already handled it.
        fOwner.AddHandler(InputElement.PointerMovedEvent, OnMoved, RoutingStrategies.Tunnel, true);
        fOwner.AddHandler(InputElement.PointerReleasedEvent, OnReleased, RoutingStrategies.Tunnel, true);
        // Capturing the pointer to the owner keeps moves and the release coming to it after the
        // pointer leaves the window.
        e.Pointer.Capture(fOwner);
    }

    /// <summary>Remove <paramref name="c"/> from whatever container holds it, so it
    /// can be parented somewhere else. Every parent Add in this manager goes through Detach
    /// first — Avalonia throws InvalidOperationException if the control already has one.</summary>
    public static void Detach(Control c)
    {
        switch (c.Parent)
        {
            // A parent type not listed here leaves the control attached.
            case Panel p: p.Children.Remove(c); break;
            case Decorator d: d.Child = null; break;
            case ContentControl cc: cc.Content = null; break;
            case ContentPresenter cp: cp.Content = null; break;
        }
    }

    /// <summary>Build the zones and floating windows from <see cref="fLayout"/>.</summary>
    private void Rebuild()
    {
        // Detaching fires IsVisible changes on every panel, and those would otherwise be read
        // as the user clicking a close button — undoing the move we are in the middle of.
        fUpdating = true;
        HashSet<string> updated;
        List<string> firstShown;
        try
        {
            HideFlyout();

            foreach (DockablePanel panel in fPanels.Values)
            {
                Detach(panel.Content);
                // A hidden panel's control is made invisible as well. The IsVisible handler relies
                // on that to tell a user-driven change from a rebuild.
                panel.Content.IsVisible = Placement(panel.Id).State != PanelState.Hidden;
            }

            foreach (DockZone zone in fZones.Values)
            {
                List<(DockGroup group, double weight)> columns =
                [
                    .. fLayout.Panels.Where(p => p.Side == zone.Side && p.State == PanelState.Docked && fPanels.ContainsKey(p.Id))
                                     .GroupBy(p => p.Group)
                                     .OrderBy(g => g.Key)
                                     .Select(g =>
                                     {
                                         // Within a group the lowest order becomes the first tab
                                         // and the active one.
                                         List<PanelPlacement> ordered = [.. g.OrderBy(p => p.Order)];
                                         List<DockablePanel> tabs = [.. ordered.Select(Content)];
                                         // The group's weight comes from its first tab.
                                         // SaveGroupWeights writes the same weight to every tab,
                                         // so the two stay consistent.
                                         return (group: new DockGroup(this, tabs, tabs[0], false, zone.Side), weight: ordered[0].Weight);
                                     }),
                ];
                List<(DockablePanel panel, Action behavior)> autoHidden =
                [
                    .. fLayout.Panels.Where(p => p.Side == zone.Side && p.State == PanelState.AutoHide && fPanels.ContainsKey(p.Id))
                        .Select(ContentAndBehavior),
                ];

                // A side with no stored size is built at DefaultSideLength.
                zone.Build(columns, autoHidden, fLayout.Sides.TryGetValue(zone.Side, out double size) ? size : DefaultSideLength);
            }

            // Floating windows whose panel no longer floats are closed; the others are kept
            // and get their content again below.
            //
            // Snapshot the dictionary before closing — entries are removed while iterating.
            foreach (KeyValuePair<string, FloatingPanelWindow> pair in fFloats.ToList())
            {
                (string id, FloatingPanelWindow floating) = pair;
                // A window is kept only while its panel is still floating. Reusing it avoids
                // closing and reopening a window that only needs new content.
                if (Placement(id).State != PanelState.Floating)
                {
                    RememberFloat(id);
                    fFloats.Remove(id);
                    // The flag tells the window's Closed handler that the manager is closing it,
                    // so the panel is not hidden as if the user had closed it.
                    floating.ClosingByManager = true;
                    // The content is cleared before Close, so the panel's control is free to join
                    // its new parent in this same rebuild.
                    floating.Content = null;
                    floating.Close();
                }
            }

            foreach (PanelPlacement placement in fLayout.Panels.Where(IsShownFloating))
                ShowFloating(fPanels[placement.Id], placement);
        }
        finally
        {
            fUpdating = false;
        }

        // Every visible panel is recorded, and a panel at the front of its tab group (or not
        // docked at all) once more with a suffix; Shown is raised for the panels whose entries
        // were not there at the previous rebuild.
        updated = new HashSet<string>(StringComparer.Ordinal);
        // The visibility set is computed after fUpdating is reset. Shown handlers may then change
        // the layout without their changes being swallowed.
        foreach (PanelPlacement placement in fLayout.Panels.Where(IsVisibleNow))
        {
            // A panel counts as first when no registered docked panel with a lower order shares
            // its side and group. Floating and auto-hidden panels always count as first.
            bool first = placement.State != PanelState.Docked
                || !fLayout.Panels.Any(p => p.State == PanelState.Docked && p.Side == placement.Side
                    && p.Group == placement.Group && p.Order < placement.Order && fPanels.ContainsKey(p.Id));
            updated.Add(placement.Id);
            // The suffixed entry makes a tab that comes to the front raise Shown again, even
            // though the panel was already visible.
            if (first) updated.Add(placement.Id + HostedWindow.FirstOpenedHostSuffix);
        }
        firstShown = updated
            .Where(IsFirstShown)
            .Select(id => id.Split('|')[0])
            .Distinct()
            .ToList();

        // The set is replaced before Shown runs, so a rebuild triggered from a handler compares
        // against the current state.
        fHiddenNow = updated;
        foreach (string id in firstShown) fPanels[id].Shown?.Invoke();
        fChanged?.Invoke();
    }

    private void ShowFloating(DockablePanel panel, PanelPlacement placement)
    {
        if (fFloats.TryGetValue(panel.Id, out FloatingPanelWindow? existing))
        {
            // A kept window gets a fresh group around the panel, because Detach removed the
            // content from the old one.
            existing.Content = new DockGroup(this, [panel], panel, true, DockSide.Right);
            existing.SetAutoCollapse(placement.FloatAutoHide);
            return;
        }

        FloatingPanelWindow floating = new(panel)
        {
            Width = placement.Width,
            Height = placement.Height,
        };
        floating.Content = new DockGroup(this, [panel], panel, true, DockSide.Right);
        floating.SetAutoCollapse(placement.FloatAutoHide);

        // A window that has no position yet is centred on its owner; a stored position is kept
        // on a monitor, so a stale layout file cannot lose the window.
        IReadOnlyList<Rect> monitors = [.. fOwner.Screens.All.Select(s => new Rect(
            s.WorkingArea.X, s.WorkingArea.Y,
            s.WorkingArea.Width, s.WorkingArea.Height))];
        // NaN marks a position never stored, so the window is centred on the owner.
        if (double.IsNaN(placement.X) || double.IsNaN(placement.Y))
        {
            floating.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            // A stored frame is moved onto the working areas of the current monitors before it is
            // used.
            Rect frame = InterfaceLayoutStore.KeepVisible(
                new Rect(placement.X, placement.Y, placement.Width, placement.Height), monitors);
            floating.Position = new PixelPoint((int)frame.X, (int)frame.Y);
            floating.WindowStartupLocation = WindowStartupLocation.Manual;
        }
        ApplyOpacity(floating, placement.Opacity);
        floating.ManualMoved += (_, _) => UpdateFloatingGuides(floating);
        floating.MoveDragCompleted += (_, _) => EndFloatingMoveDrag(floating);
        floating.PointerModeEnded += (_, _) =>
        {
            // Once the manager has dropped the window, its geometry no longer belongs to the
            // placement.
            if (!fFloats.ContainsKey(panel.Id)) return;
            // Persist the window's geometry once a move or resize ends.
            Remember(Placement(panel.Id), floating);
            fChanged?.Invoke();
        };
        floating.Closed += (_, _) =>
        {
            // Only a close the user started reaches the code below.
            if (floating.ClosingByManager || !fFloats.ContainsKey(panel.Id)) return;
            Remember(Placement(panel.Id), floating);
            // The hide is posted so it runs after the close has finished, not in the middle of it.
            Dispatcher.UIThread.Post(() =>
            {
                // When the owner itself is closing, the child windows close with it, and the panel
                // should not be recorded as hidden. A failed Remove means the window was already
                // dropped.
                if (fClosing || !fFloats.Remove(panel.Id)) return;
                floating.Content = null;
                Hide(panel.Id);
            });
        };
        fFloats[panel.Id] = floating;

        // While suppressed, the window is registered but not shown. Clearing Suppressed shows it.
        if (fSuppressed) return;
        if (fOwner.IsVisible)
        {
            floating.Show(fOwner);
            return;
        }

        // Show(owner) needs an owner that is already visible, so showing waits for Opened.
        fOwner.Opened += OnOwnerOpened;

        // A window created before its owner is shown opens once the owner has opened.
        void OnOwnerOpened(object? sender, EventArgs __)
        {
            fOwner.Opened -= OnOwnerOpened;
            // The window is shown only if it is still the panel's current window, and only if
            // nothing started closing or suppressing in the meantime.
            if (ReferenceEquals(fFloats.GetValueOrDefault(panel.Id), floating)
                && !fClosing && !fSuppressed)
                floating.Show(fOwner);
        }
    }

    private static void ApplyOpacity(Window window, double opacity)
    {
        // Transparency is asked for only below full opacity, so an opaque window uses none.
        window.TransparencyLevelHint = opacity < 1
            ? new WindowTransparencyLevel[] { WindowTransparencyLevel.Transparent }
            : new WindowTransparencyLevel[] { WindowTransparencyLevel.None };
        window.Opacity = opacity;
    }
    private void RememberFloat(string id)
    {
        if (fFloats.TryGetValue(id, out FloatingPanelWindow? floating)) Remember(Placement(id), floating);
    }
    private static void Remember(PanelPlacement placement, Window window)
    {
        // A hidden floating window reports its last known position rather than its current one.
        PixelPoint origin = window is FloatingPanelWindow { LastPosition: { } last }
            && !window.IsVisible ? last : window.Position;
        placement.X = origin.X;
        placement.Y = origin.Y;
        // A window that has not been laid out reports zero width. Its size is then left as stored,
        // so the placement is not overwritten with 0.
        if (window.Bounds.Width > 0)
        {
            // A floating panel window may be collapsed, so its expanded width is stored
            // rather than the bounds.
            placement.Width = window is FloatingPanelWindow floatingByWidth
                ? floatingByWidth.ExpandedWidth : window.Bounds.Width;
            placement.Height = window.Bounds.Height;
        }
    }

    private bool CanUpdateFloatingGuides(FloatingPanelWindow floating) =>
        Placement(floating.Panel.Id).AllowDocking
        && (floating.DragModifiers & KeyModifiers.Control) == 0;

    private Point? ClientPointerPosition(UmbrellaWindow floating)
    {
        // GrabPoint is in device-independent units and Position is in pixels. For example, at
        // scaling 1.5 a grab point 10 units in lands 15 pixels from the window's corner.
        double scaling = floating.RenderScaling;
        PixelPoint client = new(
            floating.Position.X + (int)(floating.GrabPoint.X * scaling),
            floating.Position.Y + (int)(floating.GrabPoint.Y * scaling));
        return fOwner.PointToClient(client);
    }

    private void UpdateFloatingGuides(FloatingPanelWindow floating)
    {
        // Holding Control, or a panel that may not dock, hides the guides for the rest of the
        // move.
        if (!CanUpdateFloatingGuides(floating)) { fGuides.HideGuides(); return; }
        if (!fGuides.IsVisible) fGuides.ShowOver(fGuideArea(), GuideOuterArea?.Invoke());
        fGuides.Highlight(ClientPointerPosition(floating) is { } client ? fGuides.HitTest(client) : null);
    }

    private void EndFloatingMoveDrag(FloatingPanelWindow floating)
    {
        DockSide? side = null;
        // Holding Control prevents docking — only a placement that allows docking is redocked.
        if (CanUpdateFloatingGuides(floating)
            && ClientPointerPosition(floating) is { } client)
        {
            fGuides.ShowOver(fGuideArea(), GuideOuterArea?.Invoke());
            side = fGuides.HitTest(client);
        }
        fGuides.HideGuides();

        // Record the released position before re-dock handling.
        Remember(Placement(floating.Panel.Id), floating);
        if (side is not null) Dock(floating.Panel.Id, side.Value);
        else fChanged?.Invoke();
    }

    private void SaveGroupWeights(DockZone zone)
    {
        IReadOnlyList<double> cadWeights = zone.CurrentWeights();
        IReadOnlyList<DockGroup> groups = zone.Groups;
        // The loop is bounded by both counts, so a mismatch between groups and weights drops the
        // extra entries instead of throwing.
        for (int column = 0; column < groups.Count && column < cadWeights.Count; column++)
            foreach (DockablePanel panel in groups[column].Panels)
                Placement(panel.Id).Weight = cadWeights[column];

        fChanged?.Invoke();
    }

    // ────────────────────────────────── flyouts ──────────────────────────────────

    /// <summary>Show an auto-hidden panel at the window's edge, over the interior. It closes
    /// again once the pointer has left it.</summary>
    public void ShowFlyout(string id)
    {
        // Opening the same flyout again does nothing, and neither does opening one while
        // suppressed or for an unregistered panel.
        if (fSuppressed || fFlyoutId == id || !fPanels.TryGetValue(id, out DockablePanel? panel)) return;

        HideFlyout();
        PanelPlacement placement = Placement(id);
        // The flyout takes the width or height stored for the side, or DefaultSideLength when none
        // is stored.
        double extent = fLayout.Sides.TryGetValue(placement.Side, out double size) ? size : DefaultSideLength;
        bool fromLeftOrRight = placement.Side is DockSide.Left or DockSide.Right;

        fUpdating = true;
        try
        {
            // An auto-hidden panel's control is invisible after a rebuild, so it is made visible
            // here under fUpdating.
            panel.Content.IsVisible = true;
            fFlyoutContainer = new Border
            {
                Name = "flyout",
                Classes = { "flyout" },
                Width = fromLeftOrRight ? extent : double.NaN,
                Height = fromLeftOrRight ? double.NaN : extent,
                HorizontalAlignment = placement.Side switch
                {
                    DockSide.Left => HorizontalAlignment.Left,
                    DockSide.Right => HorizontalAlignment.Right,
                    _ => HorizontalAlignment.Stretch
                },
                VerticalAlignment = placement.Side switch
                {
                    DockSide.Top => VerticalAlignment.Top,
                    DockSide.Bottom => VerticalAlignment.Bottom,
                    _ => VerticalAlignment.Stretch
                },

                // The panel is shown in a dock group of its own, like a docked panel.
                Child = new DockGroup(this, [panel], panel, false, placement.Side)
            };
        }
        finally
        {
            fUpdating = false;
        }

        fFlyoutContainer.PointerExited += OnFlyoutPointerExited;

        fFlyoutHost.Children.Add(fFlyoutContainer);
        fFlyoutId = id;
        panel.Shown?.Invoke();
        // The timer runs straight away, so a flyout the pointer never enters still closes on the
        // next tick.
        fFlyoutTimer.Start();
    }

    public void HideFlyout()
    {
        // The timer stops even when no flyout is open.
        fFlyoutTimer.Stop();
        if (fFlyoutContainer is null) return;

        // Detach the panel content before the container is discarded, so it can be parented again.
        if (fFlyoutContainer.Child is DockGroup presentation)
            Detach(presentation.Active.Content);

        // The host's children change only after the content has been detached.
        fFlyoutHost.Children.Remove(fFlyoutContainer);
        fFlyoutContainer = null;
        fFlyoutId = null;
    }

    private void OnFlyoutPointerExited(object? sender, PointerEventArgs e) => fFlyoutTimer.Start();

    private void HideFlyoutIfOutside()
    {
        if (fFlyoutContainer is null) return;
        // While the pointer is over the flyout it stays open. The timer keeps ticking and checks
        // again.
        if (fFlyoutContainer.IsPointerOver) return;
        // The flyout stays open while the pointer is over a strip button.
        if (fZones.Values.Any(z => z.StripButtons.Any(b => b.IsPointerOver))) return;
        HideFlyout();
    }

    private bool Opened(DockSide side) => fZones[side].IsVisible && fZones[side].Groups.Count > 0;

    /// <summary>Whether the current layout holds no placement for this panel yet.</summary>
    private bool IsNew(PanelPlacement placement) => fLayout[placement.Id] is null;

    /// <summary>The content a placement is shown with.</summary>
    private DockablePanel Content(PanelPlacement placement) => fPanels[placement.Id];
    private (DockablePanel panel, Action behavior) ContentAndBehavior(PanelPlacement placement) => (fPanels[placement.Id], () => ShowFlyout(placement.Id));
    private bool IsShownFloating(PanelPlacement placement) => placement.State == PanelState.Floating && fPanels.ContainsKey(placement.Id);
    private bool IsVisibleNow(PanelPlacement placement) => placement.State != PanelState.Hidden && fPanels.ContainsKey(placement.Id);
    private bool IsFirstShown(string id) => !fHiddenNow.Contains(id);
}
