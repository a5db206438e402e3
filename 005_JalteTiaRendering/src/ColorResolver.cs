using JalteTia.Core.Colors;
using JalteTia.Core.Model;
using SkiaSharp;

namespace JalteTia.Rendering;

/// <summary>
/// Resolves a <see cref="CadColor"/> (ByLayer/ByBlock/Index/RGB) to the final <see cref="SKColor"/>
/// the renderer draws with. ByBlock and ByLayer are resolved by the caller before they reach us;
/// an unresolved one falls back to the background's contrast colour (white on dark, black on light).
/// <para>
/// Indexed colours go through the ACI palette for the given background; RGB/True Color is used as-is.
/// </para>
/// </summary>
public static class ColorResolver
{
    /// <summary>Resolve to a concrete <see cref="SKColor"/>. <paramref name="alpha"/> is applied on top (used for dimming / fade).</summary>
    public static SKColor ToSkColor(CadColor color, bool darkBackground, byte alpha = 255)
    {
        // Any method other than Index or Rgb, such as an unresolved ByLayer or ByBlock, lands in
        // the default arm and draws in the background's contrast colour.
        RgbColor rgb = color.Method switch
        {
            ColorMethod.Index => AciPalette.ToRgb(color.Index, darkBackground),
            ColorMethod.TrueColor => color.Rgb,
            _ => darkBackground ? new RgbColor(0xFF, 0xFF, 0xFF) : new RgbColor(0x00, 0x00, 0x00),
        };
        // Alpha comes only from the parameter, never from the stored colour; the default 255 is
        // fully opaque.
        return new SKColor(rgb.R, rgb.G, rgb.B, alpha);
    }

    /// <summary>Resolve a draw-frame <see cref="ResolvedColor"/> with its already-dimmed alpha.</summary>
    public static SKColor ToSkColor(ResolvedColor color, bool darkBackground, byte alpha = 255) => ToSkColor(color.Current, darkBackground, color.Alpha(alpha));
}
