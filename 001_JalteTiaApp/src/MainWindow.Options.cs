using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Security;
using System.Text.Json;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using JalteTia.App.Dialogs;
using JalteTia.App.Services;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Work;
using JalteTia.Editor;
using JalteTia.Geo.Points;
using JalteTia.Geo.Sigef;
using JalteTia.Rendering.Settings;

namespace JalteTia.App;

/// <summary>Application preferences, the options dialog's host and the long-work progress bar</summary>
public partial class MainWindow
{
    /// <summary>
    /// Scales from settings are used only when the list is non-empty and every entry is at least
    /// GeoSheet.MinScale. Otherwise the built-in defaults apply, so one bad entry discards the
    /// whole saved list.
    /// </summary>
    static IReadOnlyList<int> GeoScales(JalteTiaSettings.OptionsSection o)
    {
        return o.GeoSheetScales is { Count: > 0 } s && s.All(v => v >= GeoSheet.MinScale)
            ? Canonical(s)
            : GeoSheet.DefaultScales;

        // Sorts the scales ascending and drops duplicates, so a saved list of 5000, 1000, 5000
        // becomes 1000, 5000.
        static IReadOnlyList<int> Canonical(List<int> s)
        {
            var list = new List<int>();
            list.AddRange(s.Distinct().Order());
            IReadOnlyList<int> result = list;

            return result;
        }
    }

    /// <summary>The gap repainted regions must keep between neighbours (cm) -- settings, default 4.5</summary>
    static double GeoGap(JalteTiaSettings.OptionsSection o) =>
        o.GeoSheetMinGap is { } g && g >= 0.5 && g <= MaxGeoGapCm ? g : 4.5;

    /// <summary>The size the limits mark shows, in millimetres -- settings, default 6</summary>
    static double GeoLimitMark(JalteTiaSettings.OptionsSection o) =>
        o.GeoLimitMarkMm is { } m && m is >= 1 and <= 30 ? m : 6;

    /// <summary>The cadastre tolerance -- settings, default 0.5 m</summary>
    static double GeoTolerance(JalteTiaSettings.OptionsSection o) =>
        o.CadastroTolerance is { } t && t is > 0 and <= 10 ? t : 0.5;

    /// <summary>Push the saved preferences onto the vertex renumbering defaults: the credential,
    /// the field separator and the digits count new points are written with. A blank or invalid
    /// credential is left empty</summary>
    static void GeoPointDefaults(JalteTiaSettings.OptionsSection o)
    {
        VertexRenumber.Defaults = new VertexRenumberOptions
        {
            Credential = SigefCatalog.IsCredential(o.GeoCredential) ? o.GeoCredential.Trim().ToUpperInvariant() : string.Empty,
            Separator = o.GeoVertexSeparator ? SigefModel.Default.Vertex.SepField : string.Empty,
            Digits = Math.Clamp(o.GeoVertexDigits, 1, SigefModel.Default.Vertex.NumCharSeq),
        };
    }

