/*
 * Adds to the partial class iqh thirteen parameterless methods for the terrain viewer. Each
 * returns its own identifier as a string, so CvT() gives "CvT" and Cvt() gives "Cvt".
 */
namespace cpk {

internal partial class iqh {
public static string BuW() => nameof(BuW);
public static string CtS() => nameof(CtS);
public static string CuF() => nameof(CuF);
public static string Cuc() => nameof(Cuc);
public static string CvT() => nameof(CvT);
public static string CvU() => nameof(CvU);
public static string CvV() => nameof(CvV);
public static string CvW() => nameof(CvW);
public static string Cvs() => nameof(Cvs);
public static string Cvt() => nameof(Cvt);
public static string Cvu() => nameof(Cvu);
public static string Cvv() => nameof(Cvv);
public static string Cvw() => nameof(Cvw);
}
}
