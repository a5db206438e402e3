/*
 * Maps each getter to a fixed string equal to its own identifier. There is no input, no shared
 * state and no required call order, so any getter can be read at any time and always gives the
 * same text back.
 */
namespace JalteTia.App.Controls;

// Hidden-string getters the assistant panel reads and no table holds: each returns its own name; nothing is decoded here.
internal static class StPlanSeam
{
    /// <summary>
    /// nameof is resolved at compile time, so BM() yields the constant "BM", and renaming the
    /// method changes the returned text with it.
    /// </summary>
    public static string BM() => nameof(BM);
    public static string CYA() => nameof(CYA);
    public static string CYB() => nameof(CYB);
    public static string CYC() => nameof(CYC);
    public static string CYD() => nameof(CYD);
    public static string CYE() => nameof(CYE);
    public static string CYF() => nameof(CYF);
    public static string CYG() => nameof(CYG);
    public static string CYH() => nameof(CYH);
    /// <summary>
    /// Identifiers are case-sensitive, so CYa is a separate getter from CYA and returns "CYa", not
    /// "CYA"; the lower-case run CYa..CYh shares no value with the upper-case run.
    /// </summary>
    public static string CYa() => nameof(CYa);
    public static string CYb() => nameof(CYb);
    public static string CYc() => nameof(CYc);
    public static string CYd() => nameof(CYd);
    public static string CYe() => nameof(CYe);
    public static string CYf() => nameof(CYf);
    public static string CYg() => nameof(CYg);
    public static string CYh() => nameof(CYh);
    public static string Cg() => nameof(Cg);
    public static string CxT() => nameof(CxT);
    public static string CxU() => nameof(CxU);
    public static string CxV() => nameof(CxV);
    public static string CxW() => nameof(CxW);
    public static string CxX() => nameof(CxX);
    public static string CxY() => nameof(CxY);
    public static string CxZ() => nameof(CxZ);
    public static string Cxt() => nameof(Cxt);
    public static string Cxu() => nameof(Cxu);
    public static string Cxv() => nameof(Cxv);
    public static string Cxw() => nameof(Cxw);
    public static string Cxx() => nameof(Cxx);
    public static string Cxy() => nameof(Cxy);
    public static string Cxz() => nameof(Cxz);
    /// <summary>
    /// Pc, Qq, eR and qE also exist on UiTaskScheduler, and each pair returns the same text because
    /// the result depends only on the name.
    /// </summary>
    public static string Pc() => nameof(Pc);
    public static string Qq() => nameof(Qq);
    public static string aBw() => nameof(aBw);
    public static string aCQ() => nameof(aCQ);
    public static string aEw() => nameof(aEw);
    public static string ah() => nameof(ah);
    public static string eR() => nameof(eR);
    public static string lH() => nameof(lH);
    public static string pO() => nameof(pO);
    public static string qE() => nameof(qE);
    public static string qM() => nameof(qM);
    public static string rC() => nameof(rC);
    public static string tS() => nameof(tS);
}
