namespace JalteTia.Geo.Sigef;

/// <summary>The identification sheet of a SIGEF workbook: the service, the holder and the property.</summary>
public sealed record SigefIdentification
{
    public string NaturezaServico { get; init; } = string.Empty;
    public string TipoPessoa { get; init; } = string.Empty;
    public string Nome { get; init; } = string.Empty;
    public string CpfCnpj { get; init; } = string.Empty;
    public string Denominacao { get; init; } = string.Empty;
    public string Situacao { get; init; } = string.Empty;
    public string Natureza { get; init; } = string.Empty;
    public string Sncr { get; init; } = string.Empty;
    public string Cns { get; init; } = string.Empty;
    public string TipoRegistro { get; init; } = string.Empty;
    public string Matricula { get; init; } = string.Empty;
    public string Municipios { get; init; } = string.Empty;

    /// <summary>
    /// Whether a field of the sheet is filled in a situation of the property: the registry
    /// fields (CNS, registry type, registration) only for a registered ("titulado") property, the
    /// SNCR code for a registered property or one in certification; every other field always.
    /// </summary>
    public static bool Applies(string field, string situacao)
    {
        var s = (situacao ?? string.Empty).Trim();
        bool registered = s.StartsWith("Imóvel Registrado", StringComparison.OrdinalIgnoreCase)
            || s.StartsWith("Titulado", StringComparison.OrdinalIgnoreCase)
            || s.StartsWith("Registrado", StringComparison.OrdinalIgnoreCase);
        return field switch
        {
            nameof(Cns) or nameof(TipoRegistro) or nameof(Matricula) => registered,
            nameof(Sncr) => registered || s.Contains("certifica", StringComparison.OrdinalIgnoreCase),
            _ => true,
        };
    }
}
