using System.IO;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using JalteTia.App.Commands;
using JalteTia.App.Controls;
using JalteTia.App.Dialogs;
using JalteTia.App.Services;
using JalteTia.App.ViewModels;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Editor.Input;

namespace JalteTia.App;

/// <summary>MainWindow members the other parts call: assistant settings, crash recovery, the command line, confrontantes and geo sheet sub-commands, ribbon presses and tags.</summary>
public partial class MainWindow
{
    // --- assistant ---

    /// <summary>Handler of BackgroundWork.Failed, kept so the window can unhook it on close.</summary>
    private Action<string, Exception>? _backgroundFailedHandler;

    /// <summary>Reads the assistant preferences into the engine and the panel at startup.</summary>
    private void LoadAssistantSettings() => ApplyAssistantSettings();

    /// <summary>The voice shortcut of the options starts and stops dictation in the assistant panel.</summary>
    private void WireAssistantShortcuts() => AddHandler(KeyDownEvent, (_, e) =>
    {
        if (_assistantChat is not { } chat || string.IsNullOrWhiteSpace(_options.AssistantVoiceShortcut)) return;
        KeyGesture gesture;
        try { gesture = KeyGesture.Parse(_options.AssistantVoiceShortcut); }
        catch (Exception ex) when (ex is ArgumentException or FormatException) { return; }
        if (!gesture.Matches(e)) return;
        e.Handled = true;
        _ = chat.ToggleDictationAsync();
    }, RoutingStrategies.Tunnel);

    /// <summary>Stops the MCP server when the window closes.</summary>
    private void OnClosed(object? sender, EventArgs e) => StopAssistantServer(AssistantEnvironment.Current);

    /// <summary>The toolbar toggle shows the assistant at work while a request runs.</summary>
    private void OnAssistantRequestStarted(string request) => AssistantToggle.Classes.Set("busy", true);

    private void OnAssistantRequestFinished() => AssistantToggle.Classes.Set("busy", false);

    /// <summary>Stopping a request also ends a question or a pick it left waiting.</summary>
    private void StopAssistantRequest(AssistantPanel panel)
    {
        panel.CancelQuestion();
        panel.CancelPick();
    }

    // --- crash recovery and start page ---

    /// <summary>The save path for a recovered drawing, chosen by the user; empty when cancelled.</summary>
    private async Task<string> AskRecoverySavePathAsync(RecoveryItem item) =>
        await PickSaveFilePathAsync(item.Drawing) ?? string.Empty;

    /// <summary>What a crash report tells of the session: the active drawing, the open ones and the last commands.</summary>
    private CrashContext CaptureCrashContext() =>
        new(DrawingName, [.. _drawings.Select(t => t.Name)], [.. _commandHistory.TakeLast(10)]);

    /// <summary>A copy the crash guard saved ("plan.recovered-1200.dwg"), not the crash record or a report.</summary>
    private static bool IsRestorableRecoveryFile(string path) =>
        Path.GetFileName(path).Contains(".recovered-", StringComparison.Ordinal);

    /// <summary>Recent files in the start-page sort order.</summary>
    private IEnumerable<string> OrderForStart(IEnumerable<string> paths) => new StartFileFilter { Owner = this }.Sort(paths);

