using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace JalteTia.App.Controls;

/// <summary>
/// The ribbon widget: panel tabs over panels of large icon+label buttons and small buttons, where a command
/// family shows as a split button.
/// <para/>
/// This widget stays a VIEW: it knows nothing of the application. The host supplies the data (tabs, panels),
/// the command runner, an availability check and, for split buttons, where the current variant is stored.
/// </summary>
public sealed class Ribbon : Border
{
    /// <summary>Side of a large button's icon.</summary>
    public const double LargeIconSize = 40;

    /// <summary>The layouts a panel can take in the full state, and how many there are.</summary>
    private const int FullLayout = 0, IconsLayout = 1, ButtonLayout = 2, Layouts = 3;
    /// <summary>The bar's margin.</summary>
    private const double BarMargin = 8;

    private readonly StackPanel tabs;
    private readonly StackPanel body;
    private readonly Border bar;
    private readonly List<RibbonTabDef> tabDefs = new();
    private readonly HashSet<string> contextual = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Popup> pops = new(StringComparer.Ordinal);
    private string? selected;
    private string? restoreTab;
    private bool popped;
    private readonly Panel overlay;

    public Ribbon()
    {
        tabs = new StackPanel { Orientation = Orientation.Horizontal };
        body = new StackPanel { Orientation = Orientation.Horizontal, Name = "RibbonBody" };
        Classes.Add("ribbon");

        bar = new Border { Name = "RibbonBar" };
        bar.Classes.Add("panel");
        bar.Child = body;

        DockPanel.SetDock(tabs, Dock.Top);
        tabs.Classes.Add("tabs");
        var content = new DockPanel();
        content.Children.Add(tabs);
        content.Children.Add(bar);
        overlay = new Panel { Width = 0, Height = 0, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        Child = new Panel { Children = { content, overlay } };
    }

    /// <summary>
    /// Styled as a plain Border, so styles that target Border apply.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Border);

    /// <summary>The host's command availability check; everything is available until the host installs one.</summary>
    public Func<string, bool> IsAvailable { get; set; } = _ => true;
    /// <summary>The command runner.</summary>
    public Action<string>? Run { get; set; }

    /// <summary>The current variant command of a split key; null when none is known.</summary>
    public Func<string, string?> GetVariant { get; set; } = _ => null;
    /// <summary>Stores the chosen variant of a split button's split key; optional.</summary>
    public Action<string, string>? SetVariant { get; set; }

    /// <summary>Raised when <see cref="State"/> changes.</summary>
    public event EventHandler? StateChanged;

    /// <summary>The widget's size state.</summary>
    public RibbonState State { get; private set; }

    /// <summary>The selected tab key (<see langword="null"/> on an empty ribbon).</summary>
    public string? SelectedTab => selected;

    /// <summary>Tab keys in order: the static tabs, then the visible contextual ones.</summary>
    public IReadOnlyList<string> VisibleTabs => tabDefs.Where(t => !t.Contextual).Select(t => t.Key).Concat(tabDefs.Where(ShowsContextual).Select(t => t.Key)).ToList();

    /// <summary>Titles of the panels the full state shows as buttons to fit the width.</summary>
    public IReadOnlyCollection<string> CollapsedPanels => collapsedPanels;

    /// <summary>The item id for a command: each word without its leading punctuation, colons as underscores, joined by underscores and upper-cased.</summary>
    public static string ItemId(string command) =>
        string.Join('_', command.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(s => s.TrimStart('_', '\'', '.', '-', '@').Replace(':', '_'))).ToUpperInvariant();

    /// <summary>Replaces the tab set. The selection survives if its tab still exists.</summary>
    public void SetTabs(IEnumerable<RibbonTabDef> tabs)
    {
        tabDefs.Clear();
        tabDefs.AddRange(tabs);
        // An empty tab set passes All and leaves the selection null. Otherwise a missing selection
        // moves to the first static tab.
        if (selected is null || tabDefs.All(IsOther))
            selected = tabDefs.FirstOrDefault(t => !t.Contextual)?.Key;
        Refresh();
    }

    /// <summary>Selects a tab by key (no-op if the key isn't visible).</summary>
    public void SelectTab(string key)
    {
        if (!VisibleTabs.Contains(key)) return;
        selected = key;
        Refresh();
    }

    /// <summary>
    /// Shows or hides a contextual tab by key; <paramref name="select"/> switches to it and remembers the static
    /// tab you were on. Hiding the selected tab reselects the last visible contextual tab, else the remembered
    /// tab, else the first visible tab.
    /// </summary>
    public void SetContextual(string key, bool visible, bool select = true)
    {
        if (visible == contextual.Contains(key)) return;
        if (visible)
        {
            contextual.Add(key);
            if (select)
            {
                var back = selected;
                // Only a static tab is remembered, so hiding a contextual tab never returns to
                // another contextual tab through this path.
                if (back is not null && !tabDefs.Any(t => t.Key == back && t.Contextual)) restoreTab = back;
                selected = key;
            }
        }
        else
        {
            contextual.Remove(key);
            // Falls back through the remembered tab to the first visible one, and gives null when
            // nothing is visible.
            if (selected == key) selected = contextual.LastOrDefault() ?? restoreTab ?? VisibleTabs.FirstOrDefault();
        }
        Refresh();
    }

    public bool IsContextualVisible(string key) => contextual.Contains(key);

    /// <summary>
    /// Switches the widget's size state and re-lays it out, closing the panel pop-ups and sliding the bar back
    /// in. Raises <see cref="StateChanged"/>. No-op for the current state.
    /// </summary>
    public void SetState(RibbonState state)
    {
        if (State == state) return;
        State = state;
        // Each state starts with the bar slid in.
        popped = false;
        // This closes pinned pop-ups too. Refresh alone would keep them.
        ClosePanelPops();
        Refresh();
        // Raised after the re-layout, so handlers see the new state drawn.
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Steps the size state down a notch, and from the last one back to full.</summary>
    public void CycleState() => SetState(State switch
    {
        RibbonState.Full => RibbonState.PanelButtons,
        RibbonState.PanelButtons => RibbonState.PanelTitles,
        RibbonState.PanelTitles => RibbonState.Tabs,
        _ => RibbonState.Full,
    });

    /// <summary>Rebuilds the tab bar and the body from the current tabs, selection and contextual set.</summary>
    public void Refresh() => Rebuild();

    /// <summary>Opens a panel's pop-up. Null when the selected tab has no such panel.</summary>
    public Popup? OpenPanel(string title)
    {
        var panel = ActiveTab?.Panels.FirstOrDefault(p => p.Title == title);
        if (panel is null) return null;
        // A panel drawn in full only needs its overflow in the pop-up. A collapsed panel, or any
        // panel outside the full state, gets its whole content.
        var popup = OpenPop(panel, State == RibbonState.Full && !collapsedPanels.Contains(title));
        popup.IsOpen = true;
        return popup;
    }

    /// <summary>The pop-up shown for a panel, or null.</summary>
    public Popup? PanelPopupFor(string title) => pops.GetValueOrDefault(title);

    private RibbonTabDef? ActiveTab => tabDefs.FirstOrDefault(IsActive);

    private void Rebuild()
    {
        ClosePanelPops(keepPinned: true);
        RefreshTabStrip();
        body.Children.Clear();
        // In the Tabs state the bar is shown only while a tab has slid it out.
        bar.IsVisible = State is not RibbonState.Tabs || popped;
        // Outside the full state the range covers every width, so resizes never trigger a refit.
        // Fit overwrites it in the full state.
        fitRange = (double.NegativeInfinity, double.PositiveInfinity);
        var active = ActiveTab;
        if (active is null) return;
        collapsedPanels.Clear();
        for (var i = 0; i < active.Panels.Length; i++)
        {
            var p = active.Panels[i];
            body.Children.Add(State switch
            {
                RibbonState.PanelButtons => PanelButton(p, toggle: true),
                RibbonState.PanelTitles => PanelButton(p, toggle: false),
                _ => (Control)FullPanel(p),
            });
        }
        if (State == RibbonState.Full)
        {
            // All zeros means FullLayout, which matches the full panels just added. Widths are
            // measured again for each rebuild.
            collapsed = new int[active.Panels.Length];
            widths = new double?[active.Panels.Length, Layouts];
            Fit(active);
        }
    }

    /// <summary>A panel in one of the full state's layouts.</summary>
    private Control PanelAt(RibbonPanelDef p, int layout) => layout switch
    {
        FullLayout => FullPanel(p),
        IconsLayout => FullPanel(p, iconsOnly: true),
        _ => PanelButton(p, toggle: true),
    };

    /// <summary>Fits the full state to a new width again, from the cached widths; rebuilds when the body doesn't match the tab.</summary>
    private void Refit()
    {
        var active = ActiveTab;
        // Cached widths and layouts are indexed by panel position. They are only reused while the
        // body holds exactly one control per panel of the selected tab in the full state.
        if (State != RibbonState.Full || active is null || collapsed.Length != active.Panels.Length || body.Children.Count != active.Panels.Length)
        {
            Rebuild();
            return;
        }
        ClosePanelPops(keepPinned: true);
        collapsedPanels.Clear();
        for (var i = 0; i < collapsed.Length; i++)
            widths[i, collapsed[i]] = null;
        Fit(active);
    }

    private void RefreshTabStrip()
    {
        var visible = VisibleTabs;
        var markup = string.Join('|', visible);
        // The joined keys act as a signature. Tab buttons are rebuilt only when the visible set or
        // its order changes.
        if (markup != builtTabs)
        {
            builtTabs = markup;
            tabs.Children.Clear();
            foreach (var key in visible)
            {
                var def = tabDefs.First(t => t.Key == key);
                var tab = new ToggleButton { Name = "RibbonTab_" + key, Content = def.Title, Tag = key };
                tab.Classes.Add("tab");
                if (def.Contextual) tab.Classes.Add("contextual");
                tab.Click += (_, _) => ClickTab(key);
                tab.DoubleTapped += OnTabDoubleTapped;
                tabs.Children.Add(tab);
            }
        }
        foreach (var tab in tabs.Children.OfType<ToggleButton>())
            tab.IsChecked = (string?)tab.Tag == selected && (State is not RibbonState.Tabs || popped);
    }

    /// <summary>A double-click on a tab cycles the size states.</summary>
    private void OnTabDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Handled, so the double-tap goes no further than this cycle.
        e.Handled = true;
        CycleState();
    }

    private void ClickTab(string key)
    {
        // In the Tabs state a tab slides the bar out; clicking the open tab again slides it back in.
        if (State is RibbonState.Tabs) popped = !popped || selected != key;
        selected = key;
        Refresh();
    }

    private Control FullPanel(RibbonPanelDef p, bool iconsOnly = false)
    {
        var title = new TextBlock { Classes = { "title" }, Text = p.Title };
        var header = new DockPanel { Classes = { "title" } };
        DockPanel.SetDock(header, Dock.Bottom);

        if (p.Launcher is { } launcher)
        {
            var launch = new Button
            {
                Name = "RibbonLaunch_" + p.Title,
                Classes = { "launch" },
                Content = new Icon { Kind = "ShowImportItemsButton", Width = 10, Height = 10 },
            };
            ToolTip.SetTip(launch, p.Title + " settings");
            launch.Click += (_, _) => Apply(launcher);
            DockPanel.SetDock(launch, Dock.Right);
            header.Children.Add(launch);
        }
        if (p.Overflow.Length > 0 || p.OverflowExtra is not null)
        {
            var more = new Button
            {
                Name = "RibbonMore_" + p.Title,
                Classes = { "launch" },
                Content = new Icon { Kind = "Chevron" },
            };
            ToolTip.SetTip(more, "More options");
            more.Click += (_, _) => OpenPanel(p.Title);
            DockPanel.SetDock(more, Dock.Right);
            header.Children.Add(more);
        }
        header.Children.Add(title);

        var panel = new DockPanel();
        panel.Children.Add(header);
        panel.Children.Add(LargeSmallPanel(p, iconsOnly));

        var cell = new Border { Name = "RibbonPanel_" + p.Title, Child = panel };
        cell.Classes.Add("panel");
        return cell;
    }

    /// <summary>The panel body: the large buttons with the small column (and the panel's <see cref="RibbonPanelDef.Extra"/>) to their right.</summary>
    private StackPanel LargeSmallPanel(RibbonPanelDef p, bool iconsOnly = false)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Classes.Add("columns");
        foreach (var item in p.Large)
            row.Children.Add(LargeItem(item));

        if (p.Small.Length > 0 || p.Extra is not null)
        {
            var small = new RibbonColumns { Orientation = Orientation.Vertical };
            small.Classes.Add("small");
            if (p.Extra is { } extra) small.Children.Add(extra());
            foreach (var item in p.Small)
                small.Children.Add(SmallItem(item, iconsOnly || p.SmallIconsOnly));
            row.Children.Add(small);
        }
        return row;
    }

