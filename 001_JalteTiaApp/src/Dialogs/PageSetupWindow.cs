/*
 * Edits a page setup, or a full plot request when the context's Plot flag is set, in a fixed-width
 * dialog. The constructor clones the incoming page, attaches change handlers that all funnel into
 * Refresh, builds a left and a right column, and ends with Refresh. Refresh sets which controls
 * are enabled and calls UpdatePreview, which runs Build quietly to draw the paper preview and
 * thumbnail. OK closes with the result of BuildRequest or Build, and Cancel closes with null.
 * _suppressEvents guards combo repopulation, and _quietErrors keeps preview builds from showing
 * validation errors.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.App.Controls;
using JalteTia.Core.Model;
using JalteTia.Rendering.Plotting;

namespace JalteTia.App.Dialogs;

public sealed partial class PageSetupWindow : UmbrellaWindow
{
    private const string CustomLabel = "Personalizado";
    private const string NoneLabel = "Nenhum";
    private const string NoneEntry = "<Nenhum>";

    /// <summary>
    /// Never null after the constructor, which falls back to PlotDialogContext.None. Each optional
    /// delegate on it decides whether its button is enabled and whether its step runs.
    /// </summary>
    private readonly PlotDialogContext _context;
    /// <summary>
    /// Build and Refresh index this list with _deviceCombo.SelectedIndex, so its order must match
    /// that combo's items.
    /// </summary>
    private readonly List<string> _devices = [];
    /// <summary>
    /// Build indexes this list with _areaCombo.SelectedIndex, so its order must match that combo's
    /// items.
    /// </summary>
    private readonly List<PlotArea> _areas = [];
    /// <summary>
    /// Offset by one from _styleCombo: combo entry 0 is the leading placeholder, and entry k maps
    /// to _styleSheets[k - 1].
    /// </summary>
    private readonly List<string> _styleSheets = [];
    /// <summary>
    /// Copy of the context's named setups, so adds and imports do not change the context's
    /// sequence. Setup combo entry i + 1 shows _namedSetups[i] because SetupNames puts a fixed
    /// first entry ahead of them.
    /// </summary>
    private readonly List<PageSetup> _namedSetups;
    /// <summary>
    /// Working page. Build starts each result from a clone of it, so fields the dialog has no
    /// control for, such as margins and window corners, pass through unchanged.
    /// </summary>
    private PageSetup _page;
    /// <summary>
    /// Set while combo item sources are replaced, so that OnSetupChanged and Refresh return early
    /// instead of reloading a setup or re-running the preview halfway through.
    /// </summary>
    private bool _suppressEvents;
    /// <summary>
    /// When the paper combo still sits at this index, Build keeps the page's current paper. Build
    /// clamps the index to at least 0, so the starting value of -1 never matches it.
    /// </summary>
    private int _originalPaperIndex = -1;

    private readonly ComboBox _setupCombo = new() { Name = cpk.iqh.CHY(), MinWidth = 220 };
    private readonly ComboBox _deviceCombo = new() { Name = cpk.iqh.CHy(), MinWidth = 220 };
    private readonly ComboBox _paperCombo = new() { Name = cpk.iqh.CHZ(), MinWidth = 220 };
    private readonly TextBox _paperWidthBox = new() { Name = cpk.iqh.CHz(), Width = 80 };
    private readonly TextBox _paperHeightBox = new() { Name = cpk.iqh.ChA(), Width = 80 };
    /// <summary>
    /// Copies are limited to 1..999. BuildRequest reads Value and falls back to 1 when it is null.
    /// </summary>
    private readonly NumericUpDown _copiesBox = new() { Name = cpk.iqh.Cha(), Minimum = 1, Maximum = 999, Increment = 1, FormatString = cpk.iqh.K(), Width = 110 };
    private readonly ComboBox _dpiCombo = new() { Name = cpk.iqh.ChB(), MinWidth = 110 };
    private readonly ComboBox _areaCombo = new() { Name = cpk.iqh.Chb(), MinWidth = 140 };
    private readonly Button _pickWindowButton = new() { Name = cpk.iqh.ChC(), Content = cpk.iqh.Chc() };
    private readonly TextBox _offsetXBox = new() { Name = cpk.iqh.ChD(), Width = 80 };
    private readonly TextBox _offsetYBox = new() { Name = cpk.iqh.Chd(), Width = 80 };
    private readonly CheckBox _centerCheck = new() { Name = cpk.iqh.ChE(), Content = cpk.iqh.Che() };
    private readonly CheckBox _fitCheck = new() { Name = cpk.iqh.ChF(), Content = cpk.iqh.Chf() };
    private readonly ComboBox _scaleCombo = new() { Name = cpk.iqh.ChG(), MinWidth = 168 };
    /// <summary>
    /// Read-only. Refresh fills this box and the next one from the chosen scale text, or from the
    /// preview's units when fit-to-paper is on.
    /// </summary>
    private readonly TextBox _scalePaperBox = new() { Name = cpk.iqh.Chg(), Width = 70, IsReadOnly = true };
    private readonly TextBox _scaleDrawingBox = new() { Name = cpk.iqh.ChH(), Width = 70, IsReadOnly = true };
    private readonly CheckBox _scaleLineWeightsCheck = new() { Name = cpk.iqh.Chh(), Content = cpk.iqh.ChI() };
    private readonly ComboBox _styleCombo = new() { Name = cpk.iqh.Chi(), MinWidth = 210 };
    private readonly Button _editStyleButton = new() { Name = cpk.iqh.ChJ(), Content = cpk.iqh.Chj() };
    private readonly CheckBox _backgroundCheck = new() { Name = cpk.iqh.ChK(), Content = cpk.iqh.Chk() };
    private readonly CheckBox _lineWeightsCheck = new() { Name = cpk.iqh.ChL(), Content = cpk.iqh.Chl() };
    private readonly CheckBox _transparencyCheck = new() { Name = cpk.iqh.ChM(), Content = cpk.iqh.Chm() };
    private readonly CheckBox _plotStylesCheck = new() { Name = cpk.iqh.ChN(), Content = cpk.iqh.Chn() };
    private readonly CheckBox _paperSpaceLastCheck = new() { Name = cpk.iqh.ChO(), Content = cpk.iqh.Cho() };
    private readonly CheckBox _hidePaperSpaceCheck = new() { Name = cpk.iqh.ChP(), Content = cpk.iqh.Chp() };
    /// <summary>
    /// Disabled and never read by Build. It only shows, with a tooltip, in plot mode.
    /// </summary>
    private readonly CheckBox _unavailableOptionCheck = new() { Name = cpk.iqh.ChQ(), Content = cpk.iqh.Chq(), IsEnabled = false };
    private readonly CheckBox _saveToLayoutCheck = new() { Name = cpk.iqh.ChR(), Content = cpk.iqh.Chr() };
    private readonly RadioButton _portraitRadio = new() { Name = cpk.iqh.ChS(), Content = cpk.iqh.Chs(), GroupName = cpk.iqh.ChT() };
    private readonly RadioButton _landscapeRadio = new() { Name = cpk.iqh.Cht(), Content = cpk.iqh.ChU(), GroupName = cpk.iqh.ChT() };
    private readonly CheckBox _upsideDownCheck = new() { Name = cpk.iqh.Chu(), Content = cpk.iqh.ChV() };
    private readonly CheckBox _defaultDeviceCheck = new() { Name = cpk.iqh.Chv(), Content = cpk.iqh.Cda(), IsEnabled = false };
    private readonly Button _devicePropertiesButton = new() { Name = cpk.iqh.ChW(), Content = cpk.iqh.Chw(), IsEnabled = false };
    private readonly TextBlock _deviceNameText = new() { Name = cpk.iqh.ChX() };
    private readonly TextBlock _deviceLocationText = new() { Name = cpk.iqh.Chx() };
    private readonly TextBlock _deviceDescriptionText = new() { Name = cpk.iqh.ChY(), TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Both locked combos hold a single fixed item and stay disabled, so their selection never
    /// reaches Build.
    /// </summary>
    private readonly ComboBox _lockedCombo1 = new() { Name = cpk.iqh.Chy(), ItemsSource = new[] { cpk.iqh.ChZ() }, SelectedIndex = 0, IsEnabled = false, HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly ComboBox _lockedCombo2 = new() { Name = cpk.iqh.Chz(), ItemsSource = new[] { cpk.iqh.cq() }, SelectedIndex = 0, IsEnabled = false, HorizontalAlignment = HorizontalAlignment.Stretch };
    /// <summary>
    /// Starts checked to match the window's initial ExpandedWidth. Its handler in the constructor
    /// shows or hides the right column.
    /// </summary>
    private readonly ToggleButton _expandToggle = new() { Name = cpk.iqh.buC(), Width = 24, Padding = new Thickness(0), VerticalAlignment = VerticalAlignment.Stretch, Classes = { cpk.iqh.buc() }, IsChecked = true };
    private readonly TextBlock _errorText = CreateErrorText();
    private readonly PaperPreview _paperPreview = new();
    private readonly TextBlock _previewInfoText = new() { Name = cpk.iqh.CIA(), TextWrapping = TextWrapping.Wrap, Classes = { cpk.iqh.Qq() } };
    /// <summary>
    /// Hidden until UpdatePreview receives a preview info that carries a warning.
    /// </summary>
    private readonly TextBlock _previewWarningText = new() { Name = cpk.iqh.CIa(), TextWrapping = TextWrapping.Wrap, IsVisible = false };
    /// <summary>
    /// True only while UpdatePreview calls Build, so that ShowError returns null without showing a
    /// message.
    /// </summary>
    private bool _quietErrors;
    /// <summary>
    /// Key of the last rendered thumbnail. It starts null, so the first UpdatePreview with a
    /// thumbnail delegate always renders, even when Build fails and the key is empty.
    /// </summary>
    private string? _thumbnailKey;

    /// <summary>Largura da janela com a coluna direita visivel; recolhida e <see cref="CollapsedWidth"/>.</summary>
    public const double ExpandedWidth = 942;

    /// <summary>Largura da janela com a coluna direita recolhida.</summary>
    public const double CollapsedWidth = 620;

    /// <summary>
    /// Uses a default name and PageSetup.Default(), with no context, so the dialog runs in
    /// page-setup mode with every context action disabled.
    /// </summary>
    public PageSetupWindow() : this(cpk.iqh.aud(), PageSetup.Default())
    {
    }

    public PageSetupWindow(string name, PageSetup page, PlotDialogContext? context = null)
    {
        _context = context ?? PlotDialogContext.None;
        // The dialog keeps its own clone, and Build clones it again for each result it returns.
        _page = page.Clone();
        _namedSetups = _context.NamedSetups.ToList();
        // The plot flag chooses the window name, title prefix and help command, and later decides
        // which groups and buttons are added.
        bool plot = _context.Plot;
        Name = plot ? cpk.iqh.CIb() : cpk.iqh.CIB();
        Title = plot ? cpk.iqh.CIc() + name : cpk.iqh.CIC() + name;
        HelpCommand = plot ? cpk.iqh.Bgo() : cpk.iqh.CID();
        Width = ExpandedWidth;
        // Only the height follows the content. The width is set explicitly from ExpandedWidth or
        // CollapsedWidth.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // One item per PaperSizes.All entry plus one trailing extra item. Any index at or past
        // PaperSizes.All.Count counts as custom paper in Refresh and Build; with 10 sizes, index
        // 10 enables the width and height boxes.
        _paperCombo.ItemsSource = PaperSizes.All.Select(static paper => paper.DisplayName).Append(cpk.iqh.bqp()).ToList();
        _paperCombo.SelectionChanged += OnPaperChanged;
        _centerCheck.IsCheckedChanged += OnCenterChanged;
        _fitCheck.IsCheckedChanged += OnFitChanged;
        _deviceCombo.SelectionChanged += OnDeviceChanged;
        _areaCombo.SelectionChanged += OnAreaChanged;
        _styleCombo.SelectionChanged += OnStyleChanged;
        _scaleCombo.SelectionChanged += OnScaleChanged;
        _landscapeRadio.IsCheckedChanged += OnLandscapeChanged;
        _upsideDownCheck.IsCheckedChanged += OnUpsideDownChanged;
        _offsetXBox.TextChanged += OnOffsetXChanged;
        _offsetYBox.TextChanged += OnOffsetYChanged;
        _paperWidthBox.TextChanged += OnPaperWidthChanged;
        _paperHeightBox.TextChanged += OnPaperHeightChanged;
        // These six options affect the preview, so they re-run Refresh. _backgroundCheck and
        // _saveToLayoutCheck get no handler and do not trigger a refresh.
        foreach (CheckBox check in new[] { _scaleLineWeightsCheck, _lineWeightsCheck, _transparencyCheck, _plotStylesCheck, _paperSpaceLastCheck, _hidePaperSpaceCheck })
        {
            check.IsCheckedChanged += OnOptionChanged;
        }
        // Binding to a resource observable lets the warning color follow resource changes instead
        // of being fixed at construction.
        _previewWarningText.Bind(TextBlock.ForegroundProperty, _previewWarningText.GetResourceObservable(cpk.iqh.xy()));
        // Labels are generated from DpiValues in the same order, so a combo index maps straight
        // back to DpiValues in BuildRequest.
        _dpiCombo.ItemsSource = DpiValues.Select(static dpi => dpi.ToString(cpk.iqh.K()) + cpk.iqh.cmo()).ToList();

        // With no previous request, the defaults are 1 copy, background on, transparency off,
        // save-to-layout off and 200 dpi.
        PlotRequest last = _context.Last ?? new PlotRequest(_page, 1, true, false, false, 200) { PickWindow = false };
        _copiesBox.Value = last.Copies;
        _backgroundCheck.IsChecked = last.Background;
        _transparencyCheck.IsChecked = last.Transparency;
        _saveToLayoutCheck.IsChecked = last.SaveToLayout;
        int dpiIndex = Array.IndexOf(DpiValues, last.Dpi);
        // A previous dpi not found in DpiValues, such as 250, gives IndexOf -1, which selects
        // index 2 (200).
        _dpiCombo.SelectedIndex = dpiIndex >= 0 ? dpiIndex : 2;
        // Load fills the controls from _page before the setup combo gets its items. The combo's
        // handler is attached only after its initial selection, so setting that selection does not
        // reload a named setup.
        Load(_page);
        _setupCombo.ItemsSource = SetupNames();
        // An unnamed page selects entry 0. A named page selects its match plus one; a name not
        // found gives FindIndex -1, which becomes 0 after the +1 and Math.Max.
        _setupCombo.SelectedIndex = _page.Name.Length > 0 ? Math.Max(0, _namedSetups.FindIndex(IsCurrentSetup) + 1) : 0;
        _setupCombo.SelectionChanged += OnSetupChanged;
        // The add and import buttons are enabled only when the context supplies the delegate their
        // handlers call.
        Button addButton = new() { Name = cpk.iqh.CId(), Content = cpk.iqh.aQm(), IsEnabled = _context.AddSetup != null };
        addButton.Click += OnAddClick;
        Button importButton = new() { Name = cpk.iqh.CIE(), Content = cpk.iqh.pU(), IsEnabled = _context.ImportSetups != null };
        importButton.Click += OnImportClick;
        _editStyleButton.Click += OnEditStyleClick;
        _pickWindowButton.Click += OnPickWindowClick;
        Button okButton = new() {
                Name = cpk.iqh.afo(),
                Content = cpk.iqh.nz(),
                MinWidth = 90,
                IsDefault = true
            };
        Button cancelButton = new() {
                Name = cpk.iqh.afP(),
                Content = cpk.iqh.qM(),
                MinWidth = 90,
                IsCancel = true
            };
        // A null from Build or BuildRequest means validation failed and ShowError has shown the
        // message. The window then stays open so the user can correct the fields.
        okButton.Click += (_, _) => {
                if (plot)
                {
                    PlotRequest? request = BuildRequest();
                    if (request != null)
                    {
                        Close(request);
                    }
                }
                else
                {
                    PageSetup? setup = Build();
                    if (setup != null)
                    {
                        Close(setup);
                    }
                }
            };
        cancelButton.Click += OnCancelClick;
        // Preview and apply are enabled only when the context supplies their delegates.
        Button previewButton = new() { Name = cpk.iqh.bub(), Content = cpk.iqh.CIe(), MinWidth = 100, IsEnabled = _context.Preview != null };
        previewButton.Click += OnPreviewClick;
        Button applyButton = new() { Name = cpk.iqh.CIF(), Content = cpk.iqh.CIf(), MinWidth = 120, IsEnabled = _context.ApplyToLayout != null };
        applyButton.Click += OnApplyClick;

        StackPanel left = new() { Spacing = 8 };
        if (plot)
        {
            // The named-setup row appears only in plot mode.
            left.Children.Add(GroupFrame.Create(cpk.iqh.CIG(), LabeledRow(cpk.iqh.CIg(), _setupCombo, addButton, importButton)));
        }
        StackPanel deviceInfo = new() { Spacing = 6 };
        deviceInfo.Children.Add(LabeledRow(cpk.iqh.CIH(), _deviceNameText));
        deviceInfo.Children.Add(LabeledRow(cpk.iqh.CIh(), _deviceLocationText));
        deviceInfo.Children.Add(LabeledRow(cpk.iqh.CII(), _deviceDescriptionText));
        deviceInfo.Children.Add(_defaultDeviceCheck);
        deviceInfo.Children.Add(_previewInfoText);
        deviceInfo.Children.Add(_previewWarningText);
        _deviceDescriptionText.MaxWidth = 240;
        Grid deviceGrid = new() { ColumnDefinitions = new ColumnDefinitions(cpk.iqh.RS()), ColumnSpacing = 10 };
        deviceGrid.Children.Add(deviceInfo);
        // The preview control is added only when the context can place a setup; UpdatePreview also
        // returns early without Place.
        if (_context.Place != null)
        {
            _paperPreview.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(_paperPreview, 1);
            deviceGrid.Children.Add(_paperPreview);
        }
        StackPanel deviceGroup = new() { Spacing = 6 };
        deviceGroup.Children.Add(LabeledRow(cpk.iqh.CIg(), _deviceCombo, _devicePropertiesButton));
        deviceGroup.Children.Add(deviceGrid);
        left.Children.Add(GroupFrame.Create(cpk.iqh.CIi(), deviceGroup));
        StackPanel paperGroup = new() { Spacing = 6 };
        paperGroup.Children.Add(_paperCombo);
        paperGroup.Children.Add(LabeledRow(cpk.iqh.CIJ(), _paperWidthBox, new TextBlock { Text = cpk.iqh.zA(), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0) }, _paperHeightBox));
        _paperCombo.HorizontalAlignment = HorizontalAlignment.Stretch;
        Grid paperRow = new() { ColumnDefinitions = new ColumnDefinitions(cpk.iqh.RS()), ColumnSpacing = 8 };
        paperRow.Children.Add(GroupFrame.Create(cpk.iqh.CIj(), paperGroup));
        // The copies group sits beside the paper group only in plot mode.
        if (plot)
        {
            Border copiesFrame = GroupFrame.Create(cpk.iqh.CIK(), _copiesBox);
            Grid.SetColumn(copiesFrame, 1);
            paperRow.Children.Add(copiesFrame);
        }
        left.Children.Add(paperRow);
        StackPanel areaColumn = new() { Spacing = 8 };
        StackPanel areaGroup = new() { Spacing = 6 };
        areaGroup.Children.Add(new TextBlock { Text = cpk.iqh.CIL() });
        StackPanel areaRow = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        areaRow.Children.Add(_areaCombo);
        areaRow.Children.Add(_pickWindowButton);
        areaGroup.Children.Add(areaRow);
        areaColumn.Children.Add(GroupFrame.Create(cpk.iqh.CIk(), areaGroup));
        Grid offsetGrid = new() { ColumnDefinitions = new ColumnDefinitions(cpk.iqh.rC()), ColumnSpacing = 12 };
        offsetGrid.Children.Add(new StackPanel { Spacing = 6, Children = {
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = {
                new TextBlock { Text = cpk.iqh.bNm(), VerticalAlignment = VerticalAlignment.Center },
                _offsetXBox,
                new TextBlock { Text = cpk.iqh.bbN(), VerticalAlignment = VerticalAlignment.Center }
            } },
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = {
                new TextBlock { Text = cpk.iqh.bNN(), VerticalAlignment = VerticalAlignment.Center },
                _offsetYBox,
                new TextBlock { Text = cpk.iqh.bbN(), VerticalAlignment = VerticalAlignment.Center }
            } }
        } });
        offsetGrid.Children.Add(InColumn(_centerCheck, 1));
        areaColumn.Children.Add(GroupFrame.Create(cpk.iqh.CIl(), offsetGrid));
        StackPanel scaleGroup = new() { Spacing = 6 };
        scaleGroup.Children.Add(_fitCheck);
        scaleGroup.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = {
            new TextBlock { Text = cpk.iqh.buO(), VerticalAlignment = VerticalAlignment.Center },
            _scaleCombo
        } });
        scaleGroup.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(46, 0, 0, 0), Children = {
            _scalePaperBox,
            new TextBlock { Text = cpk.iqh.bbN(), VerticalAlignment = VerticalAlignment.Center },
            new TextBlock { Text = cpk.iqh.CIm(), VerticalAlignment = VerticalAlignment.Center }
        } });
        scaleGroup.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(46, 0, 0, 0), Children = {
            _scaleDrawingBox,
            new TextBlock { Text = cpk.iqh.bVd(), VerticalAlignment = VerticalAlignment.Center }
        } });
        scaleGroup.Children.Add(_scaleLineWeightsCheck);
        Border scaleFrame = GroupFrame.Create(cpk.iqh.CIM(), scaleGroup);
        Grid middleRow = new() { ColumnDefinitions = new ColumnDefinitions(cpk.iqh.CIN()) };
        middleRow.Children.Add(areaColumn);
        // The scale frame goes in column 2 of the middle row; the area and offset column takes
        // column 0.
        Grid.SetColumn(scaleFrame, 2);
        middleRow.Children.Add(scaleFrame);
        left.Children.Add(middleRow);

        StackPanel right = new() { Name = cpk.iqh.bVE(), Spacing = 8 };
        right.Children.Add(GroupFrame.Create(cpk.iqh.CIn(), new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { _styleCombo, _editStyleButton } }));
        Grid settingsGrid = new() { ColumnDefinitions = new ColumnDefinitions(cpk.iqh.rC()), RowDefinitions = new RowDefinitions(cpk.iqh.BdX()), ColumnSpacing = 10, RowSpacing = 6 };
        (string, Control)[] settings = new (string, Control)[] { (cpk.iqh.CIO(), _lockedCombo1), (cpk.iqh.BoM(), _lockedCombo2), (cpk.iqh.CIo(), _dpiCombo) };
        // Each setting gets its label in column 0 and its control in column 1 of the same grid
        // row.
        for (int row = 0; row < settings.Length; row++)
        {
            TextBlock label = new() { Text = settings[row].Item1, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(label, row);
            Grid.SetRow(settings[row].Item2, row);
            Grid.SetColumn(settings[row].Item2, 1);
            settingsGrid.Children.Add(label);
            settingsGrid.Children.Add(settings[row].Item2);
        }
        _dpiCombo.HorizontalAlignment = HorizontalAlignment.Stretch;
        // MinWidth is reset so the DPI combo stretches to the grid column instead of keeping its
        // constructor minimum of 110.
        _dpiCombo.MinWidth = 0;
        right.Children.Add(GroupFrame.Create(cpk.iqh.CIP(), settingsGrid));
        StackPanel options = new() { Spacing = 6 };
        // Background, the disabled option and save-to-layout are plot-only; transparency stays in
        // the list but is hidden outside plot mode.
        if (plot)
        {
            options.Children.Add(_backgroundCheck);
        }
        options.Children.Add(_lineWeightsCheck);
        options.Children.Add(_transparencyCheck);
        options.Children.Add(_plotStylesCheck);
        options.Children.Add(_paperSpaceLastCheck);
        options.Children.Add(_hidePaperSpaceCheck);
        if (plot)
        {
            options.Children.Add(_unavailableOptionCheck);
            options.Children.Add(_saveToLayoutCheck);
        }
        right.Children.Add(GroupFrame.Create(cpk.iqh.CIp(), options));
        right.Children.Add(GroupFrame.Create(cpk.iqh.CIQ(), new StackPanel { Spacing = 6, Children = { _portraitRadio, _landscapeRadio, _upsideDownCheck } }));
        _transparencyCheck.IsVisible = plot;
        ToolTip.SetTip(_unavailableOptionCheck, cpk.iqh.CIq());
        ToolTip.SetTip(_devicePropertiesButton, cpk.iqh.CIR());
        // Esquerda: impressora/papel/area/escala; direita: estilos, configuracoes, opcoes e orientacao
        Grid columns = new() { ColumnDefinitions = new ColumnDefinitions(cpk.iqh.CIr()) };
        columns.Children.Add(left);
        Grid.SetColumn(right, 2);
        columns.Children.Add(right);
        ToggleButton expandToggle = _expandToggle;
        TextBlock expandText = new() { Text = cpk.iqh.buj(), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        expandToggle.Content = expandText;
        ToolTip.SetTip(_expandToggle, cpk.iqh.buJ());
        // Collapsing hides the right column, zeroes the 320-wide column and the 12-wide gap, and
        // narrows the window from 942 to 620. Expanding restores all three values along with the
        // toggle's text and tooltip.
        _expandToggle.IsCheckedChanged += (_, _) =>
        {
            bool expanded = _expandToggle.IsChecked == true;
            right.IsVisible = expanded;
            columns.ColumnDefinitions[2].Width = expanded ? new GridLength(320) : new GridLength(0);
            columns.ColumnDefinitions[1].Width = expanded ? new GridLength(12) : new GridLength(0);
            Width = expanded ? ExpandedWidth : CollapsedWidth;
            expandText.Text = expanded ? cpk.iqh.buj() : cpk.iqh.buh();
            ToolTip.SetTip(_expandToggle, expanded ? cpk.iqh.buJ() : cpk.iqh.buH());
        };
        // Preview takes column 0, apply column 2 (plot only), OK 3, Cancel 4 and the expand toggle
        // 5.
        Grid buttons = new() { ColumnDefinitions = new ColumnDefinitions(cpk.iqh.CIS()), Margin = new Thickness(0, 4, 0, 0), ColumnSpacing = 8 };
        buttons.Children.Add(previewButton);
        if (plot)
        {
            buttons.Children.Add(InColumn(applyButton, 2));
        }
        buttons.Children.Add(InColumn(okButton, 3));
        buttons.Children.Add(InColumn(cancelButton, 4));
        buttons.Children.Add(InColumn(_expandToggle, 5));
        StackPanel root = new() { Margin = new Thickness(12), Spacing = 8 };
        root.Children.Add(columns);
        root.Children.Add(_errorText);
        root.Children.Add(buttons);
        Content = root;
        // Runs after Load and layout, so enable states, scale boxes and the preview reflect the
        // loaded values before the window is shown.
        Refresh();
    }

    /// <summary>
    /// Sets the Grid column attached property and returns the same control, so it can be used
    /// inline inside Children.Add.
    /// </summary>
    private static Control InColumn(Control control, int column)
    {
        Grid.SetColumn(control, column);
        return control;
    }

    private static readonly (PlotArea Area, string Label)[] AreaLabels =
    [
        (PlotArea.Display, cpk.iqh.BEV()),
        (PlotArea.Extents, cpk.iqh.CIY()),
        (PlotArea.Limits, cpk.iqh.CIy()),
        (PlotArea.Layout, cpk.iqh.BDc()),
        (PlotArea.View, cpk.iqh.Cu()),
        (PlotArea.Window, cpk.iqh.BGO())
    ];

    /// <summary>
    /// Index 2 (200) is the fallback selection in the constructor and matches the fallback
    /// request's dpi.
    /// </summary>
    private static readonly double[] DpiValues = [100, 150, 200, 300, 600];

    /// <summary>
    /// Overwrites the clone's fields from the controls in order and returns null through ShowError
    /// when a required text field does not parse. A successful build hides any earlier error.
    /// </summary>
    public PageSetup? Build()
    {
        var culture = CultureInfo.InvariantCulture;
        PageSetup setup = _page.Clone();
        // Math.Max turns a missing selection (-1) into the first entry.
        setup.Device = _devices[Math.Max(0, _deviceCombo.SelectedIndex)];
        int paperIndex = Math.Max(0, _paperCombo.SelectedIndex);
        if (paperIndex == _originalPaperIndex)
        {
            setup.SetLandscape(setup.Landscape);
        }
        else if (paperIndex < PaperSizes.All.Count)
        {
            setup.SetPaper(PaperSizes.All[paperIndex]);
        }
        else
        {
            // Both boxes must parse and both values must be positive; "0" or an empty box returns
            // the paper error.
            if (!TryParseNumber(_paperWidthBox, out double width) ||
                !TryParseNumber(_paperHeightBox, out double height) || width <= 0 || height <= 0)
            {
                return ShowError("Informe a largura e a altura do papel.");
            }
            setup.SetCustomPaper(width, height);
        }

        setup.SetLandscape(_landscapeRadio.IsChecked == true);
        setup.UpsideDown = _upsideDownCheck.IsChecked == true;
        setup.Area = _areas[Math.Max(0, _areaCombo.SelectedIndex)];
        setup.Centered = _centerCheck.IsChecked == true;
        // Offsets are read only when the plot is not centered. When it is centered, the origin
        // from the clone stays as it was.
        if (!setup.Centered)
        {
            if (!TryParseNumber(_offsetXBox, out double offsetX) || !TryParseNumber(_offsetYBox, out double offsetY))
            {
                return ShowError("Informe o deslocamento X/Y do plot.");
            }
            setup.OriginX = offsetX;
            setup.OriginY = offsetY;
        }
        if (_fitCheck.IsChecked == true)
        {
            setup.FitToPaper = true;
        }
        else if (_scaleCombo.SelectedItem is string scaleText && ViewportScales.TryParse(scaleText, out double scale))
        {
            string[] parts = scaleText.Split(':');
            if (parts.Length == 2 && double.TryParse(parts[0], NumberStyles.Float, culture, out double paperUnits) && double.TryParse(parts[1], NumberStyles.Float, culture, out double drawingUnits))
            {
                setup.SetScale(paperUnits, drawingUnits);
            }
            else
            {
                setup.SetScale(scale, 1);
            }
        }
        setup.ScaleLineWeights = _scaleLineWeightsCheck.IsChecked == true;
        // Index 0 is the placeholder entry and yields an empty style sheet; index k reads
        // _styleSheets[k - 1].
        setup.StyleSheet = _styleCombo.SelectedIndex > 0 ? _styleSheets[_styleCombo.SelectedIndex - 1] : string.Empty;
        setup.PlotLineWeights = _lineWeightsCheck.IsChecked == true;
        setup.PlotWithStyles = _plotStylesCheck.IsChecked == true;
        setup.PaperSpaceLast = _paperSpaceLastCheck.IsChecked == true;
        setup.HidePaperSpaceObjects = _hidePaperSpaceCheck.IsChecked == true;
        _errorText.IsVisible = false;
        return setup;
    }

    /// <summary>
    /// Wraps Build and adds the request-only controls: copies fall back to 1 when empty, and a
    /// missing DPI selection is clamped to index 0.
    /// </summary>
    public PlotRequest? BuildRequest()
    {
        PageSetup? setup = Build();
        return setup == null ? null : new PlotRequest(setup, (int)(_copiesBox.Value ?? 1), _backgroundCheck.IsChecked == true, _transparencyCheck.IsChecked == true, _saveToLayoutCheck.IsChecked == true, DpiValues[Math.Max(0, _dpiCombo.SelectedIndex)], false);
    }

    /// <summary>
    /// Reports the message only while the error text is visible, so a quiet preview build or a
    /// later successful Build makes this null.
    /// </summary>
    public string? Error => _errorText.IsVisible ? _errorText.Text : null;

    /// <summary>
    /// The fixed first entry creates the +1 offset that OnSetupChanged, AddSetupAsync and the
    /// constructor rely on.
    /// </summary>
    private List<string> SetupNames()
    {
        List<string> names = [cpk.iqh.CIV()];
        names.AddRange(_namedSetups.Select(static setup => setup.Name));
        return names;
    }

    /// <summary>
    /// Builds the current values and hands them to the context. A non-null result is appended and
    /// selected at index _namedSetups.Count, which is its row because of the leading entry; with 2
    /// setups, the new one lands at index 3. Suppression keeps OnSetupChanged from reloading it.
    /// </summary>
    private async Task AddSetupAsync()
    {
        if (Build() is not { } current || _context.AddSetup == null)
        {
            return;
        }
        PageSetup? added = await _context.AddSetup(current);
        if (added != null)
        {
            _namedSetups.Add(added);
            _suppressEvents = true;
            _setupCombo.ItemsSource = SetupNames();
            _setupCombo.SelectedIndex = _namedSetups.Count;
            _suppressEvents = false;
        }
    }

    /// <summary>
    /// Where is evaluated lazily inside the loop, so each Add is visible to IsNewSetup for the next
    /// item. Duplicate names within the imported batch are dropped as well as names already
    /// present. Appending at the end leaves earlier indices intact, so the previous selection is
    /// restored.
    /// </summary>
    private async Task ImportSetupsAsync()
    {
        if (_context.ImportSetups == null)
        {
            return;
        }
        IReadOnlyList<PageSetup> imported = await _context.ImportSetups();
        foreach (PageSetup setup in imported.Where(IsNewSetup))
        {
            _namedSetups.Add(setup);
        }
        _suppressEvents = true;
        int selected = _setupCombo.SelectedIndex;
        _setupCombo.ItemsSource = SetupNames();
        _setupCombo.SelectedIndex = Math.Max(0, selected);
        _suppressEvents = false;
    }

    /// <summary>
    /// Runs only with an EditStyle delegate and a real style selected. A returned name is added
    /// unless it is already present (ignoring case), then the combo is rebuilt and that name
    /// selected. This selection is not suppressed, so OnStyleChanged refreshes the preview.
    /// </summary>
    private async Task EditStyleAsync()
    {
        if (_context.EditStyle is not { } editStyle || _styleCombo.SelectedIndex <= 0)
        {
            return;
        }
        string? edited = await editStyle(_styleSheets[_styleCombo.SelectedIndex - 1]);
        if (edited == null)
        {
            return;
        }
        if (!_styleSheets.Contains(edited, StringComparer.OrdinalIgnoreCase))
        {
            _styleSheets.Add(edited);
        }
        _styleCombo.ItemsSource = new[] { cpk.iqh.Cq() }.Concat(_styleSheets).ToList();
        _styleCombo.SelectedIndex = _styleSheets.FindIndex(style => string.Equals(style, edited, StringComparison.OrdinalIgnoreCase)) + 1;
    }

    /// <summary>
    /// A preview delegate returning true closes the dialog with the same request, but only in plot
    /// mode.
    /// </summary>
    private async Task PreviewAsync()
    {
        if (_context.Preview is not { } preview || BuildRequest() is not { } request)
        {
            return;
        }
        if (await preview(request) && _context.Plot)
        {
            Close(request);
        }
    }

    /// <summary>
    /// Returns null in every case, so callers can write return ShowError(...). In quiet mode the
    /// message is neither stored nor shown.
    /// </summary>
    private PageSetup? ShowError(string message)
    {
        if (_quietErrors)
        {
            return null;
        }
        _errorText.Text = message;
        _errorText.IsVisible = true;
        return null;
    }

    private void Refresh()
    {
        if (_suppressEvents)
        {
            return;
        }
        // A missing paper selection (-1) does not count as custom paper, so the size boxes stay
        // disabled.
        bool customPaper = _paperCombo.SelectedIndex >= PaperSizes.All.Count;
        _paperWidthBox.IsEnabled = customPaper;
        _paperHeightBox.IsEnabled = customPaper;
        _offsetXBox.IsEnabled = _centerCheck.IsChecked != true;
        _offsetYBox.IsEnabled = _centerCheck.IsChecked != true;
        _scaleCombo.IsEnabled = _fitCheck.IsChecked != true;
        _pickWindowButton.IsEnabled = _context.Plot;
        _editStyleButton.IsEnabled = _context.EditStyle != null && _styleCombo.SelectedIndex > 0;
        // An out-of-range device selection falls back to a fixed device value, and the DPI,
        // copies, info texts and default check below all branch on that value.
        string device = _deviceCombo.SelectedIndex >= 0 && _deviceCombo.SelectedIndex < _devices.Count ? _devices[_deviceCombo.SelectedIndex] : cpk.iqh.CIs();
        _dpiCombo.IsEnabled = device == cpk.iqh.CIt();
        // Copies are disabled for three device values, including the fallback; DPI is enabled for
        // only one of them.
        _copiesBox.IsEnabled = !(device == cpk.iqh.CIT() || device == cpk.iqh.CIt() || device == cpk.iqh.CIs());
        (_deviceNameText.Text, _deviceLocationText.Text, _deviceDescriptionText.Text) = device == cpk.iqh.CIs() ? (cpk.iqh.Cq(), cpk.iqh.CIv(), cpk.iqh.CIW())
            : device == cpk.iqh.CIT() ? (PageSetup.DeviceName(device), cpk.iqh.bJk(), cpk.iqh.CIw())
            : device == cpk.iqh.CIt() ? (PageSetup.DeviceName(device), cpk.iqh.bJk(), cpk.iqh.CIX())
            : (PageSetup.DeviceName(device), cpk.iqh.CIx(), string.Empty);
        _defaultDeviceCheck.IsChecked = device == cpk.iqh.CIT() || device == cpk.iqh.CIt();
        CultureInfo culture = CultureInfo.InvariantCulture;
        // Without fit, the two sides of an "a:b" scale are trimmed into the boxes. With fit, the
        // drawing box shows 1 / MmPerUnit, so 0.25 shows 4. This reads the preview info from the
        // previous update, since the new UpdatePreview runs at the end. If neither branch applies,
        // the boxes keep their old text.
        if (_fitCheck.IsChecked != true && _scaleCombo.SelectedItem is string scaleText && scaleText.Split(':') is { Length: 2 } parts)
        {
            (_scalePaperBox.Text, _scaleDrawingBox.Text) = (parts[0].Trim(), parts[1].Trim());
        }
        else if (_fitCheck.IsChecked == true && _paperPreview.Info is { MmPerUnit: > 0 } info)
        {
            (_scalePaperBox.Text, _scaleDrawingBox.Text) = (cpk.iqh.BPJ(), (1 / info.MmPerUnit).ToString(cpk.iqh.bJ(), culture));
        }
        _scaleLineWeightsCheck.IsEnabled = _fitCheck.IsChecked != true;
        UpdatePreview();
    }

    public PaperPreviewInfo? PaperInfo => _paperPreview.Info;

    public byte[]? PaperThumbnail => _paperPreview.Png;

    /// <summary>
    /// Counts actual calls to the thumbnail delegate; UpdatePreview increments it only when the
    /// preview key changes.
    /// </summary>
    public int ThumbnailRenders { get; private set; }

    /// <summary>
    /// Joins every setup field that affects the preview, using invariant culture, so equal settings
    /// give an equal key and no new render. The device is not part of the key, so a device change
    /// alone does not re-render the thumbnail.
    /// </summary>
    private static string PreviewKey(PageSetup setup)
    {
        return FormattableString.Invariant($"{setup.PaperName}|{setup.PaperWidth}|{setup.PaperHeight}|{setup.MarginLeft}|{setup.MarginBottom}|{setup.MarginRight}|{setup.MarginTop}|{setup.Rotation}|{setup.Area}|{setup.WindowMinX}|{setup.WindowMinY}|{setup.WindowMaxX}|{setup.WindowMaxY}|{setup.ViewName}|{setup.OriginX}|{setup.OriginY}|{setup.Centered}|{setup.FitToPaper}|{setup.PaperUnits}|{setup.DrawingUnits}|{setup.StyleSheet}|{setup.PlotWithStyles}|{setup.PlotLineWeights}|{setup.ScaleLineWeights}|{setup.PaperSpaceLast}|{setup.HidePaperSpaceObjects}");
    }

    /// <summary>
    /// Without a Place delegate there is nothing to draw, so no quiet Build runs either.
    /// </summary>
    private void UpdatePreview()
    {
        Func<PageSetup, PlotPlacement?>? place = _context.Place;
        if (place == null)
        {
            return;
        }
        _quietErrors = true;
        bool errorVisible = _errorText.IsVisible;
        PageSetup? setup = Build();
        // A quiet build never reveals a new error, but a successful one hides an old error.
        // Visible plus failing stays visible; visible plus success becomes hidden.
        _errorText.IsVisible = errorVisible && setup == null;
        _quietErrors = false;
        // The info is null when Build fails or Place returns null, which clears the info and
        // warning texts below.
        PaperPreviewInfo? info = setup != null && place(setup) is { } placement ? PaperPreviewInfo.From(placement, setup) : null;
        _paperPreview.Info = info;
        if (_context.Thumbnail is { } thumbnail)
        {
            bool transparency = _transparencyCheck.IsChecked == true;
            // A failing build gives an empty key. The first failure after a valid setup therefore
            // clears the thumbnail to null and counts one render.
            string key = setup == null ? string.Empty : $"{PreviewKey(setup)}|{transparency}";
            if (key != _thumbnailKey)
            {
                _thumbnailKey = key;
                _paperPreview.Png = setup == null ? null : thumbnail(setup, transparency);
                ThumbnailRenders++;
            }
        }
        _previewInfoText.Text = info?.Text ?? string.Empty;
        _previewWarningText.Text = info?.Warning ?? string.Empty;
        _previewWarningText.IsVisible = info?.Warning != null;
    }

    /// <summary>
    /// Shared factory for error text blocks. The foreground is bound to a resource so the color
    /// follows resource changes.
    /// </summary>
    internal static TextBlock CreateErrorText()
    {
        TextBlock text = new() { Name = cpk.iqh.btM(), TextWrapping = TextWrapping.Wrap, IsVisible = false };
        text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable(cpk.iqh.RG()));
        return text;
    }

    internal static TextBlock CreateHeader(string text)
    {
        return new TextBlock { Text = text, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 6, 0, 0) };
    }

    internal static Grid LabeledRow(string label, params Control[] fields)
    {
        Grid row = new() { ColumnDefinitions = DialogRows.LabelAndField(140, cpk.iqh.btd()) };
        TextBlock labelText = new() { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
        // Height is NaN unless set, so only fields with an explicit height of 44 or more get the
        // top-aligned label host, with a minimum height of 22.
        Control labelHost = fields.Any(static field => field.Height >= 44) ? new Panel { MinHeight = 22, VerticalAlignment = VerticalAlignment.Top, Children = { labelText } } : labelText;
        row.Children.Add(labelHost);
        StackPanel fieldPanel = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (Control field in fields)
        {
            fieldPanel.Children.Add(field);
        }
        Grid.SetColumn(fieldPanel, 1);
        row.Children.Add(fieldPanel);
        return row;
    }

    /// <summary>
    /// Commas become dots before invariant parsing, so "12,5" gives 12.5. "1,234.5" becomes
    /// "1.234.5" and fails. Null text parses as empty and fails.
    /// </summary>
    internal static bool TryParseNumber(TextBox box, out double value) =>
        double.TryParse(box.Text?.Trim().Replace(',', '.') ?? string.Empty, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// Names match ignoring case, so "A3" and "a3" count as the same setup.
    /// </summary>
    private bool IsNewSetup(PageSetup setup) => !_namedSetups.Any(existing => string.Equals(existing.Name, setup.Name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// This handler and the change handlers below all re-run Refresh, which in turn rebuilds the
    /// preview.
    /// </summary>
    private void OnPaperChanged(object? sender, SelectionChangedEventArgs e)
    {
        Refresh();
    }

    private void OnCenterChanged(object? sender, RoutedEventArgs e)
    {
        Refresh();
    }

    private void OnFitChanged(object? sender, RoutedEventArgs e)
    {
        Refresh();
    }

    private void OnDeviceChanged(object? sender, SelectionChangedEventArgs e)
    {
        Refresh();
    }

    private void OnAreaChanged(object? sender, SelectionChangedEventArgs e)
    {
        Refresh();
    }

    private void OnStyleChanged(object? sender, SelectionChangedEventArgs e)
    {
        Refresh();
    }

    private void OnScaleChanged(object? sender, SelectionChangedEventArgs e)
    {
        Refresh();
    }

    private void OnLandscapeChanged(object? sender, RoutedEventArgs e)
    {
        Refresh();
    }

    private void OnUpsideDownChanged(object? sender, RoutedEventArgs e)
    {
        Refresh();
    }

    private void OnOffsetXChanged(object? sender, TextChangedEventArgs e)
    {
        Refresh();
    }

    private void OnOffsetYChanged(object? sender, TextChangedEventArgs e)
    {
        Refresh();
    }

    private void OnPaperWidthChanged(object? sender, TextChangedEventArgs e)
    {
        Refresh();
    }

    private void OnPaperHeightChanged(object? sender, TextChangedEventArgs e)
    {
        Refresh();
    }

    private void OnOptionChanged(object? sender, RoutedEventArgs e)
    {
        Refresh();
    }

    /// <summary>
    /// Exact, case-sensitive comparison, unlike IsNewSetup.
    /// </summary>
    private bool IsCurrentSetup(PageSetup setup) => setup.Name == _page.Name;

    /// <summary>
    /// Entry 0 keeps the current values. Other entries load the named setup at index - 1.
    /// </summary>
    private void OnSetupChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!_suppressEvents && _setupCombo.SelectedIndex > 0)
        {
            Load(_namedSetups[_setupCombo.SelectedIndex - 1]);
        }
    }

    private void OnAddClick(object? sender, RoutedEventArgs e)
    {
        // The task is discarded, so the handler returns before the context delegate finishes.
        _ = AddSetupAsync();
    }

    private void OnImportClick(object? sender, RoutedEventArgs e)
    {
        _ = ImportSetupsAsync();
    }

    private void OnEditStyleClick(object? sender, RoutedEventArgs e)
    {
        _ = EditStyleAsync();
    }

    /// <summary>
    /// Needs a valid request and closes with a copy of it that has PickWindow set.
    /// </summary>
    private void OnPickWindowClick(object? sender, RoutedEventArgs e)
    {
        if (BuildRequest() is { } request)
        {
            Close(request with { PickWindow = true });
        }
    }

    /// <summary>
    /// A null result means nothing was chosen.
    /// </summary>
    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        Close(null);
    }

    private void OnPreviewClick(object? sender, RoutedEventArgs e)
    {
        _ = PreviewAsync();
    }

    /// <summary>
    /// Applies the built setup through the context without closing the dialog. A failed build shows
    /// its error and applies nothing.
    /// </summary>
    private void OnApplyClick(object? sender, RoutedEventArgs e)
    {
        PageSetup? setup = Build();
        if (setup != null)
        {
            _context.ApplyToLayout?.Invoke(setup);
        }
    }

    /// <summary>
    /// Compares paper names exactly.
    /// </summary>
    private bool IsCurrentPaper(PaperSize paper) => paper.Name == _page.PaperName;

    /// <summary>
    /// Compares style sheet names ignoring case.
    /// </summary>
    private bool IsCurrentStyleSheet(string styleSheet) =>
        string.Equals(styleSheet, _page.StyleSheet, StringComparison.OrdinalIgnoreCase);
}
