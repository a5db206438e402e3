namespace JalteTia.Rendering;

/// <summary>Resource-name strings; no table holds them, so each getter returns its own name.</summary>
internal static class ResourceStrings
{
    public static string LogoPrefix() => nameof(LogoPrefix);
    public static string LogoOnDark() => nameof(LogoOnDark);
    public static string LogoOnLight() => nameof(LogoOnLight);
    public static string LogoExtension() => nameof(LogoExtension);
    public static string MissingResource() => nameof(MissingResource);
    public static string MissingResourceEnd() => nameof(MissingResourceEnd);
}
