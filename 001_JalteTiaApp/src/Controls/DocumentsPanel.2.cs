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
    /// Builds every child control up front, then docks them. Order matters because a DockPanel lays
    /// out children in the order they are added, and the last one fills the remaining space. The
    /// document is passed as a Func so each use reads the current document, not one captured at
    /// construction.
    /// </summary>
    public DocumentsPanel(Func<Document> document)
    {
        _kindToggles = new Dictionary<DocKind, ToggleButton>();

        var tabStrip = new WrapPanel { Name = "DocTabStrip", Orientation = Avalonia.Layout.Orientation.Horizontal, Margin = new Avalonia.Thickness(6, 4, 6, 2) };
        _tabStrip = tabStrip;
        _filterCombo = new ComboBox { Name = "DocFilterCombo", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch, IsVisible = false };
        _suggestList = new ListBox { Name = "DocSuggestList", Width = 190, IsVisible = false };

        _versionStrip = new StackPanel { Name = "DocVersionStrip", Spacing = 12, Margin = new Avalonia.Thickness(12), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        _emptyScroll = new ScrollViewer { Name = "DocEmptyScroll", HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
        _pageIndicator = new TextBlock { Name = "DocPageNo", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Width = 44, TextAlignment = Avalonia.Media.TextAlignment.Center };
        _pageInput = new TextBox { Name = "DocPageInput", Watermark = "Pág.", Width = 110 };
        _pageCountLabel = new TextBlock { Name = "DocPageCount", Classes = { Tkn.W.Muted }, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Avalonia.Thickness(4, 0) };
        _scopecheckPanel = new Expander { Name = "DocScopecheck", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch, IsExpanded = true };
        _checkList = new StackPanel { Name = "DocCheckList", Spacing = 0 };
        _engineeringReport = new Border { Name = "DocReport", Padding = new Avalonia.Thickness(8, 6), BorderThickness = new Avalonia.Thickness(0, 1, 0, 0), IsVisible = false };
        _recheckTitle = new TextBlock { Name = "DocRecheckTitle", TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontWeight = Avalonia.Media.FontWeight.SemiBold };
        _recheckDetail = new TextBlock { Name = "DocRecheckBody", TextWrapping = Avalonia.Media.TextWrapping.Wrap, Classes = { Tkn.W.Muted } };
        _takenBanner = new Border { Name = "DocTakenBanner", Padding = new Avalonia.Thickness(6, 4), CornerRadius = new Avalonia.CornerRadius(3), BorderThickness = new Avalonia.Thickness(1), IsVisible = false };
        _citedPreview = new TextBlock { Name = "DocCitedPreview", TextWrapping = Avalonia.Media.TextWrapping.Wrap, IsVisible = false, Margin = new Avalonia.Thickness(0, 4, 0, 0) };
        _constitutionBanner = new Border { Name = "DocConstitutionBanner", Padding = new Avalonia.Thickness(6, 4), CornerRadius = new Avalonia.CornerRadius(3), BorderThickness = new Avalonia.Thickness(1), IsVisible = false };
        _constitutionBannerText = new TextBlock { Name = "DocConstitutionBannerText", TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        _instructionBox = new TextBox { Name = "DocInstructions", AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MinHeight = 70, MaxHeight = 220 };
        _factsStrip = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 4 };
        _approveButton = new Button { Name = "DocApprove", Content = "Levar à versão →" };
        _rejectButton = new Button { Name = "DocReject", Content = "Rejeitar" };
        _lineRow = new StackPanel { Name = "DocLineRow", Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 4, IsVisible = false };
        _drawingsList = new Expander
        {
            Name = "DocDrawings",
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            IsExpanded = false,
            IsVisible = false
        };
        _drawingsPanel = new ListBox { Name = "DocDrawingsList", MaxHeight = 150 };

        // The first entry is selected so that a format is always set before the user picks one.
        var formatCombo = new ComboBox { Name = "DocFormatCombo", ItemsSource = new[] { "A4", "A3", "A2", "A1" }, SelectedIndex = 0, Width = 120 };
        _formatCombo = formatCombo;
        var titleCheck = new CheckBox { Name = "DocTitleBlock", Content = "Carimbo do GarmeVex", IsChecked = true };
        _titleCheck = titleCheck;
        var objectCombo = new ComboBox { Name = "DocObject", MinWidth = 170 };
        _objectCombo = objectCombo;
        var reurbCombo = new ComboBox { Name = "DocReurbCombo", MinWidth = 170 };
        _reurbCombo = reurbCombo;
        _reurbActiveLabel = new StackPanel { Name = "DocReurbActive", Spacing = 2 };
        _panelStatus = new Border { Name = "DocPanelStatus", Padding = new Avalonia.Thickness(6, 4), CornerRadius = new Avalonia.CornerRadius(3), BorderThickness = new Avalonia.Thickness(1), IsVisible = false };
        _changes = Array.Empty<DocChange>();
        _sidebarTabs = new TextBlock { Name = "DocSidebarTabs", Classes = { Tkn.W.Muted }, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Avalonia.Thickness(6, 0) };
        _drawingsSif = new CheckBox { Name = "DocDrawingsSif", Content = "Desenho estrutural (SIF)" };
        _drawingsMarkers = new CheckBox { Name = "DocDrawingsMarkers", Content = "Marcadores IBRAVI no meio-fio (F4.1)" };
        _drawingsHyd = new CheckBox { Name = "DocDrawingsHyd", Content = "Esquemas hidráulicos (cavalete / cisterna)" };
        _drawingsMnpRepres = new NumericUpDown
        {
            Name = "DocDrawingsMnpRepres",
            Minimum = 0, Maximum = 9000, Increment = 0.5m, FormatString = "0",
            Width = 120
        };
        _drawingsImageRoot = new TextBox { Name = "DocDrawingsImageRoot", Watermark = "Pasta de imagens (opcional)", Width = 120 };
        _drawingsPrintVisible = new CheckBox { Name = "DocDrawingsPrintVisible", Content = "Usar exatamente o que está marcado na tela (sem removor essencial)" };
        _drawingsPrintAssistant = new CheckBox { Name = "DocDrawingsPrintAssistant", Content = "Sugerir sozinho carimbo/página da impressão" };
        _engineeringLine = new StackPanel { Name = "DocLastLine", Spacing = 2 };
        _lastLine = new TextBlock { Name = "DocLastLine", TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        _lastLineWhen = new TextBlock { Name = "DocLastLineWhen", TextWrapping = Avalonia.Media.TextWrapping.Wrap, Classes = { Tkn.W.Muted } };
        // A 400 ms tick, so that repeated edits within that window can be collapsed into a single
        // OnGenerateTick instead of running one per change.
        _generateTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        // This interval is four times the generate delay (1600 ms against 400 ms), so the
        // automatic render only follows a longer pause.
        _autoRenderTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1600) };

        _genealogy = new Dictionary<string, string>();
        _renderedKeys = new HashSet<string>();
        _temporada = 1;
        // Zoom starts in fit-to-width mode. ApplyZoom(1d) at the end of the constructor applies
        // the initial factor once the content exists.
        _token = ZoomFit.Width;

        _loadingCard = new Border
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
        _loadingHeadline = new TextBlock { Name = "DocLoadingHeadline", TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        _loadingProgress = new ProgressBar
        {
            Name = "DocLoadingProgress",
            Minimum = 0, Height = 6, Margin = new Avalonia.Thickness(0, 8, 0, 0)
        };
        _loadingElapsedPill = new Border
        {
            Padding = new Avalonia.Thickness(6, 2),
            CornerRadius = new Avalonia.CornerRadius(3),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
            Margin = new Avalonia.Thickness(0, 4, 22, 0),
            IsHitTestVisible = false
        };

        _directBar = new DockPanel { Name = "DocDirectBar", Margin = new Avalonia.Thickness(6, 2), ClipToBounds = true };
        _directAuthor = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        _cnaePill = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        _directBrand = ToolButton(" ...", Tkn.W.Label, "DocDirectBrand");
        _cnaeEditor = new StackPanel { Name = "DocCnaeEditor", Spacing = 2 };
        _directPicks = new List<(Button Button, int Index)>();
        // Ordinal comparison, so version keys match exactly, with no culture or case folding.
        _pagesByVersion = new Dictionary<string, IReadOnlyList<DocPage>>(StringComparer.Ordinal);
        _brand = DocBrand.Factory;

        _pagePanels = new List<(DocPageView Page, Border Host)>();
        // A short 140 ms tick for the accordion, so expanding and collapsing pages feels immediate
        // but can still be throttled.
        _accordionTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(140) };
        // -1 means no tab is active yet. An empty id means no item is selected.
        _activeTabIndex = -1;
        _activeId = string.Empty;

        _consentCombo = new ComboBox { Name = "DocConsentCombo", MinWidth = 180 };
        _planFormatCombo = new ComboBox { Name = "DocPlanFormatCombo", MinWidth = 120 };
        _situationMapCombo = new ComboBox { Name = "DocSituationCombo", MinWidth = 150 };
        _engineeringOptionCheck = new CheckBox { Name = "DocEngineeringOption", Content = "Mapa de situação" };
        _approveStepButton = new Button { Name = "DocApproveStep", Content = "Aprovar", Classes = { Tkn.W.Primary } };
        _rejectStepButton = new Button { Name = "DocRejectStep", Content = "Rejeitar", IsVisible = false, Margin = new Avalonia.Thickness(0, 0, 4, 0) };
        _basePlanButton = new Button { Name = "DocBasePlan", Content = "Planta-base", IsVisible = false };
        _openPdfButton = ToolButton("Abrir PDF", "Abrir o PDF da versão", "DocOpenPdf");
        _previewButton = ToolButton("Prévia", "Prévia da versão", "DocPreview");
        _docSet = DocSet.Empty;
        _pages = Array.Empty<DocPage>();
        _versions = Array.Empty<DocVersion>();

        _document = document;
        Name = "DocumentsPanel";

        // Timer handlers are attached here, but neither timer is started in the constructor.
        _generateTimer.Tick += OnGenerateTick;
        _autoRenderTimer.Tick += OnAutoRenderTick;
        // Sets the empty state before any child is added, so the panel never shows partly built
        // content.
        SetEmpty(true);

        // The tab strip is the first Dock.Top child, so it stays above the engineering header and
        // the toolbar host that are docked after it.
        SetDock(_tabStrip, Dock.Top);
        Children.Add(_tabStrip);

        ToolTip.SetTip(_consentCombo, "Consentimento urbano");
        ToolTip.SetTip(_engineeringOptionCheck, "Incluir o mapa de situação");
        ToolTip.SetTip(_planFormatCombo, "Formato da planta");

        // The header starts hidden, so its combos take no space until the engineering mode reveals
        // them.
        var headerPanel = new StackPanel
        {
            Name = "DocEngineeringHeader",
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 12,
            Margin = new Avalonia.Thickness(8, 0, 8, 4),
            IsVisible = false
        };
        headerPanel.Children.Add(_planFormatCombo);
        headerPanel.Children.Add(_situationMapCombo);
        headerPanel.Children.Add(_consentCombo);
        headerPanel.Children.Add(_engineeringOptionCheck);
        _engineeringHeader = headerPanel;
        SetDock(_engineeringHeader, Dock.Top);
        Children.Add(_engineeringHeader);

        var previousPage = ToolButton("◀", "Página anterior", "DocPrevPage");
        previousPage.Click += OnPreviousPageClick;
        var nextPage = ToolButton("▶", "Próxima página", "DocNextPage");
        nextPage.Click += OnNextPageClick;
        var direct = ToolButton("Direto", "Versão direta", "DocDirect");
        direct.Click += OnDirectClick;
        var review = ToolButton("Revisar", "Revisar a versão", "DocReview");
        review.Click += OnReviewClick;
        _accordionTimer.Tick += OnAccordionTick;
        _emptyScroll.SizeChanged += OnEmptyScrollSizeChanged;
        var answer = ToolButton("Resposta", "Resposta à revisão", "DocAnswer");
        answer.Click += OnAnswerClick;
        var export = ToolButton("Exportar versão...", "Exportar a versão", "DocExport");
        export.Flyout = new Avalonia.Controls.Flyout { Content = BuildExportFlyoutContent() };
        var regenerate = ToolButton("Regenerar", "Gerar novamente", "DocRegenerate");
        regenerate.Click += OnRegenerateClick;
        var setBase = ToolButton("Definir base", "Definir a base do documento", "DocSetBase");
        setBase.Click += OnSetBaseClick;
        ToolTip.SetTip(_approveStepButton, "Aprovar o passo");

        // Each combo lists only labels. A selection index therefore maps back to the same position
        // in the matching All list, so the order of these lists must not change.
        _consentCombo.ItemsSource = UrbanConsent.All.Select(option => option.Label).ToList();
        _consentCombo.SelectionChanged += OnConsentSelectionChanged;
        _planFormatCombo.ItemsSource = PlanFormats.All.Select(option => option.Label).ToList();
        _planFormatCombo.SelectionChanged += OnPlanFormatSelectionChanged;
        _situationMapCombo.ItemsSource = UrbanSituationMap.All.Select(option => option.Label).ToList();
        _situationMapCombo.SelectionChanged += OnSituationMapSelectionChanged;
        ToolTip.SetTip(_situationMapCombo, "Mapa de situação");
        _engineeringOptionCheck.IsCheckedChanged += OnEngineeringOptionChanged;
        _approveStepButton.Click += OnApproveStepClick;
        ToolTip.SetTip(_basePlanButton, "Abrir a planta-base");
        _basePlanButton.Click += OnBasePlanClick;
        _openPdfButton.IsVisible = false;
        _openPdfButton.Click += OnOpenPdfClick;
        _pageInput.TextChanged += OnPageInputTextChanged;
        var proposal = ToolButton("Proposto", "Versão proposta", "DocProposal");
        proposal.Flyout = BuildProposalFlyout();
        ToolTip.SetTip(_previewButton, "Prévia da versão");
        _previewButton.Click += OnPreviewClick;

        // Separators split the toolbar into paging, page jump and version actions. This order is
        // also the visual order from left to right.
        foreach (var control in new Control[] { previousPage, _pageIndicator, nextPage, direct, review, Separator(), _pageInput, _pageCountLabel, Separator(), proposal, answer, export, regenerate, setBase, _basePlanButton, _openPdfButton, _previewButton })
        {
            _directAuthor.Children.Add(control);
        }
        // Pairs each toolbar button with a fixed index from 1 to 10. _pageIndicator, _pageInput,
        // _pageCountLabel and the paging arrows are left out, so they never appear in this list.
        // Keep these numbers unique when adding buttons.
        _directPicks.AddRange([(setBase, 1), (regenerate, 2), (review, 3), (answer, 4), (direct, 5), (proposal, 6), (_basePlanButton, 7), (_openPdfButton, 8), (_previewButton, 9), (export, 10)]);

        // The brand button opens the CNAE editor in a flyout aligned to its bottom right, which
        // keeps the flyout inside the right-docked pill.
        _directBrand.Flyout = new Avalonia.Controls.Flyout { Content = _cnaeEditor, Placement = PlacementMode.BottomEdgeAlignedRight };
        _directBrand.IsVisible = false;
        _cnaePill.Children.Add(_directBrand);
        _rejectStepButton.Click += OnRejectStepClick;
        _cnaePill.Children.Add(_rejectStepButton);
        _cnaePill.Children.Add(_approveStepButton);
        // The pill is added to _directBar before _directAuthor. Docked right and laid out first,
        // it keeps its width while the toolbar, as the last child, takes whatever is left and is
        // clipped when space runs short.
        SetDock(_cnaePill, Dock.Right);
        _directBar.Children.Add(_cnaePill);
        _directBar.Children.Add(_directAuthor);
        // Reacts to width changes of the bar, which is where the toolbar's overflow is handled.
        _directBar.SizeChanged += OnDirectBarSizeChanged;

        var lineAccept = ToolButton("Versão", "Levar a linha à versão", "DocLineAccept");
        lineAccept.Click += OnLineAcceptClick;
        var lineReject = ToolButton("Base", "Manter a linha da base", "DocLineReject");
        lineReject.Click += OnLineRejectClick;
        _lineRow.Children.Add(new TextBlock { Name = "DocLineLabel", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
        _lineRow.Children.Add(lineAccept);
        _lineRow.Children.Add(lineReject);
        // Runs after the row's label and buttons exist, so the refresh has controls to update.
        RefreshLineRow();

        // One stacked host docked at the top, so the toolbar, line row, drawings and filter always
        // stay in this order.
        var topHost = new StackPanel { Spacing = 2 };
        topHost.Children.Add(_directBar);
        topHost.Children.Add(_lineRow);
        topHost.Children.Add(_drawingsList);
        topHost.Children.Add(_filterCombo);
        _lineRow.Margin = new Avalonia.Thickness(6, 0);
        _filterCombo.Margin = new Avalonia.Thickness(6, 0, 6, 2);
        SetDock(topHost, Dock.Top);
        Children.Add(topHost);

        _scopecheckPanel.Content = new ScrollViewer { MaxHeight = 110, Content = _checkList };
        _scopecheckPanel.Margin = new Avalonia.Thickness(6, 2);
        // Docked to the bottom before the report, so the checklist sits nearest the edge and the
        // report sits above it.
        SetDock(_scopecheckPanel, Dock.Bottom);
        Children.Add(_scopecheckPanel);
        // Refreshed only after _checkList is placed inside the expander's scroll viewer, which
        // caps it at 110 px.
        RefreshScopecheck();

        SetDock(_engineeringReport, Dock.Bottom);
        Children.Add(_engineeringReport);

        _filterCombo.SelectionChanged += OnFilterSelectionChanged;
        _suggestList.SelectionChanged += OnSuggestionSelectionChanged;
        // The suggestion list is docked left but starts hidden, so it takes no width until it is
        // shown.
        SetDock(_suggestList, Dock.Left);
        Children.Add(_suggestList);

        _emptyScroll.Content = _versionStrip;
        // A resource binding, so the background follows theme changes without any code running.
        _emptyScroll.Bind(BackgroundProperty, _emptyScroll.GetResourceObservable(Tokn.Bg));

        var loadingStack = new StackPanel();
        loadingStack.Children.Add(_loadingHeadline);
        loadingStack.Children.Add(_loadingProgress);
        _loadingCard.Child = loadingStack;
        _loadingCard.Bind(Border.BackgroundProperty, _loadingCard.GetResourceObservable(Tokn.BgSecondary));
        _loadingCard.Bind(Border.BorderBrushProperty, _loadingCard.GetResourceObservable(Tokn.Border));

        // The elapsed-time pill reuses _sidebarTabs as its text. Its margin is cleared so the
        // pill's own padding sets the spacing, and its property changes drive the pill's
        // visibility.
        _loadingElapsedPill.Child = _sidebarTabs;
        _loadingElapsedPill.Bind(Border.BackgroundProperty, _loadingElapsedPill.GetResourceObservable(Tokn.BgSecondary));
        _sidebarTabs.Margin = default;
        _sidebarTabs.PropertyChanged += OnElapsedTextPropertyChanged;
        _loadingElapsedPill.IsVisible = false;

        // This grid is the last DockPanel child, so it fills the remaining space. Grid children
        // stack in add order, which puts the loading card above the pill and both above the
        // version strip.
        var contentHost = new Grid();
        contentHost.Children.Add(_emptyScroll);
        contentHost.Children.Add(_loadingElapsedPill);
        contentHost.Children.Add(_loadingCard);
        Children.Add(contentHost);

        // Work that needs the visual tree is deferred to attachment. The toolbar refresh and the
        // initial zoom run last, once every control they touch has been created.
        AttachedToVisualTree += OnAttachedToVisualTree;
        RefreshToolbar();
        ApplyZoom(1d);
    }
}
