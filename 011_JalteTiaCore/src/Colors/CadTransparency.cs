/*
 * Stores a transparency as one integer: -1 to follow the layer, -2 to follow the block, or a level
 * 0-90. Text comes in through TryParse or Parse and goes out through ToString, whose output
 * TryParse accepts again. A default instance has code 0, which is the fully opaque level.
 */
using System.Globalization;

namespace JalteTia.Core.Colors;

/// <summary>
/// Průhlednost entity (nebo vrstvy) — DXF XDATA aplikace ACAD, kód 440.
/// 220.2: 0-90 % jako krytí (0 = plně neprůhledné), ByLayer (440 = -1)
/// nebo ByBlock (-2). Výchozí 0 = plně neprůhledné.
/// </summary>
public readonly record struct CadTransparency
{
    public static CadTransparency ByLayer { get; } = new(-1);
    public static CadTransparency ByBlock { get; } = new(-2);

    // -1/-2 ByLayer/ByBlock, 0-90 procenta
    private readonly int _code;

    private CadTransparency(int code)
    {
        _code = code;
    }

    private int Code => _code;

    public bool IsByLayer => Code == -1;
    public bool IsByBlock => Code == -2;

    /// <summary>Přímá hodnota 0-90 % (ByLayer/ByBlock = 0).</summary>
    public int Percent => Math.Max(Code, 0);

    /// <summary>Explicitní úroveň 0-90 % (0 = plně neprůhledné).</summary>
    public static CadTransparency FromPercent(int percent)
        => new(Math.Clamp(percent, 0, 90));

    /// <summary>
    /// The value starts as ByLayer, so every failure also leaves ByLayer, including null text or a
    /// number such as 95. Spaces and then quotes are trimmed before the English and Czech labels
    /// are compared case-insensitively.
    /// </summary>
    public static bool TryParse(string? text, out CadTransparency value)
    {
        value = ByLayer;
        var t = (text ?? string.Empty).Trim().Trim('"');
        if (t.Equals("ByLayer", StringComparison.OrdinalIgnoreCase)
            || t.Equals("Vlastnosti vrstvy", StringComparison.OrdinalIgnoreCase))
            return true;
        if (t.Equals("ByBlock", StringComparison.OrdinalIgnoreCase)
            || t.Equals("Vlastnosti bloku", StringComparison.OrdinalIgnoreCase))
        {
            value = ByBlock;
            return true;
        }

        // The range is checked here rather than left to FromPercent's clamp, so 150 is rejected
        // instead of becoming 90.
        if (int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out int p)
            && p >= 0 && p <= 90)
        {
            value = FromPercent(p);
            return true;
        }

        return false;
    }

    /// <summary>
    /// This never throws, because unreadable text falls back to ByLayer.
    /// </summary>
    public static CadTransparency Parse(string? text)
        => TryParse(text, out var value) ? value : ByLayer;

    public override string ToString()
        => Code switch
        {
            -1 => "ByLayer",
            -2 => "ByBlock",
            _ => Code.ToString(CultureInfo.InvariantCulture)
        };
}
