namespace JalteTia.App.Services.Sigef;

// Strings the Sigef browser files read that no table holds: each returns its own name; no text is decoded here.

internal static partial class SigefTexts
{
    public static string Culture => nameof(Culture);
    public static string DownloadsFolderId => nameof(DownloadsFolderId);
    public static string OpenFailed => nameof(OpenFailed);
    public static string ProfileEmpty => nameof(ProfileEmpty);
    public static string ProfileHasData => nameof(ProfileHasData);
}

internal static partial class SigefProfileLayout
{
    public static string BrowserDataFolder => nameof(BrowserDataFolder);
    public static string SignInStampFile => nameof(SignInStampFile);
}

internal static partial class SigefWorkspace
{
    public static string StampFormat => nameof(StampFormat);
}

internal static partial class FigaroLabels
{
    public const string PortalSigefBruto = nameof(PortalSigefBruto);
}
