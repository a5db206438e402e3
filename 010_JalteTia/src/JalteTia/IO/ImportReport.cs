using System.Globalization;
using System.Text;

namespace JalteTia.IO;

/// <summary>
/// What an import actually did: how fast, what it kept, and what it could not
/// keep.
/// </summary>
public sealed class ImportReport
{
    /// <summary>The file that was imported.</summary>
    public string FilePath { get; init; } = string.Empty;

    /// <summary>The format the file was read as.</summary>
    public string SourceFormat { get; set; } = string.Empty;

    /// <summary>Imported count per entity kind (stable, for diagnostics).</summary>
    public SortedDictionary<string, int> ImportedByType { get; } =
        new(StringComparer.Ordinal);

    /// <summary>Dropped count per unsupported entity kind.</summary>
    public SortedDictionary<string, int> UnsupportedByType { get; } =
        new(StringComparer.Ordinal);

    /// <summary>Human-readable warnings, one per skipped/approximated thing.</summary>
    public List<string> Warnings { get; } = [];

    /// <summary>
    /// The per-category account of what the target format cannot represent;
    /// <see cref="NotPreservedObjects.Empty"/> when nothing was lost.
    /// </summary>
    public NotPreservedObjects NotPreserved { get; internal set; } = NotPreservedObjects.Empty;

    /// <summary>Wall-clock time for the format reader itself.</summary>
    public TimeSpan ReadTime { get; set; }

    /// <summary>Wall-clock time converting the CAD model to ours.</summary>
    public TimeSpan ConvertTime { get; set; }

    /// <summary>
    /// Sums on every read, so both totals always match the dictionaries and cost one pass over the
    /// entity kinds.
    /// </summary>
    public int TotalImported => ImportedByType.Values.Sum();
    public int TotalUnsupported => UnsupportedByType.Values.Sum();

    /// <summary>
    /// A kind seen for the first time starts at zero through GetValueOrDefault, so callers never
    /// seed the dictionary.
    /// </summary>
    internal void IncrementImported(string kind) =>
        ImportedByType[kind] = ImportedByType.GetValueOrDefault(kind) + 1;

    internal void IncrementUnsupported(string kind) =>
        UnsupportedByType[kind] = UnsupportedByType.GetValueOrDefault(kind) + 1;

    /// <summary>
    /// Warnings are capped (a real drawing has tens of thousands of hatches);
    /// the counters stay exact, the warning list stays small.
    /// </summary>
    public const int MaxWarnings = 200;

    /// <summary>
    /// Once the list holds MaxWarnings entries, later warnings only bump SuppressedWarnings; the
    /// text of the 201st and later warnings is never kept.
    /// </summary>
    internal void AddWarning(string warning)
    {
        if (Warnings.Count < MaxWarnings)
            Warnings.Add(warning);
        else
            ++SuppressedWarnings;
    }

    /// <summary>Warnings dropped by the <see cref="MaxWarnings"/> cap.</summary>
    public int SuppressedWarnings { get; private set; }

    /// <summary>
    /// Built with the invariant culture so the summary reads the same on every machine; kinds come
    /// out in ordinal order because the dictionaries are sorted.
    /// </summary>
    public string ToSummary()
    {
        StringBuilder b = new();
        b.Append(CultureInfo.InvariantCulture, $"import: {FilePath} as {SourceFormat}\n");
        b.Append(CultureInfo.InvariantCulture, $"  read {ReadTime.TotalMilliseconds:F0}ms, convert {ConvertTime.TotalMilliseconds:F0}ms\n");
        b.Append(CultureInfo.InvariantCulture, $"  imported {TotalImported}:\n");
        foreach ((var type, var count) in ImportedByType)
            b.Append(CultureInfo.InvariantCulture, $"    {type}: {count}\n");
        if (TotalUnsupported > 0)
        {
            b.Append(CultureInfo.InvariantCulture, $"  unsupported (NOT imported) {TotalUnsupported}:\n");
            foreach ((var type, var count) in UnsupportedByType)
                b.Append(CultureInfo.InvariantCulture, $"    {type}: {count}\n");
        }
        // The detail block is added only when something was lost, so a lossless import prints no
        // not-preserved section.
        if (!NotPreserved.IsEmpty)
        {
            b.Append(CultureInfo.InvariantCulture,
                $"  not preserved: {NotPreserved.Items.Sum(i => i.Count)} (see import status)\n");
            b.Append(NotPreserved.ToDetail()).Append('\n');
        }
        // The printed count adds the suppressed warnings back in, so it reports every warning
        // raised, not just the stored ones.
        if (Warnings.Count > 0)
            b.Append(CultureInfo.InvariantCulture, $"  {Warnings.Count + SuppressedWarnings} warning(s)\n");
        return b.ToString();
    }
}
