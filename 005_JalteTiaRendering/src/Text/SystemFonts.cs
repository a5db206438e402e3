using SkiaSharp;

namespace JalteTia.Rendering.Text;

/// <summary>
/// Discovery of the Windows <b>system</b> fonts, for resolving a font family name (a
/// Text style's <c>Font Name</c>, such as <c>Arial</c>) to a font <i>file</i>.
///
/// Skia's <c>SKTypeface.FromFamilyName</c> only honours the family names of
/// <i>registered</i> fonts, so a font that is only present as a file in a font folder
/// doesn't resolve by name. The font <i>files</i>, though, carry their family names in
/// their embedded <c>name</c> tables, so the folders are scanned once into a
/// family ⇄ file index, and any family name resolves to its file, which the renderer
/// can then load directly via <c>SKTypeface.FromFile</c>.
///
/// The scan can be started off the calling thread on first use (see <see cref="Preload"/>);
/// <see cref="FileOfNow"/> answers without waiting for it.
/// </summary>
public static partial class SystemFonts
{
    /// <summary>
    /// The available font family names, sorted and without duplicates. These are the
    /// families Skia's font manager reports (the vertical-writing '@' aliases left out);
    /// where it reports none, they are the families found by the folder scan.
    /// </summary>
    public static IReadOnlyList<string> Families => FamilyList.Value;

    /// <summary>Whether <paramref name="family"/> is one of the <see cref="Families"/>.</summary>
    public static bool IsInstalled(string family) =>
        !string.IsNullOrWhiteSpace(family)
        && Families.Contains(family.Trim(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The installed spelling of <paramref name="family"/> (e.g. <c>ARIAL</c> →
    /// <c>Arial</c>), or null when it isn't installed.
    /// </summary>
    public static string? Canonical(string family)
    {
        // Null, empty and whitespace-only names are never installed, so they short-circuit before
        // the family list is built.
        if (string.IsNullOrWhiteSpace(family)) return null;
        return Families.FirstOrDefault(
            f => string.Equals(f, family.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    // Built exactly once per process, the first time anything asks.
    private static readonly Lazy<IReadOnlyList<string>> FamilyList = new(
        LoadFamilies, LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// Whether <see cref="Preload"/> has been started. One-shot: the index it builds
    /// lives for the whole process.
    /// </summary>
    private static int preloadStarted;

    /// <summary>
    /// Starts building the font index on a background thread. Idempotent.
    /// </summary>
    public static void Preload()
    {
        // Exchange makes exactly one caller see 0, so concurrent callers start at most one scan;
        // the flag is never reset.
        if (Interlocked.Exchange(ref preloadStarted, 1) == 0)
        {
            // The task is discarded on purpose: the Lazy holds the result, and any exception is
            // rethrown to the next reader of FontIndex.Value.
            _ = Task.Run(() => _ = FontIndex.Value);
        }
    }

    // The family → file and file → family index of the font folders, built once.
    private static readonly Lazy<(Dictionary<string, string> ByFamily, Dictionary<string, string> FamilyByFile)> FontIndex = new(
        BuildIndex, LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// Family names answered with a fixed font file name, without consulting the index.
    /// </summary>
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        [fa.gx.bD()] = fa.gx.bJ(),
        [fa.gx.bj()] = fa.gx.bK(),
        [fa.gx.bk()] = fa.gx.bL(),
        [fa.gx.bl()] = fa.gx.bM(),
        [fa.gx.bm()] = fa.gx.bN(),
        [fa.gx.bn()] = fa.gx.bO(),
        [fa.gx.bo()] = fa.gx.bP(),
        [fa.gx.bp()] = fa.gx.bQ(),
        [fa.gx.ad()] = fa.gx.bq(),
        [fa.gx.bR()] = fa.gx.br(),
        [fa.gx.bS()] = fa.gx.bs(),
        [fa.gx.bT()] = fa.gx.bt(),
        [fa.gx.bU()] = fa.gx.bu(),
    };

    /// <summary>
    /// A lookup that never waits for the index: an alias is answered at once, a built
    /// index is consulted, and otherwise the background scan is started (see
    /// <see cref="Preload"/>) and null is returned, so a later call can do the real work.
    /// </summary>
    public static string? FileOfNow(string family)
    {
        if (string.IsNullOrWhiteSpace(family)) return null;
        // An alias wins over the index, so its fixed file is answered even where the scan would
        // find another file for that name.
        if (Aliases.TryGetValue(family.Trim(), out var alias)) return alias;
        // IsValueCreated is only true once the index is fully built, so this FileOf call never
        // blocks on a scan still in progress.
        if (FontIndex.IsValueCreated) return FileOf(family);
        // Before the index exists this starts the scan and returns null at once; the caller must
        // be ready to ask again later.
        Preload();
        return null;
    }

    /// <summary>
    /// The system font folders that hold the font <i>files</i>: the Windows fonts
    /// folder and the per-user fonts folder under the local application data.
    /// </summary>
    public static IEnumerable<string> Folders()
    {
        var fonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        // GetFolderPath gives an empty string where the folder is unknown, and an empty path would
        // otherwise be combined into a relative one.
        if (fonts.Length > 0) yield return fonts;
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (local.Length > 0)
        {
            yield return System.IO.Path.Combine(
                local, fa.gx.ei(), fa.gx.eJ(), fa.gx.ej());
        }
    }

    /// <summary>
    /// Runs once, through FamilyList; Skia's own list is preferred and the folder scan only fills
    /// in when Skia reports nothing.
    /// </summary>
    private static IReadOnlyList<string> LoadFamilies()
    {
        // '@'-prefixed families are vertical-writing variants that a style never asks for.
        var set = new SortedSet<string>(StringComparer.CurrentCultureIgnoreCase);
        try
        {
            foreach (var face in SKFontManager.Default.FontFamilies)
            {
                // Trimmed on entry, so the sorted set compares names the same way IsInstalled and
                // Canonical trim the name they look up.
                if (!string.IsNullOrWhiteSpace(face) && face[0] != '@') set.Add(face.Trim());
            }
        }
        catch (Exception e) when (e is InvalidOperationException or DllNotFoundException or TypeInitializationException)
        {
            // No native Skia (headless, unsupported platform): the folder scan below stands in.
        }
        // Reading FontIndex.Value here blocks until the folder scan finishes, so an empty Skia
        // list makes the first Families call as slow as the scan.
        if (set.Count == 0)
        {
            // Skia has nothing to report, but our own scan of the font folders does.
            foreach (var family in FontIndex.Value.ByFamily.Keys) set.Add(family);
        }
        return set.ToArray();
    }

    /// <summary>
    /// The font file indexed for a family name, or null when none is found.
    /// </summary>
    public static string? FileOf(string family)
        => string.IsNullOrWhiteSpace(family)
            || !FontIndex.Value.ByFamily.TryGetValue(family.Trim(), out var file)
            ? null
            : file;

    /// <summary>Inverse of <see cref="FileOf"/> over the same index.</summary>
    public static string? FamilyOf(string file)
        => string.IsNullOrWhiteSpace(file)
            || !FontIndex.Value.FamilyByFile.TryGetValue(System.IO.Path.GetFileName(file.Trim()), out var family)
            ? null : family;
}
