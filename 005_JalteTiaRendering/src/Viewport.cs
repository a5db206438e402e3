using System;
using JalteTia.Core.Geometry;

namespace JalteTia.Rendering;

/// <summary>
/// Maps between world coordinates (drawing units, y up) and screen
/// coordinates (pixels, y down), with the view centered on a world point.
/// <para>
/// The view can also be twisted: Twist rotates the whole view about the screen
/// center, like a lens. A twisted view is not axis-aligned, so anything that
/// needs its visible area works from <see cref="VisibleWorldBounds"/>, the world
/// bounding box of the rotated screen rectangle, rather than from the center and
/// width alone.
/// </para>
/// </summary>
public sealed class Viewport
{
    public const double MinScale = 1e-12;
    public const double MaxScale = 1e12;

    private double Twist_ = 0;
    /// <summary>
    /// Must be updated together with Twist_; the Twist setter and Clone are where that happens.
    /// </summary>
    private double CosTwist_ = 1, SinTwist_ = 0; // cached: the transforms run per event
    private double Width_ = 800;
    private double Height_ = 600;
    private double Scale_ = 1.0;       // screen pixels per world unit
    private double ZoomInLimit_ = MaxScale;
    private bool AtZoomInLimit_;

    /// <summary>
    /// The deepest zoom a drawing of the given span supports: a million pixels across
    /// the span, kept within the fixed scale range. This limit is per span.
    /// </summary>
    public static double PrecisionLimit(double span) =>
        Math.Clamp(1e6 / Math.Max(span, 1e-9), MinScale, MaxScale);

    private double ClampScale(double scale)
    {
        var max = Math.Min(MaxScale, ZoomInLimit);
        // Set on every clamp, so any later scale change that stays in range clears it.
        AtZoomInLimit = scale > max;
        return Math.Clamp(scale, MinScale, max);
    }

    /// <summary>
    /// The view twist, in radians; positive is counterclockwise. Keeping the cached cos/sin in
    /// step here means the transforms never recompute trig per event.
    /// </summary>
    public double Twist
    {
        get => Twist_;
        set
        {
            Twist_ = value;
            CosTwist_ = Math.Cos(value);
            SinTwist_ = Math.Sin(value);
        }
    }

    /// <summary>True if the view is twisted, axis-aligned otherwise.</summary>
    public bool IsTwisted => SinTwist_ != 0 || CosTwist_ != 1;

    /// <summary>Rotates a view-space offset by the twist.</summary>
    public (double u, double v) ToView(double dx, double dy) =>
        (CosTwist_ * dx - SinTwist_ * dy, SinTwist_ * dx + CosTwist_ * dy);

    /// <summary>Rotates a view-space offset back; the inverse of ToView.</summary>
    public (double dx, double dy) FromView(double u, double v) =>
        (CosTwist_ * u + SinTwist_ * v, -SinTwist_ * u + CosTwist_ * v);

    public double Width => Width_;
    public double Height => Height_;

    /// <summary>World-space center of the view.</summary>
    public double CenterX { get; set; }
    public double CenterY { get; set; }

    /// <summary>Screen pixels per world unit.</summary>
    public double Scale => Scale_;

    /// <summary>
    /// The deepest zoom allowed; the effective cap is the smaller of this and
    /// <see cref="MaxScale"/>. Zoom-in is pinned to it, zoom-out is unaffected.
    /// </summary>
    public double ZoomInLimit
    {
        get => ZoomInLimit_;
        set => ZoomInLimit_ = value;
    }

    /// <summary>
    /// True while the zoom is pinned at <see cref="ZoomInLimit"/> and a further
    /// zoom-in step had no effect — the host's cue to tell the user, and the
    /// signal to stop stepping so repeated wheel clicks are a no-op.
    /// </summary>
    public bool AtZoomInLimit
    {
        get => AtZoomInLimit_;
        private set => AtZoomInLimit_ = value;
    }

    /// <summary>Called after any aspect of the view changes.</summary>
    public event EventHandler? Changed;

