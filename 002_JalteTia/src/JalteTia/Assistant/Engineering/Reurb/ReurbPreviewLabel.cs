/*
 * Describes a text label as a Width by Height box centred on Center and turned by Angle degrees.
 * Corners rotates the box's half-extents about Center, and Bounds encloses those corners in an
 * axis-aligned rectangle.
 */
using System;
using System.Linq;
using SkiaSharp;

namespace JalteTia.Assistant.Engineering.Reurb;

public sealed record ReurbPreviewLabel(
    string Kind,
    string Text,
    string Full,
    SKPoint Center,
    float Angle,
    float Width,
    float Height,
    SKColor Color,
    bool Bold,
    float Size)
{
    public const string Vertex = "vertice";
    public const string Measure = "medida";
    public const string Neighbor = "confrontante";
    public const string Around = "vizinho";

    public SKPoint[] Corners()
    {
        var radians = Angle * MathF.PI / 180;
        var cosine = MathF.Cos(radians);
        var sine = MathF.Sin(radians);
        var halfWidth = Width / 2f;
        var halfHeight = Height / 2f;

        // Corners go top-left, top-right, bottom-right, bottom-left of the unrotated box, so each
        // pair of neighbouring points traces one edge of the outline.
        return
        [
            Rotate(-halfWidth, -halfHeight),
            Rotate(halfWidth, -halfHeight),
            Rotate(halfWidth, halfHeight),
            Rotate(-halfWidth, halfHeight)
        ];

        SKPoint Rotate(float x, float y) => new(
            Center.X + x * cosine - y * sine,
            Center.Y + x * sine + y * cosine);
    }

    /// <summary>
    /// Example: Width 4, Height 2, Angle 90 at the origin gives corners (1,-2), (1,2), (-1,2) and
    /// (-1,-2), so the bounds span -1 to 1 in X and -2 to 2 in Y.
    /// </summary>
    public SKRect Bounds()
    {
        var corners = Corners();

        return new SKRect(
            corners.Min(point => point.X),
            corners.Min(point => point.Y),
            corners.Max(point => point.X),
            corners.Max(point => point.Y));
    }
}
