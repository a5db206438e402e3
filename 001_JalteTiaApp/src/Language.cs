namespace JalteTia.App;

/// <summary>The main window's texts by key (Language.Noun("KEY")): no table holds them, so a text is its key.</summary>
internal static class Language
{
    public static string Noun(string key) => key;
}
