using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.App.Controls;

namespace JalteTia.App.Docking;

/// <summary>The content handed to the manager when registering a panel: its id,
/// title and content control.</summary>
public sealed class DockablePanel(string id, string title, Control content)
{
    public string Id { get; } = id;
    public string Title { get; } = title;
    public Control Content { get; } = content;

    /// <summary>Callback for when the panel is shown.</summary>
    public Action? Shown { get; init; }

    /// <summary>Callback for when the panel is being hidden.</summary>
    public Func<bool>? Hiding { get; init; }
}
