/*
 * Holds, as constants of SigefModel, the text keys under which a drawing stores property, owner,
 * representative and technician data, and the fixed texts some of those entries take. The keys are
 * plain snake_case strings. Changing one would stop it matching data already stored under the old
 * text. The situation texts line up with SigefIdentification.Applies, which decides which
 * identification fields a given situation fills.
 */
namespace JalteTia.Geo.Sigef;

/// <summary>The keys of the property and technician data a drawing keeps, and the fixed values they take.</summary>
public sealed partial class SigefModel
{
    public const string KeyAreaName = "area_name";
    public const string KeyArtNumber = "art_number";
    public const string KeyAuthorizationCode = "authorization_code";
    public const string KeyAuthorizationDate = "authorization_date";
    public const string KeyCertificateFile = "certificate_file";
    public const string KeyCertifiedArea = "certified_area";
    public const string KeyCompanyCnpj = "company_cnpj";
    public const string KeyCompanyName = "company_name";
    public const string KeyCredential = "credential";
    public const string KeyDescription = "description";
    public const string KeyFolioCount = "folio_count";
    public const string KeyMemorialNumber = "memorial_number";
    public const string KeyMunicipality = "municipality";
    /// <summary>
    /// Owner keys share the "proprietario_" prefix with an English field part. The exceptions are
    /// the document-type and sex keys, whose Portuguese endings are the SuffixDocumentType and
    /// SuffixSex texts.
    /// </summary>
    public const string KeyOwnerCity = "proprietario_city";
    public const string KeyOwnerComplement = "proprietario_complement";
    public const string KeyOwnerDistrict = "proprietario_district";
    public const string KeyOwnerDocument = "proprietario_document";
    public const string KeyOwnerDocumentIssuer = "proprietario_document_issuer";
    public const string KeyOwnerDocumentNumber = "proprietario_document_number";
    public const string KeyOwnerDocumentState = "proprietario_document_state";
    public const string KeyOwnerDocumentType = "proprietario_documento_tipo";
    public const string KeyOwnerMaritalStatus = "proprietario_marital_status";
    public const string KeyOwnerName = "proprietario_name";
    public const string KeyOwnerNationality = "proprietario_nationality";
    public const string KeyOwnerNumber = "proprietario_number";
    public const string KeyOwnerOccupation = "proprietario_occupation";
    public const string KeyOwnerPostalCode = "proprietario_postal_code";
    public const string KeyOwnerRegistered = "proprietario_registered";
    public const string KeyOwnerSex = "proprietario_sexo";
    public const string KeyOwnerStreet = "proprietario_street";
    public const string KeyPreviousOffice = "previous_office";
    public const string KeyPreviousRegistration = "previous_registration";
    public const string KeyPreviousRegistrationDate = "previous_registration_date";
    public const string KeyPropertyCode = "property_code";
    public const string KeyPropertyName = "property_name";
    public const string KeyProtocol = "protocol";
    public const string KeyRegistrationDate = "registration_date";
    public const string KeyRegistrationNumber = "registration_number";
    public const string KeyRegistryMunicipality = "registry_municipality";
    public const string KeyRegistryOffice = "registry_office";
    public const string KeyRegistryType = "registry_type";
    public const string KeyRelayLetter = "relay_letter";
    public const string KeyRemarks = "remarks";
    /// <summary>
    /// Representative keys follow the same pattern under "representante_", again ending in the two
    /// Portuguese suffixes for document type and sex.
    /// </summary>
    public const string KeyRepresentativeCpf = "representante_cpf";
    public const string KeyRepresentativeDocumentIssuer = "representante_document_issuer";
    public const string KeyRepresentativeDocumentNumber = "representante_document_number";
    public const string KeyRepresentativeDocumentState = "representante_document_state";
    public const string KeyRepresentativeDocumentType = "representante_documento_tipo";
    public const string KeyRepresentativeName = "representante_name";
    public const string KeyRepresentativeSex = "representante_sexo";
    public const string KeyRequirementOrigin = "requirement_origin";
    /// <summary>
    /// The rt_ keys repeat the document and sex fields with the same endings. Among the shown keys,
    /// rt_kind has no owner or representative counterpart.
    /// </summary>
    public const string KeyRtDocumentIssuer = "rt_document_issuer";
    public const string KeyRtDocumentNumber = "rt_document_number";
    public const string KeyRtDocumentState = "rt_document_state";
    public const string KeyRtDocumentType = "rt_documento_tipo";
    public const string KeyRtKind = "rt_kind";
    public const string KeyRtSex = "rt_sexo";
    public const string KeySituation = "situation";
    /// <summary>
    /// The technician keys form a set apart from the rt_ keys, and no prefix constant covers them.
    /// </summary>
    public const string KeyTechnicianCouncil = "technician_council";
    public const string KeyTechnicianCpf = "technician_cpf";
    public const string KeyTechnicianEmail = "technician_email";
    public const string KeyTechnicianName = "technician_name";
    public const string KeyTechnicianPhone = "technician_phone";
    public const string KeyUrbanRegistry = "urban_registry";

    /// <summary>Keys of the possessor's data begin with this.</summary>
    public const string KeyPossessorPrefix = "possuidor_";
    /// <summary>
    /// These endings match keys such as "proprietario_documento_tipo" and "rt_sexo", so the end of
    /// a key tells its field alike in the owner, representative and rt groups.
    /// </summary>
    public const string SuffixDocumentType = "_documento_tipo";
    public const string SuffixSex = "_sexo";
    /// <summary>Source key of the area name in the spreadsheet's area table.</summary>
    public const string QuadroAreaName = "quadro_area_nome";

    // The land situations the data depends on.
    public const string SituationRural = "Registrado";
    /// <summary>
    /// SigefIdentification.Applies counts a situation starting with "Registrado" or "Titulado"
    /// (case ignored) as registered. Both SituationRural and SituationUrban therefore fill the CNS,
    /// registry type, registration and SNCR fields.
    /// </summary>
    public const string SituationUrban = "Titulado";
    /// <summary>
    /// "Posse" neither starts with a registered word nor contains "certifica". So
    /// Applies(nameof(Sncr), "Posse") returns false, and the registry fields are also left
    /// unfilled.
    /// </summary>
    public const string SituationTransfer = "Posse";
    public const string TipoRegistroUrbano = "Urbano";

    // The answers to "is the possessor the owner?".
    public const string OwnerRegisteredYes = "Sim";
    public const string OwnerRegisteredNo = "Não";

    /// <summary>Between a council siglum (or a document) and the number it qualifies.</summary>
    public const string SeparatorOfficeCode = " ";

    // The professional councils of the responsible technician.
    public const string TitleCrea = "CREA";
    /// <summary>
    /// Each title is the siglum written before SeparatorOfficeCode, so TitleCrea, the separator and
    /// a number such as 12345 give "CREA 12345".
    /// </summary>
    public const string TitleCau = "CAU";
    public const string TitleCft = "CFT";
}
