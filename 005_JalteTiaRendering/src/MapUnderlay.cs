/*
 * Turns map-tile display settings into color math and screen geometry. Adjustment maps the 0–100
 * contrast, brightness and fade settings to one scale and a per-channel offset that fades toward
 * the background. ColorMatrix packs that into a 20-value, 4×5 row-major matrix, adding opacity and
 * optional gray. ToScreen projects tile vertices and culls off-screen tiles, and Indices builds
 * the triangle list for a grid of cells.
 */
using SkiaSharp;
using JalteTia.Core.Geometry;

namespace JalteTia.Rendering;

/// <summary>
/// Presentation state for one geographic tile mesh drawn under the drawing.
/// </summary>
public sealed class MapUnderlay
{
    public required IReadOnlyList<MapTileDraw> Tiles { get; init; }
    public int Brightness { get; init; } = 50;
    public int Contrast { get; init; } = 50;
    public int Fade { get; init; }
    public int Opacity { get; init; } = 100;
    /// <summary>Desaturate using the Rec. 601 luma coefficients.</summary>
    public bool Monochrome { get; init; }

    /// <summary>
    /// With all settings at their defaults (50, 50, 0) the result is scale 1 and offsets 0, which
    /// is the identity. Fade 100 gives scale 0 and offsets equal to the background, so the tile
    /// becomes background-colored. Contrast 100 gives scale 2 and offset -0.5, stretching values
    /// around mid-gray.
    /// </summary>
    public (float Scale, float BlackX, float BlackY, float BlackZ) Adjustment(SKColor background)
    {
        float contrast = Math.Clamp(Contrast, 0, 100) / 50f;
        float brightness = (Math.Clamp(Brightness, 0, 100) - 50) / 50f;
        float fade = Math.Clamp(Fade, 0, 100) / 100f;
        float scale = contrast * (1 - fade);
        static float mix(byte channel, float c, float b, float f) =>
            (0.5f - .5f * c + b) * (1 - f) + channel / 255f * f;
        return (scale,
            mix(background.Red, contrast, brightness, fade),
            mix(background.Green, contrast, brightness, fade),
            mix(background.Blue, contrast, brightness, fade));
    }

    /// <summary>
    /// Color-matrix form of <c>Adjustment</c>, with opacity and the given
    /// alpha multiplied into the alpha column and monochrome applied in the
    /// same matrix.
    /// </summary>
    public float[] ColorMatrix(SKColor background, float alpha)
    {
        var (scale, blackX, blackY, blackZ) = Adjustment(background);
        // The setting and the caller's alpha multiply together.
        float opacity = Math.Clamp(Opacity, 0, 100) / 100f * alpha;
        if (Monochrome)
        {
            // Every color row uses the same weighted sum, so the output is gray.
            const float r = 0.299f, g = 0.587f, b = 0.114f;  // Rec. 601
            return
            [
                r * scale, g * scale, b * scale, 0, blackX,
                r * scale, g * scale, b * scale, 0, blackY,
                r * scale, g * scale, b * scale, 0, blackZ,
                0, 0, 0, opacity, 0,
            ];
        }
        return
        [
            scale, 0, 0, 0, blackX,
            0, scale, 0, 0, blackY,
            0, 0, scale, 0, blackZ,
            0, 0, 0, opacity, 0,
        ];
    }

    /// <returns><c>true</c> when every vertex is finite and the tile's screen bounds overlap the viewport.</returns>
    public static bool ToScreen(Viewport vp, MapTileDraw tile, Span<SKPoint> screen)
    {
        // The screen span must hold at least as many points as the tile has positions. After a
        // false return it may be only partly written.
        double minX = double.PositiveInfinity;
        double minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity;
        double maxY = double.NegativeInfinity;
        for (int i = 0; i < tile.Positions.Length; i++)
        {
            Vector3d point = tile.Positions[i];
            if (!double.IsFinite(point.X) || !double.IsFinite(point.Y))
                return false;
            (double x, double y) = vp.WorldToScreen(point.X, point.Y);
            screen[i] = new((float)x, (float)y);
            minX = Math.Min(minX, x);
            minY = Math.Min(minY, y);
            maxX = Math.Max(maxX, x);
            maxY = Math.Max(maxY, y);
        }
        // The test is inclusive, so bounds that only touch the viewport edge still count as
        // visible.
        return maxX >= 0 && maxY >= 0 && minX <= vp.Width && minY <= vp.Height;
    }

    /// <summary>
    /// Vertices form a (cells+1)-square grid in row-major order, and each cell becomes triangles
    /// a-b-c and a-c-d. For cells = 1 the result is 0,1,3,0,3,2. The vertex count must fit a
    /// ushort, so cells can be at most 255.
    /// </summary>
    public static ushort[] Indices(int cells)
    {
        var indices = new ushort[cells * cells * 6];
        int n = 0;
        for (int row = 0; row < cells; row++)
        {
            for (int column = 0; column < cells; column++)
            {
                ushort a = (ushort)(row * (cells + 1) + column);
                ushort b = (ushort)(a + 1);
                ushort d = (ushort)(a + cells + 1);
                ushort c = (ushort)(d + 1);
                indices[n++] = a;
                indices[n++] = b;
                indices[n++] = c;
                indices[n++] = a;
                indices[n++] = c;
                indices[n++] = d;
            }
        }
        return indices;
    }
}
