/*
 * Holds the counts and timing from one label arrangement and turns them into a single summary
 * line, with every number formatted in the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace JalteTia.Assistant.Engineering;

/// <summary>Result of a label arrangement. <see cref="Summary"/> is the one-line text
/// describing it.</summary>
public sealed record LabelArrangeResult(
    int Points,
    int Placed,
    int WithLeader,
    int Fixed,
    int Unplaced,
    int Cards,
    int Resized,
    double Scale,
    double Milliseconds)
{
    /// <summary>Points whose name text could not be fitted.</summary>
    public IReadOnlyList<string> UnplacedNames { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Points and leader counts always appear, while the fixed, couldn't-fit, cards and resized
    /// parts appear only when their count is above zero; the others become nulls and are filtered
    /// out before the join. Milliseconds is shown as seconds with two decimals, so 1234 gives
    /// "arranged in 1.23 s". Scale shows at most two decimals, so 0.5 prints as "0.5×".
    /// </summary>
    public string Summary => string.Join(" · ", new List<string>
    {
        string.Create(CultureInfo.InvariantCulture, $"{Points} points"),
        string.Create(CultureInfo.InvariantCulture, $"{WithLeader} with leaders"),
        Fixed > 0 ? string.Create(CultureInfo.InvariantCulture, $"{Fixed} fixed") : null,
        Unplaced > 0 ? string.Create(CultureInfo.InvariantCulture, $"{Unplaced} couldn't fit") : null,
        Cards > 0 ? string.Create(CultureInfo.InvariantCulture, $"{Cards} cards moved") : null,
        Resized > 0 ? string.Create(CultureInfo.InvariantCulture, $"{Resized} resized to {Scale.ToString("0.##", CultureInfo.InvariantCulture)}×") : null,
    }.Where(s => s is not null)) + $" · arranged in {(Milliseconds / 1000.0).ToString("0.00", CultureInfo.InvariantCulture)} s";
}
