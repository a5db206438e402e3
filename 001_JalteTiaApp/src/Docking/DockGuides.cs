using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;

namespace JalteTia.App.Docking;

public sealed class DockGuides : Canvas
{
    // The GROUP's outer bounds stay fixed - only rims sized EdgeBand show
    // "stick here" (split that side) - and the cursor position picks the tab
    // group INSIDE. Aim for a rim to split; aim in the middle to stack.
    public const double EdgeBand = 56;      // max thickness of a split rim (<= 1/3 the extent)
    public const double EdgeThickness = 3;  // the thin lines that advertise the targets

    private readonly Dictionary<DockSide, Border> sideMarkers;
    private readonly Border preview;
    private Rect shownArea;
    private Rect hitArea;  // hit-test extent
    private Point offset;  // host -> local translation
    private DockSide? highlighted;

    public DockGuides()
    {
        sideMarkers = new Dictionary<DockSide, Border>();
        preview = new Border { Name = cpk.iqh.PS(), Classes = { cpk.iqh.Ps() }, IsVisible = false };
        Name = cpk.iqh.PT();
        // The overlay must not take pointer input from the drag under it.
        IsHitTestVisible = false;
        IsVisible = false;
        Children.Add(preview);
        foreach (DockSide side in Enum.GetValues<DockSide>())
        {
            var marker = new Border { Name = cpk.iqh.Pt() + side, Classes = { cpk.iqh.PU() } };
            sideMarkers[side] = marker;
            Children.Add(marker);
        }
    }

    /// <summary>Which stick-to marker the cursor is on (snap feedback).</summary>
    public DockSide? Highlighted
    {
        get => highlighted;
        private set => highlighted = value;
    }

    // `area` is the TAB GROUP's content bounds (decides whose rims light up);
    // `outer` the whole root figure's. The hit-test extent covers the union of both.
    public void ShowOver(Rect area, Rect? outer = null)
    {
        shownArea = area;
        // The hit extent always includes the group's own bounds, even when the outer bounds are
        // smaller or absent.
        hitArea = (outer ?? area).Union(area);
        // Marker and preview positions come from host coordinates plus this offset, so it must be
        // computed before the marker loop; with no top level it stays zero and host coordinates
        // are used unchanged.
        var translated = TopLevel.GetTopLevel(this)?.TranslatePoint(area.Position, this);
        offset = translated == null ? default : translated.Value - area.Position;
        foreach (var (side, marker) in sideMarkers)
        {
            var rect = side switch
            {
                DockSide.Left => new Rect(shownArea.X, shownArea.Y, EdgeThickness, shownArea.Height),
                DockSide.Right => new Rect(shownArea.Right - EdgeThickness, shownArea.Y, EdgeThickness, shownArea.Height),
                DockSide.Top => new Rect(shownArea.X, shownArea.Y, shownArea.Width, EdgeThickness),
                _ => new Rect(shownArea.X, shownArea.Bottom - EdgeThickness, shownArea.Width, EdgeThickness),
            };
            Canvas.SetLeft(marker, rect.X + offset.X);
            Canvas.SetTop(marker, rect.Y + offset.Y);
            // Clamped at zero so an area narrower than the rim thickness never gives a negative
            // size.
            marker.Width = Math.Max(0, rect.Width);
            marker.Height = Math.Max(0, rect.Height);
        }
        IsVisible = true;
        // Showing over a new area clears any earlier pick, so stale highlighting and preview never
        // carry over.
        Highlight(null);
    }

    public void HideGuides()
    {
        IsVisible = false;
        Highlight(null);
    }

    // Each rim's own depth band: EdgeBand, capped at a third of that axis.
    private double
        BandDepth(
        DockSide side) => Math.Min(EdgeBand, (side is DockSide.Left or DockSide.Right ? shownArea.Width : shownArea.Height) / 3);

    /// <summary>The band rect a side's stick-to zone covers on the currently shown preview area.</summary>
    public Rect TargetRect(DockSide side)
    {
        var depth = BandDepth(side);
        return side switch
        {
            DockSide.Left => new Rect(shownArea.X, shownArea.Y, depth, shownArea.Height),
            DockSide.Right => new Rect(shownArea.Right - depth, shownArea.Y, depth, shownArea.Height),
            DockSide.Top => new Rect(shownArea.X, shownArea.Y, shownArea.Width, depth),
            _ => new Rect(shownArea.X, shownArea.Bottom - depth, shownArea.Width, depth),
        };
    }

    /// <summary>The rim the cursor is on, or null (= inside = stack).</summary>
    public DockSide?
        HitTest(Point p)
    {
        // Hit-testing uses the union extent grown by one pixel, so points on or just past the
        // outer edge still reach the distance check against the tab group's rims.
        if (!IsVisible || !hitArea.Inflate(1).Contains(p))
            return null;
        DockSide? best = null;
        var bestDistance = double.PositiveInfinity;
        foreach (var side in sideMarkers.Keys)
        {
            var distance = side switch
            {
                DockSide.Left => p.X - shownArea.X,
                DockSide.Right => shownArea.Right - p.X,
                DockSide.Top => p.Y - shownArea.Y,
                _ => shownArea.Bottom - p.Y,
            };
            // A side wins only inside its own band and only if closer than any earlier side, so in
            // a corner the nearer rim is picked; a cursor past a rim gives a negative distance and
            // still counts as on that rim.
            if (distance < BandDepth(side) && distance < bestDistance)
            {
                bestDistance = distance;
                best = side;
            }
        }
        return best;
    }

    public void Highlight(DockSide? side)
    {
        Highlighted = side;
        foreach (var (markerSide, marker) in sideMarkers)
            marker.Classes.Set(cpk.iqh.Pu(), markerSide == side);
        if (side is not DockSide chosen)
        {
            preview.IsVisible = false;
            return;
        }
        // The preview is deeper than the hit band: capped at 280, or a third of the axis, so a
        // 600-high area previews a 200-high top or bottom strip.
        var depth = Math.Min(280, (chosen is DockSide.Left or DockSide.Right ? shownArea.Width : shownArea.Height) / 3);
        var rect = chosen switch
        {
            DockSide.Left => new Rect(shownArea.X, shownArea.Y, depth, shownArea.Height),
            DockSide.Right => new Rect(shownArea.Right - depth, shownArea.Y, depth, shownArea.Height),
            DockSide.Top => new Rect(shownArea.X, shownArea.Y, shownArea.Width, depth),
            _ => new Rect(shownArea.X, shownArea.Bottom - depth, shownArea.Width, depth),
        };
        Canvas.SetLeft(preview, rect.X + offset.X);
        Canvas.SetTop(preview, rect.Y + offset.Y);
        preview.Width = rect.Width;
        preview.Height = rect.Height;
        preview.IsVisible = true;
    }
}
