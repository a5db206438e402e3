namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>The lot label style presets' shared values.</summary>
public static class ReurbStyle
{
    /// <summary>The preset of a style built from a chosen look rather than one of the listed presets.</summary>
    public const string Custom = "personalizado";
}
