using Avalonia.Controls;
using JalteTia.App.Controls;
using JalteTia.App.Dialogs;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Division;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Editor.Input;
using JalteTia.Editor.Commands;
using JalteTia.IO;
using JalteTia.Rendering;
using Avalonia.Platform.Storage;
using JalteTia.App.ViewModels;
using JalteTia.App.Services;

namespace JalteTia.App;

/// <summary>MainWindow members the other parts call: division picks, suggestion rows, document files, plots, file cards, quick properties, the in-place editor, imports and the hatch gallery.</summary>
public partial class MainWindow
{
    /// <summary>The division-adjustment listener hooked when the panel is made.</summary>
    Action<Document>? _divisionAdjustmentListener;
    /// <summary>The adjustment of the division chosen in the tree (its handles are on screen).</summary>
    DivisionAdjustment? _selectedDivisionAdjustment;
    /// <summary>The node chosen in the division tree.</summary>
    DivisionNode? _selectedDivisionNode;
    /// <summary>The handles of the tree preview.</summary>
    readonly List<DivisionPreviewHandle> _divisionPreviewHandles = [];

    /// <summary>The access entity of a division: the picked object's handle.</summary>
    private async Task<string?> PickDivisionEntityAsync(string prompt)
    {
        if (_editor is not { } session) return null;
        PromptResult? result = await PickObjectAsync(session, prompt, PickFilters.Any, false);
        return result?.Hit?.Entity?.HandleHex;
    }

    /// <summary>Adds a break on the adjustment line nearest the picked point.</summary>
    private async Task AddDivisionBreakAsync()
    {
        if (_divisionSession?.Adjust is not { } adjust || _editor is not { } session) return;
        if (await PickPointAsync(session, DivisionText.AddBreakHelp) is not { } point) return;
        if (!adjust.Adjuster.AddBreak(point))
        {
            _divisionPanel?.SetHint(adjust.Adjuster.Fail);
        }
        RefreshDivisionView();
    }

    /// <summary>Picks the base sides with a window: the matrix edges inside it.</summary>
    private async Task PickDivisionEdgesAsync()
    {
        if (_divisionSession is not { } division || _editor is not { } session) return;
        if (await PickPointAsync(session, DivisionText.BaseSideLabel) is not { } first) return;
        if (await session.GetCornerAsync(DivisionText.BaseSideLabel, first) is not { } second || _divisionSession != division) return;
        var state = division.Matrix.State;
        // A window dragged right to left takes crossing edges too.
        var edges = EdgesInBox(state, first, second, second.X < first.X);
        if (edges.Count == 0) return;
        SetBaseSide(GeoDivision.Picked(state, edges));
        await ResolveDivisionAsync();
    }

    private void OnDivisionRefitTick(object? sender, EventArgs e)
    {
        _divisionRefitTimer!.Stop();
        _ = ResolveDivisionAsync();
    }

    /// <summary>The long side, in pixels, of a plot preview page.</summary>
    const int PlotPreviewLongSide = 1800;

    /// <summary>Applies the preferences that act on the window itself (tooltips, UI scale).</summary>
    private void ApplyPreferences()
    {
        ApplyToolTips(_options.ShowTooltips, _options.TooltipDelay);
        ApplyUiScale();
    }

    /// <summary>Drafting settings changed (from a key, a menu or a command): menus and toggles follow;
    /// a batch in <see cref="ChangeDraftingSettings"/> saves once at its end.</summary>
    private void OnDraftingSettingsChanged(object? sender, EventArgs e)
    {
        RefreshOsnapMenu();
        UpdateStatusToggles();
        if (!_draftingSaveSuppressed)
        {
            SaveDraftingSettings();
        }
    }

    /// <summary>The default save dialog: Save As with every format (SaveFileAs), the chosen one handed back.</summary>
    private async Task<(string Path, CadSaveFormat Format)?> PickSaveFormatAsync(string suggestedPath, CadSaveFormat format)
        => await SaveFileAs(format, suggestedPath) is { } choice ? (choice.Path, choice.SelectedFormat ?? format) : null;

    /// <summary>The history list's height, in percent of the window (the "More" menu's choice).</summary>
    private int PreferredMaxRows { get; set; } = 100;

    private void SetCommandHistoryHeight(int rows)
    {
        PreferredMaxRows = rows;
        ApplyCommandLineAppearance();
    }

    /// <summary>Shows or hides the suggestion panel of the command line.</summary>
    private void ToggleAutoCompleteMode()
    {
        _autoCompleteMode = !_autoCompleteMode;
        UpdateDynamicCommandHints();
    }

