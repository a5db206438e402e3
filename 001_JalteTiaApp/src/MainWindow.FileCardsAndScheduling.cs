using Avalonia.Controls;
using Avalonia.Layout;
using JalteTia.App.Controls;
using JalteTia.App.Dialogs;
using JalteTia.Core.Entities;
using JalteTia.Core.Hatching;
using JalteTia.Core.Model;
using JalteTia.Editor.Commands;

namespace JalteTia.App;

/// <summary>MainWindow members the other parts call: busy-window cancellation, the hatch panel, ribbon, command-line suggestions, maps, licence, focus and scheduling, the geo map and the start page's file cards.</summary>
public partial class MainWindow
{
    // --- joins: the same thing under the name other parts use ---
    private static void CloseBusy(BusyWindow busy) => FinishBusyWindow(busy);
    private static void CloseBusyWindow(BusyWindow busy) => FinishBusyWindow(busy);
    private TextBox CommandLine => GBO;

    /// <summary>No shared cancellation of its own: the busy window's Cancel button is what stops the work.</summary>
    private static CancellationToken BusyCancellation() => CancellationToken.None;
    private static CancellationToken CurrentCancellationToken() => BusyCancellation();

    // --- hatch panel (MainWindow.HatchPanel.cs) ---

    /// <summary>The hatch the panel edits: the first selected hatch when editing, else none (the defaults are shown).</summary>
    private Hatch? HatchOf(bool editHatch) => editHatch ? GaW.Selection.OfType<Hatch>().FirstOrDefault() : null;

    /// <summary>Applies a change to the selected hatches when editing, else remembers it as the HATCH default.</summary>
    private void Apply(HatchChange change, bool editHatch)
    {
        string? refusal;
        if (editHatch)
        {
            refusal = HatchEditing.Edit(_editor, GaW.Selection.OfType<Hatch>().ToList(), change, "HATCHEDIT");
        }
        else
        {
            refusal = HatchEditing.Validate(_editor, change, creating: true);
            if (refusal is null) HatchEditing.Remember(_defaults, change);
        }
        if (refusal is not null) WriteLine(refusal);
    }

    /// <summary>Places a control in the properties grid at (row, column).</summary>
    private static Control Cell(Control control, int row, int column)
    {
        Grid.SetRow(control, row);
        Grid.SetColumn(control, column);
        return control;
    }

    /// <summary>A caption with its tip.</summary>
    private static TextBlock Lbl(string text, string tip)
    {
        var label = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(label, tip);
        return label;
    }

    /// <summary>Redraws the canvas.</summary>
    private void Invalidate() => GaW.InvalidateScene();

    // --- ribbon ---

    /// <summary>A text-editor ribbon item that only works on multiline text: disabled while no MText is being edited.</summary>
    private RibbonItem EditingItem(RibbonItem item) => item with { Enabled = () => EditingMText != null };

    /// <summary>The hatch drawing panels' items are usable while a drawing is open.</summary>
    private bool DrawingPanelEnabled() => _document != null;

    /// <summary>The ribbon icon of a command: the first catalog item that runs it, or null.</summary>
    private string? IconFor(string command)
    {
        string primary = Primary(command);
        return RibbonCatalog.SelectMany(tab => tab.Panels)
            .SelectMany(panel => panel.Large.Concat(panel.Small).Concat(panel.Overflow))
            .SelectMany(item => item.Variants.Prepend(item))
            .FirstOrDefault(item => string.Equals(Primary(item.Command), primary, StringComparison.OrdinalIgnoreCase))?.Icon;
    }

    // --- command line suggestions ---