    /// <summary>A start-page row: file name over its folder; a click opens it, the context menu acts on it.</summary>
    private Control CreateRecentFileButton(string path)
    {
        var button = new Button
        {
            Classes = { "start-recent" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Content = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = Path.GetFileName(path) },
                    new TextBlock { Text = Path.GetDirectoryName(path), Classes = { "muted" } },
                },
            },
            ContextMenu = CreateRecentFileMenu(path, IsPinned(path), File.Exists(path)),
        };
        ToolTip.SetTip(button, path);
        button.Click += (_, _) => _ = OpenFileAsync(path);
        return button;
    }

    // --- command line ---

    /// <summary>Escape while a quick leader is typed; there is none to cancel here.</summary>
    private bool quickLeaderTyping() => false;

    /// <summary>Turns dynamic input's option menu off; true when it was open.</summary>
    private bool ActivateDynamicInput(bool active)
    {
        if (active || DynamicOptionsMenu is not { } menu) return false;
        menu.Close();
        return true;
    }

    /// <summary>The highlighted auto-complete row's input, submitted instead of the typed text.</summary>
    private string? TypedSubmission() => _selectedSuggestion >= 0 && _selectedSuggestion < _commandSuggestions.Count ? _commandSuggestions[_selectedSuggestion].Input : null;

    /// <summary>Makes the assistant's data folders exist, so its services can write there.</summary>
    private void ApplyAssistantEnvironment(AssistantEnvironment env)
    {
        try
        {
            Directory.CreateDirectory(env.WorkFolder);
            Directory.CreateDirectory(env.InstancesFolder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("Assistente: pasta de dados sem escrita: " + ex.Message);
        }
    }

    /// <summary>A changed provider or model is checked again by the panel's setup.</summary>
    private void ApplyAssistantProvider() => _ = _assistantChat?.RefreshAsync();

    /// <summary>The panel's preview draws with the ghost colours of the current settings.</summary>
    private void ApplyPreviewStyle(AssistantPanel chat) => chat.ShowGhost = changes => ShowAssistantGhost(changes);

    /// <summary>The assistant can be shown only while it is enabled in the options.</summary>
    private bool EnsureAssistantSetup()
    {
        if (_options.AssistantEnabled) return true;
        WriteLine("Assistente desativado nas Opções.");
        return false;
    }

    /// <summary>The window's own timers stop when it closes.</summary>
    private void CancelOwnedAsyncOnClosed(object? sender, EventArgs e) => _aiAutosaveTimer?.Stop();

    // --- ribbon, workspace and selection cycling ---

    private void CancelCycleOnSelectionChange(object? sender, EventArgs e) => DismissSelectionCycle();

    /// <summary>In the traditional workspace the status bar takes its classic look.</summary>
    private void TraditionalStatusBar(bool traditional) => StatusBar.Classes.Set("traditional", traditional);

    private static string WorkspaceName(string key) => key == Strings.WorkspaceTraditional ? "Traditional" : "Ribbon";

    private void ShowRibbonCustomization(object? sender, RoutedEventArgs e) => RunCommand("CUI");

    // --- project scale, views and busy work ---

    private static KeywordList ProjectScaleKeywords =>
        KeywordList.Parse(UiText.Shared.ScaleSetKeyword() + "/" + UiText.Shared.ScaleDefaultKeyword());

    private Task SetProjectScaleAsync(int denominator)
    {
        SetProjectScale(denominator);
        return Task.CompletedTask;
    }

    private void RefreshViews() => GaW.InvalidateScene();

    // RunBusyAsync(busy, first progress, token, work): one copy, in MainWindow.LayoutMenuAndBridgePick.cs.

    // --- properties ---

    private const double PropertyButtonColumnWidth = 18;

    /// <summary>Leaving a property box applies what was typed, when it changed.</summary>
    private void OnPropertyEditorLostFocus(object? sender, RoutedEventArgs e)
    {
        if (sender is TextBox { DataContext: PropertyRow row } box && (box.Text ?? string.Empty) != row.OriginalValue)
            ApplyRow(row, box.Text ?? string.Empty);
    }

    private void OnPropertyChoiceSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is ComboBox { DataContext: PropertyRow row, SelectedItem: string value } && value != row.OriginalValue)
            ApplyRow(row, value);
    }

    private void OnPropertyChoiceDropDownClosed(object? sender, EventArgs e) => GBO.Focus();

    private void CancelPropertyEdit() => GBO.Focus();

    // --- profiles and sheets ---

    private Task ApplyCurrentProfile()
    {
        LoadPreferences();
        return Task.CompletedTask;
    }

    private static IReadOnlyList<GeoStampModel> WithCustomModels(Document doc, GeoStampModel? drawing) => GeoStampModels.Available(drawing);

    /// <summary>The vertex and side counts, area and perimeter of each gleba, after the perimeters were read again.</summary>
    private static string BuildPerimeterReport(EditorSession session) =>
        string.Join(Environment.NewLine, GeoGlebas.All(session.Document)
            .Select(g => $"{g.Name}: {g.State.Vertices.Count} vértices, {g.Area:0.##} m², {g.State.Length:0.##} m"));

    // --- updates ---

    /// <summary>The update check the dialog runs; null without an update service.</summary>
    private UpdateChecker? _updateChecker => _updateService is { } service
        ? new UpdateChecker(async () =>
        {
            await service.VerificarAsync(true);
            return PendingUpdateInfo();
        })
        : null;

    // --- files ---

    private static readonly FilePickerFileType TextFilter3 = new("Text") { Patterns = ["*.txt"] };

    // --- geo: confrontantes, sheet blocks, sheet sub-commands ---

    /// <summary>Names the confrontante of the collected sides, in one undo step; the geo panel shows the result.</summary>
    private async Task ApplyConfrontantesAsync(Document doc, EditorSession session, GeoState perimeter, List<int> sides, bool open)
    {
        var answer = await session.GetStringAsync("Confrontante dos " + sides.Count + " lado(s)", true);
        var name = answer.IsOk ? answer.Text.Trim() : string.Empty;
        if (name.Length > 0)
        {
            using var transaction = doc.StartTransaction("Confrontantes");
            var applied = GeoPerimeter.Assign(session, transaction, perimeter, sides.Select(i => (i, perimeter.Sides[i] with { Name = name })));
            transaction.Commit();
            WriteLine($"{applied} lado(s): {name}.");
        }
        _geoPanel?.Reload();
        if (open) ShowGeoPanel(true);
    }

    private static GeoSheetBlocksWindow.LegendRow ToLegendRow(GeoLegendEntry entry) => new(entry.Key, entry.Label, entry.AutoLabel, entry.Hidden);

    private static IEnumerable<GeoVertex> GlebaVertices(GeoGleba gleba) => gleba.State.Vertices;

    private static string VertexName(GeoVertex vertex) => vertex.Name;

    /// <summary>A sample of the block kind with the chosen model, drawn 300 by 220 for the dialog.</summary>
    private Avalonia.Media.Imaging.Bitmap? RenderGeoBlockPreview(Document document, IReadOnlyList<GeoGleba> glebas, GeoBlockKind kind, GeoBlockOptions options)
    {
        var sample = GeoSheetBlocks.Sample(kind, options.ModelOf(kind), options);
        using var list = DisplayListBuilderFor().Build(sample);
        var viewport = new JalteTia.Rendering.Viewport();
        viewport.SetSize(300, 220);
        viewport.ZoomToBox(list.Extents, 0.06);
        using var renderer = new JalteTia.Rendering.SceneRenderer { Options = GaW.Options };
        using var surface = SkiaSharp.SKSurface.Create(new SkiaSharp.SKImageInfo(300, 220, SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Premul));
        renderer.Render(surface.Canvas, viewport, list, null, true);
        using var image = surface.Snapshot();
        using var png = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 90);
        return new Avalonia.Media.Imaging.Bitmap(png.AsStream());
    }

    private static string AdoptGeoImage(Document document, string path) => GeoSheetBlocks.AdoptImage(document, path);

    private Task<string?> PickGeoImage(Window owner) => PickFileAsync(Strings.ImageFileType, Strings.ImageFileType, JalteTia.Editor.Commands.ImageAttachCommand.Patterns);

    /// <summary>Downloads the situation image again; null (with the reason written) when it cannot be had.</summary>
    private async Task<string?> RefreshGoogleImage(Document document, IReadOnlyList<GeoGleba> glebas, GeoBlockOptions options)
    {
        if (GoogleMapsKey is not { } key)
        {
            WriteLine(GeoSituationMap.Failed("Google Maps"));
            return null;
        }
        try
        {
            return await GeoSituationMap.DownloadAsync(document, options, GoogleMapsClientFactory(key));
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or System.Net.Http.HttpRequestException)
        {
            WriteLine(GeoSituationMap.Failed(ex.Message));
            return null;
        }
    }

    private Task<bool> GeoreferenceImage(Document document, Window owner, string path) =>
        ConfigurarSituacaoAsync(document, path, GeoGlebas.All(document), this, owner);

    /// <summary>The stamp is drawn again with the drawing's model.</summary>
    private Task RebuildStampAsync(Document doc, EditorSession view) => ReplaceStampsAsync(doc, view, false);

    private Task GenerateStampsAsync(Document doc, EditorSession view, IReadOnlyList<GeoGleba> glebas) => RebuildStampAsync(doc, view);

    /// <summary>Replaces the stamps with the drawing's model, or with the user's default when resetting.</summary>
    private Task ReplaceStampsAsync(Document doc, EditorSession view, bool reset)
    {
        var model = reset ? GeoStampModels.UserDefault : GeoSheet.StampModelOf(doc)?.Id ?? GeoStampModels.UserDefault;
        WriteLine(GeoSheet.ChangeStamp(view, model, reset).Plan.Summary);
        return Task.CompletedTask;
    }

    /// <summary>Rebuilds the sheet's texts from the drawing, in one undo step.</summary>
    private Task RewriteSheetTextAsync(Document doc, EditorSession view, string? part)
    {
        using var transaction = doc.StartTransaction(GeoSheetCommands.Rewrite);
        var (result, notes, _) = GeoSheet.Rebuild(view, transaction);
        transaction.Commit();
        WriteLine(string.Join(Environment.NewLine, notes.Prepend(result.Plan.Summary)));
        return Task.CompletedTask;
    }

    private Task UpdateSheetViewAsync(EditorSession view)
    {
        WriteLine(GeoSheet.FitView(view) ?? string.Empty);
        return Task.CompletedTask;
    }

    /// <summary>Rearranges the sheet's parts from the drawing, in one undo step.</summary>
    private Task ReloadSheetAsync(EditorSession view)
    {
        using var transaction = view.Document.StartTransaction(GeoSheetCommands.Reload);
        var message = GeoSheet.Rearrange(view, transaction);
        transaction.Commit();
        WriteLine(message);
        Gar.Reload();
        return Task.CompletedTask;
    }

    /// <summary>Editing the sheet is the sheet dialog over the current values (no sub-command).</summary>
    private Task EditSheetAsync(Document doc, EditorSession view) => CmCapaGlebaAsync(string.Empty);

    /// <summary>Removes the layers nothing is drawn on and nothing needs (the solitary layers), and says how many went.</summary>
    private void Dissolve(string what)
    {
        if (_document is not { } doc) return;
        var inUse = doc.LayersInUse();
        var lone = doc.Layers.Where(layer => doc.CannotDeleteLayer(layer, inUse) is null).ToList();
        var removed = lone.Count(layer => doc.DeleteLayer(layer) is null);
        WriteLine($"{what}: {removed}.");
        GaW.InvalidateScene();
    }

    /// <summary>Whether the sheet build keeps the stamps beyond the sheet's own; null when the prompt is cancelled.</summary>
    private async Task<bool?> PromptSheetOptionAsync(Document doc)
    {
        if (_editor is not { } session) return null;
        var answer = await session.GetKeywordAsync(new KeywordPrompt
        {
            Message = "Manter os carimbos extras? [Sim/Nao]",
            Keywords = KeywordList.Parse("Sim/Nao"),
            Default = "Nao",
        });
        return answer.IsCancel ? null : answer.Keyword == "Sim";
    }

    // --- assistant panel (docked / floating) ---

    /// <summary>The hatch pattern and line type libraries, read on first use.</summary>
    private JalteTia.Core.Hatching.HatchPatternLibrary? _hatchPatterns;
    private JalteTia.Core.LineTypes.LineTypeLibrary? _lineTypes;

    private void SaveAssistantFontSize(double size) => UpdateOptions(options => options.AssistantFontSize = size);

    // --- ribbon presses, compact property combos ---

    private void ToggleTheme() => SetTheme(ThemeSetting == AppThemes.Dark ? AppThemes.Light : AppThemes.Dark);

    /// <summary>The compact combos beside the layer combo: key of the property row, control name, tip.</summary>
    private static readonly (string Key, string Name, string Tip)[] CompactPropertyCombos =
    [
        (Property.Color, "Combo_Color", Property.Color),
        (Property.LineType, "Combo_LineType", Property.LineType),
        (Property.LineWeight, "Combo_LineWeight", Property.LineWeight),
    ];

    /// <summary>A layer picked in the combo goes to the selection, or, with none, becomes the current layer.</summary>
    private void OnLayerComboPicked()
    {
        if (_ribbonLayerCombo.SelectedItem is not string name || _document is not { } doc) return;
        if (GaW.Selection.Count > 0) ApplyPropertyPick(Property.Layer, name);
        else if (doc.Layers[name] is { } layer && doc.SetCurrentLayer(layer) is { } problem) WriteLine(problem);
    }

    private string GetRibbonStateText() => GAd.State.ToString();

    private string? SetRibbonStateText(string value)
    {
        if (!Enum.TryParse(value, true, out RibbonState state)) return "Expected Full, PanelButtons, PanelTitles or Tabs.";
        GAd.SetState(state);
        return null;
    }

    /// <summary>Runs <paramref name="work"/> behind a busy window of its own, with the given heading.</summary>
    private async Task<T> RunBusyAsync<T>(string heading, Func<IProgress<WorkProgress>, CancellationToken, T> work)
    {
        var busy = ShowBusy(heading, false);
        try
        {
            return await RunBusyAsync(busy, work);
        }
        finally
        {
            CloseBusy(busy);
        }
    }

    /// <summary>Runs <paramref name="work"/> behind the busy window; the start progress is shown only when <paramref name="report"/> is set.</summary>
    private Task<T> RunBusyAsync<T>(BusyWindow busy, WorkProgress start, bool report, Func<T> work) =>
        RunBusyAsync(busy, (progress, _) =>
        {
            if (report) progress.Report(start);
            return work();
        });

    /// <summary>A survey vertex picked on the active drawing; null when the pick is cancelled.</summary>
    private async Task<(Document, SurveyVertexPick)?> PickSurveyVertexAsync(string message)
    {
        if (_document is not { } doc || _editor is not { } session) return null;
        var pick = await session.GetPointAsync(new PointPrompt { Message = message, Pick = GeoPickFilters.SurveyVertices(doc) });
        return pick.IsOk ? (doc, new SurveyVertexPick(pick.Point)) : null;
    }

    /// <summary>Sets the drawing's latitude (or longitude) from typed degrees; the error text, or null when set.</summary>
    private string? SetGeoCoordinateText(string text, bool latitude)
    {
        if (_document is not { } doc) return "Nenhum desenho ativo.";
        if (!double.TryParse(text.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var degrees)
            || Math.Abs(degrees) > (latitude ? 90 : 180))
            return latitude ? "Latitude de -90 a 90." : "Longitude de -180 a 180.";
        var geo = doc.Settings.Geo ?? new GeoLocation();
        doc.Settings.Geo = latitude ? geo with { Latitude = degrees } : geo with { Longitude = degrees };
        return null;
    }

    /// <summary>The canvas left a grid out because it was too dense to draw; the status line says so.</summary>
    private void OnGridTooDense(object? sender, EventArgs e) =>
        Avalonia.Threading.Dispatcher.UIThread.Post(() => UpdateStatus("Grade densa demais para exibir nesta escala."));

    /// <summary>The contextual ribbon tabs follow the selection and the command.</summary>
    private void RefreshContextualTabs()
    {
        UpdateImageContextualTab();
        UpdateHatchContextTab();
        UpdateReurbContextualTab();
        UpdateSurfaceContext();
    }

    /// <summary>Commands whose end leaves the title as it is (none are listed).</summary>
    private static readonly HashSet<string> fxl = [];

    // --- ribbon tags with a prefix: the rest of the tag is the value ---

    private bool RunRibbonWorkspace(string tag)
    {
        ApplyWorkspace(tag[Command.RibbonWorkspace.Length..]);
        return true;
    }

    private bool RunRibbonCommand(string tag)
    {
        RunCommand(tag[Command.RibbonCommand.Length..]);
        return true;
    }

    /// <summary>"NAME=VALUE" sets a system variable; false when the variable is unknown or refuses the value.</summary>
    private bool SetRibbonVariable(string tag)
    {
        var parts = tag[Command.RibbonSystemVariable.Length..].Split('=', 2);
        return parts.Length == 2 && Variables.TryGet(parts[0], out SystemVariable? variable) && variable?.TrySet(parts[1]) is null;
    }

    /// <summary>A setting is a system variable given the same way.</summary>
    private bool ApplyRibbonSetting(string tag) => SetRibbonVariable(Command.RibbonSystemVariable + tag[Command.RibbonSetting.Length..]);

    private bool SetRibbonLineWeight(string tag) => SetCurrentLineWeight(tag[Command.RibbonLine_Weight.Length..]) is null;

    private bool SetRibbonColor(string tag) => SetCurrentColor(tag[Command.RibbonColor.Length..]) is null;

    /// <summary>Arranges the point labels in one undo step, from the given scale when it is positive.</summary>
    private static LabelArrangeResult ArrangeLabels(EditorSession session, int arrangeFrom)
    {
        using var transaction = session.StartTransaction("Rótulos");
        var result = PointLabels.Arrange(session, transaction, new LabelArrangeOptions { Scale = arrangeFrom > 0 ? arrangeFrom : null });
        transaction.Commit();
        return result;
    }

    /// <summary>Reads a SIGEF / INCRA spreadsheet into the drawing in one undo step.</summary>
    private static SigefImportResult ImportSigefOds(EditorSession session, byte[] bytes)
    {
        using var transaction = session.StartTransaction("SIGEF / INCRA");
        var result = SigefOds.Import(session, transaction, bytes);
        transaction.Commit();
        return result;
    }

    /// <summary>Any object picked on the active session, with where it was hit; null when the pick ends.</summary>
    private async Task<(JalteTia.Core.Entities.Entity PickedEntity, JalteTia.Core.Geometry.Vector3d At)?> PickPointAsync() =>
        _editor is { } session ? await ObjectSelector.PickOneAsync(session, PickFilters.Any) : null;

    // --- SIGEF memorial exchange spreadsheet: read only ---

    /// <summary>Reads the exchange spreadsheet and lists its sheets; the drawing is not touched. False when it cannot be read.</summary>
    private async Task<bool> PreviewSigefExchangeAsync(string path)
    {
        try
        {
            var ods = JalteTia.Geo.Sigef.OdsDocument.Load(await File.ReadAllBytesAsync(path));
            WriteLine($"{Path.GetFileName(path)}: {ods.Sheets.Count} planilha(s): {string.Join(", ", ods.Sheets.Select(sheet => sheet.Name))}.");
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or System.Xml.XmlException)
        {
            WriteLine("Não foi possível ler o arquivo de intercâmbio SIGEF: " + ex.Message);
            return false;
        }
    }

    /// <summary>Sets the exchange spreadsheet beside the drawing's GEO.PERIMETER (its vertex count); nothing is written.</summary>
    private async void AnalyzeSigefExchange(Document document, string path)
    {
        if (!await PreviewSigefExchangeAsync(path)) return;
        WriteLine(GeoPerimeter.Read(document, null) is { } perimeter
            ? $"GEO.PERIMETER: {perimeter.Vertices.Count} vértice(s), {perimeter.Sides.Count} lado(s)."
            : "O desenho não tem GEO.PERIMETER para comparar.");
    }
}
