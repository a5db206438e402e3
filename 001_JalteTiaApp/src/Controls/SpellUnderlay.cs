/*
 * Draws a zigzag underline along the bottom of each rectangle in Ranges, using a theme brush
 * looked up on every render, or a transparent one if the key is missing.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace JalteTia.App.Controls;

/// <summary>Wavy underlines drawn along the bottom edge of the given ranges.</summary>
public sealed class SpellUnderlay : Control
{
    private IReadOnlyList<Rect> m_ranges = System.Array.Empty<Rect>();

    /// <summary>
    /// Pointer input passes through to whatever lies beneath.
    /// </summary>
    public SpellUnderlay() { IsHitTestVisible = false; }

    public IReadOnlyList<Rect> Ranges
    {
        get => m_ranges;
        // Only assigning a new list triggers a redraw.
        set { m_ranges = value; InvalidateVisual(); }
    }

    public override void Render(DrawingContext context)
    {
        if (m_ranges.Count == 0) return;
        IBrush b = this.TryFindResource("MtextSpellBrush", ActualThemeVariant, out object? r) && r is IBrush br
            ? br : Brushes.Transparent;
        var pen = new Pen(b, 1);
        foreach (Rect r2 in m_ranges)
        {
            var g = new StreamGeometry();
            double y = r2.Bottom - 1.5;
            using (StreamGeometryContext gc = g.Open())
            {
                gc.BeginFigure(new Point(r2.Left, y), false);
                bool up = true;
                // Vertices alternate every 2 units between peak and baseline; a range from x=10 to
                // 15 yields (10,y), (12,y-1.5), (14,y), stopping short of Right.
                for (double x = r2.Left + 2; x <= r2.Right; x += 2, up = !up)
                    gc.LineTo(new Point(x, up ? y - 1.5 : y));
                gc.EndFigure(false);
            }
            context.DrawGeometry(null, pen, g);
        }
    }
}
