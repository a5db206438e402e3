namespace JalteTia.App;

// Strings the command processor reads that no table holds: each returns its own name; no text is decoded here.
internal static partial class UithiTheme
{
    public static string EndOfLobo => nameof(EndOfLobo);
    public static string ana => nameof(ana);
    public static string bom => nameof(bom);
    public static string bov => nameof(bov);
    public static string dran => nameof(dran);
    public static string eu => nameof(eu);
    public static string gum => nameof(gum);
    public static string ilul => nameof(ilul);
    public static string it => nameof(it);
    public static string siu => nameof(siu);
    public static string uim => nameof(uim);
    public static string viad => nameof(viad);
    public static string vpad => nameof(vpad);
    public static string wcs => nameof(wcs);
}
