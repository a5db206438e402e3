using System.Globalization;
using JalteTia.App.Services;

namespace JalteTia.App;

/// <summary>
/// Notes a process end that did not pass through the normal end of the main loop, and writes the
/// report of a session found to have ended that way.
/// </summary>
public static class UnexpectedExit
{
    private static int _normalEnd;
    private static int _installed;

    /// <summary>Hooks the process exit: an exit before <see cref="MarkNormalEnd"/> is logged.</summary>
    public static void InstallProcessExitHook()
    {
        if (Interlocked.Exchange(ref _installed, 1) == 1) return;
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            if (Volatile.Read(ref _normalEnd) == 0)
                AppLog.Warn("processo encerrado fora do fim normal do programa (pid " + Environment.ProcessId + ")");
        };
    }

    /// <summary>Records that the main loop ended normally.</summary>
    public static void MarkNormalEnd() => Volatile.Write(ref _normalEnd, 1);

    /// <summary>Writes the report of <paramref name="session"/>, found ended without closing at
    /// <paramref name="detectedUtc"/>; returns the report file, or null when it could not be written.</summary>
    public static string? WriteReport(SessionInfo session, DateTime detectedUtc)
    {
        try
        {
            Directory.CreateDirectory(AppLog.Directory);
            var file = Path.Combine(AppLog.Directory, string.Create(CultureInfo.InvariantCulture,
                $"unexpected-exit-{session.ProcessId}-{session.StartedUtc:yyyyMMdd-HHmmss}.txt"));
            File.WriteAllText(file, string.Create(CultureInfo.InvariantCulture,
                $"Sessão sem fim normal\nProcesso: {session.ProcessId}\nVersão:   {session.Version}\nInício:   {session.StartedUtc:O}\nDetetado: {detectedUtc:O}\n"));
            return file;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("relatório de sessão sem fim normal: " + ex.Message);
            return null;
        }
    }
}
