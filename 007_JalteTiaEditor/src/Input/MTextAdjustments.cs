using JalteTia.Core.Entities;
using JalteTia.Core.Model;

namespace JalteTia.Editor.Input;

/// <summary>
/// Optional MText modifiers that are applied to the entity before it is created. Every
/// property is nullable, so an empty object keeps the defaults.
/// </summary>
public sealed class MTextAdjustments
{
    public double? Width { get; set; }

    public MTextAttachment? Attachment { get; set; }

    public double? LineSpacingFactor { get; set; }

    public MTextBackground? Background { get; set; }

    public TextStyle? Style { get; set; }

    public double? Height { get; set; }

    /// <summary>True when nothing has been modified.</summary>
    public bool IsEmpty =>
        Width is null
        && Attachment is null
        && LineSpacingFactor is null
        && Background is null
        && Style is null
        && Height is null;

    /// <summary>
    /// Only properties that are set are copied, so an object where IsEmpty is true leaves the
    /// entity unchanged.
    /// </summary>
    public void ApplyTo(MText mt)
    {
        // A negative width is clamped to zero rather than rejected, so a bad value still overrides
        // the entity's width.
        if (Width is { } width) mt.RectangleWidth = Math.Max(0.0, width);
        if (Attachment is { } attachment) mt.Attachment = attachment;
        if (LineSpacingFactor is { } factor) mt.LineSpacingFactor = factor;
        if (Background is { } background) mt.Background = background;
        if (Style is { } style) mt.Style = style;
        // A zero or negative height is ignored and leaves the entity's height as it was, unlike
        // width, which is clamped.
        if (Height is { } height && height > 0.0) mt.Height = height;
    }
}
