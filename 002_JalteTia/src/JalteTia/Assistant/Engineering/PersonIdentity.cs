using System.Globalization;
using System.Text;
using Localization;

namespace JalteTia.Assistant.Engineering;

// IdentityKind and Gender: one copy each, in IdentityKind.cs and Gender.cs.

/// <summary>
/// Tudo que é da <b>pessoa</b> na ficha — identificação, estado civil, profissão
/// e gênero — e as regras de validação e formatação dos números do cliente
/// (CPF, CNPJ e SNCR), além da qualificação que entra nos documentos.
///
/// Quando a ficha informa o gênero, os termos saem no gênero do cliente; sem
/// gênero, as duas formas entram juntas.
/// </summary>
public static class PersonIdentity
{
    /// <summary>Texto da ficha para CIN.</summary>
    public const string Cin = "CIN";

    /// <summary>Texto da ficha para o RG no modelo antigo.</summary>
    public const string OldRg = "RG (modelo antigo)";

    /// <summary>Texto masculino da ficha.</summary>
    public const string Male = "Masculino";

    /// <summary>Texto feminino da ficha.</summary>
    public const string Female = "Feminino";

    /// <summary>The start of a registry type made for a minor (a hidden string: it returns its own name).</summary>
    public const string MinorPrefix = nameof(MinorPrefix);

    /// <summary>Opções do campo de identificação da ficha.</summary>
    public static readonly string[] IdentityChoices = [StringTable.CinLabel(), StringTable.OldRgLabel()];

    /// <summary>Opções do campo "Gênero" da ficha.</summary>
    public static readonly string[] GenderChoices = [StringTable.MaleLabel(), StringTable.FemaleLabel()];

    /// <summary>Os valores de estado civil como a ficha mostra.</summary>
    public static readonly string[] MaritalChoices =
    [
        StringTable.MaritalChoice1(),
        StringTable.MaritalChoice2(),
        StringTable.MaritalChoice3(),
        StringTable.MaritalChoice4(),
        StringTable.MaritalChoice5(),
        StringTable.MaritalChoice6(),
    ];

    /// <summary>
    /// Estado civil para reconhecer o que foi digitado: (começo do texto sem acento,
    /// termo masculino, termo feminino). As linhas que passam do fim de
    /// <see cref="MaritalChoices"/> caem no último valor da ficha.
    /// </summary>
    private static readonly (string Key, string Male, string Female)[] MaritalForms =
    [
        (StringTable.MaritalKey1(), StringTable.MaritalMale1(), StringTable.MaritalFemale1()),
        (StringTable.MaritalKey2(), StringTable.MaritalMale2(), StringTable.MaritalFemale2()),
        (StringTable.MaritalKey3(), StringTable.MaritalMale3(), StringTable.MaritalFemale3()),
        (StringTable.MaritalKey4(), StringTable.MaritalMale4(), StringTable.MaritalFemale4()),
        (StringTable.MaritalKey5(), StringTable.MaritalMale5(), StringTable.MaritalFemale5()),
        (StringTable.MaritalKey6(), StringTable.MaritalUninflected(), StringTable.MaritalUninflected()),
        (StringTable.MaritalKey7(), StringTable.MaritalUninflected(), StringTable.MaritalUninflected()),
    ];

    /// <summary>O que digitarem de estado civil vira o valor da ficha (vazio se não reconhece).</summary>
    public static string ParseMarital(string? text)
    {
        string needle = NormalizeText(text);
        // Rows are tried in order and the first key that starts the text wins. A key that is a
        // prefix of a later key must stay below it, or it will capture that key's input.
        int row = Array.FindIndex(MaritalForms, e => needle.StartsWith(e.Key, StringComparison.Ordinal));
        // Rows past the end of MaritalChoices are clamped to its last entry. With 7 forms and 6
        // choices, row 6 maps to choice 5.
        return row < 0 ? string.Empty : MaritalChoices[Math.Min(row, MaritalChoices.Length - 1)];
    }

