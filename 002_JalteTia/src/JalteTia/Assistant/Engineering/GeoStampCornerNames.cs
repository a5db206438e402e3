/*
 * Maps stamp-box corner values to lowercase keys and back.
 */
namespace JalteTia.Assistant.Engineering;

/// <summary>Corner keys for a stamp box.</summary>
public static class GeoStampCornerNames
{
    /// <summary>
    /// Any value not listed here is written as "all".
    /// </summary>
    public static string Key(GeoStampCorners c) => c switch { GeoStampCorners.Top => "top", GeoStampCorners.Bottom => "bottom", GeoStampCorners.Left => "left", GeoStampCorners.Right => "right", GeoStampCorners.None => "none", _ => "all" };

    /// <summary>
    /// Input is trimmed and lowercased; null or unknown text yields null rather than a default, so
    /// callers can tell "not given" from All.
    /// </summary>
    public static GeoStampCorners? Parse(string? text) => text?.Trim().ToLowerInvariant() switch
    {
        "top" => GeoStampCorners.Top, "bottom" => GeoStampCorners.Bottom, "left" => GeoStampCorners.Left,
        "right" => GeoStampCorners.Right, "none" => GeoStampCorners.None, "all" => GeoStampCorners.All,
        _ => null,
    };
}
