namespace JalteTia.App.Dialogs;

/// <summary>
/// One row of the geometry legend: a key (the lookup), the auto-derived display
/// label, an override label, and the visibility flag.
/// </summary>
public sealed record GeoLegendRow(string Key, string AutoLabel, string Label, bool Hidden);
