using System.Globalization;
using JalteTia.Geo;
using JalteTia.Geo.Points;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// O rol dos campos do levantamento de confrontantes: quais campos cada tipo de confrontante leva, como o
/// valor digitado é normalizado, o que falta preencher num lado e as linhas e a qualificação que saem dele.
/// </summary>
public static class ConfrontanteFields
{
    /// <summary>
    /// pt-BR is used to read and write dates, numbers and integers, so the decimal comma applies
    /// both on input and on output.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>As opções do título de propriedade.</summary>
    public static readonly string[] TitleKinds =
    [
        PhysicalSide.kindPosse,
        PhysicalSide.kindCursoDagua, PhysicalSide.kindEstrada, PhysicalSide.kindPoste,
        PhysicalSide.kindPorteira, PhysicalSide.kindCerca, PhysicalSide.kindPublica,
        PhysicalSide.kindOutro,
    ];

    // As famílias de campo compartilhadas entre os lados.
    private static readonly string[] PersonKinds = [ConfrontanteField.KindTitular, ConfrontanteField.KindPublica, PhysicalSide.kindPosse, PhysicalSide.kindEnte];
    /// <summary>
    /// Only these two kinds carry a registry number and a registry office.
    /// </summary>
    private static readonly string[] RegistryKinds = [ConfrontanteField.KindTitular, ConfrontanteField.KindPublica];

    /// <summary>As classificações de uma estrada confrontante.</summary>
    public static readonly string[] RoadClasses = ["municipal", "estadual", "federal", "vicinal", "particular"];

    /// <summary>Os revestimentos de uma estrada confrontante.</summary>
    public static readonly string[] Pavings = ["pavimentada", "siccada", "cascalho", "natural", "inexistente"];

    /// <summary>A natureza do curso d'água.</summary>
    public static readonly string[] WaterKinds =
        ["igarapé", "lago natural", "igarpe", "lago", "igapó", "rio-furo", "rio", "rio-paraná"];

    /// <summary>O regime do curso d'água.</summary>
    public static readonly string[] Regimes = ["perene", "temporário", "não esclarecido"];

    /// <summary>O estado da margem na outra beirada do curso d'água.</summary>
    public static readonly string[] Banks = ["preservada", "agredida"];

    /// <summary>A mão da estrada.</summary>
    public static readonly string[] Directions = ["direita", "esquerda"];

    /// <summary>O gênero da figura pública do confrontante físico.</summary>
    public static readonly string[] PublicKinds = PhysicalSide.PublicKinds.ToArray();

