/*
 * Builds, compares and suggests QUADRA names for Reurb lots. Key is the comparison key: it drops
 * whitespace, uppercases, and strips leading zeros from each digit run. Same, List, Find and
 * NewNameProblem all match names through Key. List groups lots by key and shows each group under
 * its most frequent spelling. Resolve returns the existing name when the key matches, and
 * otherwise calls Format to pad the typed digits to the width already used for that prefix.
 * NextName, UsedText and Options build suggestions, summaries and prompt choices from the same
 * data.
 */
using System.Globalization;
using System.Text;
using JalteTia.Core.Model;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>QUADRA names are free text provided by the user. ENAT is the source of truth for names,
/// while the comparison key only normalizes leading zeros, spaces and case.</summary>
public static class ReurbQuadras
{
    /// <summary>Internal sentinel for the prompts offering a new quadra; never written to lots.</summary>
    public const string NewKey = "\x01nova";
    public const string NewLabel = "Nova quadra…";

    private static readonly CultureInfo ci = CultureInfo.InvariantCulture;

    /// <summary>
    /// Example: "q 007" becomes "Q 007" after trimming and uppercasing. The space is skipped, "007"
    /// collapses to "7", and the key is "Q7". Null or blank input gives "". A run made only of
    /// zeros keeps a single "0", so "A00" becomes "A0".
    /// </summary>
    public static string Key(string? name)
    {
        string s = (name ?? string.Empty).Trim().ToUpperInvariant();
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            char ch = s[i];
            if (char.IsWhiteSpace(ch)) continue;
            if (!char.IsAsciiDigit(ch)) { sb.Append(ch); continue; }

            int j = i;
            while (j < s.Length && char.IsAsciiDigit(s[j])) j++;
            string canonical = s[i..j].TrimStart('0');
            sb.Append(canonical.Length > 0 ? canonical : "0");
            // Moves i back one position because the for loop adds one. Scanning then resumes at
            // the first character after the digit run.
            i = j - 1;
        }
        return sb.ToString();
    }

    public static bool Same(string? a, string? b) => Key(a) == Key(b);

    public static List<ReurbQuadraInfo> List(Document d) => List(ReurbStore.Lots(d));

    public static List<ReurbQuadraInfo> List(IEnumerable<ReurbLot> lots) =>
        lots.GroupBy(l => Key(l.Quadra)).Select(g =>
        {
            // Spellings that share a key, such as "Q1" and "Q01", are merged. The most used
            // spelling wins. On a tie, the spelling seen first wins because OrderByDescending is
            // stable.
            string name = g.GroupBy(l => l.Quadra).OrderByDescending(s => s.Count()).First().Key;
            int lots = g.Count();
            var numbers = new List<string>();
            // Numbers are sorted naturally but not deduplicated.
            numbers.AddRange(g.Select(l => l.Number)
                .OrderBy(n => n, NaturalComparer.Instance));
            return new ReurbQuadraInfo(name, lots, numbers);
        }).OrderBy(q => q.Name, NaturalComparer.Instance).ToList();

    /// <summary>Preserves the exact name recorded in ENAT for an existing normalized key.</summary>
    public static string? Find(IEnumerable<ReurbQuadraInfo> quadras, string typed)
    {
        string key = Key(typed);
        // When several quadras share the key, the first one in the sequence is returned.
        return quadras.FirstOrDefault(q => Key(q.Name) == key)?.Name;
    }

    public static string Resolve(IReadOnlyList<ReurbQuadraInfo> quadras, string typed) =>
        Find(quadras, typed) ?? Format([.. quadras.Select(q => q.Name)], typed);

    public static string Resolve(Document d, string typed) =>
        Resolve(List(d), typed);

    /// <summary>Displays a new QUADRA in the same style already present in the document.</summary>
    public static string Format(IReadOnlyList<string> names, string typed)
    {
        string clean = new string((typed ?? string.Empty).Trim().Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
        (string Prefix, string Digits)? requested = clean.Length == 0 ? null : Parse(clean);
        // Without trailing digits, or with more than nine, the cleaned uppercase text is returned
        // unchanged.
        if (requested is not { } typedName) return clean;

        // Example: names "Q01" and "Q12" with typed "q3" give prefix "Q" and width 2, so the
        // result is "Q03". With no name sharing the prefix, the typed digit count is the width.
        // PadLeft never shortens longer input.
        int width = names.Select(Parse).Where(p => p is { } q && q.Prefix == typedName.Prefix)
            .Select(p => p!.Value.Digits.Length).DefaultIfEmpty(typedName.Digits.Length).Max();
        string digits = typedName.Digits.TrimStart('0');
        return typedName.Prefix + (digits.Length > 0 ? digits : "0").PadLeft(width, '0');
    }

    /// <summary>Temporary stable name used only when ENAT is opened for a new map without a QUADRA.</summary>
    public static string NextName(IReadOnlyList<string> names)
    {
        var real = names.Select(n => n.Trim()).Where(n => n.Length > 0).ToList();
        // An empty or blank-only list yields "0".
        if (real.Count == 0) return "0";

        var parsed = real.Select(Parse).Where(p => p is not null).Select(p => p!.Value).ToList();
        // The numeric scheme is used when at least half the names end in digits. Example: "Q1",
        // "Q02" and "A" give 2*2 >= 3, so the most common prefix is "Q", the highest number 2
        // becomes 3, width 2 applies, and the result is "Q03".
        if (parsed.Count > 0 && parsed.Count * 2 >= real.Count)
        {
            var group = parsed.GroupBy(p => p.Prefix).OrderByDescending(g => g.Count()).First();
            var same = parsed.Where(p => p.Prefix == group.Key).ToList();
            // Parse caps digits at nine, so long.Parse cannot overflow here.
            long nextNumber = same.Max(p => long.Parse(p.Digits, ci)) + 1;
            int width = same.Max(p => p.Digits.Length);
            return group.Key + nextNumber.ToString(ci).PadLeft(width, '0');
        }

        var plain = real.Where(n => n.All(char.IsAsciiLetter)).Select(n => n.ToUpperInvariant()).ToList();
        if (plain.Count > 0)
        {
            // Picks the longest letter-only name, breaking ties by ordinal order, so "Z" and "AB"
            // yield "AB", which becomes "AC".
            string last = plain.OrderBy(n => n.Length).ThenBy(n => n, StringComparer.Ordinal).Last();
            return Increment(last);
        }
        // Fallback when neither scheme applies: three names give "Q04".
        return "Q" + (real.Count + 1).ToString("00", ci);
    }

    /// <summary>Null when the typed name is usable; otherwise the reason the prompt should warn.</summary>
    public static string? NewNameProblem(IReadOnlyList<ReurbQuadraInfo> quadras, string typed)
    {
        // A blank or whitespace-only entry has an empty key and triggers this warning.
        if (Key(typed).Length == 0) return "Informe um nome diferente de 0.";
        string? existing = Find(quadras, typed);
        return existing is null ? null : $"Já existe QUADRA {existing}.";
    }

    /// <summary>Sequence already used by one QUADRA, e.g. "1, 2, 3, 5 e 6".</summary>
    public static string UsedText(ReurbQuadraInfo quadra)
    {
        if (quadra is null || quadra.Numbers.Count == 0) return "sem numeração";
        // NumberStyles.None rejects signs and spaces, so such numbers and non-numeric ones are
        // dropped. Duplicates collapse.
        int[] values = quadra.Numbers.Select(n => int.TryParse(n, NumberStyles.None, ci, out int v) ? v : -1)
            .Where(v => v >= 0).Distinct().Order().ToArray();
        if (values.Length == 0) return $"{ReurbText.Count(quadra.Lots, "lote", "lotes", false)} sem numeração numérica";

        // Two-digit padding is used if any stored number has a leading zero.
        int width = quadra.Numbers.Any(n => n.Length >= 2 && n[0] == '0') ? 2 : 1;
        string Format(int n) => n.ToString(ci).PadLeft(width, '0');
        var parts = new List<string>();
        for (int i = 0; i < values.Length; i++)
        {
            int start = values[i];
            while (i + 1 < values.Length && values[i + 1] == values[i] + 1) i++;
            // Consecutive values merge into one part. Example: 1, 3, 4, 5 gives "1" and "3 a 5",
            // and then "Números 1 e 3 a 5".
            parts.Add(values[i] == start ? Format(start)
                : values[i] == start + 1 ? $"{Format(start)} e {Format(values[i])}"
                : $"{Format(start)} a {Format(values[i])}");
        }

        string list = parts.Count == 1 ? parts[0]
            : string.Join(", ", parts.Take(parts.Count - 1)) + " e " + parts[^1];
        return values.Length == 1 ? $"Número {list}" : $"Números {list}";
    }

    public static List<(string Name, string Label)> Options(
        IReadOnlyList<ReurbQuadraInfo> quadras, bool allowNew)
    {
        var options = quadras.Select(q => (q.Name, q.Label)).ToList();
        // The sentinel entry always comes after the existing quadras.
        if (allowNew) options.Add((NewKey, NewLabel));
        return options;
    }

    /// <summary>Splits a name into its prefix and its trailing digits (at most nine).</summary>
    private static (string Prefix, string Digits)? Parse(string name)
    {
        string s = name.Trim().ToUpperInvariant();
        int i = s.Length;
        while (i > 0 && char.IsAsciiDigit(s[i - 1])) i--;
        // Example: "Q012" gives ("Q","012") and "12" gives ("","12"). "ABC" returns null.
        return i != s.Length && (s.Length - i) <= 9 ? (s[..i], s[i..]) : null;
    }

    /// <summary>
    /// Counts like an odometer over 'A'..'Z': "AZ" becomes "BA", and "ZZ" becomes "AAA". Callers
    /// pass uppercase letters only.
    /// </summary>
    private static string Increment(string s)
    {
        var chars = s.ToCharArray();
        for (int i = chars.Length - 1; i >= 0; i--)
        {
            if (chars[i] < 'Z') { chars[i]++; return new string(chars); }
            chars[i] = 'A';
        }
        return "A" + new string(chars);
    }
}
