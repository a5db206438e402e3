/*
 * Immutable value-equality records for legend entries and report blocks.
 */
namespace JalteTia.Assistant.Engineering;

/// <summary>
/// Only Key is required; Label defaults empty, Hidden to false.
/// </summary>
public sealed record GeoLegendItem(string Key, string Label = "", bool Hidden = false);

public sealed record GeoBlockModel(
    string Id,
    GeoBlockKind Kind,
    string Name,
    string Description);
