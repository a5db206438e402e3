/*
 * String constants naming the attribute tags of the georeferencing stamp. Being const, each value
 * is compiled into every caller that reads it, so a changed value reaches a caller only once that
 * caller is rebuilt. The first group keeps the project profile's tags, and several of them are in
 * Portuguese; the second group all starts with GEO_.
 */
namespace JalteTia.Editor.Sheets;

/// <summary>The attribute tags of the georeferencing stamp's property and technician fields.</summary>
public static partial class ProjectStamp
{
    // The fields the project profile already has keep its tags.
    public const string CompanyCnpjTag = "CNPJ";
    /// <summary>
    /// Unlike the georeferencing group, these values have no GEO_ prefix and don't follow their
    /// member names: CompanyTag is "NOME_EMPRESA" and TechnicianEmailTag is "E_MAIL".
    /// </summary>
    public const string CompanyTag = "NOME_EMPRESA";
    public const string CredentialTag = "CREDENCIADO";
    public const string TechnicianCouncilTag = "CONSELHO";
    public const string TechnicianEmailTag = "E_MAIL";
    public const string TechnicianPhoneTag = "TELEFONE";

    // The georeferencing fields.
    public const string ArtTag = "GEO_ART";
    /// <summary>
    /// Each georeferencing value is GEO_ plus the member name without Tag, in capitals, with words
    /// split by underscores: AuthorizationDateTag gives "GEO_AUTHORIZATION_DATE".
    /// </summary>
    public const string AuthorizationDateTag = "GEO_AUTHORIZATION_DATE";
    /// <summary>
    /// "GEO_AUTHORIZATION" is a prefix of "GEO_AUTHORIZATION_DATE", so only an exact comparison
    /// tells these two tags apart; a prefix match on the first would also hit the second.
    /// </summary>
    public const string AuthorizationTag = "GEO_AUTHORIZATION";
    public const string CartorioFolioCountTag = "GEO_CARTORIO_FOLIO_COUNT";
    public const string CartorioOfficeTag = "GEO_CARTORIO_OFFICE";
    public const string DescriptionTag = "GEO_DESCRIPTION";
    public const string ManagingMunicipalityTag = "GEO_MANAGING_MUNICIPALITY";
    public const string MemorialTag = "GEO_MEMORIAL";
    public const string OwnerCityTag = "GEO_OWNER_CITY";
    public const string OwnerComplementTag = "GEO_OWNER_COMPLEMENT";
    public const string OwnerDistrictTag = "GEO_OWNER_DISTRICT";
    /// <summary>
    /// The four owner document fields (issuer, number, state, type) are repeated with the same
    /// suffixes for the representative and for the Rt fields below.
    /// </summary>
    public const string OwnerDocumentIssuerTag = "GEO_OWNER_DOCUMENT_ISSUER";
    public const string OwnerDocumentNumberTag = "GEO_OWNER_DOCUMENT_NUMBER";
    public const string OwnerDocumentStateTag = "GEO_OWNER_DOCUMENT_STATE";
    public const string OwnerDocumentTypeTag = "GEO_OWNER_DOCUMENT_TYPE";
    public const string OwnerMaritalStatusTag = "GEO_OWNER_MARITAL_STATUS";
    public const string OwnerNationalityTag = "GEO_OWNER_NATIONALITY";
    public const string OwnerNumberTag = "GEO_OWNER_NUMBER";
    public const string OwnerOccupationTag = "GEO_OWNER_OCCUPATION";
    public const string OwnerPostalCodeTag = "GEO_OWNER_POSTAL_CODE";
    public const string OwnerRegisteredTag = "GEO_OWNER_REGISTERED";
    public const string OwnerSexTag = "GEO_OWNER_SEX";
    public const string OwnerStreetTag = "GEO_OWNER_STREET";
    public const string PreviousOfficeTag = "GEO_PREVIOUS_OFFICE";
    /// <summary>
    /// "GEO_PREVIOUS_REGISTRATION" is a prefix of this value, just as "GEO_REGISTRATION" ends
    /// "GEO_PREVIOUS_REGISTRATION", so tags must be compared whole.
    /// </summary>
    public const string PreviousRegistrationDateTag = "GEO_PREVIOUS_REGISTRATION_DATE";
    public const string PreviousRegistrationTag = "GEO_PREVIOUS_REGISTRATION";
    public const string PropertyCodeTag = "GEO_PROPERTY_CODE";
    public const string PropertyNameTag = "GEO_PROPERTY_NAME";
    public const string ProtocolTag = "GEO_PROTOCOL";
    public const string RegistrationDateTag = "GEO_REGISTRATION_DATE";
    public const string RelayLetterTag = "GEO_RELAY_LETTER";
    public const string RemarksTag = "GEO_REMARKS";
    public const string RepresentativeCpfTag = "GEO_REPRESENTATIVE_CPF";
    public const string RepresentativeDocumentIssuerTag = "GEO_REPRESENTATIVE_DOCUMENT_ISSUER";
    public const string RepresentativeDocumentNumberTag = "GEO_REPRESENTATIVE_DOCUMENT_NUMBER";
    public const string RepresentativeDocumentStateTag = "GEO_REPRESENTATIVE_DOCUMENT_STATE";
    public const string RepresentativeDocumentTypeTag = "GEO_REPRESENTATIVE_DOCUMENT_TYPE";
    public const string RepresentativeNameTag = "GEO_REPRESENTATIVE_NAME";
    public const string RepresentativeSexTag = "GEO_REPRESENTATIVE_SEX";
    public const string RequirementOriginTag = "GEO_REQUIREMENT_ORIGIN";
    /// <summary>
    /// These mirror the owner and representative document tags; only the middle word differs, for
    /// example "GEO_RT_DOCUMENT_TYPE" against "GEO_OWNER_DOCUMENT_TYPE".
    /// </summary>
    public const string RtDocumentIssuerTag = "GEO_RT_DOCUMENT_ISSUER";
    public const string RtDocumentNumberTag = "GEO_RT_DOCUMENT_NUMBER";
    public const string RtDocumentStateTag = "GEO_RT_DOCUMENT_STATE";
    public const string RtDocumentTypeTag = "GEO_RT_DOCUMENT_TYPE";
    public const string RtKindTag = "GEO_RT_KIND";
    public const string RtSexTag = "GEO_RT_SEX";
    public const string TechnicianCpfTag = "GEO_TECHNICIAN_CPF";
    /// <summary>
    /// "GEO_TECHNICIAN" is a prefix of TechnicianCpfTag's "GEO_TECHNICIAN_CPF", so a lookup that
    /// matches by start would find both.
    /// </summary>
    public const string TechnicianTag = "GEO_TECHNICIAN";
    public const string UrbanRegistryTag = "GEO_URBAN_REGISTRY";
}
