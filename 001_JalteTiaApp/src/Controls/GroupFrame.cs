using Avalonia.Controls;

namespace JalteTia.App.Controls;

/// <summary>Wspólna konstrukcja ramki grupy UI: tytuł nad zawartością.</summary>
public static class GroupFrame
{
    /// <param name="name">Opcjonalna nazwa (Name) nadawana ramce.</param>
    public static Border Create(string title, Control content, string? name = null)
    {
        // Title sits above content with 6 pixels between; long titles wrap.
        var b = new Border { Classes = { "group-frame" }, Child = new StackPanel
        {
            Spacing = 6,
            Children = { new TextBlock { Text = title, Classes = { "group-frame-title" },
                TextWrapping = global::Avalonia.Media.TextWrapping.Wrap }, content },
        } };
        // A null name leaves the frame unnamed instead of assigning it.
        if (name != null) b.Name = name;
        return b;
    }
}
