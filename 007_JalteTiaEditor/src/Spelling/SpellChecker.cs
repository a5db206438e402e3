using System.Globalization;
using JalteTia.Editor.Input;

namespace JalteTia.Editor.Spelling;

/// <summary>Spelling engine over Hunspell dictionaries. Words come from the editor's own
/// text/word model; single characters and words containing digits are always accepted.</summary>
public sealed class SpellChecker
{
    // A fixed culture — ToLower/ToUpper under the running culture depends on the locale the
    // process happens to launch in, and the app needs the same results on every machine.
    private static readonly CultureInfo Casing = CultureInfo.GetCultureInfo(aho.aqe.cb());

    private readonly HunspellDictionary? dictionary;
    /// <summary>
    /// Session ignores compare under the running culture, unlike the fixed Casing culture used for
    /// lowercasing.
    /// </summary>
    private readonly HashSet<string>    ignored = new(StringComparer.CurrentCultureIgnoreCase);
    private readonly HashSet<string>    userWords;
    private readonly string?            source;

    /// <summary>Null dictionary → nothing is ever misspelled (no dictionary available).</summary>
    public SpellChecker(HunspellDictionary? dictionary, IEnumerable<string>? userWords = null, string? source = null)
    {
        this.dictionary = dictionary;
        // A null word list gives an empty set; the checker keeps its own copy, so later changes to
        // the caller's sequence have no effect here.
        this.userWords = new HashSet<string>(userWords ?? [],
                                             StringComparer.CurrentCultureIgnoreCase);
        this.source = source;   // where the dictionary was found
    }

    /// <summary>A checker with no dictionary — every word is accepted.</summary>
    public static SpellChecker None { get; } = new(null);

    /// <summary>The dictionary path this checker was built from.</summary>
    public string? Source => this.source;

    public bool HasDictionary => this.dictionary is not null;

    /// <summary>The per-user word list (this checker's own copy — see
    /// <see cref="UserWordsChanged"/>).</summary>
    public IReadOnlyCollection<string> UserWords => this.userWords;

    /// <summary>Fires after an add/remove changes the list, so the owner persists it.</summary>
    public event Action? UserWordsChanged;

    /// <summary>
    /// The word is trimmed before it is stored, so " colour " and "colour" are one entry.
    /// </summary>
    public void AddUserWord(string word)
    {
        // Only a real addition fires — re-adding a word already there changes nothing.
        if (this.userWords.Add(word.Trim()))
            this.UserWordsChanged?.Invoke();
    }

    public void RemoveUserWord(string word)
    {
        // Trimmed like AddUserWord, so a padded word removes the stored entry.
        if (this.userWords.Remove(word.Trim()))
            this.UserWordsChanged?.Invoke();
    }

    /// <summary>Ignore a word for this session (not persisted).</summary>
    public void Ignore(string word) => this.ignored.Add(word);

    /// <summary>Accepted if there is no dictionary, it's a single character or contains a digit,
    /// it's a user or ignored word, the dictionary knows it (as given, lowercased, or — for
    /// all-caps words — capitalised), or every hyphen-separated part is known.</summary>
    public bool IsKnown(string word)
    {
        // Each exit here comes before any dictionary lookup, so "A", "3rd" or a user word never
        // reach the dictionary.
        if (this.dictionary is null || word.Length <= 1
            || word.Any(char.IsDigit) || this.userWords.Contains(word) || this.ignored.Contains(word))
            return true;
        if (this.dictionary.Contains(word))
            return true;

        // Lowercased under the fixed culture.
        string lower = word.ToLower(Casing);
        // When the word is already lowercase this would repeat the lookup just done.
        if (lower != word && this.dictionary.Contains(lower))
            return true;

        // All-caps words: also try the capitalised form.
        if (word.All(c => !char.IsLetter(c) || char.IsUpper(c)) && word.Length > 1)
        {
            // "NASA" lowercases to "nasa" and is tried as "Nasa"; the length check keeps lower[0]
            // and lower[1..] in range.
            string capitalized = char.ToUpper(lower[0], Casing) + lower[1..];
            if (this.dictionary.Contains(capitalized))
                return true;
        }

        // Hyphenated words: known when every part is (empty parts count as known).
        return word.Contains('-') && word.Split('-').All(this.IsKnownPart);
    }

    /// <summary>
    /// "re-" splits into "re" and "", so a trailing hyphen does not flag the word; each part goes
    /// back through IsKnown and can split again.
    /// </summary>
    private bool IsKnownPart(string c) => c.Length == 0 || this.IsKnown(c);

    private bool IsMisspelled((int Start, int Length, string Word) w) => !this.IsKnown(w.Word);

