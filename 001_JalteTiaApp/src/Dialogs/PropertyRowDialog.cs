using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using JalteTia.App.ViewModels;
using JalteTia.Rendering;

namespace JalteTia.App.Dialogs;

/// <summary>Edits one property row in a small dialog: its value typed, one of its options, or a colour from the picker.</summary>
internal static class PropertyRowDialog
{
    /// <summary>Applies the chosen value to the row (a refusal goes to the context's report); no further row is handed back.</summary>
    public static async Task<PropertyRow?> ShowAsync(Window owner, PropertyRow row, PropertyRowContext context, string heading,
        Func<Task<WindowColor?>> pickColor)
    {
        var box = new ComboBox { IsEditable = true, MinWidth = 260, ItemsSource = row.Options, Text = row.Value };
        var ok = new Button { Content = "OK", IsDefault = true, IsEnabled = !row.IsReadOnly };
        var cancel = new Button { Content = "Cancel", IsCancel = true };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { ok, cancel } };
        var panel = new StackPanel { Margin = new Thickness(12), Spacing = 8, Children = { new TextBlock { Text = row.Name }, box } };
        if (PropertySamples.KindOf(row.Name) == PropertyListKind.Color)
        {
            var pick = new Button { Content = "…" };
            pick.Click += async (_, _) =>
            {
                if (await pickColor() is { } color) box.Text = color.ToString();
            };
            panel.Children.Add(pick);
        }
        panel.Children.Add(buttons);
        var window = new Window
        {
            Title = heading,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            Content = panel,
        };
        ok.Click += (_, _) => window.Close(true);
        cancel.Click += (_, _) => window.Close(false);
        if (await window.ShowDialog<bool>(owner) && row.Apply?.Invoke(box.Text ?? string.Empty) is { } error)
            context.Report?.Invoke(row.Name + ": " + error);
        return null;
    }
}
