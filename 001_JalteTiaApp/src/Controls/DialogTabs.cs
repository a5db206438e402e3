using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace JalteTia.App.Controls;

/// <summary>The tab strip of a tabbed dialog:
/// - every tab is addressed by name (IsVisible hides a tab, the tab keeps its name);
/// - a tab can show a warning glyph next to its header (SetWarn);
/// - the last tab open is remembered per dialog (SectionMemory "Tab") and reopened (falling back
///   when that one isn't visible here); the window's size is remembered at close.</summary>
public sealed class DialogTabs
{
    private readonly string section;
    /// <summary>
    /// Tab names are compared with ordinal, case-sensitive matching. A duplicate name overwrites
    /// the earlier lookup entry, yet both pages stay in the control.
    /// </summary>
    private readonly Dictionary<string, TabItem> items = new(StringComparer.Ordinal);
    private readonly Dictionary<string, TextBlock> warns = new(StringComparer.Ordinal);
    private readonly TabControl control;
    /// <summary>
    /// Stays false until the window opens, so the selections made during Attach and construction
    /// are not written back as the user's choice.
    /// </summary>
    private bool remember;
    /// <summary>
    /// Window size at open. Null means the window never opened, and then Closing saves nothing.
    /// </summary>
    private Avalonia.Size? lastSize;

    public DialogTabs(string dialog, string prefix,
        IEnumerable<(string Tab, string Header, Control Content)> tabs)
    {
        section = dialog;
        var tc = new TabControl { Name = prefix + "a" };
        control = tc;
        foreach (var (tab, header, content) in tabs)
        {
            var warnGlyph = new TextBlock
            {
                Name = prefix + "c" + tab,
                Text = "\u26A0", IsVisible = false, Margin = new Thickness(4, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            warnGlyph.Bind(TextBlock.ForegroundProperty, warnGlyph.GetResourceObservable("Sh.Danger"));
            ToolTip.SetTip(warnGlyph, "This tab has invalid values.");
            warns[tab] = warnGlyph;
            var page = new TabItem
            {
                Name = prefix + "b" + tab,
                Tag = tab,
                Header = new StackPanel { Orientation = Orientation.Horizontal, Children = { new TextBlock { Text = header, VerticalAlignment = VerticalAlignment.Center }, warnGlyph } },
                Content = new ScrollViewer
                {
                    Name = prefix + "d" + tab,
                    HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                    Content = new Border { Padding = new Thickness(0, 8, 10, 4), Child = content },
                },
            };
            items[tab] = page;
            Control.Items.Add(page);
        }
        Control.SelectionChanged += OnSelectionChanged;
    }

    public TabControl Control => control;

    /// <summary>
    /// Reads the name from Tag, not Name, because Name carries the prefix.
    /// </summary>
    public string? Selected => (Control.SelectedItem as TabItem)?.Tag as string;

    /// <summary>Names of the tabs currently visible.</summary>
    public IReadOnlyList<string> Visible { get => items.Where(pair => pair.Value.IsVisible).Select(pair => pair.Key).ToList(); }

    public bool Warns(string tab) => warns.TryGetValue(tab, out TextBlock? warn) && warn.IsVisible;

    public void SetWarn(string tab, bool warn)
    {
        if (warns.TryGetValue(tab, out TextBlock? glyph)) glyph.IsVisible = warn;
    }

    /// <summary>Shows or hides a whole tab. Hiding the selected tab falls back to the first
    /// visible tab, so the selection never stays on an invisible page.</summary>
    public void SetVisible(string tab, bool visible)
    {
        if (!items.TryGetValue(tab, out TabItem? item)) return;
        item.IsVisible = visible;
        if (!visible && Control.SelectedItem == item)
        {
            // If no tab is left visible, the selection stays on the hidden tab.
            var firstVisible = items.Values.FirstOrDefault(candidate => candidate.IsVisible);
            if (firstVisible is not null) Control.SelectedItem = firstVisible;
        }
    }

    /// <summary>Switches to the tab by name when it exists and is visible — false otherwise, so a
    /// caller can scan its candidates in order.</summary>
    public bool Select(string tab)
    {
        if (!items.TryGetValue(tab, out TabItem? item) || !item.IsVisible) return false;
        Control.SelectedItem = item;
        return true;
    }

    /// <summary>Reopens the remembered tab (falling back to the passed default when that one
    /// isn't visible here), restores the remembered window size, arms selection memory once the
    /// window has opened and saves the size at close when it changed.</summary>
    public void Attach(Window window, string fallback)
    {
        // The remembered tab may have been removed or hidden in this dialog, so the code falls
        // back to the caller's default. If that fails too, the selection is unchanged.
        if (!Select(SectionMemory.Value(section, "Tab") ?? fallback)) Select(fallback);
        string? stored = SectionMemory.Value(section, "Size");
        // A malformed or non-positive size is ignored. A stored size is never allowed below the
        // window's minimum.
        if (stored is not null && ParseSize(stored) is { } size)
        {
            window.Width = Math.Max(window.MinWidth, size.Width);
            window.Height = Math.Max(window.MinHeight, size.Height);
        }
        // The open size is recorded after layout, so the close check compares against the actual
        // shown size.
        window.Opened += (_, _) => { remember = true; lastSize = window.Bounds.Size; };
        window.Closing += (_, _) =>
        {
            // Only a change of more than 2px on either axis is saved, so rounding jitter doesn't
            // rewrite memory. The value is written invariantly with at most one decimal, e.g.
            // "640.5;480".
            if (lastSize is not { } size) return;
            var bounds = window.Bounds.Size;
            if (Math.Abs(size.Width - bounds.Width) > 2 || Math.Abs(size.Height - bounds.Height) > 2)
                SectionMemory.SetValue(section, "Size", string.Create(CultureInfo.InvariantCulture, $"{bounds.Width:0.#};{bounds.Height:0.#}"));
        };
    }

    private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from nested lists inside tab content, so only the tab
        // control's own events count.
        if (e.Source != Control || !remember) return;
        string? tab = Selected;
        if (tab is not null) SectionMemory.SetValue(section, "Tab", tab);
    }

    private static Avalonia.Size? ParseSize(string stored)
    {
        // The format must be exactly "width;height" in invariant culture, both values greater than
        // zero. For example, "640;480" parses, while "640,5;480" under a comma culture is
        // rejected.
        string[] parts = stored.Split(';');
        return parts.Length == 2
            && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double width)
            && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double height)
            && width > 0 && height > 0
                ? new Avalonia.Size(width, height)
                : (Avalonia.Size?)null;
    }
}
