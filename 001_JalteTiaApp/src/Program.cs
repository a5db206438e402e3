using Avalonia;
using System.Runtime.InteropServices;
using JalteTia.App.Services;
using JalteTia.Geo.Projections;
using JalteTia.Rendering.Settings;

namespace JalteTia.App;

internal static class Program
{
    /// <summary>Files beside the executable without which the program cannot start; checked
    /// before anything else loads.</summary>
    private static readonly string[] Referenced =
    [
        "DocumentFormat.OpenXml.dll",
    ];

    /// <summary>How the window composes, as described by the presentation setup chosen in
    /// <see cref="BuildAvaloniaApp"/>.</summary>
    public static string CompositionDescription { get; private set; } = "(unknown)";

    /// <summary>Entry point: refuses to start when a required file is missing, otherwise runs
    /// the application.</summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // Checked first, so a missing file reads as a message box naming it rather than a
        // loader crash.
        if (OperatingSystem.IsWindows())
        {
            // Only the first missing file is reported; the rest surface on the next launch.
            var missing = Referenced.FirstOrDefault(n => !File.Exists(Path.Combine(AppContext.BaseDirectory, n)));
            if (missing is not null)
            {
                // A native box is used because Avalonia is not running yet, and the file check
                // must not depend on assemblies that may be absent.
                _ = MessageBoxW(nint.Zero,
                    "Esta compilação está incompleta: falta '" + missing + "' na pasta do programa " +
                    "(dependência dinâmica ausente — gere a build com o seletor do projeto via " +
                    "tools/configure-and-build.ps1, que copia o pacote). O programa vai encerrar.",
                    "Compilação incompleta", 0x10 /* MB_ICONERROR */);
                // Exit code 2 distinguishes an incomplete install from a normal exit.
                return 2;
            }
        }

        return RunApp(args);
    }

    /// <summary>The whole application body, kept out of line from <see cref="Main"/>.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static int RunApp(string[] args)
    {
        // Handlers go in before anything else so even the notice-only and forwarding paths are
        // covered.
        CrashGuard.InstallProcessHandlers();
        // A notice-only launch: the previous session already crashed, so only the notice is shown.
        if (args.Contains(CrashGuard.NoticeArgument, StringComparer.OrdinalIgnoreCase))
        {
            App.CrashNoticeOnly = true;
            // Returns before the session marker, exit hook and recovery flags are set, so showing
            // the notice does not itself count as a session.
            return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }

        // A file double-click while JalteTia is already running gets handed to the open window
        // instead of booting a second full process.
        if (args is [{ } fileArg]
            && File.Exists(fileArg)
            && SingleInstance.TryForward(fileArg, 500))
        {
            AppLog.Info("entregue à instância já aberta: " + fileArg);
            return 0;
        }

        // Armed only once a real session is about to start.
        UnexpectedExit.InstallProcessExitHook();
        CrashGuard.NoticeOnFatal = true;
        // The main window's recovery offer and layout restore are armed by App when it creates
        // the main window for this session (App.MainWindow.cs).

        var startedUtc = DateTime.UtcNow;
        AppLog.Info($"processo iniciado: v{CrashGuard.Version} pid {Environment.ProcessId}, args [{string.Join(' ', args)}");
        // Begun before the window opens and ended only after a normal loop exit, so a leftover
        // marker indicates the process did not end normally.
        SessionMarker.Begin(Environment.ProcessId, startedUtc);
        DatumGrids.Configure(DatumGrids.DefaultFolders());
        // Route the catalogue's diagnostics through the app log.
        JalteTia.Assistant.Engineering.BrandDefaults.Log = AppLog.Warn;
        // Register the managed raster decoders before the window opens.
        JalteTia.Rendering.Raster.SkiaRasterCodecs.Register();
        // Background raster loads run supervised, off the calling thread.
        JalteTia.Rendering.RasterImageCache.RunBackground = (name, work, ct) =>
            Task.Run(() => BackgroundWork.GuardAsync(name, () => work(ct)), ct);
        // Grid state is logged off the startup path so loading the grids does not delay the
        // window.
        BackgroundWork.Run("estado das grades de datum", () =>
        {
            LogGridState();
            return System.Threading.Tasks.Task.CompletedTask;
        });
        App.UseStartupScreen = true;

        // Blocks until the last window closes.
        var exitCode = BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

        // Only reached when the loop exited normally, so a crash or a killed process leaves the
        // mark in place.
        UnexpectedExit.MarkNormalEnd();
        AppLog.Info($"processo encerrado: código {exitCode}, sessão de {(DateTime.UtcNow - startedUtc).TotalMinutes:F1} min");
        SessionMarker.End(Environment.ProcessId);
        return exitCode;
    }

    /// <summary>Logs, for each datum with a shift grid, whether its grid was loaded and from
    /// where, or the last error the grid lookup reported.</summary>
    private static void LogGridState()
    {
        // Only these two datums have shift grids to report on.
        foreach (var datum in new[] { GeodeticDatum.Sad69, GeodeticDatum.CorregoAlegre })
        {
            var grid = datum.Grid;
            AppLog.Info(grid is null
                ? $"grade NTv2 de {datum.Name}: NÃO carregada — " + (DatumGrids.LastError is { } failure ? $"nenhuma arquivo em {failure}" : string.Empty)
                : $"grade NTv2 de {datum.Name}: carregada de {grid.Path}");
        }
    }

    /// <summary>The Avalonia application.</summary>
    public static AppBuilder BuildAvaloniaApp()
    {
        var builder = AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
        // On Windows the composition options come from the display settings.
        if (OperatingSystem.IsWindows())
        {
            // Missing display settings fall back to defaults rather than failing startup.
            var display = JalteTiaSettings.Load().Display ?? new JalteTiaSettings.DisplaySection();

            var setup = PresentationSetup.Default(
                display.LowLatency ? PresentationSetup.LowLatencyNative : PresentationSetup.DefaultNative,
                display.Gpu);
            builder = builder.With(setup.Options);
            // Left as "(unknown)" off Windows, where no presentation setup is chosen.
            CompositionDescription = setup.Description;
        }
        return builder;
    }

    /// <summary>The native message box used before the application is running.</summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint hWnd, string text, string caption, uint type);
}
