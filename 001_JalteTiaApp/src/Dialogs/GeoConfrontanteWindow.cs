/*
 * Runs a dialog that edits one boundary side (a GeoSide) and closes with the edited copy: its
 * neighbour name, kind, limit, the fields for that kind spread over four tabs, user-added custom
 * fields and a descriptive text. The constructor copies the incoming side into fieldValues, the
 * one store every part reads. RebuildForm regenerates the editors for the current kind from
 * FieldRows, and FlushFields copies editor contents back into fieldValues before any read. Each
 * edit calls Refresh, which builds a draft side, updates the card preview, regenerates the text
 * unless it was written by hand, and updates tab visibility and warning badges. A cadastro search
 * in the side panel can link a stored property and fill fields from it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using JalteTia.Assistant.Engineering;
using JalteTia.App.Controls;
using JalteTia.Fonts;
using JalteTia.Geo.Cadastro;
using JalteTia.Geo.Points;

namespace JalteTia.App.Dialogs;

/// <summary>Diálogo do campo confrontante. O nome inicial é o nome do lado
/// (<c>GeoSide.Name</c>).</summary>
public sealed class GeoConfrontanteWindow : UmbrellaWindow
{
    /// <summary>
    /// Options for limitBox. Index 0 holds the entry from cpk.iqh.bmb(), and index i+1 holds
    /// SigefCatalog.Limits[i]. The constructor and Result both rely on this one-slot offset when
    /// converting between SelectedIndex and a limit code.
    /// </summary>
    static readonly string[] LimitOptions =
        new[] { cpk.iqh.bmb() }.Concat(SigefCatalog.Limits.Select(l => l.ToString())).ToArray();

    public const string TabProperty = "imovel", TabPerson = "pessoa", TabRepresentative = "representante", TabMore = "sigef";

    /// <summary>
    /// Pairs each tab key with its header label. The constructor adds tabs in this order, and these
    /// keys are the ones used by tabItems, tabBadges, Tab, TabOf and FieldRows.
    /// </summary>
    static readonly (string Tab, string Label)[] TabLabels =
    {
        (cpk.iqh.bn(), cpk.iqh.bo()), (cpk.iqh.bMa(), cpk.iqh.bmC()),
        (cpk.iqh.bMB(), cpk.iqh.bmc()), (cpk.iqh.xg(), cpk.iqh.bmD())
    };

    /// <summary>
    /// Neighbour name editor. It suggests entries from the constructor's names list that contain
    /// the typed text.
    /// </summary>
    readonly AutoCompleteBox nameBox;

    readonly ComboBox
        kindBox,
        limitBox;

    readonly TextBlock
        errorText,
        kindHint,
        representativeHint;

    readonly StackPanel
        propertyPanel,
        personPanel,
        representativePanel,
        morePanel;

    readonly TabControl tabControl;
    /// <summary>
    /// Both dictionaries are filled once in the constructor, keyed by tab key. After that only
    /// FlushBadges changes the visibility of their items.
    /// </summary>
    readonly Dictionary<string, TabItem> tabItems = new(StringComparer.Ordinal);
    readonly Dictionary<string, TextBlock> tabBadges = new(StringComparer.Ordinal);
    readonly Grid
        body;

    readonly StackPanel sidePanel;
    readonly ScrollViewer sideScroll;
    /// <summary>
    /// twoColumns backs TwoColumns. rebuilding is true while RebuildForm runs. It stops the editor,
    /// kind and tab handlers from flushing or refreshing half-built state, and it keeps tab changes
    /// from being remembered.
    /// </summary>
    bool twoColumns;
    bool rebuilding;

    readonly Grid
        limitLine,
        kindLine,
        descritivoLine,
        manualLine;

    /// <summary>
    /// Composite street editor for key cpk.iqh.bMC(). It exists only when the current kind shows
    /// that row and is null otherwise, so FlushFields, SetField and FocusOn check it first.
    /// </summary>
    AddressFields? address;
    /// <summary>
    /// Maps each field key to the control placed in its row. For the four person-suggest keys this
    /// is the suggestion view that wraps the editor. FlushCedente shows and hides these controls.
    /// </summary>
    readonly Dictionary<string, Control> inputs = new(StringComparer.Ordinal);
    /// <summary>
    /// The single store of field text. Keys are field keys, custom keys (cpk.iqh.blu() plus the
    /// label) or the linked-property key cpk.iqh.blV(). It outlives RebuildForm, so values typed
    /// under one kind return if the user switches back to that kind.
    /// </summary>
    readonly Dictionary<string, string> fieldValues = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps each key to its actual editor (TextBox, ComboBox or CheckBox). FlushFields reads these
    /// editors and SetField writes them.
    /// </summary>
    readonly Dictionary<string, Control> editors = new(StringComparer.Ordinal);
    /// <summary>
    /// Every key on a line maps to that line's single Grid, so several keys can share one row.
    /// rowLabels keeps only the label of each row's first field.
    /// </summary>
    readonly Dictionary<string, Control> rows = new(StringComparer.Ordinal);
    readonly Dictionary<string, TextBlock> rowLabels = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds one PersonSuggest per key that InputFor wraps. SuggestOf exposes them.
    /// </summary>
    readonly Dictionary<string, PersonSuggest> suggestions = new(StringComparer.Ordinal);
    readonly TextBox propertySearch;

    /// <summary>
    /// Shows one button per hit from the latest SearchProperty call. It is hidden when there are
    /// none.
    /// </summary>
    readonly StackPanel propertyHitsPanel;
    readonly TextBlock propertyStatus;
    readonly TextBox descritivoBox;
    readonly TextBlock descritivoStatus;
    readonly TextBlock descritivoWarning;
    readonly Button automaticButton;

    readonly TextBox customFieldBox;
    /// <summary>
    /// Labels of custom fields, compared case-insensitively. Each value is stored in fieldValues
    /// under cpk.iqh.blu() plus the label.
    /// </summary>
    readonly List<string> customLabels;

    readonly DescritivoTemplates descritivoTemplates;

    readonly TextBlock cardPreview;
    readonly Border cardBorder;
    GeoCardStyle? cardStyle;
    /// <summary>
    /// manual becomes true when the user types in descritivoBox or a stored text is loaded. While
    /// it is true, Refresh stops overwriting the text and Result stores it. settingDescritivo marks
    /// writes made by code, so the text handler does not switch to manual.
    /// </summary>
    bool manual;
    bool settingDescritivo;
    /// <summary>
    /// Window size just after opening. Closing compares the final size with it to decide whether to
    /// remember a new size.
    /// </summary>
    Size? openedSize;

    const string SideKey = "confrontante", LabelKey = "ConfrontanteLabel";
    /// <summary>
    /// Sizes are in device-independent units. The 924 threshold in Opened equals WideWidth plus the
    /// 24-unit margin that FitToScreen subtracts, so a screen that passes it can fit the wide
    /// layout.
    /// </summary>
    const double NarrowWidth = 624, SideWidth = 260,
                 ColumnGap = 16, WideWidth = 900, DefaultHeight = 500;

    /// <summary>
    /// Layout table. Each entry is one row on one tab and lists that row's field keys with widths,
    /// which are passed unchanged to FieldPart. RebuildForm drops fields that do not apply to the
    /// kind and skips rows left empty. The first remaining field labels the row, and later fields
    /// get hints.
    /// </summary>
    static readonly (string Tab, (string Key, double Width)[] Fields)[] FieldRows =
        new (string Tab, (string Key, double Width)[] Fields)[]
        {
            (cpk.iqh.bn(), new (string, double)[] { (cpk.iqh.Fi(), 140) }),
            (cpk.iqh.bn(), new (string, double)[] { (cpk.iqh.bmd(), 140), (cpk.iqh.bmE(), 90) }),
            (cpk.iqh.bn(), new (string, double)[] { (cpk.iqh.QD(), 0) }),
            (cpk.iqh.bn(), new (string, double)[] { (cpk.iqh.QE(), 0), (cpk.iqh.bML(), 100) }),
            (cpk.iqh.bn(), new (string, double)[] { (cpk.iqh.Fj(), 90), (cpk.iqh.bme(), 0) }),
            (cpk.iqh.bn(), new (string, double)[] { (cpk.iqh.bmF(), 0), (cpk.iqh.bmf(), 0) }),
            (cpk.iqh.bn(), new (string, double)[] { (cpk.iqh.bmG(), 0), (cpk.iqh.bmg(), 0) }),
            (cpk.iqh.bn(), new (string, double)[] { (cpk.iqh.bmH(), 0) }),
            (cpk.iqh.bn(), new (string, double)[] { (cpk.iqh.bmh(), 0) }),
            (cpk.iqh.bn(), new (string, double)[] { (cpk.iqh.bmI(), 0) }),
            (cpk.iqh.bn(), new (string, double)[] { (cpk.iqh.Fk(), 0) }),
            (cpk.iqh.bMa(), new (string, double)[] { (cpk.iqh.py(), 0) }),
            (cpk.iqh.bMa(), new (string, double)[] { (cpk.iqh.pz(), 170) }),
            (cpk.iqh.bMa(), new (string, double)[] { (cpk.iqh.bGX(), 168), (cpk.iqh.bGe(), 0), (cpk.iqh.bGF(), 56), (cpk.iqh.bGG(), 40) }),
            (cpk.iqh.bMa(), new (string, double)[] { (cpk.iqh.bGx(), 0), (cpk.iqh.bMb(), 0) }),
            (cpk.iqh.bMa(), new (string, double)[] { (cpk.iqh.bMc(), 0), (cpk.iqh.bMD(), 0) }),
            (cpk.iqh.bMa(), new (string, double)[] { (cpk.iqh.bMC(), 0) }),
            (cpk.iqh.bMB(), new (string, double)[] { (cpk.iqh.bMd(), 0) }),
            (cpk.iqh.bMB(), new (string, double)[] { (cpk.iqh.bMB(), 0) }),
            (cpk.iqh.bMB(), new (string, double)[] { (cpk.iqh.bME(), 0), (cpk.iqh.bMe(), 140) }),
            (cpk.iqh.bMB(), new (string, double)[] { (cpk.iqh.bMF(), 0), (cpk.iqh.bMf(), 56), (cpk.iqh.bMG(), 40) }),
            (cpk.iqh.bMB(), new (string, double)[] { (cpk.iqh.bMg(), 0) }),
            (cpk.iqh.xg(), new (string, double)[] { (cpk.iqh.bmi(), 0) }),
            (cpk.iqh.xg(), new (string, double)[] { (cpk.iqh.bmJ(), 80), (cpk.iqh.aS(), 0) }),
            (cpk.iqh.xg(), new (string, double)[] { (cpk.iqh.bmj(), 90) }),
            (cpk.iqh.xg(), new (string, double)[] { (cpk.iqh.bmK(), 90) }),
            (cpk.iqh.xg(), new (string, double)[] { (cpk.iqh.bmk(), 0) }),
            (cpk.iqh.xg(), new (string, double)[] { (cpk.iqh.bmL(), 0) }),
            (cpk.iqh.xg(), new (string, double)[] { (cpk.iqh.Fh(), 170), (cpk.iqh.aO(), 90) }),
            (cpk.iqh.xg(), new (string, double)[] { (cpk.iqh.bDV(), 0) }),
            (cpk.iqh.xg(), new (string, double)[] { (cpk.iqh.xg(), 0) }),
            (cpk.iqh.xg(), new (string, double)[] { (cpk.iqh.bGy(), 24), (cpk.iqh.bml(), 0) })
        };

    /// <summary>
    /// Results of the last search. LinkProperty(int) indexes into it, so it is reset to empty
    /// whenever the hit panel is cleared.
    /// </summary>
    IReadOnlyList<CadPropertyHit> propertyHits = Array.Empty<CadPropertyHit>();

    /// <summary>
    /// Set only by LinkProperty(CadProperty, CadPerson?).
    /// </summary>
    CadProperty? linkedProperty;

    /// <summary>
    /// Uses the sides text from cpk.iqh.blF(), no name suggestions and a new empty side.
    /// </summary>
    public GeoConfrontanteWindow() : this(cpk.iqh.blF(), Array.Empty<string>(), new GeoSide()) { }

    /// <summary>
    /// Order matters here. Controls are created first. fieldValues is filled from current before
    /// the first RebuildForm so InputFor can seed each editor. Kind is set before RebuildForm
    /// because RebuildForm reads it to pick fields. The kind, name and text handlers are attached
    /// after that first rebuild, so building the form does not trigger them.
    /// </summary>
    public GeoConfrontanteWindow(string sides, IReadOnlyList<string> names, GeoSide current,
                                 DescritivoTemplates? templates = null,
                                 IReadOnlyList<string>? customFields = null)
    {
        // Index 0 is the entry from cpk.iqh.blG() and means no kind. Index i+1 shows
        // GeoPerimeter.Kinds[i].Item2, and the Kind property uses the same offset.
        kindBox = new ComboBox
        {
            Name = cpk.iqh.blf(),
            ItemsSource = new[] { cpk.iqh.blG() }.Concat(GeoPerimeter.Kinds.Select(k => k.Item2)).ToList(),
            SelectedIndex = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        limitBox = new ComboBox
        {
            Name = cpk.iqh.blg(),
            ItemsSource = LimitOptions,
            SelectedIndex = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // Starts hidden with the empty-name message. Accept shows it with that message or a format
        // error.
        errorText = new TextBlock
        {
            Name = cpk.iqh.blH(), IsVisible = false, Text = cpk.iqh.blh(),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };
        kindHint = new TextBlock
        {
            Name = cpk.iqh.uE(), IsVisible = false,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };
        kindHint.Classes.Add(cpk.iqh.Qq());
        representativeHint = new TextBlock
        {
            Name = cpk.iqh.blI(), TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Text = cpk.iqh.bli()
        };
        representativeHint.Classes.Add(cpk.iqh.Qq());

        propertyPanel = new StackPanel { Name = cpk.iqh.blJ(), Spacing = 6 };
        personPanel = new StackPanel { Name = cpk.iqh.blj(), Spacing = 6 };
        representativePanel = new StackPanel { Name = cpk.iqh.blK(), Spacing = 6 };
        morePanel = new StackPanel { Name = cpk.iqh.blk(), Spacing = 6 };
        tabControl = new TabControl { Name = cpk.iqh.blL() };
        body = new Grid { Name = cpk.iqh.bll(), RowDefinitions = new RowDefinitions(cpk.iqh.RS()) };
        sidePanel = new StackPanel { Name = cpk.iqh.blM(), Spacing = 8 };
        sideScroll = new ScrollViewer { Name = cpk.iqh.blm(), HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        propertySearch = new TextBox { Name = cpk.iqh.blN(), Watermark = cpk.iqh.bln() };
        propertyHitsPanel = new StackPanel { Name = cpk.iqh.blO(), IsVisible = false };
        propertyStatus = new TextBlock { Name = cpk.iqh.blo(), TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        propertyStatus.Classes.Add(cpk.iqh.Qq());
        propertyStatus.Classes.Add(cpk.iqh.Pc());
        descritivoBox = new TextBox
        {
            Name = cpk.iqh.blP(), TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        descritivoStatus = new TextBlock
        {
            Name = cpk.iqh.blp(), TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        descritivoStatus.Classes.Add(cpk.iqh.Qq());
        descritivoWarning = new TextBlock { Name = cpk.iqh.blQ(), TextWrapping = Avalonia.Media.TextWrapping.Wrap, IsVisible = false };
        descritivoWarning.Classes.Add(cpk.iqh.Qq());
        automaticButton = new Button { Name = cpk.iqh.blq(), Content = cpk.iqh.blR() };
        customFieldBox = new TextBox { Name = cpk.iqh.blr(), Watermark = cpk.iqh.blS(), HorizontalAlignment = HorizontalAlignment.Stretch };
        cardPreview = new TextBlock { Name = cpk.iqh.bls(), TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        cardBorder = new Border
        {
            Name = cpk.iqh.blT(), Padding = new Thickness(8, 6), BorderThickness = new Thickness(1),
            IsVisible = false
        };
        // Without a templates argument, the shared DescritivoTemplates.Current is used.
        descritivoTemplates = templates ?? DescritivoTemplates.Current;
        // Custom labels are the caller's list followed by any custom fields already on current.
        // Duplicates are removed case-insensitively, keeping the first spelling seen.
        customLabels = (customFields ?? System.Array.Empty<string>())
            .Concat(Descritivo.CustomFields(new[] { current }))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        Title = cpk.iqh.bO();
        CanResize = true;
        MinWidth = 600;
        MinHeight = 420;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        nameBox = new AutoCompleteBox
        {
            Name = cpk.iqh.blt(), ItemsSource = names, FilterMode = AutoCompleteFilterMode.Contains,
            MinimumPrefixLength = 1, Watermark = cpk.iqh.blU(), Text = current.Name
        };
        errorText.Bind(TextBlock.ForegroundProperty, errorText.GetResourceObservable(cpk.iqh.rf()));

        // Only non-empty values are copied, so blank fields have no entry. Every reader uses
        // GetValueOrDefault and treats a missing entry as empty, except NormalizedValue.
        foreach (ConfrontanteField field in ConfrontanteFields.All)
        {
            string value = ConfrontanteFields.Get(current, field.Key);
            if (value is { Length: > 0 })
                fieldValues[field.Key] = value;
        }

        // Every custom label gets an entry, empty when current has none.
        foreach (string label in customLabels)
            fieldValues[cpk.iqh.blu() + label] = current.Fields.GetValueOrDefault(cpk.iqh.blu() + label, string.Empty);

        // The linked-property value is copied separately. CedenteBox later uses its presence to
        // choose the initial status text.
        string? verticeGe = ConfrontanteFields.Get(current, cpk.iqh.blV());

        if (verticeGe is { Length: > 0 })
            fieldValues[cpk.iqh.blV()] = verticeGe;

        // An empty limit selects index 0. Otherwise the code's position in SigefCatalog.Limits
        // plus one is selected. An unknown code gives FindIndex -1, which becomes 0, the leading
        // entry.
        limitBox.SelectedIndex = current.Limit.Length == 0 ? 0
            : SigefCatalog.Limits.ToList().FindIndex(l => l.Code == current.Limit) + 1;

        // These four lines are built once. RebuildForm clears the panels and adds them back on
        // every rebuild.
        limitLine = FieldLine.Create(cpk.iqh.blv(), cpk.iqh.blW(), new FieldPart(limitBox));
        kindLine = FieldLine.Create(cpk.iqh.blv(), cpk.iqh.Bw(), new FieldPart(kindBox, Width: SideWidth));
        descritivoLine = CedentesLine();

        manualLine = FieldLine.Create(cpk.iqh.blv(), string.Empty,
            new FieldPart(new DockPanel
            {
                Children =
                {
                    new ContentControl { [DockPanel.DockProperty] = Dock.Right, Content = automaticButton },
                    descritivoStatus
                }
            }));

        // One tab per TabLabels entry. The header is the label plus a badge that stays hidden
        // until FlushBadges finds a required field empty on that tab. The content is the tab's
        // panel from Tab(tab), inside a viewer that scrolls only vertically.
        foreach ((string tab, string label) in TabLabels)
        {
            var badge = new TextBlock
            {
                Name = cpk.iqh.blw() + tab, Text = cpk.iqh.qT(), IsVisible = false,
                Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
            };
            badge.Bind(TextBlock.ForegroundProperty, badge.GetResourceObservable(cpk.iqh.RG()));
            ToolTip.SetTip(badge, cpk.iqh.afr());
            tabBadges[tab] = badge;

            var item = new TabItem
            {
                Name = cpk.iqh.blX() + tab, Tag = tab,
                Header = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children = { new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center }, badge }
                },
                Content = new ScrollViewer
                {
                    Name = cpk.iqh.blx() + tab,
                    HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                    Content = new Border { Padding = new Thickness(0, 8, 10, 4), Child = Tab(tab) }
                }
            };
            tabItems[tab] = item;
            tabControl.Items.Add(item);
        }

        // Remembers the tab the user picks. The ReferenceEquals check ignores SelectionChanged
        // events bubbling up from combo boxes inside the tabs. The rebuilding and IsVisible checks
        // skip changes made while building or before the window is shown.
        tabControl.SelectionChanged += (_, e) =>
        {
            if (ReferenceEquals(e.Source, tabControl) && !rebuilding && IsVisible && SelectedTab is { } shown)
                SectionMemory.SetValue(cpk.iqh.bN(), cpk.iqh.afT(), shown);
        };

        // Runs before kindBox's handler is attached, so setting the kind here does not trigger a
        // second rebuild.
        Kind = current.Kind;
        RebuildForm();
        // FlushFields runs before RebuildForm discards the current editors, so text typed under
        // the old kind is kept in fieldValues.
        kindBox.SelectionChanged += (_, _) =>
        {
            if (rebuilding) return;
            FlushFields();
            RebuildForm();
            Refresh();
        };
        // The name is part of Draft, so editing it updates both the preview and the automatic
        // text.
        nameBox.PropertyChanged += (_, e) => { if (e.Property == AutoCompleteBox.TextProperty) Refresh(); };
        // Any text change not made through SetDescritivo switches to manual mode, which keeps the
        // text from being regenerated.
        descritivoBox.PropertyChanged += (_, e) =>
        {
            if (e.Property != TextBox.TextProperty || settingDescritivo)
                return;
            manual = true;
            AsWrittenChanged();
        };
        automaticButton.Click += (_, _) => BackToAutomatic();

        // A non-empty stored text under cpk.iqh.blY() opens in manual mode with that text.
        // Otherwise Refresh generates the text. The card preview stays empty until CardStyle is
        // set, because its setter is what calls Refresh with a style present.
        if (current.Fields.TryGetValue(cpk.iqh.blY(), out string? stored) && stored.Length > 0)
        {
            manual = true;
            SetDescritivo(stored);
            AsWrittenChanged();
        }
        else
        {
            Refresh();
        }

        // The card border stays hidden until CardStyle is set to a non-null style.
        cardBorder.Child = new StackPanel
        {
            Spacing = 2, Children = { new TextBlock { Text = cpk.iqh.bly(), Classes = { cpk.iqh.Qq() } }, cardPreview }
        };
        cardBorder.Bind(Border.BorderBrushProperty, cardBorder.GetResourceObservable(cpk.iqh.rD()));
        cardBorder.Bind(Border.BackgroundProperty, cardBorder.GetResourceObservable(cpk.iqh.rT()));

        // Ok runs Accept, which closes only when validation passes. Cancel closes with no result.
        var footer = new DialogFooter(cpk.iqh.nz(), cpk.iqh.qM());
        footer.Ok.Name = cpk.iqh.blZ();
        footer.Ok.Classes.Add(cpk.iqh.qd());
        footer.Cancel.Name = cpk.iqh.tT();
        footer.Ok.Click += (_, _) => Accept();
        footer.Cancel.Click += (_, _) => Close();
        // Side panel order, top to bottom: property search box, card preview, text warning, kind
        // hint, error message.
        sidePanel.Children.Add(CedenteBox());
        sidePanel.Children.Add(cardBorder);
        sidePanel.Children.Add(descritivoWarning);
        sidePanel.Children.Add(kindHint);
        sidePanel.Children.Add(errorText);
        sideScroll.Content = sidePanel;
        body.Margin = new Thickness(12, 8, 12, 12);
        body.Children.Add(tabControl);
        body.Children.Add(sideScroll);
        // Sets the wide layout and its 900 width, and a default height of 500. The remembered size
        // below overrides these, and the screen check in Opened can set the layout and width
        // again.
        TwoColumns = true;
        Height = DefaultHeight;

        // A remembered size is applied here but never below MinWidth or MinHeight. Malformed text
        // parses to null and is ignored.
        string? remembered = SectionMemory.Value(cpk.iqh.bN(), cpk.iqh.ms());

        if (remembered is not null && ParseSize(remembered) is { } size)
        {
            Width = Math.Max(MinWidth, size.Width);
            Height = Math.Max(MinHeight, size.Height);
        }

        var sidesHint = new StackPanel
        {
            Margin = new Thickness(12, 12, 12, 0), Spacing = 8,
            Children =
            {
                new TextBlock { Name = cpk.iqh.blz(), Text = sides, Classes = { cpk.iqh.Qq() } },
                nameBox
            }
        };

        DockPanel.SetDock(footer, Dock.Bottom);
        DockPanel.SetDock(sidesHint, Dock.Top);
        var root = new DockPanel { Name = cpk.iqh.bMA() };
        root.Children.Add(footer);
        root.Children.Add(sidesHint);
        root.Children.Add(body);
        Content = root;

        // Opens the remembered tab or the tab from cpk.iqh.bn(). SelectTab returns false for an
        // unknown or hidden tab, which leaves the selection FlushBadges made.
        SelectTab(SectionMemory.Value(cpk.iqh.bN(), cpk.iqh.afT()) ?? cpk.iqh.bn());

        // The layout is chosen from the screen width in device-independent units. For example,
        // 1920 px at scaling 1.5 gives 1280, so two columns are used; 1366 px at 1.5 gives about
        // 911, so one column is used. FitToScreen then clamps the window. Focus goes to FocusField
        // if that field can be focused, otherwise to the name box.
        Opened += (_, _) =>
        {
            if ((Screens.ScreenFromWindow(this) ?? Screens.Primary) is { WorkingArea.Width: > 0 } usable)
            {
                TwoColumns = usable.WorkingArea.Width / usable.Scaling >= 924;
                FitToScreen();
            }

            openedSize = Bounds.Size;
            string? focus = FocusField;

            if (focus is null || !FocusOn(focus))
                nameBox.Focus();
        };
        // Saves the size only when it differs from the opening size by more than 2 units in either
        // dimension. Opening and closing without resizing therefore keeps the earlier remembered
        // size. Each number is written with format cpk.iqh.K() in invariant culture.
        Closing += (_, _) =>
        {
            if (openedSize is { } baseline && (Math.Abs(baseline.Width - Bounds.Width) > 2 || Math.Abs(baseline.Height - Bounds.Height) > 2))
                SectionMemory.SetValue(cpk.iqh.bN(), cpk.iqh.ms(), $"{Bounds.Width.ToString(cpk.iqh.K(), System.Globalization.CultureInfo.InvariantCulture)}{cpk.iqh.ZZ()}{Bounds.Height.ToString(cpk.iqh.K(), System.Globalization.CultureInfo.InvariantCulture)}");
        };
    }

    /// <summary>
    /// Parses "width;height" in invariant culture; for example "900;500" gives 900 by 500. Null
    /// text, a part count other than two, unparsable numbers or a non-positive value all return
    /// null.
    /// </summary>
    static Size? ParseSize(string? text)
    {
        if (text?.Split(';') is not { Length: 2 } parts
            || !double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double width)
            || !double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double height)
            || width <= 0 || height <= 0)
            return null;

        return new(width, height);
    }

    /// <summary>
    /// Each TabItem's Tag holds its tab key. The result is null when nothing is selected.
    /// </summary>
    public string? SelectedTab => (tabControl.SelectedItem as TabItem)?.Tag as string;

    /// <summary>
    /// Keys of the tabs currently visible, returned as a read-only copy.
    /// </summary>
    public IReadOnlyList<string> VisibleTabs
    {
        get
        {
            var list = new List<string>();
            list.AddRange(tabItems.Where(t => t.Value.IsVisible).Select(t => t.Key));
            return new System.Collections.ObjectModel.ReadOnlyCollection<string>(list);
        }
    }

    /// <summary>
    /// True only when the tab exists and its warning badge is shown.
    /// </summary>
    public bool TabWarns(string tab)
    {
        return tabBadges.TryGetValue(tab, out TextBlock? badge) && badge.IsVisible;
    }

    /// <summary>
    /// Refuses unknown and hidden tabs and reports whether the selection was made.
    /// </summary>
    public bool SelectTab(string tab)
    {
        if (!tabItems.TryGetValue(tab, out TabItem? item) || !item.IsVisible)
            return false;

        tabControl.SelectedItem = item;
        return true;
    }

    /// <summary>
    /// Maps a tab key to its panel. Any key other than the three matched ones, including the
    /// property tab's key, gets propertyPanel.
    /// </summary>
    StackPanel Tab(string tab)
    {
        return tab switch
        {
            _ when tab == cpk.iqh.bMa() => personPanel,
            _ when tab == cpk.iqh.bMB() => representativePanel,
            _ when tab == cpk.iqh.xg() => morePanel,
            _ => propertyPanel
        };
    }

    /// <summary>
    /// Finds the tab a field key is shown on. Two fixed key sets go to the person and
    /// representative tabs. Custom keys (prefix cpk.iqh.blu()) and fields flagged More go to the
    /// more tab. Everything else, unknown keys included, goes to the property tab. FocusOn and
    /// FlushBadges depend on this.
    /// </summary>
    public static string TabOf(string key)
    {
        if (key == cpk.iqh.py() || key == cpk.iqh.bMb() || key == cpk.iqh.pz() || key == cpk.iqh.bGF()
            || key == cpk.iqh.bMC() || key == cpk.iqh.bMc() || key == cpk.iqh.bGX() || key == cpk.iqh.bGe()
            || key == cpk.iqh.bGG() || key == cpk.iqh.bGx() || key == cpk.iqh.bMD())
            return cpk.iqh.bMa();
        if (key == cpk.iqh.bMB() || key == cpk.iqh.bMd() || key == cpk.iqh.bME() || key == cpk.iqh.bMe()
            || key == cpk.iqh.bMF() || key == cpk.iqh.bMf() || key == cpk.iqh.bMG() || key == cpk.iqh.bMg())
            return cpk.iqh.bMB();
        if (key.StartsWith(cpk.iqh.blu(), StringComparison.Ordinal))
            return cpk.iqh.xg();

        return ConfrontanteFields.Find(key) is { More: true } ? cpk.iqh.xg() : cpk.iqh.bn();
    }

    /// <summary>
    /// Key of the field to focus when the window opens.
    /// </summary>
    public string? FocusField { get; init; }

    /// <summary>
    /// The street key resolves to the address editor, and other keys to their editor. Returns false
    /// when no editor exists, the row or input is hidden, or the field's tab cannot be selected.
    /// UpdateLayout runs before Focus so the content of a newly selected tab exists when focus
    /// moves.
    /// </summary>
    public bool FocusOn(string key)
    {
        Control? target = key == cpk.iqh.bMC() ? address?.Street : editors.GetValueOrDefault(key);

        if (target is null || !rows.TryGetValue(key, out Control? row) || !row.IsVisible
            || !(inputs.GetValueOrDefault(key) ?? target).IsVisible
            || !SelectTab(TabOf(key)))
            return false;

        UpdateLayout();
        return target.Focus();
    }

    /// <summary>
    /// Wide layout puts the side panel in column 2 of row 0, with a ColumnGap column between it and
    /// the tabs. Narrow layout puts it in row 1 under the tabs, capped at 160 high. Either way
    /// Width is reset to 900 or 624.
    /// </summary>
    public bool TwoColumns
    {
        get => twoColumns;
        set
        {
            twoColumns = value;
            body.ColumnDefinitions = value ? new ColumnDefinitions($"{cpk.iqh.bMH()}{ColumnGap}{cpk.iqh.vH()}{SideWidth}") : new ColumnDefinitions(cpk.iqh.aiW());
            Grid.SetColumn(sideScroll, value ? 2 : 0);
            Grid.SetRow(sideScroll, value ? 0 : 1);
            sideScroll.Margin = value ? default : new Thickness(0, 8, 0, 0);
            sideScroll.MaxHeight = value ? double.PositiveInfinity : 160;
            Width = value ? WideWidth : NarrowWidth;
        }
    }

    public string NameText
    {
        get => nameBox.Text ?? string.Empty;
        set => nameBox.Text = value;
    }

    /// <summary>
    /// Names offered by the name box. Empty when it has no items source.
    /// </summary>
    public IEnumerable<string> Suggestions =>
        nameBox.ItemsSource?.OfType<string>() ?? [];

    /// <summary>
    /// Uses kindBox's one-slot offset. The setter normalises through GeoPerimeter.KindKey. A kind
    /// that is not found gives FindIndex -1, which selects index 0, so the getter then returns an
    /// empty string.
    /// </summary>
    public string Kind
    {
        get => kindBox.SelectedIndex > 0 ? GeoPerimeter.Kinds[kindBox.SelectedIndex - 1].Item1 : string.Empty;
        set => kindBox.SelectedIndex = Array.FindIndex(GeoPerimeter.Kinds, k => k.Item1 == GeoPerimeter.KindKey(value)) + 1;
    }

    /// <summary>
    /// Matricula and Cns read and write through Field and SetField.
    /// </summary>
    public string Matricula
    {
        get => Field(cpk.iqh.Fi());
        set => SetField(cpk.iqh.Fi(), value);
    }

    public string Cns
    {
        get => Field(cpk.iqh.Fj());
        set => SetField(cpk.iqh.Fj(), value);
    }

    /// <summary>
    /// Flushes the editors first so the value matches the screen. A missing key gives an empty
    /// string.
    /// </summary>
    public string Field(string key)
    {
        FlushFields();
        return fieldValues.GetValueOrDefault(key, string.Empty);
    }

    /// <summary>
    /// Stores the value first, so it is kept even when the current kind has no editor for the key.
    /// A combo selects the IndexOf match, or the blank index 0 when nothing matches. A checkbox is
    /// checked for any non-empty value. Writing to an editor fires its change handler, which
    /// refreshes the dialog.
    /// </summary>
    public void SetField(string key, string value)
    {
        fieldValues[key] = value;

        if (key == cpk.iqh.bMC() && address is not null)
        {
            address.Text = value;
            return;
        }

        switch (editors.GetValueOrDefault(key))
        {
            case TextBox box:
                box.Text = value;
                break;

            case ComboBox combo:
                combo.SelectedIndex = combo.ItemsSource is IList<string> options
                    ? Math.Max(0, IndexOf(options, value))
                    : 0;
                break;

            case CheckBox box:
                box.IsChecked = value.Length > 0;
                break;
        }
    }

    /// <summary>
    /// Tries an exact match first. A blank value returns that exact result even if it is -1.
    /// Otherwise it returns the first non-empty option that starts with the trimmed value, ignoring
    /// case; for example, options "", "North", "South" with value "no" give 1. Returns -1 when
    /// nothing matches.
    /// </summary>
    static int IndexOf(IList<string> options, string value)
    {
        int index = options.IndexOf(value);
        if (index >= 0 || value.Trim().Length == 0)
            return index;

        for (int i = 0; i < options.Count; i++)
        {
            string option = options[i];
            if (option.Length > 0 && option.StartsWith(value.Trim(), StringComparison.OrdinalIgnoreCase))
                return i;
        }

        return -1;
    }

    /// <summary>
    /// Builds the final side. The limit code uses the one-slot offset. Kind fields pass through
    /// ConfrontanteFields.Normalize, and a FormatException raised there is what Accept reports. The
    /// linked property id is always written. The descriptive text is stored only in manual mode, so
    /// automatically generated text is saved as empty.
    /// </summary>
    public GeoSide Result
    {
        get
        {
            FlushFields();
            string key = Kind;

            GeoSide result = new()
            {
                Name = NameText.Trim(),
                Kind = key,
                Limit = limitBox.SelectedIndex <= 0 ? string.Empty : SigefCatalog.Limits[limitBox.SelectedIndex - 1].Code
            };

            IEnumerable<KeyValuePair<string, string>> values = ConfrontanteFields.For(key).Select(NormalizedValue)
                .Concat(CustomValues())
                .Append(new(cpk.iqh.blV(), fieldValues.GetValueOrDefault(cpk.iqh.blV(), string.Empty)))
                .Append(new(cpk.iqh.blY(), manual ? (descritivoBox.Text ?? string.Empty).Trim() : string.Empty));

            return ConfrontanteFields.With(result, values);
        }
    }

    /// <summary>
    /// The setter writes the TextBox directly, so the change handler treats it as a manual edit.
    /// </summary>
    public string DescritivoText
    {
        get => descritivoBox.Text ?? string.Empty;
        set => descritivoBox.Text = value;
    }

    public bool DescritivoManual => manual;

    public IReadOnlyList<string> CustomFieldLabels => customLabels;

    /// <summary>
    /// Rejects a blank label, a label already in the list (case-insensitive), or one whose
    /// Descritivo.Key equals that of a built-in field. On success it flushes the editors, adds an
    /// empty value, rebuilds the form and shows the more tab.
    /// </summary>
    public bool AddCustomField(string label)
    {
        label = label.Trim();
        if (label.Length == 0
            || customLabels.Contains(label, StringComparer.OrdinalIgnoreCase)
            || ConfrontanteFields.All.Any(known => string.Equals(Descritivo.Key(known.Key), Descritivo.Key(label), StringComparison.Ordinal)))
            return false;

        FlushFields();
        customLabels.Add(label);
        fieldValues[cpk.iqh.blu() + label] = string.Empty;
        RebuildForm();
        SelectTab(cpk.iqh.xg());
        return true;
    }

    /// <summary>
    /// Leaves manual mode and regenerates the text, replacing whatever was written by hand.
    /// </summary>
    public void BackToAutomatic()
    {
        manual = false;
        Refresh();
    }

    /// <summary>
    /// One pair per custom label, with the value trimmed.
    /// </summary>
    IEnumerable<KeyValuePair<string, string>> CustomValues()
    {
        return customLabels.Select(ValuesOf);
    }

    /// <summary>
    /// A non-null style shows the card, and Refresh fills its preview. Setting null hides the card
    /// but leaves the last preview text.
    /// </summary>
    public GeoCardStyle? CardStyle
    {
        get => cardStyle;
        set
        {
            cardStyle = value;
            cardBorder.IsVisible = value is not null;
            Refresh();
        }
    }

    public string CardPreviewText => cardPreview.Text ?? string.Empty;

    /// <summary>
    /// Lighter form of Result used for previews and text generation. It uses trimmed raw values
    /// instead of Normalize, and it leaves out the limit, the linked property and the descriptive
    /// text.
    /// </summary>
    GeoSide Draft()
    {
        FlushFields();
        string key = Kind;

        return ConfrontanteFields.With(new GeoSide { Name = NameText.Trim(), Kind = key },
            ConfrontanteFields.For(key).Select(Values).Concat(CustomValues()));
    }

    /// <summary>
    /// One line per attribute, skipping empty values and attributes whose name ends with
    /// cpk.iqh.BdG(). Without a style the preview is left unchanged.
    /// </summary>
    void Preview(GeoSide draft)
    {
        if (cardStyle is { } style)
            cardPreview.Text = string.Join(Environment.NewLine,
                GeoConfrontanteCard.Attributes(draft, style)
                    .Where(a => !a.Item1.EndsWith(cpk.iqh.BdG(), StringComparison.Ordinal) && a.Item2.Length > 0)
                    .Select(a => a.Item2));
    }

    /// <summary>
    /// Does nothing during a rebuild. In manual mode it updates the preview, status and badges but
    /// leaves the text alone. Otherwise it regenerates the text with Descritivo.Of and shows any
    /// warning, prefixed with cpk.iqh.bMh().
    /// </summary>
    void Refresh()
    {
        if (rebuilding)
            return;

        if (manual)
        {
            Preview(Draft());
            AsWrittenChanged();
            FlushBadges();
            return;
        }

        GeoSide draft = Draft();
        Preview(draft);
        var text = Descritivo.Of(draft, descritivoTemplates, customLabels);
        SetDescritivo(text.Text);
        descritivoWarning.Text = text.Warning is null ? string.Empty : cpk.iqh.bMh() + text.Warning;
        descritivoWarning.IsVisible = text.Warning is not null;
        AsWrittenChanged();
        FlushBadges();
    }

    /// <summary>
    /// The tabs keyed cpk.iqh.bn() and cpk.iqh.xg() are always visible; the others are visible only
    /// when their panel has children. A badge shows when a field required for the kind, on that
    /// tab, is blank after trimming. If the selected tab is now hidden or none is selected, the
    /// property tab is selected.
    /// </summary>
    void FlushBadges()
    {
        foreach ((string tab, TabItem item) in tabItems)
            item.IsVisible = tab == cpk.iqh.bn() || tab == cpk.iqh.xg() || Tab(tab).Children.Count > 0;

        foreach ((string tab, TextBlock badge) in tabBadges)
            badge.IsVisible = tabItems[tab].IsVisible && ConfrontanteFields.For(Kind)
                .Any(f => TabOf(f.Key) == tab && f.IsRequired(Kind)
                          && fieldValues.GetValueOrDefault(f.Key, string.Empty).Trim().Length == 0);

        if (SelectedTab is not { } selected || !tabItems[selected].IsVisible)
            tabControl.SelectedItem = tabItems[cpk.iqh.bn()];
    }

    /// <summary>
    /// Surrounds the write with settingDescritivo so the text handler does not switch to manual
    /// mode.
    /// </summary>
    void SetDescritivo(string text)
    {
        settingDescritivo = true;
        descritivoBox.Text = text;
        settingDescritivo = false;
    }

    /// <summary>
    /// The status text and the back-to-automatic button follow the mode. Manual mode also hides the
    /// warning, which came from generated text.
    /// </summary>
    void AsWrittenChanged()
    {
        descritivoStatus.Text = manual ? cpk.iqh.bMi() : cpk.iqh.bMI();
        automaticButton.IsVisible = manual;

        if (manual)
            descritivoWarning.IsVisible = false;
    }

    /// <summary>
    /// An empty name stops here with the message. Otherwise Result is read inside a try, so a
    /// FormatException is shown to the user and the dialog stays open.
    /// </summary>
    public void Accept()
    {
        if (NameText.Trim().Length == 0)
        {
            errorText.Text = cpk.iqh.blh();
            errorText.IsVisible = true;
            return;
        }

        GeoSide result;

        try
        {
            result = Result;
        }
        catch (FormatException ex)
        {
            errorText.Text = ex.Message;
            errorText.IsVisible = true;
            return;
        }

        Close(result);
    }

    /// <summary>
    /// Copies every editor into fieldValues. A combo at index 0 stores empty, and a checked box
    /// stores cpk.iqh.eY(). Keys without an editor on the current form keep their stored values.
    /// </summary>
    void FlushFields()
    {
        foreach ((string key, Control control) in editors)
            fieldValues[key] = control switch
            {
                TextBox box => box.Text ?? string.Empty,
                ComboBox { SelectedIndex: > 0 } combo => combo.SelectedItem as string ?? string.Empty,
                ComboBox => string.Empty,
                CheckBox box => box.IsChecked == true ? cpk.iqh.eY() : string.Empty,
                _ => fieldValues.GetValueOrDefault(key, string.Empty)
            };

        if (address is not null)
            fieldValues[cpk.iqh.bMC()] = address.Text;
    }

    /// <summary>
    /// Row label for a field. A few keys get fixed texts; the rest use the field's label for the
    /// current kind.
    /// </summary>
    static string LabelOf(ConfrontanteField field, string side)
    {
        return field.Key switch
        {
            _ when field.Key == cpk.iqh.bGX() => cpk.iqh.bGd(),
            _ when field.Key == cpk.iqh.bGx() || field.Key == cpk.iqh.bMg() => cpk.iqh.bGH(),
            _ when field.Key == cpk.iqh.bMc() => cpk.iqh.bMJ(),
            _ when field.Key == cpk.iqh.bMB() => cpk.iqh.bMj(),
            _ when field.Key == cpk.iqh.bME() => cpk.iqh.bMK(),
            _ when field.Key == cpk.iqh.bGe() || field.Key == cpk.iqh.bMF() => cpk.iqh.bMk(),
            _ => field.LabelFor(side)
        };
    }

    /// <summary>
    /// Hint shown for fields after the first on a row, which carry no row label of their own.
    /// </summary>
    static string HintOf(ConfrontanteField field, string side)
    {
        return field.Key switch
        {
            _ when field.Key == cpk.iqh.bGe() => cpk.iqh.pi(),
            _ when field.Key == cpk.iqh.bGF() || field.Key == cpk.iqh.bMf() => cpk.iqh.bGf(),
            _ when field.Key == cpk.iqh.bGG() || field.Key == cpk.iqh.bMG() => cpk.iqh.bGg(),
            _ when field.Key == cpk.iqh.bMe() => cpk.iqh.bGd(),
            _ when field.Key == cpk.iqh.bML() => cpk.iqh.BTw(),
            _ when field.Key == cpk.iqh.aS() => cpk.iqh.uW(),
            _ => field.LabelFor(side)
        };
    }

    /// <summary>
    /// Sets rebuilding, then clears every panel and lookup map, so nothing from the previous kind
    /// stays registered. Rows are laid out from FieldRows, then custom fields, the add-field line
    /// and the fixed lines are appended. rebuilding is cleared before FlushCedente and FlushBadges
    /// so later edits run normally.
    /// </summary>
    void RebuildForm()
    {
        rebuilding = true;

        foreach (StackPanel panel in new[] { propertyPanel, personPanel, representativePanel, morePanel })
            panel.Children.Clear();

        editors.Clear();
        inputs.Clear();
        rows.Clear();
        rowLabels.Clear();
        suggestions.Clear();
        address = null;
        string side = Kind;

        propertyPanel.Children.Add(kindLine);

        foreach ((string tab, (string Key, double Width)[] line) in FieldRows)
        {
            // Keeps only fields that apply to the kind, each with its width. The first field left
            // becomes the row's label source.
            var fields = line.Select(f => (Field: ConfrontanteFields.Find(f.Key), f.Width)).Where(f => f.Field.AppliesTo(side)).ToList();

            if (fields.Count == 0)
                continue;

            // The address key sits alone in its FieldRows row. It is replaced by a two-row
            // AddressFields editor, and only the first row is registered in rows. It is not in
            // editors, so FlushFields and SetField reach it through address.Text.
            if (fields[0].Field.Key == cpk.iqh.bMC())
            {
                address = new AddressFields(cpk.iqh.bMl(), cpk.iqh.blv(), cpk.iqh.bhz()) { Text = fieldValues.GetValueOrDefault(cpk.iqh.bMC(), string.Empty) };

                foreach (TextBox box in address.Boxes)
                    SaveField(box);

                rows[cpk.iqh.bMC()] = address.First;
                Tab(tab).Children.Add(address.First);
                Tab(tab).Children.Add(address.Second);
                continue;
            }

            var parts = new List<FieldPart>();

            for (int i = 0; i < fields.Count; i++)
            {
                (ConfrontanteField field, double width) = fields[i];
                Control control = InputFor(field);
                inputs[field.Key] = control;
                // Later parts get their hint, and any required field gets the cpk.iqh.bMM()
                // marker.
                parts.Add(new FieldPart(control, width, i == 0 ? null : HintOf(field, side) + (field.IsRequired(side) ? cpk.iqh.bMM() : string.Empty)));
            }

            ConfrontanteField first = fields[0].Field;
            Grid row = FieldLine.Create(cpk.iqh.blv(), LabelOf(first, side) + (first.IsRequired(side) ? cpk.iqh.bMM() : string.Empty), parts.ToArray());
            // Takes the label as the first child of the Grid that FieldLine.Create returns.
            rowLabels[first.Key] = (TextBlock)((Panel)row).Children[0];

            foreach (var field in fields)
                rows[field.Field.Key] = row;

            Tab(tab).Children.Add(row);

            // The representative hint sits right under the row that starts with cpk.iqh.bMd().
            if (first.Key == cpk.iqh.bMd())
                Tab(tab).Children.Add(representativeHint);
        }

        // One TextBox per custom label, named by index and stored under the prefixed key. These
        // boxes go only into editors, not inputs or rows, so FlushCedente never hides them.
        for (int i = 0; i < customLabels.Count; i++)
        {
            string key = cpk.iqh.blu() + customLabels[i];
            var box = new TextBox { Name = cpk.iqh.bMm() + i, Text = fieldValues.GetValueOrDefault(key, string.Empty), Watermark = cpk.iqh.akF() + Descritivo.Key(customLabels[i]) + cpk.iqh.akf() };
            editors[key] = box;
            SaveField(box);
            morePanel.Children.Add(FieldLine.Create(cpk.iqh.blv(), customLabels[i], new FieldPart(box)));
        }

        // customFieldBox survives rebuilds. It is detached from its old parent before being placed
        // again, because a control can have only one parent.
        var add = new Button { Name = cpk.iqh.bMN(), Content = cpk.iqh.bMn() };
        add.Click += (_, _) =>
        {
            if (AddCustomField(customFieldBox.Text ?? string.Empty))
                customFieldBox.Text = string.Empty;
        };
        (customFieldBox.Parent as Panel)?.Children.Remove(customFieldBox);
        Control custom = FieldLine.Create(cpk.iqh.blv(), cpk.iqh.bMO(), new FieldPart(new DockPanel
        {
            Children = { new ContentControl { [DockPanel.DockProperty] = Dock.Right, Content = add, Margin = new Thickness(6, 0, 0, 0) }, customFieldBox }
        }));
        morePanel.Children.Add(custom);
        morePanel.Children.Add(limitLine);
        propertyPanel.Children.Add(descritivoLine);
        propertyPanel.Children.Add(manualLine);
        // The hint text depends on whether the kind equals cpk.iqh.QF(). The hint is hidden when
        // no kind is chosen.
        kindHint.Text = side == cpk.iqh.QF() ? cpk.iqh.bMP() : cpk.iqh.bMo();
        kindHint.IsVisible = side.Length > 0;
        rebuilding = false;
        FlushCedente();
        FlushBadges();
    }

    /// <summary>
    /// Picks the editor by field type: a combo with a leading blank option, a checkbox, or a
    /// TextBox with a placeholder. Each editor is seeded from fieldValues and wired by SaveField.
    /// Four text keys are wrapped in a PersonSuggest, and choosing a person fills either side
    /// fields or representative fields.
    /// </summary>
    Control InputFor(ConfrontanteField field)
    {
        string value = fieldValues.GetValueOrDefault(field.Key, string.Empty);

        Control control = field.Type switch
        {
            ConfrontanteFieldType.Choice
                => new ComboBox
                {
                    ItemsSource = new List<string> { string.Empty }.Concat(field.Choices).ToList(),
                    SelectedIndex = Math.Max(0, IndexOf(new List<string> { string.Empty }.Concat(field.Choices).ToList(), value)),
                    HorizontalAlignment = HorizontalAlignment.Stretch
                },
            ConfrontanteFieldType.YesNo => new CheckBox { IsChecked = value.Length > 0 },
            _ => new TextBox { Text = value, Watermark = PlaceholderOf(field) }
        };
        // Two keys get fixed control names. The rest are named cpk.iqh.bMq() plus the key.
        control.Name = field.Key switch
        {
            _ when field.Key == cpk.iqh.Fi() => cpk.iqh.bMp(),
            _ when field.Key == cpk.iqh.Fj() => cpk.iqh.bMQ(),
            _ => cpk.iqh.bMq() + field.Key
        };
        editors[field.Key] = control;
        SaveField(control);

        if (control is TextBox textBox
            && (field.Key == cpk.iqh.py() || field.Key == cpk.iqh.pz() || field.Key == cpk.iqh.bMB() || field.Key == cpk.iqh.bME()))
        {
            bool ofSide = field.Key == cpk.iqh.py() || field.Key == cpk.iqh.pz();
            var suggest = new PersonSuggest(textBox, cpk.iqh.bMR() + field.Key,
                person => SetPersonFields(ofSide
                    ? CadastroPeople.SideValues(person)
                    : CadastroPeople.RepresentativeValues(person)));
            suggestions[field.Key] = suggest;
            return suggest.View;
        }

        return control;
    }

    public PersonSuggest? SuggestOf(string key)
    {
        return suggestions.GetValueOrDefault(key);
    }

    public IReadOnlyList<CadPropertyHit> PropertyHits
    {
        get => propertyHits;
        private set => propertyHits = value;
    }

    public CadProperty? LinkedProperty
    {
        get => linkedProperty;
        private set => linkedProperty = value;
    }

    /// <summary>
    /// Called once, from the constructor, so the search handler is attached only once. The initial
    /// status depends on whether a linked property value was loaded.
    /// </summary>
    Control CedenteBox()
    {
        propertySearch.PropertyChanged += SearchProperty;
        var box = new Border { Name = cpk.iqh.bMr(), Padding = new Thickness(8, 6), BorderThickness = new Thickness(1), Child = new StackPanel { Spacing = 4,
            Children = { new TextBlock { Text = cpk.iqh.bFF(), Classes = { cpk.iqh.Qq() } }, propertySearch, propertyHitsPanel, propertyStatus } } };
        box.Bind(Border.BorderBrushProperty, box.GetResourceObservable(cpk.iqh.rD()));

        propertyStatus.Text = fieldValues.ContainsKey(cpk.iqh.blV()) ? cpk.iqh.bMs() : cpk.iqh.bMS();
        return box;
    }

    /// <summary>
    /// Clears earlier hits. Fragments shorter than 3 characters after trimming do not query, and at
    /// most 6 hits are requested. The listed data errors leave the hit list empty. Each hit becomes
    /// a button showing the name and a detail line, made of the non-empty parts joined with
    /// cpk.iqh.ah().
    /// </summary>
    public void SearchProperty(string text)
    {
        propertyHitsPanel.Children.Clear();
        PropertyHits = Array.Empty<CadPropertyHit>();
        string fragment = (text ?? string.Empty).Trim();

        if (fragment.Length >= 3)
            try
            {
                PropertyHits = CadastroService.Db.SearchProperties(fragment, 6);
            }
            catch (Exception ex) when (ex is CadastroException or IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
            {
                PropertyHits = Array.Empty<CadPropertyHit>();
            }

        for (int i = 0; i < PropertyHits.Count; i++)
        {
            // Copies the loop index so each click handler links its own hit.
            int hit = i;
            CadPropertyHit row = PropertyHits[i];
            string detail = string.Join(cpk.iqh.ah(),
                new[] { row.Municipality, row.Number.Length > 0 ? cpk.iqh.bMT() + row.Number : string.Empty,
                row.Certification.Length > 0 ? cpk.iqh.bMt() : string.Empty, CadastroProject.Hectares(row.AreaHa) }
                .Where(part => part.Length > 0));
            var option = new Button
            {
                Name = cpk.iqh.bMU() + i.ToString(),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Content = new StackPanel
                {
                    Children =
                    {
                        new TextBlock { Text = row.Name, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis },
                        new TextBlock { Text = detail, Classes = { cpk.iqh.Qq(), cpk.iqh.Pc() },
                            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis }
                    }
                }
            };
            ToolTip.SetTip(option, cpk.iqh.bMu());
            option.Click += (_, _) => LinkProperty(hit);
            propertyHitsPanel.Children.Add(option);
        }

        propertyHitsPanel.IsVisible = propertyHitsPanel.Children.Count > 0;
    }

    /// <summary>
    /// Ignores indices outside the current hits. It loads the full property and, as owner, the
    /// person of its first link with role cpk.iqh.cMk(). A missing property does nothing, and a
    /// data error is written to the status line.
    /// </summary>
    public void LinkProperty(int index)
    {
        if (index < 0 || index >= PropertyHits.Count)
            return;

        try
        {
            CadastroDb db = CadastroService.Db;
            CadProperty? property = db.GetProperty(PropertyHits[index].Id);
            if (property is null)
                return;

            CadPropertyPerson? link = property.People.FirstOrDefault(person => person.Role == cpk.iqh.cMk());
            CadPerson? owner = link is null ? null : db.GetPerson(link.PersonId);
            LinkProperty(property, owner);
        }
        catch (Exception ex) when (ex is CadastroException or IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
        {
            propertyStatus.Text = cpk.iqh.awW() + ex.Message;
        }
    }

    /// <summary>
    /// CadastroBoundary.Link merges the property into a draft. With no kind chosen, the draft's
    /// kind is adopted and the form rebuilt, so its fields have editors. An empty name takes the
    /// property name. Only non-empty draft values are applied, so blanks never erase existing
    /// entries. The property id is then stored.
    /// </summary>
    public void LinkProperty(CadProperty p, CadPerson? owner)
    {
        FlushFields();
        GeoSide draft = CadastroBoundary.Link(Draft(), p, owner);

        if (Kind.Length == 0)
        {
            Kind = draft.Kind;
            RebuildForm();
        }

        if (NameText.Trim().Length == 0)
            NameText = p.Name;

        foreach (ConfrontanteField field in ConfrontanteFields.All)
        {
            string value = ConfrontanteFields.Get(draft, field.Key);

            if (value is { Length: > 0 })
                SetField(field.Key, value);
        }

        fieldValues[cpk.iqh.blV()] = p.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        LinkedProperty = p;
        propertyHitsPanel.Children.Clear();
        PropertyHits = Array.Empty<CadPropertyHit>();
        propertyStatus.Text = $"{cpk.iqh.bMV()}{p.Name}{cpk.iqh.baF()}{p.Vertices.Count}{cpk.iqh.bMv()}{cpk.iqh.awZ()}{cpk.iqh.bMW()}";
        FlushCedente();
        Refresh();
    }

    /// <summary>
    /// Applies the values of a person chosen in a suggestion, then updates representative
    /// visibility and refreshes.
    /// </summary>
    void SetPersonFields(IReadOnlyDictionary<string, string> values)
    {
        foreach ((string key, string value) in values)
            SetField(key, value);

        FlushCedente();
        Refresh();
    }

    /// <summary>
    /// TextBox changes refresh the dialog; a change in the box named cpk.iqh.cML() also re-runs
    /// FlushCedente first. Combo and checkbox changes go to the FlushCedente handlers, which also
    /// refresh. All of them ignore changes made during a rebuild.
    /// </summary>
    void SaveField(Control control)
    {
        switch (control)
        {
            case TextBox box:
                box.PropertyChanged += (_, e) =>
                {
                    if (e.Property != TextBox.TextProperty || rebuilding)
                        return;

                    if (((StyledElement)box).Name == cpk.iqh.cML())
                        FlushCedente();

                    Refresh();
                };
                break;

            case ComboBox box:
                box.SelectionChanged += FlushCedente;
                break;

            case CheckBox box:
                box.IsCheckedChanged += FlushCedente;
                break;
        }
    }

    /// <summary>
    /// Decides which representative inputs are shown. byDocument counts digits only, so a value
    /// with 14 digits mixed with dots, slashes or dashes still counts. Representative inputs
    /// (prefix cpk.iqh.bMB()) are hidden until something is filled. A row is visible when any of
    /// its inputs is, except the address row. The hint and the representative label follow the same
    /// checks.
    /// </summary>
    void FlushCedente()
    {
        FlushFields();
        bool byCertification = StoredValue(cpk.iqh.bMd()).Length > 0;
        bool byDocument = StoredValue(cpk.iqh.pz()).Count(char.IsDigit) == 14;
        bool hasStoredValue = byCertification || byDocument || ConfrontanteFields.All.Any(OfCedente);

        foreach ((string key, Control control) in inputs)
        {
            ConfrontanteField? field = ConfrontanteFields.Find(key);

            if (field is not null)
                FieldLine.SetVisible(control, ConfrontanteFields.IsShown(field, StoredValue)
                                    && (hasStoredValue || !key.StartsWith(cpk.iqh.bMB(), StringComparison.Ordinal)));
        }

        foreach (Control row in rows.Where(r => r.Key != cpk.iqh.bMC()).Select(r => r.Value).Distinct())
            row.IsVisible = inputs.Any(input => ReferenceEquals(rows.GetValueOrDefault(input.Key), row) && input.Value.IsVisible);

        representativeHint.IsVisible = !hasStoredValue;

        if (rowLabels.TryGetValue(cpk.iqh.bMB(), out TextBlock? label))
            label.Text = byCertification ? cpk.iqh.bMX() : byDocument ? cpk.iqh.bMw() : cpk.iqh.bMj();
    }

    /// <summary>
    /// Moves the label into a Border aligned to the top, so it lines up with the first line of the
    /// multi-line text box.
    /// </summary>
    Grid CedentesLine()
    {
        descritivoBox.MinHeight = 48;
        Grid row = FieldLine.Create(cpk.iqh.blv(), cpk.iqh.aAZ(), new FieldPart(descritivoBox));
        var text = (TextBlock)((Panel)row).Children[0];
        ((Panel)row).Children.Remove(text);
        text.VerticalAlignment = VerticalAlignment.Top;
        text.Margin = new Thickness(0, 4, 8, 0);
        ((Panel)row).Children.Insert(0, new Border { Child = text });
        descritivoBox.VerticalAlignment = VerticalAlignment.Top;
        return row;
    }

    /// <summary>
    /// Matches by type first. The key-based cases are reached only for types not listed above.
    /// </summary>
    static string PlaceholderOf(ConfrontanteField field)
    {
        return field.Type switch
        {
            ConfrontanteFieldType.Date => cpk.iqh.bMY(),
            ConfrontanteFieldType.Number => cpk.iqh.bMy(),
            ConfrontanteFieldType.Integer => cpk.iqh.bMZ(),
            ConfrontanteFieldType.CpfCnpj => cpk.iqh.bmA(),
            ConfrontanteFieldType.Text => cpk.iqh.K(),
            _ when field.Key == cpk.iqh.Fk() => cpk.iqh.bma(),
            _ when field.Key == cpk.iqh.bMc() => cpk.iqh.bmB(),
            _ => string.Empty
        };
    }

    /// <summary>
    /// Used only by Result. A key with no entry passes null to Normalize, unlike Values and
    /// ValuesOf, which pass an empty string.
    /// </summary>
    KeyValuePair<string, string> NormalizedValue(ConfrontanteField field)
    {
        return new(field.Key, ConfrontanteFields.Normalize(field, fieldValues.GetValueOrDefault(field.Key)));
    }

    KeyValuePair<string, string> ValuesOf(string label)
    {
        return new(cpk.iqh.blu() + label, fieldValues.GetValueOrDefault(cpk.iqh.blu() + label, string.Empty).Trim());
    }

    KeyValuePair<string, string> Values(ConfrontanteField field)
    {
        return new(field.Key, fieldValues.GetValueOrDefault(field.Key, string.Empty).Trim());
    }

    /// <summary>
    /// Searches only while the search box has focus, so text set by code does not run a query.
    /// </summary>
    void SearchProperty(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == TextBox.TextProperty && propertySearch.IsFocused)
            SearchProperty(propertySearch.Text);
    }

    /// <summary>
    /// Combo handler. It is skipped during rebuilds, because clearing and creating combos raises
    /// selection events.
    /// </summary>
    void FlushCedente(object? sender, SelectionChangedEventArgs e)
    {
        if (!rebuilding)
        {
            FlushCedente();
            Refresh();
        }
    }

    /// <summary>
    /// Checkbox handler with the same rebuild guard as the combo handler.
    /// </summary>
    void FlushCedente(object? sender, RoutedEventArgs e)
    {
        if (!rebuilding)
        {
            FlushCedente();
            Refresh();
        }
    }

    string StoredValue(string key)
    {
        return fieldValues.GetValueOrDefault(key, string.Empty);
    }

    /// <summary>
    /// True for a representative-prefixed field with a non-blank stored value.
    /// </summary>
    bool OfCedente(ConfrontanteField field)
    {
        return field.Key.StartsWith(cpk.iqh.bMB(), StringComparison.Ordinal) && StoredValue(field.Key).Trim().Length > 0;
    }
    /// <summary>Shrinks the window to the working area of its screen (less the outer margins) and
    /// keeps it inside that area.</summary>
    void FitToScreen()
    {
        if ((Screens.ScreenFromWindow(this) ?? Screens.Primary) is not { } screen)
            return;
        var area = screen.WorkingArea;
        // Window size is in device-independent units, so working-area pixels are divided by
        // scaling, less a 24 margin. For example, an area 1280 by 720 at scaling 1 with height 500
        // keeps 500, because the limit is 696. MinWidth and MinHeight still win.
        Width = Math.Max(MinWidth, Math.Min(Width, area.Width / screen.Scaling - 24));
        Height = Math.Max(MinHeight, Math.Min(Height, area.Height / screen.Scaling - 24));
        // Position is in pixels, so the size is multiplied back by scaling. The Math.Max keeps the
        // clamp range valid when the window is larger than the area, pinning it to the area's
        // top-left.
        Position = new PixelPoint(
            Math.Clamp(Position.X, area.X, Math.Max(area.X, area.Right - (int)(Width * screen.Scaling))),
            Math.Clamp(Position.Y, area.Y, Math.Max(area.Y, area.Bottom - (int)(Height * screen.Scaling))));
    }
}
