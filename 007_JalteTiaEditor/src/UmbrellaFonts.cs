using JalteTia.Core.Model;
using JalteTia.Core.Text;
using JalteTia.Rendering.Text;

namespace JalteTia.Editor;

/// <summary>
/// The font files the editor relies on.
/// </summary>
public static partial class UmbrellaFonts
{
    /// <summary>
    /// The default single-line font.
    /// </summary>
    public const string Embedded = "relief-singleline.ucf";

    /// <summary>
    /// The always-present filled font.
    /// </summary>
    public const string FallbackTrueType = "arial.ttf";

    /// <summary>
    /// The glyphs a Brazilian drawing reaches for and a Latin font may not carry:
    /// the superscripts an area is written with, the degree/ordinal/masculine signs,
    /// ± and the accented vowels of Portuguese.
    /// </summary>
    public const string RequiredGlyphs = "²³°ºª±ÁÀÂÃÉÊÍÓÔÕÚÇáàâãéêíóôõúç";

    /// <summary>
    /// The embedded font when its outlines draw every one of <see cref="RequiredGlyphs"/>,
    /// otherwise the fallback.
    /// </summary>
    public static string Suggested(ITextMeasurer measurer) =>
        measurer.MissingGlyphs(RequiredGlyphs, new TextStyle(FallbackTrueType) { FontFile = Embedded })?.Count == 0
            ? Embedded
            : FallbackTrueType;

    /// <summary>
    /// The installed file for a font family, or a file name made from the family
    /// when it is not installed.
    /// </summary>
    public static string FileOf(string family) =>
        SystemFonts.FileOfNow(family)
        ?? (string.Equals(family.Trim(), "Arial Unicode MS", StringComparison.OrdinalIgnoreCase)
            ? FallbackTrueType
            : family.Replace(" ", string.Empty, StringComparison.Ordinal).ToLowerInvariant() + ".ttf");
}
