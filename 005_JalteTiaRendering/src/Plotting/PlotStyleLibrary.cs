/*
 * Lists, finds, loads and saves plot style tables gathered from three sources in a fixed order:
 * files in a user folder, two built-in tables, and files in external folders. List builds that
 * ordered list, dropping repeated names. Find and Load go through List on every call, and Save
 * writes into the user folder. Folder scans keep only files ending in one of two extensions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JalteTia.Core.Plotting;
using JalteTia.Rendering.Settings;

namespace JalteTia.Rendering.Plotting;

public sealed class PlotStyleLibrary
{
    public const string Monochrome = "umbrella-monocromatico.ctb";
    public const string Colors = "umbrella-cores.ctb";

    private readonly string _userFolder;
    private readonly IReadOnlyList<string> _externalFolders;

    public PlotStyleLibrary(string userFolder, IReadOnlyList<string>? externalFolders = null)
    {
        _userFolder = userFolder;
        // A null list falls back to a default set of plot style folders.
        _externalFolders = externalFolders ?? AutodeskSupport.PlotStyleFolders;
    }

    public string UserFolder
    {
        get => _userFolder;
    }

    public IReadOnlyList<string> ExternalFolders
    {
        get => _externalFolders;
    }

    /// <summary>
    /// The path is built from the application data folder and two names from fa.gx. It is not
    /// created here.
    /// </summary>
    public static string DefaultUserFolder
    {
        get
        {
            string folderName = fa.gx.Cn();
            string subfolderName = fa.gx.cY();
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), folderName, subfolderName);
        }
    }

    /// <summary>
    /// Names are compared case-insensitively and the first entry with a name wins. A user file
    /// therefore hides a later built-in or external entry of the same name, and a built-in hides
    /// external files of that name.
    /// </summary>
    public IReadOnlyList<PlotStyleEntry> List()
    {
        var entries = new List<PlotStyleEntry>();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (string file in EnumerateStyleFiles(UserFolder))
        {
            AddEntry(new PlotStyleEntry(Path.GetFileName(file), PlotStyleSource.User, file), ref entries, ref names);
        }

        AddEntry(new PlotStyleEntry(fa.gx.cy(), PlotStyleSource.BuiltIn, null), ref entries, ref names);
        AddEntry(new PlotStyleEntry(fa.gx.cZ(), PlotStyleSource.BuiltIn, null), ref entries, ref names);

        foreach (string folder in ExternalFolders)
        {
            foreach (string file in EnumerateStyleFiles(folder))
            {
                AddEntry(new PlotStyleEntry(Path.GetFileName(file), PlotStyleSource.External, file), ref entries, ref names);
            }
        }

        return entries;
    }

    /// <summary>
    /// Rebuilds the full list, rescanning every folder, on each call. Blank or null names give
    /// null; other names are trimmed before matching.
    /// </summary>
    public PlotStyleEntry? Find(string name)
    {
        if (!string.IsNullOrWhiteSpace(name))
        {
            string trimmed = name.Trim();
            var entries = List();

            var found = entries.FirstOrDefault(delegate (PlotStyleEntry entry)
            {
                return string.Equals(entry.Name, trimmed, StringComparison.OrdinalIgnoreCase);
            });
            return found;
        }

        return null;
    }

    /// <summary>
    /// Returns null for unknown names and for IO, access or data errors while reading. Other
    /// exceptions propagate.
    /// </summary>
    public PlotStyleTable? Load(string name)
    {
        PlotStyleEntry? entry = Find(name);
        if (entry == null)
        {
            return null;
        }

        // Built-in entries carry no path, so their tables are built in code.
        if (entry.Source == PlotStyleSource.BuiltIn)
        {
            return BuiltIn(entry.Name);
        }

        try
        {
            return PlotStyleTable.Read(entry.Path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>
    /// The name is lowercased and compared exactly with two names from fa.gx. Any other name gives
    /// null.
    /// </summary>
    public static PlotStyleTable? BuiltIn(string name)
    {
        PlotStyleTable? table;
        string lower = name.ToLowerInvariant();

        if (!(lower == fa.gx.cy()))
        {
            if (lower == fa.gx.cZ())
            {
                table = PlotStyleTable.UmbrellaColors();
            }
            else
            {
                table = null;
            }
        }
        else
        {
            table = PlotStyleTable.UmbrellaMonochrome();
        }

        return table;
    }

    /// <summary>
    /// The extension depends on whether the table is color-dependent, and it is appended unless the
    /// name already ends with it (ignoring case). Names with invalid file-name characters throw
    /// ArgumentException. FileName is set only after Write returns, so a failed write leaves it
    /// unchanged.
    /// </summary>
    public string Save(PlotStyleTable table, string name)
    {
        string targetExt = table.IsColorDependent ? fa.gx.cu() : fa.gx.cz();
        string fileName = name.EndsWith(targetExt, StringComparison.OrdinalIgnoreCase) ? name : name + targetExt;
        if (fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            string message = fa.gx.DA();
            throw new ArgumentException(message + fileName);
        }

        Directory.CreateDirectory(UserFolder);
        string path = Path.Combine(UserFolder, fileName);
        table.Write(path);
        table.FileName = fileName;
        return path;
    }

    /// <summary>
    /// A null or missing folder yields an empty list. ToList forces the scan inside the try block,
    /// so enumeration errors are caught here. Files are sorted case-insensitively.
    /// </summary>
    private static IEnumerable<string> EnumerateStyleFiles(string? folder)
    {
        if (!Directory.Exists(folder))
        {
            return Array.Empty<string>();
        }

        try
        {
            return Directory.EnumerateFiles(folder!)
                .Where(delegate (string file)
                {
                    return file.EndsWith(fa.gx.cu(), StringComparison.OrdinalIgnoreCase) || file.EndsWith(fa.gx.cz(), StringComparison.OrdinalIgnoreCase);
                })
                .Order(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// HashSet.Add returns false for a name already seen, so only the first entry with a given name
    /// is kept.
    /// </summary>
    private static void AddEntry(PlotStyleEntry entry, ref List<PlotStyleEntry> entries, ref HashSet<string> names)
    {
        if (names.Add(entry.Name))
        {
            entries.Add(entry);
        }
    }
}
