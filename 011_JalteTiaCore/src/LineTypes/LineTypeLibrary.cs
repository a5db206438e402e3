using System.Globalization;
using JalteTia.Core.Hatching;
using JalteTia.Core.Model;

namespace JalteTia.Core.LineTypes;

/// <summary>
/// The line type definition files (.lin) a drawing session reads from: the files it was given and
/// any read on demand, each parsed once and kept until <see cref="Forget"/>.
/// </summary>
public sealed class LineTypeLibrary
{
    private static readonly LineTypeLibrary @default = new(null);
    private readonly Dictionary<string, IReadOnlyList<LineType>> read = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> loaded = new();

    public LineTypeLibrary(IEnumerable<string>? files = null)
    {
        foreach (string file in HatchPatternLibrary.ExpandFiles(files, "*.lin"))
            if (ReadFile(file, true) is not null)
                loaded.Add(file);
    }

    /// <summary>Shared instance with no files of its own.</summary>
    public static LineTypeLibrary Default => @default;

    /// <summary>The files given to the library that could be read.</summary>
    public List<string> LoadedFiles => loaded;

    /// <summary>The standard file for the drawing's measurement.</summary>
    public string DefaultFile(bool metric) => metric ? "acadiso.lin" : "acad.lin";

    /// <summary>
    /// The line types a .lin file defines, with the full path it was read from; null when the file
    /// cannot be found or read. A bare file name is looked for among the loaded files, then next to
    /// the program.
    /// </summary>
    public (string Path, IReadOnlyList<LineType> LineTypes)? ReadFile(string file, bool metric)
    {
        string? path = Locate(file);
        if (path is null) return null;
        if (read.TryGetValue(path, out var cached)) return (path, cached);
        try
        {
            IReadOnlyList<LineType> lineTypes = LinFileWriter.Parse(SupportFileText.Read(path));
            read[path] = lineTypes;
            return (path, lineTypes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Drops what was read from a file, so the next read sees its current text.</summary>
    public void Forget(string file)
    {
        if (Locate(file) is { } path) read.Remove(path);
        read.Remove(file);
    }

    /// <summary>A line type by name from the loaded files, else from the standard file.</summary>
    public LineType? Resolve(string name, bool metric)
    {
        foreach (string file in loaded.Append(DefaultFile(metric)))
            if (ReadFile(file, metric)?.LineTypes.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)) is { } found)
                return found;
        return null;
    }

    private string? Locate(string file)
    {
        if (File.Exists(file)) return Path.GetFullPath(file);
        if (Path.IsPathRooted(file)) return null;
        string name = Path.GetFileName(file);
        string? fromLoaded = loaded.FirstOrDefault(f => string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase));
        if (fromLoaded is not null && File.Exists(fromLoaded)) return Path.GetFullPath(fromLoaded);
        string beside = Path.Combine(AppContext.BaseDirectory, name);
        return File.Exists(beside) ? beside : null;
    }
}
