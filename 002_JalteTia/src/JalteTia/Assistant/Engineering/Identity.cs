/*
 * Models an owner's registry status and the people a generated document speaks about.
 * OwnerStatus.Of turns a registry situation, a record type and an "espólio" answer into one of the
 * four status keys listed in All. Each status then supplies its wording, such as role words,
 * captions and registry labels, from localized string entries. Role and SingleRole read
 * DocPerson's company, gender and plurality checks to pick a word form. DocCivil joins address
 * parts into one line.
 */
using Localization;
using JalteTia.Core.Model;

namespace JalteTia.Assistant.Engineering;

/// <summary>
///   The registry's statement about an owner, together with whether the owner stands as an
///   "espólio".
/// </summary>
public sealed record OwnerStatus(string Key, bool Espolio)
{
    public const string EspolioTag = "PROPRIETARIO_ESPOLIO";

    /// <summary>
    /// Pairs each key that Of can return with a phrase, and Of returns only these four keys.
    /// </summary>
    public static readonly IReadOnlyList<(string Key, string Phrase)> All =
    [
        (StringTable.GetString36(), StringTable.BdS()), (StringTable.asK(), StringTable.Bds()), (StringTable.Qj(), StringTable.Bgb()), (StringTable.aVM(), StringTable.BdT())
    ];

    /// <summary>
    /// When the owner stands as an espólio, one fixed entry replaces the status key, whatever Key
    /// holds.
    /// </summary>
    public string TextKey => Espolio ? StringTable.aUR() : Key;

    /// <summary>
    /// True for the two keys that Of picks from the record type, and false for the two it picks
    /// from the situation.
    /// </summary>
    public bool Registered => Key == StringTable.GetString36() || Key == StringTable.asK();

    public bool Titled => Key == StringTable.Qj();

    public static OwnerStatus Of(string situacao, string tipoRegistro, string espolio)
    {
        var s = situacao.Trim();
        // The trimmed situation is checked first. The record-type prefix, compared
        // case-insensitively, decides only when the situation matches neither entry. Any other
        // input falls back to the default key.
        var key = s == StringTable.BGp()
            ? StringTable.Qj()
            : s == StringTable.BGQ()
                ? StringTable.aVM()
                : tipoRegistro.Trim().StartsWith(StringTable.BGq(), StringComparison.OrdinalIgnoreCase)
                    ? StringTable.asK()
                    : StringTable.GetString36();
        // The espólio flag comes from IsYes, so an empty value counts as no.
        return new OwnerStatus(key, IsYes(espolio));
    }

    public static OwnerStatus Of(SigefProperty p, ProjectData project)
        => OwnerStatus.Of(p.Situacao, p.TipoRegistro, project[StringTable.BGR()]);

    /// <summary>Any non-empty value other than the listed negative spellings counts as yes.</summary>
    public static bool IsYes(string value)
    {
        // The value is trimmed and lower-cased first, so the negative spellings match whatever
        // their case. Whitespace-only input gives false.
        var v = value.Trim().ToLowerInvariant();
        return v.Length > 0 && !(v == StringTable.GetString209() || v == StringTable.wx() || v == StringTable.GetString46() || v == StringTable.GetString17() || v == StringTable.aVZ());
    }

    /// <summary>
    /// Supplies the four word forms for this status. The two registered keys share the last tuple.
    /// </summary>
    private (string One, string Abbreviation, string Many, string ManyFeminine) Words
        => this.Key == StringTable.Qj()
            ? (StringTable.aVm(), StringTable.BGr(), StringTable.BGS(), StringTable.BGs())
            : this.Key == StringTable.aVM()
                ? (StringTable.BGT(), StringTable.BGt(), StringTable.BGU(), StringTable.BGu())
                : (StringTable.atQ(), StringTable.BGV(), StringTable.BGv(), StringTable.BGW());

