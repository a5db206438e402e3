namespace JalteTia.App;

// Names the main window reads that no table holds: each returns its own name (a keyed lookup returns its key); no text is decoded here.
internal static partial class VisualEffects
{
    public const string EdgeFadeKey = nameof(EdgeFadeKey);
    public const string FadeKey = nameof(FadeKey);

    public static string FormForKey(string key) => key;
}
