namespace JalteTia.App;

/// <summary>
/// Text lookup by key (<c>LanguageManager.Current.Lang["key"]</c>). No text table ships, so a
/// key reads as itself.
/// </summary>
public sealed class LanguageManager
{
    public static LanguageManager Current { get; } = new();

    public LanguageTexts Lang { get; } = new();
}

/// <summary>The keyed texts of the current language.</summary>
public sealed class LanguageTexts
{
    public string this[string key] => key;
}

/// <summary>Resource keys used by the dialogs, read as their own names.</summary>
public static class Validators
{
    public static string Valida => nameof(Valida);
}
