using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using JalteTia.App.Controls;
using JalteTia.App.Dialogs;
using JalteTia.App.Docking;
using JalteTia.App.Services;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Division;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Editor.Input;
using JalteTia.Editor.Sheets;

namespace JalteTia.App;

/// <summary>MainWindow members the other parts call: division handles, prompts run inside the command runner, docking, status bar, urban tab, dialogs and geo actions.</summary>
public partial class MainWindow
{
    // --- division (MainWindow.Docking.cs) ---

    /// <summary>The handles of the saved divisions: the record, its order, the handle's point.</summary>
    private readonly List<(DivisionRecord Record, int Order, Vector3d Point)> _divisionHandles = [];

    /// <summary>The saved division whose handle is being edited, if any.</summary>
    private DivisionRecord? _divisionHandleEdit;

    /// <summary>Divides the drawing's parcels (the division panel opens).</summary>
    private void StartDivision(Document document, Polyline? polyline) => _ = DivideAsync();

    /// <summary>Redoes the selected parcel's last division.</summary>
    private void StartRedivision(Document document, Polyline? polyline) => _ = RedoDivisionAsync();

    // --- prompts run inside the command runner (MainWindow.Docking.cs) ---

    private static async Task CompletePromptAsync(EditorSession session, string message, PickFilter? filter, bool allowEmpty, TaskCompletionSource<PromptResult?> completion)
    {
        try
        {
            completion.TrySetResult(await session.GetPointAsync(new PointPrompt { Message = message, Pick = filter, AllowNone = allowEmpty }));
        }
        finally
        {
            completion.TrySetResult(null);
        }
    }

    private static async Task CompletePointAsync(EditorSession session, string message, TaskCompletionSource<Vector3d?> completion)
    {
        try
        {
            var result = await session.GetPointAsync(new PointPrompt { Message = message });
            completion.TrySetResult(result.IsOk ? result.Point : null);
        }
        finally
        {
            completion.TrySetResult(null);
        }
    }

    /// <summary>Points until the user ends the list (Enter or Esc).</summary>
    private static async Task CompletePointsAsync(EditorSession session, string message, TaskCompletionSource<List<Vector3d>> completion)
    {
        var points = new List<Vector3d>();
        try
        {
            while (true)
            {
                var result = await session.GetPointAsync(new PointPrompt { Message = message, AllowNone = true });
                if (!result.IsOk) break;
                points.Add(result.Point);
            }
        }
        finally
        {
            completion.TrySetResult(points);
        }
    }

    private static async Task CompleteStringAsync(EditorSession session, string message, TaskCompletionSource<string> completion)
    {
        try
        {
            var result = await session.GetStringAsync(message, true);
            completion.TrySetResult(result.IsOk ? result.Text : null!);
        }
        finally
        {
            completion.TrySetResult(null!);
        }
    }

    // --- docking (MainWindow.Docking.cs) ---

    /// <summary>A layout waiting to be applied; while set, the dock layout is not saved.</summary>
    private InterfaceLayout? _pendingLayoutRestore;

    /// <summary>The properties panel: the border that holds the properties table.</summary>
    private Control PropertiesPanel => (Control)((Control)PropertiesTable.Parent!).Parent!;

    /// <summary>The document tabs over the workspace, measured for the dock guides.</summary>
    private DocumentTabs _documentTabs => field ??= new DocumentTabs(DrawingTabStrip, DrawingsButton, CanvasArea);

    private Window? _toolWindow;
    private Window? _inspectorWindow;

    private void ShowToolWindow(bool visible) => ShowSideWindow(ref _toolWindow, visible, cpk.iqh.xg());
    private void ShowInspectorWindow(bool visible) => ShowSideWindow(ref _inspectorWindow, visible, cpk.iqh.aNe());

    /// <summary>Opens (once) or closes one of the windows beside the main one; closing it forgets it.</summary>
    private void ShowSideWindow(ref Window? window, bool visible, string title)
    {
        if (!visible)
        {
            window?.Close();
            window = null;
            return;
        }
        if (window is not null)
        {
            window.Activate();
            return;
        }
        var opened = new Window { Title = title, Width = 320, Height = 480 };
        opened.Closed += (_, _) =>
        {
            if (_toolWindow == opened) _toolWindow = null;
            if (_inspectorWindow == opened) _inspectorWindow = null;
        };
        window = opened;
        opened.Show(this);
    }

    private void OnSurveyPanelShown() => _pointsPanel?.Reload();
    private void OnGuidesPanelShown() => _sigefTablePanel?.Reload();
    private void OnMemorialPanelShown() => _urbanPanel?.Refresh();
    private void OnCutsPanelShown() => _loteamentoPanel?.Refresh();
    private void OnTopoPanelShown() => _surfacesPanel?.Refresh();
    private void OnNotesPanelShown() => _reurbPanel?.Refresh();

