namespace JalteTia.Rendering.Translations;

/// <summary>Overlay texts; no resource holds them, so each returns its own name.</summary>
internal static class Overlay_Renderer_Texts
{
    public static string Arial3 => nameof(Arial3);
    public static string LogoText => nameof(LogoText);
    public static string TruncationMark => nameof(TruncationMark);
    public static string XAxisLabel => nameof(XAxisLabel);
    public static string YAxisLabel => nameof(YAxisLabel);
}
