/*
 * Carries the outcome of reading points: profile, points, line errors, placement, issues and
 * encodings.
 */
using JalteTia.Geo.Points;

namespace JalteTia.Assistant.Engineering;

public sealed record PointReading(
    PointProfile Profile,
    IReadOnlyList<SurveyPoint> Points,
    IReadOnlyList<PointLineError> Errors,
    PointPlacement Placement,
    IReadOnlyList<PointIssue> Issues,
    IReadOnlyList<string> Encodings)
{
    /// <summary>
    /// Builds a new result each access.
    /// </summary>
    public PointParseResult Parsed => new(Points, Errors);
}
