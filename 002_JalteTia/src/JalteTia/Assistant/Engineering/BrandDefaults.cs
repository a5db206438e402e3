namespace JalteTia.Assistant.Engineering;

/// <summary>
/// Default brand images, one file per mark tag, read from a folder that a caller
/// may override for its own asynchronous flow.
/// </summary>
public static class BrandDefaults
{
    public const string ReadMe = "LEIA-ME - como criar suas imagens.txt";

    private static readonly System.Threading.AsyncLocal<FolderOverride?> _project = new();

    private static string? _library = System.IO.Path.Combine(AppContext.BaseDirectory, "default-brand");

    private static readonly HashSet<string> _warned = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The folder the defaults resolve against: the current flow's override from
    /// <see cref="UseFolder"/> when one is set, otherwise the shared folder, which
    /// starts as <c>&lt;runtime-dir&gt;/default-brand/</c>.
    /// </summary>
    public static string? Folder
    {
        // The override wraps a null folder too, so UseFolder(null) hides the shared folder for
        // that flow rather than falling through to it.
        get => (_project.Value ?? new FolderOverride(_library)).Folder;
        // The setter changes the shared folder for every flow, but a flow inside UseFolder keeps
        // its override.
        set => _library = value;
    }

    /// <summary>Overrides <see cref="Folder"/> for the current flow until the result is disposed.</summary>
    public static IDisposable UseFolder(string? folder)
    {
        var previousOverride = _project.Value;
        _project.Value = new FolderOverride(folder);
        // Disposal restores the override that was in place before, so nested scopes unwind in
        // order. Because the value is AsyncLocal, a change made in one flow is not seen by
        // another.
        return new ActionScope(() => _project.Value = previousOverride);
    }

    public static Action<string>? Log { get; set; }

    public static bool Has(string tag) => Slots.ContainsKey(tag);

    public static string? FileName(string tag) => Slots.TryGetValue(tag, out var s) ? s.File : null;

    public static (int W, int H)? IdealPixels(string tag)
        => Slots.TryGetValue(tag, out var s) ? (s.W, s.H) : null;

    public static string? ReadMePath
    {
        get
        {
            var f = Folder;
            return f is null || !File.Exists(System.IO.Path.Combine(f, ReadMe)) ? null : System.IO.Path.Combine(f, ReadMe);
        }
    }

    public static string? Path(string tag)
    {
        var folder = Folder;
        if (folder is null || !Slots.TryGetValue(tag, out var s)) return null;
        var p = System.IO.Path.Combine(folder, s.File);
        if (File.Exists(p)) return p;
        bool first;
        // A missing file is logged only once per path for the life of the process, with paths
        // compared case-insensitively. The lock guards the shared set against concurrent callers.
        lock (_warned) first = _warned.Add(p);
        if (first) Log?.Invoke($"[info] default not provided '{s.File}' in '{folder}' - image omitted.");
        return null;
    }

    public static byte[]? Bytes(string tag)
    {
        var p = Path(tag);
        if (p is null) return null;
        try { return File.ReadAllBytes(p); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { Log?.Invoke($"[info] '{p}' unreadable - image omitted: {e.Message}"); return null; }
    }

    /// <summary>
    /// Tags are matched case-sensitively, unlike the warned paths.
    /// </summary>
    private static readonly Dictionary<string, (string File, int W, int H)> Slots = new(StringComparer.Ordinal)
    {
        // Width:Height for each mark, ideal pixels
        ["ENGAST"] = ("CAD.SVG.FID03", 560, 169),
        ["UHDA"] = ("CAD.SVG.FID02", 144, 156),
        ["PERIM"] = ("CAD.SVG.EMG02", 2096, 222),
        ["LogoPDF"] = ("CAD.IMG.LOG01", 827, 123),
        ["SMOKE"] = ("CAD.IMG.SMK01", 778, 135),
        ["BACK"] = ("CAD.IMG.BAK01", 459, 241),
    };

    private sealed record FolderOverride(string? Folder);

    private sealed class ActionScope(Action restore) : IDisposable
    {
        public void Dispose() => restore();
    }
}
