namespace JalteTia.Core;

/// <summary>Hidden-string table the label rules read; no table holds these strings, so each getter returns its own name.</summary>
internal static class Gx
{
    public static string k() => nameof(k);
    public static string L() => nameof(L);
    public static string l() => nameof(l);
    public static string M() => nameof(M);
    public static string m() => nameof(m);
}
