/*
 * Interprets an SHX shape byte program into polyline strokes for one glyph. Compile creates one
 * compiler per glyph and runs the bytes through Run and Step. Step decodes one command at a time
 * and moves shared pen state: position, scale, pen-up flag and a stack of saved positions. Drawing
 * goes through LineTo, which extends the open stroke only while the pen is down, while MoveTo and
 * pen-up close the stroke through Flush. Subshape commands recurse into other shapes of the same
 * font, and the final pen position becomes the glyph's advance.
 */
namespace ShxGlyphCompiling;
using System;
using System.Collections.Generic;
using JalteTia.Fonts.Shx;
sealed class GlyphCompiler {
    internal const int MaxDepth = 8;
    /// <summary>
    /// Subshapes nested this deep are parsed but not drawn, which bounds recursion through shapes
    /// that reference each other.
    /// </summary>
    const int MaxSubshapeDepth = 8;
    /// <summary>
    /// Sixteen directions indexed by a vector byte's low nibble, stepping counterclockwise from +X:
    /// index 4 is straight up, 8 is -X, 12 is straight down, and odd indices are the half-slope
    /// directions.
    /// </summary>
    private static readonly (double, double)[] Vectors = {(1, 0), (1, .5), (1, 1), (.5, 1), (0, 1), (-.5, 1), (-1, 1), (-1, .5), (-1, 0), (-1, -.5), (-1, -1), (-.5, -1), (0, -1), (.5, -1), (1, -1), (1, -.5)};
    readonly ShxFont font;
    /// <summary>
    /// Finished strokes; current holds the open polyline, whose first point is where the pen stood
    /// when drawing began.
    /// </summary>
    readonly List<ShxPoint[]> strokes = new();
    readonly List<ShxPoint> current = new();
    /// <summary>
    /// Saved pen positions for the push (5) and pop (6) commands.
    /// </summary>
    readonly Stack<(double X, double Y)> positions = new();
    double penX;
    double penY;
    /// <summary>
    /// Multiplies every length; codes 3 and 4 change it, and scaled subshapes set it for their own
    /// run.
    /// </summary>
    double scale = 1;
    bool penDown = true;
    GlyphCompiler(ShxFont shxFont) =>font = shxFont;
    /// <summary>
    /// The closing Flush keeps a stroke that is still open at the end of the program, and the final
    /// pen position is passed on as the glyph advance.
    /// </summary>
    public static ShxGlyph Compile(ShxFont shxFont, ReadOnlySpan<byte> spec) {
        GlyphCompiler compiler = new(shxFont);
        compiler.Run(spec, 0);
        compiler.Flush();
        return new(compiler.strokes.ToArray(), new(compiler.penX, compiler.penY));
    }
    /// <summary>
    /// Executes commands until the bytes run out or an end command (0) appears; inside a subshape,
    /// an end stops only that subshape.
    /// </summary>
    void Run(ReadOnlySpan<byte> bytes, int depth) {
        int pos = 0;
        while(pos < bytes.Length)if(!Step(bytes, ref pos, true, depth))return;
    }
    /// <summary>
    /// Decodes one command at pos and moves pos past its operands. With execute false the operands
    /// are still consumed but nothing is drawn, which lets code 14 skip exactly one command.
    /// Returns false only for the end command.
    /// </summary>
    bool Step(ReadOnlySpan<byte> bytes, ref int pos, bool execute, int depth) {
        byte code = bytes[pos++];
        // A non-zero high nibble marks a vector, with the length in the high nibble and the
        // direction in the low one. Example: 0x34 moves 3 × scale straight up.
        int length = code >> 4;
        if(length != 0) {
            if(execute) {
                var vector = Vectors[code & 15];
                LineTo(penX + vector.Item1 * length * scale, penY + vector.Item2 * length * scale);
            }
            return true;
        }
        switch(code) {
            // Code 15 is ignored and reads no operand.
            default: return true;
            case 0:
                return false;
            case 1:
                if(execute)penDown = true;
                break;
            case 2:
                if(execute) {
                    // Flushing before lifting the pen ends the polyline, so drawing after a later
                    // pen-down starts a new stroke.
                    Flush();
                    penDown = false;
                }
                break;
            case 3: {
                byte divisor = ReadByte(bytes, ref pos);
                // A zero divisor is ignored.
                if(execute && divisor != 0)scale /= divisor;
                break;
            }
            case 4: {
                byte factor = ReadByte(bytes, ref pos);
                if(execute)scale *= factor;
                break;
            }
            case 5:
                if(execute)positions.Push((penX, penY));
                break;
            case 6:
                // A pop on an empty stack does nothing; a successful pop starts a new stroke
                // because MoveTo flushes.
                if(execute && positions.Count > 0) {
                    (double savedX, double savedY) = positions.Pop();
                    double px = savedX;
                    double py = savedY;
                    MoveTo(px, py);
                }
                break;
            case 7:
                // Subshape reads its operands even when not executing, so skipping it keeps the
                // stream aligned.
                Subshape(bytes, ref pos, execute, depth);
                break;
            case 8: {
                // The offsets are signed bytes, so each axis moves -128..127 units times scale.
                var dx = (sbyte)ReadByte(bytes, ref pos);
                var dy = (sbyte)ReadByte(bytes, ref pos);
                if(execute)LineBy(dx, dy);
                break;
            }
            case 9:
                // Pairs repeat until a (0,0) pair or until fewer than two bytes remain.
                while(pos + 1 < bytes.Length) {
                    var dx = (sbyte)ReadByte(bytes, ref pos);
                    var dy = (sbyte)ReadByte(bytes, ref pos);
                    if(dx == 0 && dy == 0)break;
                    if(execute)LineBy(dx, dy);
                }
                break;
            case 10: {
                byte radius = ReadByte(bytes, ref pos);
                var octants = (sbyte)ReadByte(bytes, ref pos);
                if(execute)OctantArc(radius, octants);
                break;
            }
            case 11: {
                byte startOffset = ReadByte(bytes, ref pos);
                byte endOffset = ReadByte(bytes, ref pos);
                // The radius is two bytes, high byte first.
                int radius = (ReadByte(bytes, ref pos) << 8) | ReadByte(bytes, ref pos);
                var octants = (sbyte)ReadByte(bytes, ref pos);
                if(execute)FractionalArc(startOffset, endOffset, radius, octants);
                break;
            }
            case 12: {
                var dx = (sbyte)ReadByte(bytes, ref pos);
                var dy = (sbyte)ReadByte(bytes, ref pos);
                var bulge = (sbyte)ReadByte(bytes, ref pos);
                if(execute)BulgeTo(dx, dy, bulge);
                break;
            }
            case 13:
                while(pos + 1 < bytes.Length) {
                    var dx = (sbyte)ReadByte(bytes, ref pos);
                    var dy = (sbyte)ReadByte(bytes, ref pos);
                    if(dx == 0 && dy == 0)break;
                    // A bulge byte follows only the pairs that are not the terminator; the (0,0)
                    // terminator has none.
                    var bulge = (sbyte)ReadByte(bytes, ref pos);
                    if(execute)BulgeTo(dx, dy, bulge);
                }
                break;
            case 14:
                // Skips the next command by decoding it with execute off; at the end of the bytes
                // there is nothing to skip.
                if(pos < bytes.Length)Step(bytes, ref pos, false, depth);
                break;
        }
        return true;
    }
    /// <summary>
    /// Reading past the end gives 0 instead of throwing, so a truncated command acts as if padded
    /// with zeros.
    /// </summary>
    static byte ReadByte(ReadOnlySpan<byte> bytes, ref int pos) => pos < bytes.Length ? bytes[pos++] : (byte)0;
    /// <summary>
    /// Reads the shape number in the font kind's format. Unifont uses two bytes, high first.
    /// BigFont uses one byte, or, when that byte is 0, a two-byte number followed by x offset, y
    /// offset, width and height bytes. Other kinds use one byte. All operands are read before the
    /// execute and depth checks.
    /// </summary>
    void Subshape(ReadOnlySpan<byte> bytes, ref int pos, bool execute, int depth) {
        double offsetX = 0, offsetY = 0, width = 0, height = 0;
        bool scaled = false;
        int shapeNumber;
        switch(font.Kind) {
            case ShxFontKind.Unifont:
                shapeNumber = (ReadByte(bytes, ref pos) << 8) | ReadByte(bytes, ref pos);
                break;
            case ShxFontKind.BigFont: {
                int first = ReadByte(bytes, ref pos);
                if(first == 0) {
                    scaled = true;
                    shapeNumber = (ReadByte(bytes, ref pos) << 8) | ReadByte(bytes, ref pos);
                    offsetX = ReadByte(bytes, ref pos);
                    offsetY = ReadByte(bytes, ref pos);
                    width = ReadByte(bytes, ref pos);
                    height = ReadByte(bytes, ref pos);
                } else
                    shapeNumber = first;
                break;
            }
            default:
                shapeNumber = ReadByte(bytes, ref pos);
                break;
        }
        if(!execute || depth >= MaxSubshapeDepth)return;
        var shape = font.GetShapeBytes(shapeNumber);
        if(shape.IsEmpty)return;
        // A plain subshape runs in the caller's pen state, so any scale or pen changes it makes
        // persist after it returns.
        if(!scaled) {
            Run(shape, depth + 1);
            return;
        }
        // A scaled BigFont subshape is drawn at the offset, with its height mapped onto the font's
        // Above. Afterwards the scale is restored and the pen moves to origin plus width on the
        // original baseline. Example: Above 8, height 4 and scale 1 draw the subshape at scale
        // 0.5.
        double savedScale = scale;
        double originX = penX;
        double originY = penY;
        int above = font.Above > 0 ? font.Above : 1;
        MoveTo(originX + offsetX * savedScale, originY + offsetY * savedScale);
        scale = savedScale * height / above;
        Run(shape, depth + 1);
        Flush();
        scale = savedScale;
        MoveTo(originX + width * savedScale, originY);
    }
    void LineBy(int dx, int dy) =>LineTo(penX + dx * scale, penY + dy * scale);
    void LineTo(double x, double y) {
        if(penDown) {
            // The first drawn segment seeds the stroke with the pen's starting point.
            if(current.Count == 0)current.Add(new(penX, penY));
            current.Add(new(x, y));
        }
        penX = x;
        penY = y;
    }
    void MoveTo(double x, double y) {
        Flush();
        penX = x;
        penY = y;
    }
    void Flush() {
        // A one-point stroke is doubled into a zero-length segment so it still appears as a dot.
        if(current.Count >= 2)strokes.Add(current.ToArray());else if(current.Count == 1)strokes.Add(new[] {current[0], current[0]});
        current.Clear();
    }
    /// <summary>
    /// In the spec byte, the sign bit selects clockwise, bits 4-6 give the start octant, and bits
    /// 0-2 give the octant count, where 0 means a full circle. Example: 0x12 sweeps 90°
    /// counterclockwise starting at 45°.
    /// </summary>
    void OctantArc(int radius, sbyte spec) {
        bool clockwise = spec < 0;
        int bits = spec & 0x7F;
        int startOctant = bits >> 4 & 7;
        int octantCount = bits & 7;
        if(octantCount == 0)octantCount = 8;
        double scaledRadius = radius * scale;
        int direction = clockwise ? -1 : 1;
        double startAngle = startOctant * Math.PI / 4;
        double sweep = direction * octantCount * Math.PI / 4;
        Arc(scaledRadius, startAngle, sweep);
    }
    /// <summary>
    /// Offsets are in 1/256 of an octant, and an end offset of 0 runs the last octant to its end.
    /// Example: start 128, end 0 and two octants give startFraction π/8, endAngle π/2 and sweep
    /// 3π/8. The arc begins 22.5° past the start octant in the sweep direction. A sweep of zero or
    /// less wraps by a full turn.
    /// </summary>
    void FractionalArc(int startOffset, int endOffset, int radius, sbyte spec) {
        bool clockwise = spec < 0;
        int bits = spec & 0x7F;
        int startOctant = bits >> 4 & 7;
        int octantCount = bits & 7;
        if(octantCount == 0)octantCount = 8;
        int direction = clockwise ? -1 : 1;
        double startFraction = startOffset * (Math.PI / 4) / 256;
        double endAngle = (octantCount - 1) * (Math.PI / 4) + (endOffset == 0 ? Math.PI / 4 : endOffset * (Math.PI / 4) / 256);
        double sweep = endAngle - startFraction;
        if(sweep <= 0)sweep += 2 * Math.PI;
        Arc(radius * scale, startOctant * (Math.PI / 4) + direction * startFraction, direction * sweep);
    }
    /// <summary>
    /// The center is placed so the current pen lies on the circle at startAngle. The arc is drawn
    /// as eight segments per octant of sweep, at least one, so a 90° arc gets 16 segments.
    /// </summary>
    void Arc(double radius, double startAngle, double sweep) {
        double centerX = penX - radius * Math.Cos(startAngle), centerY = penY - radius * Math.Sin(startAngle);
        int segments = Math.Max(1, (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 4) * 8));
        for(int step = 1; step <= segments; step++) {
            double angle = startAngle + sweep * step / segments;
            LineTo(centerX + radius * Math.Cos(angle), centerY + radius * Math.Sin(angle));
        }
    }
    /// <summary>
    /// The bulge is a signed byte scaled to about -1..1 and read as the tangent of a quarter of the
    /// sweep, so 127 draws a counterclockwise half circle and -127 a clockwise one. A bulge of 0
    /// draws a straight line.
    /// </summary>
    void BulgeTo(int dx, int dy, int bulge) {
        double endX = penX + dx * scale, endY = penY + dy * scale;
        if(bulge == 0) {
            LineTo(endX, endY);
            return;
        }
        double ratio = bulge / 127.0, sweep = 4 * Math.Atan(ratio);
        double chordX = endX - penX, chordY = endY - penY, chord = Math.Sqrt(chordX * chordX + chordY * chordY);
        // A zero-length chord with a non-zero bulge draws nothing and leaves the pen where it is.
        if(chord < 1e-12)return;
        double radius = chord / (2 * Math.Sin(Math.Abs(sweep) / 2)), midX = (penX + endX) / 2, midY = (penY + endY) / 2;
        double distance = radius * Math.Cos(Math.Abs(sweep) / 2), normalX = -chordY / chord, normalY = chordX / chord;
        // The center sits on the chord's left normal for positive sweeps and on the right for
        // negative ones, flipped when the sweep exceeds a half turn, which only bulge -128
        // reaches. Example: a chord of 2 with bulge 127 gives sweep π, radius 1 and distance 0, so
        // the center is the chord midpoint.
        int side = Math.Sign(sweep) * (Math.Abs(sweep) > Math.PI ? -1 : 1);
        double centerX = midX + normalX * distance * side, centerY = midY + normalY * distance * side;
        double startAngle = Math.Atan2(penY - centerY, penX - centerX);
        int segments = Math.Max(1, (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 4) * 8));
        for(int step = 1; step < segments; step++) {
            double angle = startAngle + sweep * step / segments;
            LineTo(centerX + radius * Math.Cos(angle), centerY + radius * Math.Sin(angle));
        }
        // The last point is the exact endpoint rather than a computed one, so rounding cannot
        // leave the pen off the target.
        LineTo(endX, endY);
    }
}
