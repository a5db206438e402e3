namespace JalteTia.App;

// Strings the Publish and brand dialogs read that no table holds: each returns its own name; no text is decoded here.
internal static partial class Strings
{
    public const string HelpDialogs = nameof(HelpDialogs);
}
