namespace JalteTia.Geo.Sigef;

/// <summary>
/// A file of SIGEF parcels as read (CSV of vertices or of limits, their merged pair, ODS, KML,
/// KMZ, shapefile or GeoJSON): the parcels it yields, the limit rows of a limits CSV, a short
/// header, notes, and the problem that kept it from being read (empty when it was).
/// </summary>
public sealed record SigefParcelFile
{
    public string FileName { get; init; } = string.Empty;
    public string Path { get; init; } = string.Empty;
    /// <summary>The other file of a merged vertices + limits pair.</summary>
    public string PairPath { get; init; } = string.Empty;
    public SigefParcelFormat Format { get; init; }
    public SigefCsvKind Kind { get; init; }
    public IReadOnlyList<SigefParcel> Parcels { get; init; } = [];
    public IReadOnlyList<SigefLimitRow> Limits { get; init; } = [];
    public string Header { get; init; } = string.Empty;
    public IReadOnlyList<string> Notes { get; init; } = [];
    public string Problem { get; init; } = string.Empty;

    /// <summary>The file was read: no problem was reported.</summary>
    public bool Recognized => Problem.Length == 0;
}