    /// <summary>A panel as one button that opens a pop-up holding the panel's content.</summary>
    private Control PanelButton(RibbonPanelDef panel, bool toggle)
    {
        var standIn = panel.Large.FirstOrDefault() ?? panel.Small.FirstOrDefault() ?? panel.Overflow.FirstOrDefault();

        var inner = new StackPanel { Spacing = 1 };
        if (toggle && standIn is not null)
            inner.Children.Add(new Icon { Kind = Shown(standIn).Icon, Width = 24, Height = 24, HorizontalAlignment = HorizontalAlignment.Center });
        inner.Children.Add(new TextBlock { Classes = { "label" }, Text = panel.Title, MaxWidth = 72, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center });
        inner.Children.Add(new Icon { Kind = "Chevron", Width = 10, Height = 10, HorizontalAlignment = HorizontalAlignment.Center });

        var button = new Button { Name = "RibbonPanelOpen_" + panel.Title, Classes = { "command", toggle ? "icononly" : "titled" }, Content = inner };

        ToolTip.SetTip(button, panel.Title);
        button.Click += (_, _) => OpenPanel(panel.Title);
        return button;
    }

    /// <summary>The panel's pop-up, placed below the panel (or its button), else below the bar.</summary>
    private Popup OpenPop(RibbonPanelDef panel, bool latchReady)
    {
        // Any earlier pop-up of this panel is discarded, even a pinned one, before the new one is
        // built.
        if (pops.TryGetValue(panel.Title, out var old)) { old.IsOpen = false; pops.Remove(panel.Title); overlay.Children.Remove(old); }

        Control content;
        if (latchReady) // the panel is on show: the pop-up holds only its overflow
        {
            var all = new RibbonColumns { Orientation = Orientation.Vertical };
            all.Classes.Add("small");
            foreach (var item in panel.Overflow)
                all.Children.Add(SmallItem(item));
            if (panel.OverflowExtra is not { } extra) content = all;
            else
            {
                content = new StackPanel { Spacing = 4 };
                ((StackPanel)content).Children.Add(all);
                ((StackPanel)content).Children.Add(extra());
            }
        }
        else
        {
            // The panel is collapsed: the pop-up holds all of it, the overflow joining the small column.
            var collapsed = panel with { Small = [.. panel.Small, .. panel.Overflow], Overflow = [] };
            content = panel.OverflowExtra is not { } extra ? LargeSmallPanel(collapsed) : new StackPanel
            {
                Spacing = 4,
                Children = { LargeSmallPanel(collapsed), extra() },
            };
        }

        var popup = new Popup
        {
            Name = "RibbonPop_" + panel.Title,
            Placement = PlacementMode.Bottom,
            PlacementTarget = body.Children.OfType<Control>().FirstOrDefault(c => c.Name == "RibbonPanel_" + panel.Title || c.Name == "RibbonPanelOpen_" + panel.Title)
                              ?? bar,
            IsLightDismissEnabled = true, // close on click-away, unless pinned below
        };
        var latch = new ToggleButton { Name = "RibbonPin_" + panel.Title, Classes = { "launch" }, Content = new Icon { Kind = "Pin" } };
        ToolTip.SetTip(latch, "Keep open");
        // Pinned, the pop-up stays open on clicks outside it.
        latch.IsCheckedChanged += (_, _) => popup.IsLightDismissEnabled = latch.IsChecked != true;
        var header = new DockPanel();
        header.Children.Add(latch);
        header.Children.Add(new TextBlock { Classes = { "title" }, Text = panel.Title });
        DockPanel.SetDock(latch, Dock.Right);
        DockPanel.SetDock(header, Dock.Bottom);
        var cell = new Border
        {
            Classes = { "popup" },
            Child = new DockPanel { Children = { header, content } },
        };
        popup.Child = cell;
        popup.Tag = latch; // IsPinned finds the pin through the Tag
        // The pop-up is hosted in the zero-size overlay, so it joins the visual tree without
        // taking layout space.
        overlay.Children.Add(popup);
        pops[panel.Title] = popup;
        return popup;
    }

