/*
 * Writes a geo text style to a JSON object keyed by its style key and reads one back, filling
 * absent fields from that kind's factory spec and clamping the sizes.
 */
using JalteTia.Assistant.Mcp;
using System.Text.Json.Nodes;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// Immutable description of a geotechnical annotation look: a <see cref="GeoTextKind"/> picks the
/// built-in style, while font, height/width/bold/italic/colour override it. This is the serializable
/// form of a geo text.
/// </summary>
public sealed record GeoTextSpec(GeoTextKind Kind, string Font, double HeightMm, double WidthFactor,
    bool Bold = false, bool Italic = false, string Color = "")
{
    public string StyleName => GeoTextStyles.NameOf(Kind);

    /// <summary>
    /// False flags and an empty colour are written as null, and sizes are rounded to three
    /// decimals, so 2.54321 mm is stored as 2.543.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        [ToolArgs.StyleKey] = GeoTextStyles.KeyOf(Kind),
        ["font"] = Font,
        ["height_mm"] = Math.Round(HeightMm, 3),
        ["width_factor"] = Math.Round(WidthFactor, 3),
        ["bold"] = Bold ? true : null,
        ["italic"] = Italic ? true : null,
        ["color"] = Color.Length > 0 ? Color : null,
    };

    public static GeoTextSpec? FromJson(JsonNode? node)
    {
        // A non-object node, or a style key that maps to no kind, yields null.
        if (node is not JsonObject o ||
            GeoTextStyles.KindOf((string?)o[ToolArgs.StyleKey]) is not { } kind)
            return null;
        // Bold and italic count only when the stored value is true.
        var factory = GeoTextStyles.FactoryOf(kind);
        return new GeoTextSpec(
            kind,
            (string?)o["font"] ?? factory.Font,
            Clamp((double?)o["height_mm"] ?? factory.HeightMm, 0.5, 20),
            Clamp((double?)o["width_factor"] ?? factory.WidthFactor, 0.3, 3),
            (bool?)o["bold"] == true,
            (bool?)o["italic"] == true,
            (string?)o["color"] ?? string.Empty);
    }

    /// <summary>
    /// Values outside the range are pinned to its bounds, and non-finite values fall to the lower
    /// bound, so a height of 25 becomes 20 and NaN becomes 0.5.
    /// </summary>
    private static double Clamp(double v, double lo, double hi) =>
        double.IsFinite(v) ? Math.Clamp(v, lo, hi) : lo;
}
