using System.Text.Encodings.Web;
using System.Text.Json;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>The JSON the REURB records are stored in, inside the drawing's app data.</summary>
public static class ReurbJson
{
    /// <summary>The app-data record that holds a crossing polygon's <see cref="ReurbCrossingData"/>.</summary>
    public const string CrossingApp = ReurbStore.CrossingRecord;

    /// <summary>Compact, accents kept as they are, names read in any case.</summary>
    public static JsonSerializerOptions Options { get; } = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        PropertyNameCaseInsensitive = true,
    };

    public static string Write<T>(T value) => JsonSerializer.Serialize(value, Options);

    /// <summary>The record read back; null when there is none or it does not read.</summary>
    public static T? Parse<T>(string? json) where T : class
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            return JsonSerializer.Deserialize<T>(json, Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
