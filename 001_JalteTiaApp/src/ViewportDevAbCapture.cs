using Avalonia.Controls;
using Avalonia.Media;
using JalteTia.App.Services;

namespace JalteTia.App;

/// <summary>The accent colour the window marks its own interactions with.</summary>
internal static class ColorPalette
{
    public static Color Accent { get; } = Color.Parse("#0078D4");
}

/// <summary>Development record of a viewport interaction: written to the log.</summary>
internal static class ViewportDevAbCapture
{
    public static void TryExport(object viewport, Control host, string kind, string message, Color color) =>
        AppLog.Info($"{kind}: {message} ({color})");
}