    public void SetSize(double width, double height)
    {
        // Ignore degenerate sizes (e.g. while the window is minimized).
        if (width <= 0 || height <= 0)
        {
            return;
        }

        Width_ = width;
        Height_ = height;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Sets the view twist. Degrees do not belong in the core: the host converts.</summary>
    public void SetTwist(double radians)
    {
        Twist = radians;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>World position under a screen pixel.</summary>
    public (double X, double Y) ScreenToWorld(double sx, double sy)
    {
        // Screen is y-down, world is y-up, so the v axis flips; the twist rotates from view space.
        var (du, dv) = FromView(
            (sx - Width_ / 2) / Scale_,
            (Height_ / 2 - sy) / Scale_);
        return (du + CenterX, dv + CenterY);
    }

    /// <summary>Screen pixel of a world position; the inverse of ScreenToWorld.</summary>
    public (double Sx, double Sy) WorldToScreen(double x, double y)
    {
        var (du, dv) = ToView(x - CenterX, y - CenterY);
        // Scale and Scale_ are the same value; the v term is subtracted because screen y grows
        // downward.
        return (du * Scale + Width_ / 2, Height_ / 2 - dv * Scale);
    }

    /// <summary>Size of a screen distance in world units, e.g. for snap tolerances.</summary>
    public double PixelsToWorld(double pixels) => pixels / Scale;

    /// <summary>
    /// Bounds of the visible region in world space. With a twist this is the
    /// world box of the rotated screen rectangle, so it always encloses
    /// everything <em>on</em> the screen — the axis-aligned box of the center
    /// and width would not.
    /// </summary>
    public BoundingBox3d VisibleWorldBounds
    {
        get
        {
            var bounds = BoundingBox3d.Empty;
            // The four screen corners cover the rotated rectangle, so their world box contains
            // every visible point.
            foreach (var (x, y) in (ReadOnlySpan<(double, double)>)
                [(0, 0), (Width_, 0), (0, Height_), (Width_, Height_)])
            {
                var (wx, wy) = ScreenToWorld(x, y);
                bounds = bounds.Include(new Vector3d(wx, wy, 0));
            }

            // z spans everything: the view looks down z.
            return new BoundingBox3d(new Vector3d(bounds.Min.X, bounds.Min.Y, double.NegativeInfinity),
                new Vector3d(bounds.Max.X, bounds.Max.Y, double.PositiveInfinity));
        }
    }

    /// <summary>
    /// The four corners of a screen rectangle in world space, y-up and
    /// counterclockwise from the lower-left.
    /// </summary>
    public Vector3d[] ScreenCorners(double left, double top, double right, double bottom) =>
        [World(left, bottom), World(right, bottom), World(right, top), World(left, top)];

    private Vector3d World(double x, double y)
    {
        var (wx, wy) = ScreenToWorld(x, y);
        return new Vector3d(wx, wy, 0);
    }

    /// <summary>
    /// Zooms by factor, keeping the world point under (sx, sy) fixed on screen.
    /// </summary>
    public void ZoomAt(double sx, double sy, double factor)
    {
        // A zero, negative or NaN factor would make the scale zero, flip it or poison it, so such
        // calls do nothing.
        if (factor <= 0 || double.IsNaN(factor))
        {
            return;
        }

        var (wx, wy) = ScreenToWorld(sx, sy);
        var oldScale = Scale_;
        Scale_ = ClampScale(Scale_ * factor);

        // Already pinned at a limit: skipping here keeps the center unchanged and raises no
        // Changed event.
        if (Scale_ == oldScale)
        {
            return;
        }

        // Recenter so (wx, wy) stays at (sx, sy).
        var (du, dv) = FromView(
            (sx - Width_ / 2) / Scale_,
            (Height_ / 2 - sy) / Scale_);

        CenterX = wx - du;
        CenterY = wy - dv;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Pans by a screen-space delta in pixels.</summary>
    public void Pan(double dxPixels, double dyPixels)
    {
        // Dragging moves content with the pointer, so the center moves the opposite way; dy is
        // negated for y-down screens.
        var (du, dv) = FromView(dxPixels / Scale_, -dyPixels / Scale_);
        CenterX -= du;
        CenterY -= dv;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The world-space span a box occupies on screen. When twisted, the bounding size of the
    /// rotated box — the only axis-aligned box guaranteed to contain all of it.
    /// </summary>
    private (double SpanX, double SpanY) FittedSpan(BoundingBox3d box)
    {
        if (!IsTwisted)
        {
            return (box.Width, box.Height);
        }

        var (width, height) = (box.Width, box.Height);
        // Rotated box extent: example, a 10 x 0 box at 90° twist spans 0 across and 10 up.
        return (Math.Abs(CosTwist_) * width + Math.Abs(SinTwist_) * height,
            Math.Abs(SinTwist_) * width + Math.Abs(CosTwist_) * height);
    }

    /// <summary>
    /// Fits the whole box in view with a small margin, keeping the current twist — Zoom Extents
    /// does not undo a twist. Centers on the box; an empty box frames the world origin.
    /// </summary>
    public void ZoomToBox(BoundingBox3d box, double marginFraction = 0.02)
    {
        if (box.IsEmpty)
        {
            CenterX = 0;
            CenterY = 0;
            // Shows about 100 world units across the shorter screen side.
            Scale_ = Math.Min(Width_, Height_) / 100.0;
            Changed?.Invoke(this, EventArgs.Empty);
            return;
        }

        var (spanX, spanY) = FittedSpan(box);
        Fit((box.Min.X + box.Max.X) / 2, (box.Min.Y + box.Max.Y) / 2, spanX, spanY,
            0, 0, Width_, Height_, marginFraction);
    }

    /// <summary>
    /// The general fit: scale so (<paramref name="viewWidth"/> x <paramref name="viewHeight"/>) of
    /// world content fills the portion of the screen at
    /// (<paramref name="left"/>, <paramref name="top"/>) of
    /// (<paramref name="width"/> x <paramref name="height"/>), and center content
    /// point (<paramref name="cx"/>, <paramref name="cy"/>) there.
    /// </summary>
    public void Fit(double cx, double cy, double viewWidth, double viewHeight,
        double left, double top, double width, double height, double marginFraction = 0.02)
    {
        // A zero-size box would divide by zero; the floor makes the fit ask for a huge scale,
        // which ClampScale then limits.
        var spanX = Math.Max(viewWidth, 1e-9);
        var spanY = Math.Max(viewHeight, 1e-9);
        // The smaller ratio fits both axes; example, 800 x 600 screen, 2% margin, 100 x 100 box:
        // min(7.36, 5.52) = 5.52.
        Scale_ = ClampScale(Math.Min(width * (1 - 2 * marginFraction) / spanX,
            height * (1 - 2 * marginFraction) / spanY));

        // Offset of the region's center from the screen center, in world units.
        var (du, dv) = FromView((left + width / 2 - Width_ / 2) / Scale_, -(top + height / 2 - Height_ / 2) / Scale_);
        CenterX = cx - du;
        CenterY = cy - dv;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Center and height of the new-drawing frame, as used by
    /// <see cref="ShowNewDrawing"/>.</summary>
    public const double NewDrawingCenterX = 309.0;
    public const double NewDrawingCenterY = 148.5;
    public const double NewDrawingHeight = 222.0;

    /// <summary>
    /// The home of an empty drawing: centered on the new-drawing frame and filling its height.
    /// </summary>
    public void ShowNewDrawing()
    {
        CenterX = NewDrawingCenterX;
        CenterY = NewDrawingCenterY;
        // The frame height fills the full view height, with no margin.
        Scale_ = ClampScale(Height_ / NewDrawingHeight);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Fits the box into the given screen region (not the whole view). An empty box or an
    /// empty region falls back to plain zoom extents.
    /// </summary>
    public void ZoomToBoxIn(BoundingBox3d box, double left, double top, double width, double height,
        double marginFraction = 0.02)
    {
        if (box.IsEmpty || width <= 0 || height <= 0)
        {
            ZoomToBox(box, marginFraction);
            return;
        }

        var (spanX, spanY) = FittedSpan(box);
        Fit((box.Min.X + box.Max.X) / 2, (box.Min.Y + box.Max.Y) / 2, spanX, spanY,
            left, top, width, height, marginFraction);
    }

    /// <summary>An independent copy of the view (size, center, scale, twist and limit),
    /// for previews.</summary>
    public Viewport Clone() => new()
    {
        Width_ = Width_,
        Height_ = Height_,
        CenterX = CenterX,
        CenterY = CenterY,
        Scale_ = Scale_,
        Twist_ = Twist_,
        CosTwist_ = CosTwist_,
        SinTwist_ = SinTwist_,
        ZoomInLimit_ = ZoomInLimit_,
    };

    /// <summary>Captures center and zoom for Restore; size is not captured.</summary>
    public (double X, double Y, double Scale) Snapshot() => (CenterX, CenterY, Scale_);

    public void Restore((double X, double Y, double Scale) state)
    {
        (CenterX, CenterY, Scale_) = (state.X, state.Y, ClampScale(state.Scale));
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
