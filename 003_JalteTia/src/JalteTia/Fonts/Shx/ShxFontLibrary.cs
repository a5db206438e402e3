using System.Collections.Concurrent;
using System.IO;

namespace JalteTia.Fonts.Shx;

/// <summary>
/// A searchable set of SHX font directories: resolves a style's font file name (absolute or bare)
/// through the configured directories in order.
///
/// Load results — including failures — are cached per requested name and per resolved path, so a
/// font is opened and decoded at most once per library instance.
/// </summary>
public sealed class ShxFontLibrary
{
    private readonly IReadOnlyList<string> searchPaths;
    private readonly ConcurrentDictionary<string, string> errors = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, ShxFont?> fontsByName = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, ShxFont?> fontsByPath = new(StringComparer.OrdinalIgnoreCase);

    public ShxFontLibrary(IEnumerable<string> searchPaths)
    {
        // Blank entries are dropped and environment variables expanded once, so later lookups use
        // fixed directories.
        this.searchPaths = searchPaths
            .Where(static path => !string.IsNullOrWhiteSpace(path))
            .Select(Environment.ExpandEnvironmentVariables)
            .ToArray();
    }

    public IReadOnlyList<string> SearchPaths => searchPaths;

    /// <summary>Font name → reason, for every file found in the search locations that could not be
    /// loaded as an SHX font.</summary>
    public IReadOnlyDictionary<string, string> Errors => errors;

    /// <summary>
    /// Loads the font file a style references. Accepts an absolute path as given, otherwise appends
    /// ".shx" when no extension is present and searches each configured directory in order. Returns
    /// null when the file is not found or is not a valid SHX font.
    /// </summary>
    public ShxFont? Find(string fontFile)
    {
        if (string.IsNullOrWhiteSpace(fontFile))
        {
            return null;
        }

        var name = fontFile.Trim();
        // A rooted existing file is cached under its full path; anything else under its bare file
        // name with default extension, so the same name from different folders shares one entry.
        var key = Path.IsPathRooted(name) && File.Exists(name)
            ? Path.GetFullPath(name)
            : WithDefaultExtension(Path.GetFileName(name));

        // A null result is cached too, so a missing or broken font is not searched again by this
        // instance.
        return fontsByName.GetOrAdd(key, _ => LoadFont(name));
    }

    /// <summary>The path the library resolves <paramref name="fontFile"/> to, even when the file does
    /// not parse as SHX.</summary>
    public string? Locate(string fontFile)
    {
        if (string.IsNullOrWhiteSpace(fontFile))
        {
            return null;
        }

        var resolved = ResolvePath(fontFile.Trim());
        return resolved is null ? null : Path.GetFullPath(resolved);
    }

    private static string WithDefaultExtension(string fileName) =>
        Path.HasExtension(fileName) ? fileName : fileName + ".shx";

    private ShxFont? LoadFont(string fontFile)
    {
        var resolved = ResolvePath(fontFile);
        if (resolved is null)
        {
            return null;
        }

        // Different requested names resolving to one file share a single parse through the path
        // cache.
        return fontsByPath.GetOrAdd(Path.GetFullPath(resolved), path =>
        {
            try
            {
                return ShxFont.Load(path);
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                // Keyed by file name without extension; a later failure with the same name
                // overwrites the message.
                errors[Path.GetFileNameWithoutExtension(fontFile)] = ex.Message;
                return null;
            }
        });
    }

    private string? ResolvePath(string fontFile)
    {
        var resolved = WithDefaultExtension(fontFile);
        // Files with any extension other than .shx are never resolved.
        if (!resolved.EndsWith(".shx", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        if (Path.IsPathRooted(resolved))
        {
            if (File.Exists(resolved))
            {
                return resolved;
            }

            // A rooted path that does not exist is retried by bare file name in each search
            // directory.
            resolved = Path.GetFileName(resolved);
        }

        foreach (var directory in searchPaths)
        {
            var candidate = Path.Combine(directory, resolved);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }
}
