using System.Collections.Concurrent;
using System.IO;

namespace JalteTia.Core.Model;

/// <summary>
/// Resolves per-drawing file references: given an open <see cref="Document"/>, its saved path and a stored
/// path, finds the file to load. The package layer registers a read package here when it attaches one, so
/// files carried by the package are found without each command carrying the package. In-memory only.
/// Pure model component - no UI references.
/// </summary>
public static class DocumentFiles
{
    /// <summary>
    /// Keys are full paths compared without regard to case, so "C:\A\b.dwg" and "c:\a\B.DWG" find
    /// the same package.
    /// </summary>
    private static readonly ConcurrentDictionary<string, PackageFiles> _byDrawing =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Attaches <paramref name="files"/> to the drawing at <paramref name="projectPath"/>.</summary>
    public static void Register(string projectPath, PackageFiles files) => _byDrawing[Resolve(projectPath)] = files;

    /// <summary>Detaches the drawing's package. Called when the drawing itself is discarded.</summary>
    public static void Unregister(string projectPath) => _byDrawing.TryRemove(Resolve(projectPath), out _);

    /// <summary>The package attached to the drawing at <paramref name="projectPath"/>, if any.</summary>
    public static PackageFiles? For(string? projectPath)
        => projectPath is { Length: > 0 } && _byDrawing.TryGetValue(Resolve(projectPath), out var files) ? files : null;

    /// <summary>The folder the drawing at <paramref name="drawingPath"/> lives in, or <c>null</c>.</summary>
    public static string? Folder(string? drawingPath)
    {
        // A null or empty drawing path means the drawing has never been saved, so it has no folder
        // to look beside.
        if (drawingPath is not { Length: > 0 }) return null;
        try { return Path.GetDirectoryName(Path.GetFullPath(drawingPath)); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
    }

    /// <summary>The file a stored path points at for <paramref name="d"/>. See <see cref="Resolve(string?, string)"/>.</summary>
    public static string Resolve(Document d, string stored) => Resolve(d.FilePath, stored);

    /// <summary>
    /// The file a stored path points at, for the drawing saved at <paramref name="drawingPath"/>. A relative path is
    /// taken beside the saved drawing; when that file does not exist, the attached package's file for the path is
    /// returned if it has one. Otherwise the path as resolved beside the drawing is returned.
    /// </summary>
    public static string Resolve(string? drawingPath, string stored)
    {
        // Surrounding spaces are dropped before resolving; an all-blank stored path is handed back
        // exactly as given.
        var given = stored.Trim();
        if (given.Length == 0) return stored;

        string beside;
        try
        {
            // A rooted path is used as it stands, and so is a relative one when the drawing has no
            // folder to resolve it against.
            beside = !Path.IsPathRooted(given) && Folder(drawingPath) is { } folder
                ? Path.GetFullPath(Path.Combine(folder, given))
                : given;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return given; }

        // A file beside the drawing wins over the package copy, so a loose file overrides what the
        // package carries.
        if (File.Exists(beside)) return beside;
        var packaged = For(drawingPath)?.Find(given);
        // When neither is found, the path beside the drawing is returned, so callers get one
        // stable path to report as missing.
        return packaged ?? beside;
    }

    /// <summary>The models folder of the package attached to the drawing at <paramref name="drawingPath"/>, if any.</summary>
    public static string? ModelsFolder(string? drawingPath) => For(drawingPath)?.ModelsFolder;

    /// <summary>
    /// This overload takes only the drawing path and keys the package table; the public Resolve
    /// overloads take a stored path.
    /// </summary>
    private static string Resolve(string path)
    {
        // Fully qualified so relative and absolute spellings of the same drawing share an entry.
        try { return Path.GetFullPath(path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return path; }
    }
}
