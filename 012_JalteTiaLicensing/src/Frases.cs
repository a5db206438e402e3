// Getters of the hidden string tables that the part uses and no table holds: each returns its own name.
namespace JalteTia.Licensing;

/// <summary>
/// Values come from nameof, so renaming a property changes the text every caller receives.
/// </summary>
internal static class FrasesClienteLicenca
{
    public static string AprovacaoForaDoFormato => nameof(AprovacaoForaDoFormato);
    public static string ChavePublicaDeProvaInvalida => nameof(ChavePublicaDeProvaInvalida);
    public static string CmpAuthenticodeSignatures => nameof(CmpAuthenticodeSignatures);
    public static string CmpChallenge => nameof(CmpChallenge);
    public static string CmpInstant => nameof(CmpInstant);
    public static string CmpMega => nameof(CmpMega);
    public static string CmpOis => nameof(CmpOis);
    public static string CmpOisCampo4 => nameof(CmpOisCampo4);
    public static string CmpRandomSalt8NoMostrarNome => nameof(CmpRandomSalt8NoMostrarNome);
    public static string CmpSecurityInfo => nameof(CmpSecurityInfo);
    public static string CmpSecurityInformation => nameof(CmpSecurityInformation);
    public static string CmpSecurityInformation3 => nameof(CmpSecurityInformation3);
    public static string CmpSi => nameof(CmpSi);
    public static string ConexuntoNome => nameof(ConexuntoNome);
    public static string Conta => nameof(Conta);
    public static string EXCompatFlags => nameof(EXCompatFlags);
    public static string GuidRel => nameof(GuidRel);
    public static string GuidS1Corp => nameof(GuidS1Corp);
    public static string S1CORP => nameof(S1CORP);
}

/// <summary>
/// Same pattern as above: no property reads any state, so each call returns the same text.
/// </summary>
internal static class FrasesSistema
{
    public static string ChaveProvaAusente => nameof(ChaveProvaAusente);
    public static string FormatoFusoDataHora => nameof(FormatoFusoDataHora);
    public static string MAIUSCULA_A => nameof(MAIUSCULA_A);
    public static string PropriedadeChaveEndosso => nameof(PropriedadeChaveEndosso);
    public static string PropriedadeChaveEndossoRsa => nameof(PropriedadeChaveEndossoRsa);
    public static string ProvedorCriptoPlataforma => nameof(ProvedorCriptoPlataforma);
}
