/*
 * Pairs sheet options with a computed plan and recomputes every display value from Plan on each
 * access, delegating to GeoSheetProposals helpers; Metrics condenses them into one summary line.
 */
namespace JalteTia.Assistant.Engineering;

public sealed record GeoSheetProposal(string Id, string Title, GeoSheetOptions Options, GeoSheetPlan Plan)
{
    public string Id { get; init; } = Id;

    public string Title { get; init; } = Title;

    public GeoSheetOptions Options { get; init; } = Options;

    public GeoSheetPlan Plan { get; init; } = Plan;

    public bool Recommended { get; init; }

    public string Reason { get; init; } = string.Empty;

    public string? StampProblem { get; init; }

    public double Occupancy => GeoSheetProposals.FillRatio(Plan);

    /// <summary>
    /// Zero when the plan has no density data.
    /// </summary>
    public int Unplaced => Plan.Density?.Unplaced ?? 0;

    public double Slack => GeoSheetProposals.Slack(Plan);

    public string Fit => GeoSheetProposals.FitText(Plan);

    public IReadOnlyList<string> Contents => GeoSheetProposals.Contents(Plan);

    public IReadOnlyList<string> Alerts => GeoSheetProposals.Alerts(this);

    /// <summary>
    /// Counts as readable when density data is missing.
    /// </summary>
    public bool Readable => Plan.Density?.Readable(GeoSheetDensities.MinGapMm) ?? true;

    /// <summary>
    /// True if density gaps fall below the minimum or a stamp problem was recorded.
    /// </summary>
    public bool SmallText => !Readable || StampProblem is not null;

    public string Metrics => string.Join("  ", new[]
    {
        Plan.Format.Describe(Plan.Landscape),
        "Scale 1:" + ProjectScale.Format(Plan.Scale),
        Plan.Sheets == 1 ? "1 sheet" : Plan.Sheets + " sheets",
        string.Create(System.Globalization.CultureInfo.GetCultureInfo("en-US"), $"Covers ground {Occupancy:0%}"),
        Unplaced == 1 ? "1 point left uncovered" : Unplaced + " points left uncovered",
        SmallText ? "Labels too small for their scale once printed" : "Legibility holds up at print scale",
    }
    .Concat(Plan.Details.Select(d => "Detail " + d.Letter + " " + ProjectScale.Format(d.Scale)))
    .ToList());
}
