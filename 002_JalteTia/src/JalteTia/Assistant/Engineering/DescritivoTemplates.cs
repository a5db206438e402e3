using System.Text.Json.Nodes;

namespace JalteTia.Assistant.Engineering;

// Os templates do descritivo, um por CATEGORIA de confrontação (as chaves de GeoPerimeter.Kinds),
// e o separador que une as alternativas preenchidas. Imutável: With devolve uma cópia.
public sealed record DescritivoTemplates
{
    private readonly Dictionary<string, string> byCategory;

    private DescritivoTemplates(Dictionary<string, string> byCategory, string separator)
    {
        this.byCategory = byCategory;
        Separator = separator;
    }

    // As categorias (chave, rótulo), na ordem de GeoPerimeter.Kinds.
    public static IReadOnlyList<(string, string)> Categories =>
        GeoPerimeter.Kinds.Select(k => (k.Key, k.Label)).ToArray();

    // Os templates de fábrica: cada categoria nomeia o confrontante.
    public static DescritivoTemplates Default { get; } = new(
        GeoPerimeter.Kinds.ToDictionary(k => k.Key, _ => "<nome>", StringComparer.OrdinalIgnoreCase), ", ");

    // Os templates em uso quando a planta não guarda os seus.
    public static DescritivoTemplates Current { get; set; } = Default;

    public string Separator { get; init; }

    public static bool IsCategory(string category) =>
        GeoPerimeter.Kinds.Any(k => string.Equals(k.Key, category, StringComparison.OrdinalIgnoreCase));

    // A categoria do tipo de medida (chave ou rótulo); tipo desconhecido cai na última (outros).
    public static string CategoryOf(string kind) =>
        GeoPerimeter.KindKey(kind) is { Length: > 0 } key ? key : GeoPerimeter.Kinds[^1].Key;

    public string For(string category) =>
        byCategory.TryGetValue(category, out var t) ? t : Default.byCategory.GetValueOrDefault(category, string.Empty);

    public DescritivoTemplates With(string category, string template)
    {
        var copy = new Dictionary<string, string>(byCategory, StringComparer.OrdinalIgnoreCase) { [category] = template };
        return new DescritivoTemplates(copy, Separator);
    }

    public JsonObject ToJson()
    {
        var items = new JsonObject();
        foreach (var (key, text) in byCategory) items[key] = text;
        return new JsonObject { ["separator"] = Separator, ["items"] = items };
    }

    public static DescritivoTemplates FromJson(JsonNode? node)
    {
        var map = new Dictionary<string, string>(Default.byCategory, StringComparer.OrdinalIgnoreCase);
        if (node?["items"] is JsonObject items)
            foreach (var (key, value) in items)
                if (value?.GetValue<string>() is { } text) map[key] = text;
        return new DescritivoTemplates(map, node?["separator"]?.GetValue<string>() ?? Default.Separator);
    }
}
