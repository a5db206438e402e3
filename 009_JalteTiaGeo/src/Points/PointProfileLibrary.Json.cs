using System.Collections;
using System.Text.Json.Nodes;
using JalteTia.Core.Model;

namespace JalteTia.Geo.Points;

/// <summary>The library as the settings store it: the user's own profiles (the factory ones are
/// always there), the last one used and the symbol scale.</summary>
public sealed partial class PointProfileLibrary : IEnumerable<PointProfile>
{
    /// <summary>Raised when a profile is saved, so the owner can store the library.</summary>
    public event Action? Changed;

    /// <summary>The profile imports start from: the last one used, else the first.</summary>
    public PointProfile DefaultProfile => Find(LastUsed ?? string.Empty) ?? Default;

    /// <summary>Where the user's import scripts live; scripts here keep their includes when written back.</summary>
    public string Folder { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalteTia", "points");

    /// <summary>A library read from its settings JSON; a missing or unreadable entry leaves the factory profiles.</summary>
    public static PointProfileLibrary FromJson(JsonNode? json)
    {
        var library = new PointProfileLibrary();
        if (json is not JsonObject root) return library;
        foreach (var node in (root["profiles"] as JsonArray ?? []).OfType<JsonObject>())
        {
            try { library.Save(PointProfile.FromJson(node)); }
            catch (Exception error) when (error is FormatException or ArgumentException) { }
        }
        library.LastUsed = (string?)root["lastUsed"];
        if (root["symbolScale"] is JsonValue scale && scale.TryGetValue(out double value)) library.SymbolScale = ClampScale(value);
        return library;
    }

    /// <summary>The library as settings JSON, read back by <see cref="FromJson"/>.</summary>
    public JsonObject ToJson() => new()
    {
        ["profiles"] = new JsonArray([.. _profiles.Where(p => !p.BuiltIn).Select(p => (JsonNode)p.ToJson())]),
        ["lastUsed"] = LastUsed,
        ["symbolScale"] = SymbolScale,
    };

    /// <summary>Whether the file is a plain-text point file (the kinds offered for deletion after import).</summary>
    public bool IsTextFile(string path) => Path.GetExtension(path).ToLowerInvariant() is ".txt" or ".csv" or ".pnt" or ".xyz";

    /// <summary>The profile (with its import script) a drawing's survey chain comes from: the current
    /// profile when it names a script; otherwise null.</summary>
    public PointProfileResolution? ResolveForDocument(Document document) =>
        DefaultProfile is { Survey.ScriptPath: { Length: > 0 } script } profile
            ? new PointProfileResolution(profile, profile.Survey, Path.GetFullPath(script))
            : null;

    public IEnumerator<PointProfile> GetEnumerator() => _profiles.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    private void OnChanged() => Changed?.Invoke();
}
