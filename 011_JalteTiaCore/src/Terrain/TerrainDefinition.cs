/*
 * Stores a terrain's complete setup as an immutable record and round-trips it through JSON, with
 * ToJson and FromJson sharing one options object so enum names and omitted nulls read back as
 * written.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalteTia.Core.Terrain;

// Terrain definition: source, build options, edit operations, breaklines, boundaries, style, labels, analysis,
// reference and rebuild state. Serialized with System.Text.Json (enums as strings, nulls omitted).

public sealed record TerrainDefinition
{
    /// <summary>
    /// Named float literals let NaN and infinity values be written and read as strings such as
    /// "NaN" instead of failing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    public required string Name { get; init; }
    public string Description { get; init; } = string.Empty;

    public TerrainKind Kind { get; init; }
    public TerrainPointSource Points { get; init; }

    public TerrainRasterSource Raster { get; init; }
    public TinBuildOptions Options { get; init; } = new();

    // Edit operations, replayed in order after each build.
    public IReadOnlyList<TerrainEdit> Edits { get; init; } = Array.Empty<TerrainEdit>();

    public IReadOnlyList<TerrainBreakline> Breaklines { get; init; } = Array.Empty<TerrainBreakline>();

    public IReadOnlyList<TerrainBoundary> Boundaries { get; init; } = Array.Empty<TerrainBoundary>();

    public TerrainStyle Style { get; init; } = new();
    public TerrainLabels Labels { get; init; } = new();
    public TerrainAnalysis Analysis { get; init; } = new();
    public TerrainReference Reference { get; init; } = new();

    /// <summary>
    /// A JSON document that lacks this property keeps the initializer's true, because
    /// deserialization only sets properties that are present.
    /// </summary>
    public bool AutoRebuild { get; init; } = true;
    public bool OutOfDate { get; init; }

    public string? LandXmlFile { get; init; }
    public string? CarvedFrom { get; init; }

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>
    /// Null, empty or whitespace input gives null, as does malformed JSON or a document missing the
    /// required Name; other exception types still propagate.
    /// </summary>
    public static TerrainDefinition? FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<TerrainDefinition>(json, Json); }
        catch (JsonException) { return null; }
    }
}
