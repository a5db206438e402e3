/*
 * Keeps a discovery folder with one JSON record per running process, holding its pid, pipe name, a
 * drawing and a UTC start time. A process registers with Write, which first writes a side file and
 * then renames it over the final file, and unregisters with Delete. Readers call List to get the
 * records of live processes, newest first. Prune deletes side-file leftovers, unreadable files and
 * records whose pid fails a stricter process check. File names are the decimal pid plus a fixed
 * extension, so FileFor ties each record to its process.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalteTia.Assistant.Mcp;

/// <summary>
/// Identifica uma instancia em execucao registrada na pasta de descoberta;
/// instancias mortas sao descartadas.
/// </summary>
public sealed record InstanceInfo
{
    /// Prefixo comum dos nomes de pipe.
    public const string PipePrefix = "JalteTia.Assistente.";

    /// <summary>
    /// Only Write uses these options, and indentation only affects layout; the Deserialize calls
    /// use default options and rely on the JsonPropertyName attributes alone.
    /// </summary>
    static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    [JsonPropertyName("pid")]
    public int ProcessId { get; init; }

    [JsonPropertyName("pipe")]
    public string Pipe { get; init; } = string.Empty;

    [JsonPropertyName("desenho")]
    public string Drawing { get; init; } = string.Empty;

    /// <summary>
    /// Sort key for List, compared as stored, with no Kind conversion.
    /// </summary>
    [JsonPropertyName("inicio")]
    public DateTime StartedUtc { get; init; }

    /// <summary>Nome de pipe padrao para um processo.</summary>
    public static string PipeName(int processId)
    {
        // Invariant culture keeps the digits plain, so pid 4321 gives PipePrefix followed by
        // "4321", the form List and Prune test for.
        return PipePrefix + processId.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Pasta canonica do descobrimento dentro do perfil do usuario.</summary>
    public static string DefaultFolder()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Resources.StringResources.GetString1(), Resources.StringResources.GetString2(), Resources.StringResources.GetString3());
    }

    public static string FileFor(string folder, int processId)
    {
        // The name carries the pid, so pid 4321 gives "4321" plus the fixed extension, and Prune
        // checks this match.
        return Path.Combine(folder, processId.ToString(CultureInfo.InvariantCulture) + Resources.StringResources.GetString4());
    }

    /// <summary>
    /// Grava o arquivo via rename atomico — leitores nunca veem JSON parcial.
    /// </summary>
    public void Write(string folder)
    {
        Directory.CreateDirectory(folder);
        string file = FileFor(folder, ProcessId);
        // The side path is the final path plus an extra suffix, and Prune treats any file ending
        // in that suffix as a leftover.
        string path = file + Resources.StringResources.GetString5();
        File.WriteAllText(path, JsonSerializer.Serialize(this, JsonOpts));
        // Rename with overwrite replaces an earlier record for the same pid in one step, so a
        // reader finds either the old JSON or the new one.
        File.Move(path, file, overwrite: true);
    }

    public static void Delete(string folder, int processId)
    {
        // File.Delete does nothing for an absent file, and IO or permission errors (including a
        // missing folder) are swallowed, so unregistering never throws.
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
    /// Lista as instancias registradas, da mais recente para a mais antiga. Arquivos malformados
    /// ou de processos encerrados são ignorados.
    /// </summary>
    public static IReadOnlyList<InstanceInfo> List(string folder, Func<int, bool>? isAlive = null)
    {
        // An injected probe replaces the default, which only checks that the pid maps to a process
        // that has not exited, not which program it is.
        isAlive ??= Alive;
        List<InstanceInfo> list = new List<InstanceInfo>();
        // A missing folder means no instances, and an empty list comes back instead of an
        // exception.
        if (!Directory.Exists(folder))
        {
            return list;
        }
        foreach (string item in Directory.EnumerateFiles(folder, Resources.StringResources.GetString6()))
        {
            try
            {
                // A file that is locked, gone or not valid JSON is skipped by the catch below and
                // left in place.
                InstanceInfo? instanceInfo = JsonSerializer.Deserialize<InstanceInfo>(File.ReadAllText(item));
                // A JSON literal null deserializes to null and is skipped here, as is a zero or
                // negative pid.
                if (instanceInfo != null && instanceInfo.ProcessId > 0 && instanceInfo.Pipe.StartsWith(PipePrefix, StringComparison.Ordinal) && isAlive(instanceInfo.ProcessId))
                {
                    list.Add(instanceInfo);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is JsonException || ex is UnauthorizedAccessException)
            {
            }
        }
        List<InstanceInfo> list2 = new List<InstanceInfo>();
        // OrderByDescending is stable, so equal start times keep enumeration order; starts at
        // 10:00 and 10:05 list the 10:05 record first.
        list2.AddRange(list.OrderByDescending((InstanceInfo b) => b.StartedUtc));
        // The copy is wrapped read-only, so callers cannot change it.
        return list2.AsReadOnly();
    }

    /// <summary>
    /// Remove arquivos temporarios, malformados ou de processos que nao sao instancias vivas,
    /// e retorna quantos arquivos foram apagados.
    /// </summary>
    public static int Prune(string folder, Func<int, bool>? isOurs = null)
    {
        // The default check is isOurCad, which is stricter than List's Alive because it also
        // inspects the process name.
        if (isOurs == null)
        {
            isOurs = isOurCad;
        }
        if (!Directory.Exists(folder))
        {
            return 0;
        }
        int num = 0;
        foreach (string item in Directory.EnumerateFiles(folder, Resources.StringResources.GetString6()).Concat(Directory.EnumerateFiles(folder, Resources.StringResources.GetString7())))
        {
            try
            {
                bool keep = false;
                // Side files are never parsed: keep stays false and they are deleted.
                if (!item.EndsWith(Resources.StringResources.GetString5(), StringComparison.OrdinalIgnoreCase))
                {
                    InstanceInfo? instanceInfo = JsonSerializer.Deserialize<InstanceInfo>(File.ReadAllText(item));
                    // On top of List's checks, the file name without its extension must equal the
                    // pid, so a record for pid 4321 stored under another name is removed even
                    // while 4321 runs.
                    keep = instanceInfo != null && instanceInfo.ProcessId > 0 && instanceInfo.Pipe.StartsWith(PipePrefix, StringComparison.Ordinal) && Path.GetFileNameWithoutExtension(item) == instanceInfo.ProcessId.ToString(CultureInfo.InvariantCulture) && isOurs(instanceInfo.ProcessId);
                }
                if (!keep)
                {
                    File.Delete(item);
                    num++;
                }
            }
            catch (JsonException)
            {
                // Corrupt JSON is deleted and counted, but if that delete fails the file stays and
                // is not counted.
                try
                {
                    File.Delete(item);
                    num = num + 1;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
            }
        }
        // The count covers only successful deletions, and files that hit IO or permission errors
        // are left alone.
        return num;
    }

    /// <summary>
    /// The current process always passes. Any other pid must still be running, with a name that
    /// starts with the same resource string used as the first segment of DefaultFolder and that
    /// lacks a second one.
    /// </summary>
    static bool isOurCad(int pid)
    {
        if (pid == Environment.ProcessId)
        {
            return true;
        }
        try
        {
            using Process process = Process.GetProcessById(pid);
            return !process.HasExited && process.ProcessName.StartsWith(Resources.StringResources.GetString1(), StringComparison.OrdinalIgnoreCase) && !process.ProcessName.Contains(Resources.StringResources.GetString8(), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException || ex is Win32Exception)
        {
            // A pid with no process, one that exits while being inspected, or one whose details
            // can't be read counts as not ours.
            return false;
        }
    }

    /// <summary>
    /// Used only by List, where any failure to look up the pid reads as dead.
    /// </summary>
    static bool Alive(int pid)
    {
        try
        {
            using Process process = Process.GetProcessById(pid);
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
        catch (Win32Exception)
        {
            return false;
        }
    }
}
