namespace JalteTia.Assistant.Engineering.Reurb;

// Hidden-string table Hub as the Reurb quadra field reads it: each entry returns its own name;
// nothing is decoded.
internal static class Hub
{
    public const string NewNameTitle = nameof(NewNameTitle);
    public const string NewOptionEllipsis = nameof(NewOptionEllipsis);
    public const string NewOptionKeyword = nameof(NewOptionKeyword);
    public const string QuadraLabel = nameof(QuadraLabel);
    public const string QuadraTip = nameof(QuadraTip);
    public const string SettingsEllipsis = nameof(SettingsEllipsis);
}
