/*
 * Converts box style values to and from short lowercase keys, and models a stamp fill (none,
 * solid, hatch or zebra) that is read from a space-separated text form or from JSON and written
 * back to both. GeoStampFill.Parse reads the kind word and replaces a "#rrggbb" colour token with
 * the nearest palette index. It then reads the remaining numbers by position, with defaults.
 * Normalize clamps every field, and FromJson runs Parse on the "kind" text before letting the
 * other JSON fields override it. The invariant-culture helpers in GeoStampBoxStyles make number
 * parsing and formatting independent of the machine's locale.
 */
using System.Linq;
using System.Text.Json.Nodes;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;

namespace JalteTia.Assistant.Engineering;

public static class GeoStampBoxStyles
{
    /// <summary>
    /// Grid and any unlisted value fall to "grid", so Parse(Key(s)) gives back s for each of the
    /// seven named styles.
    /// </summary>
    public static string Key(GeoStampBoxStyle style) => style switch
    {
        GeoStampBoxStyle.Rounded => "rounded",
        GeoStampBoxStyle.TitleBar => "titlebar",
        GeoStampBoxStyle.Rule => "rule",
        GeoStampBoxStyle.Stacked => "stacked",
        GeoStampBoxStyle.List => "list",
        GeoStampBoxStyle.Highlight => "highlight",
        _ => "grid",
    };

    /// <summary>
    /// Null becomes empty, and the text is trimmed and lowercased, so " TitleBar " gives TitleBar;
    /// unknown text returns null instead of a default, leaving the fallback to the caller.
    /// </summary>
    public static GeoStampBoxStyle? Parse(string? text) => (text ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "grid" => GeoStampBoxStyle.Grid,
        "rounded" => GeoStampBoxStyle.Rounded,
        "titlebar" => GeoStampBoxStyle.TitleBar,
        "rule" => GeoStampBoxStyle.Rule,
        "stacked" => GeoStampBoxStyle.Stacked,
        "list" => GeoStampBoxStyle.List,
        "highlight" => GeoStampBoxStyle.Highlight,
        _ => null,
    };

    public static string Label(GeoStampBoxStyle style) => style switch
    {
        GeoStampBoxStyle.Rounded => "ÕîùµáçÚóÿ┬Àσìòµá╣ÚùÑ",
        GeoStampBoxStyle.TitleBar => "õ╣úÕñúÕôüµáÅ",
        GeoStampBoxStyle.Rule => "µáçÕñ┤Þ«╛ΦºÆ",
        GeoStampBoxStyle.Stacked => "σÅîÚçìÕñ┤",
        GeoStampBoxStyle.List => "ΦííÕêùÕíºÕ«×õ┐¥",
        GeoStampBoxStyle.Highlight => "Þºäµá╝Úçìþé╣",
        _ => "Õ«ïι▓╣Úùùσ║ôσ¢¡Θù¿",
    };

    /// <summary>
    /// True only for Rule, Stacked, List and Highlight; Grid, Rounded and TitleBar give false.
    /// </summary>
    public static bool Open(GeoStampBoxStyle style) => style is
        GeoStampBoxStyle.Rule or GeoStampBoxStyle.Stacked or GeoStampBoxStyle.List or GeoStampBoxStyle.Highlight;

    internal static double ParseInvariantDouble(string text, string name)
    {
        // Commas become dots before the invariant parse, so "1,5" reads as 1.5, but "1,000" reads
        // as 1. A failed parse throws FormatException naming the field; GeoStampFill.FromJson
        // catches it.
        if (!double.TryParse(text.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double value))
        {
            throw new System.FormatException($"'{name}' ΞçêÛ╝┐Θú╝{text}ú╝îÙú╝Ú╣╣Úøƒú╝ÎΓ╣üµáêπé╔Ú╗▒Φ╗ùÖ¢Çú╝ì");
        }

        return value;
    }

    /// <summary>
    /// "0.##" keeps at most two decimals and drops trailing zeros: 45.0 gives "45", 1.2 gives "1.2"
    /// and 1.234 gives "1.23".
    /// </summary>
    internal static string FormatInvariant(double value) => value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Null, object and array nodes give null. An integer is read first, then a double rounded with
    /// Math.Round (2.6 gives 3, 2.5 gives 2). A value readable as neither also gives null.
    /// </summary>
    internal static int? ReadOptionalInt(JsonNode? node)
    {
        if (node is not JsonValue jsonValue)
        {
            return null;
        }
        if (jsonValue.TryGetValue<int>(out int value))
        {
            return value;
        }

        if (!jsonValue.TryGetValue<double>(out double raw))
        {
            return null;
        }

        return (int)System.Math.Round(raw);
    }

}

