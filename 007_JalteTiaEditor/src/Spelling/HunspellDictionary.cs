using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace JalteTia.Editor.Spelling;

/// <summary>
/// A Hunspell spell checker read from a .DIC/.AFF pair.
/// </summary>
/// <remarks>
/// Each dictionary line is <c>word[/FLAGS]</c>; each flag names an affix rule
/// whose lines give the text to strip, the text to add and the condition the
/// stem must meet. Numeric and UTF-8 flags are not read, and unknown directives
/// are ignored.
/// </remarks>
public sealed class HunspellDictionary
{
    public string TryChars { get; private set; } = "";

    public IReadOnlyList<string> Maps { get; private set; } = [];
    private int _prefixMax, _suffixMax;
    private string? _noSuggest;
    private readonly Dictionary<string, string> _words = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<Affix>> _suffixes = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<Affix>> _prefixes = new(StringComparer.Ordinal);
    private readonly Dictionary<(string Kind, string Flag), bool> _forbidden = new();

    private HunspellDictionary() { }

    /// <summary>
    /// How many words the dictionary holds.
    /// </summary>
    public int WordCount => _words.Count;

    /// <summary>
    /// Read a Hunspell pair: the .DIC at the given path and the .AFF beside it.
    /// </summary>
    public static HunspellDictionary Load(string dicPath)
    {
        // Both files are read in the encoding named by the .AFF.
        var affPath = Path.ChangeExtension(dicPath, ".aff");
        var dictionary = new HunspellDictionary();
        var encoding = ReadEncoding(affPath);
        dictionary.ReadRules(File.ReadLines(affPath, encoding));
        dictionary.ReadWords(File.ReadLines(dicPath, encoding));
        return dictionary;
    }

    /// <summary>
    /// Build a checker from the two files' text — the seam a test uses to drive
    /// the real dictionaries without going through the filesystem's encoding
    /// detection.
    /// </summary>
    public static HunspellDictionary FromText(string aff, string dic)
    {
        var dictionary = new HunspellDictionary();
        // Lines are split on '\n' only; ReadRules and ReadWords trim any trailing '\r'.
        dictionary.ReadRules(aff.Split('\n'));
        dictionary.ReadWords(dic.Split('\n'));
        return dictionary;
    }

    /// <summary>
    /// Is the word spelled right? False also for a word whose flags carry the
    /// <c>NOSUGGEST</c> flag.
    /// </summary>
    public bool Contains(string word)
    {
        // A word listed as it stands is decided here; if it carries the NOSUGGEST flag, no affix
        // form is tried.
        if (_words.TryGetValue(word, out var flags))
            return _noSuggest == null || !flags.Contains(_noSuggest, StringComparison.Ordinal);
        // The loop never strips the whole word, so at least one character is left. At 0 it tries
        // rules that add nothing. For "casas", at 1 looks up rules adding "s" and leaves "casa"
        // plus the strip text.
        for (int at = 0; at <= Math.Min(_suffixMax, word.Length - 1); at++)
        {
            if (!_suffixes.TryGetValue(word[^at..], out var rules))
                continue;
            foreach (var rule in rules)
            {
                var stem = word[..^at] + rule.Strip;
                if (!rule.IsMatch(stem, true))
                    continue;
                if (FlagOf(stem, rule.Flag)) return true;
                // A cross-product suffix may also sit under a prefix, so the suffix-stripped stem
                // is checked for one.
                if (rule.Cross && HasOppositeAffix(stem, rule.Flag)) return true;
            }
        }
        // With no suffix, only a prefix on its own is tried.
        return HasOppositeAffix(word, suffixFlag: null);
    }

