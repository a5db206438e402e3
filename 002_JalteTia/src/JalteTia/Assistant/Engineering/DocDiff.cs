/*
 * Produces a word-level diff of two texts once markdown asterisks are stripped, then merges
 * neighbouring words of the same kind into runs. Compare splits both texts into words and chooses
 * between a full remove-then-add fallback for large inputs and Diff. Diff trims the common prefix
 * and suffix, then walks a longest-common-subsequence table over the middle. The op list is
 * grouped into DiffTokens, and the added and removed words are counted. When formats a change's
 * timestamp.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Localization;

namespace JalteTia.Assistant.Engineering;

public static partial class DocDiff
{
    /// <summary>
    /// Per-side word cap; above it no table is built and the fallback is used.
    /// </summary>
    public const int MaxWords = 3000;

    [GeneratedRegex("\\*{1,2}")]
    private static partial Regex MarkdownLabels();

    /// <summary>
    /// The regex removes every asterisk, so "**bold**" becomes "bold" and "***" is removed as "**"
    /// plus "*".
    /// </summary>
    public static string Plain(string text) => MarkdownLabels().Replace(text, string.Empty);

    /// <summary>Words of the text without markdown emphasis, whitespace-split.</summary>
    public static IReadOnlyList<string> Words(string text) =>
        Plain(text).Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);

    public static DocDiffResult Compare(string before, string after)
    {
        var original = Words(before);
        var modified = Words(after);
        var ops = new List<(DiffKind, string)>();

        // The product is taken as long so the check cannot overflow. 2,250,000 is 1500 × 1500
        // table cells, so for example 2000 × 1200 words falls back to removing all of before and
        // adding all of after.
        if ((long)original.Count * modified.Count > 2_250_000 || original.Count > MaxWords || modified.Count > MaxWords)
        {
            ops.AddRange(original.Select(d => (DiffKind.Removed, d)));
            ops.AddRange(modified.Select(d => (DiffKind.Added, d)));
        }
        else
        {
            Diff(original, modified, ops);
        }

        // Consecutive ops of one kind are joined by spaces: Equal a, Equal b, Removed c gives
        // tokens "a b" Equal and "c" Removed.
        var tokens = new List<DiffToken>();
        var run = new System.Text.StringBuilder();
        DiffKind? current = null;
        foreach (var (kind, text) in ops)
        {
            if (current is null || current.Value != kind)
            {
                if (current is not null) tokens.Add(new DiffToken(current.Value, run.ToString()));
                run.Clear();
            }

            if (run.Length > 0) run.Append(' ');
            run.Append(text);
            current = kind;
        }

        // Flushes the last run; with no words on either side there are no ops and no tokens.
        if (current is not null) tokens.Add(new DiffToken(current.Value, run.ToString()));
        // These counts are words, not runs.
        return new DocDiffResult(tokens, ops.Count(o => o.Item1 == DiffKind.Added), ops.Count(o => o.Item1 == DiffKind.Removed));
    }

    private static void Diff(IReadOnlyList<string> original, IReadOnlyList<string> modified, List<(DiffKind, string)> ops)
    {
        var prefix = 0;
        while (prefix < original.Count && prefix < modified.Count && original[prefix] == modified[prefix])
        {
            ops.Add((DiffKind.Equal, original[prefix]));
            prefix++;
        }

        var suffix = original.Count;
        var modifiedEnd = modified.Count;
        var suffixOps = new List<(DiffKind, string)>();
        // Stops at prefix so a word is never matched twice: for "a b a" against "a", the prefix
        // takes the only word and the suffix loop ends at once.
        while (suffix > prefix && modifiedEnd > prefix && original[suffix - 1] == modified[modifiedEnd - 1])
        {
            // Inserting at the front keeps the suffix in text order; it is appended after the
            // middle.
            suffixOps.Insert(0, (DiffKind.Equal, original[suffix - 1]));
            suffix--;
            modifiedEnd--;
        }

        var middleOriginal = suffix - prefix;
        var middleModified = modifiedEnd - prefix;
        // lcs[i, j] holds the LCS length of the middle words from i and j onward. The extra zero
        // row and column serve as the base case.
        var lcs = new int[middleOriginal + 1, middleModified + 1];
        for (var i = middleOriginal - 1; i >= 0; i--)
        for (var j = middleModified - 1; j >= 0; j--)
            lcs[i, j] = string.Equals(original[prefix + i], modified[prefix + j], StringComparison.Ordinal)
                ? lcs[i + 1, j + 1] + 1
                : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);

        var oi = 0;
        var mi = 0;
        while (oi < middleOriginal && mi < middleModified)
        {
            if (string.Equals(original[prefix + oi], modified[prefix + mi], StringComparison.Ordinal))
            {
                ops.Add((DiffKind.Equal, original[prefix + oi]));
                oi++;
                mi++;
            }
            else if (lcs[oi + 1, mi] >= lcs[oi, mi + 1])
            {
                ops.Add((DiffKind.Removed, original[prefix + oi]));
                oi++;
            }
            else
            {
                ops.Add((DiffKind.Added, modified[prefix + mi]));
                mi++;
            }
        }

        // Whatever one side has left after the other runs out is all removed or all added.
        while (oi < middleOriginal)
        {
            ops.Add((DiffKind.Removed, original[prefix + oi]));
            oi++;
        }

        while (mi < middleModified)
        {
            ops.Add((DiffKind.Added, modified[prefix + mi]));
            mi++;
        }

        ops.AddRange(suffixOps);
    }

    /// <summary>
    /// A change's timestamp for display, formatted with the invariant culture, or a fixed
    /// text when no time is set.
    /// </summary>
    public static string When(DateTime at) =>
        at == DateTime.MinValue
            ? StringTable.GetString204()
            : at.ToString(StringTable.GetString2057(), CultureInfo.InvariantCulture);
}
