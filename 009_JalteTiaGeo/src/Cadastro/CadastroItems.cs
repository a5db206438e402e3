/*
 * Defines the field keys of a client record, the labels shown for them, and the records for an
 * expanded client, its uses, a search hit and a parcel. CadPerson stores field values in Fields
 * under the CadPersonKeys strings, Get reads them, and Label turns a key into display text.
 */
using Localization;

namespace JalteTia.Geo.Cadastro;

/// <summary>Chaves canônicas dos campos de cadastro do cliente.</summary>
public static class CadPersonKeys
{
    /// <summary>
    /// Get and Label match on these exact strings, so changing a value here leaves any Fields entry
    /// under the old string unreachable by its constant.
    /// </summary>
    public const string Identity = "identidade", Rg = "rg", RgIssuer = "rg_orgao", RgUf = "rg_uf", Gender = "genero", Nationality = "nacionalidade", MaritalStatus = "estado_civil", Profession = "profissao", Address = "endereco", Street = "endereco_logradouro", Number = "endereco_numero", Complement = "endereco_complemento", District = "endereco_bairro", City = "endereco_municipio", PostalCode = "endereco_cep", Phone = "telefone", Email = "email", Representative = "representante", RepresentativeDocument = "representante_cpf", RepresentativeIdentity = "representante_identidade", RepresentativeRg = "representante_rg", RepresentativeRgIssuer = "representante_rg_orgao", RepresentativeRgUf = "representante_rg_uf", RepresentativeGender = "representante_genero", Estate = "espolio", Notes = "observacoes";
    /// <summary>Keys of the name and the document in a diff: the two extra keys Label matches
    /// against StringTable values.</summary>
    public static readonly string Nome = StringTable.dY(), Cpf = StringTable.dJ();
    /// <summary>Campos capturados do cliente.</summary>
    public static IReadOnlyList<string> All { get; } = [.. new[] { Identity, Rg, RgIssuer, RgUf, Gender, Nationality, MaritalStatus, Profession, Address, Street, Number, Complement, District, City, PostalCode, Phone, Email, Representative, RepresentativeDocument, RepresentativeIdentity, RepresentativeRg, RepresentativeRgIssuer, RepresentativeRgUf, RepresentativeGender, Estate, Notes }];
    /// <summary>
    /// Constants are matched as case patterns, but Nome and Cpf are not constants, so their arms
    /// compare against fresh StringTable calls. Any other key comes back unchanged, e.g.
    /// Label("xyz") returns "xyz". Nome and Cpf are absent from All.
    /// </summary>
    public static string Label(string key) => key switch { Identity => CadastroText.Q13, Rg => CadastroText.Q10, RgIssuer => CadastroText.Q11, RgUf => CadastroText.Q12, Gender => CadastroText.Q9, Nationality => CadastroText.Q7, MaritalStatus => CadastroText.Q4, Profession => CadastroText.Q6, Address => CadastroText.Q1, Street => CadastroText.Q64, Number => CadastroText.Q65, Complement => CadastroText.Q66, District => CadastroText.Q67, City => CadastroText.Q68, PostalCode => CadastroText.Q69, Phone => CadastroText.Q3, Email => CadastroText.Q5, Representative => CadastroText.Q2, RepresentativeDocument => CadastroText.Q14, RepresentativeIdentity => CadastroText.Q15, RepresentativeRg => CadastroText.Q16, RepresentativeRgIssuer => CadastroText.Q17, RepresentativeRgUf => CadastroText.Q18, RepresentativeGender => CadastroText.Q19, Estate => CadastroText.Q20, Notes => CadastroText.Q18B, _ when key == StringTable.dY() => StringTable.UB(), _ when key == StringTable.dJ() => StringTable.fQ(), _ => key };
}

/// <summary>Uso do cliente em anexo.</summary>
public sealed record CadUse(string Project, string Role, DateTime Date);

/// <summary>Cliente expandido: cadastro, campos e anexos.</summary>
public sealed record CadPerson
{
    /// <summary>
    /// Defaults give empty strings, an empty dictionary and an empty array, so an instance built
    /// without those properties yields no nulls from them.
    /// </summary>
    public long Id { get; init; } public string Name { get; init; } = ""; public bool Company { get; init; } public string Document { get; init; } = ""; public IReadOnlyDictionary<string, string> Fields { get; init; } = new Dictionary<string, string>(); public DateTime? LastUse { get; init; } public IReadOnlyList<CadUse> Uses { get; init; } = Array.Empty<CadUse>();
    /// <summary>
    /// A missing key returns "" rather than throwing, so an absent field and an empty-valued one
    /// read the same.
    /// </summary>
    public string Get(string key) => Fields.TryGetValue(key, out var value) ? value : "";
    /// <summary>
    /// The flag passed to Mask is true when Company is set or when Digits(Document) has 14
    /// characters, even if Company is false.
    /// </summary>
    public string MaskedDocument => CadastroText.Mask(CadastroText.Tail(Document), Company || CadastroText.Digits(Document).Length == 14);
}

/// <summary>
/// Carries only the already-masked document and the last project name, not the raw Document or the
/// Uses list.
/// </summary>
public sealed record CadPersonHit(long Id, string Name, bool Company, string MaskedDocument, DateTime? LastUse, string LastProject);

/// <summary>Gleba com área em hectares e perímetro em metros.</summary>
public sealed record CadGleba(int Order, string Name, double AreaHa, double PerimeterM)
{
}
