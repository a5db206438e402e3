/*
 * Draws a ring for each depression at its on-screen position over the 3D view and lets the pointer
 * hover over or pick one. PositionOf shifts a pit's bottom point by Origin and scales its height
 * by Exaggeration. It then passes that point to the caller-supplied Project function. Nearest uses
 * this for hit testing, hover and presses, and Render uses it again to draw. Assigning Pits clears
 * both the selection and the hover. Choose sets Selected, redraws, then raises Chosen.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Rendering;
using JalteTia.Core.Terrain;
using JalteTia.Rendering.Gpu.Terrain3D;

namespace JalteTia.App.Controls.Terrain3D;

/// <summary>Markers over a water analysis's depressions, drawn above the
/// GL surface through the grid-world → local → pixel path.</summary>
public sealed class WaterMarkers : Control, ICustomHitTest
{
    /// <summary>
    /// Marker ring radius in pixels. Hovered or selected markers grow to 8.5.
    /// </summary>
    const double Desired = 7;

    public Func<Vec3, (double X, double Y)?>? Project { get; set; }
    public (double X, double Y, double MinimumZ) Origin { get; set; }
    public double Exaggeration { get; set; } = 1;

    IReadOnlyList<Depression> pits = Array.Empty<Depression>();

    public IReadOnlyList<Depression> Pits
    {
        get => pits;
        set
        {
            pits = value;
            Selected = null;
            hovered = null;
            InvalidateVisual();
        }
    }

    public Depression? Selected { get; private set; }
    public event Action<Depression>? Chosen;

    /// <summary>Where a pit's centre falls in control pixels, or
    /// <c>null</c> when it cannot be projected or lies outside the control.</summary>
    public Point? PositionOf(Depression pit)
    {
        (double X, double Y)? p = Project?.Invoke(new Vec3(
            pit.X - Origin.X,
            pit.Y - Origin.Y,
            (pit.BottomZ - Origin.MinimumZ) * Exaggeration));
        // When there is no projector, no projection, or the point falls outside the control, the
        // pit is skipped. Off-screen pits are therefore neither drawn nor hit.
        if (p is not { } q || q.X < 0 || q.Y < 0 || q.X > Bounds.Width || q.Y > Bounds.Height)
            return null;
        return new Point(q.X, q.Y);
    }

    Depression? Nearest(Point p)
    {
        Depression? best = null;
        // This is a squared distance, so 100 means the pointer must be within 10 pixels. Because
        // only d > bestD is rejected, a later pit at an equal distance wins the tie.
        double bestD = 100;
        foreach (Depression pit in pits)
        {
            Point? pos = PositionOf(pit);
            if (pos is not { } q)
                continue;
            double d = ((q.X - p.X) * (q.X - p.X)) + ((q.Y - p.Y) * (q.Y - p.Y));
            if (d > bestD)
                continue;
            bestD = d;
            best = pit;
        }
        return best;
    }

    /// <summary>
    /// Points away from every marker report no hit, so they fall through to whatever lies beneath.
    /// </summary>
    bool ICustomHitTest.HitTest(Point point) => IsVisible && Nearest(point) is not null;

    public void Choose(Depression pit)
    {
        Selected = pit;
        InvalidateVisual();
        Chosen?.Invoke(pit);
    }

    Depression? hovered;

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        Depression? d = Nearest(e.GetPosition(this));
        // Only redraws when the hovered pit changes, not on every pointer move.
        if (d == hovered)
            return;
        hovered = d;
        InvalidateVisual();
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        hovered = null;
        InvalidateVisual();
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        Depression? d = Nearest(e.GetPosition(this));
        if (d is null)
            return;
        Choose(d);
        // The event is marked handled only when a pit was hit. Presses elsewhere stay unhandled.
        e.Handled = true;
    }

    /// <summary>
    /// Uses the themed resource only if it exists and is a brush. Otherwise the given fallback is
    /// used.
    /// </summary>
    IBrush Themed(string key, IBrush fallback) =>
        this.TryFindResource(key, ActualThemeVariant, out object? value)
            && value is IBrush brush
                ? brush
                : fallback;

    public override void Render(DrawingContext context)
    {
        IBrush fill = Themed(Tokens3D.Accent, Brushes.DodgerBlue);
        IBrush rim = Themed(Tokens3D.Ink, Brushes.Black);
        IBrush ink = Themed(Tokens3D.Panel, Brushes.White);

        foreach (Depression pit in pits)
        {
            Point? pos = PositionOf(pit);
            if (pos is not { } p)
                continue;
            bool emphasised = pit == hovered || pit == Selected;
            double radius = emphasised ? Desired + 1.5 : Desired;
            using (context.PushOpacity(emphasised ? 1 : 0.85))
            {
                context.DrawEllipse(rim, new Pen(fill, emphasised ? 2.4 : 1.6), p, radius, radius);
                context.DrawEllipse(fill, null, p, 2.2, 2.2);
            }
            if (pit == Selected)
            {
                var label = new FormattedText(
                    pit.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight, Typeface.Default, 11, ink);
                // The label box starts 2 px past the ring and is padded 3 px on each side and 1 px
                // vertically, centred on the marker. For example, a selected marker with radius
                // 8.5 at x = 100 puts the box at 110.5 and the text at 113.5.
                context.DrawRectangle(rim, null, new Rect(p.X + radius + 2, p.Y - (label.Height / 2) - 1, label.Width + 6, label.Height + 2), 3, 3);
                context.DrawText(label, new Point(p.X + radius + 5, p.Y - (label.Height / 2)));
            }
        }
    }
}
