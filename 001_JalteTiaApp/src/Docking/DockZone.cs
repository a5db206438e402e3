/*
 * Builds one side of the window as a DockPanel holding an auto-hide strip, an outer resize grab
 * and a grid of dock groups. Build rebuilds that grid from weighted groups, with a GridSplitter
 * between each pair of neighbours, and fills the strip with one button per hidden panel. Pressing
 * the outer grab captures the pointer and records the start point and size, moving resizes the
 * zone, and releasing raises SizeChanged. CurrentWeights reads the rendered group sizes back in a
 * form Build accepts as weights.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace JalteTia.App.Docking;

/// <summary>
/// One side of the app window: an auto-hide strip of thin buttons (one per
/// hidden dockable) plus a stack of dock panes, split by draggable grabies.
/// </summary>
public sealed class DockZone : Border
{
    /// <summary>
    /// Floor for the zone depth, used by both the drag clamp and Build.
    /// </summary>
    public const double MinSize = 140;

    readonly Grid GroupsHost;
    readonly StackPanel ButtonHost;
    readonly Border AutoHideStrip;
    readonly Border Splitter;
    /// <summary>
    /// Non-null only between a press on the grab and its release; IsResizing reads this.
    /// </summary>
    Point? DragStart;
    /// <summary>
    /// GroupsSize at the moment of the press, so each move is measured from the drag start rather
    /// than accumulated.
    /// </summary>
    double DragBase;

    public DockZone(DockSide side)
    {
        GroupsHost = new Grid { Name = "DockGroups" };
        ButtonHost = new StackPanel { Name = "DockButtons" };
        Splitter = new Border { Classes = { "dock-grab" }, Name = "DockGrab" };
        Side = side;
        Name = "DockZone" + side;
        Classes.Add("dock-zone");

        // Left and Right zones are columns whose depth is a width, with groups stacked as rows;
        // Top and Bottom are the reverse.
        bool Horizontal;
        switch (side)
        {
            case DockSide.Left:
            case DockSide.Right:
                Horizontal = true;
                break;
            default:
                Horizontal = false;
                break;
        }

        // Strip buttons run along the zone's long edge.
        ButtonHost.Orientation = Horizontal ? Orientation.Vertical : Orientation.Horizontal;

        AutoHideStrip = new Border
        {
            Classes = { "dock-autohide" },
            Child = ButtonHost,
            IsVisible = false,
        };

        Splitter.Cursor = new Cursor(Horizontal ? StandardCursorType.SizeWestEast : StandardCursorType.SizeNorthSouth);
        // On Top/Bottom zones, a NaN width lets the grab stretch across the full row.
        if (Horizontal) Splitter.Width = 5;
        else { Splitter.Width = double.NaN; Splitter.Height = 5; }

        // The strip sits on the outer window edge and the grab on the inner edge facing the
        // content; GroupsHost, added last, fills what remains.
        Dock ButtonSide, ContentSide;
        switch (side)
        {
            case DockSide.Left: (ButtonSide, ContentSide) = (Dock.Left, Dock.Right); break;
            case DockSide.Right: (ButtonSide, ContentSide) = (Dock.Right, Dock.Left); break;
            case DockSide.Top: (ButtonSide, ContentSide) = (Dock.Top, Dock.Bottom); break;
            default: (ButtonSide, ContentSide) = (Dock.Bottom, Dock.Top); break;
        }

        DockPanel.SetDock(AutoHideStrip, ButtonSide);
        DockPanel.SetDock(Splitter, ContentSide);
        Splitter.PointerPressed += (_, e) =>
        {
            // Measured in window coordinates, because the grab itself moves as the zone resizes.
            DragStart = e.GetPosition(null);
            DragBase = GroupsSize;
            e.Pointer.Capture(Splitter);
            e.Handled = true;
        };
        Splitter.PointerMoved += (_, e) =>
        {
            if (DragStart is not { } start) return;
            var now = e.GetPosition(null);
            // The drag is measured along the depth axis only.
            double Delta = Horizontal ? now.X - start.X : now.Y - start.Y;
            // On Right and Bottom zones, dragging toward the window centre is a negative delta, so
            // the sign is flipped; a Right zone dragged 30 px left grows by 30.
            switch (side) { case DockSide.Right: case DockSide.Bottom: Delta = -Delta; break; }
            // A null MaxSize means no upper limit, and a cap below MinSize is raised to MinSize.
            // With base 200, delta +500 and MaxSize 400, the size becomes 400.
            double Cap = Math.Max(MinSize, MaxSize?.Invoke() ?? double.PositiveInfinity);
            GroupsSize = Math.Clamp(DragBase + Delta, MinSize, Cap);
        };
        Splitter.PointerReleased += (_, e) =>
        {
            // SizeChanged fires once per completed drag, and only if the drag began with a press.
            if (DragStart is not null)
            {
                DragStart = null;
                e.Pointer.Capture(null);
                SizeChanged?.Invoke(this, EventArgs.Empty);
            }
        };

        var ZoneGrid = new DockPanel();
        ZoneGrid.Children.Add(AutoHideStrip);
        ZoneGrid.Children.Add(Splitter);
        ZoneGrid.Children.Add(GroupsHost);
        Child = ZoneGrid;
        IsVisible = false;
    }

    public DockSide Side { get; }

    /// <summary>
    /// Upper bound for the user-dragged size of this zone.
    /// </summary>
    public Func<double>? MaxSize { get; set; }

    /// <summary>Raised after the user finished a manual size drag.</summary>
    public event EventHandler? SizeChanged;

    /// <summary>Raised after the user dragged a resize grabie between groups.</summary>
    public event EventHandler? WeightsChanged;

    /// <summary>
    /// A fresh snapshot on each read, in grid child order.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<DockGroup> Groups =>
        [.. GroupsHost.Children.OfType<DockGroup>()];

    public System.Collections.Generic.IReadOnlyList<Button> StripButtons =>
        [.. ButtonHost.Children.OfType<Button>()];

    /// <summary>Physical depth of the zone: column width or row height.</summary>
    public double GroupsSize
    {
        get
        {
            bool Horizontal;
            switch (Side)
            {
                case DockSide.Left:
                case DockSide.Right:
                    Horizontal = true;
                    break;
                default:
                    Horizontal = false;
                    break;
            }

            return Horizontal ? GroupsHost.Width : GroupsHost.Height;
        }
        set
        {
            bool Horizontal;
            switch (Side)
            {
                case DockSide.Left:
                case DockSide.Right:
                    Horizontal = true;
                    break;
                default:
                    Horizontal = false;
                    break;
            }

            if (Horizontal) GroupsHost.Width = value; else GroupsHost.Height = value;
        }
    }

    public IReadOnlyList<double> CurrentWeights()
    {
        bool Horizontal;
        switch (Side)
        {
            case DockSide.Left:
            case DockSide.Right:
                Horizontal = true;
                break;
            default:
                Horizontal = false;
                break;
        }

        var Groups = this.Groups;
        // Weights are the rendered lengths along the stacking axis, floored at 1 so an unarranged
        // group still gets a positive weight. Heights of 300 and 100 give star weights at a 3:1
        // ratio.
        return [.. Groups.Select(G => Math.Max(1.0, Horizontal ? G.Bounds.Height : G.Bounds.Width))];
    }

    /// <summary>
    /// Lays the zone out: docked groups (weighted rows/columns, top/left
    /// first) and the auto-hidden dockables as thin strip buttons.
    /// </summary>
    public void Build(IReadOnlyList<(DockGroup Group, double Weight)> groups,
        IReadOnlyList<(DockablePanel Panel, Action Show)> autoHidden, double size)
    {
        // Every call rebuilds the grid from scratch, and the old groups' splitters are dropped
        // with their handlers.
        GroupsHost.Children.Clear();
        GroupsHost.RowDefinitions.Clear();
        GroupsHost.ColumnDefinitions.Clear();

        bool Horizontal;
        switch (Side)
        {
            case DockSide.Left:
            case DockSide.Right:
                Horizontal = true;
                break;
            default:
                Horizontal = false;
                break;
        }
        for (int I = 0; I < groups.Count; I++)
        {
            // A splitter goes before each group after the first, so n groups take 2n-1 tracks.
            if (I > 0)
            {
                var Splitter = new GridSplitter
                {
                    Classes = { "dock-grab" },
                    ResizeDirection = Horizontal ? GridResizeDirection.Rows : GridResizeDirection.Columns,
                };
                Splitter.DragCompleted += (_, _) => WeightsChanged?.Invoke(this, EventArgs.Empty);
                Add(Splitter, GridLength.Auto, Horizontal);
            }
            // The 0.05 floor keeps a zero or negative weight from collapsing a group; weight 0
            // becomes 0.05*.
            Add(groups[I].Group, new GridLength(Math.Max(0.05, groups[I].Weight), GridUnitType.Star), Horizontal);
        }

        ButtonHost.Children.Clear();
        foreach (var (Panel, Show) in autoHidden)
        {
            var B = new Button { Name = "DockPin" + Panel.Id, Classes = { "dock-hidden-pin" } };
            // strip tabs on the left and right sides read rotated 90 degrees
            // clockwise
            B.Content = !Horizontal ? Panel.Title : new LayoutTransformControl
            {
                LayoutTransform = new RotateTransform(90),
                Child = new TextBlock { Text = Panel.Title },
            };
            // Both a click and a hover reveal the hidden panel.
            B.Click += (_, _) => Show();
            B.PointerEntered += (_, _) => Show();
            ButtonHost.Children.Add(B);
        }
        AutoHideStrip.IsVisible = autoHidden.Count > 0;
        // The outer grab is hidden when only the strip is present, since there is no depth to
        // drag.
        GroupsHost.IsVisible = Splitter.IsVisible = groups.Count > 0;
        // A requested size below MinSize, such as 0 on first layout, becomes 140.
        GroupsSize = Math.Max(MinSize, size);
        // The zone hides entirely when it has neither groups nor hidden panels.
        IsVisible = groups.Count > 0 || autoHidden.Count > 0;
    }

    /// <summary>
    /// Appends a track and places the child in it, so the call order of Build sets the
    /// top-to-bottom or left-to-right order.
    /// </summary>
    void Add(Control Child, GridLength Weight, bool Horizontal)
    {
        if (Horizontal)
        {
            GroupsHost.RowDefinitions.Add(new RowDefinition(Weight));
            Grid.SetRow(Child, GroupsHost.RowDefinitions.Count - 1);
        }
        else
        {
            GroupsHost.ColumnDefinitions.Add(new ColumnDefinition(Weight));
            Grid.SetColumn(Child, GroupsHost.ColumnDefinitions.Count - 1);
        }
        GroupsHost.Children.Add(Child);
    }

    /// <summary>True while the user drags the zone's splitter.</summary>
    public bool IsResizing => DragStart is not null;
}
