using JalteTia.App;
using JalteTia.App.Services;

namespace JalteTia.App.Tests;

// The recovery offer at start rests on this: a marker left by a process that is gone is stale,
// one whose process still runs is not, and the current process's own marker is never counted.
public class SessionMarkerTests
{
    [Fact]
    public void Scan_tells_stale_sessions_from_running_ones()
    {
        var folder = Path.Combine(Path.GetTempPath(), "jt-markers-" + Guid.NewGuid().ToString("N"));
        CrashGuard.RecoveryFolder = folder;
        try
        {
            var started = DateTime.UtcNow;
            SessionMarker.Begin(100, started);
            SessionMarker.Begin(200, started);
            SessionMarker.Begin(300, started);

            var (running, stale) = SessionMarker.Scan(300, s => s.ProcessId == 200);

            Assert.Equal([200], running.Select(s => s.ProcessId));
            Assert.Equal([100], stale.Select(s => s.ProcessId));

            SessionMarker.Forget(stale[0]);
            SessionMarker.End(200);
            Assert.Equal((0, 0), (SessionMarker.Scan(300, _ => true).Running.Count, SessionMarker.Scan(300, _ => false).Stale.Count));
        }
        finally
        {
            CrashGuard.RecoveryFolder = CrashGuard.DefaultRecoveryFolder;
            Directory.Delete(folder, true);
        }
    }
}
