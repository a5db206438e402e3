namespace JalteTia.App.Dialogs;

/// <summary>
/// Resource keys the message box binds its heading, badge and glyph to (each key is its own
/// name), and the outline of the warning badge.
/// </summary>
internal static class ElementStyle
{
    public const string HeadingFontSizeKey = nameof(HeadingFontSizeKey);
    public const string StatusWarnBgKey = nameof(StatusWarnBgKey);
    public const string StatusErrorBgKey = nameof(StatusErrorBgKey);
    public const string LogDebugBgKey = nameof(LogDebugBgKey);
    public const string AccentTextOnAccentKey = nameof(AccentTextOnAccentKey);

    /// <summary>A triangle standing on its base, stretched to the badge.</summary>
    public const string WarningTrianglePath = "M 16,0 L 32,28 L 0,28 Z";
}
