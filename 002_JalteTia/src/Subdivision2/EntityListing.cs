using System.Text.Json.Nodes;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using Subdivision2;

namespace JalteTia.Assistant.Engineering;

/// <summary>
/// The LIST listing of entities: each entity's documented properties and coordinates, as command
/// line text and as JSON.
/// </summary>
public static class EntityListing
{
    /// <summary>The listing of one entity, as text lines and as JSON.</summary>
    public static EntityListingResult List(Document doc, Entity e)
    {
        JsonObject data = EntityJsonWriter.EntityToJson(e, doc);
        var lines = new List<string> { $"{e.DxfName}  Layer: {e.Layer.Name}" };
        foreach (var (key, value) in data)
            lines.Add($"    {key}: {value?.ToJsonString()}");
        return new EntityListingResult(lines, data);
    }

    /// <summary>The JSON listing of one entity.</summary>
    public static JsonObject Json(Document doc, Entity e) => List(doc, e).Data;

    /// <summary>The text listing of several entities, one block after another.</summary>
    public static IReadOnlyList<string> Lines(Document doc, IEnumerable<Entity> entities) =>
        entities.SelectMany(e => List(doc, e).Lines).ToList();
}
