namespace JalteTia.App;

// The app's keyed text table (the dialogs and overlays read it; no slice of it is in the source): each getter returns its own name; nothing is decoded here.
internal static partial class LocalizationService
{
    public static string Culture => nameof(Culture);
    public static string Dates => nameof(Dates);
    public static string Text(string section, string key) => nameof(Text);
    public static string GetString(string key) => nameof(GetString);
}