    /// <summary>A group of choice buttons under the command line; a click submits the choice as the command input.</summary>
    private Control CreateChoiceGroup(string name, string header, string icon, IReadOnlyList<string> choices, Func<string, string> label)
    {
        var group = new WrapPanel { Orientation = Orientation.Horizontal };
        if (name.Length > 0) group.Name = name;
        if (header.Length > 0)
            group.Children.Add(new TextBlock { Text = header, VerticalAlignment = VerticalAlignment.Center, Margin = new Avalonia.Thickness(0, 0, 6, 0) });
        foreach (string choice in choices)
        {
            var button = new Button { Content = label(choice), Margin = new Avalonia.Thickness(0, 0, 4, 4) };
            if (icon.Length > 0) button.Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = { new Icon { Kind = icon }, new TextBlock { Text = label(choice) } } };
            string input = choice;
            button.Click += (_, _) => SubmitAutoCompleteCommand(input);
            group.Children.Add(button);
        }
        return group;
    }

    /// <summary>Answers the card style dialog in place of showing it, when set.</summary>
    public Func<CardStyleWindow, Task<bool>>? CardStyleDialog { get; set; }

    /// <summary>The assistant panel is widened over the window (its width before is remembered).</summary>
    private bool IsAssistantMaximized => _assistantWidthBeforeMaximize is not null;

    /// <summary>Colour index of the geo preview outlines (3 = green, apart from the red point markers).</summary>
    private const int GeoOutlineColorIndex = 3;

    /// <summary>An insert of a confrontante card block.</summary>
    private static bool IsCardBlockInsert(Insert insert)
        => insert.Block?.Name?.StartsWith(JalteTia.Assistant.Engineering.GeoConfrontanteCard.BlockPrefix, StringComparison.OrdinalIgnoreCase) == true;

    private static bool IsCardBlockEntity(Entity entity) => entity is Insert insert && IsCardBlockInsert(insert);

    /// <summary>Refuses an export onto the drawing's own file.</summary>
    private static void CheckExportTarget(Document document, string target)
    {
        if (document.FilePath is { } own
            && string.Equals(Path.GetFullPath(own), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The export target is the open drawing itself: pick another file.");
    }

    /// <summary>Exports the open drawing in <paramref name="format"/> to a file the user picks, and reports the outcome.</summary>
    private async Task ExportAsync(string format)
    {
        if (_document is not { } document) return;
        string? path = await PickSaveExportFileAsync(document.FilePath is { } own ? Path.GetFileNameWithoutExtension(own) : null);
        if (path is null) return;
        try
        {
            WriteLine(await ExportDocumentAsync(path, format, document));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            WriteLine(ex.Message);
        }
    }

    // --- maps ---

    /// <summary>The Google Maps key in use: the user's own key (no built-in key ships), or null.</summary>
    internal string? GoogleMapsKey => UserMapsKey;

    /// <summary>Makes the maps client for a key; replaceable so tests run without the network.</summary>
    public Func<string, JalteTia.Geo.GoogleMapsClient> GoogleMapsClientFactory { get; set; }
        = key => new JalteTia.Geo.GoogleMapsClient(SharedHttpClient, key);

    // --- licence, focus, scheduling ---

    /// <summary>The licence gate for a feature named after its area.</summary>
    private bool Gate(JalteTia.Licensing.LicenseArea area) => CheckLicense(area, area.ToString());

    /// <summary>Selects the entities and zooms to them.</summary>
    private void FocusEntities(Entity[] entities)
    {
        GaW.SetSelection(entities);
        ZoomToEntities(entities);
    }

    /// <summary>Runs the action later on the UI thread, once pending layout and input are done.</summary>
    private static void Defer(Action action)
        => Avalonia.Threading.Dispatcher.UIThread.Post(action, Avalonia.Threading.DispatcherPriority.Background);

    /// <summary>The open document's geometry revision: a background display-list build compares it before and after.</summary>
    private int fDisplayListVersion => _document?.Revision ?? 0;

    /// <summary>Answers the geo text styles dialog in place of showing it, when set.</summary>
    public Func<GeoTextStylesWindow, Task<bool>>? GeoTextStylesDialog { get; set; }

    /// <summary>A confrontante card (an insert of a card block).</summary>
    private static bool IsGeoCard(Entity entity) => IsCardBlockEntity(entity);

    private static BusyWindow BusyEx(string text, bool cancellable) => CreateBusyWindow(text, cancellable);

    /// <summary>Width (px) the assistant panel always leaves to the drawing beside it.</summary>
    private const double AssistantKeepDrawing = 120;

    /// <summary>A ribbon panel whose large items show with small icons.</summary>
    private static RibbonPanelDef CompactPanel(string title, RibbonItem[] primary, RibbonItem[] secondary, RibbonItem[]? overflow)
        => Panel(title, primary, secondary, overflow!) with { SmallIconsOnly = true };

    /// <summary>Makes a layout tab's layout the active one.</summary>
    private void ActivateLayout(Layout layout, bool raiseTab = true) => ApplyActiveLayout(layout, raiseCommand: raiseTab);

    JalteTia.Assistant.Engineering.Imagery.ITileSource? fGoogleTileSource;

    /// <summary>Where the geo map's tiles come from: the set source, else Google's tiles through the user's key.</summary>
    private JalteTia.Assistant.Engineering.Imagery.ITileSource GeoTileSource
        => _geoTileSource ?? (fGoogleTileSource ??= new JalteTia.Assistant.Engineering.Imagery.GoogleTileSource(
            new JalteTia.Geo.MapTileService(CreateGoogleMapsClient)));

    /// <summary>A file command (export, open, save) is running: the assistant's file calls wait their turn.</summary>
    private bool fileCommandBusy => _isBusy;

    /// <summary>Offers recovery of crashed or left-over sessions; by default a session is alive while its process runs.</summary>
    internal Task CheckRecoveryAsync(Func<SessionInfo, bool>? isAlive) => ShowRecoveryDialogAsync(isAlive ?? SessionProcessAlive);

    private static bool SessionProcessAlive(SessionInfo session)
    {
        try
        {
            using var process = System.Diagnostics.Process.GetProcessById(session.ProcessId);
            return !process.HasExited;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return false; // no process with that id any more
        }
    }

    /// <summary>The options dialog's Apply, as the task its host and callers await.</summary>
    private Task ApplyOptionsAsync(OptionsState state)
    {
        ApplyOptions(state);
        return Task.CompletedTask;
    }

    /// <summary>Answers the card text dialog in place of showing it, when set.</summary>
    public Func<GeoCardTextWindow, Task<bool>>? GeoCardTextDialog { get; set; }

    private static double Dist(JalteTia.Core.Geometry.Vector3d a, JalteTia.Core.Geometry.Vector3d b) => JalteTia.Core.Geometry.Vector3d.Distance(a, b);
    internal static double Distance(JalteTia.Core.Geometry.Vector3d a, JalteTia.Core.Geometry.Vector3d b) => JalteTia.Core.Geometry.Vector3d.Distance(a, b);

    private static bool IsBusyWindowShown(BusyWindow busy) => busy.IsVisible;

    /// <summary>The drawing area's background is dark (the layer dialog matches its swatches to it).</summary>
    private bool IsCanvasDark() => GaW.Options.IsDarkBackground;

    /// <summary>Toggled state of a docked panel: shown when hidden, hidden when shown.</summary>
    private bool GetToggledVisibility(string id) => !Docking.IsVisible(id);

    /// <summary>Hides the assistant panel, docked or in its own window; the restore tab shows only when asked.</summary>
    private void HideAssistantPanel(bool showRestoreTab)
    {
        AssistantHost.IsVisible = false;
        _assistantWindow?.Hide();
        AssistantRestoreTab.IsVisible = showRestoreTab;
    }

    /// <summary>The drawing file's extension, lower case with its dot (".dwg").</summary>
    private static string GetCadExtension(string path) => Path.GetExtension(path).ToLowerInvariant();

    /// <summary>The start page card's thumbnail when no picture of the drawing can be had: its file type on a plain tile.</summary>
    private static Control BuildThumbnailPlaceholder(string path) => new Border
    {
        Classes = { "thumb-placeholder" },
        Child = new TextBlock
        {
            Text = Path.GetExtension(path).TrimStart('.').ToUpperInvariant(),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        },
    };

    // --- geo map ---

    /// <summary>The tile plan of the first viewport at the last map refresh (its attribution and extent), or null.</summary>
    internal JalteTia.Geo.GeoMapPlan? GeoMapLastPlan { get; private set; }

    /// <summary>How long a newly loaded tile takes to fade in (the options' setting, in milliseconds).</summary>
    private TimeSpan GeoMapFade => TimeSpan.FromMilliseconds(_options.GeoMapFade);

    /// <summary>How often a wait for the map's tiles looks again.</summary>
    private static readonly TimeSpan GeoMapPollInterval = TimeSpan.FromMilliseconds(100);

    /// <summary>The tiles on screen: how many, how many have loaded, how many failed for good.</summary>
    private (int Total, int Loaded, int Failed) GeoMapTileCounts()
        => (geoVisible.Count, geoVisible.Count(geoTiles.ContainsKey), geoVisible.Count(geoTilesSkipped.Contains));

    // --- start page file cards, command line suggestions ---

    private const string FileCardDateFormat = "dd/MM/yyyy HH:mm";
    private const string FileCardDateCulture = "pt-BR";
    /// <summary>Shown instead of the saved date when the file is not there.</summary>
    private const string FileCardNoDate = "—";
    private const string FileCardDateClass = "file-card-date";
    private const string FileCardDateSecondaryClass = "secondary";

    /// <summary>Space (px) between a suggestion's label and its description.</summary>
    private const double AutoCompleteDescriptionGap = 16;

    /// <summary>A change touching at least this many model space roots is redisplayed in the background.</summary>
    private const int HeavyDisplayRoots = 5000;

    /// <summary>Blocks the block editor offers: named blocks of the drawing itself (no layouts, anonymous blocks or xrefs).</summary>
    private static bool IsEditableBlock(BlockDefinition block) => !block.IsLayout && !block.IsAnonymous && !block.IsXref;

    /// <summary>A vertex name worth listing (not blank).</summary>
    private static bool IsUsableName(string? name) => !string.IsNullOrWhiteSpace(name);

    /// <summary>The geo panel's buttons run their command as typed on the command line.</summary>
    private void GeoPanelRun(string command) => RunCommand(command);

    /// <summary>The geo panel's answer to the running command's prompt goes in as typed input.</summary>
    private void GeoPanelAnswer(string answer) => _processor.Submit(answer);

    /// <summary>Puts a suggestion's words in the command line to be edited before Enter, caret at the end.</summary>
    private void InsertHistoryWords(CommandSuggestion suggestion)
    {
        ClearAutoComplete();
        SetInputText(suggestion.Input);
        GBO.CaretIndex = suggestion.Input.Length;
        GBO.Focus();
    }

    /// <summary>Enter in the text ribbon's height box applies the typed height to the text being edited.</summary>
    private void HeightBoxKeyDown(TextBox box, Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key != Avalonia.Input.Key.Enter) return;
        e.Handled = true;
        TextEditHeight(box.Text ?? string.Empty);
    }

    /// <summary>The command line menu's "listing in a text window" check item: flips the saved option.</summary>
    private void ListingInTextWindow_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => UpdateOptions(options => options.ListingInTextWindow = !options.ListingInTextWindow);

    /// <summary>The text being edited has a background fill: the edit's own choice, else the MText's.</summary>
    private bool EditorHasBackground()
        => (GaZ.Request?.Adjustments.Background ?? EditingMText?.Background ?? MTextBackground.None) != MTextBackground.None;

    /// <summary>The views the geo map is planned for: the canvas's own view.</summary>
    private IEnumerable<JalteTia.Rendering.Viewport> EffectiveViewports()
    {
        yield return GaW.Viewport;
    }

    /// <summary>Puts text on the system clipboard.</summary>
    private void ClipboardPut(string text) => _ = Clipboard?.SetTextAsync(text);

    /// <summary>The save picker's one choice for exports (the export extension).</summary>
    private static Avalonia.Platform.Storage.FilePickerFileType ExportFileFilter
        => new(FCL.MainWindow_Text_Save_export_title) { Patterns = ["*." + FCL.MainWindow_Text_Export_default_extension.TrimStart('.')] };

    /// <summary>The open picker's filter for binary (.bin) files.</summary>
    private static Avalonia.Platform.Storage.FilePickerFileType BinFileFilter
        => new(FCL.MainWindow_Text_Open_Bin) { Patterns = ["*.bin"] };

    /// <summary>A block file's block name: its file name without the extension.</summary>
    private static string BlockNameFromPath(string path) => Path.GetFileNameWithoutExtension(path);

    /// <summary>An import of at least this many entities switches the view to the cheaper level of detail.</summary>
    private const int AutoSimplifyImportedThreshold = 100_000;

    /// <summary>Asks Sim / Isolar / Cancelar about a change of confrontante; the answer is the choice's id ("Sim", "Isolar"), anything else cancels.</summary>
    private async Task<string> AskYesNoIsolateAsync(string message)
    {
        string? answer = await ShowMessage(new MessageRequest
        {
            Title = "Perímetro",
            Heading = message,
            Icon = MessageIcon.Warning,
            Choices =
            [
                new MessageChoice("Sim", "_Sim", IsDefault: true),
                new MessageChoice("Isolar", "_Isolar"),
                new MessageChoice("cancel", "_Cancelar", IsCancel: true),
            ],
        });
        return answer ?? "cancel";
    }

    /// <summary>No dynamic-input suggestion is selected any more (the typed text was submitted or cleared).</summary>
    private void ClearDynamicSelection() => _selectedSuggestion = -1;

    /// <summary>Scrolls the expanded command history to its latest line.</summary>
    private void CenterViewerOnLatest() => GBJ.ScrollToEnd();

    /// <summary>The open drawing tab holding the file at <paramref name="path"/>, or null.</summary>
    private DrawingTab? FindOpenTab(string path)
        => _drawings.FirstOrDefault(tab => tab.Document.FilePath is { } open && SamePath(open, path));

    /// <summary>The sheet warnings as one report, a line each.</summary>
    private static string FormatWarnings(IReadOnlyCollection<string> warnings) => string.Join(Environment.NewLine, warnings);

    /// <summary>Runs the merged REURB panel refresh that <see cref="ScheduleReurbRefresh"/> posted.</summary>
    private void FlushReurbRefresh()
    {
        _reurbRefreshPending = false;
        ReurbPanel?.Refresh();
    }

    /// <summary>Enter in a layout tab's rename box: renames the layout (a refused name is reported) and puts the tab back.</summary>
    private void CommitRename(TextBox editor, Layout layout)
    {
        RenameLayout(layout, editor.Text?.Trim() ?? string.Empty);
        RefreshLayoutTabs();
    }

    /// <summary>The tab menu's Copy: remembers the layout the menu's Paste then copies.</summary>
    private void CopyLayout(Layout layout) => _previousLayout = layout;
}
