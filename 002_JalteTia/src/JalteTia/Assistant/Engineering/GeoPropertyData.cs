/*
 * Defines a fixed schema of property and technical-responsible fields, each backed either by a
 * perimeter property field (its Quadro) or by a project-settings tag, and moves their values
 * between the drawing and a data panel. Read gathers current values from the document's project
 * settings and the perimeter's property, and flags each as visible, missing or equal to the
 * imported snapshot. Applies and Shown decide visibility from the property situation and from
 * other fields' values. Write first completes and normalizes the entered pairs, then sends
 * Quadro-backed values to SigefSheet.SetFields and tag-backed values into a cloned ProjectData
 * that ProjectStamp.Apply writes back. ProfileOf and FillFromProfile copy Profile-flagged tags
 * from one drawing to another, and MarkImported stores the JSON snapshot on the perimeter polyline
 * that Imported later reads.
 */
using System.Globalization;
using System.IO;
using System.Text.Json.Nodes;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Editor.Sheets;
using JalteTia.Geo.Points;
using JalteTia.Geo.Sigef;

namespace JalteTia.Assistant.Engineering;

public static class GeoPropertyData
{
    /// <summary>
    /// Group name for the property's own data, including registry, owner, possessor and
    /// representative fields.
    /// </summary>
    public const string GroupProperty = "imovel";
    /// <summary>
    /// Group name for the technical responsible and company fields.
    /// </summary>
    public const string GroupTechnical = "tecnico";
    public const string UndoName = "DADOSIMOVEL";

    /// <summary>
    /// App-data key on the perimeter polyline that holds the JSON snapshot of imported values:
    /// MarkImported writes it and Imported reads it.
    /// </summary>
    public const string ImportedRecord = "UMB_GEO_ODS";
    /// <summary>
    /// Project tag of the certificate file; Write gives this tag the certificate adopter instead of
    /// the image adopter.
    /// </summary>
    public const string CertificateTag = "CERTIDAO_ARQUIVO";

