using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using JalteTia.App.Controls;
using JalteTia.App.Dialogs;
using JalteTia.App.Services;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Model;
using JalteTia.Editor;

namespace JalteTia.App;

/// <summary>MainWindow members the other parts call: sizes and limits, dock-panel handlers, the window's mode variables, the assistant's autosave, the command history's fade and point-file reading.</summary>
public partial class MainWindow
{
    // --- joins: the same thing under the name other parts use ---
    private static RibbonItem RibbonButton(string label, string command, string icon, string? tip) => Item(icon, command, label, tip);
    private bool ShowBusy(BusyWindow busy) => ShowBusyOnce(busy);
    private static BusyWindow ShowBusy(string text, bool cancellable) => CreateBusyWindow(text, cancellable);
    private static BusyWindow ShowBusyWindow(string text, bool cancellable) => CreateBusyWindow(text, cancellable);
    private static BusyWindow OpenBusyWindow(string text, bool cancellable) => CreateBusyWindow(text, cancellable);
    internal Task<T> RunBusy<T>(BusyWindow busy, Func<IProgress<WorkProgress>, CancellationToken, T> work) => RunBusyAsync(busy, work);

    /// <summary>The option values and theme keys the assistant settings are read under.</summary>
    private static class Settings
    {
        public const string AssistantModeDefault = nameof(AssistantModeDefault);
        public const string AssistantModeSama = nameof(AssistantModeSama);
        public const string AssistantModeCustom = nameof(AssistantModeCustom);
        public const string KeyAssistantGhostColorReplace = nameof(KeyAssistantGhostColorReplace);
        public const string KeyAssistantGhostColorCreate = nameof(KeyAssistantGhostColorCreate);
        public const string KeyAssistantGhostColorAdd = nameof(KeyAssistantGhostColorAdd);
    }

    /// <summary>A context-menu entry that runs <paramref name="action"/>, showing its shortcut and icon.</summary>
    private static MenuItem MenuCommand(string header, Action action, string? gesture, string? icon)
    {
        var item = new MenuItem { Header = header };
        if (gesture is not null) item.InputGesture = KeyGesture.Parse(gesture);
        if (icon is not null) item.Icon = new Icon { Kind = icon };
        item.Click += (_, e) =>
        {
            e.Handled = true;
            action();
        };
        return item;
    }

    private Task<string?> ShowMessageAsync(MessageRequest request) => ShowMessage(request);
    private Task<string?> ShowMessageAsync(Window owner, MessageRequest request) => ShowMessage(request);

    // --- sizes and limits named by their callers ---
    private const int QpGap = 16;
    private const int QpFixedHeight = 48;
    private const int MaxRecentFiles = 50;
    private const int MaxCachedTiles = 512;
    private const double MaxGeoGapCm = 20;
    private const int MaximumCliPromptLines = 10;
    private const int MinHistoryHeight = 50;
    private const double UiGapLogMs = 250;
    private const int MentionMaxChars = 4000;
    private const int ThumbnailWidth = 256;
    private const int ThumbnailHeight = 192;
    private const int TextDisplayCost = 200;

    /// <summary>The references panel (its own dock panel, made in the dock set-up).</summary>
    private ExternalReferencesPanel? _reportPanel;

    /// <summary>Nothing in the window draws at a reduced rate, so there is nothing to lift before a question.</summary>
    internal void ThrottleOff() { }

    /// <summary>Writes a drawing setting of the open document when it changes, marking the document modified.</summary>
    private void SetOption<T>(Func<DrawingSettings, T> get, Action<DrawingSettings, T> set, T value)
    {
        if (_document is null || EqualityComparer<T>.Default.Equals(get(_document.Settings), value)) return;
        set(_document.Settings, value);
        _document.MarkModified();
    }

    /// <summary>Runs a hatch command (or a hatch option typed as a command) from the hatch panel.</summary>
    private void StartHatchCommand(string command)
    {
        RunCommand(command);
        GBO.Focus();
    }

    /// <summary>The open document and its editor session; says so on the command line when there is none.</summary>
    private bool TryGetActiveSession(
        [NotNullWhen(true)] out Document? document,
        [NotNullWhen(true)] out EditorSession? session,
        bool report = true)
    {
        document = _document;
        session = _editor;
        if (document is not null && session is not null) return true;
        if (report) WriteLine(Lang.Cad.NoActiveDrawing);
        return false;
    }

