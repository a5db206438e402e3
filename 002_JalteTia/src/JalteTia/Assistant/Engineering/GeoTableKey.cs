namespace JalteTia.Assistant.Engineering;

/// <summary>
/// One key of a geo element's property bag: its label, table header, the kind
/// of value it holds, and how many decimals and which format to render it with.
/// </summary>
public sealed record GeoTableKey(
    string Key, string Label, string Header, GeoTableValue Kind,
    int Decimals = 0, string Format = "");
