using SkiaSharp;

namespace JalteTia.Assistant.Engineering;

/// <summary>One primitive to draw into a document region: X and Y are the region's left and top, W and H its
/// width and height.</summary>
public sealed record DocDraw(
    DocDrawKind Kind,
    float X,
    float Y,
    float W,
    float H)
{
    /// <summary>The characters a Text draw fits into its region.</summary>
    public string Text { get; init; } = string.Empty;

    /// <summary>True to bold the text.</summary>
    public bool Bold { get; init; }

    /// <summary>True to slant the text.</summary>
    public bool Italic { get; init; }

    /// <summary>Point size, for paragraphs. Defaults 11.</summary>
    public float Size { get; init; } = 11;

    /// <summary>The paragraph text drawn in the region.</summary>
    public string? Paragraph { get; init; }

    /// <summary>Ink gray level.</summary>
    public byte Gray { get; init; }

    /// <summary>Stroke the outline dashed.</summary>
    public bool Dashed { get; init; }

    /// <summary>The outline's stroke width. Defaults 0.5.</summary>
    public float Stroke { get; init; } = 0.5f;

    /// <summary>A font family; null for the renderer default.</summary>
    public string? Font { get; init; }

    /// <summary>A draw's own ink colour; null takes the renderer's.</summary>
    public SKColor? Color { get; init; }

    /// <summary>The embedded image bytes.</summary>
    public byte[]? Image { get; init; }

    /// <summary>The kept rectangle in the Image's source pixels.</summary>
    public SKRect Crop { get; init; }

    /// <summary>Draws the region's vector content onto the canvas.</summary>
    public Action<SKCanvas, SKRect>? Vector { get; init; }

    /// <summary>Draw Text as dim body text.</summary>
    public bool Body { get; init; }
}

/// <summary>A searchable piece of a rendered document: its paragraph text and its pixel bounds in the rendered
/// page.</summary>
/// <param name="Paragraph">The paragraph's text.</param>
/// <param name="Rect">The pixel bounds on the rendered page.</param>
public sealed record DocHit(string Paragraph, SKRect Rect);
