using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Localization;

namespace JalteTia.Assistant.Mcp;

/// <summary>
/// One running JalteTia Assistant's advertisement. Each instance writes this file into a shared
/// folder, and other processes enumerate that folder to find the pipes they can connect to.
/// </summary>
public sealed record InstanceInfo
{
    /// <summary>Prefix of a published assistant's pipe.</summary>
    public const string PipePrefix = "JalteTia.Assistente.";

    /// <summary>
    /// Indented output keeps the advertisement readable when someone opens the file by hand;
    /// readers do not depend on the layout.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>
    /// The JSON names are the file format shared with other processes, so renaming a property must
    /// not change these attributes.
    /// </summary>
    [JsonPropertyName("pid")]
    public int ProcessId { get; init; }

    /// <summary>The full pipe name.</summary>
    [JsonPropertyName("pipe")]
    public string Pipe { get; init; } = "";

    /// <summary>The drawing the instance had open when it advertised itself — label only, may be stale.</summary>
    [JsonPropertyName("desenho")]
    public string Drawing { get; init; } = "";

    /// <summary>
    /// List orders by this value, so it decides which instance is offered first.
    /// </summary>
    [JsonPropertyName("inicio")]
    public DateTime StartedUtc { get; init; }

    /// <summary>The pipe name a given process serves on.</summary>
    public static string PipeName(int processId)
        => PipePrefix + processId.ToString(CultureInfo.InvariantCulture);

    /// <summary>Default folder the advertisements live in.</summary>
    public static string DefaultFolder()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            StringTable.GetString903(), StringTable.GetString904(), StringTable.GetString905());

    /// <summary>
    /// The file is named after the pid, which is how Prune checks that an advertisement sits under
    /// its own pid.
    /// </summary>
    public static string FileFor(string folder, int processId)
        => Path.Combine(folder, processId.ToString(CultureInfo.InvariantCulture) + StringTable.GetString906());

    /// <summary>Writes (or refreshes) this instance's advertisement. An I/O failure propagates.</summary>
    public void Write(string folder)
    {
        // Creating the folder first means the very first instance on a machine can advertise
        // without any setup step.
        Directory.CreateDirectory(folder);
        var file = FileFor(folder, ProcessId);
        var tmp = file + StringTable.GetString907();
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Options));
        // The JSON is written to a side file and then moved over the real one, so a reader listing
        // the folder never parses a half-written advertisement; a crash leaves only the side file,
        // which Prune removes.
        File.Move(tmp, file, overwrite: true);
    }

    /// <summary>Removes an instance's advertisement. Best-effort: locked or missing files are ignored.</summary>
    public static void Delete(string folder, int processId)
    {
        try
        {
            File.Delete(FileFor(folder, processId));
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Live instances: every advertisement whose process is still running. Results are newest
    /// first. Unreadable files are skipped rather than failing the whole list.
    /// </summary>
    public static IReadOnlyList<InstanceInfo> List(string folder, Func<int, bool>? isAlive = null)
    {
        // With no delegate, liveness is just "still running"; tests can pass their own check.
        isAlive ??= Alive;
        var found = new List<InstanceInfo>();
        if (!Directory.Exists(folder))
            return found;

        foreach (var file in Directory.EnumerateFiles(folder, StringTable.GetString908()))
        {
            try
            {
                var info = JsonSerializer.Deserialize<InstanceInfo>(File.ReadAllText(file));
                // A pid of zero or less, or a pipe without the expected prefix, is never offered,
                // even if the process it names is running.
                if (info is not null && info.ProcessId > 0
                    && info.Pipe.StartsWith(PipePrefix, StringComparison.Ordinal) && isAlive(info.ProcessId))
                    found.Add(info);
            }
            catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
            {
            }
        }

        var ordered = new List<InstanceInfo>();
        // Copying into a fresh list before wrapping it keeps the returned view apart from the
        // working list.
        ordered.AddRange(found.OrderByDescending(i => i.StartedUtc));
        return new ReadOnlyListView<InstanceInfo>(ordered);
    }

    /// <summary>
    /// Removes every stale advertisement in a folder and returns how many were removed.
    /// <para>
    /// Temporary files left from <see cref="Write"/> are always removed. An advertisement is kept
    /// only when it parses, names a positive pid and a pipe with the expected prefix, is stored
    /// under its own pid, and that pid passes <paramref name="isOurs"/>; anything else is deleted.
    /// Files that cannot be touched are skipped silently and swept by a later pass.
    /// </para>
    /// </summary>
    public static int Prune(string folder, Func<int, bool>? isOurs = null)
    {
        // With no delegate, Ours decides, which is stricter than Alive because it also checks the
        // process name.
        isOurs ??= Ours;
        if (!Directory.Exists(folder))
            return 0;

        var removed = 0;
        // The second pattern picks up the side files from Write, which the first pattern does not
        // match.
        foreach (var file in Directory.EnumerateFiles(folder, StringTable.GetString908())
                     .Concat(Directory.EnumerateFiles(folder, StringTable.GetString909())))
        {
            try
            {
                var ours = false;
                // A side file left from Write is never parsed, so ours stays false and it is
                // always deleted.
                if (!file.EndsWith(StringTable.GetString907(), StringComparison.OrdinalIgnoreCase))
                {
                    var info = JsonSerializer.Deserialize<InstanceInfo>(File.ReadAllText(file));
                    // All five checks must hold to keep a file; a file stored under another pid's
                    // name is deleted even when its content is valid, so two files cannot
                    // advertise the same pid.
                    ours = info is not null && info.ProcessId > 0
                        && info.Pipe.StartsWith(PipePrefix, StringComparison.Ordinal)
                        && Path.GetFileNameWithoutExtension(file)
                            == info.ProcessId.ToString(CultureInfo.InvariantCulture)
                        && isOurs(info.ProcessId);
                }
                if (!ours)
                {
                    File.Delete(file);
                    removed++;
                }
            }
            catch (JsonException)
            {
                // A file that fails to parse is a leftover from a crash mid-write.
                Sweep(file, ref removed);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }
        return removed;
    }

    private static void Sweep(string file, ref int removed)
    {
        try
        {
            File.Delete(file);
            removed++;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Whether <paramref name="processId"/> is an assistant host — this process, or a running
    /// process whose name carries the host's prefix and is not the MCP host.
    /// A pid that is dead, unreadable, or some other program is not ours.
    /// </summary>
    private static bool Ours(int processId)
    {
        // The current process counts as ours without a lookup, so an instance never prunes its own
        // advertisement.
        if (processId == Environment.ProcessId)
            return true;
        try
        {
            using var process = System.Diagnostics.Process.GetProcessById(processId);
            // The name must start with the host prefix and must not contain the MCP host marker,
            // so a pid reused by another program, or by the MCP host itself, counts as stale.
            return !process.HasExited
                && process.ProcessName.StartsWith(StringTable.GetString903(), StringComparison.OrdinalIgnoreCase)
                && !process.ProcessName.Contains(StringTable.GetString910(), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException
            or System.ComponentModel.Win32Exception)
        {
            // No such process, or one that has exited since we asked — either way it is dead.
            return false;
        }
    }

    /// <summary>True when the process is still running. A pid this library may not inspect is dead for our purposes.</summary>
    private static bool Alive(int processId)
    {
        try
        {
            using var process = System.Diagnostics.Process.GetProcessById(processId);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }
}
