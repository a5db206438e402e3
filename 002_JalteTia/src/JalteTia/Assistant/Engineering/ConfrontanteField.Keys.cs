/*
 * Holds the string constants of the partial ConfrontanteField record. Every constant except cnsKey
 * and matriculaKey takes its value from nameof, so renaming one of them also changes the string it
 * stands for.
 */
namespace JalteTia.Assistant.Engineering;

// The field keys and confrontante kinds of the roll in ConfrontanteFields: the registry and CNS keys are
// the columns ConfrontanteFields.Get names; the others are hidden strings no table holds and
// return their own name.
public sealed partial record ConfrontanteField
{
    /// <summary>
    /// The two confrontante kinds sit beside the field keys, and their values come from the same
    /// nameof rule, so each value equals its identifier exactly.
    /// </summary>
    public const string KindPublica = nameof(KindPublica);
    public const string KindTitular = nameof(KindTitular);
    public const string areaKey = nameof(areaKey);
    public const string birthPlaceKey = nameof(birthPlaceKey);
    public const string carKey = nameof(carKey);
    public const string cartorioKey = nameof(cartorioKey);
    public const string cnirKey = nameof(cnirKey);
    /// <summary>
    /// The literal "cns" keeps its lowercase spelling whatever the constant is called, so renaming
    /// cnsKey leaves the stored key as it is.
    /// </summary>
    public const string cnsKey = "cns";
    public const string cpfCnpjKey = nameof(cpfCnpjKey);
    public const string dataTituloKey = nameof(dataTituloKey);
    public const string fatherKey = nameof(fatherKey);
    public const string fullNameKey = nameof(fullNameKey);
    public const string genderKey = nameof(genderKey);
    public const string identitySourceKey = nameof(identitySourceKey);
    public const string instrumentoKey = nameof(instrumentoKey);
    public const string limitKey = nameof(limitKey);
    public const string locationKey = nameof(locationKey);
    public const string maritalKey = nameof(maritalKey);
    /// <summary>
    /// DescritivoParser.Read checks a template variable's key against the literal "matricula" to
    /// fill the side's registry number, so this value and that literal have to stay equal.
    /// </summary>
    public const string matriculaKey = "matricula";
    public const string motherKey = nameof(motherKey);
    public const string nationalityKey = nameof(nationalityKey);
    public const string nomeKey = nameof(nomeKey);
    public const string occupationKey = nameof(occupationKey);
    public const string possessorNoticeKey = nameof(possessorNoticeKey);
    public const string publicNoticeKey = nameof(publicNoticeKey);
    public const string repDocKey = nameof(repDocKey);
    public const string repFatherKey = nameof(repFatherKey);
    public const string repGenderKey = nameof(repGenderKey);
    public const string repIdentitySourceKey = nameof(repIdentitySourceKey);
    public const string repKey = nameof(repKey);
    public const string repMotherKey = nameof(repMotherKey);
    public const string repNameKey = nameof(repNameKey);
    public const string representativeFlag = nameof(representativeFlag);
    public const string roadWidthKey = nameof(roadWidthKey);
    public const string sigefCodeKey = nameof(sigefCodeKey);
    public const string tituloKey = nameof(tituloKey);
    public const string valueKey = nameof(valueKey);
    public const string waterWidthKey = nameof(waterWidthKey);
}