/// <summary>
/// Defaults are colour index 8, transparency 80, angle 45 and spacing 1.2; Rgb stays null unless a
/// hex colour was supplied.
/// </summary>
public sealed record GeoStampFill(GeoStampFillKind Kind, int Color = 8, int Transparency = 80, double Angle = 45.0, double Spacing = 1.2, string? Rgb = null)
{
    /// <summary>
    /// Angle and spacing are written only for Hatch, in the positions Parse reads them from:
    /// Hatch(color 8, transparency 80) gives "hatch 45 1.2 8 80". When Rgb is set, the hex string
    /// is written in place of the index.
    /// </summary>
    public string Text => Kind switch
    {
        GeoStampFillKind.Solid => $"solid {ColorText} {Transparency}",
        GeoStampFillKind.Hatch => $"hatch {GeoStampBoxStyles.FormatInvariant(Angle)} {GeoStampBoxStyles.FormatInvariant(Spacing)} {ColorText} {Transparency}",
        GeoStampFillKind.Zebra => $"zebra {ColorText} {Transparency}",
        _ => "none",
    };

    private string ColorText => Rgb ?? Color.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// "#ff8000" gives (255, 128, 0); any Rgb that isn't seven characters long or has no valid hex
    /// after the first character gives null.
    /// </summary>
    public (byte R, byte G, byte B)? TrueColor => Rgb is { Length: 7 } hex
        && int.TryParse(hex.AsSpan(1), System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture, out int rgb)
        ? ((byte)(rgb >> 16), (byte)((rgb >> 8) & 255), (byte)(rgb & 255))
        : null;

    /// <summary>
    /// Accepts only '#' followed by six hex digits after trimming, returned lowercased ("#FF8000"
    /// gives "#ff8000"); anything else gives null.
    /// </summary>
    public static string? ParseRgb(string? text)
    {
        string? value = text?.Trim();
        if (value is null || value.Length != 7 || value[0] != '#'
            || !int.TryParse(value.AsSpan(1), System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out _))
        {
            return null;
        }

        return value.ToLowerInvariant();
    }

