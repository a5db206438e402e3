using System.Globalization;
using Microsoft.Win32;

namespace JalteTia.Rendering.Settings;

/// <summary>
/// Discovery of an installed Autodesk product's folders: its support folder in the
/// roaming application data, the support paths its registered profiles list in the
/// registry, and the plot-style folders beside them.
/// </summary>
public static class AutodeskSupport
{
    private static readonly Lazy<string?> LazySupportFolder
        = new(FindSupportFolder);

    /// <summary>
    /// The support folder under the roaming application data whose marker file was
    /// written most recently, or null if none is found.
    /// </summary>
    public static string? SupportFolder => LazySupportFolder.Value;

    /// <summary>
    /// Built on first read and never refreshed; a product installed or a profile changed later is
    /// not seen until the process restarts.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<string>> LazySearchFolders
        = new(CollectSearchFolders);

    /// <summary>
    /// Every existing search folder, without duplicates: the support paths of the newest
    /// registered release's profile, then <see cref="SupportFolder"/>.
    /// </summary>
    public static IReadOnlyList<string> SearchFolders => LazySearchFolders.Value;

    /// <summary>
    /// The first file in <see cref="SearchFolders"/> with the given name, or null.
    /// </summary>
    public static string? FindFile(string name)
        => SearchFolders.Select(f => Path.Combine(f, name))
            .FirstOrDefault(File.Exists);

    private static readonly Lazy<IReadOnlyList<string>> LazyPlotStyleFolders
        = new(CollectPlotStyleFolders);

    /// <summary>
    /// Every existing plot-style folder: the one beside <see cref="SupportFolder"/>,
    /// then those of every installed release and language.
    /// </summary>
    public static IReadOnlyList<string> PlotStyleFolders => LazyPlotStyleFolders.Value;

    private static IReadOnlyList<string> CollectPlotStyleFolders()
    {
        var folders = new List<string>();
        void Add(string folder)
        {
            // Duplicates are compared case-blind because Windows paths are; the first position a
            // folder is added at is kept.
            if (Directory.Exists(folder) && !folders.Contains(folder, StringComparer.OrdinalIgnoreCase))
                folders.Add(folder);
        }

        try
        {
            var support = SupportFolder;
            if (support is not null)
            {
                var parent = Path.GetDirectoryName(support);
                if (parent is not null)
                    Add(Path.Combine(parent, fa.gx.bV(), fa.gx.bv()));
            }
            var root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), fa.gx.bW());
            if (Directory.Exists(root))
            {
                // Release folder names are ordered descending as text, so newer releases come
                // first only while their names sort that way.
                foreach (var release in Directory.GetDirectories(root)
                    .OrderByDescending(d => d, StringComparer.OrdinalIgnoreCase))
                {
                    foreach (var language in Directory.GetDirectories(release))
                    {
                        Add(Path.Combine(language, fa.gx.bV(), fa.gx.bv()));
                    }
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The folders found so far stand.
        }
        // An IO or access error part-way still returns the folders gathered up to that point
        // rather than an empty list.
        return folders;
    }

    /// <summary>
    /// The files with the given names found in <see cref="SearchFolders"/>, in the order
    /// of the names; names with no file are left out.
    /// </summary>
    public static IReadOnlyList<string> Files(params string[] names)
        => names.Select(FindFile).OfType<string>().ToList();

    private static string? FindSupportFolder()
    {
        try
        {
            var root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                fa.gx.bW());
            if (!Directory.Exists(root)) return null;
            static bool Stamped(string folder) =>
                File.Exists(Path.Combine(folder, fa.gx.CG()))
                || File.Exists(Path.Combine(folder, fa.gx.CH()));
            // Each release folder holds language folders; a support folder counts only when a
            // marker file sits in it, and the newest marker write wins.
            return Directory.GetDirectories(root)
                .SelectMany(v => Directory.GetDirectories(v))
                .Select(d => Path.Combine(d, fa.gx.eK()))
                .Where(Stamped)
                .OrderByDescending(folder => File.GetLastWriteTimeUtc(Path.Combine(folder,
                    File.Exists(Path.Combine(folder, fa.gx.CG())) ? fa.gx.CG() : fa.gx.CH())))
                .FirstOrDefault();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // An unreadable roaming folder means no support folder, not a failure to the caller.
            return null;
        }
    }

    private static IReadOnlyList<string> CollectSearchFolders()
    {
        var folders = new List<string>();
        // SupportFolder is appended last, so the registered profile paths take precedence in
        // FindFile lookups.
        foreach (var entry in RegisteredSupportPaths().Append(SupportFolder))
        {
            if (string.IsNullOrWhiteSpace(entry)) continue;
            try
            {
                // Entries may hold %VAR% references and relative parts; expanding and normalising
                // first lets the case-blind duplicate check compare like with like.
                var full = Path.GetFullPath(Environment.ExpandEnvironmentVariables(entry.Trim()));
                if (Directory.Exists(full) && !folders.Contains(full, StringComparer.OrdinalIgnoreCase))
                    folders.Add(full);
            }
            catch (Exception e) when (e is ArgumentException or IOException or NotSupportedException
                or System.Security.SecurityException)
            {
                // An unusable path entry is skipped.
            }
        }
        return folders;
    }

    /// <summary>
    /// The ';'-separated support paths of the current profile of the newest registered
    /// release ('R' keys, newest number first), or none.
    /// </summary>
    private static IEnumerable<string> RegisteredSupportPaths()
    {
        // The registry is only consulted on Windows; elsewhere no registered paths are reported.
        if (!OperatingSystem.IsWindows()) return Array.Empty<string>();
        try
        {
            using var releases = Registry.CurrentUser.OpenSubKey(fa.gx.bw());
            if (releases is null) return Array.Empty<string>();
            // Only 'R' keys are releases; ReleaseNumber sorts by the numeric part, for example
            // R24.1 ahead of R23.0, and an unparsable name sorts as 0, last.
            foreach (var release in releases.GetSubKeyNames()
                .Where(n => n.StartsWith('R'))
                .OrderByDescending(ReleaseNumber))
            {
                using var releaseKey = releases.OpenSubKey(release);
                foreach (var product in releaseKey?.GetSubKeyNames() ?? Array.Empty<string>())
                {
                    using var productKey = releaseKey!.OpenSubKey(product + fa.gx.bX());
                    // The product key's default value names its current profile; a product without
                    // one is skipped and the next is tried.
                    if (productKey?.GetValue(null) is not string profile || profile.Length == 0) continue;
                    using var profileKey = productKey.OpenSubKey(profile + fa.gx.bx());
                    // Stops at the first product with a non-empty path list, so only one profile's
                    // paths are ever returned.
                    if (profileKey?.GetValue(fa.gx.bY()) is string paths && paths.Length > 0)
                        return paths.Split(';', StringSplitOptions.RemoveEmptyEntries);
                }
            }
        }
        catch (Exception e) when (e is System.Security.SecurityException or IOException or UnauthorizedAccessException)
        {
            // An unreadable registry means no registered paths.
        }
        return Array.Empty<string>();
    }

    private static double ReleaseNumber(string name)
        => double.TryParse(name.AsSpan(1), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : 0;
}