    /// <summary>Every effect of the options' Apply: re-points the font search at the saved lists,
    /// takes the hatch pattern and linetype files and the auto-save settings, and saves the
    /// changed sections to the settings file</summary>
    void ApplyOptions(OptionsState s)
    {
        // SequenceEqual compares in order, so reordering a search list counts as a change. A
        // change in any of these three lists marks the fonts section for saving.
        var fonts = !_settings.Fonts.ShxSearchPaths.SequenceEqual(s.ShxPaths)
            || !_settings.Fonts.TrueTypeSearchPaths.SequenceEqual(s.TrueTypePaths)
            || !_options.SupportPaths.SequenceEqual(s.SupportPaths);

        var editing = _settings.Editing;
        var patternsChanged = !_settings.ResolvedHatchPatternFiles().SequenceEqual(s.PatternFiles);
        var linesChanged = !_settings.ResolvedLineTypeFiles().SequenceEqual(s.LineTypeFiles);
        var defaultAutoSave = Path.Combine(Path.GetTempPath(), "JalteTia-AutoSave");
        // A blank folder, or one naming the default temp folder, is stored as null. The saved
        // setting then keeps following the temp path instead of pinning one machine's path.
        var autoSave = string.IsNullOrWhiteSpace(s.AutoSaveFolder) || SameFolder(s.AutoSaveFolder, defaultAutoSave)
            ? null : s.AutoSaveFolder;
        // Pattern and linetype lists live in the editing section, so changing them also forces
        // that section to be saved.
        var autoSaveChanged = patternsChanged || linesChanged || autoSave != editing.AutoSaveFolder
            || s.AutoSaveMinutes != editing.AutoSaveMinutes;

        _settings.Fonts.ShxSearchPaths = s.ShxPaths.ToList();
        _settings.Fonts.TrueTypeSearchPaths = s.TrueTypePaths.ToList();
        if (patternsChanged)
        {
            editing.HatchPatternFiles = s.PatternFiles.ToList();
            // Clearing the loaded library makes the next use reload it from the new file list.
            _hatchPatterns = null;
        }
        if (linesChanged)
        {
            editing.LineTypeFiles = s.LineTypeFiles.ToList();
            // Clearing the loaded linetypes makes the next use reload them from the new file list.
            _lineTypes = null;
        }
        editing.AutoSaveFolder = autoSave;
        editing.AutoSaveMinutes = s.AutoSaveMinutes;
        // The effective folder falls back to the default when the stored value is null.
        AutoSaveFolder = autoSave ?? defaultAutoSave;

        // When the settings file failed to load, the new values still take effect in memory, but
        // nothing is written to that file.
        if (_settings.LoadError != null)
        {
            return;
        }
        // Only I/O, access and JSON failures are caught and reported. Any other exception leaves
        // this method.
        try
        {
            if (fonts)
            {
                JalteTiaSettings.SaveSection(_settings.WritablePath, "fonts", _settings.Fonts);
                WriteLine("Options applied and saved.");
            }
            if (autoSaveChanged)
            {
                JalteTiaSettings.SaveSection(_settings.WritablePath, "editing", editing);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            AppLog.Error("Could not write " + _settings.WritablePath, ex);
            WriteLine("Could not write " + _settings.WritablePath + ": " + ex.Message);
        }
    }

    /// <summary>Whether two folder paths name the same folder (case-insensitively, ignoring any
    /// trailing separator).</summary>
    static bool SameFolder(string a, string b) =>
        string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'),
                      Path.GetFullPath(b).TrimEnd('\\', '/'),
                      StringComparison.OrdinalIgnoreCase);

    /// <summary>The Units dialog builder</summary>
    public Func<DrawingUnitSettings, Window>? UnitsDialog { get; set; } = settings => new UnitsWindow(settings);

    /// <summary>The options section the options host edits in memory</summary>
    internal JalteTiaSettings.OptionsSection PreferenceOptions => _options;

    /// <summary>Builder for the input search options dialog</summary>
    internal Func<JalteTiaSettings.OptionsSection, Window>? InputSearchOptionsDialog { get; set; }

    void OnDrawingChanged(object? sender, EventArgs e)
    {
        // Changes from any drawing but the current server are ignored.
        if (sender != Server)
        {
            return;
        }
        // Linear precision from the drawing is held to 0 through 8 decimal places.
        PrecisionSensitive = Math.Clamp(Server.Settings.LinearUnitPrecision, 0, 8);
        UpdateTitle();
        RefreshTablesPane();
    }