    /// <summary>
    /// The order of the cases matters. A company always gets the abbreviation, even when its name
    /// reads as plural. A female plural is tested before the general plural.
    /// </summary>
    public string Role(DocPerson p) => p switch
    {
        { IsCompany: true } => this.Words.Abbreviation,
        { Gender: Gender.Female, IsPlural: true } => this.Words.ManyFeminine,
        { IsPlural: true } => this.Words.Many,
        var q => PersonIdentity.Inflect(q.Gender, this.Words.One, this.Words.Abbreviation)
    };

    /// <summary>
    /// Like Role, but it ignores plurality, so a plural name still gets a singular form.
    /// </summary>
    public string SingleRole(DocPerson p) => p.IsCompany ? this.Words.Abbreviation : PersonIdentity.Inflect(p.Gender, this.Words.One, this.Words.Abbreviation);

    /// <summary>
    /// Espólio overrides everything else, and plural takes precedence over neutral.
    /// </summary>
    public string Caption(bool plural, bool neutral = false) => this.Espolio ? StringTable.BGw() : plural
        ? this.Words.Many
        : neutral
            ? PersonIdentity.Inflect(Gender.Unknown, this.Words.One, this.Words.Abbreviation)
            : this.Words.One;

    /// <summary>
    /// Unlike Words, this gives each of the two registered keys its own caption.
    /// </summary>
    public string RegistryCaption
        => this.Key == StringTable.asK()
            ? StringTable.BGX()
            : this.Key == StringTable.Qj()
                ? StringTable.aWg()
                : this.Key == StringTable.aVM()
                    ? StringTable.BGx()
                    : StringTable.BGY();
}

/// <summary>A person a document can speak about.</summary>
public sealed record DocPerson(string Name, string Document, Gender Gender = Gender.Unknown, IdentityKind Identity = IdentityKind.None, string Rg = "", string RgIssuer = "", string RgUf = "")
{
    public string Name { get; init; } = Name;

    public string Document { get; init; } = Document;

    public Gender Gender { get; init; } = Gender;

    public IdentityKind Identity { get; init; } = Identity;

    public string Rg { get; init; } = Rg;

    public string RgIssuer { get; init; } = RgIssuer;

    public string RgUf { get; init; } = RgUf;

    /// <summary>
    /// Has no name or document, so HasData is false for it.
    /// </summary>
    public static DocPerson Empty { get; } = new(string.Empty, string.Empty, Gender.Unknown, IdentityKind.None, StringTable.os(), StringTable.os(), StringTable.os());

    public string Digits => PersonIdentity.Digits(this.Document);

    /// <summary>CNPJ rather than CPF: exactly fourteen digits.</summary>
    public bool IsCompany => this.Digits.Length == 14;

    public bool HasData => this.Name.Length > 0 || this.Document.Length > 0;

    /// <summary>
    /// A semicolon or another separator entry in the name marks several people.
    /// </summary>
    public bool IsPlural => this.Name.Contains(';', StringComparison.Ordinal) || this.Name.Contains(StringTable.GetString323(), StringComparison.Ordinal);

    public DocCivil? Civil { get; init; }
}

public sealed record DocCivil(string Nationality = "", string MaritalStatus = "", string Profession = "", string Address = "")
{
    public static string JoinAddress(string street, string number, string complement, string district, string town, string cep)
    {
        // The number gets its prefix only when non-empty. Blank parts are dropped before joining,
        // so a lone street "Rua A" comes out as just "Rua A" with no stray separators.
        var road = string.Join(StringTable.GetString205(), new[] { street.Trim(), number.Trim().Length > 0 ? StringTable.BgI() + number.Trim() : string.Empty, complement.Trim() }.Where(d => d.Length > 0)!);
        // When the street, number and complement are all blank, road is empty and is dropped the
        // same way. CEP gets its prefix only when present.
        return string.Join(StringTable.GetString205(), new[] { road, district.Trim(), town.Trim(), cep.Trim().Length > 0 ? StringTable.aUJ() + cep.Trim() : string.Empty }.Where(d => d.Length > 0)!);
    }
}
