using Avalonia.Controls;
using Avalonia.Media;

namespace JalteTia.App.Controls;

/// <summary>The tooltip of a ribbon button: the item's label, its description, and a note when the command is unavailable here.</summary>
public sealed class RibbonTip : StackPanel
{
    public RibbonTip(RibbonItem item, bool enabled)
    {
        Spacing = 2;
        MaxWidth = 320;
        Children.Add(new TextBlock { Text = item.Label, FontWeight = FontWeight.SemiBold });
        if (!string.IsNullOrEmpty(item.Description))
            Children.Add(new TextBlock { Text = item.Description, TextWrapping = TextWrapping.Wrap });
        if (!enabled)
            Children.Add(new TextBlock { Text = "Unavailable here", FontStyle = FontStyle.Italic });
    }
}
