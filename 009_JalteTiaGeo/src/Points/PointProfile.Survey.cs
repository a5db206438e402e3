namespace JalteTia.Geo.Points;

public sealed partial record PointProfile
{
    /// <summary>The import script and write-back rules; none by default.</summary>
    public PointSurveyRules Survey { get; init; } = new();
}
