using Avalonia.Controls;

namespace JalteTia.App.Dialogs;

/// <summary>
/// Marks where a new section page starts in the children handed to OptionsWindow.SectionPages;
/// it is never shown itself. The title doubles as the key the section's open state is remembered by.
/// </summary>
public sealed class SectionMark : Control
{
    public SectionMark(string title)
    {
        Title = title;
        Key = title;
    }

    public string Title { get; }
    public string Key { get; }
}
