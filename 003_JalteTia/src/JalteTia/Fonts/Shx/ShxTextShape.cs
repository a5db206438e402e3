/*
 * Holds the immutable result of ShxTextLayout.Layout: sheared, scaled strokes, the pen advance,
 * the justification width and the ink bounding box.
 */
namespace JalteTia.Fonts.Shx;
using System.Collections.Generic;
public sealed class ShxTextShape {
    readonly IReadOnlyList<ShxPoint[]> strokes;
    readonly double advance, justificationWidth;
    readonly bool hasInk;
    readonly ShxPoint inkMin, inkMax;
    /// <summary>
    /// inkMin and inkMax carry meaning only when hasInk is true; otherwise they are default points.
    /// </summary>
    internal ShxTextShape(IReadOnlyList<ShxPoint[]> strokes, double advance, double justificationWidth, bool hasInk, ShxPoint inkMin, ShxPoint inkMax) {
        this.strokes = strokes;
        this.advance = advance;
        this.justificationWidth = justificationWidth;
        this.hasInk = hasInk;
        this.inkMin = inkMin;
        this.inkMax = inkMax;
    }
    public IReadOnlyList<ShxPoint[]> Strokes => strokes;
    public double Advance => advance;
    public double JustificationWidth => justificationWidth;
    public bool HasInk => hasInk;
    public ShxPoint InkMin => inkMin;
    public ShxPoint InkMax => inkMax;
}
