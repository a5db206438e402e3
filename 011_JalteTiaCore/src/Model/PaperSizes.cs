/*
 * PaperSize holds a sheet's name, display text, millimetre size and optional margins, and
 * PaperSizes joins fixed ISO, ANSI and margined lists into All. Named resolves saved text and Find
 * resolves dimensions in either orientation, and both return the first hit in All. PageSetup reads
 * All for display names and copies an entry's margins only when HasMargins is true.
 */
namespace JalteTia.Core.Model;

/// <summary>Kağıt boyutu tanımı (mm).</summary>
public sealed record PaperSize(
    string Name,
    string DisplayName,
    double Width,
    double Height,
    double MarginLeft = 0, double MarginBottom = 0, double MarginRight = 0, double MarginTop = 0)
{
    /// <summary>Bu kağıt için kenar boşluğu tanımlı mı?</summary>
    public bool HasMargins => MarginLeft + MarginBottom + MarginRight + MarginTop > 0;
}

/// <summary>
/// Standart kağıt boyutları (mm).
/// </summary>
public static class PaperSizes
{
    /// <summary>
    /// Side margin in mm, applied left and right by Margined() to every WithMargins entry.
    /// </summary>
    public const double PdfSideMargin = 5.0;
    /// <summary>
    /// Edge margin in mm, applied bottom and top by Margined(); a 297 x 420 sheet keeps a 287 x 386
    /// printable area.
    /// </summary>
    public const double PdfEdgeMargin = 17.0;

    /// <summary>
    /// Every WithMargins entry is built here, so changing the two constants changes all of them at
    /// once; an 841 x 594 sheet keeps an 831 x 560 mm printable area.
    /// </summary>
    private static PaperSize Margined(string name, string display, double width, double height) =>
        new(name, display, width, height, MarginLeft: PdfSideMargin, MarginBottom: PdfEdgeMargin, MarginRight: PdfSideMargin, MarginTop: PdfEdgeMargin);

    /// <summary>
    /// Each entry lists the short side first, and PageSetup takes its default paper name from index
    /// 3.
    /// </summary>
    public static IReadOnlyList<PaperSize> Iso { get; } = new[]
    {
        new PaperSize(Strings.PaperIsoA0, Strings.PaperIsoA0Name, 841, 1189),
        new PaperSize(Strings.PaperIsoA1, Strings.PaperIsoA1Name, 594, 841),
        new PaperSize(Strings.PaperIsoA2, Strings.PaperIsoA2Name, 420, 594),
        new PaperSize(Strings.PaperIsoA3, Strings.PaperIsoA3Name, 297, 420),
        new PaperSize(Strings.PaperIsoA4, Strings.PaperIsoA4Name, 210, 297),
    };

    public static IReadOnlyList<PaperSize> Ansi { get; } = new[]
    {
        new PaperSize(Strings.PaperAnsiA, Strings.PaperAnsiAName, 215.9, 279.4),
        new PaperSize(Strings.PaperAnsiB, Strings.PaperAnsiBName, 279.4, 431.8),
        new PaperSize(Strings.PaperAnsiC, Strings.PaperAnsiCName, 431.8, 558.8),
        new PaperSize(Strings.PaperAnsiD, Strings.PaperAnsiDName, 558.8, 863.6),
        new PaperSize(Strings.PaperAnsiE, Strings.PaperAnsiEName, 863.6, 1117.6),
    };