    /// <summary>
    /// Expects a string already checked by ParseRgb, since int.Parse throws on bad hex. Picks the
    /// palette index from 1 to 255 with the smallest squared RGB distance; the strict comparison
    /// means a tie keeps the lower index.
    /// </summary>
    public static int Nearest(string rgb)
    {
        int rgb2 = int.Parse(rgb.AsSpan(1), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
        int num = rgb2 >> 16;
        int num2 = (rgb2 >> 8) & 0xFF;
        int num3 = rgb2 & 0xFF;
        int result = 7;
        int num4 = int.MaxValue;
        for (int i = 1; i <= 255; i++)
        {
            RgbColor rgb3 = AciPalette.ToRgb(i);
            int num5 = (rgb3.R - num) * (rgb3.R - num) + (rgb3.G - num2) * (rgb3.G - num2) + (rgb3.B - num3) * (rgb3.B - num3);
            if (num5 < num4)
            {
                result = i;
                num4 = num5;
            }
        }

        return result;
    }

    public static GeoStampFill Parse(string text)
    {
        // Empty or blank text leaves no first token, so text2 is null and falls through to the
        // FormatException.
        string[] parts = text.Trim().Split(' ', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
        string? text2 = parts.FirstOrDefault()?.ToLowerInvariant();
        GeoStampFillKind geoStampFillKind;
        if ((text2 == "none") || (text2 == "-"))
        {
            geoStampFillKind = GeoStampFillKind.None;
        }
        else if ((text2 == "solid") || (text2 == "s"))
        {
            geoStampFillKind = GeoStampFillKind.Solid;
        }
        else if (text2 == "hatch")
        {
            geoStampFillKind = GeoStampFillKind.Hatch;
        }
        else
        {
            if (!(text2 == "zebra"))
            {
                throw new System.FormatException("öáÕƒƒτ£▒∙δöþøáÒùáýçâπëÇ " + text.Trim() + "ú╝îÞñºÕÉëΔï╝Ú┴╗Ú¢┴ÓÅƒÓûƒ╣ΞçÜ「F¡░óÔíóÖΛÎφ▒ë▒Ûú╝î╧≥╗ÜΔóùϡ┐уÕÙÔÅ╝Ú¢┴úÿÔ╝╣Ûπéæú╝ÎΣ╣úϡ┐ºσíòú╝ì");
            }

            geoStampFillKind = GeoStampFillKind.Zebra;
        }

        GeoStampFillKind kind = geoStampFillKind;
        // The colour token sits at position 3 for hatch ("hatch angle spacing color transparency")
        // and at position 1 for the other kinds.
        int num = (kind == GeoStampFillKind.Hatch) ? 3 : 1;
        string? text3 = (parts.Length > num) ? ParseRgb(parts[num]) : null;
        if (text3 != null)
        {
            // The hex token is swapped for its palette index so ReadNumber can parse it, while
            // text3 keeps the hex for the Rgb field.
            parts[num] = Nearest(text3).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        if (kind != GeoStampFillKind.Hatch)
        {
            // Solid, zebra and none default to transparency 80 and hatch to 60. For example,
            // "zebra 3 200" gives colour 3, with transparency clamped to 90 by Normalize.
            return Normalize(new GeoStampFill(kind, (int)ReadNumber(1, 8.0, ref parts), (int)ReadNumber(2, 80.0, ref parts), 45.0, 1.2, text3));
        }

        return Normalize(new GeoStampFill(kind, (int)ReadNumber(3, 8.0, ref parts), (int)ReadNumber(4, 60.0, ref parts), ReadNumber(1, 45.0, ref parts), ReadNumber(2, 1.2, ref parts), text3));
    }

    /// <summary>
    /// Colour is clamped to 1–255, transparency to 0–90, angle to ±180 and spacing to 0.3–20; Rgb
    /// is checked again, so an invalid value from JSON becomes null.
    /// </summary>
    private static GeoStampFill Normalize(GeoStampFill fill)
    {
        return fill with
        {
            Color = System.Math.Clamp(fill.Color, 1, 255),
            Transparency = System.Math.Clamp(fill.Transparency, 0, 90),
            Angle = System.Math.Clamp(fill.Angle, -180.0, 180.0),
            Spacing = System.Math.Clamp(fill.Spacing, 0.3, 20.0),
            Rgb = ParseRgb(fill.Rgb)
        };
    }

    /// <summary>
    /// Angle and spacing are written as JSON null for every kind except hatch, and "rgb" is null
    /// when no hex colour is set.
    /// </summary>
    public JsonObject ToJson()
    {
        JsonObject jsonObject = new JsonObject();
        jsonObject["kind"] = Kind switch
        {
            GeoStampFillKind.Solid => "solid",
            GeoStampFillKind.Hatch => "hatch",
            GeoStampFillKind.Zebra => "zebra",
            _ => "none",
        };
        jsonObject["color"] = Color;
        jsonObject["rgb"] = Rgb;
        jsonObject["transparency"] = Transparency;
        jsonObject["angle"] = ((Kind == GeoStampFillKind.Hatch) ? ((JsonNode)Angle) : null);
        jsonObject["spacing"] = ((Kind == GeoStampFillKind.Hatch) ? ((JsonNode)Spacing) : null);
        return jsonObject;
    }

    /// <summary>
    /// Returns null unless "kind" is a non-empty string. Missing numeric fields keep the values
    /// Parse produced, but Rgb is always taken from the JSON, so a missing "rgb" clears any hex
    /// given inside "kind". A FormatException from Parse also yields null.
    /// </summary>
    public static GeoStampFill? FromJson(JsonNode? node)
    {
        if (node is not JsonObject jsonObject || !((string?)((JsonNode)jsonObject)["kind"] is string text) || text.Length == 0)
        {
            return null;
        }

        try
        {
            GeoStampFill geoStampFill = Parse(text);
            return Normalize(geoStampFill with
            {
                Color = GeoStampBoxStyles.ReadOptionalInt(((JsonNode)jsonObject)["color"]) ?? geoStampFill.Color,
                Transparency = GeoStampBoxStyles.ReadOptionalInt(((JsonNode)jsonObject)["transparency"]) ?? geoStampFill.Transparency,
                Angle = (double?)((JsonNode)jsonObject)["angle"] ?? geoStampFill.Angle,
                Spacing = (double?)((JsonNode)jsonObject)["spacing"] ?? geoStampFill.Spacing,
                Rgb = (string?)((JsonNode)jsonObject)["rgb"]
            });
        }
        catch (System.FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads a field by position: a missing token gives the fallback, while a present but
    /// non-numeric token throws FormatException through ParseInvariantDouble.
    /// </summary>
    private static double ReadNumber(int index, double fallback, ref string[] parts)
    {
        if (parts.Length <= index)
        {
            return fallback;
        }

        return GeoStampBoxStyles.ParseInvariantDouble(parts[index], "ϡἍπ░╗μòÿ");
    }
}
