/*
 * Fills a document template from a set of variables. Double-bracket blocks are kept only when
 * every plain variable inside them is filled, and then each brace token is replaced by a value, by
 * a preposition contracted with the value's leading word, or by a form that depends on a person.
 * Render runs these passes in order and then a fixed chain of regex cleanups. It reports blank
 * keys and unresolved keys, each listed once. ParseToken classifies tokens for Render, Complete,
 * Variables and Persons alike, so all four agree on which tokens are person tokens. Runs and Plain
 * separately turn asterisk emphasis into bold and italic runs.
 */
using System.Text;
using System.Text.RegularExpressions;
using Localization;

namespace JalteTia.Assistant.Engineering;

public static partial class DocRender
{
    /// <summary>
    /// Default text put in for a variable that exists but is blank. Render's missing parameter can
    /// replace it.
    /// </summary>
    public const string MissingText = "não informado";

    /// <summary>
    /// Matches only innermost blocks, because the body may not contain another opening or closing
    /// pair. Singleline lets a block span lines.
    /// </summary>
    [GeneratedRegex(@"\[\[((?:(?!\[\[|\]\]).)*)\]\]", RegexOptions.Singleline)]
    private static partial Regex IfRx();
    /// <summary>
    /// A brace token with a non-empty, brace-free body. Group 1 is the text ParseToken reads.
    /// </summary>
    [GeneratedRegex(@"\{([^{}]+)\}")]
    private static partial Regex VarRx();


    /// <summary>
    /// A present but whitespace-only variable renders as missing and is listed in blanks. An absent
    /// variable renders as empty text and is listed in unresolved.
    /// </summary>
    public static DocRendered Render(string template, DocVars vars, string missing = MissingText)
    {
        var blanks = new List<string>();
        var unresolved = new List<string>();

        // For person tokens, unresolved records the whole inner token rather than just the key,
        // and the output falls back to the first option.
        string Resolve(Match m)
        {
            var inner = m.Groups[1].Value.Trim();
            var (kind, key, options) = ParseToken(inner);

            if (kind == StringTable.GetString5779() || kind == StringTable.GetString46())
            {
                var person = vars.PersonOf(key);
                if (person is null)
                {
                    unresolved.Add(inner);
                    return options.FirstOrDefault() ?? string.Empty;
                }
                return kind == StringTable.GetString5779() ? InflectPerson(person, options) : PickSex(person, options);
            }

            if (kind == StringTable.GetString2163() || kind == StringTable.GetString5767() || kind == StringTable.GetString5768() || kind == StringTable.GetString2218())
            {
                var raw = vars.Get(key);
                if (raw is null) { unresolved.Add(key); return string.Empty; }
                // A blank value still gets its preposition, contracted with the missing text
                // instead.
                if (raw.Trim().Length == 0) { blanks.Add(key); return Contract(kind, missing); }
                return Contract(kind, raw);
            }

            var value = vars.Get(key);
            if (value is null) { unresolved.Add(key); return string.Empty; }
            if (value.Trim().Length == 0) { blanks.Add(key); return missing; }
            return value;
        }

        // Four regex replacements run in sequence, each on the previous output, then one literal
        // is removed and the result trimmed.
        string Clean(string d)
        {
            d = System.Text.RegularExpressions.Regex.Replace(d, StringTable.GetString5780(), StringTable.GetString170());
            d = System.Text.RegularExpressions.Regex.Replace(d, StringTable.GetString5781(), StringTable.GetString5128());
            d = System.Text.RegularExpressions.Regex.Replace(d, StringTable.GetString5782(), StringTable.GetString898());
            d = System.Text.RegularExpressions.Regex.Replace(d, StringTable.GetString5783(), StringTable.GetString3424());
            d = d.Replace(StringTable.GetString5784(), string.Empty, StringComparison.Ordinal);
            return d.Trim();
        }

        var afterPass = template;
        // Each pass strips the innermost blocks and exposes the outer ones, so nesting resolves
        // inside out. A kept block loses only its brackets, and a dropped block vanishes entirely.
        while (IfRx().IsMatch(afterPass))
            afterPass = IfRx().Replace(afterPass, m => Complete(m.Groups[1].Value, vars) ? m.Groups[1].Value : string.Empty);
        // Substitution is a single pass after all blocks are settled, so brackets or braces inside
        // a value are never expanded again.
        afterPass = VarRx().Replace(afterPass, Resolve);

        var cleanedText = Clean(afterPass);

        // Distinct keeps each key at its first occurrence, so reports follow template order.
        var blanksList = new List<string>();
        blanksList.AddRange(blanks.Distinct(StringComparer.Ordinal));
        var blanksReadOnly = new System.Collections.ObjectModel.ReadOnlyCollection<string>(blanksList);

        var unresolvedList = new List<string>();
        unresolvedList.AddRange(unresolved.Distinct(StringComparer.Ordinal));
        var unresolvedReadOnly = new System.Collections.ObjectModel.ReadOnlyCollection<string>(unresolvedList);

        return new DocRendered(cleanedText, blanksReadOnly, unresolvedReadOnly);
    }

