using Localization;

namespace JalteTia.Assistant.Engineering.Terrain;

/// <summary>
/// The explanation page of a terrain plan: the facts behind it, written out as notes.
/// </summary>
/// <param name="Surface">The surface the plan is about.</param>
/// <param name="Contours">The contour description, or empty.</param>
/// <param name="Altitude">The altitude reference, or empty.</param>
/// <param name="Source">Where the surface came from, or empty.</param>
/// <param name="Points">The points the surface was made from, or empty.</param>
/// <param name="Date">The date of the data.</param>
public sealed record TerrainSheetData(
    string Surface, string Contours, string Altitude, string Source, string Points, string Date)
{
    /// <summary>What the plan is <i>for</i>, or empty.</summary>
    public string Purpose { get; init; } = string.Empty;

    /// <summary>The benchmark, or empty. Absent, not guessed.</summary>
    public string Benchmark { get; init; } = string.Empty;

    /// <summary>The planimetric note, or empty.</summary>
    public string Planimetric { get; init; } = string.Empty;

    /// <summary>Each a sentence of its own: they answer different questions.</summary>
    public IReadOnlyList<string> Notes
    {
        get
        {
            var lines = new List<string>();
            // Trailing periods are trimmed before the closing text is added, so "Drainage." and
            // "Drainage" give the same sentence.
            if (Purpose.Length > 0) lines.Add(StringTable.bPT() + Purpose.TrimEnd('.') + StringTable.GetString165());
            // The first character is lowered so the note reads as a continuation of the prefix;
            // Contours[1..] is safe because Length > 0 is checked first.
            if (Contours.Length > 0) lines.Add(StringTable.bPt() + char.ToLowerInvariant(Contours[0]) + Contours[1..] + StringTable.GetString165());
            // Either field alone produces the datum sentence; without an altitude a fixed text
            // stands in its place, and the benchmark is appended only when present.
            if (Altitude.Length > 0 || Benchmark.Length > 0) lines.Add(StringTable.bPU() + (Altitude.Length > 0
                ? StringTable.bPu() + char.ToLowerInvariant(Altitude[0]) + Altitude[1..] : StringTable.BVr()) +
                (Benchmark.Length > 0 ? StringTable.bPV() + Benchmark.TrimEnd('.') : string.Empty) + StringTable.GetString165());
            if (Planimetric.Length > 0) lines.Add(StringTable.bPv() + Planimetric + StringTable.GetString165());
            // Points appear only inside the source sentence, so points without a source are never
            // shown.
            if (Source.Length > 0) lines.Add(StringTable.bPW() + Source + (Points.Length > 0
                ? StringTable.GetString205() + Points + StringTable.BZF() : string.Empty) + StringTable.GetString165());
            return lines;
        }
    }
}
