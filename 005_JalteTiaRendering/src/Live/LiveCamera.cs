/*
 * Decides where a view rectangle should move to keep a box framed, and how a move between two
 * views is timed and animated. Follow and Final return null when the current view can stay, and
 * otherwise return a target view. DurationMs and Interpolate then turn a from/to pair into a
 * timed, zoom-aware path. All tuning is held in constants that are fractions of the view size.
 */
using System;

namespace JalteTia.Rendering.Live;

/// <summary>
/// A view given by its center and size. The edge properties are derived from these, so a view is
/// always symmetric around its center.
/// </summary>
public readonly record struct LiveView(double CenterX, double CenterY, double Width, double Height)
{
    public double MinX
    {
        get => CenterX - Width / 2.0;
    }

    public double MaxX
    {
        get => CenterX + Width / 2.0;
    }

    public double MinY
    {
        get => CenterY - Height / 2.0;
    }

    public double MaxY
    {
        get => CenterY + Height / 2.0;
    }
}

/// <summary>
/// An axis-aligned box given by its edges. Union returns the smallest box covering both boxes.
/// </summary>
public readonly record struct LiveBox(double MinX, double MinY, double MaxX, double MaxY)
{
    public double Width
    {
        get => MaxX - MinX;
    }

    public double Height
    {
        get => MaxY - MinY;
    }

    public double CenterX
    {
        get => (MinX + MaxX) / 2.0;
    }

    public double CenterY
    {
        get => (MinY + MaxY) / 2.0;
    }

    public LiveBox Union(LiveBox other) =>
        new(Math.Min(MinX, other.MinX), Math.Min(MinY, other.MinY),
            Math.Max(MaxX, other.MaxX), Math.Max(MaxY, other.MaxY));
}

public static class LiveCamera
{
    /// <summary>
    /// Fills are ratios of box size to view size, and margins are fractions of view width or
    /// height.
    /// </summary>
    public const double MinFill = 0.02;
    public const double SmallFill = 0.12;
    public const double WorkFill = 0.78;
    public const double MaxOpen = 1.8;
    public const double MaxFill = 0.72;
    public const double TargetFill = 0.45;
    public const double EdgeMargin = 0.06;
    public const double PanMargin = 0.12;
    public const double ContextKeep = 0.30;
    public const double FirstMinFill = 0.25;
    public const double FinalFill = 0.80;
    public const double FinalMinFill = 0.30;
    public const double BottomReserve = 0.10;
    public const double ResumeFill = 0.55;

    /// <summary>
    /// Uses the tighter axis: a 20x5 box in a 100x50 view gives max(0.2, 0.1) = 0.2.
    /// </summary>
    static double Fill(LiveView view, LiveBox box) =>
        Math.Max(box.Width / view.Width, box.Height / view.Height);

    /// <summary>
    /// The MinY side gets BottomReserve on top of the margin. With margin 0.06 and a view height of
    /// 50, that is 3 units at MaxY and 8 at MinY.
    /// </summary>
    static bool IsInside(LiveView view, LiveBox box, double margin) =>
        box.MinX >= view.MinX + view.Width * margin
        && box.MaxX <= view.MaxX - view.Width * margin
        && box.MinY >= view.MinY + view.Height * (margin + BottomReserve)
        && box.MaxY <= view.MaxY - view.Height * margin;

    /// <summary>
    /// View 100x50 (aspect 2) and box 20x10 at fill 0.78: max(20, 10*2/0.9 = 22.2) / 0.78 ≈ 28.5
    /// wide and 14.2 high. The center is lowered by 14.2*0.1/2 ≈ 0.71, which leaves extra room on
    /// the MinY side.
    /// </summary>
    static LiveView FitTo(LiveView view, LiveBox box, double fill)
    {
        double aspect = view.Width / view.Height;
        double width = Math.Max(box.Width, box.Height * aspect / 0.9) / fill;
        double height = width / aspect;
        return new LiveView(box.CenterX, box.CenterY - height * BottomReserve / 2.0,
            width, height);
    }