    private bool TryGetSession([NotNullWhen(true)] out Document? document, [NotNullWhen(true)] out EditorSession? session, bool report = true)
        => TryGetActiveSession(out document, out session, report);
    private bool TryGetEditableDocument([NotNullWhen(true)] out Document? document, [NotNullWhen(true)] out EditorSession? session, bool report = true)
        => TryGetActiveSession(out document, out session, report);
    private bool TryDocument([NotNullWhen(true)] out Document? document, [NotNullWhen(true)] out EditorSession? session, bool mutates = true)
        => TryGetActiveSession(out document, out session, true);

    private Task<string?> ShowDialogAsync(Window owner, MessageRequest request) => ShowMessage(request);

    /// <summary>An information box: the title and the message as its heading.</summary>
    private Task<string?> ShowInfo(string title, string message) => ShowMessage(new MessageRequest
    {
        Title = title,
        Heading = message,
        Icon = MessageIcon.Info,
    });

    // --- dock panels shown: each reloads what it lists ---
    private void OnGeoPanelShown() => _geoPanel?.Reload();
    private void OnBlocksPanelShown() => _blocksPanel?.Reload();
    private void OnReportPanelShown() => _reportPanel?.Refresh();

    /// <summary>The urban panel, once made.</summary>
    private UrbanPanel? _urbanPanel;

    /// <summary>A watched layer's state changed (name, on/off, lock): the layer lists show it again.</summary>
    private void OnWatchedLayerChanged(object? sender, EventArgs e)
    {
        Gar.Reload();
        _layerManager?.Reload();
    }

    private void OnTextFindWindowClosed(object? sender, EventArgs e) => textFindWindow = null!;
    private void OnGallebexBrowserWindowClosed(object? sender, EventArgs e) => gallebexBrowserWindow = null!;

    /// <summary>The layout menu's "show layout tabs" entry: turns the tabs back on.</summary>
    private void OnLayoutTabsMenuItemClick(object? sender, RoutedEventArgs e) => SetLayoutTabsVisible(true);

    // --- the window's own mode variables (FANGLE, the note mode, the ortho mode): stored and shown on the status bar ---
    private void SetFangle(int value)
    {
        _fangle = value;
        RefreshStatusBarToggles();
    }

    private void SetOsmode(int value)
    {
        _osmode = value;
        RefreshStatusBarToggles();
    }

    private void SetModeOrtho(int value)
    {
        _modeOrtho = value;
        RefreshStatusBarToggles();
    }

    /// <summary>Makes a settings profile current and reloads the preferences from it; the error text, or null.</summary>
    private Task<string?> SetCurrentProfileAsync(string name)
    {
        var error = Profiles.SetCurrent(name);
        if (error is null) LoadPreferences();
        return Task.FromResult(error);
    }

    /// <summary>The options window's help, as the host set it.</summary>
    private void ShowHelp() => OptionsHelp?.Invoke();

    private void OnShowStartPage(object? sender, RoutedEventArgs e) => ShowStartPage(true);

    /// <summary>Selects the given entities on the canvas.</summary>
    private void SelectEntities(IReadOnlyList<JalteTia.Core.Entities.Entity> entities)
    {
        GaW.SetSelection(entities);
        GaW.InvalidateVisual();
    }

    /// <summary>TRANSPARENCYDISPLAY: the drawing setting, its status-bar toggle and the canvas follow.</summary>
    private void SetTransparencyDisplay(bool on)
    {
        SetOption(s => s.TransparencyDisplay, (s, v) => s.TransparencyDisplay = v, on);
        UpdateStatusToggles();
        GaW.InvalidateVisual();
    }

    // --- licensed documents, asked SIGEF zones, the assistant engine ---
    /// <summary>Documents opened while export was allowed: they may be saved without asking the gate again.</summary>
    private readonly ConditionalWeakTable<Document, Document> _licensedDocs = new();
    /// <summary>Documents whose SIGEF zone has been asked already this session.</summary>
    private readonly ConditionalWeakTable<Document, object> _sigefZoneAsked = new();
    /// <summary>The assistant engine, made on first use.</summary>
    private JalteTia.Assistant.Mcp.AssistantEngine? _assistant;

    // --- the assistant's autosave of the drawings it made ---
    private void OnAiAutosaveTick(object? sender, EventArgs e) => CollectAiAutosavePaths();

