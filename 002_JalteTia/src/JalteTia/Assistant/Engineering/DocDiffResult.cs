
namespace JalteTia.Assistant.Engineering;

/// <summary>
/// One token of the compare — a run of the before text or of the proposed text,
/// its provenance in <see cref="Kind"/>.
/// </summary>
public sealed record DiffToken(DiffKind Kind, string Text);

/// <summary>
/// The result of a word-level compare: the token stream plus the added and
/// removed counts.
/// </summary>
public sealed record DocDiffResult(
    IReadOnlyList<DiffToken> Tokens, int Added, int Removed)
{
    /// <summary>The before side: unchanged and removed tokens.</summary>
    public IEnumerable<DiffToken> Before =>
        Tokens.Where(t => t.Kind != DiffKind.Added);

    /// <summary>The after side: unchanged and added tokens.</summary>
    public IEnumerable<DiffToken> After =>
        Tokens.Where(t => t.Kind != DiffKind.Removed);

    /// <summary>The two counts as one short text.</summary>
    public string Counts => $"−{Removed} +{Added}";

    /// <summary>
    /// A single line of the changed tokens: at most <paramref name="max"/> of them,
    /// each clipped to 60 characters, followed by the count of the rest.
    /// </summary>
    public string Summary(int max = 6)
    {
        var changed = Tokens.Where(t => t.Kind != DiffKind.Equal).Take(max)
            .Select(t => (t.Kind == DiffKind.Removed ? "−«" : "+«") + Clip(t.Text, 60) + "»").ToList();
        // Overflow counts every changed token beyond the first max; for 9 changed tokens and max 6
        // the line ends with " … +3".
        int overflow = Tokens.Count(t => t.Kind != DiffKind.Equal) - changed.Count;
        // Only unchanged tokens (or none) leave changed empty, giving a fixed placeholder instead
        // of an empty string.
        if (changed.Count == 0)
            return "(no visible change)";
        return string.Join(" ", changed) + (overflow > 0 ? $" … +{overflow}" : string.Empty);
    }

    private static string Clip(string s, int max)
        => s.Length > max ? s[..(max - 1)] + "…" : s;
}
