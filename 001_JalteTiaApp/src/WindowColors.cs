using JalteTia.Rendering;

namespace JalteTia.App;

/// <summary>The colour contexts of <see cref="WindowColorScheme"/> under the names MainWindow reads them by.</summary>
internal static class WindowColors
{
    public const string ContextModel = WindowColorScheme.Model2D;
    public const string ContextLayout = WindowColorScheme.Layout;
    public const string ContextCommandLine = WindowColorScheme.CommandLine;
    public const string ContextPallete = nameof(ContextPallete);
}
