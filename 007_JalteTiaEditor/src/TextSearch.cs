/*
 * Finds text entities in the document's current space whose text contains the query as literal
 * text, and rewrites those hits. Find and Replace each build the same regex from the query and
 * options, so Replace should get the same query and options that produced its matches. Replace
 * reads each value again instead of using the stored display text, and it records the owning
 * entity with the transaction before writing.
 */
using System.Text.RegularExpressions;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;

namespace JalteTia.Editor;

/// <summary>
/// How a find/replace query is interpreted.
/// </summary>
public sealed record TextSearchOptions(
    bool MatchCase = false,
    bool WholeWords = false,
    bool Attributes = true);

public static class TextSearch
{
    /// <summary>
    /// Every text Find can inspect in a space, flattened to its searchable string.
    /// </summary>
    public static List<TextMatch> Find(Document document, string query, TextSearchOptions options)
    {
        var hits = new List<TextMatch>();
        if (string.IsNullOrEmpty(query)) return hits;

        var regex = Build(query, options);
        foreach (Entity entity in document.CurrentSpace.Entities.Where(EditorSession.IsSelectable))
        {
            // An attribute shows its value through its Insert.
            if (entity is AttributeReference attribute)
                continue;

            // Text and MText are tested on Value, but an MText hit stores PlainText as its display
            // string. An Insert adds one match per matching attribute, and only when
            // options.Attributes is set.
            if (entity is Text text && regex.IsMatch(text.Value))
                hits.Add(new TextMatch(text, null, text.Value));
            else if (entity is MText multiline && regex.IsMatch(multiline.Value))
                hits.Add(new TextMatch(multiline, null, multiline.PlainText));
            else if (entity is Insert insert && options.Attributes)
                hits.AddRange(insert.Attributes
                    .Where(a => regex.IsMatch(a.Value))
                    .Select(a => new TextMatch(insert, a, a.Value)));
        }
        return hits;
    }

    /// <summary>
    /// Replace every hit and return how many were changed. Each change goes through
    /// the given transaction.
    /// </summary>
    public static int Replace(Transaction tr, IEnumerable<TextMatch> matches,
        string query, string replacement, TextSearchOptions options)
    {
        var regex = Build(query, options);
        int count = 0;
        foreach (TextMatch match in matches)
        {
            string? before = match.Attribute?.Value ?? (match.Entity as Text)?.Value
                ?? (match.Entity as MText)?.Value;
            if (before == null) continue;

            // A literal two-character "\n" in the replacement becomes a newline. Other sequences
            // keep their Regex.Replace meaning, so "$0" inserts the matched text.
            string after = regex.Replace(before, replacement.Replace(@"\n", "\n", StringComparison.Ordinal));
            // Unchanged results record no modification and are not counted. For example, a
            // case-insensitive "abc" replaced with "abc" gives the same string.
            if (after == before) continue;

            // For an attribute hit, the owning Insert is recorded, not the attribute.
            tr.Modify(match.Entity);
            if (match.Attribute != null) match.Attribute.Value = after;
            else if (match.Entity is Text text) text.Value = after;
            else if (match.Entity is MText multiline) multiline.Value = after;
            count++;
        }
        return count;
    }

    private static Regex Build(string query, TextSearchOptions options)
    {
        string pattern = Regex.Escape(query);
        if (options.WholeWords) pattern = @"\b" + pattern + @"\b";
        // Matching ignores case unless MatchCase is set, and CultureInvariant keeps that case
        // folding independent of the current culture.
        return new Regex(pattern,
            options.MatchCase ? RegexOptions.CultureInvariant
                              : RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    }
}
