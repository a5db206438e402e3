using System.Text;

namespace JalteTia.Editor.Input;

/// <summary>
/// Command-line options of a pending input step: what to type, and what comes
/// back. Commands always get the English name; the prompt shows the drawing
/// language's spelling. Input with a leading underscore is matched against
/// <see cref="Global"/>.
/// </summary>
public sealed partial record Keyword(string Local, string Global) {
    /// <summary>AutoCAD's "normal abbreviation": the leading capitalized letters of
    /// the local name ("DIAmeter" to "DIA"). The prompt brackets it so the user
    /// can see what to type.</summary>
    public string LocalAbbreviation => Abbreviate(Local);

    /// <summary>The same convention applied to the English name ("DIameter" to
    /// "DI"), so both keyboards get their shortcut.</summary>
    public string GlobalAbbreviation => Abbreviate(Global);

    /// <summary>
    /// Accepted answers: the abbreviation, or any prefix of the full name that
    /// reaches at least to the end of the abbreviation. Case-insensitive, and
    /// accents are ignored so a Spanish keyboard's "Á" types "A".
    /// </summary>
    public bool Matches(string input) {
        // A leading underscore selects the English name and its abbreviation, whatever the drawing
        // language.
        if (input.StartsWith('_')) {
            return Matches(input[1..], Global, GlobalAbbreviation);
        }

        return Matches(input, Local, LocalAbbreviation);
    }

    private static bool Matches(string input, string full, string abbreviation) {
        // An empty answer never matches, including after the underscore is stripped.
        if (input.Length == 0) {
            return false;
        }

        string typed = Fold(input);
        string local = Fold(full);
        // The abbreviation alone is always accepted, even for a name whose abbreviation is not at
        // its start.
        if (typed == Fold(abbreviation)) {
            return true;
        }

        // Example "DIAmeter": the abbreviation ends at index 3, so "DIA" and "diam" match but "DI"
        // does not.
        int extensionStart = full.IndexOf(abbreviation, StringComparison.Ordinal) + abbreviation.Length;
        return typed.Length >= extensionStart && local.StartsWith(typed, StringComparison.Ordinal);
    }

    // The first run of uppercase letters and digits ("LARGE120" stays "LARGE120");
    // a name without uppercase letters is its own abbreviation.
    internal static string Abbreviate(string name) {
        int start = 0;
        // Skip any lowercase lead-in, so "exTRA" abbreviates to "TRA".
        while (start < name.Length && !char.IsUpper(name[start])) {
            start++;
        }

        int length = 0;
        // Digits continue the run, but lowercase ends it.
        while (start + length < name.Length
               && (char.IsUpper(name[start + length]) || char.IsDigit(name[start + length]))) {
            length++;
        }

        // With no uppercase letter the whole name is required, since the abbreviation spans it.
        return length == 0 ? name : name[start..(start + length)];
    }

    // Uppercase + decompose + drop combining marks: "Á" and "A" fold to the same.
    internal static string Fold(string text) {
        // FormD splits an accented letter into its base letter and a NonSpacingMark, which is
        // dropped below.
        string decomposed = text.ToUpperInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposed.Length);
        foreach (char c in decomposed) {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c)
                != System.Globalization.UnicodeCategory.NonSpacingMark) {
                sb.Append(c);
            }
        }

        return sb.ToString();
    }
}

/// <summary>
/// The options one step of a command offers, kept paired so the prompt and the
/// matching cannot drift apart. Build one with the two parallel strings (slash
/// separated, as AutoCAD splits them: "DIAmeter/RAdius"), or pass pairs directly.
/// </summary>
public sealed partial class KeywordList {
    /// <summary>Nothing to choose this step (free-form text, repeat entry...).</summary>
    public static readonly KeywordList None = new();

    private readonly Keyword[] keywords;

    /// <summary>
    /// The caller's array is stored as is, and Items exposes that same array.
    /// </summary>
    public KeywordList(params Keyword[] keywords) => this.keywords = keywords;

    public IReadOnlyList<Keyword> Items => keywords;
    public bool IsEmpty => keywords.Length == 0;

    /// <summary>The local names the prompt shows, in order.</summary>
    public string Display => string.Join(DrawingText.ListSeparator, keywords.Select(k => k.Local));

    /// <summary>The English keyword for the user's answer, or <see langword="null"/>
    /// when it names none of the options (so a caller can re-prompt).</summary>
    public string? Match(string input) {
        if (input.Length == 0) {
            return null;
        }

        // Options are tried in order and the first match wins, so overlapping abbreviations
        // resolve to the earlier keyword.
        foreach (var keyword in keywords) {
            if (keyword.Matches(input)) {
                return keyword.Global;
            }
        }

        return null;
    }

    /// <summary>
    /// Builds matchable pairs from two parallel slash-separated strings, the same
    /// shape AutoCAD's GetKeywords takes.
    /// </summary>
    public static KeywordList Parse(string locals, string globals) {
        var display = locals.Split('/');
        var english = globals.Split('/');
        // Locals and globals pair by position, so a count mismatch would misalign every option
        // after it.
        if (display.Length != english.Length) {
            throw new ArgumentException("Keyword lists must match shape.");
        }

        return new KeywordList(display.Select((local, i) => new Keyword(local, english[i])).ToArray());
    }
}