    /// <summary>Whether a panel's pop-up is pinned open.</summary>
    public bool IsPinned(string title) => pops.GetValueOrDefault(title)?.Tag is ToggleButton { IsChecked: true };

    private void ClosePanelPops(bool keepPinned = false)
    {
        // Iterates over a copy because entries are removed while looping.
        foreach (var (title, popup) in pops.ToList())
            if (!keepPinned || !IsPinned(title))
            {
                popup.IsOpen = false;
                overlay.Children.Remove(popup);
                pops.Remove(title);
            }
    }

    /// <summary>The item a variant button shows: the variant whose command the host says is current, else the first.</summary>
    private RibbonItem Shown(RibbonItem item)
    {
        if (item.Variants.Length == 0) return item;
        var current = item.SplitKey is null ? null : GetVariant(item.SplitKey);
        // Matching ignores case. With no split key, or no match, the first variant is shown.
        return item.Variants.FirstOrDefault(v => string.Equals(v.Command, current, StringComparison.OrdinalIgnoreCase)) ?? item.Variants[0];
    }

    /// <summary>A large button's caption, broken in two lines at the space nearest the middle.</summary>
    internal static string Caption(string command)
    {
        if (command.StartsWith("!!", StringComparison.Ordinal)) return "§§§" + command[2..];
        // Ties keep the earlier space. Example: "Zoom to fit all" has length 15 and middle 7.5.
        // Its spaces at 4, 7 and 11 are 3.5, 0.5 and 3.5 away, so it breaks as "Zoom to" over "fit
        // all".
        var best = -1;
        for (var at = command.IndexOf(' '); at >= 0; at = command.IndexOf(' ', at + 1))
            if (best < 0 || Math.Abs(at - command.Length / 2.0) < Math.Abs(best - command.Length / 2.0)) best = at;
        return best >= 0 ? command[..best] + "\n" + command[(best + 1)..] : command;
    }