    /// <summary>
    /// Returns null to keep the current view. When context is given it is merged with box, so the
    /// framing can widen to show both.
    /// </summary>
    public static LiveView? Follow(LiveView view, LiveBox box, LiveBox? context)
    {
        // The negated comparisons also reject NaN sizes, not just zero or negative ones.
        if (!(view.Width > 0) || !(view.Height > 0))
        {
            return null;
        }
        double fill = Fill(view, box);
        bool visible = IsInside(view, box, EdgeMargin);
        // Without context, a box must fill at least 0.25 of the view before it counts as framed,
        // instead of 0.02.
        double minFill = context.HasValue ? MinFill : FirstMinFill;
        if (visible && fill >= minFill)
        {
            return null;
        }
        LiveBox area = context.HasValue ? context!.Value.Union(box) : box;
        LiveView work = FitTo(view, area, WorkFill);
        // When the fill is in range, the code widens to the work framing only if that grows the
        // width by at most MaxOpen (1.8x). Otherwise it pans, keeping the current size.
        if (fill >= minFill && fill <= MaxFill)
        {
            return context.HasValue && work.Width > view.Width && work.Width <= view.Width * MaxOpen
                ? work
                : PanTo(view, context.HasValue && work.Width <= view.Width ? area : box);
        }
        LiveView liveView;
        // For a box that is too large, the code zooms out to a 0.6 fill. It prefers the work
        // framing when that is at most 1.8x the close width.
        if (fill > MaxFill)
        {
            LiveView close = FitTo(view, box, 0.6);
            return context.HasValue && work.Width <= close.Width * MaxOpen ? work : close;
        }
        // A zero fill means the box has no width or height, so the code only recenters. Otherwise
        // it zooms in to a 0.12 fill with context, or 0.45 without.
        LiveView target = ((!(fill > 0)) ? (view with {
            CenterX = box.CenterX,
            CenterY = box.CenterY
        }): FitTo(view, box, context.HasValue ? 0.12 : TargetFill));
        liveView = target;
        if (context.HasValue)
        {
            // ContextKeep and FinalMinFill are both 0.30. So with context, a target becomes work
            // itself, or is widened to 30% of work's width: a work width of 100 turns a target
            // width of 20 into 30, keeping the center and the view's aspect.
            if (liveView.Width >= work.Width * ContextKeep)
            {
                liveView = work;
            }
            else if (liveView.Width < work.Width * FinalMinFill)
            {
                double width = work.Width * FinalMinFill;
                liveView = liveView with {
                    Width = width,
                    Height = width * view.Height / view.Width
                };
            }
        }
        // A width change between 0.8x and 1.25x of the current width is not worth a zoom. In that
        // case the view stays if the box is visible, and pans otherwise.
        if (liveView.Width >= view.Width * FinalFill && liveView.Width <= view.Width * 1.25)
        {
            return visible ? (LiveView?)null : PanTo(view, context.HasValue && work.Width <= view.Width ? area : box);
        }
        return liveView;
    }

    /// <summary>
    /// Keeps the size and pans each axis. Vertically only the height above the reserve band counts:
    /// its center is view.CenterY + reserve/2, and the result is shifted back by the same amount.
    /// </summary>
    static LiveView PanTo(LiveView view, LiveBox box)
    {
        double reserve = view.Height * BottomReserve;
        double usableHeight = view.Height - reserve;
        double y = PanAxis(view.CenterY + reserve / 2.0, usableHeight, box.MinY, box.MaxY);
        return new LiveView(PanAxis(view.CenterX, view.Width, box.MinX, box.MaxX), y - reserve / 2.0, view.Width, view.Height);
    }

