namespace Localization;

// Getters the document files use and no compiled part of the table holds: each returns its own name.
internal partial class StringTable
{
    public static string LegacyGeneralText() => nameof(LegacyGeneralText);
    public static string LegacyNoteText() => nameof(LegacyNoteText);
    public static string LegacyLgpdText() => nameof(LegacyLgpdText);
    public static string BannerImageHashes() => nameof(BannerImageHashes);
    public static string SiteImageHashes() => nameof(SiteImageHashes);
}