    /// <summary>
    /// Several entries here list the long side first; PageSetup.SetPaper keeps such dimensions as
    /// listed when margins exist, then reapplies the earlier orientation.
    /// </summary>
    public static IReadOnlyList<PaperSize> WithMargins { get; } = new[]
    {
        Margined(Strings.PaperIsoA0Margin, Strings.PaperIsoA0MarginName, 841, 1189),
        Margined(Strings.PaperIsoA0Landscape, Strings.PaperIsoA0LandscapeName, 841, 594),
        Margined(Strings.PaperIsoA1Landscape, Strings.PaperIsoA1LandscapeName, 594, 841),
        Margined(Strings.PaperIsoA1, Strings.PaperIsoA1Name1, 594, 420),
        Margined(Strings.PaperIsoA2Landscape, Strings.PaperIsoA2LandscapeName, 420, 594),
        Margined(Strings.PaperIsoA2, Strings.PaperIsoA2Name1, 420, 297),
        Margined(Strings.PaperIsoA3Landscape, Strings.PaperIsoA3LandscapeName, 297, 420),
        Margined(Strings.PaperIsoA3, Strings.PaperIsoA3Name1, 297, 210),
        Margined(Strings.PaperIsoA4Landscape, Strings.PaperIsoA4LandscapeName, 210, 297),
        Margined(Strings.PaperAnsiALandscape, Strings.PaperAnsiALandscapeName, 279.4, 215.9),
        Margined(Strings.PaperAnsiAPortrait, Strings.PaperAnsiAPortraitName, 215.9, 279.4),
        Margined(Strings.PaperAnsiBLandscape, Strings.PaperAnsiBLandscapeName, 431.8, 279.4),
        Margined(Strings.PaperAnsiBPortrait, Strings.PaperAnsiBPortraitName, 279.4, 431.8),
        Margined(Strings.PaperAnsiCLandscape, Strings.PaperAnsiCLandscapeName, 558.8, 431.8),
        Margined(Strings.PaperAnsiCPortrait, Strings.PaperAnsiCPortraitName, 431.8, 558.8),
        Margined(Strings.PaperAnsiDLandscape, Strings.PaperAnsiDLandscapeName, 863.6, 558.8),
        Margined(Strings.PaperAnsiDPortrait, Strings.PaperAnsiDPortraitName, 558.8, 863.6),
        Margined(Strings.PaperAnsiELandscape, Strings.PaperAnsiELandscapeName, 863.6, 1117.6),
    };

    /// <summary>
    /// Built once at type initialisation; the concatenation order fixes which entry FirstOrDefault
    /// returns in Named and Find.
    /// </summary>
    public static IReadOnlyList<PaperSize> All { get; } = Iso.Concat(Ansi).Concat(WithMargins).ToArray();

    /// <summary>Kaydedilmiş bir kağıt adından boyutu bulur; bulunamazsa null döner.</summary>
    public static PaperSize? Named(string text)
    {
        var wanted = text.Trim();
        // Builds a second, localized form for the fallback search: text with the ISO prefix keeps
        // everything after its first five characters behind Strings.PaperIsoNamePrefix, and any
        // other text is put behind Strings.PaperIsoName.
        var localized = wanted.StartsWith(Strings.PaperIsoPrefix, StringComparison.OrdinalIgnoreCase)
            ? Strings.PaperIsoNamePrefix + wanted[5..]
            : Strings.PaperIsoName + wanted;
        // An exact case-insensitive match on Name or DisplayName is tried over all entries first.
        // Only if none exists does the prefix search run, which needs the localized form followed
        // by Strings.SpaceParenOpen; null comes back when both fail.
        return All.FirstOrDefault(p => string.Equals(p.Name, wanted, StringComparison.OrdinalIgnoreCase) || string.Equals(p.DisplayName, wanted, StringComparison.OrdinalIgnoreCase))
            ?? All.FirstOrDefault(p => p.DisplayName.StartsWith(localized + Strings.SpaceParenOpen, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Genişlik/yükseklik (boyutlar döndürülmüş hâlde olabilir) ile bilinen bir standart kağıt boyutunu bulur.</summary>
    public static PaperSize? Find(double width, double height) =>
        All.FirstOrDefault(p => (Near(p.Width, width) && Near(p.Height, height)) || (Near(p.Width, height) && Near(p.Height, width)));

    /// <summary>
    /// Half a millimetre either way counts as equal, so Find(420.3, 296.8) returns the ISO 297 x
    /// 420 entry through the swapped test, ahead of the margined entry of the same size.
    /// </summary>
    private static bool Near(double a, double b) => Math.Abs(a - b) < 0.5;
}