    /// <summary>
    /// O ROL DOS CAMPOS — o que o credenciado preenche, qual tipo é cada um, para quais tipos de
    /// confrontante se aplica, em quais é obrigatório e entre quais opções o campo escolhe.
    /// </summary>
    public static readonly IReadOnlyList<ConfrontanteField> All =
    [
        new ConfrontanteField(ConfrontanteField.matriculaKey, "Matrícula", ConfrontanteFieldType.Text, [ConfrontanteField.KindTitular], [ConfrontanteField.KindTitular], false, null),
        new ConfrontanteField(ConfrontanteField.KindPublica, "Nome, como o conhece", ConfrontanteFieldType.Text, [ConfrontanteField.KindPublica], [ConfrontanteField.KindPublica], false),
        new ConfrontanteField(PhysicalSide.occupationKey, "Há quanto tempo mora no local", ConfrontanteFieldType.Text, [ConfrontanteField.KindPublica], [ConfrontanteField.KindPublica], false),
        new ConfrontanteField(ConfrontanteField.tituloKey, "Título de propriedade", ConfrontanteFieldType.Choice, [PhysicalSide.kindPosse], [PhysicalSide.kindPosse], false, TitleKinds),
        new ConfrontanteField(ConfrontanteField.instrumentoKey, "Instrumento do título", ConfrontanteFieldType.Text, [PhysicalSide.kindPosse], [PhysicalSide.kindPosse], false),
        new ConfrontanteField(ConfrontanteField.dataTituloKey, "Data do título", ConfrontanteFieldType.Date, [PhysicalSide.kindPosse], [PhysicalSide.kindPosse], false),
        new ConfrontanteField(ConfrontanteField.cnsKey, "Número da matrícula (CNS)", ConfrontanteFieldType.Cns, RegistryKinds, RegistryKinds, false),
        new ConfrontanteField(ConfrontanteField.cartorioKey, "Cartório de registro", ConfrontanteFieldType.Text, RegistryKinds, RegistryKinds, false),
        new ConfrontanteField(ConfrontanteField.nomeKey, "Nome completo", ConfrontanteFieldType.Text, PersonKinds, [PhysicalSide.kindEnte], false),
        new ConfrontanteField(ConfrontanteField.cpfCnpjKey, "CPF/CNPJ", ConfrontanteFieldType.CpfCnpj, PersonKinds, [], false),
        new ConfrontanteField(PhysicalSide.roadClassKey, "Classificação da estrada", ConfrontanteFieldType.Choice, [PhysicalSide.kindEstrada], [PhysicalSide.kindEstrada], false, RoadClasses),
        new ConfrontanteField(PhysicalSide.roadPavingKey, "Revestimento da estrada", ConfrontanteFieldType.Choice, [PhysicalSide.kindEstrada], [PhysicalSide.kindEstrada], false, Pavings),
        new ConfrontanteField(PhysicalSide.waterKindKey, "Natureza do curso d'água", ConfrontanteFieldType.Choice, [PhysicalSide.kindCursoDagua], [PhysicalSide.kindCursoDagua], false, WaterKinds),
        new ConfrontanteField(PhysicalSide.waterRegimeKey, "Regime", ConfrontanteFieldType.Choice, [PhysicalSide.kindCursoDagua], [PhysicalSide.kindCursoDagua], false, Regimes),
        new ConfrontanteField(PhysicalSide.bankKey, "Estado da margem do outro lado", ConfrontanteFieldType.Choice, [PhysicalSide.kindCursoDagua], [PhysicalSide.kindCursoDagua], false, Banks),
        new ConfrontanteField(PhysicalSide.roadDirectionKey, "Mão da estrada", ConfrontanteFieldType.Choice, [PhysicalSide.kindEstrada], [], true, Directions),
        new ConfrontanteField(PhysicalSide.pubKindKey, "Figura pública", ConfrontanteFieldType.Choice, [PhysicalSide.kindPublica], [PhysicalSide.kindPublica], false, PublicKinds),
        new ConfrontanteField(PhysicalSide.pubTitleKey, "Ato declaratório (APP/UTB/ZAP/ZUM ou ZPA)", ConfrontanteFieldType.Text, [PhysicalSide.kindEstrada, PhysicalSide.kindPublica], [PhysicalSide.kindPublica], false),
        new ConfrontanteField(PhysicalSide.descriptionKey, "O que há aqui", ConfrontanteFieldType.Text, [], [], false),
        new ConfrontanteField(ConfrontanteField.identitySourceKey, "Fonte da identidade (CIN)", ConfrontanteFieldType.Choice, PersonKinds, [], true, PersonIdentity.IdentityChoices),
        new ConfrontanteField(ConfrontanteField.fullNameKey, "Nome completo (como no documento)", ConfrontanteFieldType.Text, PersonKinds, [], true),
        new ConfrontanteField(ConfrontanteField.motherKey, "Nome da mãe (como no documento)", ConfrontanteFieldType.Text, PersonKinds, [], true),
        new ConfrontanteField(ConfrontanteField.fatherKey, "Nome do pai (como no documento)", ConfrontanteFieldType.Text, PersonKinds, [], true),
        new ConfrontanteField(ConfrontanteField.genderKey, "Gênero (como no documento)", ConfrontanteFieldType.Choice, PersonKinds, [], true, PersonIdentity.GenderChoices),
        new ConfrontanteField(ConfrontanteField.nationalityKey, "Nacionalidade (como no documento)", ConfrontanteFieldType.Text, PersonKinds, [], true),
        new ConfrontanteField(ConfrontanteField.maritalKey, "Estado civil (como no documento)", ConfrontanteFieldType.Choice, PersonKinds, [], true, PersonIdentity.MaritalChoices),
        new ConfrontanteField(ConfrontanteField.occupationKey, "Ocupação (como no documento)", ConfrontanteFieldType.Text, PersonKinds, [], true),
        new ConfrontanteField(ConfrontanteField.birthPlaceKey, "Local de nascimento (como no documento)", ConfrontanteFieldType.Text, PersonKinds, [], true),
        new ConfrontanteField(ConfrontanteField.representativeFlag, "A identidade é de representante do proprietário?", ConfrontanteFieldType.YesNo, PersonKinds, [], true),
        new ConfrontanteField(ConfrontanteField.repKey, "Nome do representante", ConfrontanteFieldType.Text, PersonKinds, [], true),
        new ConfrontanteField(ConfrontanteField.repDocKey, "CPF ou CNPJ do representante", ConfrontanteFieldType.CpfCnpj, PersonKinds, [], true),
        new ConfrontanteField(ConfrontanteField.repIdentitySourceKey, "Fonte da identidade do representante (CIN)", ConfrontanteFieldType.Choice, PersonKinds, [], true, PersonIdentity.IdentityChoices),
        new ConfrontanteField(ConfrontanteField.repNameKey, "Nome do representante (como no documento)", ConfrontanteFieldType.Text, PersonKinds, [], true),
        new ConfrontanteField(ConfrontanteField.repMotherKey, "Mãe do representante (como no documento)", ConfrontanteFieldType.Text, PersonKinds, [], true),
        new ConfrontanteField(ConfrontanteField.repFatherKey, "Pai do representante (como no documento)", ConfrontanteFieldType.Text, PersonKinds, [], true),
        new ConfrontanteField(ConfrontanteField.repGenderKey, "Gênero do representante (como no documento)", ConfrontanteFieldType.Choice, PersonKinds, [], true, PersonIdentity.GenderChoices),
        new ConfrontanteField(ConfrontanteField.valueKey, "Valor venal do imóvel, em R$", ConfrontanteFieldType.Text, [PhysicalSide.kindPosse], [], true),
        new ConfrontanteField(ConfrontanteField.areaKey, "Área do imóvel rural, em hectares", ConfrontanteFieldType.Integer, [PhysicalSide.kindEnte], [], true),
        new ConfrontanteField(ConfrontanteField.cnirKey, "CNS do imóvel no CNIR", ConfrontanteFieldType.Text, [PhysicalSide.kindEnte], [], true),
        new ConfrontanteField(ConfrontanteField.roadWidthKey, "Largura da estrada, em metros", ConfrontanteFieldType.Number, [PhysicalSide.kindEstrada], [], true),
        new ConfrontanteField(ConfrontanteField.waterWidthKey, "Largura do curso d'água, em metros", ConfrontanteFieldType.Number, [PhysicalSide.kindCursoDagua], [], true),
        new ConfrontanteField(PhysicalSide.pubOrgKey, "Empresa, órgão ou ente", ConfrontanteFieldType.Text, [PhysicalSide.kindPublica], [], true),
        new ConfrontanteField(PhysicalSide.pubPoleKey, "Poste ao qual o cabo se prende (ou a sequência, p. ex. E23-9-73)", ConfrontanteFieldType.Text, [PhysicalSide.kindPublica], [], true),
        new ConfrontanteField(ConfrontanteField.sigefCodeKey, "Código de certificação do SIGEF", ConfrontanteFieldType.Sncr, PersonKinds, [], true),
        new ConfrontanteField(ConfrontanteField.carKey, "Número de registro do CAR", ConfrontanteFieldType.Car, PersonKinds, [], true),
        new ConfrontanteField(PhysicalSide.sigefLimitKey, "Limite da planta SIGEF junto ao confrontante", ConfrontanteFieldType.Sigef, [ConfrontanteField.KindTitular], [], true),
        new ConfrontanteField(PhysicalSide.divideKey, "Divisão com o confrontante", ConfrontanteFieldType.CpfCnpj, [.. PersonKinds, PhysicalSide.kindPublica], [], true),
        new ConfrontanteField(ConfrontanteField.publicNoticeKey, "Notificação além do proprietário (CPC 246)", ConfrontanteFieldType.YesNo, [], [], true),
        new ConfrontanteField(PhysicalSide.possessorNoticeKey, "Notificação do possuidor no imóvel (CPC 246)", ConfrontanteFieldType.Text, [], [], true),
    ];

