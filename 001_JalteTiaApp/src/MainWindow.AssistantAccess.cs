using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SkiaSharp;
using JalteTia.App.Commands;
using JalteTia.App.Controls;
using JalteTia.App.Services;
using JalteTia.App.Services.Voice;
using JalteTia.Assistant.Mcp;
using JalteTia.Core;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Geo;
using JalteTia.Rendering;
using JalteTia.Rendering.Settings;

namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost
{
    public MainWindow() : this(System.Array.Empty<string>())
    {
    }

    public static string DefaultAssistantFolder => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), cpk.iqh.BF());
    internal IAssistantFiles AssistantFileAccess => _assistantFileAccess ??= new AssistantFiles(this);
    internal Window? AssistantFloatingWindow => _assistantFloatingWindow;
    internal double AssistantPanelWidth => Gan.Width;
    /// <summary>
    /// A non-finite width falls back to 480, and the result is kept between 360 and the window
    /// width less AssistantKeepDrawing. On a narrow window the upper bound never drops below 360,
    /// so the minimum wins.
    /// </summary>
    public static double ClampAssistantWidth(double width, double windowWidth) =>
        Math.Clamp(double.IsFinite(width) ? width : 480, 360, Math.Max(360, windowWidth - AssistantKeepDrawing));
    /// <summary>
    /// Before the first layout Bounds is empty, so the set Width is used, and 1280 if even that is
    /// not finite.
    /// </summary>
    double WindowWidthForLayout => Bounds.Width > 0 ? Bounds.Width : double.IsFinite(Width) ? Width : 1280.0;

    /// <summary>
    /// Factories are replaceable so voice input can run without a real microphone or Whisper model.
    /// </summary>
    internal static Func<IAudioSource> DictationMicrophone
    {
        get => _dictationMicrophone;
        set => _dictationMicrophone = value;
    }
    internal static Func<string, ISpeechTranscriber> DictationTranscriber
    {
        get => _dictationTranscriber;
        set => _dictationTranscriber = value;
    }
    internal static string DictationFolder
    {
        get => _dictationFolder;
        set => _dictationFolder = value;
    }

    void WireAssistantSplitter()
    {
        Gan.Width = ClampAssistantWidth(_options.AssistantPanelWidth, WindowWidthForLayout);
        GaO.PointerPressed += OnAssistantSplitterPressed;
        GaO.PointerMoved += ResizeAssistantToPointer;
        GaO.PointerReleased += ResizeAssistantToPointer;
        GaO.PointerCaptureLost += OnAssistantSplitterCaptureLost;
        SizeChanged += OnWindowSizeChanged;
        Closed += OnRefreshPending;
    }
    internal void SetAssistantPanelWidth(double width, bool persist = true)
    {
        // A width set here replaces any widened state, so the remembered width is dropped and a
        // later ToggleAssistantMaximized() widens again rather than restoring.
        _assistantWidthBeforeMaximize = null;
        JalteTia.App.Controls.AssistantPanel? panel = _assistantChat;
        if (panel is not null) panel.IsMaximized = false;
        Gan.Width = ClampAssistantWidth(width, WindowWidthForLayout);
        if (persist) UpdateOptions(StoreAssistantPanelWidth);
    }
    /// <summary>Splitter drag — the panel edge keeps pace with the pointer.</summary>
    void OnAssistantSplitterPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(GaO).Properties.IsLeftButtonPressed)
        {
            return; // only the primary button starts a drag
        }
        _assistantSplitterDragging = true;
        _assistantSplitterStartX = e.GetPosition(this).X;
        _assistantSplitterStartWidth = Gan.Width;
        e.Pointer.Capture(GaO);
        e.Handled = true;
    }
    void ResizeAssistantToPointer(object? sender, PointerEventArgs e)
    {
        if (_assistantSplitterDragging)
        {
            // The pointer's X is subtracted from the start X because the panel sits on the right:
            // dragging left by 40 widens a 480 panel to 520.
            Gan.Width = ClampAssistantWidth(_assistantSplitterStartWidth + (_assistantSplitterStartX - e.GetPosition(this).X), WindowWidthForLayout);
        }
    }
    void EndAssistantSplitterDrag(IPointer pointer)
    {
        // Capture loss can arrive after release has already ended the drag, so a second call does
        // nothing.
        if (!_assistantSplitterDragging)
        {
            return;
        }
        _assistantSplitterDragging = false;
        pointer.Capture(null);
        // The final width is persisted only on release, not on every move.
        SetAssistantPanelWidth(Gan.Width);
    }
    /// <summary>Widens the panel so it overlays everything but the drawing around
    /// the command line. Restores the remembered width on the second press.</summary>
    internal void ToggleAssistantMaximized()
    {
        if (_assistantFloatingWindow is not null)
        {
            return; // a floating panel fills its own window
        }
        // A remembered width means the panel is currently widened, so this press restores it.
        // Clamping applies because the window may have shrunk since then.
        if (_assistantWidthBeforeMaximize is { } remembered)
        {
            _assistantWidthBeforeMaximize = null;
            Gan.Width = ClampAssistantWidth(remembered, WindowWidthForLayout);
        }
        else
        {
            _assistantWidthBeforeMaximize = Gan.Width;
            var sideWidth = GaS.IsVisible ? GaS.Bounds.Width : 0;
            // The 120 is kept back for the drawing near the command line, along with GaS's width
            // when it is visible. For example, 1600 - 300 - 120 gives 1180, and the result is
            // never below 360.
            Gan.Width = Math.Max(360, WindowWidthForLayout - sideWidth - 120);
        }
        JalteTia.App.Controls.AssistantPanel? panel = _assistantChat;
        if (panel is not null) panel.IsMaximized = IsAssistantMaximized;
    }
    /// <summary>Takes the panel out of the main window into its own resizable
    /// window; a second press docks it back. The chat stays bound throughout.</summary>
    internal void ToggleAssistantFloating()
    {
        if (_assistantFloatingWindow is null)
        {
            FloatAssistantPanel();
            UpdateOptions(options => options.AssistantFloating = true);
        }
        else
        {
            DockAssistantPanel(true);
            UpdateOptions(options => options.AssistantFloating = false);
        }
    }
    void FloatAssistantPanel()
    {
        JalteTia.App.Controls.AssistantPanel panel = EnsureAssistantPanel();
        // EnsureAssistantPanel() runs before this check, so the panel is obtained even when the window is
        // already out.
        if (_assistantFloatingWindow is not null)
        {
            _assistantFloatingWindow.Activate(); // already out — bring it forward instead
            return;
        }
        if (IsAssistantMaximized)
        {
            ToggleAssistantMaximized(); // drop the overlay first
        }
        // The panel has to leave Gan before it becomes the content of the floating window.
        Gan.Child = null; // a control has a single visual parent
        Gan.IsVisible = false;
        Window? floating = null;
        floating = new JalteTia.App.Controls.UmbrellaWindow
        {
            Name = cpk.iqh.aUx(),
            CloseOnEscape = false,
            Title = cpk.iqh.acX(),
            Width = Gan.Width,
            Height = Math.Max(480, (Bounds.Height > 0 ? Bounds.Height : 800) * 0.85),
            MinWidth = 360,
            MinHeight = 360,
            Icon = Icon,
            Content = panel,
        };
        // Closing the window by its own close button runs this handler too, so the floating state
        // is cleared here rather than in ToggleAssistantFloating().
        floating.Closed += (_, _) =>
        {
            _assistantFloatingWindow = null;
            panel.IsFloating = false; // re-show the expander, size the panel back
            try
            {
                // This runs in try so the panel is docked back even if re-applying the width
                // throws.
                SetAssistantPanelWidth(Gan.Width);
            }
            finally
            {
                // _closingAssistantWindow is true only while CloseAssistantWindow() is closing the window. DockAssistantPanel then sets visibility itself,
                // so the handler must not re-show the docked panel a second time.
                if (!_closingAssistantWindow) DockAssistantPanel(true);
            }
        };
        _assistantFloatingWindow = floating;
        panel.IsFloating = true;
        floating.Show(this);
    }
    void DockAssistantPanel(bool visible)
    {
        CloseAssistantWindow(); // close the floating window first
        Gan.IsVisible = visible;
    }
    void CloseAssistantWindow()
    {
        Window? floating = _assistantFloatingWindow;
        if (floating is null) return;
        // The flag is reset in finally so that a throwing Close cannot leave the Closed handler
        // suppressing the re-dock for good.
        _closingAssistantWindow = true;
        try { floating.Close(); } finally { _closingAssistantWindow = false; }
    }
    void WireAssistantPanel(JalteTia.App.Controls.AssistantPanel panel)
    {
        panel.ResolveMention = ResolveMentionContextAsync;
        panel.MentionNames = GetMentionCandidates;
        panel.CaptureRestorePoint = CaptureRestorePoint;
        panel.CheckRestorePoint = CheckRestorePoint;
        panel.RestoreToPoint = RestoreToPoint;
        panel.Dictation = new Dictation(DictationMicrophone, DictationTranscriber, new SpeechModels(DictationFolder));
        ApplyAssistantVoiceSettings(panel);
    }
    void ApplyAssistantVoiceSettings(JalteTia.App.Controls.AssistantPanel panel)
    {
        Dictation? dictation = panel.Dictation;
        if (dictation is not null)
        {
            dictation.ModelId = _options.AssistantVoiceModel;
            dictation.AutoStop = _options.AssistantVoiceAutoStop;
        }
        panel.VoiceAutoSend = _options.AssistantVoiceAutoSend;
        panel.VoicePushToTalk = _options.AssistantVoicePushToTalk;
        panel.VoiceShortcutText = _options.AssistantVoiceShortcut;
    }
    void WireAssistantPanelEvents(JalteTia.App.Controls.AssistantPanel panel)
    {
        panel.ChatFontSize = _options.AssistantFontSize;
        panel.ChatFontSizeChanged += SaveAssistantFontSize;
        panel.UndockRequested += ToggleAssistantFloating;
        panel.MaximizeRequested += ToggleAssistantMaximized;
        panel.GallebexBrowserRequested += OpenAssistantBrowser;
    }
    /// <summary>Entities the assistant has highlighted in the drawing.</summary>
    internal IReadOnlyList<JalteTia.Core.Entities.Entity> AssistantHighlight => _assistantHighlight;
    internal CommandProcessor Processor => _processor;
    void HookCommandInterrupts()
    {
        GaW.SelectionChanged += OnCommandInterrupt;
        _processor.ActiveCommandChanged += OnActiveCommandInterrupt;
    }
    /// <summary>Highlights the entities in the drawing.</summary>
    internal void HighlightAssistantEntities(IReadOnlyList<Entity> entities)
    {
        _assistantHighlight = entities;
        GaW.SetHighlight([.. entities]);
    }
    void ClearAssistantHighlight()
    {
        // The highlight is cleared only when something is highlighted, which avoids a needless
        // SetHighlight.
        if (_assistantHighlight.Count > 0) HighlightAssistantEntities(System.Array.Empty<Entity>());
    }

    internal IReadOnlyList<string> CommandHistory => _commandHistory;
    JalteTia.Core.Hatching.HatchPatternLibrary HatchPatterns =>
        _hatchPatterns ??= new(_settings.ResolvedHatchPatternFiles());
    JalteTia.Core.LineTypes.LineTypeLibrary LineTypes =>
        _lineTypes ??= new(_settings.ResolvedLineTypeFiles());

    static void DeleteFileQuietly(string path)
    {
        try
        {
            // The existence check skips missing files. A file removed in between, or locked, still
            // reaches the catch.
            if (File.Exists(path)) File.Delete(path);
        }
        // Removal is best effort.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn(cpk.iqh.Nu() + path + cpk.iqh.aG() + ex.Message);
        }
    }
    internal static string? FindNamedObjectJson(string json, string key)
    {
        System.Text.Json.Nodes.JsonNode? node;
        try
        {
            node = System.Text.Json.Nodes.JsonNode.Parse(json);
        }
        catch (System.Text.Json.JsonException)
        {
            // Malformed JSON yields null, just like a missing key, so callers cannot tell the two
            // apart.
            return null;
        }
        System.Text.Json.Nodes.JsonObject? result = FindNamedObject(node, key);
        // A null node or a key that is not found gives null rather than an empty object.
        return result?.ToJsonString(JalteTia.Assistant.Mcp.AssistantJson.Options);
    }
}