    /// <summary>
    /// Culture used to parse the folio count and to parse and format the three date fields.
    /// </summary>
    private static readonly CultureInfo Brazil = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Order matters: Read returns values in this order and Field returns the first entry that
    /// matches. An entry with a null Tag is read through its Quadro from the perimeter property; an
    /// entry with a Tag is read from project settings. Profile entries are copied between drawings,
    /// and Optional entries never count as missing. Every Profile entry here has a Tag, which
    /// ProfileOf and FillFromProfile rely on.
    /// </summary>
    private static readonly IReadOnlyList<GeoDataField> Schema =
    [
        new(SigefModel.KeyPropertyName, "Nome do Imóvel", GroupProperty, SigefModel.KeyPropertyName),
        new(SigefModel.KeyAreaName, "Nome da Área", GroupProperty, SigefModel.QuadroAreaName, ProjectStamp.PropertyNameTag, false, false, "Como aparece no selo"),
        new(SigefModel.KeyOwnerDocument, "CPF/CNPJ do Proprietário", GroupProperty, SigefModel.KeyOwnerDocument),
        new(SigefModel.KeyOwnerName, "Nome do Proprietário", GroupProperty, SigefModel.KeyOwnerName, null, false, false, "Como consta na matrícula"),
        new(SigefModel.KeySituation, "Imóvel Situação", GroupProperty, SigefModel.KeySituation),
        new(SigefModel.KeyMunicipality, "Município", GroupProperty, null, Tag: ProjectStamp.ManagingMunicipalityTag),
        new(SigefModel.KeyRegistryType, "Tipo de Registro", GroupProperty, SigefModel.KeyRegistryType),
        new(SigefModel.KeyRegistrationNumber, "Matrícula", GroupProperty, SigefModel.KeyRegistrationNumber),
        new(SigefModel.KeyUrbanRegistry, "Registro Urbano", GroupProperty, null, ProjectStamp.UrbanRegistryTag, false, true, "Inscrição imobiliária"),
        new(SigefModel.KeyPreviousRegistration, "Matrícula Anterior", GroupProperty, null, Tag: ProjectStamp.PreviousRegistrationTag),
        new(SigefModel.KeyPreviousOffice, "Serventia Anterior", GroupProperty, null, Tag: ProjectStamp.PreviousOfficeTag),
        new(SigefModel.KeyPreviousRegistrationDate, "Data da Matrícula Anterior", GroupProperty, null, ProjectStamp.PreviousRegistrationDateTag, false, true, "dd/mm/aaaa"),
        new(SigefModel.KeyRequirementOrigin, "Origem do Requerimento", GroupProperty, null, ProjectStamp.RequirementOriginTag, false, true, "Requerimento ou ofício"),
        new(SigefModel.KeyFolioCount, "Quantidade de Folhas", GroupProperty, null, Tag: ProjectStamp.CartorioFolioCountTag, Optional: true),
        new(SigefModel.KeyCertifiedArea, "Área Certificada (m²)", GroupProperty, SigefModel.KeyCertifiedArea),
        new(SigefModel.KeyRegistryOffice, "Serventia", GroupProperty, null, Tag: ProjectStamp.CartorioOfficeTag),
        new(SigefModel.KeyRegistryMunicipality, "Município da Certidão", GroupProperty, SigefModel.KeyRegistryMunicipality),
        new(SigefModel.KeyDescription, "Descrição", GroupProperty, null, ProjectStamp.DescriptionTag, false, true, "Texto da matrícula"),
        new(SigefModel.KeyRegistrationDate, "Data da Matrícula", GroupProperty, null, ProjectStamp.RegistrationDateTag, false, true, "dd/mm/aaaa"),
        new(SigefModel.KeyCertificateFile, "Arquivo da Certidão", GroupProperty, null, CertificateTag, false, true, ".jpg, .png, .bmp, .tif"),
        new(SigefModel.KeyRemarks, "Observações", GroupProperty, null, ProjectStamp.RemarksTag, false, true, "Texto livre"),
        new(SigefModel.KeyOwnerDocumentType, "Documento do Proprietário", GroupProperty, null, ProjectStamp.OwnerDocumentTypeTag, false, true, "CIN, RG, CNH..."),
        new(SigefModel.KeyOwnerDocumentNumber, "Número do Documento", GroupProperty, null, Tag: ProjectStamp.OwnerDocumentNumberTag, Optional: true),
        new(SigefModel.KeyOwnerDocumentIssuer, "Órgão Expedidor", GroupProperty, null, ProjectStamp.OwnerDocumentIssuerTag, false, true, "SSP"),
        new(SigefModel.KeyOwnerDocumentState, "UF do Órgão Expedidor", GroupProperty, null, ProjectStamp.OwnerDocumentStateTag, false, true, "UF"),
        new(SigefModel.KeyOwnerSex, "Sexo do Proprietário", GroupProperty, null, Tag: ProjectStamp.OwnerSexTag, Optional: true),
        new(SigefModel.KeyOwnerNationality, "Nacionalidade", GroupProperty, null, ProjectStamp.OwnerNationalityTag, false, true, "Brasileira"),
        new(SigefModel.KeyOwnerMaritalStatus, "Estado Civil", GroupProperty, null, Tag: ProjectStamp.OwnerMaritalStatusTag, Optional: true),
        new(SigefModel.KeyOwnerOccupation, "Profissão", GroupProperty, null, ProjectStamp.OwnerOccupationTag, false, true, "Agricultor(a)"),
        new(SigefModel.KeyOwnerStreet, "Logradouro", GroupProperty, null, ProjectStamp.OwnerStreetTag, false, true, "Rua, avenida, estrada..."),
        new(SigefModel.KeyOwnerNumber, "Número", GroupProperty, null, Tag: ProjectStamp.OwnerNumberTag, Optional: true),
        new(SigefModel.KeyOwnerComplement, "Complemento", GroupProperty, null, Tag: ProjectStamp.OwnerComplementTag, Optional: true),
        new(SigefModel.KeyOwnerDistrict, "Bairro", GroupProperty, null, Tag: ProjectStamp.OwnerDistrictTag, Optional: true),
        new(SigefModel.KeyOwnerCity, "Cidade", GroupProperty, null, ProjectStamp.OwnerCityTag, false, true, "Nome do município"),
        new(SigefModel.KeyOwnerPostalCode, "CEP", GroupProperty, null, ProjectStamp.OwnerPostalCodeTag, false, true, "00000-000"),
        new(SigefModel.KeyOwnerRegistered, "Possuidor é Proprietário?", GroupProperty, null, ProjectStamp.OwnerRegisteredTag, false, true, "Sim ou Não"),
        new(SigefModel.KeyRepresentativeName, "Nome do Representante", GroupProperty, null, Tag: ProjectStamp.RepresentativeNameTag, Optional: true),
        new(SigefModel.KeyRepresentativeCpf, "CPF do Representante", GroupProperty, null, Tag: ProjectStamp.RepresentativeCpfTag, Optional: true),
        new(SigefModel.KeyRepresentativeDocumentType, "Documento do Representante", GroupProperty, null, Tag: ProjectStamp.RepresentativeDocumentTypeTag, Optional: true),
        new(SigefModel.KeyRepresentativeDocumentNumber, "Número do Documento do Representante", GroupProperty, null, Tag: ProjectStamp.RepresentativeDocumentNumberTag, Optional: true),
        new(SigefModel.KeyRepresentativeDocumentIssuer, "Órgão Expedidor do Representante", GroupProperty, null, Tag: ProjectStamp.RepresentativeDocumentIssuerTag, Optional: true),
        new(SigefModel.KeyRepresentativeDocumentState, "UF do Documento do Representante", GroupProperty, null, Tag: ProjectStamp.RepresentativeDocumentStateTag, Optional: true),
        new(SigefModel.KeyRepresentativeSex, "Sexo do Representante", GroupProperty, null, Tag: ProjectStamp.RepresentativeSexTag, Optional: true),
        new(SigefModel.KeyAuthorizationCode, "Código de Autorização", GroupProperty, null, ProjectStamp.AuthorizationTag, false, true, "UUID"),
        new(SigefModel.KeyAuthorizationDate, "Data da Autorização", GroupProperty, null, ProjectStamp.AuthorizationDateTag, false, true, "dd/mm/aaaa"),
        new(SigefModel.KeyRelayLetter, "Carta de Retransmissão", GroupProperty, null, ProjectStamp.RelayLetterTag, false, true, "Nº da carta"),
        new(SigefModel.KeyTechnicianName, "Responsável Técnico", GroupTechnical, null, Tag: ProjectStamp.TechnicianTag, Profile: true),
        new(SigefModel.KeyTechnicianEmail, "E-mail do Responsável", GroupTechnical, null, Tag: ProjectStamp.TechnicianEmailTag, Profile: true, Optional: true),
        new(SigefModel.KeyTechnicianPhone, "Telefone do Responsável", GroupTechnical, null, ProjectStamp.TechnicianPhoneTag, true, true, "(00) 00000-0000"),
        new(SigefModel.KeyRtKind, "Documento do Responsável", GroupTechnical, null, ProjectStamp.RtKindTag, true, true, "CREA, CAU ou OUTRO"),
        new(SigefModel.KeyTechnicianCouncil, "Conselho Profissional", GroupTechnical, null, Tag: ProjectStamp.TechnicianCouncilTag, Profile: true),
        new(SigefModel.KeyCredential, "Código de Credenciamento", GroupTechnical, null, Tag: ProjectStamp.CredentialTag, Profile: true),
        new(SigefModel.KeyTechnicianCpf, "CPF do Responsável Técnico", GroupTechnical, null, Tag: ProjectStamp.TechnicianCpfTag, Profile: true, Optional: true),
        new(SigefModel.KeyRtDocumentType, "Tipo de Documento do Responsável", GroupTechnical, null, Tag: ProjectStamp.RtDocumentTypeTag, Profile: true, Optional: true),
        new(SigefModel.KeyRtDocumentNumber, "Número do Documento", GroupTechnical, null, Tag: ProjectStamp.RtDocumentNumberTag, Profile: true, Optional: true),
        new(SigefModel.KeyRtDocumentIssuer, "Órgão Expedidor do Responsável", GroupTechnical, null, Tag: ProjectStamp.RtDocumentIssuerTag, Profile: true, Optional: true),
        new(SigefModel.KeyRtDocumentState, "UF do Documento do Responsável", GroupTechnical, null, Tag: ProjectStamp.RtDocumentStateTag, Profile: true, Optional: true),
        new(SigefModel.KeyRtSex, "Sexo do Responsável", GroupTechnical, null, Tag: ProjectStamp.RtSexTag, Profile: true, Optional: true),
        new(SigefModel.KeyArtNumber, "Número da ART", GroupTechnical, null, Tag: ProjectStamp.ArtTag),
        new(SigefModel.KeyCompanyName, "Empresa", GroupTechnical, null, Tag: ProjectStamp.CompanyTag, Profile: true),
        new(SigefModel.KeyMemorialNumber, "Número do Memorial", GroupTechnical, null, Tag: ProjectStamp.MemorialTag, Optional: true),
        new(SigefModel.KeyCompanyCnpj, "CNPJ da Empresa", GroupTechnical, null, Tag: ProjectStamp.CompanyCnpjTag, Optional: true),
        new(SigefModel.KeyPropertyCode, "Código do Imóvel", GroupTechnical, null, Tag: ProjectStamp.PropertyCodeTag, Optional: true),
        new(SigefModel.KeyProtocol, "Protocolo", GroupTechnical, null, Tag: ProjectStamp.ProtocolTag, Optional: true),
    ];