    /// <summary>The SIGEF table panel over the open document.</summary>
    private SigefTablePanel CreateGuidesPanel()
    {
        var context = new SigefTableContext { Owner = this };
        context.Panel = new(context.GetDocument) { Edit = RunInTransaction, Run = RunCommand, Zoom = FitView, SelectInDrawing = context.SelectEntity };
        context.Panel.LoadColumnWidths(_options.SigefColumns);
        context.Panel.LoadHiddenColumns(_options.SigefHiddenColumns);
        context.Panel.ColumnWidthsChanged += context.SaveColumnWidths;
        context.Panel.HiddenColumnsChanged += context.SaveHiddenColumns;
        return context.Panel;
    }

    /// <summary>Loads the documents panel when it is shown (it is then no longer stale).</summary>
    private void LoadEngineeringPanel()
    {
        _engineeringPanelStale = false;
        _documentsPanel?.RefreshNow();
    }

    /// <summary>A panel is shown while the interface is suppressed only with a drawing open.</summary>
    private bool CanShowWhileSuppressed() => _document is not null;

    /// <summary>The panel menu has no check marks of its own: the dock layout is what shows each panel's state.</summary>
    private void UpdatePanelMenuChecks() { }

    private void OnDockLayoutChanged() => RequestDockFit();

    /// <summary>Refits the side zones after the current layout pass.</summary>
    private void RequestDockFit() => Dispatcher.UIThread.Post(RebalanceDockSides, DispatcherPriority.Background);

    /// <summary>Nothing to do when the pointer enters the canvas: its own handlers track the cursor.</summary>
    private void OnCanvasPointerEntered(object? sender, PointerEventArgs e) { }

    // --- status bar, theme and command line (MainWindow.ThemeAndCommandLine.cs) ---

    /// <summary>The grip colors the status bar offers, as color indexes: by block (0) and red (1).</summary>
    private static class ColorIndex
    {
        public const int ByBlock = 0;
        public const int BySelection = 1;
    }

    /// <summary>A scene renderer the window keeps beside the canvas's own; none until one is made.</summary>
    private JalteTia.Rendering.SceneRenderer? sceneRenderer;

    /// <summary>Gives the window's scene renderer the canvas's current options.</summary>
    private void SyncSceneRenderer()
    {
        if (sceneRenderer is not null) sceneRenderer.Options = GaW.Options;
    }

    /// <summary>The menus hold no theme radio items of their own: the options dialog shows the theme.</summary>
    private void RefreshReferenceMenu() { }

    /// <summary>The grip contour: drawn ("yes") or not.</summary>
    private void SetContourVisibility(string value)
    {
        GaW.Options.GripContourColor = value == Strings.NON ? SkiaSharp.SKColors.Transparent : new SkiaSharp.SKColor(80, 80, 80);
        GaW.InvalidateScene();
    }

    /// <summary>The browser window's on/off switch: records the account's wish, then brings the connection in line.</summary>
    private void OnGallebexBrowserToggleRequested(bool on)
    {
        var account = LicenseSession?.Account?.Id;
        if (account is not { Length: > 0 }) return;
        bool changed = on ? !_options.GallebexBrowserAccounts.Contains(account) : _options.GallebexBrowserAccounts.Remove(account);
        if (on && changed) _options.GallebexBrowserAccounts.Add(account);
        if (changed) SaveOptions();
        ReconcileGallebexBrowser();
    }

    /// <summary>The pointer goes back from the wait cursor to the normal one.</summary>
    private void SetTextCursor() => SetBusyCursor(false);

    /// <summary>The window theme changed: the model view takes the theme's background.</summary>
    private void OnWindowThemeVariantChanged(object? sender, EventArgs e) => ApplyModelViewBackgroundColor();

    /// <summary>The viewport was resized: the dock sides are fitted again.</summary>
    private void OnSizeChanged(object? sender, SizeChangedEventArgs e) => RequestDockFit();

    /// <summary>Since when the command line waits for a command (no command running), or null while one runs.</summary>
    internal DateTime? WaitingForCommandSince { get; private set; }

    private void NoteWaitingForCommand() => WaitingForCommandSince ??= DateTime.UtcNow;
    private void ForgetWaitingForCommand() => WaitingForCommandSince = null;

    /// <summary>A prompt option clicked on the command line answers the prompt with that option.</summary>
    private void SelectIndicator(string text) => _processor.Submit(text);


    // --- window colors and options (MainWindow.OptionsState.cs) ---

