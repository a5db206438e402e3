/*
 * Shows recoverable drawings newest first, each with Open, save-as and Discard buttons. The caller
 * supplies the three handler properties. When a handler reports success, Done removes that item
 * and Refresh rebuilds the whole list. Discard with no handler set still removes the item, while
 * Open and save-as with no handler do nothing. Items exposes what remains, so the caller can see
 * which drawings were left unhandled.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalteTia.App.Controls;
using JalteTia.App.Services;

namespace JalteTia.App.Dialogs;

/// <summary>One recoverable drawing — the crash dump, or an older autosave.</summary>
public sealed record RecoveryItem(string Path, string Drawing, DateTime Time, bool AfterCrash)
{
    /// <summary>"After the last crash" / "Autosave" — the UI-facing label for the kind.</summary>
    public string Kind => AfterCrash ? "After the last crash" : "Autosave";

    /// <summary>The save time, formatted for display.</summary>
    public string When => Time.ToString(LocalizationService.Dates, CultureInfo.GetCultureInfo(LocalizationService.Culture));
}

/// <summary>
/// The first screen of a start: shows what is recoverable and lets the user keep it
/// (open the drawing), save it away under a new name, or drop it.
/// </summary>
public sealed class RecoveryWindow : UmbrellaWindow
{
    /// <summary>
    /// Refresh empties and refills this panel on every change; it sits inside a ScrollViewer capped
    /// at 420 pixels.
    /// </summary>
    readonly StackPanel _list = new() { Name = "RecoveryList", Spacing = 6 };
    readonly List<RecoveryItem> _items;

    public RecoveryWindow(IEnumerable<RecoveryItem> items, string reason)
    {
        // The items are copied into a private list so Done can remove entries without touching the
        // caller's sequence. OrderByDescending is stable, so items with equal times keep their
        // input order.
        _items = items.OrderByDescending(static i => i.Time).ToList();

        Title = "Recover drawings";
        Width = 640;
        // The height follows the content, but the window never grows past MaxHeight 640.
        SizeToContent = SizeToContent.Height;
        MaxHeight = 640;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // IsCancel lets the Escape key fire this button, which closes the window.
        var close = new Button
        {
            Name = "RecoveryClose",
            Content = "Close",
            MinWidth = 80,
            IsCancel = true,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        close.Click += (_, _) => Close();

        Content = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 10,
            Children =
            {
                new TextBlock
                {
                    Text = "Drawings to recover",
                    FontSize = 15,
                    FontWeight = FontWeight.SemiBold
                },
                new TextBlock
                {
                    Name = "RecoveryReason",
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    Text = (reason ??
                        "These drawings were not closed cleanly last time. Keep the ones you want back — the rest are discarded.") +
                        " Recovered drawings are not saved yet; choose How preserves current state."
                },
                new ScrollViewer { MaxHeight = 420, Content = _list },
                close
            }
        };

        // Builds the initial rows; _items must already be assigned.
        Refresh();
    }

    /// <summary>The items still waiting.</summary>
    public IReadOnlyList<RecoveryItem> Items => _items;

    /// <summary>Open the drawing. <c>false</c> keeps the item in the list.</summary>
    public Func<RecoveryItem, System.Threading.Tasks.Task<bool>>? OpenItem { get; set; }

    /// <summary>Save the item under a new name. <c>false</c> keeps the item in the list.</summary>
    public Func<RecoveryItem, System.Threading.Tasks.Task<bool>>? SaveItemAs { get; set; }

    /// <summary>Discard the item's files. <c>false</c> keeps it; no handler removes it.</summary>
    public Func<RecoveryItem, bool>? DiscardItem { get; set; }

    void Refresh()
    {
        // The rows are rebuilt from scratch, so index-based names shift after a removal: with
        // three items, removing the first makes the old second item RecoveryOpen0.
        _list.Children.Clear();

        // Once every item has been handled, a single muted message replaces the rows.
        if (_items.Count == 0)
        {
            _list.Children.Add(new TextBlock
            {
                Name = "RecoveryEmpty",
                Text = "Nothing left to recover.",
                Classes = { "Muted" }
            });
            return;
        }

        for (var i = 0; i < _items.Count; i++)
        {
            // Each closure captures the item rather than i, so a click still acts on its own item
            // after later rebuilds.
            var item = _items[i];

            var open = new Button { Name = $"RecoveryOpen{i}", Content = "Open", Classes = { "Accent" }, MinWidth = 70 };
            var saveAs = new Button { Name = $"RecoverySaveAs{i}", Content = "How preserves state", MinWidth = 90 };
            var discard = new Button { Name = $"RecoveryDiscard{i}", Content = "Discard", MinWidth = 80 };

            open.Click += async (_, _) =>
            {
                // With a null handler the pattern fails and nothing happens; a false result keeps
                // the row.
                if (OpenItem is { } action && await action(item))
                    Done(item);
            };
            saveAs.Click += async (_, _) =>
            {
                if (SaveItemAs is { } action && await action(item))
                    Done(item);
            };
            discard.Click += (_, _) =>
            {
                // A missing DiscardItem yields null, and ?? true makes that count as success, so
                // the item is removed anyway.
                if (DiscardItem?.Invoke(item) ?? true)
                    Done(item);
            };

            var text = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = item.Drawing, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis },
                    new TextBlock { Text = item.Kind + " · " + item.When, Classes = { "Muted" } },
                    new TextBlock { Text = item.Path, Classes = { "Path" }, FontSize = 11, TextTrimming = TextTrimming.PathSegmentEllipsis }
                }
            };

            var row = new DockPanel
            {
                Children =
                {
                    new StackPanel
                    {
                        // The button panel is docked right and comes first, so the last child,
                        // text, fills the remaining width.
                        [DockPanel.DockProperty] = Dock.Right,
                        Orientation = Orientation.Horizontal,
                        Spacing = 6,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children = { open, saveAs, discard }
                    },
                    text
                }
            };

            var border = new Border
            {
                Padding = new Thickness(10, 8),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Child = row
            };
            // Binding to the resource observable lets the border colour follow theme or resource
            // changes instead of being read once.
            border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("WorkspaceBorderBrush"));
            _list.Children.Add(border);
        }
    }

    void Done(RecoveryItem item)
    {
        // Record equality compares all four fields, so Remove drops the first value-equal item,
        // not necessarily the same instance.
        _items.Remove(item);
        Refresh();
    }
}