    /// <summary>O termo do estado civil na documentação, no gênero do cliente.</summary>
    public static string MaritalText(string? text, Gender g)
    {
        string needle = NormalizeText(text);
        if (needle.Length == 0)
        {
            return string.Empty;
        }

        (string Key, string Male, string Female) row = MaritalForms.FirstOrDefault(e => needle.StartsWith(e.Key, StringComparison.Ordinal));
        // Unrecognised text goes into the document as typed, only trimmed, so custom wording still
        // comes through.
        return row.Key is not null ? Inflect(g, row.Male, row.Female) : (text ?? string.Empty).Trim();
    }

    /// <summary>Que documento de identificação está marcado.</summary>
    public static IdentityKind ParseIdentity(string? text)
    {
        string needle = NormalizeText(text);
        if (needle.Length == 0)
        {
            return IdentityKind.None;
        }

        if (needle.StartsWith(StringTable.CinPrefix(), StringComparison.Ordinal) || needle.StartsWith(StringTable.CinPrefixAlt(), StringComparison.Ordinal))
        {
            return IdentityKind.Cin;
        }

        return needle.StartsWith(StringTable.OldRgPrefix(), StringComparison.Ordinal) || needle.StartsWith(StringTable.OldRgPrefixAlt(), StringComparison.Ordinal)
            ? IdentityKind.OldRg
            : IdentityKind.None;
    }

    /// <summary>O termo da ficha para a documentação.</summary>
    public static string IdentityText(IdentityKind kind) => kind switch
    {
        IdentityKind.Cin => StringTable.CinLabel(),
        IdentityKind.OldRg => StringTable.OldRgLabel(),
        _ => string.Empty,
    };

    /// <summary>O que digitarem de gênero vira o <see cref="Gender"/> (desconhecido se não reconhece).</summary>
    public static Gender ParseGender(string? text)
    {
        string needle = NormalizeText(text);
        if (needle == "m" || needle == StringTable.MaleWordShort() || needle == StringTable.MaleWordLong() || needle == StringTable.MaleWordAlt())
        {
            return Gender.Male;
        }

        if (needle == "f" || needle == StringTable.FemaleWordShort() || needle == StringTable.FemaleWordLong() || needle == StringTable.FemaleWordAlt())
        {
            return Gender.Female;
        }

        return Gender.Unknown;
    }

    /// <summary>O texto da ficha para o gênero; vazio se não informado.</summary>
    public static string GenderText(Gender g) => g switch
    {
        Gender.Male => StringTable.MaleLabel(),
        Gender.Female => StringTable.FemaleLabel(),
        _ => string.Empty,
    };

    /// <summary>Só os dígitos de um valor digitado na folha ("123.456.789-10" → "12345678910").</summary>
    public static string Digits(string? text) => new((text ?? string.Empty).Where(char.IsAsciiDigit).ToArray());

    /// <summary>Confere o CPF: 11 dígitos e os dois verificadores batem.</summary>
    public static bool CpfValid(string digits)
    {
        // The digits are checked to be 11 ASCII digits before Check runs, so Check only ever reads
        // positions 0 to 10. Numbers made of one repeated digit pass the check-digit test, so they
        // are turned away here.
        return digits.Length == 11 && digits.All(char.IsAsciiDigit) && digits.Distinct().Count() != 1
            && Check(9) == (digits[9] - 48) && Check(10) == (digits[10] - 48);

        // O dígito verificador do CPF na posição indicada.
        int Check(int position)
        {
            int sum = 0;
            for (int i = 0; i < position; i++)
            {
                // The weights run from position + 1 down to 2. The first check digit uses weights
                // 10..2 over nine digits, and the second uses 11..2 over ten digits, which
                // includes the first check digit.
                sum += (digits[i] - 48) * ((position + 1) - i);
            }

            // Multiplying by 10 before the modulo gives the check digit directly. A remainder of
            // 10 becomes 0; for example, a sum of 1 gives 10 % 11 = 10, so the digit is 0.
            int rest = sum * 10 % 11;
            return rest == 10 ? 0 : rest;
        }
    }

