// Getters the callers use and no table holds; each returns its own name.
namespace JalteTia.Core;

/// <summary>
/// Each getter returns its own method name. C# is case-sensitive, so id and Id, ie and Ie, hs and
/// Hs are separate getters returning "id", "Id" and so on.
/// </summary>
internal static class SystemVariables
{
    public static string iT() => nameof(iT);
    public static string iL() => nameof(iL);
    public static string aq() => nameof(aq);
    public static string iS() => nameof(iS);
    public static string iq() => nameof(iq);
    public static string iR() => nameof(iR);
    public static string Io() => nameof(Io);
    public static string hd() => nameof(hd);
    public static string ht() => nameof(ht);
    public static string hs() => nameof(hs);
    public static string hq() => nameof(hq);
    public static string hx() => nameof(hx);
    public static string iM() => nameof(iM);
    public static string ik() => nameof(ik);
    public static string Iu() => nameof(Iu);
    public static string hz() => nameof(hz);
    public static string Iz() => nameof(Iz);
    public static string ie() => nameof(ie);
    public static string ho() => nameof(ho);
    public static string Hq() => nameof(Hq);
    public static string hr() => nameof(hr);
    public static string ii() => nameof(ii);
    public static string hk() => nameof(hk);
    public static string Iv() => nameof(Iv);
    public static string Hs() => nameof(Hs);
    public static string Hx() => nameof(Hx);
    public static string Ht() => nameof(Ht);
    public static string iP() => nameof(iP);
    public static string iN() => nameof(iN);
    public static string ig() => nameof(ig);
    public static string id() => nameof(id);
    public static string If() => nameof(If);
    public static string ir() => nameof(ir);
    public static string Id() => nameof(Id);
    public static string Ie() => nameof(Ie);
    /// <summary>
    /// The @ only lets the keyword serve as a name, and nameof yields "is" without it.
    /// </summary>
    public static string @is() => nameof(@is);
}
