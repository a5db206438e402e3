using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using JalteTia.Core.Entities;

[assembly: AvaloniaTestApplication(typeof(JalteTia.App.Tests.HeadlessApp))]

namespace JalteTia.App.Tests;

/// <summary>The program's own App (its styles and resources) on the headless platform.</summary>
public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

// Behind the licence gate: the splash has released the licence, and App now creates the main
// window as App.CreateMainWindow does (no session is made to pass here).
public class MainWindowCommandLineTests
{
    [AvaloniaFact(Skip = "hidden strings: the constructor stops in SetupDocking -> CreateGeoPanel -> GeoPanel..ctor (Dialogs/GeoPanel.cs:121), new ColumnDefinitions(cpk.iqh.RS()): the getter's name is not a column list, so FormatException 'RS'")]
    public void Line_then_erase_typed_at_the_command_line()
    {
        var window = new MainWindow([]);
        window.Show();
        var input = window.FindControl<TextBox>("GBO")!;

        Type(window, input, "LINE");
        Type(window, input, "0,0");
        Type(window, input, "10,0");
        Type(window, input, "");
        var line = Assert.IsType<Line>(Assert.Single(window.Document.ModelSpace.Entities));
        Assert.Equal((0.0, 10.0), (line.Start.X, line.End.X));

        Type(window, input, "ERASE");
        Type(window, input, "5,0");     // picks the line at a point on it
        Type(window, input, "");
        Assert.Empty(window.Document.ModelSpace.Entities);
    }

    /// <summary>Types the text into the command line and presses Enter, as a user does.</summary>
    private static void Type(Window window, TextBox input, string text)
    {
        input.Focus();
        if (text.Length > 0) window.KeyTextInput(text);
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        window.KeyReleaseQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
    }
}
