namespace JalteTia.App;

/// <summary>The text lookup the Areas window writes its texts through, by key. No text table ships: a
/// lookup returns the key it is given.</summary>
internal static class Sb
{
    public static string L(string key) => key;
}