    /// <summary>Confere o CNPJ: 14 dígitos e os dois verificadores batem.</summary>
    public static bool CnpjValid(string digits)
    {
        // The length and digit tests come first, so Check never indexes past position 13. A
        // 14-digit number of one repeated digit is rejected even if its check digits happen to
        // match.
        return digits.Length == 14 && digits.All(char.IsAsciiDigit) && digits.Distinct().Count() != 1
            && Check(12) == (digits[12] - 48) && Check(13) == (digits[13] - 48);

        // O dígito verificador do CNPJ na posição indicada.
        int Check(int position)
        {
            // The first check digit weights 12 digits. The second weights 13, which includes the
            // first check digit, so its table is one entry longer and starts at 6.
            int[] weight = position == 12 ? [5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2] : [6, 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2];
            int sum = 0;
            for (int i = 0; i < position; i++)
            {
                sum += (digits[i] - 48) * weight[i];
            }

            int rest = sum % 11;
            // Remainders 0 and 1 give check digit 0. Any other remainder r gives 11 - r; for
            // example, a remainder of 3 gives 8.
            return rest < 2 ? 0 : 11 - rest;
        }
    }

    /// <summary>Documento de 11 dígitos é CPF, de 14 é CNPJ; só estes passam aqui.</summary>
    public static bool DocumentValid(string? text)
    {
        string digits = Digits(text);
        // Only lengths 11 and 14 can be valid. Any other digit count, including zero, returns
        // false.
        return digits.Length == 11 ? CpfValid(digits) : digits.Length == 14 && CnpjValid(digits);
    }

    /// <summary>CPF/CNPJ do jeito que entra na documentação (pontuado); desconhecido fica como veio.</summary>
    public static string FormatDocument(string? text)
    {
        string digits = Digits(text);
        return digits.Length switch
        {
            11 => $"{digits[..3]}{StringTable.GetString165()}{digits[3..6]}{StringTable.GetString165()}{digits[6..9]}{StringTable.DocumentCheckSeparator()}{digits[9..]}",
            14 => $"{digits[..2]}{StringTable.GetString165()}{digits[2..5]}{StringTable.GetString165()}{digits[5..8]}{StringTable.GetString916()}{digits[8..12]}{StringTable.DocumentCheckSeparator()}{digits[12..]}",
            _ => (text ?? string.Empty).Trim(),
        };
    }

    /// <summary>
    /// SNCR no formato que entra na documentação imobiliária: 3.3.3.3-1.
    /// Só 13 dígitos; o resto sai como veio digitado.
    /// </summary>
    public static string FormatSncr(string? text)
    {
        string digits = Digits(text);
        return digits.Length != 13
            ? (text ?? string.Empty).Trim()
            : $"{digits[..3]}{StringTable.GetString165()}{digits[3..6]}{StringTable.GetString165()}{digits[6..9]}{StringTable.GetString165()}{digits[9..12]}{StringTable.DocumentCheckSeparator()}{digits[12]}";
    }

    /// <summary>
    /// Flexiona um termo no gênero da ficha. Sem gênero, as duas formas entram
    /// juntas: quando só a última letra muda, o masculino leva o final feminino;
    /// senão, o masculino leva o feminino inteiro. Termos iguais saem uma vez só.
    /// </summary>
    public static string Inflect(Gender g, string male, string female)
    {
        if (g == Gender.Male)
        {
            return male;
        }
        if (g == Gender.Female)
        {
            return female;
        }
        // Cargos compostos ("Encarregado de Vendas", "Diretor-Presidente") flexionam
        // palavra por palavra e, no que diferem, juntam só a palavra.
        string[] parts = male.Split(' '), f = female.Split(' ');
        // Split terms are inflected word by word only when both forms have the same number of
        // words. Otherwise the whole strings are compared as one.
        if (parts.Length > 1 && parts.Length == f.Length)
        {
            return string.Join(StringTable.GetString170(), parts.Select((p, i) => Inflect(Gender.Unknown, p, f[i])));
        }

        int common = 0;
        // Counts the characters the two forms share at the start; for example, "casado" and
        // "casada" share 5.
        while (common < male.Length && common < female.Length && male[common] == female[common])
        {
            common++;
        }

        // Covers the case where the female form equals the male form or is a prefix of it. Only
        // the male form is returned, so the term is never doubled.
        if (female.Length == common)
        {
            return male;
        }

        // O prefixo comum é preservado quando só o final difere.
        return male.Length - common <= 1
            ? male + StringTable.GetString898() + female[common..] + StringTable.GetString922()
            : male + StringTable.GetString898() + female + StringTable.GetString922();
    }

