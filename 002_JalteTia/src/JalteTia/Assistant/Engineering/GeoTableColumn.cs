namespace JalteTia.Assistant.Engineering;

/// <summary>
/// One column of a geo element table.
/// </summary>
/// <param name="Key">Property key the column shows.</param>
public sealed record GeoTableColumn(
    string Key, string Header = "", int? Decimals = null,
    string Format = "", string Group = "")
{
    /// <summary>Number format of metric values, followed by the number of decimals.</summary>
    public const string MetricFormat = "F";

    /// <summary>Number format of decimal degrees, followed by the number of decimals.</summary>
    public const string DegreesFormat = "F";
}
