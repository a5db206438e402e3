namespace JalteTia.App;

/// <summary>The theme's size resources that the UI scale multiplies (Styles/Tokens.axaml).</summary>
internal static class SizeToken
{
    /// <summary>The code (command line) font size.</summary>
    public const string Code = "Uc.MonoFontSize";

    public static readonly string[] All =
    [
        "Uc.FontSize", "Uc.SmallFontSize", Code, "Uc.TitleFontSize", "ControlContentThemeFontSize", "Uc.RibbonFontSize",
    ];
}