    /// <summary>RG com o órgão e a UF da ficha, quando vêm.</summary>
    public static string RgText(DocPerson p, string missing)
    {
        // Without an RG number, the issuer and state are dropped as well.
        if (p.Rg.Trim().Length == 0)
        {
            return missing;
        }

        // The issuer and state enter only if they are non-empty. The state is upper-cased, so a
        // lower-case entry prints the same way.
        string suffix = string.Join(StringTable.GetString916(), new[] { p.RgIssuer.Trim(), p.RgUf.Trim().ToUpperInvariant() }.Where(x => x.Length > 0));
        return suffix.Length <= 0 ? p.Rg.Trim() : p.Rg.Trim() + StringTable.GetString1043() + suffix + StringTable.GetString922();
    }

    /// <summary>
    /// O bloco de qualificação de uma parte como os memoriais trazem: nacionalidade,
    /// estado civil, profissão, documento e endereço; vazios saem sozinhos. Pessoa
    /// jurídica traz só o documento e o endereço.
    ///
    /// O documento entra formatado, sem conferir os dígitos verificadores.
    /// </summary>
    public static string Qualification(DocPerson p, string missing = "não informado")
    {
        // FormatDocument returns trimmed input for any length other than 11 or 14. An entry that
        // is empty or only spaces falls back to the missing text.
        string id = FormatDocument(p.Document), doc = id.Length > 0 ? id : missing;
        string address = p.Civil?.Address.Trim() ?? string.Empty;
        // A company gets only the document and address. Identity, gender and civil data are
        // ignored.
        if (p.IsCompany)
        {
            return StringTable.CompanyPrefix() + doc + (address.Length > 0 ? StringTable.CompanyAddressPrefix() + address : string.Empty);
        }

        // Os termos saem no gênero da ficha.
        string pro = Inflect(p.Gender, StringTable.DocumentTermMale(), StringTable.DocumentTermFemale());
        string occupation = Inflect(p.Gender, StringTable.QualifierMale(), StringTable.QualifierFemale());
        string identify = p.Identity switch
        {
            IdentityKind.Cin => $"{occupation}{StringTable.CinDocumentText()}{pro}{StringTable.DocumentNumberText()}{doc}",
            IdentityKind.OldRg => $"{occupation}{StringTable.OldRgDocumentText()}{RgText(p, missing)}{StringTable.GetString323()}{pro}{StringTable.DocumentNumberText()}{doc}",
            _ => pro + StringTable.DocumentNumberText() + doc,
        };

        // Without civil data, only the identity fragment is returned, with no nationality or
        // address.
        return p.Civil is null ? identify : CivilQualification(p.Civil, p.Gender, false, identify);
    }

