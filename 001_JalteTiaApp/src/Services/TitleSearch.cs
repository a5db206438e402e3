using System.Globalization;
using System.Reflection;
using System.Text;
using JalteTia.App.Commands;

namespace JalteTia.App.Services;

/// <summary>
/// Powers the command search box: matches commands, system variables
/// and manual entries under each kind's quota. Pure functions over snapshots
/// of the registries — no UI types.
/// </summary>
public static class TitleSearch
{
    /// <summary>Result quotas per kind.</summary>
    public const int MaxCommands = 8;
    public const int MaxVariables = 4;
    public const int MaxTopics = 4;

    private static IReadOnlyList<ManualTopic>? s_manualTopics;

    /// <summary>
    /// Case- and accent-insensitive contains-all match across every registered
    /// command, system variable and manual topic, best score first.
    /// </summary>
    public static IReadOnlyList<SearchResult> Search(
        string query,
        IEnumerable<CadCommand> commands,
        IEnumerable<SystemVariable> variables,
        IEnumerable<ManualTopic> topics)
    {
        // Query and fields are folded by the same Fold, so ordinal comparison below behaves as
        // case- and accent-insensitive.
        string[] terms = Fold(query).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A query that is empty or only punctuation leaves no terms and returns no results.
        if (terms.Length == 0)
            return Array.Empty<SearchResult>();

        var results = new List<SearchResult>();

        // Each kind is ranked and capped separately, then appended in a fixed order: commands,
        // variables, manual. Results are not merged across kinds.
        results.AddRange(commands
            .Select(c => (Command: c, Score: Score(terms,
                [c.Name, c.LocalName!, .. c.Aliases], c.Description)))
            .Where(r => r.Score > 0)
            .OrderByDescending(r => r.Score)
            .ThenBy(r => r.Command.Name, StringComparer.Ordinal)
            .Take(MaxCommands)
            .Select(r => new SearchResult(SearchResultKind.Command,
                r.Command.Name, DisplayName(r.Command), r.Command.Description)));

        results.AddRange(variables
            .Select(v => (Variable: v, Score: Score(terms, [v.Name], v.Description)))
            .Where(r => r.Score > 0)
            .OrderByDescending(r => r.Score)
            .ThenBy(r => r.Variable.Name, StringComparer.Ordinal)
            .Take(MaxVariables)
            .Select(r => new SearchResult(SearchResultKind.Variable,
                r.Variable.Name, r.Variable.Name, r.Variable.Description)));

        results.AddRange(topics
            .Select(t => (Topic: t, Score: Score(terms, Array.Empty<string>(), t.Title) * 2
                + (Score(terms, Array.Empty<string>(), t.Body) > 0 ? 1 : 0)))
            .Where(r => r.Score > 0)
            .OrderByDescending(r => r.Score)
            .Take(MaxTopics)
            .Select(r => new SearchResult(SearchResultKind.Manual,
                r.Topic.Title, r.Topic.Title, Strings.AllCommands)));

        return results;
    }

    /// <summary>Command name followed by its localized name when the two differ.</summary>
    private static string DisplayName(CadCommand command)
    {
        string? local = command.LocalName;
        // The localized name is hidden when it differs from the command name only in case.
        return local is null || string.Equals(local, command.Name, StringComparison.OrdinalIgnoreCase)
            ? command.Name
            : command.Name + Strings.LocalizedOpen + local + Strings.LocalizedClose;
    }

    private static int Score(string[] terms, IEnumerable<string> names, string description)
    {
        // Null or empty names, such as a missing LocalName, are dropped before folding.
        var fields = names.Where(n => !string.IsNullOrEmpty(n)).Select(Fold).ToList();
        string body = Fold(description);
        int score = 0;
        foreach (string term in terms)
        {
            // Each term counts once and takes the best tier it reaches: exact name 100, name
            // prefix 50, word start in the description 10. With "line wid" against a command named
            // "linewidth", "line" and "wid" both fail the exact and prefix tests, so they can only
            // earn 10 each from the description.
            if (fields.Any(f => f == term)) score += 100;
            else if (fields.Any(f => f.StartsWith(term, StringComparison.Ordinal))) score += 50;
            else if (WordStartsWith(body, term)) score += 10;
            else return 0; // every term must match somewhere
        }
        return score;
    }

