namespace JalteTia.Assistant.Engineering;

using JalteTia.Core.Geometry;

/// <summary>
/// Options controlling how the per-polygon sheets are generated: page size, which extras are drawn,
/// and where the (optional) per-gleba tables go.
/// </summary>
public sealed record GeoSheetOptions(
    string Format = "auto",
    bool? Landscape = null,
    int Scale = 0,
    double CustomWidth = 0,
    double CustomHeight = 0,
    IReadOnlyList<string>? Glebas = null,
    string? StampModel = null)
{
    /// <summary>True when <see cref="Format"/> asks for the automatic page format.</summary>
    public bool AutoFormat => string.Equals(Format, GeoSheet.Auto, StringComparison.OrdinalIgnoreCase);

    /// <summary>The per-gleba block options.</summary>
    public GeoBlockOptions? Blocks { get; init; }

    /// <summary>The detail extracts to draw, one per spec.</summary>
    public IReadOnlyList<GeoDetailSpec>? Details { get; init; }

    /// <summary>The per-gleba owner/area table, one per gleba.</summary>
    public bool Tables { get; init; } = true;
    /// <summary>Carry a gleba's table onto continuation pages when its rows do not fit on one sheet.</summary>
    public bool TablesApart { get; init; }
    /// <summary>Draw the fold marks.</summary>
    public bool FoldMarks { get; init; }
    /// <summary>The drawing's grid reference.</summary>
    public bool GridReference { get; init; } = GeoSheet.DefaultGridReference;
    /// <summary>Draw the signature guides.</summary>
    public bool SignatureGuides { get; init; } = true;
    /// <summary>Print everything in black.</summary>
    public bool Monochrome { get; init; }
    /// <summary>Print each gleba's limit marks.</summary>
    public bool LimitMarks { get; init; } = GeoPerimeter.DefaultLimitMarks;
    /// <summary>Print the info labels onto the sheet.</summary>
    public bool Info { get; init; } = true;
    /// <summary>The colour of the info labels.</summary>
    public string InfoColor { get; init; } = string.Empty;
    /// <summary>The info block's name.</summary>
    public string? InfoModel { get; init; }
    /// <summary>The per-gleba owner/area table block's name.</summary>
    public string? TableModel { get; init; }
    /// <summary>Where each gleba's table goes, keyed by gleba id and scale.</summary>
    public IReadOnlyDictionary<(int Gleba, string Scale), Vector3d>? Positions { get; init; }
    /// <summary>The survey extent the per-gleba sheets are limited to.</summary>
    public Rect2d? Area { get; init; }
}