    /// <summary>A qualificação civil: nacionalidade, estado civil, profissão, documento e endereço; vazios ficam de fora.</summary>
    public static string CivilQualification(DocCivil civil, Gender g, bool plural, string identity)
    {
        string nat = civil.Nationality.Trim();
        // A blank nationality, or one that normalises to the default prefix, is replaced by the
        // standard wording in the client's gender or in the plural.
        if (nat.Length == 0 || NormalizeText(nat).StartsWith(StringTable.DefaultNationalityPrefix(), StringComparison.Ordinal))
        {
            // The plural uses the female form only when the gender is Female. Unknown falls back
            // to the male plural instead of pairing both forms.
            nat = plural ? (g == Gender.Female ? StringTable.NationalityPluralFemale() : StringTable.NationalityPluralMale()) : Inflect(g, StringTable.NationalityMale(), StringTable.NationalityFemale());
        }
        List<string> parts =
        [
            nat,
            plural ? string.Empty : MaritalText(civil.MaritalStatus, g),
            plural ? string.Empty : civil.Profession.Trim(),
            identity,
        ];
        string address = civil.Address.Trim();
        if (address.Length > 0)
        {
            parts.Add((plural ? (g == Gender.Female ? StringTable.ResidentPluralFemale() : StringTable.ResidentPluralMale()) : Inflect(g, StringTable.ResidentMale(), StringTable.ResidentFemale())) + StringTable.AddressSeparator() + address);
        }

        // Empty parts are filtered out, so missing fields leave no stray separators.
        return string.Join(StringTable.GetString205(), parts.Where(s => s.Length > 0));
    }

    /// <summary>A linha com os documentos da parte, já formatados.</summary>
    public static string DocumentLine(DocPerson p)
    {
        string cpf = FormatDocument(p.Document);
        if (p.IsCompany)
        {
            // A company, or a person with a CIN, shows only the formatted document. With no
            // document the whole line is empty.
            return cpf.Length <= 0 ? string.Empty : StringTable.CompanyDocumentLabel() + cpf;
        }
        if (p.Identity == IdentityKind.Cin)
        {
            return cpf.Length <= 0 ? string.Empty : StringTable.CinDocumentLabel() + cpf;
        }

        List<string> parts = [];
        if (cpf.Length > 0)
        {
            parts.Add((p.Identity == IdentityKind.OldRg ? StringTable.OldRgCpfLabel() : StringTable.CpfLabel()) + cpf);
        }

        // For a person with no identity marked, the RG is still listed whenever one is typed.
        if (p.Rg.Trim().Length > 0)
        {
            parts.Add((p.Identity == IdentityKind.OldRg ? StringTable.OldRgRgLabel() : StringTable.RgLabel()) + RgText(p, string.Empty));
        }

        return string.Join(StringTable.DocumentLineSeparator(), parts);
    }

    /// <summary>O que da parte precisa de atenção antes de preencher (lista vazia = confere).</summary>
    public static List<string> Problems(DocPerson p)
    {
        List<string> r = [];
        string digits = p.Digits;
        // An empty document is reported as missing rather than invalid, and the two messages never
        // appear together.
        if (digits.Length == 0)
        {
            r.Add(StringTable.MissingDocumentProblem());
        }
        else if (!DocumentValid(p.Document))
        {
            r.Add(StringTable.InvalidDocumentPrefix() + p.Document.Trim() + StringTable.InvalidDocumentSuffix());
        }

        // Pessoa jurídica não tem documento de identificação a conferir.
        if (p.IsCompany)
        {
            // The document check above still applies to companies; only the identity checks are
            // skipped.
            return r;
        }

        if (p.Identity == IdentityKind.None)
        {
            r.Add(StringTable.MissingIdentityProblem());
        }
        else if (p.Identity == IdentityKind.OldRg && p.Rg.Trim().Length == 0)
        {
            r.Add(StringTable.MissingRgProblem());
        }

        return r;
    }

    /// <summary>Sem acento, minúsculo e sem espaços nas pontas.</summary>
    internal static string NormalizeText(string? s)
    {
        StringBuilder sb = new();
        // FormD decomposition splits accented letters into a base letter and combining marks.
        // Dropping the non-spacing marks then leaves "ç" as "c" and "ã" as "a", so comparisons
        // ignore accents and case.
        string d = (s ?? string.Empty).Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        foreach (char c in d)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            {
                sb.Append(c);
            }
        }

        return sb.ToString();
    }
}
