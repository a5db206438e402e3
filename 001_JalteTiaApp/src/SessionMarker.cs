using System.Text.Json;
using JalteTia.App.Services;

namespace JalteTia.App;

/// <summary>A running (or left over) session of the program, as its marker file records it.</summary>
public sealed record SessionInfo(int ProcessId, string Version, DateTime StartedUtc)
{
    /// <summary>The marker file of this session.</summary>
    public string Path => SessionMarker.FileOf(ProcessId);
}

/// <summary>
/// One marker file per running process, written when the session begins and removed when it ends
/// normally; a marker whose process is gone tells that the session did not end normally.
/// </summary>
public static class SessionMarker
{
    /// <summary>Where the markers are kept.</summary>
    public static string Folder => Path.Combine(CrashGuard.RecoveryFolder, "sessions");

    internal static string FileOf(int processId) => Path.Combine(Folder, processId + ".json");

    /// <summary>Writes the marker of this process.</summary>
    public static void Begin(int processId, DateTime startedUtc)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(FileOf(processId), JsonSerializer.Serialize(new SessionInfo(processId, CrashGuard.Version, startedUtc)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("marcador da sessão: " + ex.Message);
        }
    }

    /// <summary>Removes the marker of this process after a normal end.</summary>
    public static void End(int processId) => Delete(FileOf(processId));

    /// <summary>Removes a left-over marker once it has been dealt with.</summary>
    public static void Forget(SessionInfo session) => Delete(session.Path);

    /// <summary>The markers of the other processes: those still alive, and the stale ones whose
    /// process is gone.</summary>
    public static (List<SessionInfo> Running, List<SessionInfo> Stale) Scan(int currentProcessId, Func<SessionInfo, bool> isAlive)
    {
        var running = new List<SessionInfo>();
        var stale = new List<SessionInfo>();
        if (!Directory.Exists(Folder)) return (running, stale);
        foreach (var file in Directory.EnumerateFiles(Folder, "*.json"))
        {
            SessionInfo? session;
            try
            {
                session = JsonSerializer.Deserialize<SessionInfo>(File.ReadAllText(file));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                AppLog.Warn("marcador ilegível " + file + ": " + ex.Message);
                continue;
            }
            if (session is null || session.ProcessId == currentProcessId) continue;
            (isAlive(session) ? running : stale).Add(session);
        }
        return (running, stale);
    }

    private static void Delete(string file)
    {
        try
        {
            File.Delete(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("marcador da sessão: " + ex.Message);
        }
    }
}
