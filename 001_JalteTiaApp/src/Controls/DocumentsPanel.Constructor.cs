/*
 * Builds the whole documents panel in one constructor: every child control, timer and collection
 * is created first, event handlers are wired next, and the pieces are then docked into this
 * DockPanel in a fixed order. The top edge takes the tab strip, the engineering header and a stack
 * holding the paging toolbar, and the bottom edge takes the scope-check expander and the report
 * card. The suggestion list is docked left, and a Grid holding the preview, the elapsed-time pill
 * and the loading card fills the rest. The document arrives as a Func<Document> kept in _doc, so
 * other members read the current document when they call it. The constructor ends by calling the
 * refresh and build helpers and ApplyZoom(1d).
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Assistant.Engineering.Urban;
using JalteTia.Core.Model;

namespace JalteTia.App.Controls;

public sealed partial class DocumentsPanel : DockPanel
{
    /// <summary>
    /// The constructor only stores the document delegate and never calls it. All sub-controls exist
    /// before any handler is attached or any helper such as RefreshLineRow or BuildChangeBoard
    /// runs, so those helpers can touch the fields without null checks.
    /// </summary>
    public DocumentsPanel(Func<Document> document)
    {
        // Nothing in this constructor adds to this dictionary, so it starts empty.
        _kindToggles = new Dictionary<DocKind, ToggleButton>();

        // A horizontal WrapPanel lets the tabs flow onto a second row when the panel is narrow.
        var tabStrip = new WrapPanel { Name = "DocTabStrip", Orientation = Avalonia.Layout.Orientation.Horizontal, Margin = new Avalonia.Thickness(6, 4, 6, 2) };
        _tabBar = tabStrip;
        // The combo and the suggestion list both start hidden; the combo still sits inside topHost
        // and the list is docked left further down.
        _kind = new ComboBox { Name = "DocFilterCombo", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch, IsVisible = false };
        _docList = new ListBox { Name = "DocSuggestList", Width = 190, IsVisible = false };

        _sidePanel = new StackPanel { Name = "DocVersionStrip", Spacing = 12, Margin = new Avalonia.Thickness(12), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        _previewScroll = new ScrollViewer { Name = "DocEmptyScroll", HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
        _status = new TextBlock { Name = "DocPageNo", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Width = 44, TextAlignment = Avalonia.Media.TextAlignment.Center };
        _fLbl = new TextBox { Name = "DocPageInput", Watermark = "Pág.", Width = 110 };
        _hint = new TextBlock { Name = "DocPageCount", Classes = { Tkn.W.Muted }, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Avalonia.Thickness(4, 0) };
        _insExp = new Expander { Name = "DocScopecheck", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch, IsExpanded = true };
        _fieldsHost = new StackPanel { Name = "DocCheckList", Spacing = 0 };
        _profileCard = new Border { Name = "DocReport", Padding = new Avalonia.Thickness(8, 6), BorderThickness = new Avalonia.Thickness(0, 1, 0, 0), IsVisible = false };
        _profileText = new TextBlock { Name = "DocRecheckTitle", TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontWeight = Avalonia.Media.FontWeight.SemiBold };
        _licenseText = new TextBlock { Name = "DocRecheckBody", TextWrapping = Avalonia.Media.TextWrapping.Wrap, Classes = { Tkn.W.Muted } };
        _exportCard = new Border { Name = "DocTakenBanner", Padding = new Avalonia.Thickness(6, 4), CornerRadius = new Avalonia.CornerRadius(3), BorderThickness = new Avalonia.Thickness(1), IsVisible = false };
        _exportText = new TextBlock { Name = "DocCitedPreview", TextWrapping = Avalonia.Media.TextWrapping.Wrap, IsVisible = false, Margin = new Avalonia.Thickness(0, 4, 0, 0) };
        _versionCard = new Border { Name = "DocConstitutionBanner", Padding = new Avalonia.Thickness(6, 4), CornerRadius = new Avalonia.CornerRadius(3), BorderThickness = new Avalonia.Thickness(1), IsVisible = false };
        _versionText = new TextBlock { Name = "DocConstitutionBannerText", TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        _fDef = new TextBox { Name = "DocInstructions", AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MinHeight = 70, MaxHeight = 220 };
        _insList = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 4 };
        _approveButton = new Button { Name = "DocApprove", Content = "Levar à versão →" };
        _rejectButton = new Button { Name = "DocReject", Content = "Rejeitar" };
        _versionList = new StackPanel { Name = "DocLineRow", Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 4, IsVisible = false };
        _tplExp = new Expander
        {
            Name = "DocDrawings",
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            IsExpanded = false,
            IsVisible = false
        };
        _fList = new ListBox { Name = "DocDrawingsList", MaxHeight = 150 };

        // Offers four paper sizes, and SelectedIndex 0 makes A4 the initial choice.
        var formatCombo = new ComboBox { Name = "DocFormatCombo", ItemsSource = new[] { "A4", "A3", "A2", "A1" }, SelectedIndex = 0, Width = 120 };
        _fType = formatCombo;
        var titleCheck = new CheckBox { Name = "DocTitleBlock", Content = "Carimbo do GarmeVex", IsChecked = true };
        _titleCheck = titleCheck;
        var objectCombo = new ComboBox { Name = "DocObject", MinWidth = 170 };
        _fAlign = objectCombo;
        var reurbCombo = new ComboBox { Name = "DocReurbCombo", MinWidth = 170 };
        _tpl = reurbCombo;
        _rEditList = new StackPanel { Name = "DocReurbActive", Spacing = 2 };
        _rEditCard = new Border { Name = "DocPanelStatus", Padding = new Avalonia.Thickness(6, 4), CornerRadius = new Avalonia.CornerRadius(3), BorderThickness = new Avalonia.Thickness(1), IsVisible = false };
        // Starts as an empty array rather than null, so code that enumerates the change items
        // before any load sees zero items.
        _rEditItems = Array.Empty<DocChange>();
        _rEditTitle = new TextBlock { Name = "DocSidebarTabs", Classes = { Tkn.W.Muted }, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Avalonia.Thickness(6, 0) };
        _drawingsSif = new CheckBox { Name = "DocDrawingsSif", Content = "Desenho estrutural (SIF)" };
        _drawingsMarkers = new CheckBox { Name = "DocDrawingsMarkers", Content = "Marcadores IBRAVI no meio-fio (F4.1)" };
        _drawingsHyd = new CheckBox { Name = "DocDrawingsHyd", Content = "Esquemas hidráulicos (cavalete / cisterna)" };
        // Allows values from 0 to 9000 in steps of 0.5, but FormatString "0" shows them without
        // decimals.
        _fImgW = new NumericUpDown
        {
            Name = "DocDrawingsMnpRepres",
            Minimum = 0, Maximum = 9000, Increment = 0.5m, FormatString = "0",
            Width = 120
        };
        _fMulti = new TextBox { Name = "DocDrawingsImageRoot", Watermark = "Pasta de imagens (opcional)", Width = 120 };
        _drawingsPrintVisible = new CheckBox { Name = "DocDrawingsPrintVisible", Content = "Usar exatamente o que está marcado na tela (sem removor essencial)" };
        _drawingsPrintAssistant = new CheckBox { Name = "DocDrawingsPrintAssistant", Content = "Sugerir sozinho carimbo/página da impressão" };
        _fieldEditor = new StackPanel { Name = "DocLastLine", Spacing = 2 };
        _fMultiLbl = new TextBlock { Name = "DocLastLine", TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        _fKind = new TextBlock { Name = "DocLastLineWhen", TextWrapping = Avalonia.Media.TextWrapping.Wrap, Classes = { Tkn.W.Muted } };
        // A 400 ms tick, so that repeated edits within that window can be collapsed into a single
        // OnLiveTimerTick instead of running one per change.
        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        // This 1600 ms timer drives OnRebuildTimerTick, four times the 400 ms live interval. Both
        // are only wired below and are not started in this constructor.
        _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1600) };

        // The field values and the set of changed field names both start empty.
        _fields = new Dictionary<string, string>();
        _dirtyFields = new HashSet<string>();
        _curKind = (DocKind)1;
        // The preview starts in fit-to-width mode; ApplyZoom(1d) at the end sets the initial
        // scale.
        _zoomFit = ZoomFit.Width;

        // This loading card is centred over the preview and stays hidden until other code shows
        // it; its content and brushes are set further down.
        _codeBadge = new Border
        {
            Name = "DocLoadingCard",
            Padding = new Avalonia.Thickness(16, 12),
            CornerRadius = new Avalonia.CornerRadius(6),
            BorderThickness = new Avalonia.Thickness(1),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            MinWidth = 300,
            IsVisible = false
        };
        _codeBadgeText = new TextBlock { Name = "DocLoadingHeadline", TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        _progress = new ProgressBar
        {
            Name = "DocLoadingProgress",
            Minimum = 0, Height = 6, Margin = new Avalonia.Thickness(0, 8, 0, 0)
        };
        // IsHitTestVisible false lets clicks and scrolling pass through the pill to the preview
        // beneath it in the same Grid cell.
        _overlay = new Border
        {
            Padding = new Avalonia.Thickness(6, 2),
            CornerRadius = new Avalonia.CornerRadius(3),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
            Margin = new Avalonia.Thickness(0, 4, 22, 0),
            IsHitTestVisible = false
        };

        _pagesDock = new DockPanel { Name = "DocDirectBar", Margin = new Avalonia.Thickness(6, 2), ClipToBounds = true };
        _pagesHost = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        _toolbar = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        _directBrand = ToolButton(" ...", Tkn.W.Label, "DocDirectBrand");
        _footer = new StackPanel { Name = "DocCnaeEditor", Spacing = 2 };
        // Starts empty and is filled with ten button/index pairs after the toolbar buttons exist.
        _directPicks = new List<(Button Button, int Index)>();
        // Ordinal comparison makes cache keys case-sensitive, so keys that differ only in case are
        // kept as separate entries.
        _pageCache = new Dictionary<string, IReadOnlyList<DocPage>>(StringComparer.Ordinal);
        _brand = DocBrand.Factory;

        _pageViews = new List<(DocPageView Page, Border Host)>();
        // This 140 ms timer is hooked to OnResizeTimerTick next to the preview's SizeChanged
        // handler, so a run of size changes can be handled on a later tick.
        _renderTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(140) };
        // Starts at -1, which lies outside any valid list index.
        _pageIx = -1;
        _curTemplate = string.Empty;

        _facts = new ComboBox { Name = "DocConsentCombo", MinWidth = 180 };
        _lotPick = new ComboBox { Name = "DocPlanFormatCombo", MinWidth = 120 };
        _versionPick = new ComboBox { Name = "DocSituationCombo", MinWidth = 150 };
        _engineeringOptionCheck = new CheckBox { Name = "DocEngineeringOption", Content = "Mapa de situação" };
        _approveStepButton = new Button { Name = "DocApproveStep", Content = "Aprovar", Classes = { Tkn.W.Primary } };
        _rejectStepButton = new Button { Name = "DocRejectStep", Content = "Rejeitar", IsVisible = false, Margin = new Avalonia.Thickness(0, 0, 4, 0) };
        _basePlanButton = new Button { Name = "DocBasePlan", Content = "Planta-base", IsVisible = false };
        _openPdfButton = ToolButton("Abrir PDF", "Abrir o PDF da versão", "DocOpenPdf");
        _previewButton = ToolButton("Prévia", "Prévia da versão", "DocPreview");
        // The document set, page list and version list start as empty values, so reads that happen
        // before the first load see empty collections rather than null.
        _docSet = DocSet.Empty;
        _activePages = Array.Empty<DocPage>();
        _versions = Array.Empty<DocVersion>();

        _doc = document;
        Name = "DocumentsPanel";

        // Ticks are wired here, and starting or stopping the timers is left to other members.
        _refreshTimer.Tick += OnLiveTimerTick;
        _saveTimer.Tick += OnRebuildTimerTick;
        // The panel enters its empty state before any child is docked.
        SetEmpty(true);

        // In a DockPanel, earlier children claim their edge first, so the tab strip is the topmost
        // band.
        SetDock(_tabBar, Dock.Top);
        Children.Add(_tabBar);

        ToolTip.SetTip(_facts, "Consentimento urbano");
        ToolTip.SetTip(_engineeringOptionCheck, "Incluir o mapa de situação");
        ToolTip.SetTip(_lotPick, "Formato da planta");

        // The engineering header starts hidden; it groups the plan format, situation map and
        // consent combos with the option checkbox.
        var headerPanel = new StackPanel
        {
            Name = "DocEngineeringHeader",
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 12,
            Margin = new Avalonia.Thickness(8, 0, 8, 4),
            IsVisible = false
        };
        headerPanel.Children.Add(_lotPick);
        headerPanel.Children.Add(_versionPick);
        headerPanel.Children.Add(_facts);
        headerPanel.Children.Add(_engineeringOptionCheck);
        _personalList = headerPanel;
        // Docked top after the tab strip, so it sits directly below it.
        SetDock(_personalList, Dock.Top);
        Children.Add(_personalList);

        var previousPage = ToolButton("◀", "Página anterior", "DocPrevPage");
        previousPage.Click += OnZoomOutClick;
        var nextPage = ToolButton("▶", "Próxima página", "DocNextPage");
        nextPage.Click += OnZoomInClick;
        var direct = ToolButton("Direto", "Versão direta", "DocDirect");
        direct.Click += OnFitWidthClick;
        var review = ToolButton("Revisar", "Revisar a versão", "DocReview");
        review.Click += OnFitPageClick;
        _renderTimer.Tick += OnResizeTimerTick;
        _previewScroll.SizeChanged += OnPreviewSizeChanged;
        var answer = ToolButton("Resposta", "Resposta à revisão", "DocAnswer");
        // Lambdas discard sender and args and call a parameterless method on each click.
        answer.Click += (_, _) => OnExportChanges();
        var export = ToolButton("Exportar versão...", "Exportar a versão", "DocExport");
        // Export has no Click handler; its options open in a flyout whose content
        // BuildOptionsPanel builds once here.
        export.Flyout = new Avalonia.Controls.Flyout { Content = BuildOptionsPanel() };
        var regenerate = ToolButton("Regenerar", "Gerar novamente", "DocRegenerate");
        regenerate.Click += (_, _) => RefreshNow();
        var setBase = ToolButton("Definir base", "Definir a base do documento", "DocSetBase");
        setBase.Click += (_, _) => OnEditModelsAndRefresh();
        ToolTip.SetTip(_approveStepButton, "Aprovar o passo");

        // Each combo lists the Label of every entry in its option list, and ToList materialises
        // the labels once, at construction.
        _facts.ItemsSource = UrbanConsent.All.Select(option => option.Label).ToList();
        _facts.SelectionChanged += (_, _) => OnUrbanOptionsChanged();
        _lotPick.ItemsSource = PlanFormats.All.Select(option => option.Label).ToList();
        _lotPick.SelectionChanged += (_, _) => OnPlanFormatChanged();
        _versionPick.ItemsSource = UrbanSituationMap.All.Select(option => option.Label).ToList();
        // Unlike its neighbours, this combo is hooked by method group, so the handler receives the
        // sender and the event args.
        _versionPick.SelectionChanged += OnSituationMapChanged;
        ToolTip.SetTip(_versionPick, "Mapa de situação");
        _engineeringOptionCheck.IsCheckedChanged += (_, _) => OnUrbanOptionsChanged();
        _approveStepButton.Click += (_, _) => OnGenerateFiles();
        ToolTip.SetTip(_basePlanButton, "Abrir a planta-base");
        _basePlanButton.Click += OnTogglePersonalClick;
        // The PDF button starts hidden even though it is added to the toolbar below.
        _openPdfButton.IsVisible = false;
        _openPdfButton.Click += OnInsertAreaTableClick;
        // OnFilterTextChanged runs on every keystroke in the page input box.
        _fLbl.TextChanged += OnFilterTextChanged;
        var proposal = ToolButton("Proposto", "Versão proposta", "DocProposal");
        proposal.Flyout = BuildProposalFlyout();
        ToolTip.SetTip(_previewButton, "Prévia da versão");
        _previewButton.Click += (_, _) => OnSaveDwgCurrent();

        // The array order is the left-to-right order of the toolbar, and each Gap() call adds a
        // spacer between groups.
        foreach (var control in new Control[] { previousPage, _status, nextPage, direct, review, Gap(), _fLbl, _hint, Gap(), proposal, answer, export, regenerate, setBase, _basePlanButton, _openPdfButton, _previewButton })
        {
            _pagesHost.Children.Add(control);
        }
        // Pairs each toolbar button with a fixed index from 1 to 10. _status, _fLbl,
        // _hint and the paging arrows are left out, so they never appear in this list.
        // Keep these numbers unique when adding buttons.
        _directPicks.AddRange([(setBase, 1), (regenerate, 2), (review, 3), (answer, 4), (direct, 5), (proposal, 6), (_basePlanButton, 7), (_openPdfButton, 8), (_previewButton, 9), (export, 10)]);

        // The brand button opens _footer in a flyout anchored to its bottom right edge; the button
        // itself starts hidden.
        _directBrand.Flyout = new Avalonia.Controls.Flyout { Content = _footer, Placement = PlacementMode.BottomEdgeAlignedRight };
        _directBrand.IsVisible = false;
        _toolbar.Children.Add(_directBrand);
        // The reject button is added before the approve button, so the step buttons appear in that
        // order at the right end.
        _rejectStepButton.Click += (_, _) => OnGenerateCurrent();
        _toolbar.Children.Add(_rejectStepButton);
        _toolbar.Children.Add(_approveStepButton);
        // The pill is added to _pagesDock before _pagesHost. Docked right and laid out first,
        // it keeps its width while the toolbar, as the last child, takes whatever is left and is
        // clipped when space runs short.
        SetDock(_toolbar, Dock.Right);
        _pagesDock.Children.Add(_toolbar);
        _pagesDock.Children.Add(_pagesHost);
        // Resizing the paging bar calls OnToolbarSizeChanged, which works with the clipping set up
        // by this dock arrangement.
        _pagesDock.SizeChanged += OnToolbarSizeChanged;

        // The line row is a label followed by two buttons: one takes the line into the version and
        // one keeps the base line.
        var lineAccept = ToolButton("Versão", "Levar a linha à versão", "DocLineAccept");
        lineAccept.Click += OnApplyAllSuggestionsClick;
        var lineReject = ToolButton("Base", "Manter a linha da base", "DocLineReject");
        lineReject.Click += OnDiscardAllSuggestionsClick;
        // The label at index 0 gets no text here; RefreshLineRow runs once the row's three
        // children exist.
        _versionList.Children.Add(new TextBlock { Name = "DocLineLabel", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
        _versionList.Children.Add(lineAccept);
        _versionList.Children.Add(lineReject);
        RefreshLineRow();

        // Stacks, top to bottom, the paging bar, the line row, the drawings expander and the kind
        // combo, and is docked top as the third top band.
        var topHost = new StackPanel { Spacing = 2 };
        topHost.Children.Add(_pagesDock);
        topHost.Children.Add(_versionList);
        topHost.Children.Add(_tplExp);
        topHost.Children.Add(_kind);
        _versionList.Margin = new Avalonia.Thickness(6, 0);
        _kind.Margin = new Avalonia.Thickness(6, 0, 6, 2);
        SetDock(topHost, Dock.Top);
        Children.Add(topHost);

        // The expander content is a scroll viewer capped at 110 px, so a long list of entries
        // scrolls instead of growing the bottom band.
        _insExp.Content = new ScrollViewer { MaxHeight = 110, Content = _fieldsHost };
        _insExp.Margin = new Avalonia.Thickness(6, 2);
        SetDock(_insExp, Dock.Bottom);
        Children.Add(_insExp);
        // Refreshed only after _fieldsHost is placed inside the expander's scroll viewer, which
        // caps it at 110 px.
        RefreshWarnings();
        // The change board and the paragraph tools are built once here; nothing else builds them.
        BuildChangeBoard();
        BuildPageTools();

        // Bottom-docked children stack inward, so the report card sits just above the scope-check
        // expander.
        SetDock(_profileCard, Dock.Bottom);
        Children.Add(_profileCard);

        _kind.SelectionChanged += OnLotSelectionChanged;
        _docList.SelectionChanged += OnSketchSelectionChanged;
        // Docked left after all top and bottom bands, so the list fills only the height left
        // between them.
        SetDock(_docList, Dock.Left);
        Children.Add(_docList);

        _previewScroll.Content = _sidePanel;
        // Binding to a resource observable makes the preview background follow changes to the
        // theme resource.
        _previewScroll.Bind(BackgroundProperty, _previewScroll.GetResourceObservable(Tokn.Bg));

        var loadingStack = new StackPanel();
        loadingStack.Children.Add(_codeBadgeText);
        loadingStack.Children.Add(_progress);
        _codeBadge.Child = loadingStack;
        // The loading card takes its background and border brushes from theme resources in the
        // same way.
        _codeBadge.Bind(Border.BackgroundProperty, _codeBadge.GetResourceObservable(Tokn.BgSecondary));
        _codeBadge.Bind(Border.BorderBrushProperty, _codeBadge.GetResourceObservable(Tokn.Border));

        // The elapsed-time pill reuses _rEditTitle as its text. Its margin is cleared so the
        // pill's own padding sets the spacing, and its property changes drive the pill's
        // visibility.
        _overlay.Child = _rEditTitle;
        _overlay.Bind(Border.BackgroundProperty, _overlay.GetResourceObservable(Tokn.BgSecondary));
        _rEditTitle.Margin = default;
        _rEditTitle.PropertyChanged += OnNoticePropertyChanged;
        _overlay.IsVisible = false;

        // Added last with no dock, this Grid fills the remaining space as the DockPanel's last
        // child. Its three children share one cell, with later ones drawn on top: the pill over
        // the preview and the loading card over both.
        var contentHost = new Grid();
        contentHost.Children.Add(_previewScroll);
        contentHost.Children.Add(_overlay);
        contentHost.Children.Add(_codeBadge);
        Children.Add(contentHost);

        // Handling AttachedToVisualTree leaves work that needs the live visual tree until the
        // panel is shown.
        AttachedToVisualTree += OnAttachedToTree;
        // The footer is refreshed and the zoom is set to 1 only after all the controls they may
        // touch exist and are placed.
        RefreshFooter();
        ApplyZoom(1d);
    }
}
