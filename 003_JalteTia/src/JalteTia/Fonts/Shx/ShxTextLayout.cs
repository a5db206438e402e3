/*
 * Turns a string into positioned polyline strokes by looking up each code point in a main SHX font
 * and an optional big font. Each glyph's strokes are scaled, stretched and slanted, and glyphs are
 * laid left to right. Layout drives the loop. Resolve picks a glyph by direct lookup, then a
 * fallback list, then a question mark as last resort, and TryResolve checks the main font before
 * the big font. The result bundles the strokes, total advance, justification width and ink bounds.
 */
namespace JalteTia.Fonts.Shx;
using System;
using System.Collections.Generic;
public static class ShxTextLayout {
    /// <summary>
    /// Alternative code points, tried in the listed order when a character has no glyph in either
    /// font; for example 160 is retried as 0x20 before Resolve falls back to '?'.
    /// </summary>
    static readonly Dictionary<int, int[]> Fallbacks = new() {[216] = new[] {8709, 8960, 0x81, 0xF8}, [8709] = new[] {216, 8960, 0x81}, [8960] = new[] {8709, 216, 0x81}, [176] = new[] {0x7F, 8728}, [177] = new[] {0x80}, [160] = new[] {0x20}};
    public static ShxTextShape Layout(string text, ShxFont main, ShxFont bigFont, double height, double widthFactor, double obliqueAngle) {
        List<ShxPoint[]> list = new();
        double shear = Math.Tan(obliqueAngle);
        double advance = 0, justification = 0;
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity, maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
        // A surrogate pair is read as one code point, and the extra ++i skips its low half; an
        // unpaired surrogate is used as its own value.
        for(int i = 0; i < text.Length; i++) {
            int codePoint = char.IsSurrogatePair(text, i) ? char.ConvertToUtf32(text, i) : text[i];
            if(codePoint > char.MaxValue)++i;
            var resolved = Resolve(codePoint, main, bigFont);
            ShxFont font = resolved.Item1;
            ShxGlyph glyph = resolved.Item2;
            // Characters that resolve to nothing are dropped and add no advance.
            if(font != null && glyph != null) {
                // Glyph units are scaled so the font's Above height equals the requested height,
                // and a non-positive Above counts as 1. Example: height 10 and Above 8 give scale
                // 1.25, and widthFactor 0.8 then gives scaleX 1.0.
                double scale = height / (font.Above > 0 ? font.Above : 1);
                double scaleX = scale * widthFactor;
                foreach(ShxPoint[] stroke in glyph.Strokes) {
                    var array = new ShxPoint[stroke.Length];
                    for(int k = 0; k < array.Length; ++k) {
                        var y = stroke[k].Y * scale;
                        // Shear is applied after scaling and grows with height, so baseline points
                        // (y 0) stay put while a point at y 10 with a 45° oblique angle moves
                        // right by 10.
                        double x = (advance + stroke[k].X * scaleX) + (y * shear);
                        array[k] = new(x, y);
                        minX = Math.Min(minX, x);
                        minY = Math.Min(minY, y);
                        maxX = Math.Max(maxX, x);
                        maxY = Math.Max(maxY, y);
                    }
                    list.Add(array);
                }
                // The justification width ends at the right edge of the last drawn glyph's ink, or
                // at its advance if it has no ink.
                justification = advance + (glyph.HasInk ? glyph.InkMax.X : glyph.Advance.X) * scaleX;
                advance += glyph.Advance.X * scaleX;
            }
        }
        // If no stroke point was seen, minX is still +infinity, so the flag is false and both ink
        // corners are left at default.
        var flag = minX <= maxX;
        return new(list, advance, justification, flag, flag ? new ShxPoint(minX, minY) : default, flag ? new ShxPoint(maxX, maxY) : default);
    }
    /// <summary>
    /// Tries the code point itself, then its fallbacks, then code point 63 ('?'); a (null, null)
    /// result makes Layout skip the character.
    /// </summary>
    static (ShxFont Font, ShxGlyph Glyph) Resolve(int codePoint, ShxFont main, ShxFont bigFont) {
        var hit = default((ShxFont Font, ShxGlyph Glyph));
        if(TryResolve(codePoint, main, bigFont, out hit))return hit;
        if(Fallbacks.TryGetValue(codePoint, out int[] wildcard))foreach(int ch in wildcard)if(TryResolve(ch, main, bigFont, out hit))return hit;
        if(TryResolve(63, main, bigFont, out hit))return hit;
        return default((ShxFont Font, ShxGlyph Glyph));
    }
    static bool TryResolve(int codePoint, ShxFont main, ShxFont bigFont, out (ShxFont Font, ShxGlyph Glyph) hit) {
        // The main font is searched first, and the big font only fills gaps. A shape number of
        // zero or less, or a null glyph, counts as absent.
        foreach(ShxFont shxFont in bigFont == null ? new ShxFont[] {main} : new[] {main, bigFont}) {
            int num = shxFont.ShapeNumberFor(codePoint);
            if(num <= 0)continue;
            ShxGlyph shape = shxFont.GetShape(num);
            if(shape == null)continue;
            hit = (shxFont, shape);
            return true;
        }
        hit = default((ShxFont Font, ShxGlyph Glyph));
        return false;
    }
}
