/*
 * Shows a caller-supplied list of text lines in one selectable block, narrowed by a
 * case-insensitive filter box, with buttons to copy the shown text and close. Refresh stores a
 * snapshot of the lines, and both Refresh and every filter edit rebuild the block from that
 * snapshot and then scroll to the bottom. Copy and HistoryText read the block itself, so they
 * return only the lines the current filter lets through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using JalteTia.App.Controls;

namespace JalteTia.App.Dialogs;

public sealed class CommandHistoryWindow : UmbrellaWindow
{
    private readonly SelectableTextBlock _text;
    private readonly ScrollViewer _scroll;
    private readonly TextBox _filter;
    /// <summary>
    /// Starts empty so a filter edit before the first Refresh just shows nothing.
    /// </summary>
    private IReadOnlyList<string> _lines = Array.Empty<string>();

    public CommandHistoryWindow()
    {
        _text = new SelectableTextBlock
        {
            Name = "CommandHistoryLines",
            Classes = { "umbrella-dark-notice" },
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(8, 4),
        };

        _scroll = new ScrollViewer
        {
            Name = "CommandHistoryScroll",
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = _text,
        };

        _filter = new TextBox
        {
            Name = "CommandHistoryFilter",
            Watermark = "Filter",
            MinWidth = 220,
        };
        // Each edit refilters the stored snapshot, not the text already shown.
        _filter.TextChanged += (_, _) => RebuildText();

        var copyButton = new Button
        {
            Name = "CommandHistoryCopy",
            Content = "Copy",
            MinWidth = 100,
        };
        copyButton.Click += async (_, _) => await CopyTextAsync();

        // IsCancel lets the Escape key trigger this button.
        var closeButton = new Button
        {
            Name = "CommandHistoryClose",
            Content = "Close",
            MinWidth = 80,
            IsCancel = true,
        };
        closeButton.Click += (_, _) => Close();

        // Docked right inside the bottom strip, so the filter sits to its left.
        var buttonBar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Children = { copyButton, closeButton },
            [DockPanel.DockProperty] = Dock.Right,
        };

        Name = "CommandHistoryDialog";
        Title = "Command History";
        Width = 720;
        Height = 480;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The bottom strip is docked first, so the bordered scroll area, added last, fills the
        // remaining space.
        Content = new DockPanel
        {
            Margin = new Thickness(12),
            Children =
            {
                new DockPanel
                {
                    Margin = new Thickness(0, 8, 0, 0),
                    Children =
                    {
                        buttonBar,
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Children = { _filter },
                        },
                    },
                    [DockPanel.DockProperty] = Dock.Bottom,
                },
                new Border
                {
                    Classes = { "umbrella-input" },
                    BorderThickness = new Thickness(1),
                    Child = _scroll,
                },
            },
        };
    }

    public string HistoryText => _text.Text ?? string.Empty;

    public void Refresh(IReadOnlyList<string> lines)
    {
        // Copies into a new array, so later changes to the caller's list do not change what is
        // filtered.
        _lines = Array.AsReadOnly(lines.ToArray());
        RebuildText();
    }

    private void RebuildText()
    {
        // Trimming means a filter of only spaces shows every line.
        var filter = _filter.Text?.Trim();
        IEnumerable<string> lines = _lines;
        if (!string.IsNullOrEmpty(filter))
            lines = lines.Where(l => l.Contains(filter, StringComparison.OrdinalIgnoreCase));

        _text.Text = string.Join(Environment.NewLine, lines);
        // Posted at background priority so the scroll runs after layout has measured the new text.
        Dispatcher.UIThread.Post(() => _scroll.ScrollToEnd(), DispatcherPriority.Background);
    }

    private async Task CopyTextAsync()
    {
        // When Clipboard is null, nothing is copied and no error is raised.
        if (Clipboard is IClipboard clipboard)
            await clipboard.SetTextAsync(_text.Text ?? string.Empty);
    }
}