    /// <summary>Deletes an assistant autosave file; a failure is only logged.</summary>
    private static void TryDeleteAiAutosaveFiles(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("AI autosave: " + path + ": " + ex.Message);
        }
    }

    /// <summary>The assistant autosaves still on disk in the session folder, with their drawing names.</summary>
    private static IEnumerable<(string Path, string Label)> PendingAiAutosavePaths() =>
        AiAutosaveFolder is { } folder && Directory.Exists(folder)
            ? Directory.GetFiles(folder).Select(path => (path, Path.GetFileNameWithoutExtension(path)))
            : [];

    private IReadOnlyList<string> PendingAiAutosaves() => [.. PendingAiAutosavePaths().Select(p => p.Path)];

    /// <summary>The pick result of a pick that was cancelled or found nothing.</summary>
    private static readonly UserPickResult NoPick = new(false, Array.Empty<JalteTia.Core.Geometry.Vector3d>(), Array.Empty<JalteTia.Core.Entities.Entity>(), null);

    /// <summary>A project model of some drawing changed: the documents panel lists it again.</summary>
    private void OnPackagedModelChanged(string drawingPath) => Dispatcher.UIThread.Post(RefreshDocumentsPanel);

    /// <summary>The window closed: the autosave timer stops.</summary>
    private void OnSessionClosed(object? sender, EventArgs e)
    {
        if (_autoSaveTimer is null) return;
        _autoSaveTimer.Stop();
        _autoSaveTimer.Tick -= OnAutoSaveTick;
    }

    // --- the geo panels follow the canvas ---
    /// <summary>The queued refresh of the geo panels (see ScheduleGeoPanelRefresh).</summary>
    private void RefreshGeoPanels()
    {
        geoPanelRefreshQueued = false;
        _geoPanel?.Reload();
        _sigefTablePanel?.Reload();
    }

    private void OnCanvasSelectionChanged(object? sender, EventArgs e) => ScheduleGeoPanelRefresh();

    /// <summary>Unhooks what HookGeoEvents hooked.</summary>
    private void OnGeoWindowClosed(object? sender, EventArgs e)
    {
        JalteTia.Assistant.Engineering.GeoGlebas.ActiveChanged -= OnActiveGlebaChanged;
        GaW.SelectionChanged -= OnCanvasSelectionChanged;
    }

    // --- grip menu and renderer (HookGripEvents, the display set-up) ---
    private void OnHoverGripChanged(object? sender, EventArgs e) => UpdateGripHover();

    /// <summary>The delayed close of the grip menu is due.</summary>
    private void OnGripMenuTimerTick(object? sender, EventArgs e)
    {
        _gripMenuCloseTimer?.Stop();
        CloseGripMenu();
    }


    // --- the floating command history's fade (InitializeRecentHistoryFade) ---
    private void OnCommandLinePointerEntered(object? sender, PointerEventArgs e) => ShowRecentHistory();
    private void OnRecentHistoryTimerTick(object? sender, EventArgs e) => HideRecentHistoryAfterHold();

    /// <summary>A work item finished (posted from OnWorkFinished): it joins the work log and the bar follows.</summary>
    private void RecordFinishedWork(JalteTia.Core.Work.WorkItem item, WorkRecord record)
    {
        WorkLog.Add(record);
        UpdateWorkBar();
    }

    /// <summary>The status-bar text.</summary>
    private void UpdateStatus(string text) => StatusText.Text = text;

    /// <summary>The assistant remembers profile values for the geo documents: they join the stored profile defaults.</summary>
    private void RememberProfile(IReadOnlyDictionary<string, string> values) => UpdateOptions(options =>
    {
        foreach (var (key, value) in values) options.GeoProfile[key] = value;
    });

    /// <summary>The queued refresh of the surfaces panel (see ScheduleSurfacesRefresh).</summary>
    private void RefreshSurfacesDeferred()
    {
        _surfacesRefreshPending = false;
        SurfacesPanel?.Refresh();
    }

    /// <summary>The layer palette and manager list the document's layers again.</summary>
    private void RefreshLayerControls()
    {
        Gar.Reload();
        _layerManager?.Reload();
    }

    /// <summary>Pins a start-page file, or unpins it when pinned.</summary>
    private void TogglePin(string path) => SetPinned(path, !IsPinned(path));

    // --- point files as the readers take them ---
    private static (string Name, string Path) ReadPointFileText(string path) => (Path.GetFileName(path), path);
    private static (string, byte[]) ReadPointFileBytes(string path) => (Path.GetFileName(path), File.ReadAllBytes(path));

    /// <summary>Crash recovery keeps a copy of every drawing with unsaved changes.</summary>
    private static bool NeedsRecoveryCopy(DrawingTab tab) => tab.IsModified;

    /// <summary>The editor took long to react to an input: logged.</summary>
    private static void ReportSlowReaction(string what, TimeSpan took) =>
        AppLog.Warn(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"slow reaction: {what} took {took.TotalMilliseconds:0} ms"));

    /// <summary>The floating recent history is showing (it has not faded after its hold).</summary>
    private bool RecentHistoryVisible => !RecentHistoryFaded;

    /// <summary>Zooms the canvas to the points, padded like ZoomToEntities.</summary>
    private void ZoomToPoints(IEnumerable<JalteTia.Core.Geometry.Vector3d> points)
    {
        var extents = JalteTia.Core.Geometry.BoundingBox3d.FromPoints(points);
        if (extents.IsEmpty) return;
        var margin = Math.Max(Math.Max(extents.Max.X - extents.Min.X, extents.Max.Y - extents.Min.Y) * 0.1, 0.001);
        GaW.ZoomWindow(extents.Min.X - margin, extents.Min.Y - margin, extents.Max.X + margin, extents.Max.Y + margin);
    }

    /// <summary>A geo card just created, which the style dialog takes before the selection (used once).</summary>
    private JalteTia.Core.Entities.Insert? _newCard;
    /// <summary>A card block picked ahead, which the next card pick takes (used once).</summary>
    private JalteTia.Core.Entities.Insert? _pendingCardInsert;

    // --- the assistant panel's hooks (EnsureAssistantPanel) ---
    /// <summary>Shows the assistant's proposed changes on the canvas in the ghost colours.</summary>
    private IDisposable ShowAssistantGhost(JalteTia.Core.Model.Editing.TrialChanges changes) => GaW.ShowAssistantGhost(changes, GetAssistantGhostColors());

    /// <summary>Zooms to the ghost the assistant shows, if any.</summary>
    private void ZoomToAssistantGhost()
    {
        if (GaW.AssistantGhostBounds is { } bounds) ZoomToPoints([bounds.Min, bounds.Max]);
    }

    /// <summary>The panel's options link opens the options window.</summary>
    private void OpenAssistantOptions() => _ = OnOptionsAsync();

    /// <summary>A tile source set in place of Google's (see GeoTileSource); none by default.</summary>
    private JalteTia.Assistant.Engineering.Imagery.ITileSource? _geoTileSource;

    /// <summary>The view compass follows its size setting and the view's size.</summary>
    private void UpdateCompassScale() =>
        _compass.Scale = CompassScale(Math.Clamp(_options.NavCubeSize, 0, 4), GaW.Bounds.Width, GaW.Bounds.Height);

    private void OnViewSizeChanged(object? sender, SizeChangedEventArgs e) => UpdateCompassScale();

    /// <summary>Opens the page setup for a layout when the option to do so for new layouts is on.</summary>
    private Task ShowPageSetupOnCreateAsync(Layout layout) =>
        _options.LayoutPageSetupOnNew ? ShowPageSetupAsync(layout) : Task.CompletedTask;

    /// <summary>The custom scales dialog's list becomes the stored custom scales.</summary>
    private static void StoreCustomScales(JalteTia.Rendering.Settings.JalteTiaSettings.OptionsSection options, CustomScalesWindow dialog) =>
        options.CustomScales = dialog.Scales.ToList();

    // --- the options window's profile export/import paths ---
    /// <summary>Asks where to write an exported settings profile (a JSON file named after it); null when cancelled.</summary>
    private async Task<string?> PickExportPathAsync(string name)
    {
        var file = await StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
        {
            SuggestedFileName = name,
            DefaultExtension = "json",
        });
        return file?.TryGetLocalPath();
    }

    /// <summary>Asks for a settings profile file to import; null when cancelled.</summary>
    private async Task<string?> PickImportPathAsync()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions { AllowMultiple = false });
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    /// <summary>The SIGEF browser session's state, for the options page.</summary>
    private static string SigefSessionStatus() =>
        JalteTia.App.Services.Sigef.SigefBrowserProfile.Status(JalteTia.App.Services.Sigef.SigefSite.Current.ProfileFolder);
}