    private Control LargeItem(RibbonItem item)
    {
        var shown = Shown(item);
        // Explicit lines win. A split button is captioned with the family label rather than with
        // the shown variant's label.
        var caption = new TextBlock { Text = item.Lines ?? (item.Variants.Length > 0 ? item.Label : Caption(shown.Label)) };
        caption.Classes.Add("label");
        caption.Classes.Add("hardcut");
        caption.TextAlignment = TextAlignment.Center;
        caption.TextWrapping = TextWrapping.Wrap;
        caption.HorizontalAlignment = HorizontalAlignment.Center;

        var content = new StackPanel { Spacing = 2 };
        content.Children.Add(new Icon { Kind = shown.Icon, Width = LargeIconSize, Height = LargeIconSize, HorizontalAlignment = HorizontalAlignment.Center });
        content.Children.Add(caption);

        // Only split buttons pass their split key, which is what names the button.
        var main = MainButton(shown, item.Variants.Length > 0 ? item.SplitKey : null, content);
        main.Classes.Add("hardcut");
        if (item.Variants.Length == 0) return main;

        var split = MenuButton(item);
        split.Classes.Add("hardcut");
        var panel = new StackPanel();
        panel.Classes.Add("split");
        panel.Classes.Add("hardcut");
        panel.Children.Add(main);
        panel.Children.Add(split);
        return panel;
    }

