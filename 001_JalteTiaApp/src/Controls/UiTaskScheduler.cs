/*
 * Returns the exact spelling of each getter's identifier as a constant string. The class holds no
 * state, so the getters can be called in any order and from any thread.
 */
namespace JalteTia.App.Controls;

// Hidden-string getters the assistant panel reads and no table holds: each returns its own name; nothing is decoded here.
internal static class UiTaskScheduler
{
    public static string @add() => nameof(add);
    /// <summary>
    /// Pc, Qq, eR and qE repeat getters of StPlanSeam and return the same text as those.
    /// </summary>
    public static string Pc() => nameof(Pc);
    public static string Qq() => nameof(Qq);
    /// <summary>
    /// Rb and rb are distinct because identifiers are case-sensitive: Rb() returns "Rb" and rb()
    /// returns "rb". The same holds for aDX against aDx.
    /// </summary>
    public static string Rb() => nameof(Rb);
    public static string aBt() => nameof(aBt);
    public static string aDX() => nameof(aDX);
    public static string aDY() => nameof(aDY);
    public static string aDZ() => nameof(aDZ);
    public static string aDx() => nameof(aDx);
    public static string aDy() => nameof(aDy);
    public static string aDz() => nameof(aDz);
    public static string adA() => nameof(adA);
    public static string adB() => nameof(adB);
    public static string adC() => nameof(adC);
    public static string adD() => nameof(adD);
    public static string adE() => nameof(adE);
    public static string adF() => nameof(adF);
    public static string adG() => nameof(adG);
    public static string adH() => nameof(adH);
    public static string adI() => nameof(adI);
    public static string adJ() => nameof(adJ);
    public static string adK() => nameof(adK);
    public static string adL() => nameof(adL);
    public static string ada() => nameof(ada);
    public static string adb() => nameof(adb);
    public static string adc() => nameof(adc);
    public static string ade() => nameof(ade);
    public static string adf() => nameof(adf);
    public static string adg() => nameof(adg);
    public static string adh() => nameof(adh);
    public static string adi() => nameof(adi);
    public static string adj() => nameof(adj);
    public static string adk() => nameof(adk);
    public static string adl() => nameof(adl);
    public static string eR() => nameof(eR);
    public static string hL() => nameof(hL);
    public static string qE() => nameof(qE);
    public static string qd() => nameof(qd);
    public static string rb() => nameof(rb);
}
