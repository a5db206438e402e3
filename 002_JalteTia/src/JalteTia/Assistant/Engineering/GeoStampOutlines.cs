/*
 * Converts stamp-box outline values to storage keys, back from those keys, and to display labels.
 */
namespace JalteTia.Assistant.Engineering;

/// <summary>Outline keys and labels for a stamp box.</summary>
public static class GeoStampOutlines
{
    /// <summary>
    /// Auto and any unlisted value share the key "auto".
    /// </summary>
    public static string Key(GeoStampOutline o) => o switch { GeoStampOutline.None => "none", GeoStampOutline.Straight => "straight", GeoStampOutline.Rounded => "rounded", _ => "auto" };

    /// <summary>
    /// Null, blank or unknown text falls back to Auto, so every listed value round-trips through
    /// Key and Parse.
    /// </summary>
    public static GeoStampOutline Parse(string? text) => text?.Trim().ToLowerInvariant() switch { "none" => GeoStampOutline.None, "straight" => GeoStampOutline.Straight, "rounded" => GeoStampOutline.Rounded, _ => GeoStampOutline.Auto };

    /// <summary>A readable outline label.</summary>
    public static string Label(GeoStampOutline o) => o switch { GeoStampOutline.None => "text only", GeoStampOutline.Straight => "straight rectangle", GeoStampOutline.Rounded => "rounded", _ => "standard" };
}
