/*
 * Draws a ruler strip with a baseline, ticks, a fixed tab marker at the left and a diamond handle
 * near the right edge, and turns drags on that handle into width events. Pressing inside the
 * handle zone captures the pointer and sets m_dragging. Each move while dragging raises
 * WidthDragged with a proposed width. Release clears the flag, releases capture and raises
 * WidthCommitted. The ruler never sets its own width; it only reports values.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace JalteTia.App.Controls;

/// <summary>
/// Horizontal MTEXT input ruler: tick marks, a left tab marker and a drag-to-width
/// right handle. Colours come from theme resources so it follows the app theme.
/// </summary>
public sealed class TextRuler : Control
{
    private bool m_dragging;
    /// <summary>
    /// Render clamps this spacing to at least 6, whatever is assigned through TickSpacing.
    /// </summary>
    private double m_tickSpacity = 10;

    public TextRuler()
    {
        Height = 16;
        Cursor = new Cursor(StandardCursorType.Arrow);
    }

    public double TickSpacing { get => m_tickSpacity; set => m_tickSpacity = value; }

    public event Action<double>? WidthDragged;
    public event Action? WidthCommitted;

    /// <summary>
    /// Matches the diamond centre drawn at Bounds.Width - 6 in Render, with a tolerance of 7 units
    /// either side; for width 200 the zone is x 187 to 201.
    /// </summary>
    private bool HandleAt(Point p) => Math.Abs(p.X - (Bounds.Width - 6)) <= 7;

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        Point p = e.GetPosition(this);
        Cursor = new Cursor(m_dragging || HandleAt(p) ? StandardCursorType.SizeWestEast
                                                      : StandardCursorType.Arrow);
        // Adding 6 gives the width that would put the handle centre under the pointer, with a
        // floor of 24: pointer x 100 gives 106, pointer x 10 gives 24.
        if (m_dragging) WidthDragged?.Invoke(Math.Max(24, p.X + 6));
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!HandleAt(e.GetPosition(this))) return;
        m_dragging = true;
        // Capture keeps move and release events coming when the pointer leaves the control, so the
        // drag can end and WidthCommitted can fire.
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (!m_dragging) return;
        m_dragging = false;
        e.Pointer.Capture(null);
        WidthCommitted?.Invoke();
        e.Handled = true;
    }

    public override void Render(DrawingContext context)
    {
        double w = Bounds.Width, h = Bounds.Height;
        context.FillRectangle(Brush("MtextInletFill"), new Rect(0, 0, w, h));
        var edge = new Pen(Brush("MtextInletEdgeBrush"), 1);
        context.DrawLine(edge, new Point(14, h - 3.5), new Point(w - 12, h - 3.5));

        // The floor keeps the loop finite when TickSpacing is zero or negative.
        double spacing = Math.Max(6, TickSpacing);
        int tick = 0;
        for (double x = 14; x < w - 12; x += spacing, tick++)
        {
            // Counting from the first tick at x=14, every fourth tick is 6 units long and the rest
            // are 3.
            int len = tick % 4 == 0 ? 6 : 3;
            // Rounding and adding 0.5 centres each 1-unit line on a pixel column.
            context.DrawLine(edge, new Point(Math.Round(x) + 0.5, h - 3.5 - len),
                                   new Point(Math.Round(x) + 0.5, h - 3.5));
        }

        var tabPen = new Pen(Brush("MtextInletTabBrush"), 1);
        context.DrawLine(tabPen, new Point(4.5, 4), new Point(4.5, h - 4));
        context.DrawLine(tabPen, new Point(4.5, h - 4.5), new Point(10, h - 4.5));

        double hx = w - 6, hy = h / 2;
        var diamond = new StreamGeometry();
        using (StreamGeometryContext gc = diamond.Open())
        {
            gc.BeginFigure(new Point(hx, hy - 4), true);
            gc.LineTo(new Point(hx + 4, hy));
            gc.LineTo(new Point(hx, hy + 4));
            gc.LineTo(new Point(hx - 4, hy));
            gc.EndFigure(true);
        }
        context.DrawGeometry(Brush("MtextInletTabBrush"), null, diamond);
    }

    private IBrush Brush(string key) =>
        this.TryFindResource(key, ActualThemeVariant, out object? r) && r is IBrush b ? b : Brushes.Transparent;
}
