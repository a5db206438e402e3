/*
 * Builds a fixed-width dialog whose list shows the layout's own page setup first and then the
 * document's named page setups, with details of the highlighted entry below. Row 0 always stands
 * for the layout's page, and row i > 0 maps to _doc.PageSetups[i - 1]; SelectedNamed, Populate and
 * the New dialog's source numbers all depend on that one-row shift. Every change runs through the
 * injected edit delegate, and the list is rebuilt with Populate only when that delegate returns
 * true. New and Modify go through the replaceable NewDialog and ModifyDialog delegates, which
 * start out opening the real child windows.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.App.Controls;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;

namespace JalteTia.App.Dialogs;

/// <summary>
/// Named page-setup manager: lists the layout's own page setup and the drawing's
/// named ones, sets one current, and creates, modifies or imports them.
/// </summary>
public sealed partial class PageSetupManagerWindow : UmbrellaWindow
{
    private readonly Document _doc;
    private readonly Layout _layout;
    /// <summary>
    /// Runs the given action against a Transaction and reports success; a false result leaves the
    /// list and details as they were.
    /// </summary>
    private readonly Func<Action<Transaction>, bool> _edit;
    private readonly ListBox _list;
    private readonly Button _setCurrentButton;
    private readonly Button _importButton;
    private readonly CheckBox _showOnNewCheck;
    private readonly TextBlock _currentName;
    private readonly TextBlock _device;
    private readonly TextBlock _type;
    private readonly TextBlock _size;
    private readonly TextBlock _source;
    private readonly TextBlock _where;
    /// <summary>
    /// Optional; when null, Import stays disabled and the modify window gets no context.
    /// </summary>
    private PlotDialogContext? _context;
    private Func<string, PageSetup, Task<PageSetup?>>? _modifyDialog;
    private Func<string, IReadOnlyList<string>, Task<(string Name, int Source)?>>? _newDialog;

    /// <summary>
    /// Uses an empty document, a Layout1 on a paper-space block, and an edit delegate that always
    /// returns false, so no action in this instance can change anything.
    /// </summary>
    public PageSetupManagerWindow()
        : this(new Document(), new Layout("Layout1", new BlockDefinition("*Paper_Space")), false, _ => false)
    {
    }

    public PageSetupManagerWindow(Document doc, Layout layout, bool showOnNew,
        Func<Action<Transaction>, bool> edit)
    {
        _doc = doc;
        _layout = layout;
        _edit = edit;
        Name = $"{GetType().Name}";
        Title = "Page Setup Manager";
        this.HelpCommand = "PAGESETUP";
        Width = 548;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _list = new ListBox { Name = "PageSetupList", Height = 150 };
        _setCurrentButton = new Button { Name = "PageSetupSet", Content = "S&et Current",
            HorizontalAlignment = HorizontalAlignment.Stretch };
        _importButton = new Button { Name = "PageSetupImport", Content = "&Import...",
            HorizontalAlignment = HorizontalAlignment.Stretch };
        _currentName = new TextBlock { Name = "PageSetupCurrentLayout" };
        _device = new TextBlock { Name = "PageSetupDevice" };
        _type = new TextBlock { Name = "PageSetupType" };
        _size = new TextBlock { Name = "PageSetupSize" };
        _source = new TextBlock { Name = "PageSetupSource" };
        _where = new TextBlock { Name = "PageSetupWhere", TextWrapping = TextWrapping.Wrap };
        _showOnNewCheck = new CheckBox { Name = "PageSetupShowOnNew", Content = "&Show when creating a new layout" };

        _showOnNewCheck.IsChecked = showOnNew;
        // The defaults open the real windows; callers can swap in other functions through the
        // public properties.
        ModifyDialog = ShowModifyDialog;
        NewDialog = ShowNewDialog;

        var @new = new Button { Name = "PageSetupNew", Content = "&New...",
            HorizontalAlignment = HorizontalAlignment.Stretch };
        var modify = new Button { Name = "PageSetupModify", Content = "&Modify...",
            HorizontalAlignment = HorizontalAlignment.Stretch };
        var close = new Button { Name = "PageSetupClose", Content = "Close", MinWidth = 88, IsCancel = true };
        // The async handlers are started and not awaited, so each one finishes on its own once its
        // dialogs close.
        @new.Click += (_, _) => NewAsync();
        modify.Click += (_, _) => ModifyAsync();
        _importButton.Click += (_, _) => ImportAsync();
        close.Click += (_, _) => Close();
        _setCurrentButton.Click += (_, _) => SetCurrent();
        // Any selection change, including those made by Populate and Select, refreshes the details
        // pane.
        _list.SelectionChanged += (_, _) => UpdateDetails();

        var selectionRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 10,
        };
        // Keeps the button column at least as wide as the Close button's minimum width.
        selectionRow.ColumnDefinitions[1].MinWidth = 88;
        selectionRow.Children.Add(_list);
        var buttons = new StackPanel { Spacing = 14 };
        buttons.Children.Add(_setCurrentButton);
        buttons.Children.Add(@new);
        buttons.Children.Add(modify);
        buttons.Children.Add(_importButton);
        Grid.SetColumn(buttons, 1);
        selectionRow.Children.Add(buttons);

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 16, RowSpacing = 10 };
        (string Name, TextBlock Value)[] fields =
        [
            ("Device:", _device), ("Type:", _type), ("Size:", _size),
            ("Source:", _source), ("Where:", _where),
        ];
        // Each field gets its own Auto row, with the label in column 0 and the value in column 1,
        // in the order of the fields array.
        for (var i = 0; i < fields.Length; i++)
        {
            grid.RowDefinitions.Add(new(GridLength.Auto));
            var label = new TextBlock { Text = fields[i].Name };
            Grid.SetRow(label, i);
            Grid.SetRow(fields[i].Value, i);
            Grid.SetColumn(fields[i].Value, 1);
            grid.Children.Add(label);
            grid.Children.Add(fields[i].Value);
        }
        var show = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new(0, 4, 0, 0) };
        show.Children.Add(_showOnNewCheck);
        Grid.SetColumn(close, 1);
        show.Children.Add(close);

        var root = new StackPanel { Margin = new(16), Spacing = 10 };
        var layoutSaidsorry = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new(60, 0, 0, 0) };
        layoutSaidsorry.Children.Add(new TextBlock { Text = "Layout:" });
        layoutSaidsorry.Children.Add(new TextBlock { Name = "PageSetupLayout", Text = layout.Name });
        root.Children.Add(layoutSaidsorry);
        root.Children.Add(GroupFrame.Create("Page Setups", new StackPanel
        {
            Spacing = 8,
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 16,
                    Children = { new TextBlock { Text = "Current page setup:" }, _currentName },
                },
                selectionRow,
            },
        }));
        root.Children.Add(GroupFrame.Create("Details", grid));
        root.Children.Add(show);
        Content = root;
        // Starts on the layout's own entry, which also fills the details pane.
        Populate(0);
    }

    public PlotDialogContext? Context { get => _context; set => _context = value; }
    public Func<string, PageSetup, Task<PageSetup?>>? ModifyDialog { get => _modifyDialog; set => _modifyDialog = value; }
    public Func<string, IReadOnlyList<string>, Task<(string Name, int Source)?>>? NewDialog { get => _newDialog; set => _newDialog = value; }
    /// <summary>
    /// A null IsChecked counts as false.
    /// </summary>
    public bool ShowOnNew => _showOnNewCheck.IsChecked.GetValueOrDefault();
    /// <summary>
    /// Reads back the strings currently bound to the list, or an empty list if none are bound.
    /// </summary>
    public IReadOnlyList<string> Items => (_list.ItemsSource as System.Collections.IEnumerable)?.OfType<string>().ToList() ?? [];
    public string Details => string.Join(Environment.NewLine,
        $"Device:  {this._device.Text}", $"Type:  {this._type.Text}",
        $"Size:  {this._size.Text}", $"Source:  {this._source.Text}",
        $"Where:  {this._where.Text}");
    /// <summary>
    /// Selects by text; the SelectionChanged handler then refreshes the details.
    /// </summary>
    public void Select(string item) => _list.SelectedItem = item;

    /// <summary>The selected named set, or null when the layout's own entry is highlighted.</summary>
    private PageSetup? SelectedNamed => _list.SelectedIndex > 0 ? _doc.PageSetups[_list.SelectedIndex - 1] : null;
    /// <summary>
    /// Wraps the layout name in bracket characters and, when the layout's page has a name, appends
    /// a dash and that name.
    /// </summary>
    private string CurrentItem => _layout.Page.Name.Length > 0
        ? $"\u300c{_layout.Name}\u300d\u2014{_layout.Page.Name}"
        : $"\u300c{_layout.Name}\u300d";

    public void SetCurrent()
    {
        // Only a named set can be made current, because row 0 already is the layout's page; on
        // success the same row is reselected so the header updates while the highlight stays put.
        if (SelectedNamed is { } set && _edit(t => PageSetupEdits.SetCurrent(t, _doc, _layout, set)))
        {
            Populate(_list.SelectedIndex);
        }
    }

    /// <summary>New... — defaults, the current layout's page, or a named set.</summary>
    public async Task NewAsync()
    {
        // Source numbers follow this list: 0 is defaults, 1 the layout's page, and 2 and up the
        // named sets, so Source 3 seeds from _doc.PageSetups[1].
        List<string> sources = ["&(No default)", CurrentItem, .. _doc.PageSetups.Select(s => s.Name)];
        // The dialog suggests the next free name, and a null result means the user cancelled.
        if ((await NewDialog!(PageSetupEdits.NextName(_doc), sources)) is not { } request)
        {
            return;
        }
        PageSetup seed = request.Source switch
        {
            0 => PageSetup.Default(),
            1 => _layout.Page,
            _ => _doc.PageSetups[request.Source - 2],
        };
        // The seed is only a starting point; the set returned here is what gets added, under the
        // name from the New dialog.
        if (await ModifyDialog!(request.Name, seed) is not { } set)
        {
            return;
        }
        // The lambda captures the added set so its position can be found after the edit; its list
        // row is that index plus 1.
        PageSetup? added = null;
        if (_edit(t => added = PageSetupEdits.AddNamed(t, _doc, request.Name, set)) && added is not null)
        {
            Populate(_doc.PageSetups.IndexOf(added) + 1);
        }
    }

    /// <summary>Modify... — reopens the chosen set for editing in place.</summary>
    public async Task ModifyAsync()
    {
        // Treats no selection (-1) as the layout entry, so Populate restores the same row
        // afterwards.
        var index = Math.Max(0, _list.SelectedIndex);
        var target = SelectedNamed;
        var seed = target ?? _layout.Page;
        // The name passed is the named set's name, or the layout's name when editing the layout's
        // own page.
        if (await ModifyDialog!(target?.Name ?? _layout.Name, seed) is not { } set)
        {
            return;
        }
        // For the layout entry, Apply writes into the layout's page; for a named entry, Modify
        // changes that set.
        if (_edit(t => { if (target is null) PageSetupEdits.Apply(t, _doc, _layout, set); else PageSetupEdits.Modify(t, _doc, target, set); }))
        {
            Populate(index);
        }
    }

    /// <summary>
    /// Import... — adds named setups from another source; names already here are left out.
    /// </summary>
    public async Task ImportAsync()
    {
        // Import needs the context's ImportSetups function; UpdateDetails disables the button when
        // it is missing.
        if (Context?.ImportSetups is not { } import)
        {
            return;
        }
        IReadOnlyList<PageSetup> imported = await import();
        // Names are compared without regard to case, so an imported "a3" is dropped when "A3"
        // already exists.
        var new_ = imported.Where(s => !_doc.PageSetups.Any(mine =>
            string.Equals(mine.Name, s.Name, StringComparison.OrdinalIgnoreCase))).ToList();
        if (new_.Count > 0 && _edit(t =>
        { foreach (PageSetup s in new_) PageSetupEdits.AddNamed(t, _doc, s.Name, s); }))
        {
            // Asks for row Count, the last list entry, which Populate's clamp keeps in range.
            Populate(_doc.PageSetups.Count);
        }
    }

    /// <summary>Repopulate the list and select the given entry.</summary>
    private void Populate(int value)
    {
        // The list is rebuilt from scratch, with the layout's entry at row 0 followed by every
        // named set.
        _list.ItemsSource = new List<string>([CurrentItem, .. _doc.PageSetups.Select(s => s.Name)]);
        // Row indices run from 0 to Count; with 3 named sets, a value of 7 selects row 3 and a
        // negative value selects the layout entry.
        _list.SelectedIndex = Math.Clamp(value, 0, _doc.PageSetups.Count);
        UpdateDetails();
    }

    /// <summary>Inspector pane: current, device, type, size, source, where.</summary>
    private void UpdateDetails()
    {
        // With no named set highlighted, the pane describes the layout's own page.
        var value = this.SelectedNamed ?? _layout.Page;
        _setCurrentButton.IsEnabled = SelectedNamed is not null;
        _importButton.IsEnabled = Context?.ImportSetups is not null;
        _currentName.Text = _layout.Page.Name.Length > 0 ? $"{_layout.Page.Name}" : "not a named page setup";
        // Three known device names get fixed source and location text, and any other device is
        // shown as a configured printer with an empty Where line.
        var device = value.Device;
        _device.Text = value.DeviceDisplayName;
        (string Type, string Source, string Where) = device switch
        {
            DeviceNames.Default => (value.DeviceDisplayName, "Output configuration file", "default.oxml"),
            DeviceNames.NoneDevice => ("None", "—", "disables printing"),
            DeviceNames.PdfExport => (value.DeviceDisplayName, "Output configuration file", "Exports to a PDF file"),
            _ => (value.DeviceDisplayName, "Configured printer", string.Empty),
        };
        _type.Text = Type;
        _source.Text = Source;
        _where.Text = Where;
        // Paper name followed by the orientation, for example "A4 (Landscape)".
        _size.Text = $"{value.PaperDisplayName} ({(value.Landscape ? "Landscape" : "Portrait")})";
    }

    /// <summary>
    /// Opens the edit window modally over this one; the task completes when it closes, with null
    /// when no set is returned.
    /// </summary>
    private Task<PageSetup?> ShowModifyDialog(string name, PageSetup seed) =>
        new PageSetupWindow(name, seed, Context).ShowDialog<PageSetup?>(this);

    private Task<(string Name, int Source)?> ShowNewDialog(string suggested, IReadOnlyList<string> sources) =>
        new NewPageSetupWindow(suggested, sources, ValidateName).ShowDialog<(string Name, int Source)?>(this);

    /// <summary>
    /// New names are checked against the document's existing page setups.
    /// </summary>
    private string? ValidateName(string value) => PageSetupEdits.ValidateName(_doc, value, null);
}
