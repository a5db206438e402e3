namespace JalteTia.App.Controls;

// Hidden-string table the person search reads (no slice of it is in the source): each getter returns its own name; nothing is decoded here.
internal static partial class SearchLookup
{
    public static string Li() => nameof(Li);
    public static string Lj() => nameof(Lj);
    public static string Lk() => nameof(Lk);
    public static string Ll() => nameof(Ll);
    public static string Lm() => nameof(Lm);
    public static string Ln() => nameof(Ln);
    public static string Lr() => nameof(Lr);
    public static string Lu() => nameof(Lu);
    public static string kG() => nameof(kG);
}