    /// <summary>
    /// Choices offered for the owner-registered field, the "no" answer listed first.
    /// </summary>
    private static readonly string[] OwnerStatusChoices = [SigefModel.OwnerRegisteredNo, SigefModel.OwnerRegisteredYes];
    /// <summary>
    /// Accepted responsible-document kinds; also the prefixes that ResponsibilityDocument treats as
    /// already present.
    /// </summary>
    public static readonly string[] RtDocumentKinds = ["CREA", "CAU", "OUTRO"];

    public static IReadOnlyList<GeoDataField> Fields => Schema;

    /// <summary>
    /// Matches the trimmed text against key, label, tag or Quadro, ignoring case, so the panel can
    /// address a field by any of them. The first entry in schema order wins. Null entry members
    /// never equal the text, and an unknown name gives null.
    /// </summary>
    public static GeoDataField? Field(string key)
    {
        string text = key.Trim();
        return Schema.FirstOrDefault(entry =>
            string.Equals(entry.Key, text, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(entry.Label, text, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(entry.Tag, text, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(entry.Quadro, text, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>O campo da chave, ou nulo quando a chave está em branco.</summary>
    public static GeoDataField? OfMissing(string key)
    {
        // Blank input returns null before any search is made.
        return key.Trim().Length == 0 ? null : Field(key);
    }

    /// <summary>Se o campo se aplica à situação do imóvel.</summary>
    public static bool Applies(string key, SigefProperty p)
    {
        // A property with a blank situation is treated as rural, so a new property gets the rural
        // field set.
        string situation = p.Situacao.Trim().Length > 0 ? p.Situacao.Trim() : SigefModel.SituationRural;
        // Registry fields apply only to rural properties, and the urban registry field also needs
        // a registry type starting with the urban prefix. Previous-registration fields and the
        // requirement origin apply only to the urban situation. The folio count applies only to
        // the transfer situation, and the certified area applies everywhere except transfer. Any
        // other key always applies.
        return key switch
        {
            SigefModel.KeyRegistryType or SigefModel.KeyRegistrationDate or SigefModel.KeyMunicipality or SigefModel.KeyRegistryOffice
                or SigefModel.KeyRegistryMunicipality or SigefModel.KeyRegistrationNumber or SigefModel.KeyDescription or SigefModel.KeyCertificateFile
                => Equals(situation, SigefModel.SituationRural),
            SigefModel.KeyUrbanRegistry =>
                Equals(situation, SigefModel.SituationRural) &&
                p.TipoRegistro.Trim().StartsWith(SigefModel.TipoRegistroUrbano, StringComparison.OrdinalIgnoreCase),
            SigefModel.KeyPreviousOffice or SigefModel.KeyPreviousRegistration
                or SigefModel.KeyPreviousRegistrationDate or SigefModel.KeyRequirementOrigin
                => Equals(situation, SigefModel.SituationUrban),
            SigefModel.KeyFolioCount
                => Equals(situation, SigefModel.SituationTransfer),
            SigefModel.KeyCertifiedArea => !Equals(situation, SigefModel.SituationTransfer),
            _ => true,
        };
    }

    /// <summary>Se o campo aparece no papel dado o que os outros campos já dizem.</summary>
    public static bool Shown(string key, SigefProperty p, Func<string, string> value)
    {
        // A field that does not fit the situation stays hidden whatever the other values say.
        if (!Applies(key, p))
        {
            return false;
        }

        // An owner document of exactly 14 digits, as with "12.345.678/0001-90", sets this flag.
        // This hides the owner's personal identity fields and shows the representative fields.
        bool native = PersonIdentity.Digits(value(SigefModel.KeyOwnerDocument)).Length == 14;
        // Representative fields appear for a 14-digit owner document, or when the owner-registered
        // answer is yes.
        bool photographed = native || OwnerStatus.IsYes(value(SigefModel.KeyOwnerRegistered));
        // Owner cases are tested before the possessor-prefix guard, so owner keys never fall into
        // it. Document number, issuer and state are hidden whenever the matching document type
        // parses as Cin. The authorization date is shown only once an authorization code has been
        // typed.
        return key switch
        {
            SigefModel.KeyOwnerDocumentType or SigefModel.KeyOwnerSex => !native,
            SigefModel.KeyOwnerDocumentNumber or SigefModel.KeyOwnerDocumentIssuer or SigefModel.KeyOwnerDocumentState
                => !native && PersonIdentity.ParseIdentity(value(SigefModel.KeyOwnerDocumentType)) != IdentityKind.Cin,
            SigefModel.KeyOwnerRegistered => !native,
            SigefModel.KeyOwnerNationality or SigefModel.KeyOwnerMaritalStatus or SigefModel.KeyOwnerOccupation
                => !native && !OwnerStatus.IsYes(value(SigefModel.KeyOwnerRegistered)),

            _ when key.StartsWith(SigefModel.KeyPossessorPrefix, StringComparison.Ordinal)
                => !OwnerStatus.IsYes(value(SigefModel.KeyOwnerRegistered)),

            SigefModel.KeyRepresentativeCpf or SigefModel.KeyRepresentativeName
                or SigefModel.KeyRepresentativeDocumentType or SigefModel.KeyRepresentativeSex => photographed,
            SigefModel.KeyRepresentativeDocumentNumber or SigefModel.KeyRepresentativeDocumentIssuer or SigefModel.KeyRepresentativeDocumentState
                => photographed && PersonIdentity.ParseIdentity(value(SigefModel.KeyRepresentativeDocumentType)) != IdentityKind.Cin,
            SigefModel.KeyRtDocumentNumber or SigefModel.KeyRtDocumentIssuer or SigefModel.KeyRtDocumentState
                => PersonIdentity.ParseIdentity(value(SigefModel.KeyRtDocumentType)) != IdentityKind.Cin,
            SigefModel.KeyAuthorizationDate => value(SigefModel.KeyAuthorizationCode).Trim().Length > 0,
            _ => true,
        };
    }

    /// <summary>As opções do campo no papel, para o painel mostrar o mesmo universo que o desenho oferece.</summary>
    public static IReadOnlyList<string>? Options(GeoDataField f)
    {
        // The situation and registry-type choices come from the sheet field's own options,
        // evaluated on the default model, so the panel offers what the drawing does. Any key
        // ending in the document-type or sex suffix gets the shared identity or gender list. Null
        // means free text.
        return f.Key switch
        {
            SigefModel.KeySituation or SigefModel.KeyRegistryType => SigefSheet.Field(f.Quadro!)?.Options?.Invoke(SigefModel.Default),
            SigefModel.KeyOwnerRegistered => OwnerStatusChoices,
            SigefModel.KeyOwnerMaritalStatus => PersonIdentity.MaritalChoices,
            SigefModel.KeyRtKind => RtDocumentKinds,
            _ when f.Key.EndsWith(SigefModel.SuffixDocumentType, StringComparison.Ordinal) => PersonIdentity.IdentityChoices,
            _ when f.Key.EndsWith(SigefModel.SuffixSex, StringComparison.Ordinal) => PersonIdentity.GenderChoices,
            _ => null,
        };
    }

    /// <summary>O tipo de documento do responsável: o informado, se reconhecido, ou o deduzido da sigla do conselho.</summary>
    public static string RtKind(string kind, string council)
    {
        // A recognised typed kind wins after trimming and uppercasing, so " cau " gives "CAU".
        string typed = kind.Trim().ToUpperInvariant();
        if (RtDocumentKinds.Contains(typed))
        {
            return typed;
        }

        // Otherwise the kind is deduced from the council abbreviation prefix: CREA and CAU map to
        // themselves, CFT maps to OUTRO, and anything else gives an empty string.
        string sigla = council.Trim().ToUpperInvariant();
        return sigla switch
        {
            _ when sigla.StartsWith(SigefModel.TitleCrea, StringComparison.Ordinal) => "CREA",
            _ when sigla.StartsWith(SigefModel.TitleCau, StringComparison.Ordinal) => "CAU",
            _ when sigla.StartsWith(SigefModel.TitleCft, StringComparison.Ordinal) => "OUTRO",
            _ => string.Empty,
        };
    }

    /// <summary>O número do documento com o tipo à frente, salvo se o número já começa por um tipo.</summary>
    public static string ResponsibilityDocument(string kind, string council, string number)
    {
        // An empty number, or one already starting with CREA, CAU or OUTRO in any case, comes back
        // only trimmed and never gets a second prefix.
        string typed = number.Trim();
        if (typed.Length == 0 || RtDocumentKinds.Any(prefix => typed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
        {
            return typed;
        }

        // With kind "" and council "CREA-SP", the number "12345" becomes "CREA", the office-code
        // separator, then "12345". If no kind can be deduced, the bare number is returned.
        string siglum = RtKind(kind, council);
        return siglum.Length > 0 ? siglum + SigefModel.SeparatorOfficeCode + typed : typed;
    }

    /// <summary>Os valores atuais do selo de autoria e do perímetro lógico, para alimentar o painel.</summary>
    public static List<GeoDataValue> Read(Document d)
    {
        // Reads the perimeter first; the overload below accepts a null state.
        return Read(d, GeoPerimeter.Read(d));
    }

    /// <summary>Como <see cref="Read(Document)"/>, com o perímetro já lido.</summary>
    public static List<GeoDataValue> Read(Document d, GeoState? state)
    {
        // The perimeter's property supplies the Quadro-backed values, and the imported snapshot
        // comes from the same perimeter.
        var people = SigefSheet.PropertyOf(state);
        var source = Imported(state);

        // Lets Shown ask for other fields' current values by key. A key unknown to Field gives an
        // empty string.
        string ValueOf(string key)
        {
            var f = Field(key);
            return f == null ? string.Empty : Of(f, people, d.Settings.Project);
        }

        // The imported flag is set only for a non-empty value that equals the snapshot exactly. A
        // field counts as missing only when it is visible, not Optional and empty, so hidden
        // required fields never block completion.
        return Schema.Select(entry =>
        {
            string value = Of(entry, people, d.Settings.Project);
            bool visible = Shown(entry.Key, people, ValueOf);
            return new GeoDataValue(entry, value, value.Length > 0 && source.TryGetValue(entry.Key, out string? imported) && imported == value,
                 visible && !entry.Optional && value.Length == 0, visible);
        }).ToList();
    }

    /// <summary>Campos obrigatórios visíveis ainda sem valor.</summary>
    public static List<GeoDataValue> Missing(Document d)
    {
        // Runs a full Read and keeps only the entries flagged as missing.
        return Read(d).Where(value => value.Missing).ToList();
    }

    public static string MissingText(int count)
    {
        // Zero gives an empty string so callers can show nothing; one uses the singular sentence
        // and higher counts the plural.
        return count switch
        {
            0 => string.Empty,
            1 => "Falta 1 dado obrigatório da memória descritiva.",
            _ => $"Faltam {count} dados obrigatórios da memória descritiva.",
        };
    }

    /// <summary>A procedência do imóvel: o tipo e o número do registro, a serventia e a data.</summary>
    public static string CertificateOrigin(Func<string, string> value)
    {
        // Without a registration number the whole origin line is left out, even if office and date
        // are set.
        string ata = value(SigefModel.KeyRegistrationNumber).Trim();
        if (ata.Length == 0)
        {
            return string.Empty;
        }

        // The instrument noun depends on whether the registry type starts with the prefix from
        // PersonIdentity.
        string documento = value(SigefModel.KeyRegistryType).Trim().StartsWith(PersonIdentity.MinorPrefix, StringComparison.OrdinalIgnoreCase)
            ? ProtocolTerms.InstrumentHealth
            : ProtocolTerms.InstrumentCertificateNoun;
        // The result has the form "Origem: " plus instrument, separator and number, then ",
        // office" when an office is set, then " — date" when a date is set. With number 1234 and
        // no office or date, only the first part remains.
        var partes = new List<string> { "Origem: " + documento + SigefModel.SeparatorOfficeCode + ata };
        string livro = value(SigefModel.KeyRegistryOffice).Trim();
        if (livro.Length > 0)
        {
            partes.Add(livro);
        }

        string origem = string.Join(", ", partes);
        string portalCartorio = value(SigefModel.KeyRegistrationDate).Trim();
        return portalCartorio.Length > 0 ? origem + " — " + portalCartorio : origem;
    }

    public static string CertificateOrigin(Document d)
    {
        var valores = Read(d);
        // Looks up each key among all read values, hidden ones included; a key not in the list
        // gives an empty string.
        return CertificateOrigin(campo => valores.FirstOrDefault(v => v.Field.Key == campo)?.Value ?? string.Empty);
    }

    /// <summary>Os valores de identificação já gravados no DWG aberto, por tag, para pré-preencher outro desenho.</summary>
    public static Dictionary<string, string> ProfileOf(Document d)
    {
        // Ordinal keys, because the result is keyed by exact project tag names.
        var profile = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var field in Schema.Where(field => field.Profile))
        {
            string tag = field.Tag!;
            // Empty tag values are skipped, so a blank never overwrites anything in the receiving
            // drawing.
            string value = d.Settings.Project[tag];
            if (value.Length != 0)
            {
                // For image tags the resolved path from ProjectStamp.ImagePath is stored when it
                // returns one, otherwise the raw stored value.
                profile[tag] = JalteTia.Core.Model.ProjectData.ImageTags.Contains(tag)
                    ? ProjectStamp.ImagePath(d, tag) ?? value
                    : value;
            }
        }

        return profile;
    }

    /// <summary>Preenche os campos de identificação que a planta aberta ainda não tem, dos valores de <see cref="ProfileOf"/>.</summary>
    public static int FillFromProfile(EditorSession s, Transaction tr, IReadOnlyDictionary<string, string> profile)
    {
        // A null or empty profile changes nothing and reports zero.
        if (profile == null || profile.Count == 0)
        {
            return 0;
        }

        var d = s.Document;
        // Edits go into a clone and are applied together through ProjectStamp.Apply, and only when
        // at least one tag changed.
        var settings = d.Settings.Project.Clone();
        int changed = 0;
        foreach (var field in Schema.Where(entry => entry.Profile))
        {
            string tag = field.Tag!;
            // A tag the drawing already has is never overwritten, and blank or missing profile
            // values are skipped.
            if (settings[tag].Length != 0 || !profile.TryGetValue(tag, out string? value) || value.Trim().Length == 0)
            {
                continue;
            }

            // An image tag is adopted relative to this drawing's file path. Argument, IO, access
            // or not-supported failures skip only that tag; other exceptions propagate.
            if (JalteTia.Core.Model.ProjectData.ImageTags.Contains(tag))
            {
                try
                {
                    value = ProjectStamp.AdoptLogo(value, d.FilePath, true);
                }
                catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException)
                {
                    continue;
                }
            }

            settings[tag] = value;
            changed++;
        }

        if (changed > 0)
        {
            ProjectStamp.Apply(d, tr, s.TextMeasurer, settings);
        }

        // Returns the number of tags filled, zero when the profile supplied nothing new.
        return changed;
    }

    /// <summary>Valida e grava o que o painel entregou; chaves desconhecidas e valores recusados voltam como erros.</summary>
    public static (int Updated, List<string> Errors) Write(EditorSession s, Transaction tr, IEnumerable<(string Key, string Value)> values,
        Func<string, string>? image = null, Func<string, string>? certificate = null)
    {
        // Errors collect messages rather than throwing. Quadro-backed changes are gathered in
        // people and written after the project stamp.
        var d = s.Document;
        var errors = new List<string>();
        var people = new List<(string Key, string Value)>();
        var project = d.Settings.Project.Clone();
        int updated = 0;
        // The values are copied into a list because Completed may append registry office and
        // municipality pairs to it before validation.
        foreach (var (key, entered) in Completed([.. values], project))
        {
            // Normalize reports unknown keys and refused values as errors, and Field is looked up
            // only for accepted values.
            var (value, error) = Normalize(key, entered);
            var field = error == null ? Field(key) : null;
            if (field == null)
            {
                errors.Add(error ?? key);
                continue;
            }

            // Quadro-backed fields take this path even when they also carry a Tag. Each is queued
            // only if it differs from the value Of currently reads, and the perimeter is read
            // again for every such field.
            if (field is { Quadro: { } person })
            {
                if (Of(field, SigefSheet.PropertyOf(GeoPerimeter.Read(d)), project) != (value ?? string.Empty))
                {
                    people.Add((person, value));
                }

                continue;
            }

            string tag = field.Tag!;
            string target = value ?? string.Empty;
            // The certificate tag uses the certificate adopter, image tags use the image adopter,
            // and other tags have none.
            Func<string, string>? adopt = tag == CertificateTag ? certificate
                : JalteTia.Core.Model.ProjectData.ImageTags.Contains(tag) ? image : null;
            // Adoption runs only for a non-empty value that differs from the stored one, so saving
            // the same path again does not adopt the file again.
            if (adopt != null && target.Length > 0 && target != project[tag])
            {
                try
                {
                    target = adopt(target);
                }
                catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException)
                {
                    errors.Add(field.Label + ": " + ex.Message);
                    continue;
                }
            }

            // Only real changes count toward the updated total.
            if (project[tag] != target)
            {
                project[tag] = target;
                updated++;
            }
        }

        // The stamp is rewritten only when the edited clone differs from the document's current
        // project settings.
        if (!project.SameAs(d.Settings.Project))
        {
            ProjectStamp.Apply(d, tr, s.TextMeasurer, project);
        }

        if (people.Count > 0)
        {
            // The sheet's own update count and errors are merged into the result.
            var (updatedPeople, libraryErrors) = SigefSheet.SetFields(s, tr, people);
            updated += updatedPeople;
            errors.AddRange(libraryErrors);
        }

        // Stamps are refreshed once, and only when at least one value changed.
        if (updated > 0)
        {
            GeoSheet.RefreshStamps(s, tr);
        }

        return (updated, errors);
    }

    /// <summary>Pelo cartório encontrado a partir do valor informado, acrescenta a serventia e o município que ainda
    /// não vieram nem estão gravados. Campo já preenchido nunca é sobrescrito.</summary>
    internal static List<(string, string)> Completed(List<(string Key, string Value)> values, JalteTia.Core.Model.ProjectData project)
    {
        // Uses the last registry-municipality entry in the batch. Nothing is added when it is
        // empty or CartorioRegistry.Find finds no office.
        string typed = values.LastOrDefault(value => value.Key == SigefModel.KeyRegistryMunicipality).Value ?? string.Empty;
        if (typed.Length == 0 || CartorioRegistry.Find(typed) is not { } office)
        {
            return values;
        }

        // The office name is added only when the batch lacks the office key and the project's
        // office tag is blank after trimming, so a stored or entered value always wins.
        if (!values.Any(value => value.Key == SigefModel.KeyRegistryOffice) && project[ProjectStamp.CartorioOfficeTag].Trim().Length == 0)
        {
            values.Add((SigefModel.KeyRegistryOffice, office.OfficeName));
        }

        if (!values.Any(value => value.Key == SigefModel.KeyMunicipality) && project[ProjectStamp.ManagingMunicipalityTag].Trim().Length == 0)
        {
            // Same rule for the managing municipality. The list passed in is changed in place and
            // returned.
            values.Add((SigefModel.KeyMunicipality, office.Municipality));
        }

        return values;
    }

    /// <summary>O texto numa linha só, com os espaços em branco reduzidos a um espaço.</summary>
    public static string OneLine(string text)
    {
        // A null separator array splits on whitespace, and empty entries are dropped, so "a\n  b"
        // becomes "a b".
        return string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>Valida e formata o valor de um campo; devolve o erro quando o valor é recusado.</summary>
    public static (string? Value, string? Error) Normalize(string key, string value)
    {
        var entry = Field(key);
        if (entry == null)
        {
            // The error lists every accepted key in schema order.
            return (null, $"Campo desconhecido: {key}. Aceitos: {string.Join(", ", Schema.Select(static item => item.Key))}.");
        }

        // A null value is treated as empty, and surrounding whitespace is trimmed.
        string text = (value ?? string.Empty).Trim();
        if (entry.Quadro is { } quadro)
        {
            // Quadro-backed fields use the sheet's own validation, including for empty text.
            return SigefSheet.Normalize(quadro, text);
        }

        // Limpar um dado é aceito; só o que tem o formato errado é recusado.
        if (text.Length == 0)
        {
            return (text, null);
        }

        switch (entry.Key)
        {
            case SigefModel.KeyCompanyCnpj:
            {
                // The CNPJ needs exactly 14 digits and may contain only digits, dots, slashes and
                // dashes. "12345678000190" is stored as "12.345.678/0001-90".
                string digits = new(text.Where(char.IsAsciiDigit).ToArray());
                if (digits.Length != 14 || !text.All(c => char.IsAsciiDigit(c) || "./-".Contains(c)))
                {
                    return (null, $"{entry.Label}: “{text}” não é um CNPJ de 14 dígitos (00.000.000/0000-00).");
                }

                return ($"{digits[..2]}.{digits.Substring(2, 3)}.{digits.Substring(5, 3)}/{digits.Substring(8, 4)}-{digits[12..]}", null);
            }
            case SigefModel.KeyCredential:
            {
                // The credential is checked and stored in upper case.
                if (!SigefCatalog.IsCredential(text.ToUpperInvariant()))
                {
                    return (null, $"{entry.Label}: “{text}” não é um código de credenciamento reconhecido.");
                }

                return (text.ToUpperInvariant(), null);
            }
            case SigefModel.KeyRemarks or SigefModel.KeyDescription:
                return (OneLine(text), null);
            // A yes answer stores the canonical yes; any other text stores empty rather than being
            // refused.
            case SigefModel.KeyOwnerRegistered:
                return (OwnerStatus.IsYes(text) ? SigefModel.OwnerRegisteredYes : string.Empty, null);
            case SigefModel.KeyRtKind:
            {
                if (!RtDocumentKinds.Contains(text.ToUpperInvariant()))
                {
                    return (null, $"{entry.Label}: use CREA, CAU ou OUTRO.");
                }

                return (text.ToUpperInvariant(), null);
            }
            case SigefModel.KeyOwnerMaritalStatus:
            {
                string? role = PersonIdentity.ParseMarital(text);
                return string.IsNullOrEmpty(role) ? (null, $"{entry.Label}: {string.Join(", ", PersonIdentity.MaritalChoices)}.") : (role, null);
            }
            case SigefModel.KeyOwnerPostalCode:
            {
                // The postal code needs exactly 8 digits after extraction: "12345678" becomes
                // "12345-678".
                string cep = PersonIdentity.Digits(text);
                if (cep is not { Length: 8 })
                {
                    return (null, $"{entry.Label}: “{text}” não é um CEP de 8 dígitos (00000-000).");
                }

                return ($"{cep[..5]}-{cep[5..]}", null);
            }
            case SigefModel.KeyFolioCount:
            {
                // The folio count must be an integer from 0 to 200 in pt-BR rules, and is stored
                // in invariant form, so "007" becomes "7".
                if (!int.TryParse(text, NumberStyles.Integer, Brazil, out int folios) || folios < 0 || folios > 200)
                {
                    return (null, $"{entry.Label}: “{text}” não é uma quantidade de folhas (0–200).");
                }

                return (folios.ToString(CultureInfo.InvariantCulture), null);
            }
            case SigefModel.KeyCertificateFile:
            {
                // Only the extension is checked against the certificate extensions, ignoring case;
                // the path itself is kept as typed.
                if (!ProjectStamp.CertificateExtensions.Contains(Path.GetExtension(text), StringComparer.OrdinalIgnoreCase))
                {
                    return (null, $"{entry.Label}: “{text}” não é uma imagem reconhecível (.jpg, .png, .bmp, .tif).");
                }

                return (text, null);
            }
            case SigefModel.KeyPreviousRegistrationDate or SigefModel.KeyRegistrationDate or SigefModel.KeyAuthorizationDate:
            {
                // Day and month may be typed with one digit or two, and the stored form always
                // uses two digits each.
                if (!DateTime.TryParseExact(text, ["d/M/yyyy", "dd/MM/yyyy"], Brazil, DateTimeStyles.None, out var date))
                {
                    return (null, $"{entry.Label}: “{text}” não é uma data dd/MM/aaaa.");
                }

                return (date.ToString("dd/MM/yyyy", Brazil), null);
            }
            case SigefModel.KeyTechnicianCpf or SigefModel.KeyRepresentativeCpf:
            {
                // The CPF needs 11 digits and correct check digits before it is formatted.
                string digits = PersonIdentity.Digits(text);
                if (digits is not { Length: 11 } || !PersonIdentity.CpfValid(digits))
                {
                    return (null, $"{entry.Label}: “{text}” não é um CPF com dígitos verificadores corretos.");
                }

                return (PersonIdentity.FormatDocument(digits), null);
            }
            case SigefModel.KeyAuthorizationCode:
            {
                // Any layout Guid.TryParse accepts is taken and stored in the hyphenated "D" form.
                if (!Guid.TryParse(text, out var guid))
                {
                    return (null, $"{entry.Label}: “{text}” não é um código de autorização (UUID).");
                }

                return (guid.ToString("D"), null);
            }
            case SigefModel.KeyOwnerDocumentState or SigefModel.KeyRtDocumentState or SigefModel.KeyRepresentativeDocumentState:
                // The state must be exactly two ASCII letters and is stored in upper case.
                return text.Length == 2 && text.All(char.IsAsciiLetter)
                    ? (text.ToUpperInvariant(), null)
                    : (null, $"{entry.Label}: informe a sigla do estado (2 letras).");
            default:
                // Keys with the document-type or sex suffix are parsed into their canonical text;
                // every other key keeps the trimmed text as typed.
                if (entry.Key.EndsWith(SigefModel.SuffixDocumentType, StringComparison.Ordinal))
                {
                    var id = PersonIdentity.ParseIdentity(text);
                    return id != IdentityKind.None ? (PersonIdentity.IdentityText(id), null) : (null, $"{entry.Label}: use {string.Join(", ", PersonIdentity.IdentityChoices)}.");
                }

                if (entry.Key.EndsWith(SigefModel.SuffixSex, StringComparison.Ordinal))
                {
                    var gender = PersonIdentity.ParseGender(text);
                    return gender != Gender.Unknown ? (PersonIdentity.GenderText(gender), null) : (null, $"{entry.Label}: use {string.Join(", ", PersonIdentity.GenderChoices)}.");
                }

                return (text, null);
        }
    }

    /// <summary>
    /// A Tag takes precedence: tag values come from project settings untrimmed. Quadro-only fields
    /// come from the sheet field getter, trimmed, or empty when the sheet has no such field.
    /// </summary>
    private static string Of(GeoDataField entry, SigefProperty people, JalteTia.Core.Model.ProjectData settings)
    {
        if (entry.Tag == null)
        {
            return SigefSheet.Field(entry.Quadro!)?.Get(people).Trim() ?? string.Empty;
        }

        return settings[entry.Tag];
    }

    private static Dictionary<string, string> Imported(GeoState? state)
    {
        // An empty map results when there is no perimeter or no stored record. Malformed JSON is
        // swallowed, and only string scalar members are kept.
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        if (state?.Polyline.GetAppData(ImportedRecord) is not { } record)
        {
            return values;
        }

        try
        {
            if (JsonNode.Parse(record) is JsonObject root)
            {
                foreach (var (key, value) in root)
                {
                    if (value is JsonValue scalar && scalar.TryGetValue<string>(out string? text))
                    {
                        values[key] = text;
                    }
                }
            }
        }
        catch (System.Text.Json.JsonException)
        {
        }

        return values;
    }

    /// <summary>O que veio da exportação recebe a marca de origem, para o usuário ver o que o portal sabe do imóvel e
    /// o que ainda precisa ser informado.</summary>
    public static void MarkImported(Transaction tr, Document d, IEnumerable<string> keys)
    {
        // With no perimeter there is nowhere to store the snapshot, so nothing happens.
        var state = GeoPerimeter.Read(d);
        if (state == null)
        {
            return;
        }

        // The snapshot keeps only requested keys whose current value is non-empty, so the imported
        // flag in Read marks exactly those values.
        var known = keys.ToHashSet(StringComparer.Ordinal);
        var root = new JsonObject();
        foreach (var value in Read(d).Where(value => known.Contains(value.Field.Key) && value.Value.Length > 0))
        {
            root[value.Field.Key] = value.Value;
        }

        // The polyline is registered with the transaction before its app data changes. An empty
        // snapshot is stored as null instead of an empty JSON object.
        tr.Modify(state.Polyline);
        state.Polyline.SetAppData(ImportedRecord, root.Count == 0 ? null : root.ToJsonString());
    }
}
