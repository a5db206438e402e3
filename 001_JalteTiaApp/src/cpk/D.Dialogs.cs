/*
 * Supplies dialog texts as parameterless static methods of the partial class D. Each method
 * returns its own identifier as a string, so CVO() yields "CVO". No state is shared, and the
 * methods can be called in any order.
 */
namespace JalteTia.Localization;

// What the dialogs read from this table and it holds no slice for: each returns its own name; nothing is decoded here.
internal static partial class D
{
    public static string CVO() => nameof(CVO);
    public static string CVP() => nameof(CVP);
    public static string CVQ() => nameof(CVQ);
    public static string CVR() => nameof(CVR);
    public static string CVS() => nameof(CVS);
    public static string CVT() => nameof(CVT);
    public static string CVU() => nameof(CVU);
    public static string CVV() => nameof(CVV);
    public static string CVW() => nameof(CVW);
    public static string CVX() => nameof(CVX);
    public static string CVY() => nameof(CVY);
    public static string CVZ() => nameof(CVZ);
    /// <summary>
    /// CVo through CVz repeat the letters of CVO through CVZ in lower case. An ordinal comparison
    /// keeps them apart, but a lookup using StringComparer.OrdinalIgnoreCase treats CVO() and CVo()
    /// as the same key.
    /// </summary>
    public static string CVo() => nameof(CVo);
    public static string CVp() => nameof(CVp);
    public static string CVq() => nameof(CVq);
    public static string CVr() => nameof(CVr);
    public static string CVs() => nameof(CVs);
    public static string CVt() => nameof(CVt);
    public static string CVu() => nameof(CVu);
    public static string CVv() => nameof(CVv);
    public static string CVw() => nameof(CVw);
    public static string CVx() => nameof(CVx);
    public static string CVy() => nameof(CVy);
    public static string CVz() => nameof(CVz);
    public static string CtG() => nameof(CtG);
    public static string CtY() => nameof(CtY);
    public static string Ctl() => nameof(Ctl);
    /// <summary>
    /// CvA and Cva likewise differ only in the case of their last letter, and so do their returned
    /// strings.
    /// </summary>
    public static string CvA() => nameof(CvA);
    public static string CvB() => nameof(CvB);
    public static string Cva() => nameof(Cva);
    public static string PC() => nameof(PC);
    public static string RS() => nameof(RS);
    public static string aAp() => nameof(aAp);
    public static string aok() => nameof(aok);
    public static string azV() => nameof(azV);
}
