using System.Collections.Concurrent;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using JalteTia.App.Dialogs;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Rendering;

namespace JalteTia.App;

/// <summary>MainWindow members its parts call and no part declares (group mw0), written from their callers.</summary>
public partial class MainWindow
{
    /// <summary>What one finished unit of long work left in the log.</summary>
    public sealed partial record WorkRecord(string Title, TimeSpan Elapsed, bool Shown, double MaxGapMs, bool Cancelled);

    // --- hatch options (MainWindow.20.axaml.cs) ---

    /// <summary>The HATCH command reads the preview switch and timeout from the defaults on each pick, so a change
    /// needs only a fresh preview of what is shown now.</summary>
    private void RestartHatchLivePreview() => GaW.InvalidateOverlay();

    // --- start page and small handlers (MainWindow.20.axaml.cs) ---

    private void OnBrowseClick(object? sender, RoutedEventArgs e) => _ = OpenFileAsync();

    /// <summary>Shows or hides the docked panels (the start page hides them while it is up).</summary>
    private void ApplyPanelState(bool visible) => ShowPropertiesPanel(visible);

    private void RefreshHover() => GaW.InvalidateOverlay();

    private void RefreshLayout() => RefreshLayoutTabs();

    /// <summary>The command line's compact mode (fWL): the history block shows only while it is off.</summary>
    private void UpdateCommandLineMode() => GBj.IsVisible = !fWL;

    // --- division (MainWindow.20.axaml.cs) ---

    private void ShowPreviousDivision() => StepDivision(-1);

    private void ShowNextDivision() => StepDivision(1);

    private void StepDivision(int step)
    {
        if (fWX is not { Plan: { } plan } session) return;
        int count = plan.Solutions.Count;
        if (count == 0) return;
        session.Selected = ((session.Selected + step) % count + count) % count;
        RefreshDivisionView();
    }

    /// <summary>Leaving the adjustment cancels it (the division data stay).</summary>
    private void SetDivisionEdit(bool editing)
    {
        if (editing) StartAdjust();
        else if (fWX?.Adjust is not null) CancelDivision();
    }

    private void TriggerDivisionTool(DivisionTool tool) => _divisionPanel?.ToolChosen?.Invoke(tool);

    private void ShowDivisionBeforeAfter(bool before)
    {
        if (_divisionPanel is { } panel) panel.ShowingBefore = before;
    }

    private void MoveDivisionDrag(Vector3d point, bool end) => DragHandleTo(point, end);

    // --- publish / plot / busy (MainWindow.20.cs) ---

    private int ReadEffectLevel(int? form, int fallback) => form ?? fallback;

    private Task ShowHelpAsync(Window? owner)
    {
        ShowHelp();
        return Task.CompletedTask;
    }

    /// <summary>The user's own maps key, when one was saved in this session.</summary>
    private string? UserMapsKey { get; set; }

    /// <summary>Saves the user's maps key (blank removes it) and answers with the tail now stored.</summary>
    private string SetGoogleMapsKey(string key)
    {
        UserMapsKey = string.IsNullOrWhiteSpace(key) ? null : key.Trim();
        return UserMapsKey is null ? string.Empty : UserMapsKey[^Math.Min(4, UserMapsKey.Length)..];
    }

    // --- layouts (MainWindow.8.axaml.cs) ---

    /// <summary>The layout knob shows the name of the sheet on screen.</summary>
    private void SyncLayoutKnob() => RefreshLayoutTabs();

    private void SyncZoomAll() => SyncViewportScaleButton();

    private async void PromptViewportScale(PaperViewport viewport)
    {
        string text = await RequestStringAsync(LayoutResources.CustomScaleMenuHeader);
        if (ViewportScales.TryParse(text, out double factor)) SetViewportScale(viewport, factor);
    }

    // --- options (MainWindow.Options.cs) ---

    /// <summary>The hatch pattern library loaded from the pattern files; null reloads it on next use.</summary>
    private object? _patternLibrary;

    /// <summary>The linetypes loaded from the linetype files; null reloads them on next use.</summary>
    private object? _runtimeLines;

    /// <summary>The drawing whose changes the window follows: the active one.</summary>
    private Document? Server => fva;

    /// <summary>The linear precision the tables show.</summary>
    private int PrecisionSensitive { get => _unitPrecision; set => _unitPrecision = value; }

    private void RefreshTablesPane() => ReloadGeoPanelsIfVisible();

    /// <summary>Long work runs inline (no separate busy overlay) when the window says so.</summary>
    private bool IsWorkInline() => BusyInline;

    /// <summary>The title of the running long work that blocks a new command; null when none runs.</summary>
    private string? BlockedWorkTitle()
    {
        lock (_workLock)
            return _activeWork.Count > 0 ? _activeWork[^1].Item.Title : null;
    }

    private Task<string?> AssistantStatusAsync()
        => Task.FromResult<string?>(_assistantServer is null ? null : _assistantServerStartedUtc.ToString("u"));

    private async Task<string?> ReconnectAssistantAsync()
    {
        await DisconnectAssistantAsync();
        StartAssistantServer();
        return await AssistantStatusAsync();
    }

    private async Task<string?> DisconnectAssistantAsync()
    {
        if (_assistantServer is { } server)
        {
            _assistantServer = null!;
            await server.DisposeAsync();
        }
        return null;
    }

    /// <summary>Plays the heavy display changes queued while the window was busy.</summary>
    private async Task DrainHeavyDisplayAsync()
    {
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            _heavyDisplayPending = false;
            RefreshDisplay();
        }, DispatcherPriority.Background);
    }
}
