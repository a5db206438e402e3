using System.Text.Json.Nodes;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// One field shown on a card. <see cref="Key"/> is the token the card reads; <see cref="Label"/> is its caption.
/// Serialized as <c>{"k": …, "l": …}</c>.
/// </summary>
public sealed record GeoCardField(string Key, string Label = "");

/// <summary>
/// A card style: the fields a card shows, how it is laid out, the block and source it uses, a token mapping
/// and an optional background. Round-trips through a compact JSON object.
/// </summary>
public sealed record GeoCardStyle
{
    /// <summary>Identifier of the style.</summary>
    public required string Id { get; init; }

    /// <summary>Display name (defaults to <see cref="Id"/> when read from JSON).</summary>
    public required string Name { get; init; }

    /// <summary>How the card is laid out.</summary>
    public GeoCardLayout Layout { get; init; }

    /// <summary>Fields shown on the card; null = not serialized.</summary>
    public IReadOnlyList<GeoCardField>? Fields { get; init; }

    /// <summary>The block these cards render; empty = none.</summary>
    public string Block { get; init; } = string.Empty;

    /// <summary>Source cell; empty = none.</summary>
    public string Source { get; init; } = string.Empty;

    /// <summary>Token mapping (case-insensitive keys); empty = not serialized.</summary>
    public IReadOnlyDictionary<string, string> Map { get; init; } = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>Background fill; 0 = no background. Clamped to 0–255 when read from JSON.</summary>
    public int BackgroundColor { get; init; } = 0;

    /// <summary>Background transparency in percent; clamped to 0–90 when read from JSON.</summary>
    public int BackgroundTransparency { get; init; } = 80;

    /// <summary>Serializes to compact JSON (keys <c>id name layout</c> plus optionals).</summary>
    public JsonObject ToJson()
    {
        // The layout is written in lower case. FromJson parses it ignoring case and falls back to
        // Tag when it is missing or unknown.
        var o = new JsonObject
        {
            ["id"] = Id,
            ["name"] = Name,
            ["layout"] = Layout.ToString().ToLowerInvariant(),
        };
        // The background keys are written only when a colour is set. With colour 0 and
        // transparency 30, reading the JSON back gives transparency 80, and Same treats both
        // styles as equal.
        if (BackgroundColor > 0)
        {
            o["bgColor"] = BackgroundColor;
            o["bgTransp"] = BackgroundTransparency;
        }

        // A null list omits the key and reads back as null. An empty list writes [] and reads back
        // as an empty list, so the two stay distinct.
        if (Fields is not null)
        {
            // Entries with an empty key are still written, but FromJson drops them, so such a list
            // does not round-trip unchanged.
            o["fields"] = new JsonArray(Fields.Select(f => (JsonNode?)new JsonObject { ["k"] = f.Key, ["l"] = f.Label }).ToArray());
        }

        // An empty block is omitted, and FromJson reads a missing key back as empty, so the round
        // trip keeps the value.
        if (Block.Length > 0)
        {
            o["block"] = Block;
        }

        if (Source.Length > 0)
        {
            o["source"] = Source;
        }

        // An empty map is omitted, and FromJson rebuilds an empty case-insensitive dictionary in
        // its place.
        if (Map.Count > 0)
        {
            // Keys are written in the map's enumeration order. Same compares serialized strings,
            // so two maps with equal contents but different insertion order can compare unequal.
            o["map"] = new JsonObject(Map.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)kv.Value)));
        }

        return o;
    }

    /// <summary>
    /// Rehydrates a JSON object; returns null when it is not an object or has a blank id. Lenient: drops field
    /// entries without a key, defaults a missing/invalid layout, blank name to Id.
    /// </summary>
    public static GeoCardStyle? FromJson(JsonNode? node)
    {
        // A missing, null or empty id rejects the whole object, so every rehydrated style has a
        // non-empty Id.
        if (node is not JsonObject o || (string?)o["id"] is not { Length: > 0 } id)
        {
            return null;
        }

        return new GeoCardStyle
        {
            Id = id,
            Name = (string?)o["name"] is { Length: > 0 } name ? name : id,
            Layout = Enum.TryParse<GeoCardLayout>((string?)o["layout"], ignoreCase: true, out var layout) ? layout : GeoCardLayout.Tarja,
            Fields = o["fields"] is JsonArray fa
                ? [.. fa.OfType<JsonObject>()
                    .Where(f => (string?)f["k"] is { Length: > 0 })
                    .Select(f => new GeoCardField((string?)f["k"] ?? string.Empty, (string?)f["l"] ?? string.Empty))]
                : null,
            Block = (string?)o["block"] ?? string.Empty,
            Source = (string?)o["source"] ?? string.Empty,
            Map = o["map"] is JsonObject mo
                ? mo.Where(kv => kv.Value is JsonValue).ToDictionary(kv => kv.Key, kv => (string?)kv.Value ?? string.Empty, System.StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase),
            BackgroundColor = o["bgColor"] is JsonValue bc && bc.TryGetValue<int>(out var bcv) ? System.Math.Clamp(bcv, 0, 255) : 0,
            BackgroundTransparency = o["bgTransp"] is JsonValue bt && bt.TryGetValue<int>(out var btv) ? System.Math.Clamp(btv, 0, 90) : 80,
        };
    }

    /// <summary>Compares the serialized JSON of both styles.</summary>
    public bool Same(GeoCardStyle other) => other is not null && ToJson().ToJsonString() == other.ToJson().ToJsonString();
}
