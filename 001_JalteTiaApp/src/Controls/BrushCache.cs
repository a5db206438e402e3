using Avalonia.Media;

namespace JalteTia.App.Controls;

/// <summary>Brushes by colour text, made once each; text that is no colour gives grey.</summary>
internal static class BrushCache
{
    private static readonly Dictionary<string, IBrush> Brushes = new(StringComparer.Ordinal);

    public static IBrush Get(string color)
    {
        if (!Brushes.TryGetValue(color, out var brush))
        {
            brush = new SolidColorBrush(Color.TryParse(color, out var c) ? c : Colors.Gray);
            Brushes[color] = brush;
        }
        return brush;
    }
}
