namespace JalteTia.Geo.Cadastro;

/// <summary>Responsável técnico do registo: pessoa, formação, conselho e credenciamento.</summary>
public sealed record CadTechnician
{
    /// <summary>
    /// Fields defaults to an empty map, so a record built without it never yields null. At most one
    /// technician of the register is the default.
    /// </summary>
    public long Id { get; init; } public string Name { get; init; } = ""; public string Document { get; init; } = ""; public IReadOnlyDictionary<string, string> Fields { get; init; } = new Dictionary<string, string>();
    public string Formation { get; init; } = ""; public string Council { get; init; } = ""; public string Registration { get; init; } = ""; public string Credential { get; init; } = "";
    public string ResponsibilityKind { get; init; } = ""; public string ResponsibilityNumber { get; init; } = ""; public string Signature { get; init; } = ""; public string Company { get; init; } = "";
    public bool IsDefault { get; init; }
}