    /// <summary>VTENABLE bits: which view changes are animated.</summary>
    private static class ViewTransitionKind
    {
        public const int Zoom = 1;
    }

    /// <summary>The grip color index used when the stored one is not a color index (1-255): the options' default.</summary>
    private const int DefaultGripColor = 150;

    /// <summary>A tip color: the scheme's override, else the dark style's color, else the scheme's own.</summary>
    private static SkiaSharp.SKColor TipColor(string role, SkiaSharp.SKColor dark, JalteTia.Rendering.WindowColorScheme scheme, string context, bool isDark)
        => scheme.GetOverride(context, role) is { } color ? ToSkColor(color) : isDark ? dark : ToSkColor(scheme.Get(context, role));

    /// <summary>A grip color: the scheme's override, else the options' color index (or the fallback index when that is not one).</summary>
    private static SkiaSharp.SKColor GripColor(string role, int aci, int fallbackAci, JalteTia.Rendering.WindowColorScheme scheme, string context, bool isDark)
        => scheme.GetOverride(context, role) is { } color
            ? ToSkColor(color)
            : ToSkColor(JalteTia.Rendering.WindowColor.FromAci(aci is >= 1 and <= 255 ? aci : fallbackAci));


    // --- urban tab and panel (MainWindow.UrbanPanel.cs) ---

    /// <summary>The ribbon's tabs, in their order.</summary>
    private IReadOnlyList<RibbonTabDef> RibbonTabs() =>
        [BuildHomeTab(), BuildFarmTab(), RibbonModeler(), RibbonFollowme(), BuildUrbanTab(), LoteamentoRibbonTab()];

    /// <summary>The dock ids of the panels named here.</summary>
    private static class DockId
    {
        public static string Urban => cpk.iqh.aU();
    }

    private static string UrbanCommand<T>() where T : JalteTia.Editor.Commands.EditorCommand
        => JalteTia.Assistant.Engineering.Urban.UrbanCommands.All.OfType<T>().First().Name;

    // the urban tab's buttons: the urban commands, and the ribbon-only actions (RibbonOnly)
    private static readonly string CmdUrban = UrbanCommand<JalteTia.Assistant.Engineering.Urban.UrbanDataCommand>();
    private static readonly string CmdModelPanel = UrbanCommand<JalteTia.Assistant.Engineering.Urban.UrbanModelCommand>();
    private static readonly string CmdCardView = UrbanCommand<JalteTia.Assistant.Engineering.Urban.UrbanLotDataCommand>();
    private static readonly string CmdUrbanTools = UrbanCommand<JalteTia.Assistant.Engineering.Urban.UrbanCheckCommand>();
    private static readonly string CmdUrbanToolsMore = UrbanCommand<JalteTia.Assistant.Engineering.Urban.UrbanMissingCommand>();
    private static readonly string CmdUrbanExtra = UrbanCommand<JalteTia.Assistant.Engineering.Reurb.UrbanDwgCommand>();
    private static readonly string CmdUrbanSubmit = UrbanCommand<JalteTia.Assistant.Engineering.Urban.UrbanExportCommand>();
    private const string CmdCardPanel = nameof(CmdCardPanel);
    private const string CmdHistory = nameof(CmdHistory);
    private const string CmdBehind = nameof(CmdBehind);
    private const string CmdUrbanPanel = nameof(CmdUrbanPanel);
    private const string CmdUrbanMinhaFicha = nameof(CmdUrbanMinhaFicha);
    private const string CmdNormsCompany = nameof(CmdNormsCompany);

    /// <summary>Shows the urban panel and refreshes its list.</summary>
    private Task RunUrbanAsync()
    {
        ShowUrban(true);
        return Task.CompletedTask;
    }

    /// <summary>Another process was chosen in the urban panel: the tab and the documents follow it.</summary>
    private void OnUrbanProcessChosen(string id)
    {
        RefreshUrbanTab();
        _documentsPanel?.Refresh();
    }

    /// <summary>The update window's texts: the installed version, the update mode and the pending update, if any.</summary>
    private UpdateInfo BuildUpdateInfo()
    {
        string installed = typeof(MainWindow).Assembly.GetName().Version?.ToString() ?? string.Empty;
        string pending = _pendingUpdate?.Versao ?? string.Empty;
        return new UpdateInfo(installed, _options.UpdateMode, string.Empty, pending.Length > 0 ? pending : installed,
            pending, string.Empty, string.Empty, string.Empty, string.Empty);
    }

    // --- text editor ribbon (MainWindow.TextEditor.cs) ---

