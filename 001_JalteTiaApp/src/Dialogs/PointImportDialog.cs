namespace JalteTia.App.Dialogs;

public sealed record PointImportPlan(
    JalteTia.Assistant.Engineering.PointReading Reading,
    JalteTia.Assistant.Engineering.PointImportOptions Options,
    bool Zoom,
    string? Credential = null)
{
    public IReadOnlyList<string> DeferredFiles { get; init; } = [];

    public bool GenerateSurface { get; init; }
}

public sealed class PointImportRow
{
    public JalteTia.Geo.Points.SurveyPoint Point { get; }

    public bool Include { get; set; }

    public string Id { get; set; }

    public JalteTia.Geo.Points.SigefVertexType Type { get; set; }

    /// <summary>
    /// The coordinates are held as text so the grid can edit them directly.
    /// </summary>
    public string North { get; set; }

    public string East { get; set; }

    public string Elevation { get; set; }

    public string Method { get; set; }

    /// <summary>
    /// Formats with invariant culture and at most three decimals, trailing zeros dropped: 12.3456
    /// becomes "12.346" and 5.0 becomes "5". A null value gives an empty string.
    /// </summary>
    private static string S(double? value)
        => value?.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
}