    private Control SmallItem(RibbonItem item, bool iconOnly = false)
    {
        var shown = Shown(item);
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        content.Children.Add(new Icon { Kind = shown.Icon });
        if (!iconOnly)
        {
            var label = new TextBlock { Classes = { "label" }, Text = item.Variants.Length > 0 ? item.Label : shown.Label };
            label.VerticalAlignment = VerticalAlignment.Center;
            content.Children.Add(label);
        }

        var main = MainButton(shown, item.Variants.Length > 0 ? item.SplitKey : null, content);
        if (iconOnly) main.Classes.Add("iconOnly");
        main.Classes.Add("shortcut");
        if (item.Variants.Length == 0) return main;

        var split = MenuButton(item);
        split.Classes.Add("shortcut");
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Classes.Add("split");
        panel.Classes.Add("shortcut");
        panel.Children.Add(main);
        panel.Children.Add(split);
        return panel;
    }

    /// <summary>The lead part of a (split) button: enabled by the host's check, with the variant's tooltip.</summary>
    private Button MainButton(RibbonItem shown, string? splitKey, Control content)
    {
        var enabled = IsAvailable(shown.Command);
        // For a split button the name comes from the split key, so it stays the same whichever
        // variant is shown. The button is enabled only when both the host check and the item's own
        // check allow it.
        var button = new Button { Name = "RibbonButton_" + (splitKey ?? shown.Id), Classes = { "command" }, Content = content, IsEnabled = enabled && (shown.Enabled?.Invoke() ?? true), Tag = shown.Command };
        if (shown.Checked?.Invoke() ?? false) button.Classes.Add("checked");
        ToolTip.SetTip(button, new RibbonTip(shown, enabled));
        // Disabled commands still show their tooltip.
        ToolTip.SetShowOnDisabled(button, true);
        button.Click += (_, _) => Apply(shown.Command);
        return button;
    }

