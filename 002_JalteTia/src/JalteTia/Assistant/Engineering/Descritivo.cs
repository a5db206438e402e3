/*
 * Produces a line's descriptive text: a non-empty manual value stored under the descriptive field
 * key wins outright, otherwise the template for the line's category is filled in. Render splits
 * the template on '|' into alternatives, replaces each <variable> through Value, drops
 * alternatives whose variables all came out empty, cleans each survivor and joins them with the
 * template set's separator. While filling, it gathers variables that are unknown (missing) and
 * those that are empty but count as answers (unanswered). Every variable name is compared in the
 * canonical form built by Key.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace JalteTia.Assistant.Engineering;

// Descritivo como TEXTO EDITÁVEL DA LINHA. O descritivo nasce AUTOMÁTICO a partir
// de um template por CATEGORIA (DescritivoTemplates). Edição manual do texto o FIXA
// ({Fields["descritivo"]}) e nenhum re-render o pisa.
// Os templates da planta são persistidos em GeoState.Settings.Templates.
public static class Descritivo
{
    /// <summary>
    /// An empty string under this key counts as not manual, both here and in Of.
    /// </summary>
    public const string ManualKey = "descritivo";
    /// <summary>
    /// The part after the prefix is the field's name, compared to template variables through Key.
    /// </summary>
    public const string CustomPrefix = "campo:";

    public static bool IsManual(GeoSide side) =>
        side.Fields.TryGetValue(ManualKey, out var d) && d.Length > 0;

    // O descritivo da medida: o texto manual, se houver; senão o template da categoria
    // preenchido. `templates` = da planta (state.Settings.Templates).
    public static DescritivoText Of(GeoSide side, DescritivoTemplates? templates = null,
        IReadOnlyCollection<string>? customFields = null)
    {
        // The manual text is returned with both name lists empty, so no template is rendered and
        // no variable is reported.
        if (side.Fields.TryGetValue(ManualKey, out var manual) && manual.Length > 0)
            return new DescritivoText(manual, true, Array.Empty<string>(), Array.Empty<string>());
        // The same template set supplies both the category template and the separator, so they
        // can't come from different sets.
        var t = templates ?? DescritivoTemplates.Current;
        return Render(t.For(DescritivoTemplates.CategoryOf(side.Kind)), side, t.Separator, customFields);
    }

    /// <summary>
    /// Both a null state and a null Templates setting fall back to the current global set.
    /// </summary>
    public static DescritivoTemplates TemplatesOf(GeoState? state) =>
        state?.Settings.Templates ?? DescritivoTemplates.Current;

    // Chaves "campo:" PERSONALIZADAS presentes em qualquer medida da planta (ordem do
    // dicionário, sem duplicar).
    public static List<string> CustomFields(IEnumerable<GeoSide> sides) =>
        sides.SelectMany(d => d.Fields.Keys)
            .Where(d => d.StartsWith(CustomPrefix, StringComparison.Ordinal))
            .Select(d => d[CustomPrefix.Length..])
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Example: template "A &lt;x&gt;|B &lt;y&gt;|C" with x = "1" and y empty gives "A 1", drops
    /// "B" (one variable, none filled) and keeps "C" (no variables). With separator "; " the result
    /// is "A 1; C".
    /// </summary>
    public static DescritivoText Render(string template, GeoSide side, string separator,
        IReadOnlyCollection<string>? customFields = null)
    {
        // Both lists are de-duplicated case-insensitively only at the end, so a variable used
        // twice is reported once.
        var missing = new List<string>();
        var unanswered = new List<string>();
        var parts = new List<string>();
        foreach (var alternative in template.Split('|'))
        {
            var used = 0;          // variáveis preenchidas nesta alternativa (plural)
            var required = 0;      // variáveis exigidas nesta alternativa
            // The lazy match ends at the first '>' and trims inner spaces, so "< cpf >" reads as
            // "cpf". Every match raises required, whether or not it is known.
            var filled = Regex.Replace(alternative, @"<\s*([^>]+?)\s*>", m =>
            {
                required++;
                var name = m.Groups[1].Value.Trim();
                var (value, answered) = Value(side, name, customFields);
                // Unknown variables vanish from the text and don't count toward used.
                if (value is null)
                {
                    missing.Add(name);
                    return string.Empty;
                }
                if (value.Length == 0)
                {
                    // Empty values that Value flags as not answered, such as the class, rg and
                    // identidade variables, are dropped without being asked about again.
                    if (answered) unanswered.Add(name);   // P6.6: pergunta de novo
                    return string.Empty;
                }
                used++;
                return value;
            });
            // The literal text of a dropped alternative goes too, which keeps a connector like "B"
            // from standing alone.
            if (required > 0 && used == 0) continue;   // alternativa sem campo: fora
            // Cleaning each alternative before the join means the separator itself is never
            // trimmed away.
            filled = Cleanup(filled);
            if (filled.Length > 0) parts.Add(filled);
        }
        return new DescritivoText(string.Join(separator, parts), false,
            unanswered.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            missing.Distinct(StringComparer.OrdinalIgnoreCase).ToList());
    }

    // Valor de UMA variável do template + se conta como resposta: (value, answered) onde
    // value null = variável desconhecida (fora dos campos personalizados da planta) e
    // "" = sem valor. O nome é comparado pela chave canônica.
    public static (string? Value, bool Answered) Value(GeoSide side, string name,
        IReadOnlyCollection<string>? customFields = null)
    {
        // Every branch compares canonical keys, so " Nome ", "NOME" and "nome" all take the same
        // branch.
        var key = Key(name);
        if (key == "nome" || key == Resources.StringTable.GetString35()
            || key == Resources.StringTable.GetString1258())
            return (side.Name, true);

        if (key == Resources.StringTable.GetString40() || key == Resources.StringTable.GetString3563()
            || key == Resources.StringTable.GetString5081() || key == Resources.StringTable.GetString5080())
            return (Field(side, Resources.StringTable.GetString40()), true);

        // Example: with class "X" and line name "X Y", the value is empty because the name already
        // starts with the class. It is flagged not answered, so it never lands in unanswered.
        if (key == Resources.StringTable.GetString2815())
        {
            // valor = a CLASSE do confrontante, salvo se o nome da medida já começa por ela.
            var cls = ClassOf(side);
            return (cls.Length > 0 && !Key(side.Name).StartsWith(Key(cls), StringComparison.Ordinal)
                    ? cls : string.Empty, false);
        }

        if (key == Resources.StringTable.GetString5077() || key == Resources.StringTable.GetString5082())
            return (Field(side, Resources.StringTable.GetString5004()), true);

        if (key == Resources.StringTable.GetString2753() || key == Resources.StringTable.GetString5084())
            return (Field(side, Resources.StringTable.GetString5006()), true);

        if (key == Resources.StringTable.GetString5083())
            return (Field(side, Resources.StringTable.GetString5008()), true);

        if (key == "cpf")
        {
            // Only a 14-character document value is accepted. Any other length yields "" flagged
            // as answered, which Render lists as unanswered.
            var digits = Field(side, Resources.StringTable.GetString34());
            return (digits != null && digits.Length == 14 ? digits : string.Empty, true);
        }

        // Reads the same document field as cpf but accepts only an 18-character value.
        if (key == Resources.StringTable.GetString1758())
        {
            var full = Field(side, Resources.StringTable.GetString34());
            return (full != null && full.Length == 18 ? full : string.Empty, true);
        }

        if (key == "documento")
            return (Field(side, Resources.StringTable.GetString34()), true);

        // When the identity field parses as the Cin kind, rg is empty; either way it is not
        // counted as an answer.
        if (key == "rg")
            return (PersonIdentity.ParseIdentity(Field(side, "identidade")) == IdentityKind.Cin
                ? string.Empty
                : Field(side, "rg"), false);

        if (key == "identidade")
            return (PersonIdentity.DocumentLine(ConfrontanteFields.Person(side)), false);

        if (key == "cri" || key == Resources.StringTable.GetString3222())
            return (Field(side, "cri"), true);

        // The area and owner variables both come from the same matricula field, split by Split.
        if (key == "matricula")
            return (Split(Field(side, "matricula")).Area, true);

        if (key == Resources.StringTable.GetString3348())
            return (Split(Field(side, "matricula")).Owner, true);

        if (key == Resources.StringTable.GetString5078())
            return (Field(side, Resources.StringTable.GetString41()), true);

        if (key == Resources.StringTable.GetString5079())
            return (Field(side, Resources.StringTable.GetString4624()), true);

        if (key == "area")
            return (Field(side, Resources.StringTable.GetString1109()), true);

        // After the built-in names, lookup tries ConfrontanteFields.All (its keys must already be
        // canonical to match), then this line's "campo:" fields. Example: with customFields
        // ["Lote"], "lote" missing from the line gives ("", true) and becomes unanswered, "quadra"
        // gives (null, false) and becomes missing, and a null customFields always gives ("",
        // true).
        var custom = ConfrontanteFields.All.FirstOrDefault(d => d.Key == key);
        if (custom != null)
            return (Field(side, custom.Key), true);

        // "campo:<nome>" — campo PERSONALIZADO da linha: a chave canônica sem o prefixo.
        foreach (var (attr, val) in side.Fields)
            if (attr.StartsWith(CustomPrefix, StringComparison.Ordinal)
                && Key(attr[CustomPrefix.Length..]) == key)
                return (val, true);
        // fora dos campos personalizados da planta = desconhecida; senão, sem valor.
        return customFields != null && !customFields.Any(d => Key(d) == key)
            ? (null, false) : (string.Empty, true);
    }

    // A classe do confrontante pela categoria da medida; onde a categoria tem campo
    // próprio, o valor preenchido dele tem precedência.
    public static string ClassOf(GeoSide side)
    {
        // Two categories prefer their own field when it is filled and otherwise use a fixed class.
        // Any category not listed returns "", which leaves the class variable empty.
        var kind = side.Kind;
        if (kind == Resources.StringTable.GetString4947())
            return Resources.StringTable.GetString5121();
        if (kind == Resources.StringTable.GetString4949())
        {
            var specie = ConfrontanteFields.Get(side, Resources.StringTable.GetString5015());
            return specie is { Length: > 0 } ? specie : Resources.StringTable.GetString4975();
        }
        if (kind == Resources.StringTable.GetString4948())
        {
            var value = ConfrontanteFields.Get(side, Resources.StringTable.GetString4953());
            return value is { Length: > 0 } ? value : Resources.StringTable.GetString4954();
        }
        if (kind == Resources.StringTable.GetString4946())
            return Resources.StringTable.GetString4955();
        return string.Empty;
    }

    // Chave canônica de um nome do usuário: minúsculas, sem acento, separador "_".
    public static string Key(string name)
    {
        // Example: " Área Útil-Total " is trimmed and lower-cased. FormD then splits off the
        // accents as non-spacing marks, which are dropped. Spaces and '-' become '_', and runs
        // collapse, giving "area_util_total".
        var sb = new StringBuilder();
        var folded = name.Trim().ToLower(Cya).Normalize(NormalizationForm.FormD);
        foreach (var c in folded)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(char.IsWhiteSpace(c) || c == '-' ? '_' : c);
        return Regex.Replace(sb.ToString(), "_+", "_");
    }

    // Divide o valor em (Area, Owner) pelo padrão; sem casamento, o texto inteiro e "".
    private static (string Area, string Owner) Split(string? especie)
    {
        // Example: "Gleba A (1.234,50 m² de lote 3)" gives Area "1.234,50" and Owner "LOTE 3".
        // When the text doesn't match, the whole trimmed text becomes Area and Owner is "", and
        // null gives ("", "").
        var match = Regex.Match(especie ?? string.Empty, @"\(\s*([\d.,]+)\s*m²\s*de\s*(.*?)\s*\)\s*$");
        return match.Success
            ? (match.Groups[1].Value.Trim(), match.Groups[2].Value.ToUpperInvariant())
            : (especie?.Trim() ?? string.Empty, string.Empty);
    }

    private static string? Field(GeoSide side, string key) =>
        ConfrontanteFields.Get(side, key);

    // Limpeza textual (pós-preenchimento).
    private static string Cleanup(string text)
    {
        // Strips leftovers of blanked variables: a literal " n°:" label, then a dangling
        // "da/de/do/das/des/dos/e" followed only by "com", the end or punctuation.
        text = Regex.Replace(text, @" n°:", string.Empty);
        text = Regex.Replace(text,
            @"\s+(?:d[aeo]s?|e)(?=\s+(?:com\b|$|[;,:.]))", string.Empty);
        text = Regex.Replace(text, @"\s+a(?=\s+com(?:$|[;,:.]))", Resources.StringTable.GetString170());
        text = Regex.Replace(text, @"(?<=\bcom)\s+[ao]\b", Resources.StringTable.GetString5128());
        text = Regex.Replace(text, Resources.StringTable.GetString5129(), Resources.StringTable.GetString898());
        // Trims whitespace, then commas, semicolons, colons, hyphens and en dashes at both ends,
        // then whitespace again, so "; lote 3 -" becomes "lote 3".
        return text.Trim().Trim(',', ';', ':', '-', '–').Trim();
    }

    /// <summary>
    /// Culture used by Key for lower-casing, applied before the accents are removed.
    /// </summary>
    private static readonly CultureInfo Cya = CultureInfo.GetCultureInfo("pt-BR");

    // Variáveis do template: (nome, descrição).
    public static readonly (string Name, string Description)[] Variables =
    {
        (Resources.StringTable.GetString5130(), Resources.StringTable.GetString5131()),
        (Resources.StringTable.GetString1262(), Resources.StringTable.GetString5132()),
        (Resources.StringTable.GetString2815(), Resources.StringTable.GetString5133()),
        (Resources.StringTable.GetString5134(), Resources.StringTable.GetString5135()),
        (Resources.StringTable.GetString5136(), Resources.StringTable.GetString5137()),
        (Resources.StringTable.GetString5138(), Resources.StringTable.GetString5138()),
        ("cpf", Resources.StringTable.GetString5139()),
        (Resources.StringTable.GetString1758(), Resources.StringTable.GetString5140()),
        ("rg", Resources.StringTable.GetString5141()),
        ("identidade", Resources.StringTable.GetString5142()),
        (Resources.StringTable.GetString36(), Resources.StringTable.GetString3676()),
        (Resources.StringTable.GetString4648(), Resources.StringTable.GetString5143()),
        (Resources.StringTable.GetString5002(), Resources.StringTable.GetString5144()),
        (Resources.StringTable.GetString33(), Resources.StringTable.GetString3675()),
        (Resources.StringTable.GetString3222(), Resources.StringTable.GetString5145()),
        ("matricula", Resources.StringTable.GetString5146()),
        (Resources.StringTable.GetString3348(), Resources.StringTable.GetString5147()),
        (Resources.StringTable.GetString5078(), Resources.StringTable.GetString5148()),
        (Resources.StringTable.GetString5056(), Resources.StringTable.GetString5057()),
        (Resources.StringTable.GetString5079(), Resources.StringTable.GetString5149()),
        ("area", Resources.StringTable.GetString5150()),
        (Resources.StringTable.GetString5023(), Resources.StringTable.GetString5151()),
    };

    /// <summary>The description paragraphs a confrontante group gives under the state's templates (none when its text is empty).</summary>
    public static List<string> Paragraphs(GeoState state, GeoConfrontanteGroup group) =>
        Of(group.Data, TemplatesOf(state)).Text is { Length: > 0 } text ? [text] : [];
}
