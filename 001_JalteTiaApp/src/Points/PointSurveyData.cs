using JalteTia.Geo.Points;

namespace JalteTia.App;

/// <summary>What a point file is written from: the points, where they go, who made them and their title.</summary>
public sealed record PointSurveyData(IReadOnlyList<SurveyPoint> Points, string Path, string? User, string Title, bool IsTrusted, string CloudTitle);
