/*
 * Wraps a tool call's JSON argument object and turns named entries into numbers, flags, text,
 * points, windows, colours and drawing entities. Any missing or malformed value becomes a
 * ToolArgumentException whose message names the argument. Most typed getters go through Required,
 * which treats an absent key and a JSON null alike. Every numeric read, including point
 * coordinates and Int, passes through Coerce, so one number rule holds throughout. Optional
 * variants check Has first and return null or the fallback. Entities chains Strings, Expand and
 * ParseHandle to resolve handle lists against the document's current space.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using JalteTia.Core.Colors;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;

namespace JalteTia.Assistant.Mcp;

/// <summary>
/// Typed, validating accessor over a tool's JSON arguments. Missing/ill-typed values become structured
/// tool errors (<see cref="ToolArgumentException"/>) instead of leaking serializer exceptions.
/// </summary>
public sealed partial class ToolArgs
{
    /// <summary>
    /// A null argument object becomes an empty one, so every lookup reports "missing" instead of
    /// hitting a null reference.
    /// </summary>
    public ToolArgs(JsonObject? args) => Raw = args ?? new JsonObject();

    public JsonObject Raw { get; }

    /// <summary>
    /// A key explicitly set to JSON null counts as absent, so the optional getters fall back in
    /// that case too.
    /// </summary>
    public bool Has(string name) => Raw[name] is not null;

    public JsonNode Required(string name)
        => Raw[name] ?? throw new ToolArgumentException($"Missing required argument '{name}'.");

    public double Double(string name)
        => Coerce(Required(name), name);

    /// <summary>
    /// The fallback is used only when the value is absent; a present but non-numeric value still
    /// throws.
    /// </summary>
    public double Double(string name, double fallback)
        => Has(name) ? Double(name) : fallback;

    public double? OptionalDouble(string name) => Has(name) ? (double?)Double(name) : null;

    public int Int(string name, int fallback)
    {
        if (!Has(name)) return fallback;
        double value = Double(name);
        if (value is < int.MinValue or > int.MaxValue)
            throw new ToolArgumentException($"Argument '{name}' is outside the integer range.");
        // The cast truncates toward zero, so 2.7 becomes 2 and -2.7 becomes -2; the range check
        // above keeps the cast from overflowing.
        return (int)value;
    }

    public bool Bool(string name, bool fallback = false)
    {
        JsonNode? node = Raw[name];
        if (node is null) return fallback;
        // Only a real JSON boolean is accepted, so the text "true" or the number 1 throws rather
        // than being read as a flag.
        if (node is JsonValue value && value.TryGetValue<bool>(out bool flag)) return flag;
        throw new ToolArgumentException($"Argument '{name}' must be true or false.");
    }

    public string String(string name)
    {
        // Numbers are not turned into text, so 42 given where text is expected throws.
        string? value = Required(name) is JsonValue json && json.TryGetValue<string>(out string? text)
            ? text
            : throw new ToolArgumentException($"Argument '{name}' must be text.");
        return value!;
    }

    public string? OptionalString(string name) => Has(name) ? String(name) : null;

    /// <summary>A point as either [x, y] / [x, y, z] or { "x", "y", "z" }.</summary>
    public Vector3d Point(string name) => ParsePoint(Required(name), name);

    public Vector3d? OptionalPoint(string name) => Has(name) ? Point(name) : null;

    public List<Vector3d> Points(string name, int min)
    {
        JsonArray? array = Required(name) as JsonArray
            ?? throw new ToolArgumentException($"Argument '{name}' must be an array of points.");
        // Element errors carry an indexed path such as "points[2]". A null element fails here
        // before ParsePoint runs.
        List<Vector3d> points = array.Select((node, index)
            => ParsePoint(node ?? throw new ToolArgumentException(
                $"Argument '{name}'[{index}] is empty."), $"{name}[{index}]")).ToList();
        // The minimum count is checked only after every element has parsed, so a malformed point
        // is reported before a too-short list.
        if (points.Count < min) throw new ToolArgumentException($"Argument '{name}' needs at least {min} point(s).");
        return points;
    }

    public List<string> Strings(string name)
    {
        JsonArray array = Required(name) as JsonArray
            ?? throw new ToolArgumentException($"Argument '{name}' must be an array of texts.");
        return array.Select((node, index) => node as JsonValue is { } value && value.TryGetValue<string>(out string? text)
            ? text
            : throw new ToolArgumentException($"Argument '{name}'[{index}] must be text.")).ToList();
    }

    /// <summary>An axis-aligned window given by two corners: { "corner1": [x,y], "corner2": [x,y] }.</summary>
    public BoundingBox3d? OptionalWindow(string name)
    {
        if (!Has(name)) return null;
        if (Required(name) is not JsonObject window)
            throw new ToolArgumentException($"Argument '{name}' must be an object with two corners.");
        Vector3d first = ParsePoint(window["corner1"] ?? throw new ToolArgumentException($"'{name}' is missing corner1."), name + ".corner1");
        Vector3d second = ParsePoint(window["corner2"] ?? throw new ToolArgumentException($"'{name}' is missing corner2."), name + ".corner2");
        // The two corners may be given in either order, because the box is built from both points.
        // A corner given as [x, y] gets z = 0.
        return BoundingBox3d.FromPoints([first, second]);
    }

    /// <summary>Degrees (the assistant's unit) to radians.</summary>
    public double AngleRadians(string name, double fallbackDegrees = 0)
        => Double(name, fallbackDegrees) * Math.PI / 180.0;

    private static double Coerce(JsonNode node, string name)
    {
        if (node is JsonValue value)
        {
            // The double read comes first, and non-finite results are rejected. String input is
            // parsed with the invariant culture, so "1.5" is accepted and "1,5" is not.
            if (value.TryGetValue<double>(out double number) && double.IsFinite(number)) return number;
            if (value.TryGetValue<long>(out long integer)) return integer;
            if (value.TryGetValue<int>(out int small)) return small;
            if (value.TryGetValue<decimal>(out decimal dec)) return (double)dec;
            if (value.TryGetValue<string>(out string? text)
                && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)
                && double.IsFinite(number)) return number;
        }
        throw new ToolArgumentException($"Argument '{name}' must be a number.");
    }

    private static Vector3d ParsePoint(JsonNode node, string name)
    {
        switch (node)
        {
            // A null element inside the array reaches Coerce as a non-JsonValue and is reported as
            // "must be a number" under the point's name.
            case JsonArray array when array.Count is 2 or 3:
                return new Vector3d(Coerce(array[0]!, name), Coerce(array[1]!, name), array.Count == 3 ? Coerce(array[2]!, name) : 0);
            case JsonObject obj when obj["x"] is not null && obj["y"] is not null:
                // x and y are required and z defaults to 0; a bad component is reported under the
                // whole point's name, not the component key.
                return new Vector3d(Coerce(obj["x"]!, name), Coerce(obj["y"]!, name), obj["z"] is null ? 0 : Coerce(obj["z"]!, name));
            default:
                throw new ToolArgumentException($"Argument '{name}' must be a point: [x, y] / [x, y, z] or {{\"x\":…, \"y\":…, \"z\":…}}.");
        }
    }

    /// <summary>
    /// A CAD colour: a name (<c>red</c>, <c>ByLayer</c>, …), an ACI number 1…255, or <c>r,g,b</c>.
    /// </summary>
    public static CadColor ParseColor(string text)
    {
        // ByLayer and ByBlock keywords are matched case-insensitively and after trimming, before
        // colour names or numbers are tried.
        switch (text.Trim().ToLowerInvariant())
        {
            case "bylayer": case "by layer": case "layer":
                return CadColor.ByLayer;
            case "byblock": case "by block": case "block":
                return CadColor.ByBlock;
        }

        // 0 marks "not a colour name", because named colours map only to 1…8.
        int index = text.Trim().ToLowerInvariant() switch
        {
            "red" => 1, "yellow" => 2, "green" => 3, "cyan" => 4, "blue" => 5, "magenta" => 6, "white" => 7, "gray" or "grey" => 8, _ => 0,
        };
        if (index > 0) return CadColor.FromIndex(index);
        // Numbers outside 1…255, such as "0" or "256", fall through to the r,g,b check and then to
        // the error.
        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int aci) && aci is >= 1 and <= 255)
            return CadColor.FromIndex(aci);

        string[] parts = text.Split(',');
        // Each of the three parts must fit a byte, so "255, 128,0" is accepted and "256,0,0" is
        // not.
        if (parts.Length == 3 && parts.All(part => byte.TryParse(part.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out _)))
            return CadColor.FromRgb(byte.Parse(parts[0].Trim(), CultureInfo.InvariantCulture),
                byte.Parse(parts[1].Trim(), CultureInfo.InvariantCulture), byte.Parse(parts[2].Trim(), CultureInfo.InvariantCulture));

        throw new ToolArgumentException($"Colour '{text}' is not a name (red, blue, …, ByLayer), a number 1…255, or r,g,b.");
    }

    /// <summary>An entity handle: hex without the <c>0x</c> prefix (e.g. <c>2A</c>).</summary>
    public static ulong ParseHandle(string text)
    {
        // Hex digits are accepted in either case ("2a" or "2A"), but a "0x" prefix fails to parse,
        // and zero is rejected as a handle.
        if (!ulong.TryParse(text.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong handle) || handle == 0)
            throw new ToolArgumentException($"'{text}' is not a valid handle — use the hex value from find_entities (e.g. '2A').");
        return handle;
    }

    /// <summary>
    /// The entities named by a list of hex handles or <c>first..last</c> spans.
    /// <paramref name="max"/> caps the expanded total.
    /// </summary>
    public List<Entity> Entities(JalteTia.Core.Model.Document document, string name, int max)
    {
        List<string> handles = Strings(name);
        if (handles.Count == 0) throw new ToolArgumentException($"Argument '{name}' names no entities.");
        Dictionary<ulong, Entity> byHandle = document.CurrentSpace.Entities.ToDictionary(entity => entity.Handle);
        // Spans are expanded before the max check, so "1..FFFF" counts every existing handle in
        // that range, not one item.
        handles = handles.SelectMany(text => Expand(text, byHandle.Keys)).ToList();
        if (handles.Count > max) throw new ToolArgumentException($"{handles.Count} entities — split this into batches of at most {max}.");

        var entities = new List<Entity>();
        var unknown = new List<string>();
        foreach (string handle in handles)
            if (byHandle.TryGetValue(ParseHandle(handle), out Entity? entity)) entities.Add(entity); else unknown.Add(handle);
        if (unknown.Count > 0)
            throw new ToolArgumentException($"No entity with handle {string.Join(", ", unknown.Take(20))} in the current drawing — check find_entities.");
        return entities;
    }

    /// <summary>A <c>first..last</c> span, endpoints inclusive, members in handle order.</summary>
    private static IEnumerable<string> Expand(string text, IEnumerable<ulong> order)
    {
        // The split is at the first "..". Text without one passes through unchanged, to be checked
        // later by ParseHandle.
        int dots = text.IndexOf("..", StringComparison.Ordinal);
        if (dots < 0) return [text];
        ulong first = ParseHandle(text[..dots]), last = ParseHandle(text[(dots + 2)..]);
        if (last < first) (first, last) = (last, first);
        // Ends are swapped when reversed, so "2F..2A" equals "2A..2F". With entities 2A, 2C and
        // 30, that span gives "2A" and "2C", formatted as unpadded uppercase hex that ParseHandle
        // reads back.
        return order.Where(handle => handle >= first && handle <= last).Order().Select(handle => handle.ToString("X", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Serializes the raw arguments with the assistant's shared JSON options, which is useful in
    /// logs and error text.
    /// </summary>
    public override string ToString() => Raw.ToJsonString(AssistantJson.Options);
}

/// <summary>A user-correctable argument problem; shown to the model as a structured tool error.</summary>
public sealed class ToolArgumentException : Exception
{
    public ToolArgumentException(string message) : base(message) { }
}
