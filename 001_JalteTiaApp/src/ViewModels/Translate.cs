namespace JalteTia.App.ViewModels;

// The property rows' lookup by key (no table of it is in the source): a key answers with itself; nothing is decoded here.
internal static class Translate
{
    public static string Get(string key) => key;
}
