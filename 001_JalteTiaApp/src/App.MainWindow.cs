using Avalonia.Controls;
using JalteTia.Licensing;
using JalteTia.Rendering.Settings;
using JalteTia.Rendering.Text;

namespace JalteTia.App;

/// <summary>The App's side of the main window: what it prepares while the splash runs, and
/// <c>new MainWindow(args)</c>.</summary>
public partial class App
{
    static partial void PrepareMainWindow(ILicenseSession session, LicensingEnvironment environment)
    {
        MainWindow.LicenseSession = session;
        MainWindow.LicenseEnvironment = environment;
        MainWindow.PreparedTextEngine = new SkiaTextEngine(JalteTiaSettings.Load().ToFontOptions());
    }

    static partial void CreateMainWindow(string[] args, ref Window? window)
    {
        // Armed only for a real session (the startup screen), as Program did before the loop.
        if (UseStartupScreen)
        {
            MainWindow.OfferRecoveryOnStart = true;
            MainWindow.RestoreInterfaceLayout = true;
        }
        window = new MainWindow(args);
    }
}
