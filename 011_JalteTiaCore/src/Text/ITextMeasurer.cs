using JalteTia.Core.Model;

namespace JalteTia.Core.Text;

/// <summary>Measures label text; the host supplies an implementation over its own font
/// rendering.</summary>
public interface ITextMeasurer
{
    /// <summary>Width of <paramref name="text"/> set at cap height <paramref name="height"/>
    /// through <paramref name="style"/>, with the style's width factor applied.</summary>
    double MeasureWidth(string text, TextStyle style, double height, double widthFactor);

    /// <summary>Descent depth below the baseline as a multiple of cap height (0 — none).</summary>
    double DescentRatio(TextStyle style);

    /// <summary>Tight ink extent of <paramref name="text"/> at a (0,0) baseline, after the
    /// oblique shear. null when the host cannot measure; callers then fall back to the
    /// advance box.</summary>
    System.Nullable<TextInkBounds> MeasureInk(string text, TextStyle style,
        double height, double widthFactor, double obliqueAngle) => null;

    /// <summary>Ink points of <paramref name="text"/> at a (0,0) baseline; null when the host
    /// cannot supply them.</summary>
    System.Collections.Generic.IReadOnlyList<(double, double)> MeasureInkPoints(string text, TextStyle style,
        double height, double widthFactor, double obliqueAngle) => null;

    /// <summary>Measured glyph ink as exact (MinX,MinY,MaxX,MaxY). Default delegates to
    /// <see cref="MeasureInk"/> with no oblique angle.</summary>
    System.Nullable<TextInkBounds> MeasureGlyphBounds(string text, TextStyle style,
        double height, double widthFactor) => MeasureInk(text, style, height, widthFactor, 0);

    /// <summary>Characters the font of <paramref name="style"/> cannot draw; null when
    /// unknown.</summary>
    System.Collections.Generic.IReadOnlyList<string> MissingGlyphs(string text, TextStyle style)
        => null;

    /// <summary>The font family the host actually uses for this style; null when unknown.</summary>
    string EffectiveFont(TextStyle style) => null;
}

/// <summary>Tight glyph bounds at a measurement seam — exact, without padding.</summary>
public readonly record struct TextInkBounds(double MinX, double MinY, double MaxX, double MaxY);

/// <summary>Options for transforming text: the measurer to use and whether text is
/// mirrored.</summary>
public sealed record TextTransformOptions(
    ITextMeasurer? Measurer,
    bool MirrorText);

/// <summary>Zero-dependency fallback measurer: width is character count × height × an average
/// character width ratio (0.8 by default) × width factor.</summary>
public sealed class ApproximateTextMeasurer : ITextMeasurer
{
    /// <summary>
    /// Shared instance using the default ratio of 0.8. For another ratio, create a new instance
    /// with an init value.
    /// </summary>
    public static readonly ApproximateTextMeasurer Instance = new();

    /// <summary>
    /// Multiplier on height for each character. Every character counts the same, so narrow and wide
    /// glyphs give equal widths.
    /// </summary>
    public double AverageCharWidthRatio { get; init; } = 0.8;

    /// <summary>
    /// Example: "12" at height 2.6 with factor 1 gives 2 × 2.6 × 0.8 × 1 = 4.16. The style is
    /// ignored, and a null text throws.
    /// </summary>
    public double MeasureWidth(string text, TextStyle style, double height, double widthFactor)
        => text.Length * height * AverageCharWidthRatio * widthFactor;

    /// <summary>
    /// Evaluates to (2 − 1.333…) / 2 = 1/3 of cap height, whatever the style.
    /// </summary>
    public double DescentRatio(TextStyle style) => (2.0 - 4 / 3.0) / 2.0;
}
