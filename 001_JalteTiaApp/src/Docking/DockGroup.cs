/*
 * Builds the visual for one dock group and routes its header's pointer input. The constructor
 * stacks a header (action buttons and a title that is rotated when vertical), a tab strip when the
 * group holds more than one panel, and the active panel's content in one DockPanel column.
 * Buttons, tabs and menu items only call back into DockManager by panel id. Header pointer
 * handlers share _dragStart and _pressArgs: a press records them, and a move past DragThreshold
 * clears them and hands the drag to the manager. In a floating window, presses instead start the
 * window's own move, and later moves and the release are forwarded to that window.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using JalteTia.App.Controls;

namespace JalteTia.App.Docking;

/// <summary>The dock's tab group: a header with the group's actions and title, a
/// tab strip when several panels share the group, and the active panel's content.</summary>
public sealed class DockGroup : Border
{
    /// <summary>Thickness of the group's header bar.</summary>
    public const double BarThickness = 22;

    /// <summary>Gap below a vertical (rotated) title.</summary>
    public const double TitleFootGap = 12;

    /// <summary>Minimum cursor travel for a header grab to become a dock drag, so a
    /// plain click on the header is not misread as a move.</summary>
    private const double DragThreshold = 6;

    /// <summary>
    /// Target of every button, tab and menu callback, and of the grip drag started from the header.
    /// </summary>
    private readonly DockManager _manager;
    /// <summary>Whether the group lives in a floating window.</summary>
    private readonly bool _floating;
    /// <summary>
    /// Press point in this group's coordinates; null when no header drag is pending, and reset on
    /// release or once a drag begins.
    /// </summary>
    private Point? _dragStart;
    /// <summary>The pointer press that started a pending header drag.</summary>
    private PointerPressedEventArgs? _pressArgs;

    public DockGroup(DockManager manager, IReadOnlyList<DockablePanel> panels, DockablePanel active,
        bool floating, DockSide side = DockSide.Right)
    {
        _manager = manager;
        _floating = floating;
        Panels = panels;
        Active = active;
        Name = "ui-dock-group-" + active.Id;
        Classes.Add("ui-dock-group");
        ClipToBounds = true;

        // Floating groups are always vertical, docked groups only on the Left or Right side; the
        // axis sets the action order, the title rotation and which edge the header takes.
        IsVertical = floating || side is DockSide.Left or DockSide.Right;
        // The auto-hide flag comes from the floating state or, when docked, from the panel's
        // PanelState, and drives the button's tip, its active class and the menu's checkbox.
        var autoHide = floating ? manager.IsFloatAutoHide(active.Id)
            : manager.StateOf(active.Id) == PanelState.AutoHide;
        var id = active.Id;
        Menu = BuildPanelMenu(manager, id, floating, autoHide);
        var close = HeaderButton("dock-close-" + id, "close", "Close", () => manager.Hide(id));
        var autoHideButton = HeaderButton("dock-autohide-" + id,
            "chevron-left",
            autoHide ? Loc.UiCollapsePanel : Loc.UiAutoCollapsePanel, () => manager.ToggleAutoHide(id));
        autoHideButton.Classes.Set("ui-dock-action-active", autoHide);
        // The button's own action is empty because its real click handler opens the panel menu
        // anchored at the button.
        var dockingButton = HeaderButton("dock-dock-" + id, "dock-menu", Loc.UiDockMenu, () => { });
        dockingButton.Click += (_, _) => Menu.Open(dockingButton);
        var actions = new StackPanel
        {
            Orientation = IsVertical ? Orientation.Vertical : Orientation.Horizontal,
            Name = "ui-dock-actions",
        };
        // The vertical tray's action column runs top-down, the horizontal strip
        // right-to-left, so close reads outermost either way.
        foreach (var button in IsVertical ? new[] { close, autoHideButton, dockingButton }
                     : [dockingButton, autoHideButton, close])
            actions.Children.Add(button);
        // The same text sits in the tooltip, so a title elided by the ellipsis can still be read
        // in full.
        var titleText = new TextBlock
        {
            Classes = { "ui-dock-title-text" },
            Text = active.Title,
            Name = "ui-dock-title",
            // Elides with "…" when the title does not fit.
            TextTrimming = TextTrimming.CharacterEllipsis,
            Padding = new Thickness(2, 0),
        };
        ToolTip.SetTip(titleText, active.Title);
        Control title;
        if (IsVertical)
        {
            // Rotating by -90 turns the text to read bottom-to-top; the bottom alignment and
            // TitleFootGap margin keep it clear of the foot of the bar.
            title = new LayoutTransformControl
            {
                Name = "ui-dock-title-rotator",
                LayoutTransform = new RotateTransform(-90),
                Child = titleText,
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 4, 0, TitleFootGap),
            };
        }
        else
        {
            title = titleText;
        }

        // Actions dock to the top of a vertical header or the right of a horizontal one; the
        // title, added after them, takes the remaining space.
        DockPanel.SetDock(actions, IsVertical ? Dock.Top : Dock.Right);
        var header = new Border
        {
            Name = "ui-dock-header-" + id,
            Classes = { "ui-dock-header", "ui-dock-group-bar" },
            Child = new DockPanel { Children = { actions, title } },
            ContextMenu = Menu,
        };
        header.Classes.Set("ui-dock-header-vertical", IsVertical);
        header.PointerPressed += HeaderPointerDown;
        header.PointerMoved += HeaderPointerMove;
        header.PointerReleased += HeaderPointerUp;
        // Horizontal headers sit on top; vertical ones go on the right edge only for a group
        // docked on the Right, otherwise on the left, floating included.
        DockPanel.SetDock(header, !IsVertical
            ? Dock.Top
            : !floating && side == DockSide.Right ? Dock.Right : Dock.Left);
        Header = header;

        var column = new DockPanel();
        column.Children.Add(header);
        // With one panel no strip is built and the header's title is the only label.
        if (panels.Count > 1)
        {
            var tabs = new StackPanel { Orientation = Orientation.Horizontal, Name = "ui-dock-tabs" };
            foreach (var panel in panels)
            {
                var tabId = panel.Id;
                // Only the active panel's tab starts checked; a click asks the manager to activate
                // that panel by id.
                var tab = new ToggleButton { Name = "ui-dock-tab-" + tabId, Classes = { "ui-dock-tab" }, Content = panel.Title, IsChecked = panel == active };
                tab.Click += (_, _) => manager.Activate(tabId);
                tabs.Children.Add(tab);
            }
            var strip = new Border
            {
                Classes = { "ui-dock-tabs" },
                Child = tabs,
            };
            // The strip is added before the content host, so the content fills what is left below
            // the header and above the strip.
            DockPanel.SetDock(strip, Dock.Bottom);
            column.Children.Add(strip);
        }

        // An Avalonia control takes a single parent, so the active content goes through
        // DockManager.Detach before PanelFloorHost holds it.
        DockManager.Detach(active.Content);
        column.Children.Add(new PanelFloorHost(active.Content));

        Child = column;
    }

    public IReadOnlyList<DockablePanel> Panels { get; }

    public DockablePanel Active { get; }

    public Border Header { get; }

    public bool IsVertical { get; }

    public ContextMenu Menu { get; }

    /// <summary>
    /// Focusable is false so clicking a header action does not take keyboard focus from the panel's
    /// content.
    /// </summary>
    private static Button HeaderButton(string name, string icon, string tip, Action onClick)
    {
        var button = new Button
        {
            Name = name,
            Classes = { "ui-dock-action", "icon-button" },
            Content = new Icon { Kind = icon },
            Focusable = false,
        };
        ToolTip.SetTip(button, tip);
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// The menu snapshots allowsDocking and autoHide when built; the Allow Docking item sends the
    /// negation of that snapshot.
    /// </summary>
    private static ContextMenu BuildPanelMenu(DockManager manager, string id, bool floating, bool autoHide)
    {
        var menu = new ContextMenu { Name = "dock-menu-" + id };
        var allowsDocking = manager.AllowsDocking(id);
        menu.Items.Add(CreateMenuItem("Move", "dock-menu-move", () => manager.BeginMove(id)));
        // Size is enabled only for floating groups, and both Dock items only when docking is
        // allowed.
        menu.Items.Add(CreateMenuItem("Size", "dock-menu-size", () => manager.BeginSize(id), floating));
        menu.Items.Add(CreateMenuItem("Hide", "dock-menu-hide", () => manager.Hide(id)));
        menu.Items.Add(new Separator());
        var allowDocking = CreateMenuItem("Allow Docking", "dock-menu-allow-docking",
            () => manager.SetAllowDocking(id, !allowsDocking));
        allowDocking.ToggleType = MenuItemToggleType.CheckBox;
        allowDocking.IsChecked = allowsDocking;
        menu.Items.Add(allowDocking);
        menu.Items.Add(CreateMenuItem("Dock Left", "dock-menu-dock-left",
            () => manager.Dock(id, DockSide.Left, null), allowsDocking));
        menu.Items.Add(CreateMenuItem("Dock Right", "dock-menu-dock-right",
            () => manager.Dock(id, DockSide.Right, null), allowsDocking));
        var autoHideItem = CreateMenuItem("Auto Hide", "dock-menu-autohide", () => manager.ToggleAutoHide(id));
        autoHideItem.ToggleType = MenuItemToggleType.CheckBox;
        autoHideItem.IsChecked = autoHide;
        menu.Items.Add(autoHideItem);
        var opacity = new MenuItem
        {
            Header = "Opacity",
            Name = "dock-menu-opacity",
            IsEnabled = floating,
        };
        // Each level becomes one item; for 85 the header is "85%" and SetOpacity receives 0.85,
        // while 100 is labelled "Opaque" and sends 1.0.
        foreach (var percent in new[] { 100, 85, 70, 50 })
        {
            var header = percent != 100 ? $"{percent}%" : "Opaque";
            opacity.Items.Add(CreateMenuItem(header, $"dock-opacity-{percent}",
                () => manager.SetOpacity(id, percent / 100d)));
        }
        menu.Items.Add(opacity);
        return menu;
    }

    private void HeaderPointerDown(object? sender, PointerPressedEventArgs e)
    {
        // Presses on the header's buttons belong to the buttons.
        if (e.Source is Visual source && source.FindAncestorOfType<Button>(true) != null)
            return;
        // Only a left-button press can start a move or a drag.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;
        // Capturing the pointer to the header keeps later move and release events coming here, and
        // they are passed on to the window's manual move.
        if (_floating && TopLevel.GetTopLevel(this) is FloatingPanelWindow window)
        {
            e.Pointer.Capture(Header);
            window.BeginManualMove(e.GetPosition(window));
            e.Handled = true;
            return;
        }
        // Docked groups only record the press here; the drag starts in HeaderPointerMove once the
        // cursor travels far enough.
        _dragStart = e.GetPosition(this);
        _pressArgs = e;
    }

    private void HeaderPointerUp(object? sender, PointerReleasedEventArgs e)
    {
        _dragStart = null;
        // The release is passed to a floating window even when no manual move began from this
        // header.
        if (_floating && TopLevel.GetTopLevel(this) is FloatingPanelWindow window)
            window.DragReleased(e);
    }

    private void HeaderPointerMove(object? sender, PointerEventArgs e)
    {
        // While the floating window is move-dragging, moves go to it and the docked drag check is
        // skipped.
        if (_floating && TopLevel.GetTopLevel(this) is FloatingPanelWindow window && window.IsMoveDragging)
        {
            window.DragMoved(e);
            return;
        }
        if (_dragStart is not { } start || _pressArgs is not { } press)
            return;
        var position = e.GetPosition(this);
        // Travel is the sum of X and Y distances: from (10,10), a move to (13,12) gives 5 and is
        // ignored, while (14,12) gives 6 and starts the drag.
        if (Math.Abs(position.X - start.X) + Math.Abs(position.Y - start.Y) < DragThreshold)
            return;
        // Both fields are cleared before BeginGripDrag, so one press starts at most one grip drag.
        _dragStart = null;
        _pressArgs = null;
        _manager.BeginGripDrag(Active.Id, this, press, start);
    }

    /// <summary>
    /// Menu items run their action on Click; the enabled flag lets callers grey out entries such as
    /// Size or Dock Left.
    /// </summary>
    internal static MenuItem CreateMenuItem(string header, string name, Action onClick, bool enabled = true)
    {
        var item = new MenuItem
        {
            Header = header,
            Name = name,
            IsEnabled = enabled,
        };
        item.Click += (_, _) => onClick();
        return item;
    }
}
