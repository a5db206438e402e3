using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using JalteTia.App.Dialogs;
using JalteTia.App.Services;
using JalteTia.Licensing;

namespace JalteTia.App;

/// <summary>
/// The Avalonia application. On a normal start it shows the startup screen (<see cref="SplashWindow"/>),
/// which validates the licence or asks to sign in while the main window's text engine is prepared;
/// only a released licence opens the main window. A notice-only launch shows the crash notice alone.
/// </summary>
public partial class App : Application
{
    /// <summary>Set by Program for a real session: start through the startup screen.</summary>
    public static bool UseStartupScreen { get; set; }

    /// <summary>Set by Program when the process was relaunched only to show the crash notice.</summary>
    public static bool CrashNoticeOnly { get; set; }

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var args = desktop.Args ?? [];
            if (CrashNoticeOnly) ShowCrashNotice(desktop);
            else if (UseStartupScreen) _ = StartAsync(desktop, args);
            // The main window opens only through the startup screen's licence check.
            else desktop.Shutdown();
        }
        base.OnFrameworkInitializationCompleted();
    }

    private static string? _titleBeforeProgress;

    /// <summary>Shows the progress (percent) of a background install on the main window's title
    /// line; null clears it.</summary>
    public static void ShowInstallProgress(double? percent) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
    {
        if ((Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow is not { } window) return;
        _titleBeforeProgress ??= window.Title;
        window.Title = percent is { } p ? $"{_titleBeforeProgress} — {p:F0}%" : _titleBeforeProgress;
        if (percent is null) _titleBeforeProgress = null;
    });

    /// <summary>The startup screen: validation and preparation run behind it; only a released
    /// licence goes on to the main window, anything else (cancel, close) ends the program.</summary>
    private static async Task StartAsync(IClassicDesktopStyleApplicationLifetime desktop, string[] args)
    {
        // The splash closes before the main window exists, so the program ends only when told.
        desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var environment = LicensingEnvironment.Current;
        ILicenseSession session = new LicenseService(
            new SiteClient(SiteClient.CreateHttpClient(environment.SiteBase, CrashGuard.Version)),
            new AccountStore(AccountStore.DefaultFolder), CrashGuard.Version);
        var splash = new SplashWindow(session, environment);
        desktop.MainWindow = splash;
        splash.Show();
        ValidationResult? result;
        try
        {
            result = await splash.RunAsync(() => Task.Run(() => Prepare(session, environment)));
        }
        catch (Exception ex)
        {
            AppLog.Error("arranque", ex);
            result = null;
        }
        if (result is not { IsReleased: true })
        {
            splash.Close();
            desktop.Shutdown();
            return;
        }
        await splash.WaitMinimumAsync();
        desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
        OpenMainWindow(desktop, args);
        splash.Close();
        if (desktop.MainWindow == splash) desktop.Shutdown();
    }

    /// <summary>Work done while the startup screen runs: the main window's shared state.</summary>
    private static void Prepare(ILicenseSession session, LicensingEnvironment environment)
        => PrepareMainWindow(session, environment);

    /// <summary>The notice-only launch: the previous session's crash report, alone.</summary>
    private static void ShowCrashNotice(IClassicDesktopStyleApplicationLifetime desktop)
    {
        var report = CrashGuard.TakeLastCrash() is { } marker ? CrashGuard.ReportFromMarker(marker) : null;
        if (report is null)
        {
            desktop.Shutdown();
            return;
        }
        var notice = new CrashDialog(report, true);
        desktop.MainWindow = notice;
        notice.Show();
    }

    private static void OpenMainWindow(IClassicDesktopStyleApplicationLifetime desktop, string[] args)
    {
        Window? window = null;
        CreateMainWindow(args, ref window);
        if (window is null) return;
        desktop.MainWindow = window;
        window.Show();
    }

    /// <summary>Hands the main window the licence session, its environment and the text engine
    /// prepared behind the splash (App.MainWindow.cs).</summary>
    static partial void PrepareMainWindow(ILicenseSession session, LicensingEnvironment environment);

    /// <summary>Creates the main window (App.MainWindow.cs).</summary>
    static partial void CreateMainWindow(string[] args, ref Window? window);
}