    /// <summary>The keys the property database fills on a side (hidden strings: each returns its own
    /// name) and the kind given to a side the database links with no kind yet.</summary>
    public const string Num = nameof(Num), Municipality = nameof(Municipality), Area = nameof(Area), Neighbour = nameof(Neighbour), KindLbv = nameof(KindLbv);

    /// <summary>The card tokens that stand for the whole confrontante (its name, the street line and the
    /// qualification of <see cref="Subject"/>), the street code and the layer style (hidden strings: each
    /// returns its own name); the keys with their own columns; the owner and street rows a card leads with.</summary>
    public const string SubjectKey = nameof(SubjectKey), SubjectStreet = nameof(SubjectStreet), Cadastro = nameof(Cadastro),
        CodLogr = nameof(CodLogr), LayerStyle = nameof(LayerStyle);
    public const string MatriculaKey = ConfrontanteField.matriculaKey, StKey = ConfrontanteField.cnsKey;
    public const string Name = ConfrontanteField.nomeKey, Owner = ConfrontanteField.nomeKey, Street = PhysicalSide.descriptionKey;

    /// <summary>A nota sobre o posseiro, que não assina anuência.</summary>
    public const string PossessionNote = "Posseiro não é confrontante para anuência (Lei 6.015/73); só confrontante físico.";

