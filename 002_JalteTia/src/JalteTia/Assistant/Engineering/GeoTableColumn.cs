namespace JalteTia.Assistant.Engineering;

/// <summary>
/// One column of a geo element table.
/// </summary>
/// <param name="Key">Property key the column shows.</param>
public sealed record GeoTableColumn(
    string Key, string Header = "", int? Decimals = null,
    string Format = "", string Group = "");
