namespace Cryptography.Anatomy;

// Hidden-string table the Controls read (no slice of it is in the source): each getter returns its own name; nothing is decoded here.
internal static partial class Uoi
{
    public static string FU() => nameof(FU);
    public static string Fv() => nameof(Fv);
    public static string afK() => nameof(afK);
    public static string alR() => nameof(alR);
    public static string alS() => nameof(alS);
    public static string alT() => nameof(alT);
    public static string alU() => nameof(alU);
    public static string alV() => nameof(alV);
    public static string alW() => nameof(alW);
    public static string alr() => nameof(alr);
    public static string als() => nameof(als);
    public static string alt() => nameof(alt);
    public static string alu() => nameof(alu);
    public static string alv() => nameof(alv);
    public static string alz() => nameof(alz);
    public static string bR() => nameof(bR);
    public static string gv() => nameof(gv);
    public static string rS() => nameof(rS);
}