    /// <summary>O campo do rol pelo nome da chave.</summary>
    public static ConfrontanteField? Find(string key) =>
        All.FirstOrDefault(f => string.Equals(f.Key, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>Os campos que se aplicam ao tipo de confrontante declarado.</summary>
    public static IEnumerable<ConfrontanteField> For(string kind) => All.Where(f => f.AppliesTo(kind));

    /// <summary>
    /// Se o campo se exibe conforme a escolha atual: os nomes tirados do documento só aparecem quando a
    /// fonte da identidade não é a CIN. <paramref name="value"/> devolve o valor ATUAL de uma chave do
    /// mesmo conjunto.
    /// </summary>
    public static bool IsShown(ConfrontanteField field, Func<string, string> value) => field.Key switch
    {
        ConfrontanteField.fullNameKey or ConfrontanteField.motherKey or ConfrontanteField.fatherKey
            => PersonIdentity.ParseIdentity(value(ConfrontanteField.identitySourceKey)) != IdentityKind.Cin,
        ConfrontanteField.repNameKey or ConfrontanteField.repMotherKey or ConfrontanteField.repFatherKey
            => PersonIdentity.ParseIdentity(value(ConfrontanteField.repIdentitySourceKey)) != IdentityKind.Cin,
        _ => true,
    };

    /// <summary>A pessoa que o credenciado declarou no bloco. Quando a identidade é de representante,
    /// a pessoa sai sem os dados civis.</summary>
    public static DocPerson Person(GeoSide side)
    {
        // Gender and identity source are parsed from the stored text; the document names are
        // always copied here, whichever way IsShown hides them.
        var person = new DocPerson(
            Get(side, ConfrontanteField.nomeKey),
            Get(side, ConfrontanteField.cpfCnpjKey),
            PersonIdentity.ParseGender(Get(side, ConfrontanteField.genderKey)),
            PersonIdentity.ParseIdentity(Get(side, ConfrontanteField.identitySourceKey)),
            Get(side, ConfrontanteField.fullNameKey),
            Get(side, ConfrontanteField.motherKey),
            Get(side, ConfrontanteField.fatherKey));
        // The flag is compared after text normalisation, so any of "sim", "s", "1" or "true" marks
        // a representative; anything else, including a blank, counts as "no".
        string flag = PersonIdentity.NormalizeText(Get(side, ConfrontanteField.representativeFlag));
        bool representative = flag is "sim" or "s" or "1" or "true";
        // When a representative is declared, the civil data belongs to nobody in this block and is
        // left null, even if it was filled in.
        person = person with { Civil = representative ? null : new DocCivil(
            Get(side, ConfrontanteField.nationalityKey),
            Get(side, ConfrontanteField.maritalKey),
            Get(side, ConfrontanteField.occupationKey),
            Get(side, ConfrontanteField.birthPlaceKey)) };
        return person;
    }

    /// <summary>O REPRESENTANTE do proprietário declarado no bloco: nome, documento, gênero, identidade
    /// e os nomes como no documento.</summary>
    public static DocPerson Representative(GeoSide side) => new(
        Get(side, ConfrontanteField.repKey),
        Get(side, ConfrontanteField.repDocKey),
        PersonIdentity.ParseGender(Get(side, ConfrontanteField.repGenderKey)),
        PersonIdentity.ParseIdentity(Get(side, ConfrontanteField.repIdentitySourceKey)),
        Get(side, ConfrontanteField.repNameKey),
        Get(side, ConfrontanteField.repMotherKey),
        Get(side, ConfrontanteField.repFatherKey));

    /// <summary>O valor do campo no lado — a matrícula e o CNS têm as próprias colunas (<c>matricula</c>,
    /// <c>cns</c>); o resto vem do mapa <c>fields</c>. Ausente devolve o vazio.</summary>
    public static string Get(GeoSide side, string key) =>
        key == ConfrontanteField.matriculaKey ? side.Matricula :
        key == ConfrontanteField.cnsKey ? side.Cns :
        side.Fields.TryGetValue(key, out string? v) ? v : string.Empty;

    /// <summary>O lado com os campos DECLARADOS: matrícula e CNS nas próprias colunas; vazios
    /// saem do mapa.</summary>
    public static GeoSide With(GeoSide side, IEnumerable<KeyValuePair<string, string>> values)
    {
        // Copies the map into an ordinal sorted dictionary, so the edits below never change the
        // original side, and a given set of fields is always stored in the same key order.
        var fields = new SortedDictionary<string, string>(
            side.Fields.ToDictionary(e => e.Key, e => e.Value), StringComparer.Ordinal);
        // The location key is always dropped from the copy, even when values does not mention it.
        fields.Remove(ConfrontanteField.locationKey);
        string matricula = side.Matricula, cns = side.Cns;
        foreach (var (key, value) in values)
        {
            // Matrícula and CNS live in their own columns, so they are kept even when empty; every
            // other key is taken out of the map when its value is empty.
            if (key == ConfrontanteField.matriculaKey) matricula = value;
            else if (key == ConfrontanteField.cnsKey) cns = value;
            else if (value.Length == 0) fields.Remove(key);
            else fields[key] = value;
        }
        // Keys left out of values keep their earlier values.
        return side with { Matricula = matricula, Cns = cns, Fields = fields };
    }

    /// <summary>
    /// O valor digitado normalizado: CPF/CNPJ formatado; CNS de seis dígitos em <c>99.999-9</c>; SNCR em
    /// <c>999.999.999.999-9</c>; o CAR em UF-número-resto; o SIGEF como UUID; a data em <c>dd/MM/yyyy</c>;
    /// número e inteiro não negativos; escolha por prefixo; sim ou não. Inválido lança
    /// <see cref="FormatException"/>.
    /// </summary>
    public static string Normalize(ConfrontanteField field, string raw)
    {
        string text = (raw ?? string.Empty).Trim();
        // Blank input turns into the empty string before any type check, so an empty value never
        // throws and, through With, removes the key.
        if (text.Length == 0) return string.Empty;
        // Only the digits are kept, so punctuation typed in CPF, CNS or SNCR values is ignored.
        string digits = new(text.Where(char.IsDigit).ToArray());
        switch (field.Type)
        {
            case ConfrontanteFieldType.CpfCnpj:
                if (PersonIdentity.DocumentValid(digits)) return PersonIdentity.FormatDocument(digits);
                throw new FormatException($"{field.Label}: '{text}' não é um CPF/CNPJ válido.");
            // A CNS that does not have exactly six digits skips this case and falls through to the
            // end, coming back trimmed but otherwise unchanged, with no error. For example,
            // "123456" becomes "12.345-6".
            case ConfrontanteFieldType.Cns when digits.Length == 6:
                return $"{digits[..2]}.{digits.Substring(2, 3)}-{digits[5]}";
            case ConfrontanteFieldType.Sncr:
                if (digits.Length == 13)
                    return $"{digits[..3]}.{digits.Substring(3, 3)}.{digits.Substring(6, 3)}.{digits.Substring(9, 3)}-{digits[12]}";
                throw new FormatException($"{field.Label}: '{text}' não é um código válido (13 dígitos).");
            case ConfrontanteFieldType.Car:
            {
                // Uppercases and keeps only letters, digits and hyphens, so spaces or dots in the
                // typed value do not stop the pattern below from matching.
                string letters = System.Text.RegularExpressions.Regex.Replace(text.ToUpperInvariant(), "[^A-Z0-9-]", string.Empty);
                if (System.Text.RegularExpressions.Regex.IsMatch(letters, "^[A-Z]{2}-P-\\d{7}-[A-Z0-9]{32}$"))
                {
                    // The hyphens are stripped and put back by position: a code
                    // "SP-P-1234567-<32 chars>" comes out as "SP-P-1234567-<32 chars>", split at
                    // two, three and ten characters.
                    string bare = letters.Replace("-", string.Empty, StringComparison.Ordinal);
                    return $"{bare[..2]}-{bare[2]}-{bare.Substring(3, 7)}-{bare[10..]}";
                }
                throw new FormatException($"O número de registro do CAR '{text}' está fora do padrão UF-P-NNNNNNN-32 hex.");
            }
            case ConfrontanteFieldType.Sigef:
                // Any layout that Guid.TryParse accepts, such as braces or no hyphens, comes back
                // in lowercase hyphenated form.
                if (Guid.TryParse(text, out Guid sigef)) return sigef.ToString("D");
                throw new FormatException($"A planta SIGEF '{text}' não é um código válido (UUID).");
            case ConfrontanteFieldType.Date:
                // Only these three layouts are accepted, with two-digit day and month, so
                // "5/3/2024" is rejected.
                if (DateTime.TryParseExact(text, ["yyyy-MM-dd", "dd/MM/yyyy", "dd-MM-yyyy"], Culture, DateTimeStyles.None, out DateTime date))
                    return date.ToString("dd/MM/yyyy", Culture);
                throw new FormatException($"{field.Label}: '{text}' não é uma data válida (dd/MM/aaaa).");
            case ConfrontanteFieldType.Number:
                // The pt-BR reading is tried first, so "1,5" parses as 1.5; the invariant reading
                // is the fallback. Because pt-BR uses "." for thousands, "1.5" is accepted under
                // pt-BR as 15 and never reaches the fallback. Negative values are rejected.
                if ((double.TryParse(text, NumberStyles.Float, Culture, out double number) ||
                     double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) && number >= 0)
                    return number.ToString("0.###", Culture);
                throw new FormatException($"{field.Label}: '{text}' não é um número válido.");
            case ConfrontanteFieldType.Integer:
                if (int.TryParse(text, NumberStyles.Integer, Culture, out int integer) && integer >= 0)
                    return integer.ToString(Culture);
                throw new FormatException($"{field.Label}: '{text}' não é um número inteiro válido.");
            case ConfrontanteFieldType.Choice:
            {
                // Both the input and each option go through the same accent-free lowercase form,
                // so "Temporario" and "temporário" compare equal.
                string wanted = Ascii(text);
                // An exact match wins first, then the first option in list order that starts with
                // the input, so "rio" picks "rio" even when "rio-furo" comes first; otherwise a
                // fallback accepts a unique option sharing at least five leading characters, and
                // two or more such options count as no match.
                string? choice = field.Choices.FirstOrDefault(c => Ascii(c) == wanted)
                    ?? field.Choices.FirstOrDefault(c => Ascii(c).StartsWith(wanted, StringComparison.Ordinal))
                    ?? (field.Choices.Where(c => CommonPrefixLength(Ascii(c), wanted) >= 5).ToList() is [var unique] ? unique : null);
                if (choice is null)
                    throw new FormatException($"{field.Label}: '{text}' não é uma das opções: {string.Join("|", field.Choices)}.");
                return choice;
            }
            case ConfrontanteFieldType.YesNo:
                // "Não" is stored as the empty string, which also clears the key in With, so a
                // side with no flag and a side marked "não" cannot be told apart.
                return Ascii(text) switch
                {
                    "1" or "s" or "sim" or "true" => "sim",
                    "0" or "n" or "nao" or "false" => string.Empty,
                    _ => throw new FormatException($"{field.Label}: responda sim ou não."),
                };
        }
        // Text types, and CNS values with a digit count other than six, come back trimmed and
        // otherwise unchanged.
        return text;
    }

    /// <summary>
    /// Os rótulos dos campos obrigatórios que faltam no lado.
    /// </summary>
    public static List<string> Missing(GeoSide side) => All
        .Where(f => f.IsRequired(side.Kind) && Get(side, f.Key).Length == 0)
        .Select(f => f.LabelFor(side.Kind))
        .ToList();

    /// <summary>As linhas (chave, termo, valor) do lado: os campos preenchidos que não são da pessoa nem
    /// do representante, o limite, a descrição do local e, para o ente, a natureza.</summary>
    public static List<(string Key, string Term, string Value)> Rows(GeoSide side)
    {
        var rows = new List<(string Key, string Term, string Value)>();
        foreach (var field in For(side.Kind))
        {
            // The person's own fields, the notice fields, and the description, which is added
            // later in a fixed place, are left out of the property rows.
            bool personRow = field.Key
                is ConfrontanteField.nomeKey or ConfrontanteField.cpfCnpjKey or ConfrontanteField.genderKey
                or ConfrontanteField.representativeFlag or ConfrontanteField.identitySourceKey
                or ConfrontanteField.publicNoticeKey or ConfrontanteField.possessorNoticeKey;
            personRow |= field.Key == PhysicalSide.descriptionKey;
            // Checking by prefix drops the full-name key and the representative key, plus any
            // other key that starts with either of them.
            bool propertyRow = !personRow && !field.Key.StartsWith(ConfrontanteField.fullNameKey, StringComparison.Ordinal) &&
                               !field.Key.StartsWith(ConfrontanteField.repKey, StringComparison.Ordinal);
            if (!propertyRow) continue;
            string value = Get(side, field.Key);
            if (value.Length > 0) rows.Add((field.Key, field.LabelFor(side.Kind), value));
        }
        // A limit typed on the side takes priority over the default for the kind; the C8 row
        // appears only when one of the two exists.
        if (side.Limit.Length > 0 || GeoPerimeter.KindLimit(side.Kind) is not null)
        {
            string label = side.Limit.Length > 0 ? side.Limit : GeoPerimeter.KindLimit(side.Kind)!;
            // The SIGEF catalogue form is used when the label is known there; otherwise the raw
            // label is used as it stands.
            rows.Add((ConfrontanteField.limitKey, "Limite C8", SigefCatalog.Limit(label)?.ToString() ?? label));
        }
        string anchor = Get(side, PhysicalSide.descriptionKey);
        if (anchor.Length > 0) rows.Add((PhysicalSide.descriptionKey, "O que há aqui", anchor));
        // An ente side always gets the nature row, with a fixed value.
        if (side.Kind == PhysicalSide.kindEnte)
            rows.Add((PhysicalSide.natureKey, "Natureza reantropista", PhysicalSide.natureReantropica));
        return rows;
    }

    /// <summary>
    /// O nome e a qualificação do confrontante: a relação conforme o tipo e a linha do documento da
    /// pessoa. Sem nome, documento e nome do documento, sai vazio.
    /// </summary>
    public static (string Name, string Qualification) Subject(GeoSide side)
    {
        string name = Get(side, ConfrontanteField.nomeKey);
        // The qualification is left empty only when all three identity values are empty; a side
        // that has just a CPF/CNPJ still gets a qualification, with an empty name.
        if (name.Length == 0 && Get(side, ConfrontanteField.cpfCnpjKey).Length == 0 &&
            Get(side, ConfrontanteField.fullNameKey).Length == 0) return (string.Empty, string.Empty);
        // Titular and pública sides get the same basis text. A pública side uses its public kind
        // choice when one is filled in, and any other kind gets no basis text at all.
        string basis = side.Kind == ConfrontanteField.KindTitular || side.Kind == ConfrontanteField.KindPublica ? "Nome completo"
            : side.Kind == PhysicalSide.kindPosse ? "à quem ocupa o imovel, a titulo de posse"
            : side.Kind == PhysicalSide.kindEnte ? "ao Poder Público, na qualidade de proprietário da área"
            : side.Kind == PhysicalSide.kindEstrada ? "à Estrada, na qualidade de via pública municipal"
            : side.Kind == PhysicalSide.kindCursoDagua ? "ao Córrego de domínio público, na qualidade de curso d'água"
            : side.Kind == PhysicalSide.kindPublica
                ? (Get(side, PhysicalSide.pubKindKey) is { Length: > 0 } publicKind ? publicKind : "à Rede de distribuição de energia, na qualidade de utilidade pública")
            : side.Kind == PhysicalSide.kindOutro ? "ao ponto físico, na qualidade de referência territorial"
            : string.Empty;
        var parts = new List<string>();
        if (basis.Length > 0) parts.Add(basis);
        // The document line is built from Person, so a side marked as a representative brings no
        // civil data into it.
        string line = PersonIdentity.DocumentLine(Person(side));
        if (!string.IsNullOrEmpty(line)) parts.Add(line);
        return (name, string.Join(", ", parts));
    }

    /// <summary>A grafia que a busca de texto aceita — minúsculas, sem acento.</summary>
    private static string Ascii(string value)
    {
        var sb = new System.Text.StringBuilder();
        // FormD splits each accented letter into the base letter plus a combining mark, and the
        // marks are removed, so "não" becomes "nao".
        foreach (char c in value.Trim().ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
        return sb.ToString();
    }

    /// <summary>Quantos caracteres iniciais os dois textos têm em comum.</summary>
    private static int CommonPrefixLength(string first, string second)
    {
        // Compares character by character as written, so callers must pass both texts in the same
        // accent-free form.
        int length = 0;
        while (length < first.Length && length < second.Length && first[length] == second[length]) length++;
        return length;
    }
}
