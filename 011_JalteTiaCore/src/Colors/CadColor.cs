/*
 * Represents a colour in one of four ways: follow the layer, follow the block, a palette index, or
 * a direct RGB value. Index colours store only the index and resolve through AciPalette when ToRgb
 * is called. True colours store their RGB and carry index -1. Layer and block colours cannot be
 * resolved here, so the caller must substitute the scene's resolved colour before asking for RGB.
 */
using System.Globalization;

namespace JalteTia.Core.Colors;

/// <summary>Celá paleta barev (kreslicí, vrstvy i entity): ByLayer / ByBlock / ACI index / True Color.</summary>
public readonly record struct CadColor
{
    /// <summary>Speciální běhové stavy (42.4): 256 = ByLayer, 0 = ByBlock.</summary>
    public static CadColor ByLayer { get; } = new(ColorMethod.ByLayer, 256, default);
    /// <summary>
    /// FromIndex hands back these same instances for 0 and 256, so FromIndex(256) equals ByLayer
    /// under record equality.
    /// </summary>
    public static CadColor ByBlock { get; } = new(ColorMethod.ByBlock, 0, default);

    /// <summary>
    /// This is palette index 7, so ToRgb(false) turns it black for a light background.
    /// </summary>
    public static CadColor White { get; } = FromIndex(7);

    public ColorMethod Method { get; }
    public short Index { get; }
    public RgbColor Rgb { get; }

    private CadColor(ColorMethod m, short index, RgbColor rgb)
    {
        Method = m;
        Index = index;
        Rgb = rgb;
    }

    public bool IsByLayer => Method == ColorMethod.ByLayer;
    public bool IsByBlock => Method == ColorMethod.ByBlock;

    /// <summary>ACI index 1-255 (0 = ByBlock, 256 = ByLayer).</summary>
    public static CadColor FromIndex(int index)
    {
        // Any value outside 0-256 throws. Values 1-255 become Index colours with a default Rgb
        // that ToRgb ignores.
        return index switch
        {
            0 => ByBlock,
            256 => ByLayer,
            >= 1 and <= 255 => new CadColor(ColorMethod.Index, (short)index, default),
            _ => throw new ArgumentOutOfRangeException(nameof(index), index, "Invalid ACI color index.")
        };
    }

    /// <summary>True Color RGB (sRGB).</summary>
    public static CadColor FromRgb(byte r, byte g, byte b)
        => new(ColorMethod.TrueColor, -1, new RgbColor(r, g, b));

    /// <summary>Efektivní barva v RGB (ByLayer/ByBlock je třeba nejdřív rozhodnout ve scéně).</summary>
    public RgbColor ToRgb(bool darkBackground = true)
        => Method switch
        {
            ColorMethod.Index => AciPalette.ToRgb(Index, darkBackground),
            ColorMethod.TrueColor => Rgb,
            _ => throw new InvalidOperationException(
                $"Barvu {this} nelze převést na RGB; nejdřív se rozhodne podle vrstvy/bloku.")
        };

    /// <summary>
    /// Indices 1-7 print as colour names and all other indices as invariant digits. True colours
    /// fall to the last arm.
    /// </summary>
    public override string ToString()
        => Method switch
        {
            ColorMethod.ByLayer => "ByLayer",
            ColorMethod.ByBlock => "ByBlock",
            ColorMethod.Index => Index switch
            {
                1 => "Red",
                2 => "Yellow",
                3 => "Green",
                4 => "Cyan",
                5 => "Blue",
                6 => "Magenta",
                7 => "White",
                _ => Index.ToString(CultureInfo.InvariantCulture)
            },
            _ => $"RGB({Rgb}"
        };
}
