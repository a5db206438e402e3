using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using JalteTia.App.Dialogs;
using JalteTia.Licensing;

namespace JalteTia.App.Tests;

// The start: a preparation that fails while the startup screen validates does not end the start
// before the user is asked to sign in; the screen still waits on the sign-in (no account is stored).
public class SplashStartTests
{
    [AvaloniaFact]
    public async Task A_failed_preparation_still_leaves_the_sign_in_to_the_user()
    {
        var folder = Path.Combine(Path.GetTempPath(), "jt-account-" + Guid.NewGuid().ToString("N"));
        ILicenseSession session = new LicenseService(
            new SiteClient(SiteClient.CreateHttpClient(new Uri("http://127.0.0.1:9/"), "1.0")), new AccountStore(folder), "1.0");
        var splash = new SplashWindow(session, LicensingEnvironment.Current);
        splash.Show();

        var run = splash.RunAsync(() => Task.FromException(new InvalidOperationException("preparation")));
        for (int i = 0; i < 300 && splash.View == SplashWindow.LoadingView && !run.IsCompleted; i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }

        Assert.False(run.IsCompleted);
        Assert.Equal(SplashWindow.LoginView, splash.View);
        splash.Close();
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }
}
