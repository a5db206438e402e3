/*
 * Pairs a read-only list of survey points with a list of line errors.
 */
namespace JalteTia.Geo.Points;

public sealed record PointParseResult(
    IReadOnlyList<SurveyPoint> Points,
    IReadOnlyList<PointLineError> Errors);
