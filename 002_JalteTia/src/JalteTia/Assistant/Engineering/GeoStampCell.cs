/*
 * Holds one weighted field of a stamp row and persists it as a JSON object that omits default
 * values. FromJson restores those defaults and clamps numbers, so both ToJson output and
 * hand-edited JSON load into the same ranges.
 */
namespace JalteTia.Assistant.Engineering;

/// <summary>One field in a stamp row: its weight is its share of the row's size.</summary>
public sealed record GeoStampCell(
    string Field, double Weight = 1, string? Caption = null, string? Text = null,
    double TextHeight = 0, GeoStampBoxStyle? Style = null, int Span = 1, GeoStampFill? Fill = null)
{
    /// <summary>Persisted as `{"field":"title-block.title","weight":1.2,"caption":"TITLE","text":"…","style":"left","span":2}`;
    /// defaults aren't stored.</summary>
    public System.Text.Json.Nodes.JsonObject ToJson() => new()
    {
        ["field"] = Field,
        ["weight"] = Weight == 1.0 ? null : (System.Text.Json.Nodes.JsonNode?)Weight,
        ["caption"] = Caption,
        ["text"] = Text,
        ["textHeight"] = TextHeight > 0 ? TextHeight : null,
        ["style"] = Style is { } s ? GeoStampBoxStyles.Key(s) : null,
        ["span"] = Span > 1 ? Span : null,
        ["fill"] = Fill?.ToJson(),
    };

    public static GeoStampCell? FromJson(System.Text.Json.Nodes.JsonNode? node)
    {
        // A missing, non-string or empty field name rejects the whole cell.
        if (node is not System.Text.Json.Nodes.JsonObject o || (string?)o["field"] is not { Length: > 0 } field) return null;
        // Weight is clamped to 0.1–20 (default 1), text height to 0–20 and span to 1–20, so weight
        // 50 loads as 20; style and fill parsing is delegated.
        return new GeoStampCell(
            field, Math.Clamp((double?)o["weight"] ?? 1, 0.1, 20),
            (string?)o["caption"],
            (string?)o["text"],
            Math.Clamp((double?)o["textHeight"] ?? 0, 0, 20),
            GeoStampBoxStyles.Parse((string?)o["style"]),
            Math.Clamp(GeoStampBoxStyles.ReadOptionalInt(o["span"]) ?? 1, 1, 20),
            GeoStampFill.FromJson(o["fill"]));
    }
}
