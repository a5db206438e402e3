namespace JalteTia.Core.Model;

/// <summary>
/// The files a model package carries, as resolved off disk: every file the package names keyed by its
/// package-local path, and the folder it was opened from. Pure model component - no UI references.
/// </summary>
public sealed class PackageFiles
{
    private readonly Dictionary<string, string> _lookup;
    private readonly string _folder;

    public PackageFiles(string folder, IReadOnlyDictionary<string, string> files, string? modelsFolder)
    {
        // Keys are normalized and compared without regard to case; two package paths that differ
        // only in case or slash direction collapse to one entry and throw on the duplicate.
        _lookup = files.ToDictionary(kv => Normalize(kv.Key), kv => kv.Value, StringComparer.OrdinalIgnoreCase);
        _folder = folder;
        ModelsFolder = modelsFolder;
    }

    /// <summary>The folder the package was opened from.</summary>
    public string Folder => _folder;

    /// <summary>Package-local path → file on disk, keys normalized to backslashes and trimmed.</summary>
    public IReadOnlyDictionary<string, string> Files => _lookup;

    /// <summary>The folder of loose model files the package points at, or <c>null</c>.</summary>
    public string? ModelsFolder { get; }

    /// <summary>The file stored under the package-local <paramref name="stored"/> path, or <c>null</c> when missing.</summary>
    public string? Find(string stored)
        => _lookup.TryGetValue(Normalize(stored), out var path) && File.Exists(path) ? path : null;

    /// <summary>
    /// Forward slashes become backslashes, so "parts/a.obj" and "parts\a.obj" find the same entry.
    /// </summary>
    private static string Normalize(string path) => path.Trim().Replace('/', '\\');
}