    /// <summary>Builds a fresh options host wired to this window's store, profiles, appearance
    /// factories, and the SIGEF session and update hooks</summary>
    public OptionsHost CreateOptionsHost()
    {
        var host = new OptionsHost
        {
            CurrentDrawing = DrawingName,
            Apply = ApplyOptionsAsync,
            Current = CurrentOptions,
            Profiles = Profiles,
            SetCurrentProfile = SetCurrentProfileAsync,
            GraphicsConfig = ShowGraphicsConfigAsync,
            CompanyBrand = () => EditCompanyBrandAsync(),
            RestoreInterfaceLayout = RestoreDefaultInterfaceLayout,

            // the SIGEF session's state for the options page
            SigefSession = SigefSessionStatus,
            SigefSessionClear = ClearSigefProfileAsync,

            // the update check: status text for the Updates page, and a manual check
            UpdateStatus = UpdateStatusText,
            CheckUpdates = async () => await CheckUpdatesNowAsync(),
            // The device name is appended only when the renderer name doesn't already contain it, so
            // it never appears twice.
            GraphicsSummary = string.Concat($"Using \"{GaW.ActiveRenderer}"
                + (GaW.RendererDevice is { Length: > 0 } device
                    && !GaW.ActiveRenderer.Contains(device, StringComparison.OrdinalIgnoreCase)
                    ? $" ({device})" : string.Empty)
                + $"\" on Graphics3D. Compositional visual rendering is {JalteTia.App.Services.PresentationSetup.ChosenAdapter ?? "off"}."),
            FileAssociation = FileAssociationCommand,

            Help = ShowHelp,
            AssistantStatus = AssistantStatusAsync,
            AssistantReconnect = ReconnectAssistantAsync,
            AssistantDisconnect = DisconnectAssistantAsync,
            MapsKeyTail = GetUserMapsKeyTail,
            UmbrellaMapsKeyAvailable = UmbrellaMapKeyAvailable,
            SaveMapsKey = SetGoogleMapsKey,
            TestMapsKey = TestMapsKeyAsync,
            PickPath = PickPathAsync,
            PickExportPath = PickExportPathAsync,
            PickImportPath = PickImportPathAsync,
            Database = async (name, parent) => await PickCatalogueAsync(name, parent),
            CardStyles = async (name, loaded, parent) => await PickCardStyleAsync(name, loaded, parent),
            TableModels = async (name, loaded, parent) => await PickTableModelAsync(name, loaded, parent),
            StampModels = async (name, loaded, parent) => await PickStampModelAsync(name, loaded, parent),
        };
        return host;
    }

