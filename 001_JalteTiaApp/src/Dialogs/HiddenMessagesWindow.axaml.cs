/*
 * Shows a checkbox list of the suppressed messages and reports which ones should stay suppressed.
 * The constructor copies the caller's dictionary and builds one ticked checkbox per entry, sorted
 * by title. It records each key with its box in rows. Show all unticks every box, and OK sets
 * Accepted before closing. The caller checks Accepted and then reads Result, which rebuilds a
 * dictionary from the rows still ticked, so the caller's own dictionary is not modified here.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using JalteTia.App.Controls;
using JalteTia.Rendering.Settings;

namespace JalteTia.App.Dialogs;

/// <summary>
/// Listing of the messages the user silenced with "Do not show
/// this message again". Every checkbox starts ticked; unticking one forgets
/// that single choice, "Show all" clears the lot. Nothing takes effect until
/// OK — Cancel (or closing the window) changes nothing.
/// </summary>
public sealed class HiddenMessagesWindow : UmbrellaWindow
{
    // Mutable working copy, so the window can be dismissed without touching
    // the caller's dictionary.
    private readonly Dictionary<string, JalteTiaSettings.HiddenMessage> custom;
    /// <summary>
    /// Pairs each dictionary key with its checkbox. Result and Show all both walk this list, so any
    /// box added to the panel must also be added here to be counted.
    /// </summary>
    private readonly List<(string Key, CheckBox Box)> rows = [];

    /// <summary>True when the user pressed OK.</summary>
    public bool Accepted { get; private set; }

    /// <summary>The messages that are still ticked, and so stay suppressed.</summary>
    public IReadOnlyDictionary<string, JalteTiaSettings.HiddenMessage> Result =>
        rows.Where(r => r.Box.IsChecked == true)
            .ToDictionary(r => r.Key, r => custom[r.Key]);

    public HiddenMessagesWindow(
        IReadOnlyDictionary<string, JalteTiaSettings.HiddenMessage> hidden)
    {
        custom = new Dictionary<string, JalteTiaSettings.HiddenMessage>(hidden);
        Title = "Suppressed Messages";
        Width = 520;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        var list = new StackPanel { Name = "hidden-list", Spacing = 4 };
        // Sorted by title in the current culture, so rows appear in the order the user reads them
        // rather than in key order.
        foreach (var (key, hm) in custom.OrderBy(static k => k.Value.Title,
            StringComparer.CurrentCulture))
        {
            var box = new CheckBox
            {
                Name = $"hidden-check-{key}",
                IsChecked = true,
                Content = new TextBlock
                {
                    Text = $"{hm.Title} — \"{hm.ChoiceText}\"",
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                },
            };
            rows.Add((key, box));
            list.Children.Add(box);
        }

        // With nothing suppressed, a muted note replaces the list, Show all is disabled, and
        // Result comes back empty.
        if (rows.Count == 0)
        {
            list.Children.Add(new TextBlock
            {
                Name = "hidden-empty",
                Text = "No messages are currently suppressed.",
                Classes = { "Muted" },
            });
        }

        var showAll = new Button
        {
            Name = "hidden-showAll",
            Content = "Show all",
            IsEnabled = rows.Count > 0,
        };
        // Only unticks the boxes; ticking a row again before OK restores it, because Result is
        // built only from the final tick state.
        showAll.Click += (_, _) => rows.ForEach(static r => r.Box.IsChecked = false);

        var ok = new Button
        {
            Name = "hidden-ok", Content = "OK", MinWidth = 80, IsDefault = true,
            Classes = { "accent" },
        };
        var cancel = new Button
        {
            Name = "hidden-cancel", Content = "Cancel", MinWidth = 80,
            IsCancel = true,
        };
        ok.Click += (_, _) =>
        {
            // Set before Close so the caller can read it once the window has closed; Cancel and
            // closing from the title bar leave it false.
            Accepted = true;
            Close();
        };
        cancel.Click += (_, _) => Close();

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        // Docked right, the OK and Cancel buttons sit at the right edge, and Show all, as the last
        // child, fills the remaining space on the left.
        DockPanel.SetDock(buttons, Dock.Right);

        Content = new StackPanel
        {
            Margin = new(16),
            Spacing = 12,
            Children =
            {
                new TextBlock
                {
                    Text = "JalteTia skips a message once you choose \"Do not "
                        + "show this message again\". Untick a message to show it "
                        + "again, or Show all.",
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                },
                new ScrollViewer { MaxHeight = 300, Content = list },
                new DockPanel { Children = { buttons, showAll } },
            },
        };
    }
}
