using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Runtime;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using JalteTia.App.Commands;
using JalteTia.App.Controls;
using JalteTia.App.Dialogs;
using JalteTia.App.Editing;
using JalteTia.App.Services;
using JalteTia.App.ViewModels;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Assistant.Engineering.Terrain;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Text;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Drafting;
using JalteTia.Editor.Input;
using JalteTia.IO;
using JalteTia.Rendering;
using JalteTia.Rendering.Settings;
using JalteTia.Rendering.Text;


namespace JalteTia.App;

/// <summary>
/// The single CAD window: menus, toolbar, canvas, line commands, a command line, and a file
/// explorer.
/// </summary>
public partial class MainWindow : Window, ICadHost
{
    /// <param name="args">Optional command-line path to a UDWG/DXF to open on startup.</param>
    public MainWindow(string[] args)
    {
        _opening = false;
        _textEngine = TakePreparedTextEngine() ?? new SkiaTextEngine(_settings.ToFontOptions());
        InitializeComponent();                 // generated from MainWindow.axaml: loads it and fills the x:Name fields
        Icon = Controls.BrandIcon.WindowIcon;
        UmbrellaWindow.Placements = _settings.Dialogs ??= new Dictionary<string, JalteTiaSettings.DialogPlacement>();
        InitializeCrashGuard();
        InitializeCrashRecovery();
        WireDefaultDialogs();

        // The registry and system variables are created before CommandProcessor, which receives
        // this window as its host.
        _commandRegistry = BuiltInCommands.CreateRegistry();
        _commandRegistry.Register(new EditorCommandAdapter(new GeoMarkPositionCommand(false, GetGeoLatLongFormat), []));   // mark a picked point's lat/long
        _commandRegistry.Register(new EditorCommandAdapter(new GeoMarkPositionCommand(true, GetGeoLatLongFormat), []));    // mark a typed lat/long
        _variables = CreateSystemVariables();                    // system variables: defaults + user registrations
        _processor = new CommandProcessor(this);
        _processor.PromptChanged += FVW_PromptChanged;
        _editorUi = new AppEditorUi(_processor, GaW, WriteLine) { TextScreen = ShowListing };
        var events = new WindowEventClosure { Host = this, PendingPaths = args };   // the canvas and editor handlers (MainWindow.Closures.cs)
        // Tunnel routing lets the window see canvas presses before the canvas's own handlers do.
        GaW.AddHandler(PointerPressedEvent, GaW_PointerPressed, RoutingStrategies.Tunnel);
        LoadPreferences();                    // options
        WireTitleBar();
        InitializeProjectHooks();                                 // search
        InitializeAutoSave();                                 // documents
        InstallDefaultPublishDialog();                                 // isometric
        WirePlotDialogs();                                 // weaver
        WireEditorUi();                                 // store
        WireEditor();                                 // tips
        LoadStatusBarVisibility();                                 // profiles
        // Status-bar buttons: drafting toggles, mode variables and their menus (nothing hooked their clicks).
        GAm.Click += GridToggle; GAN.Click += SnapToggle; GAR.Click += OsnapToggle; GAO.Click += OrthoToggle; GAo.Click += PolarToggle; GAS.Click += DynToggle;
        GAq.Click += OnObjectTrackingClick; GAp.Click += OnIsometricSnap; GAz.Click += OnCleanScreen; GAU.Click += OnProjectionClick; GAu.Click += OnFangleClick;
        GAw.Click += OnOsmodeClick; GAY.Click += OnModeOrthoClick; GAV.Click += OnProjectScaleClick; Gae.Click += OnStatusBarMenuClick; OsnapButton.Click += OnVisibilityMenu;
        UnitsButton.Click += OnUnitsMenu; SavingButton.Click += OnOrthoMenu; IsolateButton.Click += OnIsolateMenu; AssistantToggle.Click += OnAssistantToggleClick;
        GripColorButton.Click += OnGripColorClick; GripToggleButton.Click += OnGripToggleClick; GripSizeButton.Click += OnGripSizeClick; DrawingsButton.Click += OnDrawingsMenu;
        PropertiesShowAll.Click += PropertiesShowAllRows; PropertiesShowMine.Click += PropertiesShowMineRows; GBe.SelectionChanged += OnQuickPropertiesListSelectionChanged;
        RefreshRecentFiles();                 // recent files
        GaW.Drafting = _drafting;
        LoadDraftingSettings();               // saved drafting settings and the status-bar snap menus (nothing called it)
        GaW.PreviewBuilder = new PreviewBuilder(_textEngine);
        GaW.IsCommandActive = events.IsCommandActive;
        GaW.ExpandPick = events.ExpandPick;   // groups and hatch boundaries join a pick as PICKSTYLE says
        GaW.PointPicked += events.OnPointPicked;
        GaW.EnterRequested += events.OnSubmitEmpty;
        GaW.RepeatRequested += OnRepeatLastCommand;
        GaW.ContextMenuRequested += OnContextRequested;   // the right-click menu (nothing subscribed)
        GaW.GripClicked += events.OnGripClicked;
        GaW.GripPoints = GripPointsOf;
        GaW.FormatLength = events.FormatDistance;
        GaW.EntityDoubleClicked += events.OnEntityDoubleClicked;
        _editorUi.HatchDialog = ShowHatchDialogAsync;                     // BHATCH's inline dialog
        _editorUi.IsRibbonVisible = events.IsPanelVisible;
        _editorUi.MatchPropDialog = events.ShowMatchPropertiesAsync;      // auto-opens the MATCHPROP dialog
        _editorUi.AttributeDialog = EditAttributes;             // ATTDIA: INSERT prompts in a dialog
        _editorUi.LineTypeDialog = ShowLineTypeDialogAsync;               // CELTYPE/LINETYPE with no name
        _editorUi.TextEditor = EditTextInPlaceAsync;                      // MTEXT: edit on the canvas, no popup
        InitializeLayerPalette();                               // checkerboard backdrop
        WireCompass();                               // map basemaps (compass + Home)
        InitializeInteraction();                               // coordinates
        WireSelectionCycling();                               // contents frames
        RegisterLoteamentoCommands();                               // villages list
        RegisterProjectSetupCommand();                               // sheets list
        RegisterUrban();                               // cloud settings

        this.SubscribeTopic(AppEventBus.WindowHideRequested, (window, _) => window.Hide());
        this.SubscribeTopic(AppEventBus.WindowShowRequested, (window, _) => window.Show());
        GaW.CursorWorldMoved += events.OnCursorWorld;
        GaW.ZoomInLimitReached += (_, _) => WriteLine(Strings.Get("Prompt.MinZoom"));
        GaW.SelectionChanged += (_, _) => this.PublishTopics(AppEventBus.SelectionChanged);
        BindCommandLine();       // inspector
        WireSurveyEdits();       // sheets
        HookGeoEvents();
        WireBlockEditor();       // visibility
        WireSurfaces();       // terrain
        SetupDocking(); // docking
        BuildMainMenu();       // block editor
        WireReurb();       // network
        WireDrawingAssistant();       // hub
        WireRibbon();       // licence
        GaE.IsChecked = GaW.ShowDebugOverlay;
        AddHandler(KeyDownEvent, KeyDown_Tips, RoutingStrategies.Tunnel);
        AddHandler(KeyDownEvent, CommandLine_KeyDown, RoutingStrategies.Tunnel);   // shortcuts, F-keys and the command line's Enter/Escape/history keys
        AddHandler(KeyDownEvent, (_, _) => HideToolTip(), RoutingStrategies.Tunnel, true);
        AddHandler(KeyUpEvent, KeyUp_Tips, RoutingStrategies.Tunnel, true);
        AddHandler(KeyDownEvent, events.OnKeyDown, RoutingStrategies.Tunnel, true);   // Shift held/released for the canvas's ortho override
        AddHandler(KeyUpEvent, events.OnKeyUp, RoutingStrategies.Tunnel, true);
        AddHandler(TextInputEvent, OnWindowTextInput, RoutingStrategies.Tunnel);
        AddHandler(DragDrop.DropEvent, (_, dropEvent) => Weaver.Run(this, weaver => HandleHotspot(weaver, dropEvent), deferred: true), RoutingStrategies.Direct | RoutingStrategies.Bubble);

        WriteLine(Editing.BoundaryCommands.Hint);
        LogSettingsLoad();

        // Starts with a blank document that has Model and Layout1 layouts, so a document is
        // attached before any file opens.
        var doc = new Document();
        LayoutEdits.AddInitial(doc, [LayoutNames.Model, LayoutNames.Layout1]);
        AddDrawing(doc, DisplayListBuilderFor().Build(doc));
        WireWorkProgress();
        HookActiveCommandChanged();
        HookGripEvents();
        Opened += events.OnOpened;
        Closed += events.OnClosed;
    }

