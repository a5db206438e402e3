/*
 * An Avalonia dialog that reads point files, picks or detects a reading profile, shows a text
 * preview, a map and an editable row table, and returns a PointImportPlan through Close. Paths go
 * through LoadFiles, which reads whole files or, when the total size is large, only their heads,
 * and then hands the bytes to the byte overload. That overload parses with the current profile
 * through Read and may switch profiles after running the detector on the first file. Read feeds
 * Refresh and Finish, which rebuild the summary, preview, map, warning badges and the suggested
 * types. Sources and the Profiles combo share one index order, and the Loading flag guards the
 * SelectionChanged handler while ShowProfile rebuilds the combo. Build turns the edited rows into
 * survey points and rechecks them before producing the plan.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using JalteTia.App.Controls;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Model;
using JalteTia.Geo.Points;
using JalteTia.Geo.Projections;

namespace JalteTia.App.Dialogs;

/// <summary>Point import: file → format detection → preview and map → checks → import plan.</summary>
public sealed partial class ImportPointsWindow : UmbrellaWindow
{
    /// <summary>
    /// The review list shows at most this many rows, while AllRows keeps every row; the same value
    /// is also the upper bound of the manual symbol scale box.
    /// </summary>
    public const int MaxRows = 500;
    /// <summary>
    /// Ten grid column widths, shared by the header grid and by every row grid, so the header and
    /// the cells line up; they match the ten Headers entries and the ten cells built in Row.
    /// </summary>
    public const string Columns = "28,150,62,120,120,80,58,58,58,170";
    /// <summary>
    /// Map height while the review expander is closed; the same value also sets the width of the
    /// Profiles, method and duplicates combo boxes.
    /// </summary>
    public const double MapHeight = 300;
    /// <summary>
    /// Map height while the review expander is open; it is also the minimum width of each row's
    /// method combo box.
    /// </summary>
    public const double MapHeightAdvanced = 160;
    public const double PreviewHeight = 172;
    public const double SideWidth = 320;
    /// <summary>
    /// When the combined size of the chosen files is above this (3 × 1048576 bytes), every file is
    /// read only up to its head and the import reads the files whole later.
    /// </summary>
    public const long LargeFileBytes = 3145728;
    /// <summary>
    /// Head size for large files, 192 × 1024 bytes, matching the limit in ReadHead.
    /// </summary>
    public const int LargeHeadBytes = 196608;
    public const string AdjustedName = "Formato ajustado";
    private readonly Document Document;
    private readonly PointProfileLibrary Library;
    /// <summary>
    /// Name and raw bytes of each loaded file; the first entry drives detection and the text
    /// preview, while all entries are passed to PointSurvey.Read.
    /// </summary>
    private readonly List<(string Name, byte[] Bytes)> Files = [];
    /// <summary>
    /// The profiles behind the Profiles combo, in the same index order: first the library's
    /// profiles, then detected, adjusted or custom ones that the library does not hold.
    /// </summary>
    private readonly List<PointProfile> Sources = [];
    private readonly TextBlock DropText = new() { Name = DropTextName, Text = DropHintText, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock DetectedText = new() { Name = DetectedTextName, TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.SemiBold };
    private readonly Button AdjustButton = new() { Name = AdjustButtonName, Content = AdjustButtonText, IsVisible = false };
    private readonly PointMapPreview MapPreview = new() { Name = MapPreviewName, Height = MapHeight };
    private readonly TextBlock OverviewText = new() { Name = OverviewTextName, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// The credential that Refresh finds dominant among the row names; Build passes it on only when
    /// CredentialBox is shown and checked.
    /// </summary>
    private string? Credential;
    private readonly CheckBox CredentialBox = new() { Name = CredentialBoxName, IsVisible = false, IsChecked = true };
    private readonly Button BadgeButton = new() { Name = BadgeButtonName, IsVisible = false, Padding = new Thickness(8, 2) };
    private readonly StackPanel BadgeList = new() { Name = BadgeListName, Spacing = 2 };
    /// <summary>
    /// Assigned in the constructor because its content is BadgeList.
    /// </summary>
    private readonly ScrollViewer BadgeScroller;
    private readonly TextBox SourceBox = new() { Name = SourceBoxName, IsReadOnly = true };
    private readonly ComboBox Profiles = new() { Name = ProfilesName, Width = MapHeight };
    private readonly TextBlock ProfileNote = new() { Name = ProfileNoteName, Classes = { "Muted" }, TextWrapping = TextWrapping.Wrap };
    private readonly Button EditButton = new() { Name = EditButtonName, Content = EditProfileText };
    private readonly Button DeleteButton = new() { Name = DeleteButtonName, Content = "Apagar" };
    private readonly CheckBox AutoScaleBox = new() { Name = AutoScaleBoxName, IsChecked = true };
    private readonly NumericUpDown ScaleBox = new() { Name = ScaleBoxName, Minimum = 0.5M, Maximum = MaxRows, Increment = 0.5M, FormatString = "F1", Width = 120 };
    private readonly ComboBox MethodBox = new() { Name = MethodBoxName, Width = MapHeight, ItemsSource = MethodNames };
    private readonly CheckBox ShowElevationBox = new() { Name = ShowElevationBoxName, Content = "Mostrar cota no ponto do levantamento" };
    private readonly CheckBox ZoomBox = new() { Name = ZoomBoxName, Content = ZoomText, IsChecked = true };
    private readonly CheckBox TraverseBox = new() { Name = TraverseBoxName, Content = "Criar traçado (linha)" };
    private readonly CheckBox LinkBox = new() { Name = LinkBoxName, Content = "Ligar pontados em traçado" };
    private readonly CheckBox TableBox = new() { Name = TableBoxName, Content = "Gerar tabela de pontos" };
    private readonly ComboBox DuplicatesBox = new() { Name = DuplicatesBoxName, Width = MapHeight, ItemsSource = new[] { SkipDuplicatesText, ReplaceDuplicatesText, KeepDuplicatesText }, SelectedIndex = 0 };
    private readonly Expander Review = new() { Name = ReviewName, Header = ReviewHeaderText, IsExpanded = false, HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly ListBox RowList = new() { Name = RowListName, Background = Brushes.Transparent, Height = 220 };
    private readonly TextBlock SummaryText = new() { Name = SummaryTextName, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock SuggestionLabel = new() { Name = SuggestionLabelName, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    private readonly Border SuggestionBorder = new() { Name = SuggestionBorderName, Padding = new Thickness(8, 4), CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(1), IsVisible = false };
    private readonly TextBlock Problems = new() { Name = ProblemsName, TextWrapping = TextWrapping.Wrap, Classes = { "Muted" } };
    private readonly Button ImportButton = new() { Name = ImportButtonName, Content = "Importar", MinWidth = 90, IsDefault = true };
    private readonly PointFilePreview FilePreview = new() { Height = PreviewHeight };
    private readonly ComboBox SeparatorBox = new() { Name = SeparatorBoxName, Width = 170, ItemsSource = PointProfileWindow.Separators };
    private readonly NumericUpDown HeaderLinesBox = new() { Name = HeaderLinesBoxName, Minimum = 0, Maximum = 50, Increment = 1, FormatString = HeaderLinesFormat, Width = 80 };
    private readonly ComboBox SystemBox = new() { Name = SystemBoxName, Width = 250, ItemsSource = SystemChoices };
    private readonly TextBox EpsgBox = new() { Name = EpsgBoxName, Width = 90, Watermark = EpsgWatermarkText };
    private readonly NumberField ElevationOffset = new("Cota+", -10000, 10000, 0.1, 3, ElevationUnitText, 110);
    private readonly TextBox LayerBox = new() { Name = LayerBoxName, Width = 250, Watermark = "Camada dos pontos" };
    private readonly AutoCompleteBox GroupBox = new() { Name = GroupBoxName, Width = 250, Watermark = "Opcional; múltiplos: grupo>subgrupo>item", FilterMode = AutoCompleteFilterMode.ContainsOrdinal, MinimumPrefixLength = 0 };
    private readonly CheckBox CompactBox = new() { Name = CompactBoxName, Content = "Simplificar arestas" };
    private readonly Button SaveAsButton = new() { Name = SaveAsButtonName, Content = "Guardar como…", IsEnabled = false };
    private readonly Button SurfaceButton = new() { Name = SurfaceButtonName, Content = SurfaceButtonText, MinWidth = 170, IsEnabled = false, Classes = { AccentClass } };
    /// <summary>
    /// Paths of the last load that read every file; Build passes them on as DeferredFiles when the
    /// files were only read up to their heads.
    /// </summary>
    private readonly List<string> Paths = [];
    /// <summary>
    /// Null when no file is loaded, when the profile has a problem or when reading throws an
    /// ArgumentException; every view update checks it first.
    /// </summary>
    private PointReading? LastReading;
    /// <summary>
    /// One editable row per read point, in reading order; UpdateMap pairs them by index with the
    /// reading's placement positions.
    /// </summary>
    private List<PointImportRow> AllRows = [];
    /// <summary>
    /// True while ShowProfile rebuilds the Profiles combo, so the SelectionChanged handler and
    /// Configure do not react to the selection change that rebuilding causes.
    /// </summary>
    private bool Loading;
    /// <summary>
    /// True when the declared total size exceeded LargeFileBytes, so Files holds only heads and
    /// counts shown are estimates.
    /// </summary>
    private bool Deferred;
    /// <summary>
    /// Total length of the chosen files on disk; it is 0 when any length could not be read, which
    /// also keeps the load from being treated as large.
    /// </summary>
    private long DeclaredBytes;
    /// <summary>
    /// Bytes actually held in Files: the sum of the heads when deferred, otherwise the whole files.
    /// </summary>
    private long DeferredBytes;
    /// <summary>
    /// Configure does nothing while this is set.
    /// </summary>
    private bool Suppress;

    /// <summary>
    /// Supplied by the host to show a file picker; when it is null the pick button does nothing.
    /// </summary>
    public Func<Task<IReadOnlyList<string>>>? PickFiles { get; set; }
    /// <summary>
    /// When set, SaveProfile calls this instead of opening PointProfileWindow; a null result means
    /// the edit was cancelled.
    /// </summary>
    public Func<PointProfile, Task<PointProfile?>>? EditProfile { get; set; }

    /// <summary>
    /// Opens the dialog on an empty Document and a fresh profile library.
    /// </summary>
    public ImportPointsWindow() : this(new Document(), new PointProfileLibrary()) { }

    /// <summary>
    /// Builds the whole layout in code, wires every event and ends by selecting the library's
    /// default profile, which fills Sources and the Profiles combo.
    /// </summary>
    public ImportPointsWindow(Document document, PointProfileLibrary library)
    {
        Document = document;
        Library = library;
        Name = "ImportPointsWindow";
        Title = "Importar pontos";
        Width = 1040; MinWidth = 900; MinHeight = 360;
        SizeToContent = SizeToContent.Height;
        CanResize = true;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // The caption names the project's stored scale only when one greater than zero is stored.
        AutoScaleBox.Content = ProjectScale.Stored(document) > 0
            ? AutoScaleProjectPrefix + ProjectScale.Format(ProjectScale.Stored(document)) + AutoScaleProjectSuffix
            : "Redimensionar automaticamente";
        // The manual box starts at the project's suggestion and stays disabled while automatic
        // scaling is checked.
        ScaleBox.Value = (decimal)ProjectSymbolScale;
        ScaleBox.IsEnabled = false;
        // Unchecking enables the manual box; checking again resets it to the project's suggestion
        // so a stale manual value is not shown.
        AutoScaleBox.IsCheckedChanged += (_, _) =>
        {
            ScaleBox.IsEnabled = !AutoScaleBox.IsChecked.GetValueOrDefault();
            if (AutoScaleBox.IsChecked.GetValueOrDefault()) ScaleBox.Value = (decimal)ProjectSymbolScale;
        };
        // Selects the default method code; when the code is not in the catalogue FindIndex gives
        // -1 and Math.Max falls back to the first method.
        MethodBox.SelectedIndex = Math.Max(0, SigefCatalog.Methods.ToList().FindIndex(m => m.Code == DefaultMethodCode));
        // Ignored while ShowProfile rebuilds the combo; otherwise the chosen profile is applied.
        Profiles.SelectionChanged += (_, _) => { if (!Loading) ApplyProfile(); };
        // Rebinding the visible rows rebuilds their templates, so each row's method combo shows
        // the new default wherever the row has no method of its own.
        MethodBox.SelectionChanged += (_, _) => RowList.ItemsSource = AllRows.Take(MaxRows).ToList();

        // Each row is built by Row; the false argument turns template recycling off, so each row
        // gets its own controls.
        RowList.ItemTemplate = new FuncDataTemplate<PointImportRow>((r, _) => Row(r), false);

        // The pick button awaits the host's picker and loads the chosen paths only when at least
        // one path comes back.
        var pickButton = new Button { Name = PickButtonName, Content = "Integrar ficheiro…" };
        pickButton.Click += async (_, _) =>
        {
            if (PickFiles is null) return;
            var paths = await PickFiles();
            if (paths is { Count: > 0 }) LoadFiles(paths);
        };
        var detectButton = new Button { Name = DetectButtonName, Content = DetectButtonText };
        detectButton.Click += (_, _) => Detect();
        var duplicateButton = new Button { Name = DuplicateButtonName, Content = "Duplicar…" };
        // Only a profile the library holds can be duplicated; a detected one is kept with Save as.
        duplicateButton.Click += (_, _) => { if (Library.Find(Current.Name) is not null) Edit(Library.Duplicate(Current.Name)); };
        // Opens the editor on the current profile; SaveProfile stores the result and reselects it.
        EditButton.Click += async (_, _) => await SaveProfile(Current);
        var newButton = new Button { Name = NewButtonName, Content = NewProfileText };
        // A new profile starts from the first template, under a name the library reports as free,
        // and is never built-in.
        newButton.Click += async (_, _) => await SaveProfile(PointProfile.Templates[0] with { Name = Library.FreeName(NewProfileBaseName), BuiltIn = false });
        // Built-in profiles are never deleted; after a successful delete the library's default
        // profile is selected.
        DeleteButton.Click += (_, _) => { if (!Current.BuiltIn && Library.Delete(Current.Name)) SelectProfile(Library.Default.Name); };
        AdjustButton.Click += async (_, _) => await AdjustFormat();
        var cancelButton = new Button { Name = CancelButtonName, Content = CancelText, MinWidth = 90, IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };
        // Build returns null after writing its reason into the summary, so the dialog stays open
        // in that case.
        ImportButton.Click += (_, _) => { if (Build() is { } plan) Close(plan); };
        // A null dialog result is what the caller receives on cancel.
        cancelButton.Click += (_, _) => Close(null);

        var dropZone = new Border
        {
            Name = DropZoneName,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 4),
            Child = new DockPanel { Children = { Docked(pickButton, Dock.Right), DropText } }
        };
        // Border and background follow the theme resources and change with the theme.
        dropZone.Bind(Border.BorderBrushProperty, dropZone.GetResourceObservable(DropBorderBrushKey), BindingPriority.LocalValue);
        dropZone.Bind(Border.BackgroundProperty, dropZone.GetResourceObservable(PanelBackgroundKey), BindingPriority.LocalValue);
        DragDrop.SetAllowDrop(dropZone, true);
        // Drag-over offers a copy only when the drag carries at least one file.
        dropZone.AddHandler(DragDrop.DragOverEvent, (_, e) => e.DragEffects = e.DataTransfer.TryGetFiles() is { Length: > 0 } ? DragDropEffects.Copy : DragDropEffects.None, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        dropZone.AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // The suggestion strip holds the accept and review buttons for the types proposed to
        // untyped rows.
        var acceptButton = new Button { Name = AcceptButtonName, Content = "Corrigir automaticamente", Classes = { AccentClass } };
        ToolTip.SetTip(acceptButton, AcceptTooltip);
        acceptButton.Click += (_, _) => AcceptSuggestedTypes();
        var reviewButton = new Button { Name = ReviewButtonName, Content = "Rever" };
        ToolTip.SetTip(reviewButton, ReviewTooltip);
        reviewButton.Click += (_, _) => ReviewSuggestedTypes();
        SuggestionBorder.Child = new DockPanel
        {
            Children = { Docked(new StackPanel { Orientation = Orientation.Horizontal, Children = { acceptButton, Right(reviewButton) } }, Dock.Right),
                         SuggestionLabel }
        };
        SuggestionBorder.Bind(Border.BorderBrushProperty, SuggestionBorder.GetResourceObservable(SuggestionBorderBrushKey), BindingPriority.LocalValue);
        SuggestionBorder.Bind(Border.BackgroundProperty, SuggestionBorder.GetResourceObservable(PanelBackgroundKey), BindingPriority.LocalValue);
        BadgeButton.Bind(TemplatedControl.ForegroundProperty, BadgeButton.GetResourceObservable(WarningBrushKey), BindingPriority.LocalValue);
        // Hidden until the warning badge button is clicked; each click toggles it.
        BadgeScroller = new ScrollViewer { Name = BadgeScrollerName, Content = BadgeList, MaxHeight = 150, IsVisible = false };
        BadgeButton.Click += (_, _) => { BadgeScroller.IsVisible = !BadgeScroller.IsVisible; };

        // The header follows the columns of each row.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions(Columns), Height = 24 };
        // One header cell per column of the Columns grid, in the same order as the cells of each
        // row.
        for (var column = 0; column < Headers.Length; column++)
        {
            var cell = new TextBlock { Text = Headers[column], Classes = { "SectionLabel" }, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0) };
            Grid.SetColumn(cell, column); header.Children.Add(cell);
        }
        // Only horizontal scrolling here, since the row list has its own fixed height of 220.
        var rowScroll = new ScrollViewer
        {
            Name = RowScrollName,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new StackPanel { Children = { new Border { Classes = { "Hairline" }, Child = header }, RowList } }
        };
        // Everything inside the review expander: source paths, profile buttons, placement options,
        // the row table and the problem list.
        var advanced = new StackPanel { Spacing = 4 };
        advanced.Children.Add(Labelled(SourceCaption, SourceBox));
        advanced.Children.Add(PageSetupWindow.Section(ProfileSectionText));
        advanced.Children.Add(PageSetupWindow.Row(string.Empty, [new WrapPanel { Name = ProfileButtonsName, Children = { detectButton, Right(duplicateButton), Right(EditButton), Right(newButton), Right(DeleteButton) } }]));
        advanced.Children.Add(ProfileNote);
        advanced.Children.Add(PageSetupWindow.Section(PlacementSectionText));
        advanced.Children.Add(PageSetupWindow.Row("Escala inicial:", [ScaleBox, AutoScaleBox]));
        advanced.Children.Add(PageSetupWindow.Row("Metodo:", [MethodBox]));
        advanced.Children.Add(PageSetupWindow.Row(string.Empty, [TraverseBox]));
        advanced.Children.Add(PageSetupWindow.Row(string.Empty, [LinkBox]));
        advanced.Children.Add(PageSetupWindow.Row(string.Empty, [TableBox]));
        advanced.Children.Add(PageSetupWindow.Section(RowsSectionText));
        advanced.Children.Add(rowScroll);
        advanced.Children.Add(SummaryText);
        advanced.Children.Add(Problems);
        Review.Content = advanced;
        // While the review is open the map shrinks and shows monuments only; closing restores
        // both.
        Review.Expanded += (_, _) => { MapPreview.Height = MapHeightAdvanced; MapPreview.MonumentsOnly = true; };
        Review.Collapsed += (_, _) => { MapPreview.Height = MapHeight; MapPreview.MonumentsOnly = false; };
        // Builds the same plan as Import and marks it to generate a surface as well.
        SurfaceButton.Click += (_, _) => { if (Build() is { } plan) Close(plan with { GenerateSurface = true }); };
        ToolTip.SetTip(SurfaceButton, SurfaceTooltip);

        var footer = new DockPanel
        {
            Margin = new Thickness(0, 8, 0, 0),
            Children =
            {
                Docked(new StackPanel { Orientation = Orientation.Horizontal, Children = { ImportButton, cancelButton } }, Dock.Right),
                new StackPanel { Orientation = Orientation.Horizontal, Children = { SurfaceButton } }
            }
        };
        var options = new WrapPanel { Children = { ShowElevationBox, Right(ZoomBox, 18) } };
        var overview = new DockPanel { Children = { Docked(BadgeButton, Dock.Right), OverviewText } };

        // Each format control produces a changed copy of the current profile through Configure; an
        // unselected separator (index -1) maps to the first separator value.
        SeparatorBox.SelectionChanged += (_, _) => Configure(p => p with { Separator = (PointSeparator)Math.Max(0, SeparatorBox.SelectedIndex) });
        HeaderLinesBox.ValueChanged += (_, _) => Configure(p => p with { HeaderLines = (int)HeaderLinesBox.Value.GetValueOrDefault() });
        // The coordinate system is read from the combo on selection, and the EPSG text only when
        // its box loses focus, not on each keystroke.
        SystemBox.SelectionChanged += (_, _) => Configure(ReadSystem);
        EpsgBox.LostFocus += (_, _) => Configure(ReadSystem);
        // Column assignments edited in the preview go into the profile the same way.
        FilePreview.ColumnsChanged += columns => Configure(p => p with { Columns = columns });
        // Save as stores a copy of the current profile under a free name, after the editor
        // confirms it.
        SaveAsButton.Click += async (_, _) => await SaveProfile(Current with { Name = Library.FreeName(SaveAsBaseName), BuiltIn = false });
        CompactBox.IsCheckedChanged += (_, _) => UpdateCompact();
        // Offers the document's existing group names, leaving out the entry that stands for all
        // points.
        GroupBox.ItemsSource = PointGroups.All(document).Where(g => !g.IsAll).Select(g => g.Name).ToList();
        SeparatorBox.VerticalAlignment = VerticalAlignment.Center;
        HeaderLinesBox.VerticalAlignment = VerticalAlignment.Center;
        Profiles.VerticalAlignment = VerticalAlignment.Center;
        SaveAsButton.VerticalAlignment = VerticalAlignment.Center;
        SystemBox.VerticalAlignment = VerticalAlignment.Center;
        EpsgBox.VerticalAlignment = VerticalAlignment.Center;

        var formatGroup = new FieldGrid(2, false, 0);
        formatGroup.Add("Formato:", new StackPanel { Orientation = Orientation.Horizontal, Children = { Profiles, Right(SaveAsButton) } }, null, null, true);
        formatGroup.Add(SeparatorCaption, new StackPanel { Orientation = Orientation.Horizontal, Children = { SeparatorBox, Right(new TextBlock { Text = HeaderLinesCaption, VerticalAlignment = VerticalAlignment.Center }, 14), Right(HeaderLinesBox) } }, null, null, true);
        var layerGroup = new FieldGrid(2, false, 0);
        layerGroup.Add("Sistema:", new StackPanel { Orientation = Orientation.Horizontal, Children = { SystemBox, Right(EpsgBox) } }, null, "points.systems", false);
        layerGroup.Add("Cota+:", ElevationOffset, null, "points.elevationoffset", false);
        layerGroup.Add("Camada:", LayerBox, null, null, false);
        layerGroup.Add(GroupCaption, GroupBox, null, GroupHelpTopic, false);
        layerGroup.Add(DuplicatesCaption, DuplicatesBox, null, null, false);
        layerGroup.AddFull(CompactBox);

        var mainCard = new StackPanel { Spacing = 6 };
        mainCard.Children.Add(dropZone);
        mainCard.Children.Add(new DockPanel { Children = { Docked(AdjustButton, Dock.Right), DetectedText } });
        mainCard.Children.Add(new SectionHeader(SectionKey, FormatSectionTitle, FormatSectionHint, null, new StackPanel { Spacing = 6, Children = { formatGroup, FilePreview } }, true) { HelpTopic = "points.quick" });
        mainCard.Children.Add(new SectionHeader(SectionKey, PlacementSectionTitle, PlacementSectionHint, null, layerGroup, true) { HelpTopic = "points.quick" });
        mainCard.Children.Add(CredentialBox);
        mainCard.Children.Add(options);
        var sideCard = new StackPanel { Spacing = 6, Width = SideWidth, Margin = new Thickness(10, 0, 0, 0), Children = { MapPreview, overview, SuggestionBorder, BadgeScroller } };
        // Two columns: the main card on the left, the map and overview on the right.
        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions(LayoutColumns) };
        layout.Children.Add(mainCard);
        Grid.SetColumn(sideCard, 1);
        layout.Children.Add(sideCard);
        // The footer stays docked at the bottom while the rest scrolls vertically.
        var body = new DockPanel
        {
            Margin = new Thickness(10),
            Children =
            {
                Docked(footer, Dock.Bottom),
                new ScrollViewer { Name = BodyScrollName, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = new StackPanel { Spacing = 6, Margin = new Thickness(0, 0, 4, 0), Children = { layout, Review } } }
            }
        };
        Content = body;
        // Sizing limits are set on open, once the window is on a screen.
        Opened += (_, _) => Limit();
        // Fills Sources and the combo with the library's profiles and shows the default one.
        SelectProfile(Library.Default.Name);
    }

    #region Model

    /// <summary>
    /// Maps the combo's selection into Sources; with no selection or an index outside Sources, the
    /// library's default profile stands in.
    /// </summary>
    public PointProfile Current => Profiles.SelectedIndex < 0 || Profiles.SelectedIndex >= Sources.Count ? Library.Default : Sources[Profiles.SelectedIndex];
    public PointReading? Reading => LastReading;
    public IReadOnlyList<PointImportRow> Rows => AllRows;
    public string Summary => SummaryText.Text ?? string.Empty;
    public string DetectedLine => DetectedText.Text ?? string.Empty;
    public string Overview => OverviewText.Text ?? string.Empty;
    /// <summary>
    /// Empty while the badge is hidden, even if content remains from an earlier reading.
    /// </summary>
    public string WarningBadge => BadgeButton.IsVisible ? BadgeButton.Content as string ?? string.Empty : string.Empty;
    public PointMapPreview Map => MapPreview;
    /// <summary>The symbol scale suggested by the project's scale.</summary>
    public double ProjectSymbolScale => PointProfileLibrary.SuggestSymbolScale(PointSurvey.ProjectScale(Document));
    /// <summary>The manual symbol scale, or the project's suggestion while the automatic scale is on.</summary>
    public double SymbolScale { get => AutoScaleBox.IsChecked.GetValueOrDefault() ? ProjectSymbolScale : (double)ScaleBox.Value.GetValueOrDefault(5); set { AutoScaleBox.IsChecked = false; ScaleBox.Value = (decimal)PointProfileLibrary.ClampScale(value); } }
    public bool AutoScale { get => AutoScaleBox.IsChecked.GetValueOrDefault(); set => AutoScaleBox.IsChecked = value; }
    public bool Traverse { get => TraverseBox.IsChecked.GetValueOrDefault(); set => TraverseBox.IsChecked = value; }
    public bool ShowElevation { get => ShowElevationBox.IsChecked.GetValueOrDefault(); set => ShowElevationBox.IsChecked = value; }
    /// <summary>The catalogue code of the default positioning method.</summary>
    public string MethodCode { get => SigefCatalog.Methods[Math.Max(0, MethodBox.SelectedIndex)].Code; set => MethodBox.SelectedIndex = Math.Max(0, SigefCatalog.Methods.ToList().FindIndex(m => m.Code == value)); }

    /// <summary>Loads files from disk; large files are read only up to their head.</summary>
    public void LoadFiles(IReadOnlyList<string> paths)
    {
        var bytes = new List<(string Name, byte[] Bytes)>();
        long declared;
        // A failure to read any length sets the total to 0, so the files are then read whole
        // rather than as heads.
        try { declared = paths.Sum(p => new FileInfo(p).Length); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { declared = 0; }
        // The decision is made on the total size: for example two files of 2 MB each give about 4
        // MB, above 3 MiB, so both are read only up to their heads.
        var deferred = declared > LargeFileBytes;
        long deferredBytes = 0;
        foreach (var path in paths)
        {
            try
            {
                // Whole files are read unless the load is deferred, in which case only each file's
                // head is read.
                var raw = deferred ? ReadHead(path) : File.ReadAllBytes(path);
                deferredBytes += raw.Length;
                bytes.Add((Path.GetFileName(path), raw));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // The message names the file that failed.
                DetectedText.Text = $"Não foi possível ler {Path.GetFileName(path)}: {exception.Message}";
                // One unreadable file stops the whole load: Files, Paths, the rows and the preview
                // keep what the earlier selection showed.
                return;
            }
        }
        // Paths and size state are replaced only after every file has been read.
        Paths.Clear(); Paths.AddRange(paths);
        DeclaredBytes = declared; Deferred = deferred; DeferredBytes = deferredBytes;
        LoadFiles(bytes);
        // Shows full paths here, replacing the file names that the byte overload wrote.
        SourceBox.Text = string.Join(FileSeparatorText, paths);
        // Compact mode is switched on for large files or readings of 20000 points or more; it is
        // never switched off here.
        if (Deferred || (LastReading?.Points.Count ?? 0) >= 20000) CompactBox.IsChecked = true;
        // Called directly because checking an already checked box raises no change event.
        UpdateCompact();
    }

    // The head of a large file, up to 192 KB, cut at the last complete line.
    private static byte[] ReadHead(string path)
    {
        // ReadWrite sharing lets the head be read while another process still has the file open
        // for writing.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // The buffer holds at most LargeHeadBytes even for files far larger than that.
        var buffer = new byte[(int)Math.Min(stream.Length, LargeHeadBytes)];
        // A single Read call, which may return fewer bytes than the buffer holds.
        var read = stream.Read(buffer, 0, buffer.Length);
        // When the whole file was read nothing is cut; otherwise the head ends just after its last
        // newline, for example a newline at index 196500 keeps 196501 bytes. With no newline at
        // all LastIndexOf gives -1 and the cut is 0.
        var cut = read == stream.Length ? read : Array.LastIndexOf(buffer, (byte)'\n', read - 1) + 1;
        // The head returned is the buffer trimmed to the cut, never a negative length.
        return buffer[..Math.Max(cut, 0)];
    }

    /// <summary>
    /// Replaces the loaded files, reads them with the current profile and then lets detection on
    /// the first file decide whether to switch profiles.
    /// </summary>
    public void LoadFiles(IReadOnlyList<(string Name, byte[] Bytes)> files)
    {
        Files.Clear();
        Files.AddRange(files);
        SourceBox.Text = string.Join(FileSeparatorText, files.Select(f => f.Name));
        DropText.Text = string.Join(", ", files.Select(f => f.Name));
        // Reading first with the current profile gives the fallback branch below a reading to
        // compare with.
        Read();
        if (Files.Count == 0) return;
        var (detection, encoding) = DetectFirstFile();
        // A confident detection (0.85 or more) that names a library profile switches to that
        // profile, unless it is already current.
        if (detection.Confidence >= 0.85 && DetectProfile(detection) is { } profile)
        {
            if (!string.Equals(profile.Name, Current.Name, StringComparison.OrdinalIgnoreCase)) ShowProfile(profile.Name);
        }
        else if (LastReading is { Points.Count: > 0, Errors.Count: 0 })
        {
            // The profile already reads this text without errors — keep it.
        }
        else
        {
            // Adopts the detected profile, then goes back to the earlier profile if the new
            // reading is missing, has fewer points, or does not lower the error count. Example:
            // 100 points and 3 errors before, 100 points and 3 errors after, so the earlier
            // profile returns.
            var previous = LastReading;
            AdoptDetection(detection, encoding);
            if (previous is { Points.Count: > 0 } &&
                (LastReading is null || LastReading.Points.Count < previous.Points.Count || LastReading.Errors.Count >= previous.Errors.Count))
                SelectProfile(previous.Profile.Name);
        }
        // When nothing could be read and the dialog is showing, the format editor opens after the
        // current work finishes.
        if (LastReading is not { Points.Count: > 0 } && IsVisible) Dispatcher.UIThread.Post(() => AdjustFormat());
    }

    /// <summary>Repeats the detection on the loaded text.</summary>
    public void Detect()
    {
        // With no files loaded, detection only clears the summary.
        if (Files.Count == 0) { SummaryText.Text = string.Empty; return; }
        var (detection, encoding) = DetectFirstFile();
        // Unlike loading, any library match is shown here regardless of confidence.
        if (DetectProfile(detection) is { } profile) { ShowProfile(profile.Name); return; }
        AdoptDetection(detection, encoding);
    }

    private (PointDetection Detection, string Encoding) DetectFirstFile()
    {
        // A null encoding lets the decoder choose; the encoding it used is returned alongside the
        // detection.
        var (text, encoding) = PointText.Decode(Files[0].Bytes, null);
        return (PointDetector.Detect(text), encoding);
    }

    private PointProfile? DetectProfile(PointDetection detection)
    {
        // A detector profile name with the detector prefix maps to the library profile named
        // without that prefix.
        var candidateName = detection.Profile.Name.StartsWith(DetectorPrefix, StringComparison.Ordinal)
            ? detection.Profile.Name[DetectorPrefix.Length..] : detection.Profile.Name;
        return Library.Find(candidateName);
    }

    private void AdoptDetection(PointDetection detection, string encoding)
    {
        // The detected profile keeps the encoding the text was decoded with and is never built-in.
        var detected = detection.Profile with { Encoding = encoding, BuiltIn = false };
        // Earlier detected profiles that the library does not hold are dropped, so only the newest
        // detection is listed.
        Sources.RemoveAll(p => p.Name.StartsWith(DetectedProfilePrefix, StringComparison.Ordinal) && Library.Find(p.Name) is null);
        Sources.Add(detected);
        ShowProfile(detected.Name);
    }

    private async Task AdjustFormat()
    {
        // A copy of the current profile under a free name is opened in the editor; cancelling
        // leaves everything unchanged.
        var profile = Current with { Name = Library.FreeName(NewProfileBaseName), BuiltIn = false };
        await SaveProfile(profile);
    }

    // The library's profiles come first; profiles the library does not hold (detected or adjusted) follow.
    private void SelectProfile(string name)
    {
        // Keeps the profiles the library does not hold, then rebuilds Sources with the library's
        // profiles first and those after them.
        var extra = Sources.Where(p => Library.Find(p.Name) is null).ToList(); Sources.Clear(); Sources.AddRange(Library.All); Sources.AddRange(extra); ShowProfile(name);
    }

    /// <summary>
    /// Rebuilds the combo from Sources and selects the named profile, falling back to the first
    /// entry when the name is not found; names compare without case.
    /// </summary>
    private void ShowProfile(string name)
    {
        // Set around the rebuild so the SelectionChanged handler does not apply a profile midway;
        // ApplyProfile runs once afterwards.
        Loading = true;
        Profiles.ItemsSource = Sources.Select(FormatLabel).ToList();
        Profiles.SelectedIndex = Math.Max(0, Sources.FindIndex(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)));
        Loading = false;
        ApplyProfile();
    }

    /// <summary>
    /// Selecting again after a library change makes the saved or duplicated profile appear in the
    /// combo.
    /// </summary>
    private void Edit(PointProfile profile) => SelectProfile(profile.Name);

    /// <summary>
    /// Applies one change to the current profile and keeps the result as the single custom entry,
    /// replacing any earlier custom entry.
    /// </summary>
    private void Configure(Func<PointProfile, PointProfile> change)
    {
        if (Suppress || Loading) return;
        // The custom entry always has the custom name and is never built-in, even when it started
        // from a built-in profile.
        var profile = change(Current) with { Name = CustomName, BuiltIn = false };
        Sources.RemoveAll(p => p.Name == CustomName);
        Sources.Add(profile);
        ShowProfile(CustomName);
    }

    private PointProfile ReadSystem(PointProfile profile)
    {
        // Only a positive integer counts as an EPSG code; empty, malformed or non-positive text
        // gives null.
        int? epsg = int.TryParse((EpsgBox.Text ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var code) && code > 0 ? code : null;
        // The index follows SystemChoices: 1 projected with EPSG, 2 geographic, 3 local (EPSG
        // dropped), and 0 or no selection projected without EPSG. Geographic renames East and
        // North columns to Longitude and Latitude; plain projected renames them back, while
        // projected with EPSG keeps the columns as they are.
        return SystemBox.SelectedIndex switch
        {
            1 => profile with { System = PointSystemKind.Projected, Epsg = epsg },
            2 => profile with { System = PointSystemKind.Geographic, Epsg = epsg, Columns = [.. profile.Columns.Select(static field => field switch { PointField.East => PointField.Longitude, PointField.North => PointField.Latitude, _ => field })] },
            3 => profile with { System = PointSystemKind.Local, Epsg = null },
            _ => profile with { System = PointSystemKind.Projected, Epsg = null, Columns = [.. profile.Columns.Select(static field => field switch { PointField.Longitude => PointField.East, PointField.Latitude => PointField.North, _ => field })] }
        };
    }

    /// <summary>
    /// Compact mode disables the per-point options; the review is disabled only when compact mode
    /// meets a large, head-only load.
    /// </summary>
    private void UpdateCompact()
    {
        var compact = CompactBox.IsChecked.GetValueOrDefault();
        ShowElevationBox.IsEnabled = !compact;
        LayerBox.IsEnabled = !compact;
        DuplicatesBox.IsEnabled = !compact;
        Review.IsEnabled = !compact || !Deferred;
    }

    /// <summary>
    /// Column captions in the order of the cells that Row builds.
    /// </summary>
    public static readonly string[] Headers = [IncludeHeader, NameHeader, TypeHeader, NorthHeader, EastHeader, ElevationHeader, SigmaNorthHeader, SigmaEastHeader, SigmaElevationHeader, MethodHeader];
    public static readonly string[] SystemChoices = [ProjectedChoice, ProjectedEpsgChoice, GeographicChoice, LocalChoice];
    /// <summary>
    /// Row type choices; Row locates a row's type here by its catalogue code, so the list and the
    /// codes must agree.
    /// </summary>
    private static readonly string[] Types = [UntypedCode, PointCode, MonumentCode, VirtualCode];
    private static readonly string[] MethodNames = SigefCatalog.Methods.Select(m => m.ToString()).ToArray();
    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo(CultureName);

    public bool Compact { get => CompactBox.IsChecked.GetValueOrDefault(); set => CompactBox.IsChecked = value; }
    public PointFilePreview Preview => FilePreview;
    /// <summary>A large file is read only up to its head here; the import reads the files whole.</summary>
    public bool IsLargeFile => Deferred;

    /// <summary>
    /// Built-in profile names get their prefix and suffix replaced for display; other names are
    /// shown as stored.
    /// </summary>
    public static string FormatLabel(PointProfile p) => p.BuiltIn
        ? p.Name.Replace(BuiltInPrefix, BuiltInPrefixLabel, StringComparison.Ordinal).Replace(BuiltInSuffix, BuiltInSuffixLabel, StringComparison.Ordinal)
        : p.Name;

    /// <summary>
    /// The preview decodes the first file with the current profile's encoding and shows up to 60
    /// parsed rows.
    /// </summary>
    private void UpdatePreview()
    {
        if (Files.Count == 0) { FilePreview.Show([], Current.Columns, null, null); return; }
        var (text, _) = PointText.Decode(Files[0].Bytes, Current.Encoding);
        var rows = PointParser.Preview(text, Current, 60);
        (int, int)? counts = LastReading is null || Deferred ? null : (LastReading.Points.Count, LastReading.Errors.Count);
        // Several files note that the preview shows the first; a head-only load shows the size in
        // megabytes, for example 5242880 bytes as about 5, and the estimated point count.
        var extra = !Deferred ? Files.Count > 1 ? FirstFilePrefix + Files[0].Name + CloseParenthesis : null
            : DeferredPrefix + (DeclaredBytes / 1048576.0).ToString(MegabytesFormat, Culture) + DeferredMiddle + EstimatedPoints.ToString(CountFormat, Culture) + DeferredSuffix;
        FilePreview.Show(rows, Current.Columns, counts, extra);
    }

    /// <summary>For a large file: file bytes ÷ average bytes per line of the head that was read — not the parse.</summary>
    public int EstimatedPoints
    {
        get
        {
            // Outside head-only loads the estimate is simply the number of points read.
            if (!Deferred || DeferredBytes <= 0 || LastReading is null) return LastReading?.Points.Count ?? 0;
            // Every line of the head counts once, as a point or as an error, and the count is at
            // least 1.
            var lines = Math.Max(1, LastReading.Points.Count + LastReading.Errors.Count);
            // Example: 10000000 declared bytes, a 196000-byte head and 4000 lines give 49 bytes
            // per line and an estimate of 204081 points; the result is capped at int.MaxValue.
            return (int)Math.Min(int.MaxValue, DeclaredBytes / Math.Max(1d, (double)DeferredBytes / lines));
        }
    }

    /// <summary>
    /// When the editor saves under a new name and the old name is a non-built-in library profile,
    /// the old one is deleted; a rejected save shows the library's message instead.
    /// </summary>
    private async Task SaveProfile(PointProfile profile)
    {
        var edit = EditProfile ?? ShowProfileEditor;
        var saved = await edit(profile);
        if (saved is null) return;
        try
        {
            if (!string.Equals(saved.Name, profile.Name, StringComparison.OrdinalIgnoreCase) && Library.Find(profile.Name) is { BuiltIn: false })
                Library.Delete(profile.Name);
            Edit(Library.Save(saved));
        }
        catch (ArgumentException exception)
        {
            SummaryText.Text = exception.Message;
            DetectedText.Text = UnsupportedColumnCodesPrefix + exception.Message;
        }
    }

    /// <summary>
    /// Default editor: PointProfileWindow shown modally over this dialog.
    /// </summary>
    private Task<PointProfile?> ShowProfileEditor(PointProfile profile) => new PointProfileWindow(profile).ShowDialog<PointProfile?>(this);

    /// <summary>
    /// Each failure path clears the rows and disables Import but still calls Finish, so preview,
    /// map and badges reflect the empty state.
    /// </summary>
    private void Read()
    {
        if (Files.Count == 0) { LastReading = null; AllRows = []; RowList.ItemsSource = AllRows; SummaryText.Text = NoFileSelectedText; Problems.Text = string.Empty; ImportButton.IsEnabled = false; Finish(); return; }
        // A profile the parser cannot use is reported before any reading is tried.
        var problem = PointParser.ProfileProblem(Current);
        if (problem is not null) { LastReading = null; AllRows = []; RowList.ItemsSource = AllRows; SummaryText.Text = problem; ImportButton.IsEnabled = false; Finish(); return; }
        try { LastReading = PointSurvey.Read(Document, Current, Files); }
        catch (ArgumentException exception) { LastReading = null; AllRows = []; RowList.ItemsSource = AllRows; SummaryText.Text = exception.Message; ImportButton.IsEnabled = false; Finish(); return; }
        AllRows = LastReading.Points.Select(p => new PointImportRow(p)).ToList();
        // All rows are kept; the list shows only the first MaxRows.
        RowList.ItemsSource = AllRows.Take(MaxRows).ToList();
        Refresh();
    }

    /// <summary>
    /// Rebuilds the summary, credential offer, issue counts and problem list from the reading and
    /// the rows' current include and type values.
    /// </summary>
    private void Refresh()
    {
        var reading = LastReading;
        if (reading is null) return;
        var included = AllRows.Where(r => r.Include).ToList();
        var untyped = included.Count(r => r.Type == SigefVertexType.Unknown);
        // Example: 10 points, 2 errors and 1 excluded row give the counts 10, 2, 1 and 9, followed
        // by the untyped count when any included row is untyped.
        var summary = $"{reading.Points.Count}{SummaryPoints}{reading.Errors.Count}{SummaryErrors}{reading.Points.Count - included.Count}{SummaryExcluded}{included.Count}{SummaryIncluded}"
                      + (untyped <= 0 ? CloseParenthesis : $"{UntypedPrefix}{untyped}{UntypedSuffix}");
        // The dominant credential is taken from every row name, excluded rows included.
        Credential = VertexRenumber.DominantCredential(AllRows.Select(row => row.Id));
        var typedCredential = Document.Settings.Project[CredentialSetting];
        // The credential is offered only when neither the project setting nor the renumbering
        // defaults already have one.
        CredentialBox.IsVisible = Credential is not null && typedCredential.Length == 0 && VertexRenumber.Defaults.Credential.Length == 0;
        CredentialBox.Content = CredentialPrefix + Credential + CredentialSuffix;
        if (AllRows.Count > MaxRows) summary += $"{ShowingFirstPrefix}{MaxRows}{ShowingFirstSuffix}";
        var issues = reading.Issues.Count;
        if (issues > 0) summary += $"{IssuesPrefix}{reading.Issues.Count(i => i.Severity == CheckSeverity.Error)}{IssuesMiddle}{reading.Issues.Count(i => i.Severity == CheckSeverity.Warning)}{IssuesSuffix}";
        SummaryText.Text = summary;
        // Lists at most 12 errors; with 15 errors the last 3 are only counted.
        Problems.Text = string.Join(ProblemLineSeparator, reading.Errors.Take(12).Select(e => $"{e.Source}{LineWord}{e.Line}{MessageSeparator}{e.Message}")) +
                        (reading.Errors.Count <= 12 ? string.Empty : $"{HiddenProblemsPrefix}{reading.Errors.Count - 12}{CloseParenthesis}");
        // Import is enabled whenever at least one point was read, even if all are excluded; Build
        // then rejects that case.
        ImportButton.IsEnabled = reading.Points.Count > 0;
        Finish();
    }

    /// <summary>
    /// Updates the preview, the surface button, the detected-format line, the map and the badges,
    /// for a missing reading too.
    /// </summary>
    private void Finish()
    {
        UpdatePreview();
        // A surface needs at least three points, at least one of which qualifies as a surface
        // point.
        SurfaceButton.IsEnabled = LastReading is { Points.Count: >= 3 } && LastReading.Points.Any(IsSurfacePoint);
        var reading = LastReading;
        if (reading is null)
        {
            DetectedText.Text = Files.Count == 0 ? string.Empty : UnreadableText;
            AdjustButton.IsVisible = Files.Count > 0;
            OverviewText.Text = string.Empty;
            MapPreview.Items = [];
            BadgePanel([]);
            return;
        }
        var profile = reading.Profile;
        // Only a library profile is named; a detected or custom one is shown as unknown.
        var coding = Library.Find(profile.Name) is not null ? profile.Name : UnknownProfileText;
        DetectedText.Text = reading.Points.Count != 0
            ? $"{ReadingPrefix}{coding}{SummarySeparator}{Plural(reading.Points.Count, PointSingularText, PointPluralText)}{SummarySeparator}{SystemLabel(reading, Document)}"
            : NoPointsText;
        AdjustButton.IsVisible = reading.Points.Count == 0;
        // The map and the badges are rebuilt from the current reading.
        UpdateMap();
        BadgePanel(reading.Issues);
    }

    /// <summary>
    /// Map items pair each row with the placement position of the same index; rows beyond the
    /// positions get no item.
    /// </summary>
    private void UpdateMap()
    {
        var reading = LastReading;
        if (reading is null) return;
        var positions = reading.Placement.Positions;
        MapPreview.Items = [.. AllRows.Select((row, index) => index < positions.Count ? new PointMapItem(row.Id, positions[index].X, positions[index].Y, row.Type, row.Include) : null).OfType<PointMapItem>()];
        var included = AllRows.Where(r => r.Include).ToList();
        var found = new List<string>
        {
            Plural(included.Count(row => row.Type == SigefVertexType.Monument), MonumentSingularText, MonumentPluralText),
            Plural(included.Count(row => row.Type == SigefVertexType.Point), PointSingularText, PointPluralText),
            Plural(included.Count(row => row.Type == SigefVertexType.Virtual), VirtualSingularText, VirtualPluralText)
        };
        var untyped = included.Count(row => row.Type == SigefVertexType.Unknown);
        if (untyped > 0) found.Add($"{untyped}{SummaryIncluded}");
        // The largest horizontal precision among included rows; Max over nullable values gives
        // null when none has one.
        var largest = included.Select(row => row.Point.HorizontalPrecision).Where(value => value.HasValue).Max();
        if (largest.HasValue) found.Add(LargestPrecisionPrefix + largest.Value.ToString("0.0000", Culture) + MetersSuffix);
        OverviewText.Text = string.Join(SummarySeparator, found);
        // Suggested types for the untyped rows; applying them is the operator's action.
        var proposal = SuggestionText(included.Where(r => r.Type == SigefVertexType.Unknown).Select(r => r.Id));
        SuggestionLabel.Text = proposal;
        SuggestionBorder.IsVisible = proposal.Length > 0;
    }

    public string Suggestion => SuggestionBorder.IsVisible ? SuggestionLabel.Text ?? string.Empty : string.Empty;

    /// <summary>
    /// Groups the suggested types of the given names, most frequent first and ties in type order;
    /// names with no suggestion are skipped. Example: three names of one suggested type and one of
    /// another give two parts, the larger first, and only the first part carries the noun.
    /// </summary>
    public static string SuggestionText(IEnumerable<string> unknownNames)
    {
        var known = unknownNames.Select(SigefCatalog.SuggestType).OfType<SigefVertexType>()
            .GroupBy(t => t).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).ToList();
        if (known.Count == 0) return string.Empty;
        var parts = known.Select((g, i) =>
        {
            var count = g.Count();
            var noun = i > 0 ? string.Empty : count == 1 ? SuggestedSingular : SuggestedPlural;
            return $"{count}{noun}{Gap}{(count == 1 ? NameSingular : NamePlural)}{Gap}{SigefCatalog.Code(g.Key)}";
        });
        return string.Join(SummarySeparator, parts) + ".";
    }

    /// <summary>
    /// Gives every untyped row its suggested type, excluded rows included, and returns how many
    /// rows changed.
    /// </summary>
    public int AcceptSuggestedTypes()
    {
        var applied = 0;
        foreach (var row in AllRows.Where(r => r.Type == SigefVertexType.Unknown))
            if (SigefCatalog.SuggestType(row.Id) is { } type)
            {
                row.Type = type;
                applied++;
            }
        // The list is rebound so the type combos show the new values, then the summary and map are
        // rebuilt.
        RowList.ItemsSource = AllRows.Take(MaxRows).ToList();
        Refresh();
        return applied;
    }

    /// <summary>Opens the review with the untyped rows first.</summary>
    public void ReviewSuggestedTypes()
    {
        Review.IsExpanded = true;
        var guess = AllRows.Where(r => r.Type == SigefVertexType.Unknown).ToList();
        // Untyped rows come first, then the other rows in reading order, again limited to MaxRows.
        RowList.ItemsSource = guess.Concat(AllRows.Except(guess)).Take(MaxRows).ToList();
    }

    /// <summary>Issues of the reading; a warning tied to a row can exclude that row.</summary>
    private void BadgePanel(IReadOnlyList<PointIssue> issues)
    {
        BadgeList.Children.Clear();
        BadgeButton.IsVisible = issues.Count > 0;
        if (issues.Count == 0) { BadgeScroller.IsVisible = false; return; }
        BadgeButton.Content = BadgeText(issues);
        foreach (var issue in issues)
        {
            // The label starts with the point name when the issue has one, otherwise with the
            // source and line.
            var label = (issue.Point.Length > 0 ? issue.Point + MessageSeparator : $"{issue.Source}{LineWord}{issue.Line}{MessageSeparator}") + issue.Message;
            var row = AllRows.FirstOrDefault(r => r.Point.Source == issue.Source && r.Point.Line == issue.Line);
            if (row is null || issue.Severity == CheckSeverity.Error)
                BadgeList.Children.Add(new TextBlock { Text = issue.Symbol + Gap + label, TextWrapping = TextWrapping.Wrap, Classes = { "Muted" } });
            else
            {
                var box = new CheckBox { Content = issue.Symbol + Gap + label, IsChecked = row.Include };
                ToolTip.SetTip(box, IncludePointTooltip);
                // Unchecking excludes the row and refreshes the list and map; the summary text is
                // not rebuilt here.
                box.IsCheckedChanged += (_, _) => { row.Include = box.IsChecked.GetValueOrDefault(); RowList.ItemsSource = AllRows.Take(MaxRows).ToList(); UpdateMap(); };
                BadgeList.Children.Add(box);
            }
        }
    }

    /// <summary>
    /// Counts issues per kind in a fixed order and lists only kinds that occur; for example 2
    /// duplicates and 1 bad number read as "2 duplicados, 1 número inválido". Kinds outside this
    /// list are not counted.
    /// </summary>
    public static string BadgeText(IReadOnlyList<PointIssue> issues)
    {
        string Part(CheckKind kind, string singular, string plural) =>
            (issues.Count(i => i.Kind == kind) is var n && n > 0) ? Plural(n, singular, plural) : string.Empty;
        var parts = new[]
        {
            Part(CheckKind.Duplicate, "duplicado", "duplicados"),
            Part(CheckKind.BadNumber, "número inválido", "números inválidos"),
            Part(CheckKind.DuplicateName, "nome repetido", "nomes repetidos"),
            Part(CheckKind.UntypedCode, "código estranho", "códigos estranhos"),
            Part(CheckKind.Stray, "linha suspeita", "linhas suspeitas"),
            Part(CheckKind.Numbering, "numeração fora de ordem", "numerações fora de ordem"),
            Part(CheckKind.Detected, "formato detetado em edição", "formatos detetados em edição"),
        }.Where(part => part.Length > 0);
        return IssueSummaryPrefix + string.Join(", ", parts);
    }

    /// <summary>The coordinate system the reading is placed in.</summary>
    public static string SystemLabel(PointReading r, Document d)
    {
        var location = d.Settings.Geo;
        var coordinates = location is null ? null : CoordinateSystems.Resolve(location);
        // A geographic reading prefers the EPSG code chosen automatically at placement, then the
        // project's system; a projected reading prefers its profile's EPSG code, then the
        // project's system.
        return r.Profile.System switch
        {
            PointSystemKind.Geographic when r.Placement.AutoEpsg is { } code && CoordinateSystems.Find(code) is { } automatic => Describe(automatic),
            PointSystemKind.Geographic => coordinates is null ? NoProjectSystemText : Describe(coordinates),
            PointSystemKind.Local => LocalSystemText,
            _ when r.Profile.Epsg is { } storedCode && CoordinateSystems.Find(storedCode) is { } declared => Describe(declared),
            _ => coordinates is null ? NonGeodeticText : Describe(coordinates)
        };
    }

    /// <summary>
    /// Singular only for exactly one, so zero takes the plural.
    /// </summary>
    private static string Plural(int count, string singular, string plural) => $"{count}{Gap}{(count == 1 ? singular : plural)}";
    internal static string Describe(CoordinateSystem c) => c.Name.Replace(" – ", Gap, StringComparison.Ordinal);

    /// <summary>
    /// Validates every included row, stopping at the first row whose name, coordinates or elevation
    /// cannot be used, writes the reason into the summary and returns null.
    /// </summary>
    public PointImportPlan? Build()
    {
        var reading = LastReading;
        if (reading is null || reading.Points.Count == 0) { SummaryText.Text = NothingImportable; return null; }
        var rows = new List<SurveyPoint>();
        var excluded = new HashSet<(string Source, int Line)>();
        var methods = new Dictionary<(string Source, int Line), string>();
        var geographic = reading.Profile.System == PointSystemKind.Geographic;
        foreach (var row in AllRows)
        {
            var point = row.Point;
            // Excluded rows are recorded by source and line, not dropped silently.
            if (!row.Include) { excluded.Add((point.Source, point.Line)); continue; }
            if (row.Id.Trim().Length == 0) { SummaryText.Text = $"{point.Source}{LineWord}{point.Line}{MissingNameText}"; return null; }
            if (!Parse(row.North, out var north) || !Parse(row.East, out var east)) { SummaryText.Text = $"{point.Source}{LineWord}{point.Line}{UnreadableCoordinatesText}"; return null; }
            double? elevation = null;
            // An empty elevation keeps the elevation that was read; a filled one must parse.
            if (row.Elevation.Trim().Length > 0)
            {
                if (!Parse(row.Elevation, out var rawElevation)) { SummaryText.Text = $"{point.Source}{LineWord}{point.Line}{UnreadableElevationText}"; return null; }
                elevation = rawElevation;
            }
            // For a geographic reading the typed N and E fields go into latitude and longitude,
            // and the projected values from the reading stay unchanged.
            var edited = point with { Name = row.Id.Trim(), VertexType = row.Type, Elevation = elevation ?? point.Elevation, North = geographic ? point.North : north, East = geographic ? point.East : east, Latitude = geographic ? north : point.Latitude, Longitude = geographic ? east : point.Longitude };
            rows.Add(edited);
            // Only rows with their own method are recorded; the others use the default method.
            if (row.Method is { } method) methods[(point.Source, point.Line)] = method;
        }
        if (rows.Count == 0) { SummaryText.Text = NothingToImport; return null; }
        // Linking and the point table are carried on the profile of the checked reading.
        var profile = reading.Profile with { Link = LinkBox.IsChecked.GetValueOrDefault(), Table = TableBox.IsChecked.GetValueOrDefault() };
        // The edited rows are checked again, with the original read errors and encodings.
        var checkedReading = PointSurvey.Check(Document, profile, rows, reading.Errors, reading.Encodings);
        var options = new PointImportOptions
        {
            Duplicates = DuplicatesBox.SelectedIndex switch { 1 => DuplicatePolicy.Replace, 2 => DuplicatePolicy.Rename, _ => DuplicatePolicy.Skip },
            SymbolScale = AutoScale ? null : SymbolScale,
            Method = MethodCode, ShowElevation = ShowElevation, Traverse = Traverse,
            Excluded = excluded, Methods = methods, Group = (GroupBox.Text ?? string.Empty).Trim(), Layer = (LayerBox.Text ?? string.Empty).Trim(),
            ElevationOffset = ElevationOffset.Value, Compact = Compact
        };
        var credential = CredentialBox.IsVisible && CredentialBox.IsChecked.GetValueOrDefault() ? Credential : null;
        // DeferredFiles carries the paths only for head-only loads, so the whole files can be read
        // at import.
        return new PointImportPlan(checkedReading, options, ZoomBox.IsChecked.GetValueOrDefault(), credential) { DeferredFiles = Deferred ? [.. Paths] : null };
    }

    /// <summary>
    /// A comma counts as the decimal mark, so "12,5" reads as 12.5; text with both comma and dot,
    /// such as "1,234.5", does not parse.
    /// </summary>
    private static bool Parse(string text, out double value) => double.TryParse((text ?? string.Empty).Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    /// <summary>Line of the review table: include, id, type, N, E, h, the sigmas, then the positioning method.</summary>
    private Control Row(PointImportRow? row)
    {
        // A null item gets an empty panel.
        if (row is null) return new Panel();
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(Columns), Height = 22 };
        var include = new CheckBox { IsChecked = row.Include, VerticalAlignment = VerticalAlignment.Center };
        // Toggling include updates the map only; the summary is rebuilt later by Refresh.
        include.IsCheckedChanged += (_, _) => { row.Include = include.IsChecked.GetValueOrDefault(); UpdateMap(); };
        var type = new ComboBox { ItemsSource = Types, SelectedIndex = Array.IndexOf(Types, SigefCatalog.Code(row.Type)), MinWidth = 56 };
        // A type change goes through the catalogue's parser and rebuilds the summary and map.
        type.SelectionChanged += (_, _) => { row.Type = SigefCatalog.ParseType(Types[Math.Max(0, type.SelectedIndex)]); Refresh(); };
        // A row whose method equals the default keeps Method null, so the default still applies.
        var method = new ComboBox { ItemsSource = MethodNames, SelectedIndex = SigefCatalog.Methods.ToList().FindIndex(m => m.Code == (row.Method ?? MethodCode)), MinWidth = MapHeightAdvanced };
        // Picking the current default stores null, so the row follows later changes of the
        // default.
        method.SelectionChanged += (_, _) => { var code = SigefCatalog.Methods[Math.Max(0, method.SelectedIndex)].Code; row.Method = code == MethodCode ? null : code; };
        Control[] cells =
        [
            include,
            Cell(row.Id, value => row.Id = value),
            type,
            Cell(row.North, value => row.North = value),
            Cell(row.East, value => row.East = value),
            Cell(row.Elevation, value => row.Elevation = value),
            Value(row.Point.SigmaX), Value(row.Point.SigmaY), Value(row.Point.SigmaZ),
            method
        ];
        // Each cell goes into its own column with a small horizontal margin.
        for (var i = 0; i < cells.Length; i++) { cells[i].Margin = new Thickness(2, 0); Grid.SetColumn(cells[i], i); grid.Children.Add(cells[i]); }
        return grid;
    }

    /// <summary>
    /// The row value is updated on every text change, not only on focus loss.
    /// </summary>
    private static TextBox Cell(string? text, Action<string> update)
    {
        var box = new TextBox { Text = text, Padding = new Thickness(4, 1), VerticalContentAlignment = VerticalAlignment.Center };
        box.PropertyChanged += (_, e) => { if (e.Property == TextBox.TextProperty) update(box.Text ?? string.Empty); };
        return box;
    }

    /// <summary>
    /// Sigmas are read-only, with four decimals in invariant format, and empty when missing.
    /// </summary>
    private static TextBlock Value(double? value) => new()
    {
        Text = value?.ToString("0.0000", CultureInfo.InvariantCulture) ?? string.Empty,
        VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0)
    };

    /// <summary>
    /// Sets the dock side and returns the same control for use inside initialisers.
    /// </summary>
    private static Control Docked(Control child, Dock dock) { DockPanel.SetDock(child, dock); return child; }

    // Left spacing so adjacent controls do not run together.
    private static Control Right(Control child, double left = 6) { child.Margin = new Thickness(left, 0, 0, 0); return child; }

    // A caption in a fixed 140-wide column, the control beside it.
    private static Grid Labelled(string caption, Control control)
    {
        // The field column width comes from FieldColumn.
        var grid = new Grid { ColumnDefinitions = DialogRows.LabelAndField(140, FieldColumn) };
        grid.Children.Add(new TextBlock { Text = caption, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) });
        Grid.SetColumn(control, 1);
        grid.Children.Add(control);
        return grid;
    }

    private void OnDrop(object? sender, DragEventArgs e)
    {
        // Only items with a local path are loaded; others are skipped.
        var paths = e.DataTransfer.TryGetFiles()?.Select(item => item.TryGetLocalPath()).OfType<string>().ToList() ?? [];
        if (paths.Count > 0) LoadFiles(paths);
    }

    /// <summary>
    /// Caps the height at the working area and pulls the window up whenever growth would push it
    /// past the bottom.
    /// </summary>
    private void Limit()
    {
        // The dialog fits the screen it opens on and never slides off its bottom as it grows.
        var screen = Screens.ScreenFromWindow(this);
        if (screen is null) return;
        var work = screen.WorkingArea;
        // The working area is in device pixels, so it is divided by the scaling: 1040 pixels at
        // 1.25 give a cap of 832.
        MaxHeight = Math.Max(MinHeight, work.Height / screen.Scaling);
        SizeChanged += (_, change) =>
        {
            // The new bottom edge in pixels, from the top position and the scaled height.
            var bottom = Position.Y + (int)Math.Ceiling(change.NewSize.Height * screen.Scaling);
            // The window moves up just enough to end at the working area's bottom, but never above
            // its top.
            if (bottom > work.Bottom) Position = new PixelPoint(Position.X, Math.Max(work.Y, work.Bottom - (int)Math.Ceiling(change.NewSize.Height * screen.Scaling)));
        };
    }

    #endregion
}