    /// <summary>Opens the first file found at the same relative place in the application folder
    /// or one of its parents</summary>
    static void OpenBundledFile()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            var path = Path.Combine(dir.FullName, "<folder>", "<file>");
            if (File.Exists(path))
            {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                return;
            }
        }
    }

    /// <summary>UI thread stalls at or above the logging threshold, with the work they happened in</summary>
    public List<(double, string)> UiGaps { get; } = [];

    /// <summary>How long a work item runs before the progress bar shows it</summary>
    public TimeSpan WorkDelay { get; set; }

    /// <summary>The finished work items</summary>
    public List<WorkRecord> WorkLog { get; } = [];

    public bool WorkBarVisible => WorkBar.IsVisible;

    public string WorkBarText => WorkText.Text ?? string.Empty;

    /// <summary>The most recently started work item still running, or null</summary>
    public WorkItem? CurrentWork
    {
        get
        {
            lock (_workLock)
            {
                // With nested work, the latest started item is the one reported.
                return _activeWork.Count <= 0 ? null : _activeWork[^1].Item;
            }
        }
    }

    /// <summary>Hooks the long-work notifications and the window events the progress bar follows</summary>
    void WireWorkProgress()
    {
        // The priority is raised only when running on the UI thread and not inline. A refusal is
        // logged and the window carries on at normal priority.
        if (!BusyInline && Dispatcher.UIThread.CheckAccess())
        {
            try
            {
                Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;
            }
            catch (Exception ex) when (ex is ThreadStateException or SecurityException)
            {
                AppLog.Warn("Could not raise the UI thread priority: " + ex.Message);
            }
        }
        LongWork.Started += OnWorkStarted;
        LongWork.Finished += OnWorkFinished;
        WorkCancel.Click += OnCancelWorkClick;
        Closed += OnClosedStopWorkTracking;
        Opened += OnOpenedCreateBusyOverlay;
        // An existing slow-reaction handler is kept rather than replaced.
        if (EditorSession.SlowReactor == null)
        {
            EditorSession.SlowReactor = ReportSlowReaction;
        }
        _editorUi.WorkInline = IsWorkInline;
        _processor.Blocked = BlockedWorkTitle;
    }

    void OnWorkStarted(WorkItem item)
    {
        lock (_workLock)
        {
            _activeWork.Add(new ActiveWork(item));
            // The latency mode is saved only when the first item starts. Nested items therefore
            // can't overwrite the saved value with the low-latency mode, and the last item to
            // finish restores it.
            if (_activeWork.Count == 1)
            {
                _savedLatency = GCSettings.LatencyMode;
                try
                {
                    // The runtime may refuse this mode. The work then runs with the current mode
                    // unchanged.
                    GCSettings.LatencyMode = GCLatencyMode.SustainedLowLatency;
                }
                catch (InvalidOperationException)
                {
                }
            }
        }
        // Send priority starts the timer ahead of work already queued on the UI thread.
        Dispatcher.UIThread.Post(StartWorkTimer, DispatcherPriority.Send);
    }

    void OnWorkFinished(WorkItem item)
    {
        ActiveWork? active;
        lock (_workLock)
        {
            // An item that was never registered, or has already finished, produces no record and
            // no UI update.
            active = _activeWork.FirstOrDefault(w => w.Item == item);
            if (active != null)
            {
                _activeWork.Remove(active);
                if (_activeWork.Count == 0)
                {
                    try
                    {
                        GCSettings.LatencyMode = _savedLatency;
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
            }
        }
        if (active == null)
        {
            return;
        }
        var record = new WorkRecord(item.Title, item.Elapsed, active.Shown, active.MaxGapMs, item.IsCancellationRequested);
        Dispatcher.UIThread.Post(() => RecordFinishedWork(item, record), DispatcherPriority.Send);
    }

    void StartWorkTimer()
    {
        if (_workTimer == null)
        {
            // Ticks are due every 15 ms. Any longer gap between ticks is time the UI thread was
            // blocked.
            _workTimer = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(15) };
            _workTimer.Tick += OnWorkTimerTick;
        }
        if (!_workTimer.IsEnabled)
        {
            // Restarting resets the reference time, so the idle period while the timer was stopped
            // isn't logged as a stall.
            _lastTick = Stopwatch.GetTimestamp();
            _lastBusy = _lastTick;
            _workTimer.Start();
        }
        UpdateWorkBar();
    }

    /// <summary>One timer tick: measures the gap since the last one, charges it to the running
    /// work, logs long stalls and stops the timer once nothing has run for a while</summary>
    void MeasureUiGap()
    {
        var now = Stopwatch.GetTimestamp();
        var gap = Stopwatch.GetElapsedTime(_lastTick, now).TotalMilliseconds;
        _lastTick = now;
        bool busy;
        string? text = null;
        lock (_workLock)
        {
            // The gap is charged to every running item. The text ends up as that of the most
            // recently started item.
            foreach (var active in _activeWork)
            {
                active.MaxGapMs = Math.Max(active.MaxGapMs, gap);
                text = active.Item.Text;
            }
            busy = _activeWork.Count > 0;
        }
        if (busy)
        {
            _lastBusy = now;
        }
        if (gap >= UiGapLogMs)
        {
            // A stall with no running work is attributed to the last finished item, or to
            // "(nothing)" when none has finished.
            UiGaps.Add((gap, text ?? "after: " + (WorkLog.Count <= 0 ? "(nothing)" : WorkLog[^1].Title)));
            AppLog.Info(string.Create(CultureInfo.InvariantCulture, $"UI thread blocked for {gap:0} ms ({UiGaps[^1].Item2})"));
        }
        UpdateWorkBar();
        // The timer stops only after 1.5 s with no work and no active command, so short pauses
        // between items don't stop and restart it.
        if (!busy && Stopwatch.GetElapsedTime(_lastBusy, now) > TimeSpan.FromSeconds(1.5) && !_processor.IsCommandActive)
        {
            _workTimer?.Stop();
        }
    }

    /// <summary>Shows the most recent running work in the progress bar once it has run past
    /// <see cref="WorkDelay"/>, and hides the bar when nothing runs</summary>
    internal void UpdateWorkBar()
    {
        ActiveWork? active;
        lock (_workLock)
        {
            active = _activeWork.Count <= 0 ? null : _activeWork[^1];
        }
        // Once an item has been shown it stays shown, even while its elapsed time is still below
        // WorkDelay.
        if (active == null || !active.Shown && active.Item.Elapsed < WorkDelay)
        {
            // The bar is hidden only when nothing runs. An item still under the delay leaves the
            // bar as it is.
            if (active == null && WorkBar.IsVisible)
            {
                WorkBar.IsVisible = false;
                SetBusyCursor(false);
            }
            return;
        }
        active.Shown = true;
        var item = active.Item;
        WorkText.Text = item.IsCancellationRequested ? "Cancelling " + item.Title + "…" : item.Text + "…";
        var fraction = item.Fraction;
        WorkProgressBar.IsIndeterminate = double.IsNaN(fraction);
        if (!double.IsNaN(fraction))
        {
            WorkProgressBar.Value = fraction;
        }
        WorkPercent.Text = double.IsNaN(fraction)
            ? string.Empty
            : (fraction * UiGapLogMs).ToString("0", CultureInfo.InvariantCulture) + "%";
        WorkCancel.IsVisible = item.Cancellable;
        WorkCancel.IsEnabled = item.Cancellable && !item.IsCancellationRequested;
        var left = StatusBar.Bounds.Width - (string.IsNullOrEmpty(StatusText.Text) ? StatusText.Bounds.Width + 20 : 0);
        // The margin is only reset when it moves by more than half a unit, which avoids a layout
        // pass on every 15 ms tick.
        if (Math.Abs(WorkBar.Margin.Left - left) > 0.5)
        {
            WorkBar.Margin = new Thickness(Math.Max(0, left), 0, 0, 0);
        }
        if (!WorkBar.IsVisible)
        {
            WorkBar.IsVisible = true;
        }
        // The wait cursor shows only while cursor requests are outstanding.
        SetBusyCursor(_waitCursorRequests > 0);
    }

    void SetBusyCursor(bool busy)
    {
        if (busy)
        {
            _waitCursor ??= new Cursor(StandardCursorType.Wait);
            if (Cursor != _waitCursor)
            {
                Cursor = _waitCursor;
            }
        }
        else if (Cursor == _waitCursor && _waitCursor != null)
        {
            Cursor = null;
        }
    }

    void OnCancelWorkClick(object? sender, RoutedEventArgs e)
    {
        CancelCurrentWork();
    }

    /// <summary>Asks the current work item to stop; false when there is none or it can't be cancelled</summary>
    public bool CancelCurrentWork()
    {
        var item = CurrentWork;
        // Returns false when nothing runs, the item can't be cancelled, or a cancel was already
        // requested.
        if (item == null || !item.Cancellable || item.IsCancellationRequested)
        {
            return false;
        }
        item.Cancel();
        UpdateWorkBar();
        return true;
    }

    internal bool HeavyDisplayPending => _heavyDisplayPending;

    /// <summary>Whether a change is costly enough to redisplay that it is queued: many model
    /// space roots, or a few inserts whose blocks hold a lot of geometry</summary>
    static bool IsHeavyDisplayChange(DocumentChange change)
    {
        // A change touching enough roots is heavy without inspecting blocks.
        if (change.ModelSpaceEntities.Count >= HeavyDisplayRoots)
        {
            return true;
        }
        var count = change.ModelSpaceEntities.Count;
        // Between 65 and HeavyDisplayRoots roots, or with no roots, the change is treated as
        // light. The block scan below runs only for small changes.
        if (count > 64 || count == 0)
        {
            return false;
        }
        foreach (var entity in change.ModelSpaceEntities)
        {
            // Removed inserts are skipped since they won't be drawn.
            if (entity is Insert insert && !change.IsRemoved(entity))
            {
                long cost = 0;
                foreach (var child in insert.Block.Entities)
                {
                    // Polyline vertices, texts and hatches are weighted. For example, 30 hatches
                    // cost 60000, and that alone crosses the threshold.
                    cost += child switch
                    {
                        Polyline polyline => polyline.Vertices.Count,
                        MText or Text => TextDisplayCost,
                        Hatch => 2000,
                        _ => 1,
                    };
                    // Returning at the threshold stops the scan early instead of walking the rest
                    // of a large block.
                    if (cost >= 60000)
                    {
                        return true;
                    }
                }
            }
        }
        return false;
    }

    bool QueueHeavyDisplay(DocumentChange change)
    {
        // Once a drain is pending, every change is queued, light ones included, so changes are
        // redisplayed in order. Inline mode never queues a new heavy change.
        if (!_heavyDisplayPending && (BusyInline || !IsHeavyDisplayChange(change)))
        {
            return false;
        }
        _displayListQueue.Enqueue(change);
        if (!_heavyDisplayPending)
        {
            _heavyDisplayPending = true;
            // The drain is started only once per pending batch and isn't awaited here.
            _ = UpdateViewportAsync();
        }
        return true;
    }
}