    private void LogSettingsLoad()
    {
        if (_settings.SourcePath is null) { AppLog.Info("Started with default settings."); return; }
        if (_settings.LoadError is not null)
        {
            WriteLine($"Settings — could not read \"{_settings.SourcePath}\": {_settings.LoadError}. Using defaults.");
            AppLog.Error($"Settings — could not read \"{_settings.SourcePath}\": {_settings.LoadError}");
            return;
        }

        AppLog.Info($"Settings — loaded \"{_settings.SourcePath}\"; shx search paths: {string.Join(", ", _settings.Fonts.ShxSearchPaths)}");
    }

    /// <summary>The drawing canvas — render into / hit-test against it from outside the class.</summary>
    public CadCanvas Canvas => GaW;

    public Document Document => _document;
    internal CommandDefaults Defaults => _defaults;
    public EditorSession Editor => _editor;
    public SystemVariables Variables => _variables;
    public CommandRegistry Commands => _commandRegistry;

    public void WriteLine(string text)
    {
        // Carriage returns are stripped first, so CRLF text splits into lines without trailing \r.
        foreach (string line in text.Replace("\r", string.Empty, StringComparison.Ordinal).Split('\n'))
            _commandHistory.Add(line);

        // Only the newest 500 lines are kept. For example, 520 lines drop the oldest 20.
        if (_commandHistory.Count > 500)
            _commandHistory.RemoveRange(0, _commandHistory.Count - 500);                    // keep the rolling history bounded

        GBj.Text = string.Join(Environment.NewLine, _commandHistory);          // the scrollback block above the line
        UpdateHistoryLines();                                       // ribbon close readout (visible while collapsed)
        ShowRecentHistory();                                        // popped-out history window, if open
        HistoryWindow?.Refresh(_commandHistory);
        // Scrolling is posted at Background priority so it runs after the text change above has
        // been laid out.
        Dispatcher.UIThread.Post(ScrollCommandHistoryToEnd, DispatcherPriority.Background);  // while command input is live, keep the line box below the scrollback
    }

