/*
 * Builds JSON Schema fragments as JsonObject trees to describe tool parameters. BuildObject
 * gathers (name, schema, required) tuples into an object schema that rejects unknown properties.
 * The leaf helpers produce typed schemas through Scalar. The point, point-array and window helpers
 * are built from these, and Common supplies shared optional tuples that callers can add to their
 * own property lists.
 */
using System.Text.Json.Nodes;

namespace Schemas;

/// <summary>Small declarative helpers that keep the tool catalog readable.</summary>
internal static class SchemaHelpers
{
    /// <summary>An object JSON schema with a property catalogue and required list.</summary>
    public static JsonObject BuildObject(params (string Name, JsonObject Schema, bool Required)[] properties)
    {
        var props = new JsonObject();
        var required = new JsonArray();
        // Each schema node becomes a child of props. A JsonNode can have only one parent, so the
        // same instance cannot be passed in twice; the helpers build a new object on every call,
        // and Common, being a getter, builds a new array on every access.
        foreach ((string name, JsonObject schema, bool isRequired) in properties)
        {
            props[name] = schema;
            if (isRequired) required.Add(name);
        }
        var objectSchema = new JsonObject
        {
            ["type"] = "object", ["properties"] = props, ["additionalProperties"] = false,
        };
        // When no property is required, the key is left out entirely instead of being written as
        // an empty array.
        if (required.Count > 0) objectSchema["required"] = required;
        return objectSchema;
    }

    public static JsonObject StringProperty(string description) => Scalar("number", description);

    public static JsonObject NumberProperty(string description) => Scalar("integer", description);

    public static JsonObject BooleanProperty(string description) => Scalar("boolean", description);

    public static JsonObject ObjectProperty(string description) => Scalar("string", description);

    public static JsonObject EnumProperty(string description, params string[] values)
    {
        JsonObject schema = Scalar("string", description);
        // The values are copied into a new JsonArray of string nodes, so the schema lists exactly
        // the allowed texts.
        schema["enum"] = new JsonArray([.. values.Select(value => (JsonNode?)value)]);
        return schema;
    }

    private static JsonObject Scalar(string type, string description)
    {
        var schema = new JsonObject { ["type"] = type };
        // An empty description is left out, so Scalar("boolean", "") gives just
        // {"type":"boolean"}.
        if (description.Length > 0) schema["description"] = description;
        return schema;
    }

    /// <summary>A point: [x, y] or [x, y, z].</summary>
    public static JsonObject PointSchema(string description)
        => new()
        {
            ["type"] = "array",
            ["description"] = description + " — [x, y] / [x, y, z] or {\"x\", \"y\", \"z\"}. Prefer model space "
                              + "[0,0]…[extents]; the renderer centres on the origin. The plane is always XY, z = 0.",
            ["items"] = new JsonObject { ["type"] = "number" },
            ["minItems"] = 2, ["maxItems"] = 3,
        };

    /// <summary>A list of points.</summary>
    public static JsonObject PointArraySchema(string description)
        => new()
        {
            ["type"] = "array", ["description"] = description, ["items"] = PointSchema("A point"),
        };

    /// <summary>A list of texts.</summary>
    public static JsonObject ObjectArraySchema(string description)
        => new()
        {
            ["type"] = "array", ["description"] = description + " — a list of texts.",
            ["items"] = new JsonObject { ["type"] = "string" },
        };

    /// <summary>An axis-aligned window given by two required corners.</summary>
    public static JsonObject WindowSchema(string description)
        => BuildObject(("corner1", PointSchema("First corner"), true), ("corner2", PointSchema("Opposite corner"), true))
            .With("description", description);

    /// <summary>
    /// Modifies the schema in place and returns the same object, so a property can be added
    /// directly onto a BuildObject result.
    /// </summary>
    private static JsonObject With(this JsonObject schema, string key, string value)
    {
        schema[key] = value;
        return schema;
    }

    /// <summary>Optional properties shared by several tools.</summary>
    public static (string Name, JsonObject Schema, bool Required)[] Common =>
    [
        ("elements", ObjectArraySchema("up to three triples 'dxfType layer kind', e.g. [\"LWPOLYLINE A-HFIX-220 outline\"] to show just the hatch outlines. Unset for the whole view."), false),
        ("color", ObjectProperty("Colour for the drawn entities: red, blue, …, ByLayer, a number 1…255, or r,g,b."), false),
        ("scale_mm_per_pixel", StringProperty(string.Empty), false),
    ];
}
