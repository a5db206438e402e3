using System.Reflection;

namespace JalteTia.Core.Hatching;

/// <summary>
/// The patterns that can be hatched with: the built-in catalog plus, optionally,
/// the <c>.pat</c> support files passed in.
/// </summary>
public sealed class HatchPatternLibrary
{
    /// <summary>
    /// Matched as a substring of a support file's name, case-insensitively, to route that file's
    /// patterns into the own set instead of the metric set.
    /// </summary>
    public const string OwnFileName = "umbrella.pat";

    /// <summary>
    /// Built once with no extra files, so it holds only the embedded catalog.
    /// </summary>
    private static readonly HatchPatternLibrary @default = new(null);
    private readonly Dictionary<string, HatchPatternDefinition> imperial = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, HatchPatternDefinition> metric = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, HatchPatternDefinition> own = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by (own set?, name) so that a name defined in both an own file and a metric file keeps
    /// a separate source for each.
    /// </summary>
    private readonly Dictionary<(bool Own, string Name), string> origin = new(PairOrdinalIgnoreCase.Instance);
    private readonly List<string> loaded = new();

    public HatchPatternLibrary(IEnumerable<string>? extraFiles = null)
    {
        // A later definition of the same name replaces an earlier one, so within the embedded
        // catalog the last wins.
        foreach (HatchPatternDefinition definition in PatFile.Parse(ReadEmbedded()))
            imperial[definition.Name] = definition;

        foreach (string file in ExpandFiles(extraFiles, Sources.PatExtension))
        {
            try
            {
                // Only the file name is tested, not the directory, so a folder whose name matches
                // does not make its files own.
                bool isOwn = Path.GetFileNameWithoutExtension(file)
                    .Contains(Sources.OwnFileName, StringComparison.OrdinalIgnoreCase);
                Dictionary<string, HatchPatternDefinition> target = isOwn ? own : metric;
                foreach (HatchPatternDefinition definition in PatFile.Parse(SupportFileText.Read(file)))
                {
                    // The first file to define a name keeps it; later duplicates in the same set
                    // are dropped and do not overwrite its recorded origin.
                    if (target.TryAdd(definition.Name, definition))
                        origin[(isOwn, definition.Name)] = file;
                }

                // Only reached if the whole file parsed, so a file that failed to read is never
                // listed.
                loaded.Add(file);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Shared instance; LoadedFiles returns the live list, so callers can modify it.
    /// </summary>
    public static HatchPatternLibrary Default => @default;

    /// <summary>The external files actually read, in order - for reporting.</summary>
    public List<string> LoadedFiles => loaded;

    /// <summary>Every pattern the library knows, regardless of scale.</summary>
    public IEnumerable<HatchPatternDefinition> All =>
        imperial.Keys.Concat(metric.Keys).Concat(own.Keys)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(Find)
            .OrderBy(static p => p!.Name, StringComparer.Ordinal)!;

    /// <summary>
    /// Looks up with the inch preference, so the metric set wins over the own set, and an embedded
    /// match comes back with no scaling.
    /// </summary>
    public HatchPatternDefinition? Find(string name)
        => Resolve(name, false).Pattern;

    /// <summary>
    /// The pattern and the factor its spacing and direction must be multiplied by:
    /// <c>25.4</c> for a built-in inch pattern used by a millimetre drawing.
    /// </summary>
    public (HatchPatternDefinition? Pattern, double UnitFactor) Resolve(string name, bool metric)
    {
        // A millimetre drawing tries the own set first and an inch drawing tries the metric set
        // first; either falls back to the other before the embedded catalog.
        Dictionary<string, HatchPatternDefinition> preferred = metric ? own : this.metric;
        Dictionary<string, HatchPatternDefinition> alternate = metric ? this.metric : own;

        if (preferred.TryGetValue(name, out HatchPatternDefinition? pattern)
            || alternate.TryGetValue(name, out pattern))
            return (pattern, 1.0);

        // Only embedded patterns are scaled; for example, a spacing of 0.125 becomes 3.175 in a
        // millimetre drawing.
        if (this.imperial.TryGetValue(name, out pattern))
            return (pattern, metric ? 25.4 : 1.0);

        return (null, 1.0);
    }

    /// <summary>
    /// Where a pattern is defined, for reporting: the support file that supplied it, a
    /// built-in marker when it comes from the built-in catalog, or <c>null</c> when the
    /// pattern is unknown.
    /// </summary>
    /// <param name="metric">
    /// The drawing's own <c>MEASUREMENT</c> flag, which <see cref="Find"/> does not look at.
    /// </param>
    /// <remarks>
    /// This mirrors <see cref="Resolve"/> so that a <c>PatternSource</c> reports the very
    /// file whose geometry is hatched, rather than a same-named pattern from the other
    /// scale that <see cref="Find"/> would have preferred.
    /// </remarks>
    public string? Origin(string name, bool metric)
    {
        // The key's flag means "from an own file", so passing metric tries the own set first, in
        // the same order as Resolve.
        if (origin.TryGetValue((metric, name), out string? source)
            || origin.TryGetValue((!metric, name), out source))
            return source;

        return this.imperial.ContainsKey(name) ? Sources.BuiltIn : null;
    }

    /// <summary>
    /// The factor a definition's origin, spacing and direction must be multiplied by for
    /// the drawing's units - see <see cref="Resolve"/> for why.
    /// </summary>
    public double UnitFactor(string name, bool metric) => Resolve(name, metric).UnitFactor;

    /// <summary>Directories are expanded to the <c>.pat</c> files directly inside them.</summary>
    public static IEnumerable<string> ExpandFiles(IEnumerable<string>? entries, string searchPattern)
    {
        // A null list yields nothing rather than throwing.
        if (entries == null)
            yield break;

        foreach (string entry in entries)
        {
            if (Directory.Exists(entry))
            {
                // Subdirectories are not searched; an entry that is neither a file nor a directory
                // is skipped silently.
                foreach (string file in Directory.EnumerateFiles(entry, searchPattern, SearchOption.TopDirectoryOnly))
                    yield return file;
            }
            else if (File.Exists(entry))
            {
                yield return entry;
            }
        }
    }

    private static string ReadEmbedded()
    {
        using Stream? stream = typeof(HatchPatternLibrary).Assembly
            .GetManifestResourceStream(Sources.LibraryResource);

        // A missing resource leaves the embedded catalog empty rather than failing construction.
        if (stream == null)
            return string.Empty;

        using StreamReader reader = new(stream);
        return reader.ReadToEnd();
    }

    private sealed class PairOrdinalIgnoreCase : IEqualityComparer<(bool Own, string Name)>
    {
        public static readonly PairOrdinalIgnoreCase Instance = new();

        public bool Equals((bool Own, string Name) x, (bool Own, string Name) y)
            => x.Own == y.Own && string.Equals(x.Name, y.Name, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The name is hashed case-insensitively so the hash agrees with Equals.
        /// </summary>
        public int GetHashCode((bool Own, string Name) obj)
            => HashCode.Combine(obj.Own, StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Name));
    }
}
