using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace JalteTia.App.Docking;

/// <summary>
/// Hosts the dock-time properties panel. When the window is too short for the
/// panel's docked children plus a fill area of <see cref="FillFloor"/>, this host
/// shows a thin vertical scrollbar and moves the panel up by an offset applied
/// on arrange, in pixels.
/// </summary>
public sealed class PanelFloorHost : Panel
{
    public const double FillFloor = 96;
    private const double WheelStep = 48;

    private readonly Control panel;
    private readonly ScrollBar scrollBar;
    private double viewportHeight;
    private double offset;

    public PanelFloorHost(Control panel)
    {
        this.panel = panel;
        scrollBar = new ScrollBar
        {
            Name = "PanelFloorScroll",
            Orientation = Orientation.Vertical,
            IsVisible = false,
            Visibility = ScrollBarVisibility.Disabled,
            AllowAutoHide = false,
        };
        Name = "PanelFloorHost";
        ClipToBounds = true;
        Children.Add(panel);
        Children.Add(scrollBar);
        scrollBar.ValueChanged += OnScrollValueChanged;
        // A descendant that asks to be brought into view (for example a focused
        // field below the bottom edge) is scrolled fully into view.
        AddHandler(RequestBringIntoViewEvent, OnRequestBringIntoView);
    }

    /// <summary>True when the floored panel is taller than the area.</summary>
    public bool IsFloored => scrollBar.IsVisible;

    /// <summary>How far the panel is scrolled up — the vertical reposition,
    /// tracked in pixels.</summary>
    public double Offset => offset;

    protected override Size MeasureOverride(Size availableSize)
    {
        // With an unbounded height there is nothing to scroll against, so the panel takes its
        // natural size and the bar stays hidden.
        if (!double.IsFinite(availableSize.Height) || !double.IsFinite(availableSize.Width))
        {
            scrollBar.IsVisible = false;
            panel.Measure(availableSize);
            return panel.DesiredSize;
        }

        panel.Measure(availableSize);
        var naturalHeight = WantedStack(panel);
        // The half-pixel slack keeps rounding noise from toggling the scrollbar on a panel that
        // fits exactly.
        var floored = naturalHeight > availableSize.Height + 0.5;
        scrollBar.IsVisible = floored;
        viewportHeight = availableSize.Height;
        if (floored)
        {
            // The bar's room comes first, then the panel re-measures with
            // whatever width that leaves.
            scrollBar.Measure(availableSize);
            // Width is reduced by the bar's own width and floored at zero so a very narrow window
            // never yields a negative measure.
            var width = System.Math.Max(0, availableSize.Width - scrollBar.DesiredSize.Width);
            panel.Measure(new Size(width, naturalHeight));
            // The narrower width may change the docked children's heights, so
            // the wanted height is taken again, never less than before.
            viewportHeight = System.Math.Max(naturalHeight, WantedStack(panel));
            panel.Measure(new Size(width, viewportHeight));
        }

        // The reported height is capped at the available height, because the overflow is shown by
        // scrolling rather than by asking the parent for more room.
        return new Size(
            panel.DesiredSize.Width + (floored ? scrollBar.DesiredSize.Width : 0),
            System.Math.Min(panel.DesiredSize.Height, availableSize.Height));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (!scrollBar.IsVisible)
        {
            offset = 0;
            panel.Arrange(new Rect(finalSize));
            return finalSize;
        }

        // The panel gets the height it was measured for; the offset is
        // clamped into the resulting scroll range.
        var height = System.Math.Max(viewportHeight, finalSize.Height);
        var maxOffset = System.Math.Max(0, height - finalSize.Height);
        offset = System.Math.Clamp(offset, 0, maxOffset);

        var barWidth = scrollBar.DesiredSize.Width;
        // The panel is shifted up by the offset and keeps its full measured height; ClipToBounds
        // hides the part above the top edge.
        panel.Arrange(new Rect(
            0,
            -offset,
            System.Math.Max(0, finalSize.Width - barWidth),
            height));
        scrollBar.Arrange(new Rect(finalSize.Width - barWidth, 0, barWidth, finalSize.Height));
        scrollBar.Maximum = maxOffset;
        scrollBar.ViewportSize = finalSize.Height;
        scrollBar.LargeChange = finalSize.Height;
        scrollBar.SmallChange = WheelStep;
        // Setting Value raises ValueChanged, but the handler ignores it because it already equals
        // the offset.
        scrollBar.Value = offset;
        return finalSize;
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        if (e.Handled || !scrollBar.IsVisible || e.Delta.Y == 0)
        {
            return;
        }

        var before = offset;
        // Wheel delta is in notches, and a positive delta scrolls up, so one notch moves 48 pixels
        // toward the top.
        offset = System.Math.Clamp(offset - e.Delta.Y * WheelStep, 0, scrollBar.Maximum);
        // Only a real move marks the event handled, so at either end of the range the wheel still
        // reaches the parents.
        if (System.Math.Abs(offset - before) > 0.01)
        {
            InvalidateArrange();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Scrolls so that the requested rectangle of a descendant lies inside the
    /// visible part of the panel.
    /// </summary>
    private void OnRequestBringIntoView(object? sender, RequestBringIntoViewEventArgs args)
    {
        if (!scrollBar.IsVisible || args.TargetObject is not Visual target
            || target.TranslatePoint(args.TargetRect.TopLeft, panel) is not { } leftTop)
        {
            return;
        }

        var top = leftTop.Y;
        var bottom = top + args.TargetRect.Height;
        var visibleTop = offset;
        var visibleBottom = offset + Bounds.Height;
        // A target above the view aligns to the top; one below aligns its bottom edge, but never
        // past its own top when it is taller than the view.
        var next = top < visibleTop
            ? top
            : bottom > visibleBottom
                ? System.Math.Min(top, bottom - Bounds.Height)
                : offset;
        next = System.Math.Clamp(next, 0, scrollBar.Maximum);
        if (System.Math.Abs(next - offset) > 0.01)
        {
            offset = next;
            InvalidateArrange();
        }
    }

    /// <summary>
    /// The height the stack wants — its visible top and bottom docked children
    /// stacked, plus the fill floor and the DockPanel margin — so the scrollbar
    /// appears exactly when that exceeds the available height.
    /// </summary>
    private static double WantedStack(Control control)
    {
        // Anything other than a last-child-fill DockPanel with a fill child contributes nothing,
        // so no scrollbar ever appears for it.
        if (control is not DockPanel { LastChildFill: true } dock || dock.Children.Count < 2)
        {
            return 0;
        }

        double total = 0;
        // The last child is the fill area and is skipped; FillFloor stands in for its height.
        for (var i = 0; i < dock.Children.Count - 1; i++)
        {
            var child = dock.Children[i];
            if (child is
                {
                    IsVisible: true,
                    DesiredSize: { Height: > 0 } size,
                } and var _)
            {
                var dockSide = DockPanel.GetDock(child);
                // Left and right docked children share height with the fill, so only top and
                // bottom ones add to the stack.
                if (dockSide is Dock.Top or Dock.Bottom)
                {
                    total += size.Height;
                }
            }
        }

        return total + FillFloor + dock.Margin.Top + dock.Margin.Bottom;
    }

    private void OnScrollValueChanged(object? sender, RangeBaseValueChangedEventArgs args)
    {
        // The tolerance stops the echo from setting Value during arrange from invalidating arrange
        // again.
        if (System.Math.Abs(args.NewValue - offset) > 0.01)
        {
            offset = args.NewValue;
            InvalidateArrange();
        }
    }
}