    /// <summary>Marks the row picked with the arrow keys.</summary>
    private void RefreshAutoCompleteSelection()
    {
        for (int i = 0; i < AutoCompleteList.Children.Count; i++)
        {
            AutoCompleteList.Children[i].Classes.Set("selected", i == _autoSelected);
        }
    }

    /// <summary>Puts the picked suggestion into the input line as a preview.</summary>
    private void PreviewSelectedSuggestion()
    {
        if (GetSelectedSuggestionInput() is { } input)
        {
            SetInputText(input, true);
            GBO.CaretIndex = input.Length;
        }
    }

    /// <summary>Opens a suggestion group's submenu beside its row; an item submits its input.</summary>
    private void OpenSuggestionGroup(Control anchor, string name, IReadOnlyList<string> items, Func<string, string> labelFor)
    {
        AutoCompleteSubmenu?.Close();
        var menu = new ContextMenu { Name = name, Placement = Avalonia.Controls.PlacementMode.RightEdgeAlignedTop };
        foreach (string item in items)
        {
            var entry = new MenuItem { Header = labelFor(item) };
            entry.Click += (_, _) => SubmitAutoCompleteCommand(item);
            menu.Items.Add(entry);
        }
        AutoCompleteSubmenu = menu;
        menu.Open(anchor);
    }

    /// <summary>The side-walk prompt's state (the rest of the class is in MainWindow.PerimeterFilters.cs): the walk
    /// starts at vertex <c>StartVertex</c> and runs clockwise unless <c>Clockwise</c> says otherwise.</summary>
    private sealed partial class SideWalkPrompt
    {
        public MainWindow Host = null!;
        public Document Drawing = null!;
        public GeoState State = null!;
        public Vector3d? FirstPoint;
        public bool Moved;
        public int StartVertex = -1;
        public bool? Clockwise;
        public (int, int, int, bool?) LastKey = (-1, -1, -1, null);
        public IReadOnlyList<Entity> LastPreview = [];
        public List<int> Sides = [];

        /// <summary>The first vertex snapped after the cursor moved starts the walk.</summary>
        internal void StartAt(int vertex)
        {
            if (StartVertex < 0) StartVertex = vertex;
        }

        /// <summary>The walk's start vertex, or -1.</summary>
        internal int GetStartVertex() => StartVertex;

        /// <summary>Whether the walk runs clockwise.</summary>
        internal bool IsClockwise() => Clockwise != false;

        /// <summary>The sides from the start vertex to <paramref name="vertex"/>.</summary>
        internal List<int> SidesTo(int vertex) => StartVertex < 0 || vertex == StartVertex
            ? []
            : GeoPerimeter.Path(State.Vertices.Count, StartVertex, vertex, IsClockwise());

        /// <summary>The pick tolerance: ten pixels in drawing units.</summary>
        internal double PickTolerance() => Host.GaW.Viewport.PixelsToWorld(10d);

        /// <summary>The readout of the sides walked so far.</summary>
        internal string Readout() => FormatStretchSummary(Sides.Count, Sides.Sum(State.SideLength));
    }

    /// <summary>The documents panel's "REURB files": the nucleus's whole package.</summary>
    private Task GenerateReurbFilesAsync()
    {
        _processor.Submit(new JalteTia.Assistant.Engineering.Reurb.ReurbDocumentsCommand().Name);
        return Task.CompletedTask;
    }

    /// <summary>The documents panel's "urban files": the urban property's documents.</summary>
    private Task GenerateUrbanFilesAsync()
    {
        _processor.Submit(CmdUrbanSubmit);
        return Task.CompletedTask;
    }

    /// <summary>The documents panel's "area table".</summary>
    private void InsertReurbAreaTable() => _processor.Submit(new JalteTia.Assistant.Engineering.Reurb.ReurbAreaTableCommand().Name);

    /// <summary>The property data carried by accepted document suggestions, written in the panel's transaction.</summary>
    private void ApplyDocumentData(JalteTia.Core.Model.Editing.Transaction transaction, IReadOnlyList<(string ParagraphId, string Data)> data)
    {
        if (_editor is not { } session) return;
        var errors = GeoPropertyData.Write(session, transaction, data).Errors;
        foreach (string error in errors) WriteLine(error);
    }

    /// <summary>Plots one page-setup request; <paramref name="finished"/> runs once the plot is written.</summary>
    private async Task<bool> RunPlotAsync(PlotRequest request, Action? finished, Document project, Layout layout)
    {
        await PlotAsync(request, project, layout, null);
        finished?.Invoke();
        return true;
    }