    /// <summary>The drop button beside a split part: unlabelled, with a flyout menu of the family's options.</summary>
    private Button MenuButton(RibbonItem item)
    {
        var split = new Button { Name = "RibbonSplit_" + item.SplitKey, Classes = { "command", "split" }, Content = new Icon { Kind = "Chevron", Width = 10, Height = 10 } };
        ToolTip.SetTip(split, item.Label + " options");
        var flyout = new MenuFlyout();
        foreach (var variant in item.Variants)
        {
            var enabled = IsAvailable(variant.Command);
            var option = new MenuItem { Name = "RibbonVariant_" + variant.Id, Header = variant.Label, Icon = new Icon { Kind = variant.Icon }, IsEnabled = enabled };
            ToolTip.SetTip(option, enabled ? Key(variant.Command) : "Unavailable here");
            option.Click += (_, _) => ChooseVariant(item, variant);
            flyout.Items.Add(option);
        }
        split.Flyout = flyout;
        return split;
    }

    /// <summary>Picks a variant of a split button: the host stores the new variant (<see cref="SetVariant"/>), then it runs.</summary>
    public void ChooseVariant(RibbonItem split, RibbonItem variant)
    {
        // The variant is stored before the command runs. The rebuild then reads it back through
        // GetVariant, so the split button shows the choice.
        if (split.SplitKey is { } splitKey) SetVariant?.Invoke(splitKey, variant.Command);
        Apply(variant.Command);
        Rebuild();
    }

    /// <summary>
    /// Runs <paramref name="command"/> through the host, closes the pop-ups that aren't pinned and, in the Tabs
    /// state, slides the bar back in.
    /// </summary>
    private void Apply(string command)
    {
        Run?.Invoke(command);
        // Pinned pop-ups stay open through a command. The others are closed but stay registered
        // until the next rebuild.
        foreach (var (title, popup) in pops.ToList())
            if (!IsPinned(title))
                popup.IsOpen = false;
        if (State is RibbonState.Tabs && popped)
        {
            popped = false;
            Refresh();
        }
    }

    /// <summary>The keyword of a command, without leading punctuation and upper-cased; empty for an <c>@</c> command.</summary>
    internal static string Key(string segment)
    {
        if (segment.StartsWith('@')) return "";
        // Example: "_.zoom extents" gives "ZOOM".
        var word = segment.Split(' ')[0];
        return word.TrimStart('_', '\'', '.', '-').ToUpperInvariant();
    }

    private bool ShowsContextual(RibbonTabDef tab) => tab.Contextual && contextual.Contains(tab.Key);

    private bool IsOther(RibbonTabDef tab) => tab.Key != selected;

    private bool IsActive(RibbonTabDef tab) => tab.Key == selected;

    /// <summary>Per panel, per layout: the panel's measured width.</summary>
    private double?[,] widths = new double?[0, Layouts];

    /// <summary>Panel index → the layout it's drawn in; rebuilt per tab.</summary>
    private int[] collapsed = [];

    private readonly HashSet<string> collapsedPanels = new(StringComparer.Ordinal);

    /// <summary>The widths the current fit holds for: from <c>Min</c> up to, not including, <c>Max</c>.</summary>
    private (double Min, double Max) fitRange = (double.NegativeInfinity, double.PositiveInfinity);

    private bool updatePosted;
    private string? builtTabs;

