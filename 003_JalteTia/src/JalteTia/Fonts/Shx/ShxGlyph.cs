namespace JalteTia.Fonts.Shx;

/// <summary>
/// A decoded shape: one or more polyline strokes in glyph space plus the pen advance applied after
/// it is drawn.
/// </summary>
public sealed class ShxGlyph
{
    public ShxGlyph(IReadOnlyList<ShxPoint[]> strokes, ShxPoint advance)
    {
        Strokes = strokes;
        Advance = advance;

        // Infinite seeds let the first point set all bounds; with no points min stays above max.
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
        foreach (var stroke in strokes)
        {
            foreach (var point in stroke)
            {
                minX = Math.Min(minX, point.X);
                minY = Math.Min(minY, point.Y);
                maxX = Math.Max(maxX, point.X);
                maxY = Math.Max(maxY, point.Y);
            }
        }

        // False when there are no strokes or only empty strokes; the ink bounds are then default
        // zero points.
        HasInk = minX <= maxX;
        InkMin = HasInk ? new ShxPoint(minX, minY) : default;
        InkMax = HasInk ? new ShxPoint(maxX, maxY) : default;
    }

    public IReadOnlyList<ShxPoint[]> Strokes { get; }

    /// <summary>Pen advance after the glyph, in glyph units.</summary>
    public ShxPoint Advance { get; }

    public bool HasInk { get; }
    public ShxPoint InkMin { get; }
    public ShxPoint InkMax { get; }
}
