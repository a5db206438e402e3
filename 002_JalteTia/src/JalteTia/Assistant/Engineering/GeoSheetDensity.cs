/*
 * Holds density figures measured for a geo drawing sheet and turns them into pass/fail checks and
 * English text. The gap checks compare against a minimum passed in by the caller, allowing a 1e-9
 * slack. Problems builds one clause for each failed check and joins them; Summary reports every
 * figure whether or not it passes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalteTia.Core.Geometry;

namespace JalteTia.Assistant.Engineering;

/// <summary>Layout density measures of the geo drawing sheet.</summary>
public sealed record GeoSheetDensity(int Scale, double MinGapMm, string GapAt, int Labels,
    int Unplaced, int Leaders, int Cards, int CardsCrowded, Rect2d Content, double Penalty)
{
    /// <summary>No value card is crowded and every label found a lane.</summary>
    public bool Readable(double minGapMm)
        => CardsCrowded == 0 && Unplaced <= Math.Floor(Labels * 0.0);

    /// <summary>Gaps cleared the design minimum.</summary>
    public bool Spaced(double minGapMm) => MinGapMm >= minGapMm - 1e-9;

    /// <summary>Leaders are a minority of the labels.</summary>
    public bool FewLeaders => Leaders <= 1.0 / 3.0 * Labels;

    /// <summary>0 good / 1 acceptable / 2 leader-heavy.</summary>
    public int LeaderBand => FewLeaders ? 0 : (Leaders <= 0.6 * Labels ? 1 : 2);

    /// <summary>
    /// Names and vertices of the labels that got no lane. It defaults to empty, so Problems can
    /// leave out the location list.
    /// </summary>
    public IReadOnlyList<(string Label, Vector3d Vertex)> UnplacedVertices { get; init; }
        = Array.Empty<(string, Vector3d)>();

    /// <summary>
    /// The en-US culture keeps the decimal point a dot whatever the thread culture, and "0.#" keeps
    /// at most one decimal, so 2.46 prints as 2.5mm.
    /// </summary>
    public string Summary => string.Create(CultureInfo.GetCultureInfo("en-US"),
        $"minimum gap {MinGapMm:0.#}mm at {GapAt}; "
        + $"{Unplaced} of {Labels} {(Labels == 1 ? "label" : "labels")} left without a lane; "
        + $"{Leaders} leader lines; "
        + $"{CardsCrowded} of {Cards} {(Cards == 1 ? "value card" : "value cards")} crowded.");

    /// <summary>Empty when the drawing meets the density contract.</summary>
    public string Problems(double minGapMm)
    {
        var problems = new List<string>();
        // The 1e-9 slack lets a gap that equals the minimum up to rounding pass, matching Spaced.
        if (MinGapMm < minGapMm - 1e-9)
            problems.Add(string.Create(CultureInfo.GetCultureInfo("en-US"),
                $"the nearest two labels are {MinGapMm:0.#}mm apart at {GapAt} (need {minGapMm:0.#}mm)"));
        if (Unplaced > 0)
        {
            // Names at most six labels and adds "; ..." when there are more; eight vertices give
            // six names and then "; ...".
            var where = UnplacedVertices.Count == 0 ? string.Empty
                : ": " + string.Join("; ", UnplacedVertices.Take(6).Select(v => v.Label))
                + (UnplacedVertices.Count > 6 ? "; ..." : string.Empty) + ".";
            problems.Add($"{(Unplaced == 1 ? "1 label had" : $"{Unplaced} labels had")} no clear lane{where}");
        }
        if (CardsCrowded > 0)
            problems.Add($"{(CardsCrowded == 1 ? "1 value card is" : $"{CardsCrowded} value cards are")} crowded at the drawing scale");
        // With no failed checks this returns string.Empty, which is the pass signal.
        return string.Join("; ", problems);
    }
}
