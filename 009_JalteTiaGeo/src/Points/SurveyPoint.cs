using System.Text.Json;

namespace JalteTia.Geo.Points;

/// <summary>
/// One recorded survey point as read from a point file: name, plan position (projected or
/// geographic), heights, precisions and receiver data, with the file and line it came from.
/// </summary>
public sealed partial record SurveyPoint
{
    public string Name { get; set; } = string.Empty;
    public SigefVertexType VertexType { get; set; }
    public double? North { get; set; }
    public double? East { get; set; }
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public double? Elevation { get; set; }
    public string Description { get; set; } = string.Empty;
    public double? EllipsoidalHeight { get; set; }
    public string? Date { get; set; }
    public string? Time { get; set; }
    public double? SigmaX { get; set; }
    public double? SigmaY { get; set; }
    public double? SigmaZ { get; set; }
    public double? SigmaH { get; set; }
    public string? Solution { get; set; }
    public double? Pdop { get; set; }
    public int? Satellites { get; set; }
    public double? AntennaHeight { get; set; }
    public string Equipment { get; set; } = string.Empty;
    /// <summary>Positioning method code (SIGEF catalogue), empty when not set.</summary>
    public string Method { get; set; } = string.Empty;
    /// <summary>Limit type code (SIGEF catalogue), empty when not set.</summary>
    public string Limit { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public int Line { get; set; }
    /// <summary>The point group the point belongs to, empty when none.</summary>
    public string Group { get; set; } = string.Empty;
    /// <summary>When the point was brought into the drawing; null when not imported.</summary>
    public DateTimeOffset? ImportedAt { get; set; }

    /// <summary>A measured value as text with the given decimals (invariant culture); empty when not measured.</summary>
    public static string Format(double? value, int decimals) =>
        value?.ToString("F" + decimals, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
    public IReadOnlyDictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>The point code: the first word of the description.</summary>
    public string Code =>
        Description.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;

    /// <summary>Horizontal precision: <see cref="SigmaH"/> when present, else the combined
    /// SigmaX/SigmaY; null when neither is measured.</summary>
    public double? HorizontalPrecision =>
        SigmaH ?? (SigmaX is double x && SigmaY is double y ? Math.Sqrt(x * x + y * y) : null);

    /// <summary>The kind of GNSS solution the <see cref="Solution"/> text names.</summary>
    public SolutionKind SolutionKind => PointCodes.ClassifySolution(Solution);

    /// <summary>Reads a point stored as JSON; null when the text is not a point.</summary>
    public static SurveyPoint? Parse(string json)
    {
        try { return JsonSerializer.Deserialize<SurveyPoint>(json); }
        catch (JsonException) { return null; }
    }

    /// <summary>The point as JSON, read back by <see cref="Parse"/>.</summary>
    public string ToJson() => JsonSerializer.Serialize(this);
}
