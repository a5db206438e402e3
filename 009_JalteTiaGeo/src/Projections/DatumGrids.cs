namespace JalteTia.Geo.Projections;

/// <summary>
/// The horizontal shift grids (NTv2 as GeoTIFF or .loa) of the Brazilian classic datums. The
/// grids are data the user supplies: they are looked up by name in the folders given to
/// <see cref="Configure"/>, loaded once and kept.
/// </summary>
public static class DatumGrids
{
    private static readonly object gate = new();
    private static IReadOnlyList<string> folders = [];
    private static readonly Dictionary<string, HorizontalShiftGrid?> loaded = new(StringComparer.Ordinal);

    /// <summary>Why the last lookup found no grid (the folders searched, or the load error);
    /// null after a lookup that found one.</summary>
    public static string? LastError { get; private set; }

    /// <summary>The folders searched by default: "Grids" beside the program and in the user's
    /// application data.</summary>
    public static IReadOnlyList<string> DefaultFolders() =>
    [
        Path.Combine(AppContext.BaseDirectory, "Grids"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalteTia", "Grids"),
    ];

    /// <summary>Sets the folders to search; grids already loaded are forgotten.</summary>
    public static void Configure(IEnumerable<string> searchFolders)
    {
        lock (gate)
        {
            folders = searchFolders.Where(f => !string.IsNullOrWhiteSpace(f)).ToList();
            loaded.Clear();
        }
    }

    /// <summary>The grid file names that serve a datum, most precise first; empty when none.</summary>
    public static IReadOnlyList<string> FileNamesFor(GeodeticDatum datum) => datum.Ellipsoid.Name switch
    {
        _ when datum.IsSirgas => [],
        "GRS-67 modificado" or "GRS67" => ["br_ibge_SAD69_003.tif", "SAD69_003.loa"],
        "International 1924" => ["br_ibge_CA61_003.tif", "CA61_003.loa"],
        _ => [],
    };

    /// <summary>The loaded grid of a datum, or null when no folder holds one.</summary>
    public static HorizontalShiftGrid? Find(GeodeticDatum datum)
    {
        var names = FileNamesFor(datum);
        if (names.Count == 0) return null;
        lock (gate)
        {
            if (loaded.TryGetValue(datum.Name, out var known)) return known;
            HorizontalShiftGrid? grid = null;
            LastError = string.Join("; ", folders);
            foreach (var folder in folders)
            {
                foreach (var name in names)
                {
                    var path = Path.Combine(folder, name);
                    if (!File.Exists(path)) continue;
                    try
                    {
                        grid = HorizontalShiftGrid.Load(path);
                        LastError = null;
                    }
                    catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
                    {
                        LastError = path + ": " + ex.Message;
                    }
                    if (grid != null) break;
                }
                if (grid != null) break;
            }
            loaded[datum.Name] = grid;
            return grid;
        }
    }
}
