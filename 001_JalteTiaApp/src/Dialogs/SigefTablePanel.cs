/*
 * Builds the docked editing panel for one memorial. It has three stacked parts: an OverflowBar
 * toolbar, a row of toggle buttons made from SigefSheet.Tabs, and one ContentControl whose content
 * is switched between prebuilt tab bodies. The constructor builds the grids, wires every handler,
 * registers the four tab bodies and fills the forms, then adds the content slot. Only after that
 * does it select the default tab and call Reload, because SelectTab ignores any key that is not
 * yet in tabBodies. Editing, running, zooming, maximizing and drawing selection all go through
 * delegates that the host assigns, and each stays null until then.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Avalonia.Collections;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Geo.Sigef;
using JalteTia.App.Controls;
using JalteTia.Core.Geometry;

namespace JalteTia.App.Dialogs;

/// <summary>
/// The live authoring surface for ONE memorial: a floating toolbar, a row of sheet toggles
/// (one per <see cref="SigefSheet.Tabs"/> entry) and the selected sheet's body.
/// </summary>
public sealed partial class SigefTablePanel : DockPanel
{
    /// <summary>
    /// Public view of TableColumns. The columnWidths field below copies each entry's Width into its
    /// own array at construction, so changing a width there never changes this list.
    /// </summary>
    public static readonly IReadOnlyList<(SigefColumn Column, string Title, double Width)> Columns = TableColumns;

    /// <summary>
    /// Holds the constructor's delegate and calls it to get the current document. Because it
    /// returns Document?, every caller has to handle the case where no document is open.
    /// </summary>
    readonly Func<Document?> documentProvider;
    /// <summary>
    /// The single content slot of the panel. SelectTab replaces its Content with one of the entries
    /// in tabBodies, and nothing else fills it.
    /// </summary>
    readonly ContentControl tabBody = new() { Name = "SigefTabBodyH" };
    /// <summary>
    /// Keyed by tab key and filled in the constructor's tab loop. SelectTab walks every entry here
    /// so that exactly one toggle ends up checked.
    /// </summary>
    readonly Dictionary<string, ToggleButton> tabButtons = [];
    /// <summary>
    /// The label and count TextBlocks that sit next to each tab's header text. TabHeader reads both
    /// of them, and they start empty until RefreshTabCounts runs.
    /// </summary>
    readonly Dictionary<string, (TextBlock Label, TextBlock Count)> tabLabels = [];
    /// <summary>
    /// Holds four bodies, registered in the constructor under the IdMem, Pa, Summary and Report
    /// keys. A key that is missing here makes SelectTab return without doing anything.
    /// </summary>
    readonly Dictionary<string, Control> tabBodies = [];
    /// <summary>The user's chosen sheet, by TAB KEY — the toolbar's own toggle is the single
    /// selector. DEFAULTS to Imovel &amp; Memorial.</summary>
    string selectedTab = TabIdMem;

    /// <summary>
    /// The host supplies this function. It takes a callback that receives an EditorSession and a
    /// Transaction, and it returns that callback's executed count and error list. It is null until
    /// the host assigns it.
    /// </summary>
    public Func<Func<EditorSession, Transaction, (int Executed, List<string> Errors)>, (int Executed, List<string> Errors)>? Edit { get; set; }
    public Action<string>? Run { get; set; }
    public Action<IReadOnlyList<Vector3d>>? Zoom { get; set; }
    /// <summary>
    /// Takes an optional bool and returns a bool. The host assigns it, and it is null until then.
    /// </summary>
    public Func<bool?, bool>? Maximize { get; set; }

    public Action<Entity>? SelectInDrawing { get; set; }

    readonly Button maximizeButton;
    readonly Button closeButton;
    readonly CheckBox scalarToggle;
    readonly TextBlock statusBar;
    readonly OverflowBar toolbar;
    readonly Button windowModeButton;
    readonly Dictionary<string, Control> fieldEditors = [];
    readonly Dictionary<string, Control> requiredMarks = [];
    readonly Dictionary<string, Control> fieldLabels = [];
    readonly Dictionary<string, IReadOnlyList<string>> fieldOptions = [];
    /// <summary>
    /// Keyed by form grid and holds an int array for each grid.
    /// </summary>
    readonly Dictionary<Grid, int[]> pairRows = [];
    readonly Grid idMemGrid;
    readonly Grid paGrid;
    readonly Grid reportGrid;
    readonly StackPanel summaryPanel = new() { Spacing = 4, Margin = new Thickness(8) };
    readonly TextBlock hintText = new()
    {
        Name = "SigefHint",
        Classes = { AppStrings.MutedClass },
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(10, 0),
    };
    readonly TextBlock glebaLabel = new()
    {
        Text = "Gleba:",
        Classes = { AppStrings.MutedClass },
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 0, 4, 0),
    };
    readonly ComboBox glebaPicker = new()
    {
        Name = "SigefGlebaPicker",
        MinWidth = 200,
        IsVisible = false,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 0, 8, 0),
    };
    readonly Grid headerGrid = new()
    {
        Name = "SigefHeaderGrid",
        ColumnDefinitions = new ColumnDefinitions("Auto,*"),
        Margin = new Thickness(0, 0, 0, 10),
    };
    /// <summary>
    /// Starts as an empty list, not null, so code that reads it before any glebas are loaded finds
    /// zero items.
    /// </summary>
    IReadOnlyList<GeoGleba> glebas = [];
    int pendingRow = -1;
    readonly WrapPanel chipPanel = new() { Name = "SigefChips", Orientation = Orientation.Horizontal };
    /// <summary>
    /// Suggests names from SigefModel.Default.Municipios once at least two characters are typed,
    /// and matches them anywhere in the text using ordinal comparison.
    /// </summary>
    readonly AutoCompleteBox municipioBox = new()
    {
        Name = "SigefMunicipio",
        Watermark = "Município",
        ItemsSource = SigefModel.Default.Municipios,
        FilterMode = AutoCompleteFilterMode.ContainsOrdinal,
        MinimumPrefixLength = 2,
        MinWidth = 200,
        BorderThickness = new Thickness(0),
        Margin = new Thickness(0),
    };
    readonly List<Border> chips = [];
    int highlightIndex = -1;
    string lastQuery = string.Empty;
    /// <summary>
    /// Copied from Columns by position, so index i here is the width of Columns[i].
    /// </summary>
    readonly double[] columnWidths = Columns.Select(c => c.Item3).ToArray();
    readonly StackPanel leftColumn = new() { Name = "SigefLeftColumn" };
    readonly StackPanel rightColumn = new() { Name = "SigefRightColumn" };
    readonly Grid headerRowGrid = new() { Name = "SigefHeaderRow" };
    readonly Grid bodyRowGrid = new() { Name = "SigefBodyRows" };
    readonly ScrollViewer headerScroller = new()
    {
        HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
        VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
    };
    readonly ScrollViewer sideScroller = new()
    {
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
    };
    readonly ScrollViewer bodyScroller = new()
    {
        Name = "SigefBodyScroller",
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
    };
    readonly Border copyTarget = new() { Name = "SigefCopyTarget", Focusable = true };
    readonly Border copyHint;
    readonly CheckBox wrapToggle = new() { Name = "SigefWrapToggle", Content = "Quebrar texto" };
    readonly TextBlock filterNotice = new()
    {
        Name = "SigefFilterNotice",
        Text = "Filtro ativo",
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(12, 0),
        IsVisible = false,
    };
    readonly TextBlock errorText = new()
    {
        Name = "SigefErrors",
        Margin = new Thickness(8),
        TextWrapping = TextWrapping.Wrap,
        IsVisible = false,
    };
    /// <summary>
    /// Keyed by the pair of row id and column, so the same row id can have one border per column.
    /// </summary>
    readonly Dictionary<(int Id, SigefColumn Column), Border> cellBorders = [];
    readonly Dictionary<(int Id, SigefColumn Column), TextBlock> cellTexts = [];
    readonly Dictionary<int, (Border Cell, Border Mark)> rowMarks = [];
    readonly HashSet<int> dirtyRows = [];
    /// <summary>
    /// Kept in ascending order, so iterating it always visits the selected rows from lowest to
    /// highest.
    /// </summary>
    readonly SortedSet<int> selectedRows = [];
    int anchorRow = -1;
    readonly HashSet<SigefColumn> hiddenColumns = [];
    readonly StackPanel filterBar = new()
    {
        Name = "SigefFilterBar",
        Orientation = Orientation.Horizontal,
        Margin = new Thickness(6, 2, 6, 2),
        IsVisible = false,
    };

    /// <summary>
    /// The three table grids and the copy hint are built before anything else, because the tab
    /// bodies and fields registered later refer to them.
    /// </summary>
    public SigefTablePanel(Func<Document?> document)
    {
        idMemGrid = BuildTableGrid("SigefIdMemGrid");
        paGrid = BuildTableGrid("SigefPaGrid");
        reportGrid = BuildTableGrid("SigefReportGrid");
        copyHint = BuildCopyHint();
        documentProvider = document;
        Name = "SigefTableDocked";
        maximizeButton = new Button { Name = "SigefMaximizeButton", Classes = { "floating" } };
        maximizeButton.Click += OnMaximizeClick;
        closeButton = new Button
        {
            Name = "SigefCloseButton",
            Content = AppStrings.IdmemToolbarCloseGlyph,
            Classes = { "floating" },
        };
        closeButton.Click += OnCloseClick;
        scalarToggle = new CheckBox { Name = "SigefScalarToggle", Content = AppStrings.IdmemScalarToggleLabel, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0) };
        ToolTip.SetTip(scalarToggle, AppStrings.IdmemScalarToggleTip);
        scalarToggle.IsCheckedChanged += OnScalarToggled;
        statusBar = new TextBlock { Name = "SigefStatusBar", TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0) };
        toolbar = new OverflowBar { Name = "SigefFloatingToolbar", Margin = new Thickness(6, 4), Spacing = 4 };
        windowModeButton = new Button { Name = "SigefHelpButton", Classes = { "floating" } };

        ToolTip.SetTip(glebaPicker, "Gleba exibida");
        glebaPicker.SelectionChanged += OnGlebaSelectionChanged;

        var primaryButton = new Button { Name = "SigefPrimaryButton", Content = "Aplicar", Classes = { "accent" } };
        ToolTip.SetTip(primaryButton, "Aplicar");
        primaryButton.Click += OnPrimaryClick;
        var secondaryButton = new Button { Name = "SigefSecondaryButton", Content = "Exportar", Classes = { "floating" } };
        ToolTip.SetTip(secondaryButton, "Exportar");
        secondaryButton.Click += OnSecondaryClick;
        var tertiaryButton = new Button { Name = "SigefTertiaryButton", Content = "Importar", Classes = { "floating" } };
        ToolTip.SetTip(tertiaryButton, "Importar");
        tertiaryButton.Click += OnTertiaryClick;

        windowModeButton.Click += OnWindowModeClick;
        // Sets IsMaximized to false and gives the window-mode button its maximize glyph and tip
        // before the button is ever shown.
        SetMaximized(false);
        statusBar.PropertyChanged += OnStatusBarPropertyChanged;

        var glebaGroup = new StackPanel
        {
            Name = "SigefGlebaGroup",
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { glebaLabel, glebaPicker },
        };
        toolbar.More.Name = "SigefToolbarMore";

        // Each toolbar child gets a priority and a side from this table. The window-mode button
        // gets int.MaxValue, which is the largest priority in the table, and the last four entries
        // are placed on the right.
        foreach (var (child, priority, right) in new (Control Child, int Priority, bool Right)[]
        {
            (glebaGroup, 8, false),
            (maximizeButton, 9, false),
            (closeButton, 5, false),
            (scalarToggle, 2, false),
            (tertiaryButton, 4, true),
            (secondaryButton, 3, true),
            (primaryButton, 10, true),
            (windowModeButton, int.MaxValue, true),
        })
        {
            OverflowBar.SetPriority(child, priority);
            OverflowBar.SetRight(child, right);
            toolbar.Children.Add(child);
        }
        // The status bar is added after the loop with Fill set, so it is always the toolbar's last
        // child.
        OverflowBar.SetFill(statusBar, true);
        toolbar.Children.Add(statusBar);
        SetDock(toolbar, Dock.Top);
        Children.Add(toolbar);

        // rround-56 (sbre5): the toggle row IS the sheet selector now.
        var tabBar = new StackPanel { Name = "SigefTabBar", Orientation = Orientation.Horizontal, Margin = new Thickness(6, 0, 6, 2) };
        // A separator goes before every toggle except the first, because the bar is still empty on
        // the first pass. With three tabs the order is toggle, separator, toggle, separator,
        // toggle.
        foreach (var (key, header) in SigefSheet.Tabs)
        {
            if (tabBar.Children.Count > 0) tabBar.Children.Add(new Avalonia.Controls.Shapes.Path { Classes = { "sigef-tab-separator" } });
            var label = new TextBlock { Name = "SigefTab.Label." + key, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(5, 0, 0, 0) };
            var count = new TextBlock { Name = "SigefTab.Count." + key, Classes = { AppStrings.MutedClass }, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(3, 0, 0, 0) };
            var btn = new ToggleButton
            {
                Name = "SigefTab." + key,
                Classes = { "sigef-tab-toggle" },
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children = { new TextBlock { Text = header, VerticalAlignment = VerticalAlignment.Center }, label, count },
                },
            };
            // Each toggle captures its own key, since a foreach variable is new on every
            // iteration. Clicking a toggle that is already checked ends with it checked again,
            // because SelectTab resets every toggle.
            btn.Click += (_, _) => SelectTab(key);
            tabButtons[key] = btn;
            tabLabels[key] = (label, count);
            tabBar.Children.Add(btn);
        }
        SetDock(tabBar, Dock.Top);
        Children.Add(tabBar);

        // This call has to come after the loop, because it writes into the label and count
        // TextBlocks that the loop stored in tabLabels.
        RefreshTabCounts();

        // Three bodies are wrapped in a ScrollViewer here. The report body comes from
        // BuildReportTab as it is.
        tabBodies[TabIdMem] = new ScrollViewer { Content = idMemGrid };
        tabBodies[TabPa] = new ScrollViewer { Content = paGrid };
        tabBodies[TabSummary] = new ScrollViewer { Content = summaryPanel };
        tabBodies[TabReport] = BuildReportTab();
        // The property, boundary and project forms are built once; Reload only fills them.
        RebuildFields();
        // DockPanel fills its remaining space with the last child by default. The toolbar and tab
        // bar above are docked Top, so this slot takes everything below them.
        Children.Add(tabBody); // the residual Fill — MUST stay LAST (ruling-7 floating slot)
        // selectedTab already holds TabIdMem from its initializer. This call is still needed to
        // check the matching toggle and put its body into the slot.
        SelectTab(TabIdMem);
        Reload();
    }

    public bool IsMaximized { get; private set; }

    public OverflowBar Bar => toolbar;

    /// <summary>
    /// The height grows linearly with the row count. Zero rows gives ChromeHeight alone, and a
    /// negative count is not checked.
    /// </summary>
    public static double HeightFor(int rows) => ChromeHeight + rows * RowHeight;

    /// <summary>Records the window mode and flips the window-mode button's glyph and tip.</summary>
    public void SetMaximized(bool on)
    {
        IsMaximized = on;
        windowModeButton.Content = on ? AppStrings.IdmemToolbarRestoreGlyph : AppStrings.IdmemToolbarMaximizeGlyph;
        ToolTip.SetTip(windowModeButton, on ? AppStrings.IdmemToolbarRestoreTip : AppStrings.IdmemToolbarMaximizeTip);
    }

    /// <summary>The current identity snapshot of the table.</summary>
    public SigefSnapshot Snapshot { get; private set; }
    /// <summary>
    /// Starts as an empty list, so a reader never sees null before the first run sets it.
    /// </summary>
    public IReadOnlyList<string> LastErrors { get; private set; } = [];
    /// <summary>The visible table's kind (a <see cref="TabIdMem"/>/<see cref="TabPa"/>/
    /// <see cref="TabSummary"/>/<see cref="TabReport"/> key).</summary>
    public string SelectedTab => selectedTab;

    /// <summary>Swaps the body to a table with its toolbar toggle checked. Unknown keys ignored.</summary>
    public void SelectTab(string key)
    {
        // An unknown key leaves selectedTab, the toggles and the body exactly as they were.
        if (!tabBodies.TryGetValue(key, out var body)) return;
        selectedTab = key;
        // Every toggle is written on each call, so a stale check left over from an earlier
        // selection or a user click is cleared.
        foreach (var (k, btn) in tabButtons) btn.IsChecked = k == key;
        tabBody.Content = body;
    }

    /// <summary>A sheet tab's header text, joined from its name, label and count.</summary>
    public string TabHeader(string key)
    {
        // The indexer throws KeyNotFoundException for a key that is not in tabLabels. The First
        // call below throws InvalidOperationException when no tab has that Id.
        var (label, count) = tabLabels[key];
        var name = SigefSheet.Tabs.First(t => t.Id == key).Label;
        // Parts that are empty or null are dropped before joining. For example, the name "A" with
        // an empty label and the count "(2)" gives "A (2)" with no double space.
        return string.Join(" ", new[] { name, label.Text, count.Text }.Where(s => !string.IsNullOrEmpty(s)));
    }

    /// <summary>The editor control registered for a field, if any.</summary>
    public Control? FieldEditor(string key) => fieldEditors.GetValueOrDefault(key);
    /// <summary>Is <paramref name="key"/>'s required mark visible?</summary>
    public bool IsMarkedRequired(string key)
        => requiredMarks.GetValueOrDefault(key)?.IsVisible ?? false;
}