    private static bool WordStartsWith(string text, string term)
    {
        int index = text.IndexOf(term, StringComparison.Ordinal);
        while (index >= 0)
        {
            // A match counts only at the start of the text or after a non-alphanumeric character,
            // so "ine" does not match inside "line".
            if (index == 0 || !char.IsLetterOrDigit(text[index - 1])) return true;
            // The search restarts one character past the last hit, so overlapping occurrences are
            // still checked.
            index = text.IndexOf(term, index + 1, StringComparison.Ordinal);
        }
        return false;
    }

    /// <summary>Lowercases and strips accents and punctuation so matching is
    /// insensitive to both.</summary>
    public static string Fold(string text)
    {
        var sb = new StringBuilder(text.Length);
        string decomposed = text.Normalize(NormalizationForm.FormD);
        foreach (char c in decomposed)
        {
            // After FormD decomposition, accents are separate combining marks, so dropping them
            // turns "é" into "e". This only works because Normalize runs first.
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            // Punctuation becomes a space instead of being removed, so "auto-save" folds to "auto
            // save" and splits into two terms.
            sb.Append(char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : ' ');
        }
        return sb.ToString();
    }

    // ── Embedded manual ────────────────────────────────────────────────

    public static IReadOnlyList<ManualTopic> ManualTopics =>
        s_manualTopics ??= LoadManual();

    private static IReadOnlyList<ManualTopic> LoadManual()
    {
        using Stream? stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream(Strings.ManualResource);
        if (stream is null) return Array.Empty<ManualTopic>();
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return ParseManual(reader.ReadToEnd());
    }

    /// <summary>
    /// Finds the manual page covering a command: a topic whose title names the
    /// command or its localized name, else the API conventions topic when it
    /// mentions the command, else the API conventions topic itself.
    /// </summary>
    public static string? ManualTopicFor(
        IReadOnlyList<ManualTopic> topics, string command, string? localName)
    {
        // Title words must match the command exactly and case-sensitively. Unlike Search, nothing
        // is folded here.
        string? title = topics.FirstOrDefault(t =>
            ManualTopicMatches(t, command) || (localName is not null && ManualTopicMatches(t, localName)))?.Title;

        title ??= topics.FirstOrDefault(t =>
                t.Title == Strings.ApiConventionsTopic
                && t.Body.Contains($"{Strings.Tick}{command}{Strings.Tick}", StringComparison.Ordinal))
            ?.Title;

        return title ?? topics.FirstOrDefault(t => t.Title == Strings.ApiConventionsTopic)?.Title;
    }

    /// <summary>Splits the API manual markdown into heading-delimited topics.</summary>
    public static IReadOnlyList<ManualTopic> ParseManual(string markdown)
    {
        var topics = new List<ManualTopic>();
        string? title = null;
        var body = new StringBuilder();
        // Lines before the first heading have no title and are discarded.
        foreach (string raw in markdown.Split('\n'))
        {
            string line = raw.TrimEnd('\r');
            if (line.StartsWith(Strings.TopicHeadingPrefix, StringComparison.Ordinal)
                || line.StartsWith(Strings.TopicSubheadingPrefix, StringComparison.Ordinal)
                || line.StartsWith(Strings.TopicSectionPrefix, StringComparison.Ordinal))
            {
                Flush(ref title, body, topics);
                // The heading title keeps no leading '#' characters or tick marks, so it can be
                // compared to plain names.
                title = line.TrimStart('#').Trim().Replace(Strings.Tick, string.Empty);
            }
            else if (title is not null)
            {
                body.AppendLine(line);
            }
        }
        Flush(ref title, body, topics);
        return topics;
    }

    private static void Flush(ref string? title, StringBuilder body,
        List<ManualTopic> topics)
    {
        if (title is not null)
            topics.Add(new ManualTopic(title, body.ToString().Trim()));
        // The body is cleared even when there is no title, so text never carries over into the
        // next topic.
        body.Clear();
    }

    /// <summary>Whether a manual topic's title names the command (a whole word, case-sensitive, as <see cref="ManualTopicFor"/> matches).</summary>
    public static bool ManualTopicMatches(ManualTopic topic, string command) =>
        topic.Title.Split(new[] { ' ', '(', ')', ',', '/', '-', '.' }, StringSplitOptions.RemoveEmptyEntries)
            .Any(w => string.Equals(w, command, StringComparison.Ordinal));
}