    private bool HasOppositeAffix(string word, string? suffixFlag)
    {
        // A prefix, on its own or on top of a suffixed stem.
        for (int len = 1; len <= Math.Min(_prefixMax, word.Length - 1); len++)
        {
            if (!_prefixes.TryGetValue(word[..len], out var rules))
                continue;
            foreach (var rule in rules)
            {
                // On a suffixed stem, only cross-product prefixes apply.
                if (suffixFlag != null && !rule.Cross)
                    continue;
                var stem = rule.Strip + word[len..];
                if (!rule.IsMatch(stem, false) || !FlagOf(stem, rule.Flag))
                    continue;
                // When a suffix was stripped, the base word must carry both the prefix flag and
                // the suffix flag.
                if (suffixFlag == null || FlagOf(stem, suffixFlag))
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A stem counts only if it is listed, carries the flag and does not carry NOSUGGEST.
    /// </summary>
    private bool FlagOf(string stem, string flag) =>
        _words.TryGetValue(stem, out var flags)
        && flags.Contains(flag, StringComparison.Ordinal)
        && (_noSuggest == null || !flags.Contains(_noSuggest, StringComparison.Ordinal));

    private void ReadRules(IEnumerable<string> lines)
    {
        var maps = new List<string>();
        foreach (var raw in lines)
        {
            var line = raw.TrimEnd('\r');
            var t = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (t.Length == 0 || t[0].StartsWith('#')) continue;
            switch (t[0])
            {
                case "TRY": if (t.Length > 1) TryChars = t[1]; break;
                case "MAP": if (t.Length > 1 && !int.TryParse(t[1], out _)) maps.Add(t[1]); break;
                case "NOSUGGEST": if (t.Length > 1) _noSuggest = t[1]; break;
                // A header line records whether the flag's rules combine with the opposite affix
                // kind.
                case "PFX" or "SFX" when t.Length == 4 && t[2] is "Y" or "N" && int.TryParse(t[3], out _):
                    _forbidden[(t[0], t[1])] = t[2] == "Y";
                    break;
                // Rule lines look up their header when they are added, so a header that comes
                // after its rules has no effect on them.
                case "PFX" or "SFX" when t.Length >= 5:
                    Add(t);
                    break;
            }
        }
        Maps = maps;
    }

    private void Add(string[] t)
    {
        bool suffix = t[0] == "SFX";
        string flag = t[1], strip = t[2] == "0" ? "" : t[2];
        string add = t[3];
        int slash = add.IndexOf('/');
        if (slash >= 0) add = add[..slash]; // continuation flags don't matter here
        if (add == "0") add = "";
        var rule = new Affix(flag, strip, Condition.Parse(t[4]), _forbidden.GetValueOrDefault((t[0], flag)));
        var table = suffix ? _suffixes : _prefixes;
        // Rules are keyed by the text they add, so Contains can look them up by a word's ending or
        // beginning.
        if (!table.TryGetValue(add, out var rules)) table[add] = rules = [];
        rules.Add(rule);
        // These longest added lengths limit how far Contains and HasOppositeAffix search.
        if (suffix) _suffixMax = Math.Max(_suffixMax, add.Length);
        else _prefixMax = Math.Max(_prefixMax, add.Length);
    }

    private void ReadWords(IEnumerable<string> lines)
    {
        bool first = true;
        foreach (var raw in lines)
        {
            var line = raw.TrimEnd('\r');
            if (first)
            {
                first = false;
                // Only a first line that parses as an integer is treated as the count. Any other
                // first line is read as a word.
                if (int.TryParse(line.Trim(), out _)) continue; // the count line
            }
            // A tab or space introduces morphological fields, which are not read.
            int cut = line.IndexOfAny(['\t', ' ']);
            if (cut >= 0) line = line[..cut];
            if (line.Length == 0) continue;
            int slash = line.IndexOf('/');
            while (slash > 0 && line[slash - 1] == '\\') slash = line.IndexOf('/', slash + 1);
            string word = (slash < 0 ? line : line[..slash]).Replace("\\/", "/", StringComparison.Ordinal);
            string flags = slash < 0 ? "" : line[(slash + 1)..];
            // A word listed twice keeps the flags from both lines.
            _words[word] = _words.TryGetValue(word, out var existing) ? existing + flags : flags;
        }
    }

    /// <summary>
    /// The encoding named by the .AFF's SET line, looked for as Latin-1 in its
    /// first fifty lines: UTF-8 when none is named, Latin-1 when the name is unknown.
    /// </summary>
    private static Encoding ReadEncoding(string affPath)
    {
        // Latin-1 decodes every byte, so the SET line can be found before the real encoding is
        // known.
        foreach (var line in File.ReadLines(affPath, Encoding.Latin1).Take(50))
        {
            if (!line.StartsWith("SET ", StringComparison.Ordinal)) continue;
            var name = line[4..].Trim();
            try
            {
                return name.Equals("UTF-8", StringComparison.OrdinalIgnoreCase)
                    ? new UTF8Encoding(false)
                    : Encoding.GetEncoding(name);
            }
            catch (ArgumentException)
            {
                // An encoding name the platform does not know falls back to Latin-1.
                return Encoding.Latin1;
            }
        }
        return new UTF8Encoding(false);
    }

    private sealed record Affix(string Flag, string Strip, Condition Words, bool Cross)
    {
        public bool IsMatch(string stem, bool atEnd) => Words.IsMatch(stem, atEnd);
    }

    /// <summary>
    /// A Hunspell affix <em>condition</em>: literal characters, <c>.</c> for any
    /// character, and classes/negated classes in brackets.
    /// </summary>
    private sealed class Condition(IReadOnlyList<(string Chars, bool Negated)> tokens)
    {
        private static readonly Condition Anything = new([]);

        public static Condition Parse(string text)
        {
            // A lone "." is no condition, so every stem matches.
            if (text == ".") return Anything;
            var tokens = new List<(string, bool)>();
            for (int i = 0; i < text.Length; i++)
            {
                switch (text[i])
                {
                    case '[':
                    {
                        int close = text.IndexOf(']', i);
                        // For an unclosed bracket, the tokens read so far are kept and the rest of
                        // the text is dropped.
                        if (close < 0) return new Condition(tokens.ToArray());
                        string set = text[(i + 1)..close];
                        bool negated = set.StartsWith('^');
                        tokens.Add((negated ? set[1..] : set, negated));
                        i = close;
                        break;
                    }
                    case '.':
                        // An empty negated set rejects no character, so it matches any single
                        // character.
                        tokens.Add(("", true));
                        break;
                    default:
                        tokens.Add((text[i].ToString(), false));
                        break;
                }
            }
            return new Condition(tokens.ToArray());
        }

        public bool IsMatch(string text, bool atEnd)
        {
            if (tokens.Count > text.Length) return false;
            // Suffix conditions are tested against the end of the stem and prefix conditions
            // against its start. For example, "[^aeiou]y" on "happy" tests "py".
            int start = atEnd ? text.Length - tokens.Count : 0;
            for (int i = 0; i < tokens.Count; i++)
            {
                var (chars, negated) = tokens[i];
                if (chars.Contains(text[start + i], StringComparison.Ordinal) == negated)
                    return false;
            }
            return true;
        }
    }
}
