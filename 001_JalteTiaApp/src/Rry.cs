namespace JalteTia.App;

// Strings the main window reads that no table holds: each returns its own name; no text is decoded here.
internal static partial class Rry
{
    public static string BF => nameof(BF);
    public static string OU => nameof(OU);
    public static string Ro => nameof(Ro);
}
