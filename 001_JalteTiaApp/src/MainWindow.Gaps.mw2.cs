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

/// <summary>MainWindow members its parts call and no part declares (group mw2), written from their callers.</summary>
public partial class MainWindow
{
    // --- assistant ---

    /// <summary>Handler of BackgroundWork.Failed, kept so the window can unhook it on close.</summary>
    private Action<string, Exception>? fZf;

    /// <summary>Reads the assistant preferences into the engine and the panel at startup.</summary>
    private void LoadAssistantSettings() => ApplyAssistantSettings();

    /// <summary>The voice shortcut of the options starts and stops dictation in the assistant panel.</summary>
    private void WireAssistantShortcuts() => AddHandler(KeyDownEvent, (_, e) =>
    {
        if (_assistantChat is not { } chat || string.IsNullOrWhiteSpace(fYI.AssistantVoiceShortcut)) return;
        KeyGesture gesture;
        try { gesture = KeyGesture.Parse(fYI.AssistantVoiceShortcut); }
        catch (ArgumentException) { return; }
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
        new(DrawingName, [.. _drawings.Select(t => t.Name)], [.. fVx.TakeLast(10)]);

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

    /// <summary>A new untitled drawing from a template file; with no path, the user picks the file.</summary>
    internal async Task NewFromTemplateAsync(string? templatePath, string? name)
    {
        templatePath ??= await PickOpenFilePathAsync();
        if (templatePath is null) return;
        Document fresh = (await Task.Run(() => JalteTia.IO.DrawingFiles.ReadResult(templatePath))).Document;
        // A new drawing: saving it asks for a name instead of overwriting the template.
        fresh.FilePath = null;
        AddDrawing(fresh, DisplayListBuilderFor().Build(fresh));
        WriteLine($"Created drawing from {Path.GetFileName(templatePath)}: {DrawingName}.");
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
    private string? TypedSubmission() => fWJ >= 0 && fWJ < fWi.Count ? fWi[fWJ].Input : null;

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
        if (fYI.AssistantEnabled) return true;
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

    /// <summary>Runs <paramref name="work"/> behind the busy window, starting from the given progress.</summary>
    private Task<T> RunBusyAsync<T>(BusyWindow busy, WorkProgress start, CancellationToken token, Func<T> work) =>
        RunBusyAsync(busy, (progress, _) =>
        {
            progress.Report(start);
            return work();
        });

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
    private UpdateChecker? _updateChecker => fzg is { } service
        ? new UpdateChecker(async () =>
        {
            await service.VerificarAsync(true);
            return PendingUpdateInfo();
        })
        : null;

    // --- files ---

    private static readonly FilePickerFileType TextFilter3 = new("Text") { Patterns = ["*.txt"] };
}
