namespace JalteTia.Core.Colors;

/// <summary>Neměnná barva v True Color sRGB prostoru.</summary>
public readonly record struct RgbColor(byte R, byte G, byte B)
{
    /// <summary>
    /// The dot separator is part of the text CadColor embeds for true colours.
    /// </summary>
    public override string ToString()
        => $"{R}·{G}·{B}";
}
