using System.Globalization;
using System.Text;
using Localization;
using JalteTia.Geo.Points;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// As situações dos lados de uma planta: as chaves conhecidas e as que são
/// descobertas para cada classe de estrada, curso d'água, bem público e tipo de
/// limite do catálogo.
/// </summary>
public static class DocSituations
{
    public static readonly IReadOnlyList<(string Key, string Label)> All =
    [
        (StringTable.GetString36(), StringTable.BdS()),
        (StringTable.asK(), StringTable.Bds()),
        (StringTable.Qj(), StringTable.aXf()),
        (StringTable.aVM(), StringTable.BdT()),
        (StringTable.aUR(), StringTable.Bdt()),
        (StringTable.avd(), StringTable.BdU()),
        (StringTable.BdH(), StringTable.Bdu()),
        (StringTable.Bdh(), StringTable.avu()),
        (StringTable.BdI(), StringTable.avV()),
        (StringTable.avE(), StringTable.BdV()),
        (StringTable.Bdi(), StringTable.aWd()),
        (StringTable.BdM(), StringTable.avh()),
        (StringTable.GetString38(), StringTable.avM()),
        (StringTable.BdJ(), StringTable.Bdv()),
    ];

    private static readonly IReadOnlyList<(string Key, string Label)> KnownVariations = A();

    public static IReadOnlyList<(string Key, string Label)> Variations => KnownVariations;

    /// <summary>O rótulo de uma chave, ou a própria chave quando ela não é
    /// conhecida.</summary>
    public static string LabelOf(string key) => All.FirstOrDefault(s => s.Key == key).Label ?? key;

    /// <summary>A situação de um lado, pelo tipo do lado e pelos campos da
    /// confrontação.</summary>
    public static DocSituation Of(GeoSide side)
    {
        string Field(string key) => ConfrontanteFields.Get(side, key);

        // A filled description field overrides the first four side kinds with the same label,
        // whatever their own label would be.
        var naDescricao = Field(StringTable.aUR()) is { Length: > 0 };
        var label = side.Kind switch
        {
            var kind when kind == StringTable.Mg() => naDescricao ? StringTable.aUR() : StringTable.GetString36(),
            var kind when kind == StringTable.asK() => naDescricao ? StringTable.aUR() : StringTable.asK(),
            var kind when kind == StringTable.Qj() => naDescricao ? StringTable.aUR() : StringTable.Qj(),
            var kind when kind == StringTable.aVM() => naDescricao ? StringTable.aUR() : StringTable.aVM(),
            var kind when kind == StringTable.avd() => StringTable.avd(),
            var kind when kind == StringTable.ave() => Field(StringTable.aWl()) switch
            {
                var agua when agua == StringTable.avu() => StringTable.Bdh(),
                var agua when agua == StringTable.avV() => StringTable.BdI(),
                _ => StringTable.BdH(),
            },
            var kind when kind == StringTable.avE() => Field(StringTable.avg()) == StringTable.aWd()
                ? StringTable.Bdi()
                : StringTable.avE(),
            var kind when kind == StringTable.avD() => StringTable.BdM(),
            var kind when kind == StringTable.GetString38() => StringTable.GetString38(),
            _ => StringTable.BdJ(),
        };
        // Only road, watercourse and public-property labels carry a value: a prefix plus the slug
        // of the named field, or a fallback suffix when that field is empty. Every other label
        // gets an empty value.
        var valor = label == StringTable.avd()
                ? StringTable.Bdm() + (Field(StringTable.aBd()) is { Length: > 0 } estrada ? Slug(estrada) : StringTable.BdN())
            : label == StringTable.BdH()
                ? StringTable.Bdn() + (Field(StringTable.aWl()) is { Length: > 0 } curso ? Slug(curso) : StringTable.BdJ())
            : label == StringTable.avE()
                ? StringTable.BdO() + (Field(StringTable.avg()) is { Length: > 0 } bem ? Slug(bem) : StringTable.Bdo())
            : string.Empty;
        return new DocSituation(label, LabelOf(label), valor);
    }

    /// <summary>A chave de um limite pelo seu código no catálogo; um código
    /// desconhecido recebe a chave de limite sem código.</summary>
    public static string LimitKey(string code)
    {
        // An unknown code returns null, so the key ends in the no-code suffix.
        var limit = SigefCatalog.Limit(code);
        return $"{StringTable.BdP()}{limit?.Code.ToLowerInvariant() ?? StringTable.Bdp()}";
    }

    /// <summary>O sufixo de uma chave: o texto em minúsculas, sem acentos e com
    /// o que não é letra nem algarismo em <c>_</c>. Vazio para texto sem letra
    /// nem algarismo.</summary>
    public static string Slug(string text)
    {
        var slug = new StringBuilder();
        // Accents are split off by FormD decomposition and then dropped as non-spacing marks, so
        // an accented letter keeps only its base letter in the key.
        foreach (var c in text.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            {
                // Each run of non-alphanumeric characters becomes a single underscore, and none is
                // written before the first letter or digit, so the slug never starts with one.
                if (char.IsLetterOrDigit(c)) slug.Append(c);
                else if (slug.Length > 0 && slug[^1] != '_') slug.Append('_');
            }
        // Only one trailing underscore can remain after the loop; trimming it means text with no
        // letter or digit yields an empty slug.
        return slug.ToString().TrimEnd('_');
    }

    /// <summary>
    /// Built once in the static initializer. Road classes, water kinds, public uses and catalogue
    /// limits each get one key per entry, and the catalogue codes are lowercased to match LimitKey.
    /// </summary>
    private static List<(string Key, string Label)> A()
    {
        var lista = new List<(string Key, string Label)>();
        lista.AddRange(ConfrontanteFields.RoadClasses
            .Select(classe => (StringTable.Bdm() + Slug(classe), StringTable.cRO() + classe)));
        lista.Add((StringTable.BaL(), StringTable.BdQ()));
        // These two kinds are left out here because Of already maps them to fixed labels.
        lista.AddRange(ConfrontanteFields.WaterKinds
            .Where(corrego => corrego != StringTable.avu() && corrego != StringTable.avV())
            .Select(corrego => (StringTable.Bdn() + Slug(corrego), StringTable.cRo() + corrego)));
        lista.Add((StringTable.BaS(), StringTable.Bdq()));
        lista.AddRange(ConfrontanteFields.PublicKinds.Where(uso => uso != StringTable.aWd())
            .Select(uso => (StringTable.BdO() + Slug(uso), StringTable.cRP() + uso)));
        lista.Add((StringTable.BBE(), StringTable.BdR()));
        lista.AddRange(SigefCatalog.Limits
            .Select(limite => (StringTable.BdP() + limite.Code.ToLowerInvariant(),
                StringTable.cRp() + limite.Code + StringTable.GetString167() + limite.Name)));
        lista.Add((StringTable.BBT(), StringTable.Bdr()));
        return lista;
    }
}