    /// <summary>Fits the full state into the ribbon's width.</summary>
    /// <remarks>
    /// From the last panel back, panels first turn their small rows into icons (unless they keep their labels),
    /// then into panel buttons, the first three panels last. Records the width range the result holds for.
    /// </remarks>
    private void Fit(RibbonTabDef active)
    {
        // Bounds.Width is zero until the first layout pass, so a ribbon that has never been shown
        // gets no usable width here.
        var available = Bounds.Width - BarMargin;
        if (available <= 0)
        {
            // Min above Max makes FitHolds false for every width, so the first real resize runs
            // the fit.
            fitRange = (double.PositiveInfinity, double.NegativeInfinity); // never shown yet: fit again on the next resize
            return;
        }
        var demand = new int[active.Panels.Length];
        var needed = 0.0;
        for (var i = 0; i < demand.Length; i++) needed += Width(i, FullLayout);

        // The smallest total width at which a step was taken. At or above it, that step and every
        // later one would be skipped, so the fit no longer holds.
        var breaks = double.PositiveInfinity;
        var first = Math.Min(3, active.Panels.Length);
        // Two passes: the panels from the fourth onward, last to first, and then the first three,
        // last to first. Within each pass every eligible panel turns its small rows into icons
        // before any panel in that pass becomes a button.
        var candidates = new[] { (last: active.Panels.Length - 1, first), (last: first - 1, first: 0) };
        foreach (var (last, first2) in candidates)
        {
            for (var i = last; i >= first2 && needed > available; i--)
                if (!active.Panels[i].KeepLabels)
                {
                    breaks = Math.Min(breaks, needed);
                    needed += Width(i, IconsLayout) - Width(i, demand[i]);
                    demand[i] = IconsLayout;
                }
            for (var i = last; i >= first2 && needed > available; i--)
            {
                breaks = Math.Min(breaks, needed);
                needed += Width(i, ButtonLayout) - Width(i, demand[i]);
                demand[i] = ButtonLayout;
                // Only panels drawn as buttons count as collapsed. Icon-only panels still count as
                // on show when a pop-up opens.
                collapsedPanels.Add(active.Panels[i].Title);
            }
        }

        // If the result fits, it holds down to its own width. If it still overflows, nothing is
        // left to collapse and every smaller width gives the same layout. Example: full widths
        // 200, 150 and 100 give 450 against 400 available. Panel 2 goes to icons (60) at 450,
        // leaving 410. Panel 1 goes to icons (100) at 410, leaving 360. The range is then [360,
        // 410).
        fitRange = (needed <= available ? needed : double.NegativeInfinity, breaks);
        // Puts back the layout chosen for each panel wherever measuring left a different one in
        // the body.
        for (var i = 0; i < demand.Length; i++)
        {
            if (collapsed[i] == demand[i]) continue;
            body.Children[i] = PanelAt(active.Panels[i], demand[i]);
            collapsed[i] = demand[i];
        }

        // Measures a layout unconstrained and caches it. Doing so swaps that layout into the body
        // and records the swap in collapsed, so the body can end up holding layouts that differ
        // from demand.
        double Width(int panel, int layout)
        {
            var known = widths[panel, layout];
            if (known is not null) return known.Value;
            if (collapsed[panel] != layout)
            {
                body.Children[panel] = PanelAt(active.Panels[panel], layout);
                collapsed[panel] = layout;
            }
            var control = body.Children[panel];
            control.Measure(Size.Infinity);
            widths[panel, layout] = control.DesiredSize.Width;
            return control.DesiredSize.Width;
        }
    }

    /// <summary>
    /// The margin is subtracted so the width is compared on the same scale as Fit's available
    /// width. The range is half-open.
    /// </summary>
    internal bool FitHolds(double width) => width - BarMargin >= fitRange.Min && width - BarMargin < fitRange.Max;

    protected override void OnSizeChanged(SizeChangedEventArgs e)
    {
        base.OnSizeChanged(e);
        // Changes of half a pixel or less are ignored, and so is any width the current fit still
        // holds for. Only one update is posted at a time, so a burst of resize events leads to one
        // refit.
        if (Math.Abs(e.NewSize.Width - e.PreviousSize.Width) > 0.5 && !FitHolds(e.NewSize.Width) && !updatePosted)
        {
            updatePosted = true;
            Dispatcher.UIThread.Post(OnWindowWidthUpdate, DispatcherPriority.Render);
        }
    }

    private void OnWindowWidthUpdate()
    {
        // The flag is cleared first so a later resize can post again. The width is checked once
        // more because it may have settled back inside the range.
        updatePosted = false;
        if (!FitHolds(Bounds.Width))
            Refit();
    }

    /// <summary>The command a ribbon tag runs: its first word, without the arguments a tag may carry.</summary>
    public static string Resolve(string tag) => tag.Split(' ')[0];
}