    /// <summary>
    /// The inner band is inset 12% of size on each side. A span wider than the band is simply
    /// centered. Otherwise the code shifts by the least amount needed: with center 0 and size 100
    /// the band is [-38, 38], so a box of [30, 50] moves the center to 12.
    /// </summary>
    static double PanAxis(double center, double size, double min, double max)
    {
        double wr = size * 0.12;
        if (max - min > size - 2 * wr)
        {
            return (min + max) / 2.0;
        }
        double low = center - size / 2.0 + wr;
        double high = center + size / 2.0 - wr;
        if (!(min < low))
        {
            if (!(max > high))
            {
                return center;
            }
            return center + (max - high);
        }
        return center - (low - min);
    }

    /// <summary>
    /// Uses FinalFill (0.80) as the fill to frame at.
    /// </summary>
    public static LiveView? Final(LiveView view, LiveBox done) => Final(view, done, FinalFill);

    public static LiveView? Final(LiveView view, LiveBox done, double fill) =>
        ComputeFinal(view, done, fill);

    /// <summary>
    /// A box with zero fill is only recentered when it lies outside the view. Otherwise the view
    /// stays if the box is inside a 3% margin and fills at least 0.30; failing that, it is refit at
    /// the given fill.
    /// </summary>
    static LiveView? ComputeFinal(LiveView view, LiveBox done, double fill)
    {
        if (!(view.Width > 0) || !(view.Height > 0))
        {
            return null;
        }
        double current = Fill(view, done);
        if (current <= 0.0)
        {
            return IsInside(view, done, EdgeMargin)
                ? (LiveView?)null
                : view with { CenterX = done.CenterX, CenterY = done.CenterY };
        }
        return IsInside(view, done, 0.03) && current >= FinalMinFill
            ? (LiveView?)null
            : FitTo(view, done, fill);
    }

    /// <summary>
    /// Pan distance is measured in units of the narrower width and capped at 3. Zoom is the
    /// absolute natural log of the width ratio. A sum of 2.5 reaches CameraMaxMs. For example, with
    /// CameraMinMs 300 and CameraMaxMs 800, a pan of 0.5 plus a doubling (ln 2 ≈ 0.69) gives 300 +
    /// 500*1.19/2.5 ≈ 539.
    /// </summary>
    public static double DurationMs(LiveView from, LiveView to, LiveSettings s)
    {
        // The 1e-12 floor keeps the division finite when a width is zero.
        double value = Math.Max(Math.Min(from.Width, to.Width), 1e-12);
        double pan = Math.Sqrt((to.CenterX - from.CenterX) * (to.CenterX - from.CenterX) + (to.CenterY - from.CenterY) * (to.CenterY - from.CenterY)) / value;
        double zoom = Math.Abs(Math.Log(Math.Max(to.Width, 1e-300) / Math.Max(from.Width, 1e-300)));
        double t = Math.Min(pan, 3.0) + zoom;
        return Math.Clamp(s.CameraMinMs + (s.CameraMaxMs - s.CameraMinMs) * t / 2.5, s.CameraMinMs, s.CameraMaxMs);
    }

    /// <summary>
    /// Width changes geometrically, and the center moves by the share of width change already done,
    /// so panning keeps pace with zooming. For widths 100 to 400 at k = 0.5, the width is 200 and t
    /// = 100/300 ≈ 0.33. Height keeps from's aspect.
    /// </summary>
    public static LiveView Interpolate(LiveView from, LiveView to, double k)
    {
        k = Math.Clamp(k, 0.0, 1.0);
        if (k >= 1.0)
        {
            return to;
        }
        if (k <= 0.0)
        {
            return from;
        }
        double width = Math.Exp(Math.Log(from.Width) + (Math.Log(to.Width) - Math.Log(from.Width)) * k);
        // Nearly equal widths would make the ratio 0/0, so k is used directly instead.
        double t = ((Math.Abs(to.Width - from.Width) < from.Width * 1e-09) ? k : ((width - from.Width) / (to.Width - from.Width)));
        return new LiveView(from.CenterX + (to.CenterX - from.CenterX) * t, from.CenterY + (to.CenterY - from.CenterY) * t, width, width * from.Height / from.Width);
    }
}