    private static RibbonItem AttachmentVariant((string Label, MTextAttachment Attachment) entry) =>
        RibbonButton(entry.Label, Strings.TextRibbon_P3Item1Command + ":" + (int)entry.Attachment, Strings.TextRibbon_P3Item1Icon, null);

    private static RibbonItem FactorVariant(double factor) =>
        RibbonButton(factor.ToString("0.0#", System.Globalization.CultureInfo.InvariantCulture) + "x",
            Strings.TextRibbon_P3Item3Command + ":" + factor.ToString(System.Globalization.CultureInfo.InvariantCulture), Strings.TextRibbon_P3Item3Icon, null);

    /// <summary>A symbol entry (its label, its text): the command carries its index.</summary>
    private static RibbonItem IndexedVariant((string Label, string Text) entry, int index) =>
        RibbonButton(entry.Label, Strings.TextRibbon_P4Item2Command + ":" + index, Strings.TextRibbon_P4Item2Icon, null);

    private Control? FormattingOverflowExtra() => BuildStyleFontAndHeightCombos();

    private bool SpellCheckChecked() => GaZ.SpellCheck;
    private bool RulerChecked() => GaZ.ShowRuler;

    /// <summary>A text style button: the edited text takes that style.</summary>
    private void StyleButtonClicked(TextStyle style)
    {
        if (GaZ.Request is not { } request) return;
        request.Adjustments.Style = style;
        RefreshPreview();
    }

