/*
 * Represents one accent line of a stamp box and converts it between a compact text command, `side
 * [thickness] [color]`, and a JSON object. Parse and ParseList read entered text, while Text and
 * ListText write the same form back, so a list can round-trip through `;`-joined clauses. ToJson
 * stores the side as the short key Parse accepts, and FromJson reuses Parse for the side before
 * taking thickness and color from the JSON, clamped to the same ranges.
 */
namespace JalteTia.Assistant.Engineering;

/// <summary>An accent line along one side of a stamp box: side, thickness and color.</summary>
public sealed record GeoStampAccent(GeoStampSide Side, double Thickness = 0.5, int Color = 250)
{
    /// <summary>Command form: `side [thickness] [color]`.</summary>
    public string Text => $"{SideKey(Side)} {GeoStampBoxStyles.FormatInvariant(Thickness)} {Color}";

    /// <summary>
    /// Keys match what Parse accepts; any side other than Bottom or Left is written as "t".
    /// </summary>
    private static string SideKey(GeoStampSide side) => side switch { GeoStampSide.Bottom => "f", GeoStampSide.Left => "left", _ => "t" };

    /// <summary>Parses a command form: `side [thickness] [color]`.</summary>
    public static GeoStampAccent Parse(string text)
    {
        // Removing empty entries collapses repeated spaces, so "f   1.0" still yields two tokens.
        var parts = text.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Empty input leaves no first token, so the null case falls to the default arm and throws,
        // as does any unknown word; matching ignores case.
        var side = (parts.FirstOrDefault()?.ToLowerInvariant()) switch { "t" or "top" => GeoStampSide.Top, "f" or "bottom" => GeoStampSide.Bottom, "left" => GeoStampSide.Left,
            _ => throw new FormatException($"Unknown side '{text.Trim()}' — choose Top | Bottom | Left.") };
        var thickness = parts.Length > 1 ? GeoStampBoxStyles.ParseInvariantDouble(parts[1], "thickness") : 0.5;
        // Color is read as a number and truncated, so "13.9" becomes 13.
        var color = parts.Length > 2 ? (int)GeoStampBoxStyles.ParseInvariantDouble(parts[2], "thickness") : 250;
        // Out-of-range values are clamped, not rejected: "t 50 0" gives thickness 10 and color 1.
        return new GeoStampAccent(side, Math.Clamp(thickness, 0.05, 10), Math.Clamp(color, 1, 255));
    }

    /// <summary>Parses `;`-separated accent clauses, e.g. `t 0.5 250; f 1.0 13`.</summary>
    public static List<GeoStampAccent> ParseList(string text) =>
        (text ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(Parse).ToList();

    /// <summary>
    /// Null gives an empty string; the "; " separator is what ParseList splits on.
    /// </summary>
    public static string ListText(IEnumerable<GeoStampAccent> accents) => string.Join("; ", (accents ?? Array.Empty<GeoStampAccent>()).Select(a => a.Text));

    public System.Text.Json.Nodes.JsonObject ToJson() => new() { ["side"] = SideKey(Side), ["thickness"] = Thickness, ["color"] = Color };

    /// <summary>A persisted accent entry; malformed or unknown side → null.</summary>
    public static GeoStampAccent? FromJson(System.Text.Json.Nodes.JsonNode? node)
    {
        if (node is not System.Text.Json.Nodes.JsonObject o || (string?)o["side"] is not { Length: > 0 } side) return null;
        // Extra tokens stored in the side string are parsed too, but JSON thickness and color,
        // when present, override them.
        try { var acc = Parse(side); return acc with { Thickness = Math.Clamp((double?)o["thickness"] ?? acc.Thickness, 0.05, 10), Color = Math.Clamp(GeoStampBoxStyles.ReadOptionalInt(o["color"]) ?? acc.Color, 1, 255) }; }
        catch (FormatException) { return null; }
    }

    /// <summary>A persisted accent list; malformed entries are skipped.</summary>
    public static List<GeoStampAccent> ListFromJson(System.Text.Json.Nodes.JsonNode? node) =>
        node is not System.Text.Json.Nodes.JsonArray arr ? [] : arr.Select(FromJson).OfType<GeoStampAccent>().ToList();
}
