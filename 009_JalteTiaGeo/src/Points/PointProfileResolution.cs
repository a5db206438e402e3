namespace JalteTia.Geo.Points;

/// <summary>A survey profile's import script and write-back rules.</summary>
/// <param name="ScriptPath">The import script; null when the profile reads files directly.</param>
/// <param name="CheckAccount">The account a drawing must name before edits are written back.</param>
/// <param name="SkipCodePattern">Point codes (a regular expression) the write-back leaves out.</param>
public sealed record PointSurveyRules(string? ScriptPath = null, string? CheckAccount = null, string? SkipCodePattern = null);

/// <summary>The profile a drawing resolves to, with its script's full path.</summary>
public sealed record PointProfileResolution(PointProfile Profile, PointSurveyRules Style, string ScriptPath);
