/*
 * Base class for the dynamic-input settings dialogs. The constructor sets up a fixed-width,
 * non-resizable window that sizes its height to content and opens centred on its owner. A subclass
 * builds its controls and passes them to Build, which adds an OK/Cancel row. OK calls Accept,
 * which runs the subclass's Apply to copy control states into settings and then closes with true.
 * Cancel closes with false and never calls Apply. Frame and Radio are helpers that build titled
 * bordered groups and grouped radio buttons.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.App.Controls;

namespace JalteTia.App.Dialogs;

public abstract class DynamicInputDialog : UmbrellaWindow
{
    protected DynamicInputDialog(string name, string title, double width)
    {
        Name = name;
        Title = title;
        HelpCommand = "HELP";
        Width = width;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
    }

    protected void Build(Control content)
    {
        var ok = new Button { Name = "BTNOK", Content = "OK", MinWidth = 80, IsDefault = true };
        var cancel = new Button { Name = "BTNCANCEL", Content = "Cancel", MinWidth = 80, IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };
        ok.Click += (d, e) => Accept();
        cancel.Click += (d, e) => Close(false);
        var root = new DockPanel { Margin = new Thickness(12) };
        // The button row is added before the content so that it docks at the bottom. The content
        // is the last child, so the DockPanel lets it fill the remaining space.
        root.Children.Add(new StackPanel { [DockPanel.DockProperty] = Dock.Bottom, Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0),
            Children = { ok, cancel } });
        root.Children.Add(content);
        Content = root;
    }

    protected abstract void Apply();

    public void Accept()
    {
        // Apply runs before Close so the settings are written before the caller receives the true
        // result.
        Apply();
        Close(true);
    }

    protected static Border Frame(string title, params Control[] children)
    {
        var inner = new StackPanel { Spacing = 4 };
        inner.Children.Add(new TextBlock { Text = title, FontWeight = FontWeight.SemiBold });
        inner.Children.AddRange(children);
        return new Border { BorderBrush = new SolidColorBrush(Color.FromRgb(58, 65, 75)), BorderThickness = new Thickness(1),
            Padding = new Thickness(8), Child = inner };
    }

    /// <summary>
    /// Radios that share a group name are mutually exclusive, and the on argument sets the initial
    /// selection.
    /// </summary>
    protected static RadioButton Radio(string name, string text, string group, bool on) => new()
    {
        Name = name,
        Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
        GroupName = group,
        IsChecked = on
    };
}
