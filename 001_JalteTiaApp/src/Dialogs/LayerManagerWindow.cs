/*
 * Builds and runs a layer manager dialog over the document returned by a supplied callback. Reload
 * rebuilds one view model per layer plus the line type name list. Update narrows that list by the
 * search text and the tree filter before binding it to the row list. Toolbar buttons and row cells
 * act on the document or on a row's view model, then reload, refresh or update the footer summary.
 * Errors from the document or the view models go through Fail, which shows them inline and passes
 * them to the echo callback.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.App.Controls;
using JalteTia.App.ViewModels;
using JalteTia.Core.Colors;
using JalteTia.Core.Model;
using JalteTia.Rendering;

namespace JalteTia.App.Dialogs;

public sealed class LayerManagerWindow : UmbrellaWindow
{
    /// <summary>
    /// Column titles for the header grid, placed in order by index, so entry i labels column i of
    /// Columns.
    /// </summary>
    public static readonly string[] Headers =
        ["ONص", "ファーフン", "ロック", "プロットネント", "色", "線種", "線の太さ", "透過描画", "新規", "VPフリーズ", "検索", "アクション"];

    /// <summary>
    /// Pixel widths for twelve grid columns, parsed for both the header grid and each row grid so
    /// cells line up under their titles.
    /// </summary>
    public const string Columns = "44,124,56,62,62,50,84,110,104,82,104,100";
    /// <summary>
    /// Called again on each action rather than cached, so the dialog always works on whatever
    /// document the callback returns at that moment, including null.
    /// </summary>
    private readonly Func<Document?> GetDocument;
    private readonly Func<bool> Dark;
    private readonly Action<string> Echo;
    private readonly ListBox Rows;
    private readonly TextBox Search;
    private readonly TreeView Filter;
    private readonly TreeViewItem AllItem;
    private readonly TreeViewItem InUseItem;
    private readonly TextBlock Summary;
    private readonly TextBlock InlineMessage;
    /// <summary>
    /// Shared as ItemsSource by every row's line type combo box; it is cleared and refilled in
    /// place so existing rows see the new names.
    /// </summary>
    private readonly ObservableCollection<string> LineTypes = [];
    /// <summary>
    /// Full, unfiltered set of view models in name order; Update derives the shown rows from it.
    /// </summary>
    private List<LayerItemViewModel> Items = [];
    /// <summary>
    /// Ends up holding the last header text block created by the loop, whose visibility
    /// UpdateSummary ties to the active viewport.
    /// </summary>
    private TextBlock? Header;

    /// <summary>
    /// Parameterless form with an empty new document, dark mode on and an echo that does nothing.
    /// </summary>
    public LayerManagerWindow() : this(() => new Document(), () => true, _ => { })
    {
    }

    public LayerManagerWindow(Func<Document?> document, Func<bool> dark, Action<string> echo)
    {
        GetDocument = document;
        Dark = dark;
        Echo = echo;
        Name = nameof(LayerManagerWindow);
        Title = "Layer Manager";
        HelpCommand = "layer";
        Width = 1060;
        Height = 520;
        MinWidth = 640;
        MinHeight = 300;
        CanResize = true;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Sets the dock side and returns the same control so it can be added inline.
        static Control Default(Control control, Dock dock)
        {
            DockPanel.SetDock(control, dock);
            return control;
        }

        Rows = new ListBox
        {
            Name = "LayerRows",
            Background = Brushes.Transparent
        };
        Search = new TextBox
        {
            Name = "LayerSearch",
            Watermark = "Search layer",
            Width = 200,
            VerticalAlignment = VerticalAlignment.Center
        };

        Filter = new TreeView { Name = "LayerFilter" };
        AllItem = new TreeViewItem { Name = "AllLayers", Header = "All used layers", IsExpanded = true };
        InUseItem = new TreeViewItem { Name = "InUseLayers", Header = new TextBlock { Text = "Layers In Use", TextWrapping = TextWrapping.Wrap } };
        AllItem.Items.Add(InUseItem);
        Filter.Items.Add(AllItem);
        Filter.SelectedItem = AllItem;
        // Changing between the two tree items reruns the row filter.
        Filter.SelectionChanged += (_, _) => Update();
        Summary = new TextBlock { Name = "LayerSummary", VerticalAlignment = VerticalAlignment.Center };
        InlineMessage = new TextBlock
        {
            Name = "LayerInlineMessage",
            Foreground = Brushes.OrangeRed,
            Margin = new Thickness(16, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Search.PropertyChanged += (_, e) =>
        {
            // Filters again on every keystroke in the search box.
            if (e.Property == TextBox.TextProperty) Update();
        };

        // Each row is built by Row, with its bindings resolved against the LayerItemViewModel set
        // as its data context.
        Rows.ItemTemplate = new FuncDataTemplate<LayerItemViewModel>((_, _) => Row(), true);
        Rows.KeyDown += (_, e) =>
        {
            // Delete inside a cell text box is left to the text box; elsewhere in the list it
            // removes the selected layer.
            if (e.Key == Key.Delete && e.Source is not TextBox)
            {
                e.Handled = true;
                DeleteSelected();
            }
        };

        StackPanel toolbar = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2
        };
        toolbar.Children.Add(Button("NewLayerButton", "CircleAddSolid", "New Layer", () => NewLayer(false)));
        toolbar.Children.Add(Button("NewFrozenLayerButton", "EyeOffRegular", "New Frozen Layer", () => NewLayer(true)));
        toolbar.Children.Add(Button("RemoveLayerButton", "CircleSubtractSolid", "Remove Layer", DeleteSelected));
        toolbar.Children.Add(Button("CurrentLayerButton", "FlagComplete", "Current", SetSelectedCurrent));
        ComboBox renderScale = new()
        {
            Name = "RenderScale",
            Width = 200,
            ItemsSource = new[] { "Full / Scale=100%" },
            SelectedIndex = 0
        };
        ToolTip.SetTip(renderScale, "Grayed DWG display setting; the retained layer copies are unchanged.");

        DockPanel top = new() { Margin = new Thickness(8, 6) };
        top.Children.Add(Default(Search, Dock.Right));
        top.Children.Add(Default(new TextBlock { Text = "Display Scale", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) }, Dock.Left));
        top.Children.Add(Default(renderScale, Dock.Left));
        top.Children.Add(Default(new Border { Width = 16 }, Dock.Left));
        top.Children.Add(toolbar);

        Grid header = new()
        {
            Height = 24,
            ColumnDefinitions = ColumnDefinitions.Parse(Columns)
        };
        for (int i = 0; i < Headers.Length; i++)
        {
            TextBlock text = new() { Text = Headers[i], Classes = { "miniHeader" }, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0), TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(text, i);
            header.Children.Add(text);
            Header = text;
        }

        // Keeps the rows at least as wide as the column widths so the outer scroll viewer scrolls
        // sideways instead of squeezing columns.
        DockPanel rowsPanel = new() { MinWidth = 982 };
        rowsPanel.Children.Add(Default(new Border { Classes = { "dockHeader" }, Child = header }, Dock.Top));
        rowsPanel.Children.Add(Rows);

        Grid content = new()
        {
            ColumnDefinitions = ColumnDefinitions.Parse("220,4,*")
        };
        Border filterBorder = new()
        {
            BorderThickness = new Thickness(0, 0, 1, 0),
            Child = Filter,
            Padding = new Thickness(4)
        };
        GridSplitter split = new()
        {
            ResizeDirection = GridResizeDirection.Columns,
            Background = Brushes.Transparent
        };
        // Vertical scrolling is disabled here so the list box inside keeps its own vertical
        // scrolling.
        ScrollViewer rightScroll = new()
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = rowsPanel
        };

        Grid.SetColumn(split, 1);
        Grid.SetColumn(rightScroll, 2);
        content.Children.Add(filterBorder);
        content.Children.Add(split);
        content.Children.Add(rightScroll);

        DockPanel dock = new();
        dock.Children.Add(Default(top, Dock.Top));
        StackPanel footer = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 4) };
        footer.Children.Add(Summary);
        footer.Children.Add(InlineMessage);
        dock.Children.Add(Default(footer, Dock.Bottom));
        dock.Children.Add(content);
        Content = dock;
        // Fills the rows at construction, so the dialog shows data before it is first opened.
        Reload();
    }

    /// <summary>
    /// The currently filtered list bound to the rows, or an empty array before any binding.
    /// </summary>
    public IReadOnlyList<LayerItemViewModel> Shown => Rows.ItemsSource as IReadOnlyList<LayerItemViewModel> ?? Array.Empty<LayerItemViewModel>();
    public string Footer => Summary.Text ?? string.Empty;
    public string Message => InlineMessage.Text ?? string.Empty;

    /// <summary>
    /// Rebuilds line type names and all view models from the document, then reapplies the filter
    /// and restores the earlier selection by layer identity.
    /// </summary>
    public void Reload()
    {
        Document? document = GetDocument();
        // Read before the rebuild, because the new view models replace the old ones and would drop
        // the selection.
        Layer? selected = (Rows.SelectedItem as LayerItemViewModel)?.Layer;
        LineTypes.Clear();
        if (document is null)
        {
            Items = [];
        }
        else
        {
            // ByLayer and ByBlock names, compared without case, are left out of the combo box
            // choices.
            foreach (LineType type in document.LineTypes.Where(type => !type.Name.Equals(LineType.ByLayerName, StringComparison.OrdinalIgnoreCase) && !type.Name.Equals(LineType.ByBlockName, StringComparison.OrdinalIgnoreCase)))
                LineTypes.Add(type.Name);
            HashSet<Layer> used = document.LayersInUse();
            bool dark = Dark();
            // Sorted without regard to case, so "wall" and "Wall2" sort as if both were lower
            // case; Fail is handed to each item so its errors reach the footer.
            Items = document.Layers.OrderBy(layer => layer.Name, StringComparer.OrdinalIgnoreCase)
                .Select(layer => new LayerItemViewModel(layer, document, dark, used.Contains(layer), Fail))
                .ToList();
        }
        Update();
        // If the earlier layer is now filtered out or deleted, Select finds no match and the
        // selection becomes null.
        Select(selected);
    }

    /// <summary>
    /// Lets existing view models re-read their layers without rebuilding the list or losing
    /// selection.
    /// </summary>
    public void RefreshItems()
    {
        foreach (LayerItemViewModel item in Items) item.Refresh();
        UpdateSummary();
    }

    /// <summary>
    /// Matches by Layer reference among shown rows only, so a hidden layer cannot be selected.
    /// </summary>
    public void Select(Layer? layer) => Rows.SelectedItem = layer is null ? null : Shown.FirstOrDefault(item => item.Layer == layer);
    public void SetSearch(string text) => Search.Text = text;
    public void ShowInUseOnly(bool inUse) => Filter.SelectedItem = inUse ? InUseItem : AllItem;

    /// <summary>
    /// Adds a layer next to the selected one, or with no anchor when nothing is selected, and
    /// returns it; null when there is no document.
    /// </summary>
    public Layer? NewLayer(bool frozen)
    {
        Document? document = GetDocument();
        if (document is null) return null;
        Layer added = document.AddNewLayer((Rows.SelectedItem as LayerItemViewModel)?.Layer, frozen);
        // The search is cleared first so the new layer cannot be hidden by the current query when
        // it is selected.
        Search.Text = string.Empty;
        Reload();
        Select(added);
        InlineMessage.Text = string.Empty;
        return added;
    }

    public void DeleteSelected()
    {
        Document? document = GetDocument();
        if (document is null || Rows.SelectedItem is not LayerItemViewModel item) return;
        // The document returns an error text on refusal and null on success; only success reloads
        // the list.
        string? error = document.DeleteLayer(item.Layer);
        if (error is not null) { Fail(error); return; }
        InlineMessage.Text = string.Empty;
        Reload();
    }

    public void SetSelectedCurrent()
    {
        Document? document = GetDocument();
        if (document is null || Rows.SelectedItem is not LayerItemViewModel item) return;
        string? error = document.SetCurrentLayer(item.Layer);
        if (error is not null) { Fail(error); return; }
        InlineMessage.Text = string.Empty;
        // Only flags change, so items are refreshed in place instead of rebuilt.
        RefreshItems();
    }

    /// <summary>
    /// Shows the message under the list and also sends it to the echo callback.
    /// </summary>
    private void Fail(string text)
    {
        InlineMessage.Text = text;
        Echo(text);
    }

    /// <summary>
    /// Applies both filters; with the in-use filter on, the current layer stays listed even when
    /// nothing uses it.
    /// </summary>
    private void Update()
    {
        string query = (Search.Text ?? string.Empty).Trim();
        bool inUse = Filter.SelectedItem == InUseItem;
        Rows.ItemsSource = Items
            .Where(item => query.Length == 0 || Matches(item.Name, query))
            .Where(item => !inUse || item.IsInUse || item.IsCurrent)
            .ToList();
        UpdateSummary();
    }

    /// <summary>
    /// Plain text is a case-insensitive substring test; text with * or ? becomes an anchored
    /// pattern that must match the whole name.
    /// </summary>
    internal static bool Matches(string value, string query)
    {
        if (query.IndexOfAny(['*', '?']) < 0) return value.Contains(query, StringComparison.OrdinalIgnoreCase);
        // Escaping first keeps other regex characters literal; for "w?ll*" the pattern is
        // "^w.ll.*$", which matches "Wall-Ext" but not "OuterWall".
        string pattern = "^" + Regex.Escape(query).Replace("\\*", ".*").Replace("\\?", ".") + "$";
        return Regex.IsMatch(value, pattern, RegexOptions.IgnoreCase);
    }

    private void UpdateSummary()
    {
        // The last header column is shown only while the document has an active viewport.
        if (Header is not null) Header.IsVisible = GetDocument()?.ActiveViewport is not null;
        // Falls back to "0" when there is no document.
        string current = GetDocument()?.CurrentLayer.Name ?? "0";
        // Shown count over total, for example "3 / 12 layers selected".
        Summary.Text = $"{Shown.Count} / {Items.Count} layers selected  /  Current Layer: {current}";
    }

    /// <summary>
    /// Builds one row template; bindings use property names of LayerItemViewModel, and the text in
    /// Button tips is a binding path, not literal text.
    /// </summary>
    private Control Row()
    {
        Grid grid = new()
        {
            ColumnDefinitions = ColumnDefinitions.Parse(Columns),
            Height = 22,
            Background = Brushes.Transparent
        };
        Border cell = new()
        {
            Child = new Icon { [!Controls.Icon.KindProperty] = new Binding("IsVisible"), [!OpacityProperty] = new Binding("CellOpacity") },
            Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(2)
        };
        cell[!ToolTip.TipProperty] = new Binding("VisibilityToolTip");
        // Uses pointer presses with a click count of two, so a double click on the visibility cell
        // makes that row's layer current.
        cell.PointerPressed += Rows_DoubleTapped;
        Add(grid, cell, 0);
        Add(grid, TextEditor("LayerNameBox", "Name", (item, value) => item.Name = value), 1);
        Add(grid, Button("OnRow", "IsOn", "OnToolTip", item => item.ToggleOn()), 2);
        Add(grid, Button("FreezeRow", "IsFrozen", "FreezeToolTip", item => item.ToggleFrozen()), 3);
        Add(grid, Button("LockRow", "IsLocked", "LockToolTip", item => item.ToggleLocked()), 4);
        Add(grid, Button("PlotRow", "IsPlottable", "PlotToolTip", item => item.TogglePlottable()), 5);
        Add(grid, Color(), 6);
        ComboBox lt = new() { Name = "LineTypeBox", ItemsSource = LineTypes, MinHeight = 0, Padding = new Thickness(4, 0), HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(2, 1) };
        // Two-way, so picking a name writes LineTypeName on the item.
        lt[!SelectingItemsControl.SelectedItemProperty] = new Binding("LineTypeName", BindingMode.TwoWay);
        Add(grid, lt, 7);
        // First choice is the default weight, followed by each standard value formatted as a
        // LineWeight.
        var weights = new List<string> { LineWeight.Default.ToString() }.Concat(LineWeight.Standard.Select(value => new LineWeight(value).ToString())).ToList();
        ComboBox lw = new() { Name = "LineWeightBox", ItemsSource = weights, MinHeight = 0, Padding = new Thickness(4, 0), HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(2, 1) };
        lw[!SelectingItemsControl.SelectedItemProperty] = new Binding("LineWeightName", BindingMode.TwoWay);
        Add(grid, lw, 8);
        Add(grid, TextEditor("TransparencyBox", "TransparencyText", (item, value) => item.Transparency = value), 9);
        Add(grid, Button("FreezeNewRow", "IsFrozenInNew", "FreezeNewToolTip", item => item.ToggleFrozenInNew()), 10);
        Button vpFreeze = Button("VpFreezeRow", "IsVpFrozen", "VpFreezeToolTip", item => item.ToggleVpFrozen());
        // This button is hidden for rows whose item reports ShowsSelectionActions as false.
        vpFreeze[!Visual.IsVisibleProperty] = new Binding("ShowsSelectionActions");
        Add(grid, vpFreeze, 11);
        return grid;
    }

    /// <summary>
    /// Gets the row view model from a control's data context; null for anything else.
    /// </summary>
    private static LayerItemViewModel? Item(object? source) => (source as Control)?.DataContext as LayerItemViewModel;

    private static void Add(Grid grid, Control control, int column)
    {
        Grid.SetColumn(control, column);
        grid.Children.Add(control);
    }

    private void Rows_DoubleTapped(object? s, PointerPressedEventArgs d)
    {
        if (d.ClickCount == 2 && Item(s) is { } item)
        {
            Rows.SelectedItem = item;
            SetSelectedCurrent();
        }
    }

    /// <summary>
    /// Row-cell button: icon kind and tooltip are bound by name to the item, and the footer is
    /// updated after the action runs.
    /// </summary>
    private Button Button(string name, string iconKind, string tip, Action<LayerItemViewModel> action)
    {
        Button button = new()
        {
            Name = name,
            Classes = { "toolButton", "miniTool" },
            HorizontalAlignment = HorizontalAlignment.Center,
            Content = new Icon { [!Controls.Icon.KindProperty] = new Binding(iconKind) }
        };
        ToolTip.SetTip(button, tip);
        button.Click += (s, e) => { if (Item(s) is { } item) { action(item); UpdateSummary(); } };
        return button;
    }

    /// <summary>
    /// Toolbar button with a fixed icon and tooltip; marking the click handled keeps it from
    /// bubbling further.
    /// </summary>
    private static Button Button(string name, string iconKind, string tip, Action action)
    {
        Button button = new()
        {
            Name = name,
            Classes = { "toolButton" },
            Content = new Icon { Kind = iconKind }
        };
        ToolTip.SetTip(button, tip);
        button.Click += (_, e) => { e.Handled = true; action(); };
        return button;
    }

    /// <summary>
    /// The box shows a one-way value; the item is changed only by Commit, on Enter or when focus
    /// leaves, with the raw text and an empty string for null.
    /// </summary>
    private static TextBox TextEditor(string name, string valueName, Action<LayerItemViewModel, string> action)
    {
        TextBox box = new()
        {
            Name = name,
            Classes = { "cellEditor" },
            MinHeight = 0,
            Padding = new Thickness(4, 1),
            Margin = new Thickness(2, 1),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        box[!TextBox.TextProperty] = new Binding(valueName, BindingMode.OneWay);
        void Commit()
        {
            if (Item(box) is { } item) action(item, box.Text ?? string.Empty);
        }
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { e.Handled = true; Commit(); return; }
            // Escape does not commit and calls Refresh on the item.
            if (e.Key == Key.Escape) { e.Handled = true; Item(box)?.Refresh(); }
        };
        box.LostFocus += (_, _) => Commit();
        return box;
    }

    /// <summary>
    /// Colour cell: a swatch bound to ColorSwatch, bordered with the muted foreground resource,
    /// beside the colour name; a click opens the colour picker.
    /// </summary>
    private Button Color()
    {
        Border swatch = new() { Width = 12, Height = 12, BorderThickness = new Thickness(1) };
        swatch[!Border.BackgroundProperty] = new Binding("ColorSwatch");
        swatch.Bind(Border.BorderBrushProperty, this.GetResourceObservable("Umbrella.ForegroundMuted"));
        TextBlock text = new();
        text[!TextBlock.TextProperty] = new Binding("ColorName");
        text.Margin = new Thickness(6, 0, 0, 0);
        text.VerticalAlignment = VerticalAlignment.Center;
        Button button = new()
        {
            Name = "ColorRow",
            Classes = { "chooser" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Content = new StackPanel { Orientation = Orientation.Horizontal, Children = { swatch, text } }
        };
        ToolTip.SetTip(button, "Change layer color");
        button.Click += EditColorAsync;
        return button;
    }

    /// <summary>
    /// When set, this replaces the built-in colour dialog, for example to supply a colour without a
    /// window.
    /// </summary>
    public Func<WindowColor, Task<WindowColor?>>? SelectColor { get; set; }

    /// <summary>
    /// True colours map straight to RGB; any other method uses the index, and indexes outside 1 to
    /// 255, such as 0 or 256, start the picker at 7.
    /// </summary>
    private static WindowColor CurrentColor(CadColor color)
    {
        if (color.Method == ColorMethod.TrueColor) return WindowColor.FromRgb(color.Rgb.R, color.Rgb.G, color.Rgb.B);
        int aci = color.Index is >= 1 and <= 255 ? color.Index : 7;
        return WindowColor.FromAci(aci);
    }

    private Task<WindowColor?> ChooseColorAsync(WindowColor start) => new SelectColorWindow(start).ShowDialog<WindowColor?>(this);

    private async void EditColorAsync(object? source, RoutedEventArgs e)
    {
        LayerItemViewModel? item = Item(source);
        if (item is null) return;
        // The picker starts from the layer's present colour; a null result means the choice was
        // cancelled and nothing changes.
        WindowColor? selected = await (SelectColor ?? ChooseColorAsync)(CurrentColor(item.Layer.Color));
        // Index colours keep their own text, and RGB colours are written invariantly, such as
        // "255,128,0", before being assigned to the item's ColorName.
        if (selected is { } chosen)
            item.ColorName = chosen.IsAci ? chosen.ToString() : string.Create(CultureInfo.InvariantCulture, $"{chosen.Rgb.R},{chosen.Rgb.G},{chosen.Rgb.B}");
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Escape closes the dialog only when no child control handled it first, so Escape in a
        // cell editor does not close the window.
        if (e.Key == Key.Escape && !e.Handled) Close();
    }
}
