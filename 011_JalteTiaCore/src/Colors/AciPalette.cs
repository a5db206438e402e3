/*
 * Converts palette indices 1-255 to RGB through a 256-entry table built once when the class is
 * first used. Entries 0-9 and 250-255 are fixed values. Entries 10-249 are computed from 24 hue
 * steps, five brightness levels and a full or lightened variant. The two-argument overload only
 * swaps index 7 for black, then defers to the plain lookup.
 */
namespace JalteTia.Core.Colors;

/// <summary>Systémová paleta AutoCAD 256 (ACI). Standardní výpočet (hue sektory).</summary>
public static class AciPalette
{
    /// <summary>
    /// Slot 0 is filled so that array positions equal palette indices, but ToRgb rejects index 0
    /// and never returns it.
    /// </summary>
    private static readonly RgbColor[] Table = Build();

    /// <summary>RGB barva pro index 1-255.</summary>
    public static RgbColor ToRgb(int index)
    {
        if (index is < 1 or > 255)
            throw new ArgumentOutOfRangeException(nameof(index), index, "ACI paleta je 1-255.");
        return Table[index];
    }

    /// <summary>S rozlišením pozadí: index 7 = bílá na tmavém, černá na světlém.</summary>
    public static RgbColor ToRgb(int index, bool darkBackground)
        => index == 7 && !darkBackground ? new RgbColor(0, 0, 0) : ToRgb(index);

    private static RgbColor[] Build()
    {
        var t = new RgbColor[256];

        t[0] = new RgbColor(0, 0, 0);
        t[1] = new RgbColor(255, 0, 0);
        t[2] = new RgbColor(255, 255, 0);
        t[3] = new RgbColor(0, 255, 0);
        t[4] = new RgbColor(0, 255, 255);
        t[5] = new RgbColor(0, 0, 255);
        t[6] = new RgbColor(255, 0, 255);
        t[7] = new RgbColor(255, 255, 255);
        t[8] = new RgbColor(128, 128, 128);
        t[9] = new RgbColor(192, 192, 192);

        // Skupiny 10-249: (hue sektor × 15°) × 5 jasů × {plná, světlá}
        int[] lightnesses = { 255, 204, 153, 127, 76 };
        for (int idx = 10; idx <= 249; idx++)
        {
            int g = (idx - 10) / 10;           // hue sektor 0-23
            int m = (idx - 10) % 10;           // 0-9
            // Each brightness level covers a pair of indices: m/2 picks the level and the odd
            // member of the pair is the light variant. For example, idx 15 gives sector 0, m 5,
            // level 153 and light.
            int lit = lightnesses[m / 2];
            bool light = (m % 2) == 1;
            double hue = g * 15.0;
            var (r, gr, b) = HueRgb(hue);
            if (light)
                t[idx] = new RgbColor(ScaleL(lit, r), ScaleL(lit, gr), ScaleL(lit, b));
            else
                t[idx] = new RgbColor(Scale(lit, r), Scale(lit, gr), Scale(lit, b));
        }

        // Šedé 250-255
        t[250] = new RgbColor(0x33, 0x33, 0x33);
        t[251] = new RgbColor(0x50, 0x50, 0x50);
        t[252] = new RgbColor(0x69, 0x69, 0x69);
        t[253] = new RgbColor(0x82, 0x82, 0x82);
        t[254] = new RgbColor(0xBE, 0xBE, 0xBE);
        t[255] = new RgbColor(0xFF, 0xFF, 0xFF);

        return t;
    }

    private static byte Scale(int c, double k) => (byte)Math.Floor(c * k + 1e-9);
    /// <summary>
    /// The light variant moves each channel halfway from zero toward the level. For idx 15, red (k
    /// 1) stays 153 and green and blue (k 0) become floor(76.5) = 76. The 1e-9 stops exact products
    /// from flooring one lower.
    /// </summary>
    private static byte ScaleL(int c, double k) => (byte)Math.Floor(c * (1.0 + k) / 2.0 + 1e-9);

    /// <summary>Normalizovaný RGB pro odstín (plná sytost).</summary>
    private static (double R, double G, double B) HueRgb(double hue)
    {
        int sector = (int)(hue / 60.0) % 6;
        // f is the position inside the 60° sector. Hue 75 gives sector 1, f 0.25 and (0.75, 1, 0).
        double f = hue / 60.0 - Math.Floor(hue / 60.0);
        return sector switch
        {
            0 => (1, f, 0),
            1 => (1 - f, 1, 0),
            2 => (0, 1, f),
            3 => (0, 1 - f, 1),
            4 => (f, 0, 1),
            _ => (1, 0, 1 - f)
        };
    }
}
