namespace JalteTia.App.Dialogs;

public sealed record PointImportPlan(
    JalteTia.Assistant.Engineering.PointReading Reading,
    JalteTia.Assistant.Engineering.PointImportOptions Options,
    bool Zoom,
    string? Credential = null)
{
    public IReadOnlyList<string> DeferredFiles { get; init; } = [];

    public bool GenerateSurface { get; init; }

    /// <summary>One file of the import and what reading it gave.</summary>
    public sealed record FileOutcome(string File, JalteTia.Assistant.Engineering.PointImportResult? Result);

    private IReadOnlyList<FileOutcome>? _files;

    /// <summary>The import per file: as resolved, or else the reading's points grouped by the file they came from.</summary>
    public IReadOnlyList<FileOutcome> Files
    {
        get => _files ??= [.. Reading.Points.GroupBy(p => p.Source).Select(g => new FileOutcome(g.Key,
            JalteTia.Assistant.Engineering.PointImportResult.ForFile(g.Key, Reading.Profile,
                new JalteTia.Geo.Points.PointParseResult([.. g], [.. Reading.Errors]))))];
        init => _files = value;
    }

    /// <summary>A plan without the wizard: each file read with the profile <paramref name="resolve"/> gives it.</summary>
    public static PointImportPlan Resolving(IReadOnlyList<string> files, Func<string, JalteTia.Geo.Points.PointProfile> resolve)
    {
        var outcomes = new List<FileOutcome>();
        foreach (string file in files)
        {
            var profile = resolve(file);
            (string text, _) = JalteTia.Geo.Points.PointText.Decode(File.ReadAllBytes(file), profile.Encoding);
            outcomes.Add(new FileOutcome(file, JalteTia.Assistant.Engineering.PointImportResult.ForFile(file, profile,
                JalteTia.Geo.Points.PointParser.Parse(text, profile, file))));
        }
        var first = outcomes.FirstOrDefault()?.Result?.ProfileUsed ?? JalteTia.Geo.Points.PointProfile.Templates[0];
        var reading = new JalteTia.Assistant.Engineering.PointReading(first,
            [.. outcomes.SelectMany(o => o.Result?.Points ?? [])], [], default!, [], []);
        return new PointImportPlan(reading, new JalteTia.Assistant.Engineering.PointImportOptions(), false) { Files = outcomes };
    }
}

public sealed class PointImportRow
{
    public JalteTia.Geo.Points.SurveyPoint Point { get; }

    /// <summary>
    /// A row for a read point, included. A point read in geographic coordinates (no North/East)
    /// shows its latitude and longitude in full, as Build reads them back.
    /// </summary>
    public PointImportRow(JalteTia.Geo.Points.SurveyPoint point)
    {
        Point = point;
        Include = true;
        Id = point.Name;
        Type = point.VertexType;
        North = point.North is null ? point.Latitude?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty : S(point.North);
        East = point.East is null ? point.Longitude?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty : S(point.East);
        Elevation = S(point.Elevation);
        Method = point.Method;
    }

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
