using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Localization;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Geometry;

namespace Schemas;

internal static class JsonExtensions
{
    /// <summary>Six decimal places keep answers precise enough for placement
    /// while keeping the output short.</summary>
    public static double RoundForJson(this double value) => System.Math.Round(value, 6);

    /// <summary>
    /// Only X and Y are written, rounded to six places; any Z component is dropped from the array.
    /// </summary>
    public static JsonArray ToJsonArray(this Vector3d point) => new(
        (JsonNode)point.X.RoundForJson(),
        (JsonNode)point.Y.RoundForJson());

    /// <summary>
    /// The invariant culture keeps the text the same whatever locale the user runs.
    /// </summary>
    public static string ToInvariantString(this ulong value) =>
        value.ToString(StringTable.GetString923(), CultureInfo.InvariantCulture);

    /// <summary>
    /// ToArray enumerates the source once, so a lazy sequence is evaluated when the array is built,
    /// not later.
    /// </summary>
    public static JsonArray SelectToJsonArray<T>(this IEnumerable<T> values, System.Func<T, JsonNode> map) => new(
        values.Select(map).ToArray());

    /// <summary>Deterministic serialization of anything the server builds.</summary>
    public static string ToJsonString(this JsonNode node) => node.ToJsonString(AssistantJson.Options);

    /// <summary>A node as the element the MCP SDK expects for tool input schemas.</summary>
    public static System.Text.Json.JsonElement ToJsonElement(this JsonNode node) =>
        System.Text.Json.JsonSerializer.SerializeToElement(node);
}
