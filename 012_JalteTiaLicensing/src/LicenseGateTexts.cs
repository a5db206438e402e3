namespace JalteTia.Licensing;

/// <summary>The codes <see cref="LicenseGate"/> gives with a refusal, shown and logged with it.</summary>
public static class Código
{
    public const string SemLicença = "UC-L01";
    public const string LicençaInválida = "UC-L02";
    public const string LicençaVencida = "UC-L03";
    public const string OutroComputador = "UC-L04";
    public const string DataChecada = "UC-L05";
    public const string ProdutoAlterado = "UC-L06";
    public const string AtualizarAppInstaller = "UC-L07";
}

/// <summary>The pieces of <see cref="GateResult.Message"/> around the area's name, the reason and the code.</summary>
public static class Rótulos
{
    public const string SemLicença = ": needs a license. ";
    public const string SemLicença2 = ").";
    public const string AtualizarAppInstaller = ": install the product's update first. ";
    public const string AtualizarAppInstaller2 = ").";
    public const string Código = " (code ";
}