    /// <summary>Misspelled words of an mtext/text value, as (start, length, word) from the
    /// editor's word model.</summary>
    public IReadOnlyList<(int Start, int Length, string Word)> Misspelled(string editorText)
    {
        // Returns early so the editor's word model is not run when every word would pass anyway.
        if (this.dictionary is null)
            return [];
        return MTextEditorText.Words(editorText).Where(this.IsMisspelled).ToList();
    }

    /// <summary>Replacement candidates for one word: single edits (map letters, deletion, swap,
    /// replacement, insertion) that the dictionary knows, at most <paramref name="max"/>, in the
    /// word's own casing.</summary>
    public IReadOnlyList<string> Suggest(string word, int max = 8)
    {
        // Candidates are built from the lowercased word and given the original casing back at the
        // end.
        if (this.dictionary is null || word.Length == 0) return [];
        string w = word.ToLower(Casing);
        var accepted = new List<string>();

        void Offer(string c)
        {
            // The list is capped at three times max, so the set of results depends on the order
            // the edits are tried: map letters first, then deletions, swaps and replacements, then
            // insertions.
            if (accepted.Count < max * 3 && c.Length > 0 && c != w
                && !accepted.Contains(c)
                && this.dictionary.Contains(c))
                accepted.Add(c);
        }

        // Letters swapped for the lowercase letters of a map group that holds them.
        for (int n = 0; n < w.Length; n++)
            foreach (string map in this.dictionary.Maps.Where(m => m.Contains(w[n], StringComparison.Ordinal)))
                foreach (char c in map.Where(char.IsLower))
                    Offer(w[..n] + c + w[(n + 1)..]);

        // Only letters from the try set are offered, lowercased and de-duplicated, so "aA" yields
        // a single 'a'.
        char[] offering = this.dictionary.TryChars.Where(char.IsLetter).Select(c => char.ToLower(c, Casing)).Distinct().ToArray();
        for (int n = 0; n < w.Length; n++)
        {
            // "recieve" gives "ecieve", "rcieve" and so on; each is kept only if the dictionary
            // holds it.
            Offer(w.Remove(n, 1));
            // A swap needs a following character, so the last position has none.
            if (n + 1 < w.Length)
                Offer(w[..n] + w[n + 1] + w[n] + w[(n + 2)..]);
            foreach (char c in offering)
                Offer(w.Remove(n, 1).Insert(n, c.ToString()));
        }
        // Runs to w.Length inclusive so that letters can also be appended after the last
        // character.
        for (int n = 0; n <= w.Length; n++)
            foreach (char c in offering)
                Offer(w.Insert(n, c.ToString()));

        // Only the first max survive, each recased; for "Recieve" the candidate "receive" becomes
        // "Receive".
        return accepted.Take(max).Select(c => MatchCase(word, c)).ToList();
    }

    // keep the original's capitalisation shape ("Recieve" → "Receive", all-caps stays all-caps)
    private static string MatchCase(string c, string d) => c.Length > 1 && c.All(x => !char.IsLetter(x) || char.IsUpper(x))
        ? d.ToUpper(Casing)
        : char.IsUpper(c[0]) ? char.ToUpper(d[0], Casing) + d[1..] : d;

    /// <summary>Find an aff+dic pair: a configured file or directory wins; otherwise the
    /// first pair found in the known locations under Program Files.</summary>
    public static string? FindDictionary(string? configured)
    {
        // Once a path is configured, the Program Files search is skipped even if the configured
        // path fails.
        if (!string.IsNullOrWhiteSpace(configured))
        {
            if (File.Exists(configured) && File.Exists(Path.ChangeExtension(configured, aho.aqe.Cr())))
                return configured;
            if (Directory.Exists(configured))
                return Directory.EnumerateFiles(configured, aho.aqe.Cx()).FirstOrDefault(c => File.Exists(Path.ChangeExtension(c, aho.aqe.Cr())));
            return null;
        }
        foreach (string program in new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        })
        {
            // GetFolderPath returns an empty string for a folder that does not exist on this
            // machine, such as the x86 folder on a 32-bit system.
            if (string.IsNullOrEmpty(program)) continue;
            foreach (string folder in new[] { aho.aqe.CY(), aho.aqe.Cy(), aho.aqe.CZ() })
            {
                string candidate = Path.Combine(program, folder,
                                                aho.aqe.Cz(), aho.aqe.cA(), aho.aqe.ca(), aho.aqe.cB());
                if (File.Exists(candidate) && File.Exists(Path.ChangeExtension(candidate, aho.aqe.Cr())))
                    return candidate;
            }
        }
        return null;
    }
}