    /// <summary>
    /// Runs a blocking, compacting full collection (large object heap included) after a load and
    /// logs the process private memory before and after. Does nothing while
    /// <paramref name="thresholdBytes"/> is below the configured minimum.
    /// </summary>
    private static void ReclaimAfterLoad(int thresholdBytes)
    {
        // The early return compares the argument with the configured minimum _reclaimMinimumBytes. With
        // thresholdBytes below _reclaimMinimumBytes, nothing is collected and nothing is logged.
        if (thresholdBytes < _reclaimMinimumBytes)
            return;

        using Process process = Process.GetCurrentProcess();
        long before = process.PrivateMemorySize64;
        Stopwatch timer = Stopwatch.StartNew();
        // CompactOnce applies to the next blocking full collection only, then resets itself to the
        // default.
        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
        // This is blocking and compacting, so the UI thread stalls for the time reported in the
        // log.
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Aggressive, blocking: true, compacting: true);
        process.Refresh();
        // The byte counts are divided by 1048576 (that is, 1024 × 1024) to give MiB. For example,
        // 524288000 bytes is logged as 500 MB.
        AppLog.Info(string.Create(CultureInfo.InvariantCulture, $"Load — reclaim at {thresholdBytes}: {before / 1048576} MB private before, {process.PrivateMemorySize64 / 1048576} MB private after, in {timer.ElapsedMilliseconds} ms."));
    }

    public Task OpenFileAsync(string? path = null)
        => OpenAsync(path, recover: false);

    public Task RecoverFileAsync(string? path = null)
        => OpenAsync(path, recover: true);

    /// <summary>
    /// Opens a drawing, or recovers it when recover is true. A second call that arrives while one
    /// is in progress returns at once, because _opening is set before the first await. The flag is
    /// always cleared in the finally block.
    /// </summary>
    private async Task OpenAsync(string? path, bool recover)
    {
        // This check and the assignment below run before any await, so two overlapping calls
        // cannot both get past them.
        if (_opening)
            return;
        _opening = true;
        // The body runs only when BeginBusy hands back a token. Without one, nothing opens and _opening
        // is cleared.
        if (BeginBusy(Strings.Get("Busy.OpeningFile"), string.Format(Strings.Get("Busy.OpeningFileFile"), Path.GetFileName(path ?? Strings.Get("Busy.Untitled")))) is BusyToken token)
        {
            try
            {
                FileWebSnapshot snapshot = WriteWebSnapshot();

                await FlushOpenSavesAsync();
                // Runs once; a picked package is opened whole by ImportFileAsync (lock gate,
                // project data, backup offer).
                while (true)
                {
                    string? requestedPath = path;
                    FileDialogFilters filters = FileDialogFilters.Cad;
                    string[] extensions = JalteTia.IO.CadFileImporter.SupportedExtensions.ToArray();
                    List<FilePickerFileType> list = filters.For(extensions);
                    // An explicit path skips the picker. A null result means the picker was
                    // cancelled, and the finally block still runs.
                    string? selectedFilePath = requestedPath ?? await this.PickFileAsync(list, Strings.Get("Picker.OpenCad"));
                    if (selectedFilePath == null)
                    {
                        return;
                    }
                    if (string.Equals(Path.GetExtension(selectedFilePath), JalteTia.IO.CadSaveFormat.ProjectExtension, StringComparison.OrdinalIgnoreCase))
                    {
                        // The import's own guard takes over, so a recovered copy it opens is not refused.
                        _opening = false;
                        await ImportFileAsync(false, selectedFilePath);
                        return;
                    }
                    string filePath = selectedFilePath;
                    Document? previous = _document;
                    if (previous != null)
                    {
                        // Pending saves are flushed again once the target is known. If the active
                        // document was replaced while they flushed, this open gives way and
                        // returns.
                        await FlushOpenSavesAsync();
                        if (_document != previous)
                        {
                            return;
                        }
                    }
                    // A snapshot file is painted straight onto the current document instead of
                    // being loaded. Recover mode always takes the full read path.
                    if (!recover && Path.GetExtension(filePath).Equals(DrawingSnapshot.Extension, StringComparison.OrdinalIgnoreCase))
                    {
                        PaintSnapshot(DrawingSnapshot.Read(filePath), filePath);
                        _document.MarkGeometryChanged();
                    }
                    else
                    {
                        try
                        {
                            // The file is read on a worker thread; in recover mode only through the
                            // recovery, which repairs what the ordinary read would throw on.
                            JalteTia.IO.ImportResult readResult = await Task.Run(() => recover ? JalteTia.IO.CadFileRecovery.Recover(filePath).Import : DrawingFiles.ReadResult(filePath));
                            Document document = readResult.Document;
                            ReferenceUnderlays underlays = ReferenceUnderlays.Of(document);
                            // The outcome dialog is skipped only when there are no translation
                            // warnings and no reference underlays.
                            if (readResult.Report.Warnings.Count == 0 && underlays.Count == 0)
                            {
                                OpenLoaded(document);
                            }
                            else
                            {
                                UnresolvedReferences unresolved = ReferenceResolver.FindUnresolved(underlays.Build().Add(readResult.Document.Blocks).Add(document.Blocks));
                                // The block count given to the dialog adds the document's blocks
                                // to the blocks returned by the read.
                                JalteTia.App.Dialogs.FileLoadOutcome outcome = await new JalteTia.App.Dialogs.FileLoadDialog(new JalteTia.App.Dialogs.FileLoadViewModel(Path.GetFileName(filePath), document.Settings.InsertionUnits, readResult.Report.Warnings, document.Blocks.Count + readResult.Document.Blocks.Count, underlays.Layers.Count(), new string[2] { Strings.Get("Prompt.ChooseReference"), Strings.Get("Prompt.IgnoreCo") }, document.Settings.XClip.Enabled, underlays.Layers.Count() > 0, unresolved.RevitCheckable, ReferenceResolver.HasKnownAlias(unresolved.Requested))).ShowAsync(this);
                                // When the dialog is cancelled, the loaded document is dropped and
                                // the current one stays active.
                                if (outcome.Kind != JalteTia.App.Dialogs.FileLoadKind.Cancel)
                                {
                                    underlays.Apply(document.Blocks, document.XClip, outcome.Menu, AutoXClip: outcome.AutoXClip);
                                    if (unresolved.Blocks.Count > 0 && ReferenceResolver.Attach(document, unresolved, outcome.Browse, outcome.Decisions))
                                    {
                                        await OfferConsolidationAsync(document);
                                    }
                                    OpenLoaded(document);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            string failedPath = filePath;
                            await new JalteTia.App.Dialogs.FileLoadDialog(new JalteTia.App.Dialogs.FileLoadViewModel(Path.GetFileName(failedPath), null, Array.Empty<string>(), 0, 0, new string[1] { Strings.Get("Prompt.TryAnother") }, false, false, Array.Empty<string>())
                            {
                                Failed = true,
                                FailureMessage = ex.Message
                            }).ShowAsync(this);
                            // After a read failure, a blank document is attached, preserving
                            // history, so the window never shows a half-loaded drawing.
                            OpenLoaded(new Document());
                        }
                    }
                    // These steps run after both the snapshot path and the load path. They run
                    // even after a failure or a cancel, so the panels resync with whatever
                    // document is active.
                    RunOrDefer(PushCivilDocument);
                    PushActiveDrawingFile();
                    ActiveMapFile();
                    FileWebRestore(snapshot);
                    Dispatcher.UIThread.Post(delegate
                    {
                        // Fitting is posted at Background priority so it runs after the new
                        // document has been attached and laid out.
                        FitInitialView(this);
                    }, DispatcherPriority.Background);
                    // This is the last step, so compaction happens once the previous document's
                    // references have been released.
                    ReclaimAfterLoad(_reclaimThresholdBytes);
                    break;
                }
            }
            catch (Exception ex)
            {
                AppLog.Error(Strings.Get("File.OpenFailed"), ex);
            }
            finally
            {
                _opening = false;
                // Runs even when the open was cancelled or failed. At this point path can be null.
                AddOpenDrawing(path);
                EndBusy(token);
            }
        }
        else
        {
            _opening = false;
        }
    }

    public async Task RegenAsync()
    {
        try
        {
            _editor.Hide();
            _document.MarkGeometryChanged();
            Center();
            // The choice between building a fresh snapshot and reusing an existing one depends on
            // CacheLog.IncludeImageSizes.
            DisplayList value = DisplayListBuilderFor(CacheLog.IncludeImageSizes).Build(_document, GaW.DisplayList?.Space ?? _document.ModelSpace);
            ConcurrentDictionary<string, PaneRender> panes = _paneRenders;
            using CancellationTokenSource cancellation = new CancellationTokenSource();
            // Bh runs on a worker thread so the UI stays responsive while the backdrop is built.
            var behind = await Task.Run(MapBehindCanvas);
            await Preview.Shared.WarmAsync(ref _warmList, ref _warmGeneration, cancellation, DisplayBehindCanvas(value, behind, panes, _drafting, value.Settings, _editor.TextMeasurer), panes, _drafting, value.Settings, _editor.TextMeasurer);
        }
        catch (Exception exception)
        {
            AppLog.Error(Strings.Get("Error.CouldNotRegen"), exception);
            return;
        }
        WriteLine(Strings.Get("Prompt.RegenComplete"));
    }

    public void ShowPropertiesPanel(bool? visible = null)
    {
        Docking.SetVisible(cpk.iqh.ap(), visible ?? ShouldShowPanel(cpk.iqh.ap()));
    }

    private bool ShouldShowPanel(string panelName)
    {
        // Shows the panel when StartPage is visible or the panel is currently hidden. Otherwise, it
        // toggles the panel off.
        return StartPage.IsVisible || !Docking.IsVisible(panelName);
    }

    /// <summary>
    /// Every handler added in AttachDocument must be removed here. Otherwise the old document keeps
    /// this window alive and keeps raising events into it.
    /// </summary>
    private void DetachDocument()
    {
        if (_document == null)
        {
            return;
        }
        DetachDocumentEvents(_document);
        _document.Changed -= OnDocumentChanged;
        _document.SpaceChanged -= OnDocumentSpaceChanged;
        _document.SpaceChanged -= OnDocumentActiveChanged;
        _document.LayoutsChanged -= OnLayoutsChanged;
        _document.ModifiedChanged -= OnDocumentModifiedChanged;
        _document.GeoLocationChanged -= OnDocumentGeoLocationChanged;
        _document.UnitsChanged -= OnDocumentUnitsChanged;
        EditorSession session = _editor;
        if (session != null)
        {
            // The select-similar and match-properties settings are kept so the next session for a
            // new document starts with them.
            _selectSimilarMode = session.SelectSimilarMode;
            _matchProperties = session.MatchProperties;
        }
        _document = null;
        _editor = null;
        _nextAutoSaveUtc = null;
        UpdateTitle();
    }

    /// <summary>
    /// Attaching without first calling DetachDocument would leave the previous document's handlers
    /// subscribed.
    /// </summary>
    private void AttachDocument(Document doc)
    {
        _document = doc;
        _nextAutoSaveUtc = null;
        LoadDocumentGridSnap(doc);
        // Zero or a negative value leaves the document's own undo depth unchanged.
        if (_settings.Editing.UndoLevels > 0)
        {
            doc.Undo.Levels = _settings.Editing.UndoLevels;
        }
        GeoPerimeter.EnsureReactor();
        TerrainSurfaces.EnsureReactor();
        // The writer is set only once, so a writer that was assigned earlier is never replaced.
        if (PlanDwgFiles.Writer is null)
            PlanDwgFiles.Writer = SaveDwg;
        // The preview callback reads _editor when it is called, not when it is created. This means it
        // always sees the session assigned here.
        _editor = new EditorSession(doc, _editorUi, () => GaW.DisplayList!, _drafting)
        {
            TextMeasurer = _textEngine,
            Defaults = _defaults,
            WriteDrawing = JalteTia.IO.DrawingFiles.Write,
            ReadDrawing = JalteTia.IO.DrawingFiles.Read,
            HatchPatterns = HatchPatterns,
            LineTypes = LineTypes,
            Spelling = Spelling,
            SelectSimilarMode = _selectSimilarMode,
            MatchProperties = _matchProperties,
            AnnotationHeights = AnnotationHeights.From(_options.AnnotationHeights)
        };
        _editorUi.Session = _editor;
        ApplyModelViewBackgroundColor(); // settings changes now regen the open editor
        RefreshLayerViews();            // font picker tracks the open document
        Dispatcher.UIThread.Post(RefreshColorMenus);
        doc.Changed += OnDocumentChanged;
        doc.SpaceChanged += OnDocumentSpaceChanged;
        doc.SpaceChanged += OnDocumentActiveChanged;
        doc.LayoutsChanged += OnLayoutsChanged;
        doc.ModifiedChanged += OnDocumentModifiedChanged;
        doc.GeoLocationChanged += OnDocumentGeoLocationChanged;
        OnDocumentGeoLocationChanged(doc, EventArgs.Empty);   // the georeference of the drawing now attached (nothing else set it on open or tab switch)
        doc.UnitsChanged += OnDocumentUnitsChanged;
        UpdateNotPreservedBadge(); // sync menu, ruler and messages
        // The precision is held to 0–8 digits. For example, a stored value of 12 is used as 8, and
        // -1 is used as 0.
        _linearUnitPrecision = Math.Clamp(doc.Settings.LinearUnitPrecision, 0, 8);
        AttachDocumentEvents(doc);
        UpdateGeoSystemButton();
        RefreshUrbanTab();
        UpdateReurbContextualTab();
        UpdateSurfaceContext();
        UpdateTitle();
        // Subscribed through RunOrDefer, so during a deferred batch the layer hook is added only
        // when the batch is flushed.
        RunOrDefer(() => doc.LayersChanged += delegate
        {
            RefreshLayerControls();
        });
    }

    /// <summary>
    /// Starts or extends a batch. Each call restarts the two-second timer, so the batch flushes two
    /// seconds after the last call.
    /// </summary>
    internal void BeginDeferredActions()
    {
        if (_deferredActions == null)
        {
            _deferredActions = new List<Action>();
        }
        if (_deferredActionsTimer == null)
        {
            _deferredActionsTimer = new DispatcherTimer(TimeSpan.FromSeconds(2.0), DispatcherPriority.Background, (_, _) => FlushDeferredActions());
        }
        _deferredActionsTimer.Stop();
        _deferredActionsTimer.Start();
    }

    /// <summary>
    /// While a batch is open, actions are queued in order. Otherwise they run immediately.
    /// </summary>
    internal void RunOrDefer(Action action)
    {
        List<Action> pending = _deferredActions;
        if (pending != null)
        {
            pending.Add(action);
            return;
        }
        action();
    }

    internal void FlushDeferredActions()
    {
        _deferredActionsTimer?.Stop();
        List<Action> pending = _deferredActions;
        if (pending == null)
        {
            return;
        }
        // The list is cleared before the actions run, so any RunOrDefer call made inside an action
        // runs immediately instead of being queued into the list being enumerated.
        _deferredActions = null;
        foreach (Action item in pending)
        {
            item();
        }
    }

    private void CloseGeoAreals(Document doc)
    {
        EditorSession session = _editor;
        // TryAdd records each document once, so geo areals are closed at most once per document.
        // Nothing happens without a session.
        if (session == null || !_geoArealsClosed.TryAdd(doc, new object()))
        {
            return;
        }
        try
        {
            int closed = GeoPerimeter.CloseAll(session);
            if (closed > 0)
            {
                WriteLine(string.Format(Strings.Get("Prompt.ClosedCadGeoAreals"), closed));
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException || ex is ArgumentException)
        {
            AppLog.Error("GeoAreals — could not close the drawing's GeoAreals.", ex);
        }
    }
}
