namespace JalteTia.App;

// ThemeResourceKeys: resource keys the options window reads that no table holds; each is its own
// name (a key the application does not hold is skipped by the readers).
internal static class ThemeResourceKeys
{
    public const string FontSmall = nameof(FontSmall);
    public const string FontBody = nameof(FontBody);
    public const string FontSubtitle = nameof(FontSubtitle);
    public const string Accent = nameof(Accent);
}
