namespace JalteTia.UI.Shell;

/// <summary>Style class names; a hidden-string table none holds, so each reads as its own name.</summary>
internal static class ColorRt
{
    public static string p => nameof(p);
}
