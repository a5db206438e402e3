using JalteTia.Core.Model;
using JalteTia.Geo.Points;

namespace JalteTia.App;

/// <summary>One point import's profile choices: the wizard's per-file groups over the library's profiles.</summary>
internal sealed class PointImportState(IReadOnlyList<PointProfile> profiles, PointProfile fallback)
{
    /// <summary>The profile chosen for each file so far.</summary>
    public Dictionary<string, PointProfile> Groups { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The profile for a file: its group's, else the library's last used, else the fallback.</summary>
    public PointProfile Resolve(string path, Document document, PointProfileLibrary library) =>
        Groups.TryGetValue(path, out var chosen) ? chosen
            : library.LastUsed is { } last && profiles.FirstOrDefault(p => p.Name == last) is { } used ? used
            : fallback;
}
