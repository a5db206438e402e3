/*
 * Supplies the attribute tag names the project data window groups its inputs by, as static
 * extension properties on ProjectData, so callers write them as if Core declared them, for example
 * ProjectData.TagMunicipio. Every member is a get-only property whose body returns a fixed string,
 * so reading one has no side effect and always gives the same text. One member forwards to a
 * constant that Core owns instead of spelling out its own text.
 */
using JalteTia.Core.Model;

namespace JalteTia.App.Dialogs;

/// <summary>
/// The attribute tags <see cref="ProjectDataWindow"/> groups its inputs by. Core's <see cref="ProjectData"/>
/// holds another field set: only the owner (PROPRIETARIO) and the credential (CredentialTag) join it; the
/// rest are named here after themselves, and the window skips a tag that <see cref="ProjectData.Fields"/>
/// lacks, so their groups stay empty until the field list holds them.
/// </summary>
internal static class ProjectDataTags
{
    /// <summary>
    /// An extension block over the type itself with no receiver name; that is what lets these
    /// static properties be reached through ProjectData rather than through ProjectDataTags.
    /// </summary>
    extension(ProjectData)
    {
        // Each literal tag is upper case with underscores between words, and no two literal values
        // are the same.
        public static string TagImovel => "IMOVEL";
        public static string TagMatricula => "MATRICULA";
        public static string TagCodigoImovel => "CODIGO_IMOVEL";
        public static string TagMunicipio => "MUNICIPIO";
        public static string TagComarca => "COMARCA";
        public static string TagCapturacao => "CAPTURACAO";
        public static string TagProprietario => "PROPRIETARIO";
        public static string TagEndRua => "END_RUA";
        public static string TagEndBairro => "END_BAIRRO";
        public static string TagEndCidade => "END_CIDADE";
        public static string TagEndEstado => "END_ESTADO";
        // Numbered tags sit beside the named ones in the same group; the number is part of the tag
        // text itself.
        public static string TagOwnership6 => "OWNERSHIP_6";
        public static string TagOwnership7 => "OWNERSHIP_7";
        // This is the only tag not spelled out here: it returns ProjectData.CredentialTag on each
        // read, so it always carries whatever text Core gives that constant.
        public static string TagCredenciado => ProjectData.CredentialTag;
        public static string TagCnaResponsavel => "CNA_RESPONSAVEL";
        public static string TagCnaEmpresa => "CNA_EMPRESA";
        public static string TagCnaAutoria => "CNA_AUTORIA";
        public static string TagCnaQualificacao => "CNA_QUALIFICACAO";
        public static string TagCnaRnp => "CNA_RNP";
        public static string TagCnaArt => "CNA_ART";
        public static string TagCnaConvCei => "CNA_CONV_CEI";
        public static string TagCna9 => "CNA_9";
        public static string TagCna10 => "CNA_10";
        // The three party groups are not laid out alike. Party 1 has a name, fields 2 and 8 to 16,
        // and addresses 2 to 6. Party 2 has a name and addresses 1 to 6. Party 3 has a name,
        // fields 2 to 6, and addresses 1 to 6.
        public static string TagParty1Name => "PARTY_1_NAME";
        public static string TagParty1Field2 => "PARTY_1_FIELD_2";
        public static string TagParty1Addr2 => "PARTY_1_ADDR_2";
        public static string TagParty1Addr3 => "PARTY_1_ADDR_3";
        public static string TagParty1Addr4 => "PARTY_1_ADDR_4";
        public static string TagParty1Addr5 => "PARTY_1_ADDR_5";
        public static string TagParty1Addr6 => "PARTY_1_ADDR_6";
        public static string TagParty1Field8 => "PARTY_1_FIELD_8";
        public static string TagParty1Field9 => "PARTY_1_FIELD_9";
        public static string TagParty1Field10 => "PARTY_1_FIELD_10";
        public static string TagParty1Field11 => "PARTY_1_FIELD_11";
        public static string TagParty1Field12 => "PARTY_1_FIELD_12";
        public static string TagParty1Field13 => "PARTY_1_FIELD_13";
        public static string TagParty1Field14 => "PARTY_1_FIELD_14";
        public static string TagParty1Field15 => "PARTY_1_FIELD_15";
        public static string TagParty1Field16 => "PARTY_1_FIELD_16";
        public static string TagParty2Name => "PARTY_2_NAME";
        public static string TagParty2Addr1 => "PARTY_2_ADDR_1";
        public static string TagParty2Addr2 => "PARTY_2_ADDR_2";
        public static string TagParty2Addr3 => "PARTY_2_ADDR_3";
        public static string TagParty2Addr4 => "PARTY_2_ADDR_4";
        public static string TagParty2Addr5 => "PARTY_2_ADDR_5";
        public static string TagParty2Addr6 => "PARTY_2_ADDR_6";
        public static string TagParty3Name => "PARTY_3_NAME";
        public static string TagParty3Field2 => "PARTY_3_FIELD_2";
        public static string TagParty3Field3 => "PARTY_3_FIELD_3";
        public static string TagParty3Field4 => "PARTY_3_FIELD_4";
        public static string TagParty3Field5 => "PARTY_3_FIELD_5";
        public static string TagParty3Field6 => "PARTY_3_FIELD_6";
        public static string TagParty3Addr1 => "PARTY_3_ADDR_1";
        public static string TagParty3Addr2 => "PARTY_3_ADDR_2";
        public static string TagParty3Addr3 => "PARTY_3_ADDR_3";
        public static string TagParty3Addr4 => "PARTY_3_ADDR_4";
        public static string TagParty3Addr5 => "PARTY_3_ADDR_5";
        public static string TagParty3Addr6 => "PARTY_3_ADDR_6";
        // The ANEXOS group runs from 1 to 6, except that its fourth tag is ANEXOS_PASTA, so no
        // ANEXOS_4 is declared here.
        public static string TagAnexos1 => "ANEXOS_1";
        public static string TagAnexos2 => "ANEXOS_2";
        public static string TagAnexos3 => "ANEXOS_3";
        public static string TagAnexosPasta => "ANEXOS_PASTA";
        public static string TagAnexos5 => "ANEXOS_5";
        public static string TagAnexos6 => "ANEXOS_6";
    }
}