    /// <summary>A left press on the canvas while a text is edited in place ends the edit, keeping it.</summary>
    private void Canvas_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (GaZ.IsEditing && e.GetCurrentPoint(GaW).Properties.IsLeftButtonPressed)
            GaZ.Finish(true);
    }


    // --- stamp and table dialogs, recovery, pending work (MainWindow.StampAndRecoveryDialogs.cs) ---

    /// <summary>Gives a dialog the window's theme and centres it on the window.</summary>
    private void StyleDialog(Window dialog)
    {
        dialog.RequestedThemeVariant = ActualThemeVariant;
        dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
    }

    /// <summary>Set while a run goes on with nobody to answer (a script or the assistant driving the window); null otherwise.</summary>
    private object? _unattendedRun;

    /// <summary>A stale session's clean-up: the report of its unexpected end is written.</summary>
    private static Task CleanUpStaleSessionAsync(SessionInfo session, DateTime forgottenUtc) =>
        new UnexpectedExitReport { Session = session, Started = forgottenUtc }.WriteAsync();

    /// <summary>Opens a recovered drawing; true once a drawing is open.</summary>
    private async Task<bool> OpenRecoveryItemAsync(RecoveryItem item)
    {
        await RecoverFileAsync(item.Path);
        return _document is not null;
    }

    /// <summary>Copies a recovered drawing to a path the user picks; true once copied.</summary>
    private async Task<bool> SaveRecoveryItemAsAsync(RecoveryItem item)
    {
        string? target = await (PickRecoverySavePath ?? AskRecoverySavePathAsync)(item);
        if (string.IsNullOrEmpty(target)) return false;
        System.IO.File.Copy(item.Path, target, true);
        return true;
    }

    /// <summary>Work to be finished before the window goes: the tasks still running.</summary>
    private sealed class PendingWorkQueue
    {
        private readonly List<Task> _tasks = [];
        public int Count => _tasks.Count(task => !task.IsCompleted);
        public void Add(Task task) => _tasks.Add(task);
        public Task FlushAsync() => Task.WhenAll(_tasks);
    }

    private PendingWorkQueue? _pendingWork;

    /// <summary>What is still running, for the close and the assistant's status.</summary>
    private string PendingWorkStatus() => _pendingWork is { Count: > 0 } pending
        ? pending.Count + " task(s) still running."
        : "No pending work.";


    /// <summary>A ribbon button of the urban tab: its label, command, and its tip and body as the description.</summary>
    private static RibbonItem UrbanRibbonItem(string label, string command, string tip, string body) =>
        Item(string.Empty, command, label, tip + "\n" + body);

    // --- canvas and window events (MainWindow.Closures.cs) ---

    /// <summary>The polyline of the selection whose segment midpoint is the clicked grip, if any.</summary>
    private static Polyline? MidpointGripPolyline(IReadOnlyList<Entity> selection, Vector3d grip, double tolerance) =>
        selection.OfType<Polyline>().FirstOrDefault(polyline => !polyline.Is3D
            && polyline.GetMidpointsWcs().Any(midpoint => midpoint.DistanceTo(grip) <= tolerance));

    /// <summary>A segment's midpoint grip drags the whole segment: both its vertices move by the picked offset.</summary>
    private async Task StretchPolylineSegmentAsync(Polyline polyline, Vector3d grip)
    {
        if (_editor is not { } session || polyline.SegmentCount == 0) return;
        var midpoints = polyline.GetMidpointsWcs().ToList();
        int segment = midpoints.IndexOf(midpoints.MinBy(midpoint => midpoint.DistanceTo(grip)));
        var result = await session.GetPointAsync(new PointPrompt { Message = "Specify stretch point", BasePoint = grip });
        if (!result.IsOk) return;
        var offset = result.Point - grip;
        using var transaction = session.StartTransaction("Grip");
        transaction.Modify(polyline);
        foreach (int index in new[] { segment, (segment + 1) % polyline.Vertices.Count })
            polyline.Vertices[index] = polyline.Vertices[index] with { Location = polyline.Vertices[index].Location + offset };
        transaction.Commit();
    }

    /// <summary>The cursor's drawing coordinates on the status bar, in the drawing's units.</summary>
    private void ShowCursorCoordinates(double x, double y)
    {
        if (GAx is null) return;
        GAx.Text = _editor is { } session
            ? session.Rtos(x) + ", " + session.Rtos(y)
            : x.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) + ", " + y.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>A closed terrain viewer leaves the window's list.</summary>
    private void ForgetTerrainWindow(TerrainViewerWindow viewer) =>
        _terrainWindows = (_terrainWindows ?? []).Where(window => window != viewer).ToList();

    private sealed partial class CommandRunClosure
    {
        /// <summary>Runs the action in one transaction of the viewer's drawing, if it is still the active one.</summary>
        internal Task Run()
        {
            try
            {
                if (Owner.Host._editor is { } session && session.Document == Owner.Document)
                {
                    using var transaction = session.StartTransaction(CommandName);
                    Action(session, transaction);
                    transaction.Commit();
                }
            }
            finally
            {
                Completion.TrySetResult();
            }
            return Task.CompletedTask;
        }
    }


    // --- plot preview and export paths (MainWindow.Exports.cs) ---

    /// <summary>A plot preview page: the layout's sheet with the plot settings, in black when monochrome.</summary>
    private byte[] RenderPlotPreview(Document document, Layout? layout, PageSetup settings, bool monochrome)
    {
        var page = settings.Clone();
        if (monochrome) page.StyleSheet = "monochrome.ctb";
        return RenderPlotPng(document, layout!, page, useSheetStyles: monochrome);
    }

    /// <summary>Asks where the survey points go (a CSV file); null when cancelled.</summary>
    private async Task<string?> PickPointsExportPathAsync(string suggestedName)
    {
        var file = await StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
        {
            Title = "Export points",
            SuggestedFileName = suggestedName,
            DefaultExtension = "csv",
            FileTypeChoices = [new Avalonia.Platform.Storage.FilePickerFileType("CSV") { Patterns = ["*.csv"] }],
        });
        return file?.TryGetLocalPath();
    }

    /// <summary>Asks, over <paramref name="owner"/>, for a file to write; null when cancelled.</summary>
    private static async Task<string?> PickSavePathAsync(string title, Window owner)
    {
        var file = await owner.StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions { Title = title });
        return file?.TryGetLocalPath();
    }


    // --- perimeter proposal and card actions (MainWindow.GeoPerimeterProposal.cs) ---

    /// <summary>The proposal prompt's options: accept the envelope, apply it, leave.</summary>
    private static readonly KeywordList GeoProposalKeywords = new(
        new Keyword(cpk.iqh.cGc(), cpk.iqh.cGc()), new Keyword(cpk.iqh.cGD(), cpk.iqh.cGD()), new Keyword(cpk.iqh.CoP(), cpk.iqh.CoP()));

    /// <summary>Once the envelope is accepted: back to the proposal, apply it, leave.</summary>
    private static readonly KeywordList GeoProposalKeywordsAppliedPerimeter = new(
        new Keyword(cpk.iqh.BXW(), cpk.iqh.BXW()), new Keyword(cpk.iqh.cGD(), cpk.iqh.cGD()), new Keyword(cpk.iqh.CoP(), cpk.iqh.CoP()));

    /// <summary>A picked survey point toggles in the proposal: a vertex of it is excluded, any other point is
    /// included; the proposal is then made again with both lists.</summary>
    private void TogglePickedVertex(Vector3d point, Document document, double annotationScale,
        List<string> included, List<string> excluded, ref GeoAutoProposal proposal)
    {
        var points = PointSurvey.Points(document).ToList();
        if (points.Count == 0) return;
        var nearest = points.MinBy(candidate => candidate.Insert.InsertPoint.DistanceTo(point));
        string name = nearest.Point.Name;
        var at = nearest.Insert.InsertPoint;
        // Vertices are compared in plan: the proposal's positions are flat.
        bool inProposal = proposal.Positions.Any(position => Math.Abs(position.X - at.X) + Math.Abs(position.Y - at.Y) <= 1e-6);
        (inProposal ? included : excluded).Remove(name);
        var target = inProposal ? excluded : included;
        if (!target.Contains(name)) target.Add(name);
        try
        {
            proposal = GeoPerimeter.AutoProposal(document, included, excluded);
        }
        catch (InvalidOperationException ex)
        {
            WriteLine(ex.Message);
        }
    }

    /// <summary>Opens the confrontante form for the sides of the named group.</summary>
    private async Task RunGeoGroupCommandAsync(Document document, EditorSession session, string name)
    {
        if (GeoPerimeter.Read(document) is not { } state
            || GeoPerimeter.Groups(state).FirstOrDefault(group => group.Name == name) is not { } found)
            return;
        var sides = found.Stretches.SelectMany(stretch => stretch.Sides(state.Vertices.Count)).ToList();
        await GeoConfrontante(document, session, state, sides, false);
    }


    // --- drawing tabs, project close, company brand (MainWindow.CloseDrawing.cs) ---

    /// <summary>A closed tab keeps no parked display list, and its autosave copy goes.</summary>
    private void ForgetTab(DrawingTab tab)
    {
        tab.ParkedList?.Dispose();
        tab.ParkedList = null;
        ReleaseDrawing(tab);
    }

    /// <summary>The closed drawing's document is unbound from the window when it is the one shown; its project
    /// lock goes with the last tab showing it.</summary>
    private void ReleaseDocument(Document document)
    {
        if (_document == document) DetachDocument();
        ReleaseProjectIfUnused(document);
    }

    /// <summary>The properties table shows nothing (no drawing is open).</summary>
    private void ResetPropertyPanel()
    {
        PropertiesTable.ItemsSource = null;
        _ribbonPropertyRows.Clear();
    }

    /// <summary>A warning of the close checklist or the documents panel: the panel opens at the warning's document
    /// and the warning is written out.</summary>
    private void GoToWarning(DocWarning warning)
    {
        ShowDocuments(true);
        if (warning.DocumentId is { } id) _documentsPanel?.ShowDocument(id);
        if (warning.Text.Length > 0) WriteLine(warning.Text);
    }

    /// <summary>Writes the close plan's pieces off the UI thread, records the close in the documents' history and reports it.</summary>
    private async Task<CloseResult> RunProjectCloseAsync(Document project, DocSet set, ClosePlan plan)
    {
        string path = project.FilePath!;
        var brand = DocBrand.Of(project);
        var result = await Task.Run(() => ProjectClose.Write(project, plan, set, brand, path, null, false, DateTime.Now,
            new Progress<WorkProgress>(), CancellationToken.None, Packager));
        ProjectClose.MarkClosed(project, Environment.UserName, DocOrigin.User, DateTime.Now);
        WriteLine(ProjectClose.Summary(result));
        return result;
    }

    /// <summary>Saves the closed project's owners and property into the cadastro and says what was done.</summary>
    private Task SaveCadastroAsync(Document project, string path)
    {
        try
        {
            var db = CadastroService.Db;
            WriteLine(CadastroProject.Save(CadastroProject.Plan(project, path, db), path, db).Summary);
        }
        catch (Exception ex) when (ex is System.IO.IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            WriteLine(ex.Message);
        }
        return Task.CompletedTask;
    }

    /// <summary>Whether the project holds its own value for a brand tag.</summary>
    private static bool HasProjectBrand(Document project, string tag) => project.Settings.Project[tag].Length > 0;

    /// <summary>The project's own value of a brand tag (a picture tag: its resolved path).</summary>
    private static string ProjectBrand(Document project, string tag) =>
        CompanyProfile.ImageTags.Contains(tag) ? ProjectStamp.ImagePath(project, tag) ?? string.Empty : project.Settings.Project[tag];

    /// <summary>Crops a brand picture to its slot; the saved path, or null when cancelled.</summary>
    private static Task<string?> CropBrandImageAsync(Window owner, BrandSlot slot, string path) =>
        new ImageCropWindow(slot, path).ShowDialog<string?>(owner);

    // --- cadastro browser and file drops (MainWindow.FileDrop.cs) ---

    /// <summary>The drawing's first terrain surface, if it has one.</summary>
    private JalteTia.Assistant.Engineering.Terrain.TerrainSurface? Terrain =>
        _document is { } document ? JalteTia.Assistant.Engineering.Terrain.TerrainSurfaces.All(document).FirstOrDefault() : null;

    /// <summary>Each dropped text point file makes a surface (the DEM / point-file surface command, one file per run).</summary>
    private async Task OverlayTerrainFromTextAsync(IReadOnlyList<string> files)
    {
        if (_editor is not { } session) return;
        var command = new JalteTia.Assistant.Engineering.Terrain.SurfaceFromDemCommand();
        foreach (string file in files)
        {
            JalteTia.Assistant.Engineering.Terrain.SurfaceFromDemCommand.UseFile(file);
            await command.RunAsync(session);
        }
    }

    /// <summary>Opens the property's origin file with the system; says why not when there is none.</summary>
    private Task<string> OpenCadastroReferenceAsync(JalteTia.Geo.Cadastro.CadProperty property, Window? owner)
    {
        if (property.Origin.Trim().Length == 0 || !System.IO.File.Exists(property.Origin) || OpenGeneratedPath is not { } open)
            return Task.FromResult(property.Name + ": " + property.Origin);
        open(property.Origin);
        return Task.FromResult(System.IO.Path.GetFileName(property.Origin));
    }

    /// <summary>Searches the open drawing's perimeter against the property's boundary vertices.</summary>
    private async Task<string> OpenCadastroBoundaryAsync(JalteTia.Geo.Cadastro.CadProperty property, Window? owner)
    {
        await CadastroBoundaryAsync(property.Id);
        return property.Name;
    }

    /// <summary>Opens the technicians list over the browser.</summary>
    private async Task<string> ListCadastroTechniciansAsync(Window? owner)
    {
        await OpenCadastroTechniciansAsync(owner);
        return string.Empty;
    }

    /// <summary>A yes/no question over <paramref name="owner"/>; true for yes.</summary>
    private async Task<bool> ConfirmCadastroAsync(Window owner, string message) =>
        await DismissableMessageBox.ShowYesNoCancel(owner, Title ?? string.Empty, message) == MessageBoxResult.Yes;

    private Task<bool> ConfirmCadastroAsync(string message, Window? owner) => ConfirmCadastroAsync(owner ?? this, message);


    // --- saving and plotting (MainWindow.RunPlotAndSave.cs) ---

    /// <summary>A file that exists read-only can't be written: said on the command line.</summary>
    private bool CanWriteTo(Document document, string path, bool samePath)
    {
        if (!System.IO.File.Exists(path) || !new System.IO.FileInfo(path).IsReadOnly) return true;
        WriteLine(path + ": read-only.");
        return false;
    }

    /// <summary>After a save: the file joins the recent list, the title shows the saved drawing, and a drawing
    /// holding project data saved in another format is offered a package copy.</summary>
    private Task CompleteSaveAsync(Document document, string path, JalteTia.IO.CadSaveFormat format)
    {
        AddRecentFile(path);
        UpdateTitle();
        return SuggestDalrodorCopyAsync(document, path, format);
    }

    // --- dialogs (MainWindow.SettingsDialogs.cs) ---

    /// <summary>A block of the block editor's list: its name, description and a thumbnail made on demand.</summary>
    private BlockEditItem ToBlockEditItem(Document document, BlockDefinition block) => new(block.Name, block.Description, () =>
    {
        using var list = DisplayListBuilderFor(false).Build(document, block);
        return RenderThumbnailBytes(list, ThumbnailWidth, ThumbnailHeight, null, null, 0.06);
    });

    /// <summary>Replaces the matches in one undo step; the number replaced.</summary>
    private static int ReplaceText(Document document, IReadOnlyList<TextMatch> matches, string find, string replace, TextSearchOptions options)
    {
        using var transaction = document.StartTransaction("Replace");
        int count = TextSearch.Replace(transaction, matches, find, replace, options);
        transaction.Commit();
        return count;
    }

    /// <summary>The geographic location dialog over the map tiles; addresses are searched through the user's
    /// maps key (without one, only typed coordinates).</summary>
    private Window GeographicLocationDialog(GeoLocationDialogInput input) =>
        new GeographicLocationWindow(input, CreateGoogleMapsClient() is { } client ? address => client.GeocodeAsync(address) : null,
            new JalteTia.Geo.MapTileService(CreateGoogleMapsClient));

    /// <summary>Keeps the dialog's lat/long format and favorites as the user's preferences.</summary>
    private static void StoreGeoPreferences(JalteTia.Rendering.Settings.JalteTiaSettings.OptionsSection options, GeoLocationDialogResult result)
    {
        options.GeoLatLongFormat = result.LatLongFormat;
        options.GeoFavorites = [.. result.UserFavorites];
    }

    /// <summary>Gives the open drawing its geographic location (one undo step named after the source).</summary>
    private void ApplyGeoLocation(GeoLocation location, string source)
    {
        if (_document?.SetGeoLocation(location, source) == true)
            WriteLine(source + ": " + location);
    }

    /// <summary>The swatch segments of a hatch pattern; none for an unknown name.</summary>
    private static List<(Vector3d Start, Vector3d End)> GetHatchPatternSegments(string name) =>
        JalteTia.Core.Hatching.HatchPatternLibrary.Default.Find(name) is { } pattern
            ? JalteTia.Core.Hatching.HatchSwatch.Segments(pattern)
            : [];


    // --- geo sheets, vertices (MainWindow.GeoCommands.cs) ---

    /// <summary>The open drawing and its session; with <paramref name="requireNoSelection"/> a selection
    /// must be cleared first (said on the command line).</summary>
    private bool TryGetEditor([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out Document? document,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out EditorSession? session, bool requireNoSelection = false)
    {
        if (!TryGetActiveSession(out document, out session)) return false;
        if (!requireNoSelection || GaW.Selection.Count == 0) return true;
        WriteLine("Clear the selection first.");
        return false;
    }

    /// <summary>Replaces the renumber dialog (a test hook); null shows the window.</summary>
    internal Func<RenumberVerticesWindow, Task<bool>>? RenumberVerticesDialog { get; set; }


    // --- stamp previews (MainWindow.Geo.cs) ---

    /// <summary>Settings values the geo profile keeps: any text (a null value is no value).</summary>
    private static class GeoSettingsSection
    {
        public static bool IsValue(string? value) => value is not null;
    }

    /// <summary>A world rectangle as pixels of the view it was rendered through.</summary>
    private static Avalonia.Rect GeoSheetRect(double minX, double minY, double maxX, double maxY, JalteTia.Rendering.Viewport view, BoundingBox3d box)
    {
        var (x1, y1) = view.WorldToScreen(minX, minY);
        var (x2, y2) = view.WorldToScreen(maxX, maxY);
        return new Avalonia.Rect(new Avalonia.Point(Math.Min(x1, x2), Math.Min(y1, y2)), new Avalonia.Point(Math.Max(x1, x2), Math.Max(y1, y2)));
    }


    // --- geo actions (MainWindow.GeoActions.cs) ---

    /// <summary>The confrontante merge's state: the name merged away, the user's reply, and the tests on the other names.</summary>
    private sealed class ConfrontanteMatch
    {
        public string MergedName = string.Empty;
        public PromptResult Reply;

        /// <summary>Another confrontante than the one merged away.</summary>
        public bool IsOther(string candidate) => !string.Equals(candidate, MergedName, StringComparison.OrdinalIgnoreCase);

        /// <summary>The name the user typed, exactly (case aside).</summary>
        public bool IsExact(string candidate) => string.Equals(candidate, Reply.Text.Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>A name holding what the user typed.</summary>
        public bool ContainsReply(string candidate) => candidate.Contains(Reply.Text.Trim(), StringComparison.OrdinalIgnoreCase);
    }


    /// <summary>Lays the glebas out on the sheets of the drawing's sheet options, then clears the masks left
    /// over from earlier layouts; the result, its notes and the masks cleared.</summary>
    private static (GeoSheetResult Result, List<string> Notes, int MasksCleaned) ArrangeGeoSheets(EditorSession session)
    {
        var options = GeoSheet.Current(session.Document) ?? throw new InvalidOperationException("The drawing has no sheet options.");
        var result = GeoSheet.Make(session, options);
        int masks;
        using (var transaction = session.StartTransaction("gel.sheet.masks"))
        {
            masks = GeoSheetMasks.Clean(transaction, session.Document);
            transaction.Commit();
        }
        return (result, [], masks);
    }

    /// <summary>Cleans the sheet stack: the left-over masks and the repeated label leaders; what was cleaned.</summary>
    private static string CleanGeoSheetStack(EditorSession session)
    {
        int masks, leaders;
        using (var transaction = session.StartTransaction("gel.sheet.clean"))
        {
            masks = GeoSheetMasks.Clean(transaction, session.Document);
            leaders = LabelLeaders.CleanRepeated(transaction, session.Document);
            transaction.Commit();
        }
        return GeoSheetMasks.CleanedText(masks) + " " + LabelLeaders.CleanedText(leaders);
    }

}

/// <summary>The document tab strip as the dock guides measure it: its height, the navigation button
/// beside it, and the workspace rectangle on screen.</summary>
internal sealed class DocumentTabs(Control strip, Control navigation, Control workspace)
{
    public double TabHeight => strip.Bounds.Height;
    public Control NavigationStrip => navigation;
    public Avalonia.Rect PagePlaneScreenRect() => new(workspace.Bounds.Size);
}
