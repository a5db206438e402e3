namespace cpk {
// Getters the Commands and Services files call that the table does not hold: each returns its own name (no string is decoded here).
internal partial class iqh {
public static string BnB() => nameof(BnB);
public static string aMb() => nameof(aMb);
public static string bVK() => nameof(bVK);
public static string cbS() => nameof(cbS);
public static string cbT() => nameof(cbT);
public static string cbs() => nameof(cbs);
public static string coM() => nameof(coM);
public static string coN() => nameof(coN);
public static string coO() => nameof(coO);
public static string coP() => nameof(coP);
public static string coQ() => nameof(coQ);
public static string coR() => nameof(coR);
public static string coT() => nameof(coT);
public static string coU() => nameof(coU);
public static string coV() => nameof(coV);
public static string col() => nameof(col);
public static string com() => nameof(com);
public static string con() => nameof(con);
public static string coo() => nameof(coo);
public static string cop() => nameof(cop);
public static string coq() => nameof(coq);
public static string cos() => nameof(cos);
public static string cot() => nameof(cot);
public static string cou() => nameof(cou);
}
}
