/*
 * Holds a terrain view's settings as an immutable record and round-trips them through JSON. ToJson
 * and FromJson share one static options instance, so enum values are written as their names and
 * NaN or Infinity can be written and read back. FromJson returns null for blank or malformed text
 * instead of throwing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalteTia.Assistant.Engineering.Terrain;

/// <summary>
/// Terrain-specific view metadata.
/// </summary>
public sealed record TerrainViewDefinition
{
    /// <summary>Profile view kind ("perfil", "secoes", "volumes", "estacas").</summary>
    public required string Kind { get; init; }
    public required string Alignment { get; init; }
    public IReadOnlyList<string> Surfaces { get; init; } = Array.Empty<string>();
    public double OriginX { get; init; }
    public double OriginY { get; init; }
    public double Exaggeration { get; init; } = 10;
    public JalteTia.Core.Terrain.StationFormat Format { get; init; }
    public double Interval { get; init; } = 20;
    public double Left { get; init; } = 20;
    public double Right { get; init; } = 20;
    public int Columns { get; init; } = 5;
    public string Method { get; init; } = "";
    public double Elevation { get; init; }
    public double CutFactor { get; init; } = 1;
    public double FillFactor { get; init; } = 1;
    public double Cell { get; init; }
    public bool CutFillMap { get; init; } = true;
    public int SheetScale { get; init; }

    /// <summary>Serializes view settings to JSON.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);
    /// <summary>Parses terrain view metadata.</summary>
    public static TerrainViewDefinition? FromJson(string json)
    {
        // Empty or whitespace-only text gives null without calling the serializer.
        if (string.IsNullOrWhiteSpace(json))
            return null;

        try
        {
            return JsonSerializer.Deserialize<TerrainViewDefinition>(json, JsonOptions);
        }
        catch (JsonException)
        {
            // If the JSON omits the required Kind or Alignment, System.Text.Json raises
            // JsonException, so that case also ends here as null.
            return null;
        }
    }

    /// <summary>
    /// Without named floating-point literals, a NaN or Infinity in any double property would make
    /// serialization throw.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new()
    {
        Converters =
        {
            new JsonStringEnumConverter(),
        },
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
    };
    public const string Profile = "perfil";
    public const string Sections = "secoes";
    public const string Volumes = "volumes";
    public const string Stations = "estacas";
    // Names the drawing code uses for the same values.
    public const string ProfileKind = Profile, SectionKind = Sections, VolumeKind = Volumes, PositionKind = Stations;
}