    /// <summary>Tells the user a plot asked to notify has been written.</summary>
    private void PlotFinished() => WriteLine(CommandStrings.PlottingToEnd);

    private sealed partial class PlotBatchJob
    {
        /// <summary>Writes the batch's files off the UI thread, remembers them and opens the first when asked.</summary>
        internal async Task RunAsync()
        {
            WriteNotice();
            try
            {
                IReadOnlyList<string> files = await Task.Run(WriteFiles, Cancellation);
                RememberFiles(files);
                Finish(OpenAfter && files.Count > 0 ? files[0] : null);
            }
            catch (OperationCanceledException)
            {
                Finish(null);
            }
            catch (Exception error) when (error is System.IO.IOException or UnauthorizedAccessException)
            {
                ReportError(error);
                Finish(null);
            }
        }
    }

    /// <summary>The linear unit formats (LUNITS) the status bar's units menu offers.</summary>
    private static readonly (int Units, string Label)[] _unitOptions =
    [
        (1, UiText.UnitsScientific), (2, UiText.UnitsDecimal), (3, UiText.UnitsEngineering),
        (4, UiText.UnitsArchitectural), (5, UiText.UnitsFractional),
    ];

    /// <summary>The floating tool palette, when one is open (hidden on the start page).</summary>
    private Window? _paletteWindow;

    private void SetSaveDepth(int level) =>
        SetDrawingSetting(settings => settings.SaveDepth, (settings, setting) => settings.SaveDepth = setting, level);

    /// <summary>Clean screen hides every dock panel that is showing.</summary>
    private bool HiddenInCleanScreen(JalteTia.App.Docking.DockablePanel panel) => Docking.IsVisible(panel.Id);

    /// <summary>A document about to be shown takes its grid and snap into the drafting settings.</summary>
    private void PrepareDocument(Document document) => LoadDocumentGridSnap(document);

    /// <summary>A tab leaves for good: its autosave backup goes with it.</summary>
    private void ReleaseDrawing(DrawingTab tab) => DeleteAutoSave(tab);

    /// <summary>After a drawing is shown: the layer controls and status toggles follow it.</summary>
    private void RefreshWorkspace()
    {
        RefreshLayerControls();
        UpdateStatusToggles();
    }

    /// <summary>Once an opened drawing is on screen, the sheet it was saved on comes back.</summary>
    private void AfterDrawingOpened()
    {
        if (_activeDrawing is { } tab)
        {
            RestoreLayout(tab);
        }
    }

    /// <summary>The drawings button lists the open drawings; with none there is nothing to list.</summary>
    private void UpdateDocumentMenus() => DrawingsButton.IsEnabled = _drawings.Count > 0;

    /// <summary>Selects the entities and opens their properties.</summary>
    private void EditEntities(IReadOnlyList<Entity> entities)
    {
        GaW.SetSelection(entities);
        RunCommand("properties");
    }

    /// <summary>An open dialog that shows scale state and re-reads it.</summary>
    private interface IScaleStateView
    {
        void Reload();
    }

    /// <summary>The external-references and sheet dialogs while open (they show the project scale).</summary>
    private IScaleStateView? _xrefDialog;
    private IScaleStateView? _fmSheetDialog;

    /// <summary>A recent-file card without a cached thumbnail: the drawing is read and its thumbnail rendered.</summary>
    private void RenderAndCachePngIfMissing(string path, string pngPath)
    {
        if (!File.Exists(path) || _settings.LoadError != null) return;
        try
        {
            if (DrawingFiles.Read(path) is not { } document) return;
            using var list = DisplayListBuilderFor(false).Build(document);
            RenderAndCacheThumbnail(list, pngPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or CadImportException)
        {
            AppLog.Warn(path + ": " + ex.Message);
        }
    }

    /// <summary>A left click on a recent-file card opens the file.</summary>
    private void OnFileCardPointerPressed(Control card, string path, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(card).Properties.IsLeftButtonPressed)
        {
            e.Handled = true;
            _ = OpenFileAsync(path);
        }
    }

    /// <summary>"Manage items": the status bar's item menu, opened over the status bar.</summary>
    private void ShowStatusBarItemsDialog() => BuildStatusBarContextMenu().Open(StatusBar);

