using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia;

namespace JalteTia.App.Docking;

/// <summary>
/// Persists the current interface layout and named workspaces under the user's
/// application settings as one <c>interface-layout.json</c>. Load returns
/// <see langword="null"/> when nothing valid exists — callers keep the panels'
/// defaults then. The folder is a settable static root so headless tests never
/// touch the real profile.
/// </summary>
public static class InterfaceLayoutStore
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    public static string Folder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JalteTia");

    public static string FilePath => Path.Combine(Folder, "interface-layout.json");

    private sealed class FileModel
    {
        [JsonPropertyName("current")]
        public InterfaceLayout? Current { get; set; }

        [JsonPropertyName("workspaces")]
        public Dictionary<string, InterfaceLayout> Workspaces { get; set; } = new(StringComparer.CurrentCultureIgnoreCase);

        /// <summary>Hidden optional status controls; absent = the controls'
        /// defaults.</summary>
        [JsonPropertyName("statusBarHidden")]
        public List<string>? StatusBarHidden { get; set; }
    }

    /// <summary>
    /// Any read or parse failure, or a missing file, yields an empty model, so the next save
    /// overwrites an unreadable file.
    /// </summary>
    private static FileModel LoadFile()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                return JsonSerializer.Deserialize<FileModel>(Rendering.Settings.JalteTiaSettings.ReadShared(FilePath), Options)
                    ?? new FileModel();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Services.AppLog.Warn("interface layout: could not read " + FilePath + ": " + ex.Message);
        }
        return new FileModel();
    }

    private static void SaveFile(FileModel model)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            var path = FilePath;
            // Write-then-replace (Move overwrite): an interrupted save leaves
            // the old file intact instead of half a JSON.
            var temp = path + ".tmp" + Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".json";
            File.WriteAllText(temp, JsonSerializer.Serialize(model, Options));
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Services.AppLog.Warn("interface layout: could not write " + FilePath + ": " + ex.Message);
        }
    }

    /// <summary>The saved current layout, or <see langword="null"/> when absent.</summary>
    public static InterfaceLayout? LoadCurrent()
    {
        var current = LoadFile().Current;
        // A layout from another version is treated as absent rather than migrated.
        return current is null || current.Version != InterfaceLayout.CurrentVersion ? null : current;
    }

    /// <summary>
    /// Every save reloads the file first, so saving one section keeps the others as they were on
    /// disk.
    /// </summary>
    public static void SaveCurrent(InterfaceLayout layout)
    {
        var model = LoadFile();
        model.Current = layout;
        SaveFile(model);
    }

    /// <summary>The hidden optional status controls; null = defaults.</summary>
    public static List<string>? LoadStatusBarHidden() => LoadFile().StatusBarHidden;

    public static void SaveStatusBarHidden(List<string> hidden)
    {
        var model = LoadFile();
        model.StatusBarHidden = hidden;
        SaveFile(model);
    }

    public static IReadOnlyList<string> WorkspaceNames()
    {
        // Sorted with the current culture for display, independent of the dictionary's comparer.
        return [.. LoadFile().Workspaces.Keys.Order(StringComparer.CurrentCulture)];
    }

    public static InterfaceLayout? LoadWorkspace(string name)
    {
        return LoadFile().Workspaces.TryGetValue(name, out var layout) ? layout : null;
    }

    public static void SaveWorkspace(string name, InterfaceLayout layout)
    {
        var model = LoadFile();
        model.Workspaces[name] = layout;
        SaveFile(model);
    }

    public static bool DeleteWorkspace(string name)
    {
        var model = LoadFile();
        if (!model.Workspaces.Remove(name))
        {
            return false;
        }

        SaveFile(model);
        return true;
    }

    /// <summary>
    /// Keeps a saved rectangle reachable on the working areas: the title strip
    /// must be grabbable (some part of its top inside a working area), otherwise
    /// the rectangle is centred on the first working area.
    /// </summary>
    public static Rect KeepVisible(Rect saved, IReadOnlyList<Rect> workingAreas)
    {
        if (workingAreas.Count == 0)
        {
            return saved;
        }

        // Sizes are floored at 160 by 120 so a tiny saved window is still usable.
        var size = new Size(
            Math.Max(160, saved.Width),
            Math.Max(120, saved.Height));
        // The grip is the 24-pixel top strip inset 40 pixels on each side, at least 1 wide; for a
        // 320-wide window it is 240 wide.
        var grip = new Rect(saved.X + 40, saved.Y, Math.Max(1, size.Width - 80), 24);
        // NaN coordinates count as off screen, which sends a first-load rectangle to the centre
        // branch.
        var onScreen = !double.IsNaN(saved.X)
                       && !double.IsNaN(saved.Y)
                       && workingAreas.Any(area => area.Intersects(grip));
        if (onScreen)
        {
            return new Rect(saved.Position, size);
        }

        // Not reachable (monitor removed, shifted, or the unset NaN position
        // on first load): centre on the first working area.
        var area0 = workingAreas[0];
        // Example: a 900 by 700 window on a 1280 by 600 area becomes 900 by 600 placed at x 190, y
        // 0 from the area's origin.
        var w = Math.Min(size.Width, area0.Width);
        var h = Math.Min(size.Height, area0.Height);
        return new Rect(
            area0.X + ((area0.Width - w) / 2),
            area0.Y + ((area0.Height - h) / 2),
            w,
            h);
    }
}
