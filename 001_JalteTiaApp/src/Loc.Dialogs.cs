namespace JalteTia.App;

// Texts the dialogs read that no table holds: Get returns its key, a named text its own name; no text is decoded here.
internal static partial class Loc
{
    public static string Get(string key) => key;
    public const string Plot = nameof(Plot);
}