    /// <summary>The status bar's "Custom..." scale: edits the stored custom scales.</summary>
    private async void OnCustomScaleClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var window = new CustomScalesWindow(StoredCustomScales());
        bool accepted = CustomScalesDialog is { } dialog ? await dialog(window) : await window.ShowDialog<bool>(this);
        if (accepted)
        {
            UpdateOptions(options => options.CustomScales = [.. window.Scales]);
            RefreshStatusBarToggles();
        }
    }

    /// <summary>Writes a quick-properties value to the entities in one transaction; the row gets the error text, or null.</summary>
    private Func<PaletteField, Func<string, string?>> CreatePropertyCommitter(IReadOnlyList<Entity> entities, bool reselect) =>
        field => text =>
        {
            if (_document is not { } document || field.Apply is null) return null;
            string? error;
            using (var transaction = document.StartTransaction(field.Name))
            {
                error = field.Apply(text);
                if (string.IsNullOrEmpty(error)) transaction.Commit();
            }
            if (reselect) GaW.SetSelection(entities);
            Invalidate();
            return string.IsNullOrEmpty(error) ? null : error;
        };

    /// <summary>The quick-properties type list's choice: the pane shows the entities of that type.</summary>
    private void ApplyQuickPropertiesListValue()
    {
        var types = PropertyPalette.TypeList(GaW.Selection);
        var names = types.Select(t => t.DisplayName).ToList();
        int index = names.IndexOf(_quickPropertiesListValue ?? string.Empty);
        if (index < 0) return;
        ShowQuickProperties(types[index].Members, names, index);
    }

    /// <summary>LWDISPLAY: whether lines are drawn with their weights.</summary>
    private void SetLineWeightDisplay(bool on)
    {
        GaW.Options.ShowLineWeights = on;
        GaW.Refresh();
    }

    /// <summary>The canvas's frame-statistics overlay.</summary>
    private void SetDebugOverlayShown(bool on)
    {
        GaW.ShowDebugOverlay = on;
        GaW.InvalidateOverlay();
    }

    /// <summary>The formatting bar's text heights: the style's own first, then common heights.</summary>
    private static readonly (string Label, double? Height)[] StyleHeightChoices =
    [
        ("Style", null), ("1", 1), ("1.5", 1.5), ("2", 2), ("2.5", 2.5), ("3", 3), ("3.5", 3.5), ("5", 5), ("7", 7), ("10", 10),
    ];

    /// <summary>The symbols the in-place editor's symbol command inserts, by index.</summary>
    private static readonly (string Label, string Symbol)[] editorSymbols =
    [
        ("Degree", "\u00B0"), ("Plus/minus", "\u00B1"), ("Diameter", "\u2300"), ("Almost equal", "\u2248"),
        ("Angle", "\u2220"), ("Delta", "\u0394"), ("Not equal", "\u2260"), ("Square", "\u00B2"), ("Cubed", "\u00B3"),
        ("Non-breaking space", "\u00A0"),
    ];

    /// <summary>The formatting bar's font or height changed: the open editor takes both.</summary>
    private void OnFormattingBarComboChanged(ComboBox fontCombo, ComboBox heightCombo)
    {
        if (!GaZ.IsEditing) return;
        if (fontCombo.SelectedItem is EditorFont font) GaZ.Font(font);
        if (heightCombo.SelectedIndex > 0 && StyleHeightChoices[heightCombo.SelectedIndex].Height is { } height) GaZ.TextHeight(height);
        RefreshPreview();
    }

    /// <summary>The in-place editor's text in a dialog of its own; OK puts the edited text back.</summary>
    private async Task ShowEditorDialogAsync()
    {
        if (!GaZ.IsEditing) return;
        var box = new TextBox { Text = GaZ.ContentBox.Text, AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Height = 240 };
        var ok = new Button { Content = "OK", IsDefault = true, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        var dialog = new Window
        {
            Title = "MTEXT", Width = 480, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel { Margin = new Avalonia.Thickness(10), Spacing = 8, Children = { box, ok } },
        };
        ok.Click += (_, _) => dialog.Close(true);
        if (await dialog.ShowDialog<bool>(this) && GaZ.IsEditing)
        {
            GaZ.ContentBox.Text = box.Text ?? string.Empty;
            RefreshPreview();
        }
    }

    /// <summary>Inserts a text file's contents at the in-place editor's caret.</summary>
    private async Task ImportIntoEditorAsync()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            AllowMultiple = false,
            FileTypeFilter = [TextFilter3],
        });
        if (files.Count == 0 || files[0].TryGetLocalPath() is not { } path || !GaZ.IsEditing) return;
        GaZ.Insert(await File.ReadAllTextAsync(path));
    }

    /// <summary>Reads the file (repairing it when it cannot be read as it is) and builds its display list;
    /// runs off the UI thread and reports the stage times in seconds.</summary>
    private (ImportResult Result, DisplayList List) RunImportPipeline(string path, ref RecoveryResult? diagnostics,
        ref double readTime, ref double convertTime, ref double buildTime, ref double sceneTime)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        ImportResult result;
        try
        {
            result = CadFileImporter.Import(path);
        }
        catch (CadImportException) when (CadFileRecovery.Recover(path) is { Import: not null } recovered)
        {
            diagnostics = recovered;
            result = recovered.Import;
        }
        readTime = watch.Elapsed.TotalSeconds;
        watch.Restart();
        DisplayList list = DisplayListBuilderFor(false).Build(result.Document);
        buildTime = watch.Elapsed.TotalSeconds;
        return (result, list);
    }

    /// <summary>Shows the imported document with its built display list.</summary>
    private void LoadDisplayList(Document document, DisplayList list) => OpenDrawing(document, list);

    /// <summary>Very large imports are drawn without line weights, the cheaper display.</summary>
    private void ApplySimplifyLod() => SetLineWeightDisplay(false);

    /// <summary>Import warnings worth printing (blank ones are not).</summary>
    private static bool ShowsImportWarning(string warning) => !string.IsNullOrWhiteSpace(warning);

    /// <summary>After an import (or its failure) the properties shown follow the current selection.</summary>
    private void UpdateProperties() => RefreshPropertiesPanel();

    /// <summary>The hatch gallery's swatch segments, by pattern name.</summary>
    private readonly Dictionary<string, List<(Vector3d A, Vector3d B)>> _hatchSwatchSegments = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The hatch colour lists' standard entries (artifact, label): by layer, then ACI 1-7.</summary>
    private static readonly (string, string)[] _hatchColorEntries =
    [
        (Str.be00d29f38c6e419, "ByLayer"), ("1", "Red"), ("2", "Yellow"), ("3", "Green"), ("4", "Cyan"), ("5", "Blue"), ("6", "Magenta"), ("7", "White"),
    ];

    /// <summary>A number as the hatch panel's boxes show it.</summary>
    private static string FmtNum(double value) => value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The face a fill-family index (see FamilyOf) stands for; the current pattern when it already is one.</summary>
    private static string FamilyPattern(int family, string current) => FamilyOf(current) == family
        ? current
        : family switch
        {
            0 => "SOLID",
            1 => HatchEditing.GradientPrefix + JalteTia.Core.Hatching.HatchGradient.Names[0],
            3 => "ANSI37",
            _ => "ANSI32",
        };

    /// <summary>A button of the hatch gallery's library column.</summary>
    private static Button LibraryButton(string name, string tip, string tag, Action action)
    {
        var button = new Button { Name = name, Content = tag, Tag = tag };
        ToolTip.SetTip(button, tip);
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>Adds a .pat file to the hatch pattern files (read when the pattern library is next loaded).</summary>
    private async void PickFile()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("PAT") { Patterns = ["*.pat"] }],
        });
        if (files.Count == 0 || files[0].TryGetLocalPath() is not { } path) return;
        var list = _settings.Editing.HatchPatternFiles ??= [];
        if (!list.Contains(path, StringComparer.OrdinalIgnoreCase)) list.Add(path);
        SaveOptions();
    }

    /// <summary>Every pattern of the library, in a menu; a choice applies it.</summary>
    private void BrowseCatalog() => PatternMenu(HatchEditing.GalleryNames(HatchPatterns));

    /// <summary>The ANSI patterns, in a menu; a choice applies it.</summary>
    private void BrowseAnsi() =>
        PatternMenu(HatchEditing.GalleryNames(HatchPatterns).Where(n => n.StartsWith("ANSI", StringComparison.OrdinalIgnoreCase)));

    private void PatternMenu(IEnumerable<string> names)
    {
        bool editHatch = HatchOf(true) is not null;
        var menu = new ContextMenu();
        foreach (string name in names)
        {
            var item = new MenuItem { Header = name };
            item.Click += (_, _) => Apply(new HatchChange { Pattern = name }, editHatch);
            menu.Items.Add(item);
        }
        menu.Open(this);
    }

    /// <summary>One imported file's points go into the drawing as survey points (blocks, lines, labels)
    /// in the profile's style with the plan's options, in one transaction.</summary>
    private void AddPointCloud(EditorSession editor, IReadOnlyList<JalteTia.Geo.Points.SurveyPoint> points, JalteTia.Geo.Points.PointProfile profile,
        PointImportOptions options)
    {
        Document document = editor.Document;
        PointReading reading = PointSurvey.Check(document, profile, points, [], []);
        using var transaction = document.StartTransaction(Loc.S("points.import_title"));
        PointSurvey.Import(editor, transaction, reading, options, PointProfiles);
        transaction.Commit();
    }
}