    /// <summary>
    /// Returns keys of non-person tokens, preposition tokens included, even when they sit inside
    /// blocks that Render would drop.
    /// </summary>
    public static List<string> Variables(string template) =>
        VarRx().Matches(template).Select(m => ParseToken(m.Groups[1].Value.Trim()))
            .Where(p => !(p.Kind == StringTable.GetString5779() || p.Kind == StringTable.GetString46())).Select(p => p.Key).Distinct(StringComparer.Ordinal).ToList();

    public static List<string> Persons(string template) =>
        VarRx().Matches(template).Select(m => ParseToken(m.Groups[1].Value.Trim()))
            .Where(p => p.Kind == StringTable.GetString5779() || p.Kind == StringTable.GetString46()).Select(p => p.Key).Distinct(StringComparer.Ordinal).ToList();

    public static string Plain(string text) => string.Concat(Runs(text).Select(r => r.Text));

    /// <summary>
    /// A backslash before an asterisk yields a literal asterisk, two asterisks toggle bold and one
    /// toggles italic. For example, "a **b** *c*" gives ("a ",F,F), ("b",T,F), (" ",F,F),
    /// ("c",F,T). An unclosed marker just leaves its state on until the end.
    /// </summary>
    public static List<(string Text, bool Bold, bool Italic)> Runs(string text)
    {
        var runs = new List<(string, bool, bool)>();
        var bold = false;
        var italic = false;
        var buffer = new StringBuilder();

        void Flush()
        {
            // Skipping empty buffers means adjacent markers produce no empty runs.
            if (buffer.Length is 0) return;
            runs.Add((buffer.ToString(), bold, italic));
            buffer.Clear();
        }

        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '\\' && i + 1 < text.Length && text[i + 1] == '*')
            {
                buffer.Append('*');
                i++;
            }
            else if (text[i] == '*' && i + 1 < text.Length && text[i + 1] == '*')
            {
                Flush();
                bold = !bold;
                i++;
            }
            else if (text[i] == '*')
            {
                Flush();
                italic = !italic;
            }
            else
            {
                buffer.Append(text[i]);
            }
        }

        Flush();
        return runs;
    }

    /// <summary>
    /// Leading whitespace is trimmed, and a leading mark switches the joiner. When the pattern
    /// fails, the preposition is prefixed unchanged. When it matches, the captured word,
    /// lowercased, is replaced by a contracted form and the rest of the text is appended.
    /// </summary>
    public static string Contract(string preposition, string text)
    {
        var trimmed = text.TrimStart();
        var hasParagraphMark = trimmed.StartsWith(StringTable.GetString5372(), StringComparison.Ordinal);
        // Drops the first two characters as the mark.
        var rest = hasParagraphMark ? trimmed[2..] : trimmed;

        string Join(string head, string tail) =>
            hasParagraphMark ? head + StringTable.GetString5785() + tail : head + StringTable.GetString170() + tail;

        var match = Regex.Match(rest, StringTable.GetString5766(), RegexOptions.IgnoreCase);
        if (!match.Success)
        {
            string prefix;
            // Any preposition not among the first three falls into the last branch here.
            if (preposition == StringTable.GetString2163()) prefix = StringTable.GetString2163();
            else if (preposition == StringTable.GetString5767()) prefix = StringTable.GetString5767();
            else if (preposition == StringTable.GetString5768()) prefix = StringTable.GetString5768();
            else prefix = StringTable.GetString2218();
            return Join(prefix, rest);
        }

        var word = match.Groups[1].Value.ToLowerInvariant();
        var remainder = rest[match.Length..];

        string joined;
        if (preposition == StringTable.GetString2163())
        {
            joined = StringTable.GetString50() + word;
        }
        else if (preposition == StringTable.GetString5767())
        {
            joined = StringTable.GetString46() + word;
        }
        else if (preposition == StringTable.GetString5768())
        {
            // Words outside the listed ones take the shared default form.
            joined = word switch
            {
                var v when v == StringTable.GetString74() => StringTable.GetString5771(),
                var v when v == StringTable.GetString2218() => StringTable.GetString5772(),
                var v when v == StringTable.GetString5769() => StringTable.GetString5773(),
                var v when v == StringTable.GetString5770() => StringTable.GetString5774(),
                _ => StringTable.GetString5778()
            };
        }
        else if (preposition == StringTable.GetString2218())
        {
            joined = word switch
            {
                var v when v == StringTable.GetString74() => StringTable.GetString5775(),
                var v when v == StringTable.GetString5769() => StringTable.GetString5776(),
                var v when v == StringTable.GetString2218() => StringTable.GetString5777(),
                _ => StringTable.GetString5778()
            };
        }
        else
        {
            // A preposition that none of the branches names yields only the default form, and the
            // captured word is dropped.
            joined = StringTable.GetString5778();
        }

        return Join(joined, remainder);
    }

    /// <summary>
    /// Person tokens are ignored, and one absent or blank plain variable drops the block. A block
    /// without tokens is always kept.
    /// </summary>
    private static bool Complete(string text, DocVars vars)
    {
        foreach (Match t in VarRx().Matches(text))
        {
            var (kind, key, _) = ParseToken(t.Groups[1].Value.Trim());
            if (kind == StringTable.GetString5779() || kind == StringTable.GetString46()) continue;
            var v = vars.Get(key);
            if (v is null || v.Trim().Length == 0) return false;
        }
        return true;
    }

    private static (string Kind, string Key, string[] Options) ParseToken(string inner)
    {
        // The text splits at no more than the first two colons. A preposition token with a second
        // colon gives three parts and falls through as a plain key.
        var parts = inner.Split(':', 3);
        if (parts.Length == 3 && (parts[0] == StringTable.GetString5779() || parts[0] == StringTable.GetString46()))
            return (parts[0], parts[1].Trim(), parts[2].Split('|'));
        if (parts.Length == 2 && (parts[0] == StringTable.GetString2163() || parts[0] == StringTable.GetString5767() || parts[0] == StringTable.GetString5768() || parts[0] == StringTable.GetString2218()))
            return (parts[0], parts[1].Trim(), Array.Empty<string>());
        // Anything unrecognised is a plain variable whose key is the whole inner text, colons
        // included. Kind matching is case-sensitive.
        return (string.Empty, inner, Array.Empty<string>());
    }

    /// <summary>
    /// Options 0 and 1 are the singular and plural, and the plural defaults to the singular. For a
    /// plural person with at least four options, options 2 and 3 replace them, so "a|b|c|d" passes
    /// c and d to PersonIdentity.Inflect.
    /// </summary>
    private static string InflectPerson(DocPerson person, string[] options)
    {
        var singular = options.ElementAtOrDefault(0) ?? string.Empty;
        var plural = options.ElementAtOrDefault(1) ?? singular;
        if (person.IsPlural && options.Length >= 4)
        {
            var pairSingular = options[2];
            plural = options[3];
            singular = pairSingular;
        }
        return PersonIdentity.Inflect(person.Gender, singular, plural);
    }

    /// <summary>
    /// A plural person takes the second option when there is one. Otherwise the first option is
    /// used, or empty text when there are none.
    /// </summary>
    private static string PickSex(DocPerson person, string[] options)
    {
        if (person.IsPlural && options.Length >= 2)
            return options[1];
        return options.ElementAtOrDefault(0) ?? string.Empty;
    }
}
