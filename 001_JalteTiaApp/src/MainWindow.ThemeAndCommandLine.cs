using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using JalteTia.App.Commands;
using JalteTia.App.Dialogs;
using JalteTia.App.Editing;
using JalteTia.App.Models;
using JalteTia.App.Services;
using JalteTia.Assistant;
using JalteTia.Assistant.Mcp;
using JalteTia.Assistant.Mcp.Remote;
using JalteTia.Core.Colors;
using JalteTia.Licensing;
using JalteTia.Rendering;
using JalteTia.Rendering.Gpu;

namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost
{
    private void OnGripColorClick(object? sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu();
        menu.Items.Add(MenuItem(Strings.Old_Not_Selected, () => UpdateOptions(SetGripColor(ColorIndex.ByBlock))));
        menu.Items.Add(MenuItem(Strings.Old_Selected, () => UpdateOptions(SetGripColor(ColorIndex.BySelection))));
        menu.Items.Add(new Separator());
        menu.Items.Add(new MenuItem { Header = Strings.Old_HotGrip, IsEnabled = false });
        menu.Open(GripColorButton);
    }

    private void OnGripToggleClick(object? sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu();
        menu.Items.Add(new MenuItem { Header = Strings.Old_Palpel, ToggleType = MenuItemToggleType.CheckBox, IsChecked = true });
        menu.Items.Add(new MenuItem { Header = Strings.Old_Temp, IsEnabled = false });
        menu.Open(GripToggleButton);
    }

    private void OnGripSizeClick(object? sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu();
        menu.Items.Add(new MenuItem { Header = Strings.Old_TemGrip, ToggleType = MenuItemToggleType.CheckBox, IsChecked = true });
        menu.Items.Add(new MenuItem { Header = Strings.Old_Temah, IsEnabled = false });
        menu.Open(GripSizeButton);
    }

    private void OnContourToggleClick(object? sender, RoutedEventArgs e)
        => SetContourVisibility(Strings.NON);

    private void OnContourLayoutClick(object? sender, RoutedEventArgs e)
        => SetContourVisibility(Strings.Old_Yes);

    /// <summary>The active color theme — "Light", "Dark" or "System".</summary>
    public string ThemeSetting { get; private set; } = "System";

    /// <summary>Records the theme under its canonical spelling and applies it at the
    /// application level; every open window restyles through the theme cascade.</summary>
    private void ApplyTheme(string theme)
    {
        ThemeSetting = NormalizeTheme(theme);
        // Without a current application, only the setting is recorded.
        if (Application.Current is { } app)
            app.RequestedThemeVariant = VariantFor(ThemeSetting);
    }

    /// <summary>The canonical spelling of a theme setting.</summary>
    internal static string NormalizeTheme(string theme) => AppThemes.Normalize(theme);

    /// <summary>The theme setting's window theme — "System" follows the OS.</summary>
    internal static ThemeVariant VariantFor(string theme) => AppThemes.VariantFor(theme);

    /// <summary>The effective window background under the current theme — the window
    /// area is transparent, so the root panel's Tk surface is what shows.</summary>
    internal RgbColor EffectiveWindowBackground()
    {
        // The resource is resolved for the actual theme variant. When there is no Tk surface
        // colour, the default model background is used.
        if (this.TryFindResource(AppThemes.TkSurfaceKey, ActualThemeVariant, out var resource)
            && resource is Color tk)
            return new RgbColor(tk.R, tk.G, tk.B);
        return JalteTia.Rendering.RenderOptions.DefaultModelBackground;
    }

    /// <summary>A window-color override, falling back to the theme's window background
    /// where none is recorded.</summary>
    internal RgbColor WindowColorOr(WindowColorScheme scheme, string context)
        => scheme.GetOverride(context, WindowColorRole.Background) is { } color
            ? color.Rgb
            : EffectiveWindowBackground();

    /// <summary>Gives the model view the window colors' model-area background.</summary>
    private void ApplyModelViewBackgroundColor()
    {
        if (GaW is null || _settings is null)
            return;
        var background = WindowColorOr(_options.GetWindowColors(), BackgroundColorContext);
        // The renderer sync and scene invalidation happen only on a real colour change. The sync
        // is skipped until a scene renderer exists.
        if (GaW.Options.Background != background)
        {
            GaW.Options.Background = background;
            if (sceneRenderer is not null)
                SyncSceneRenderer();
            GaW.InvalidateScene();
        }
    }

    /// <summary>Applies the theme and syncs its radio item.</summary>
    public void SetTheme(string theme)
    {
        ApplyTheme(theme);
        RefreshReferenceMenu();
    }

    private void ToggleCommandLine()
    {
        CommandLinePanel.IsVisible = !CommandLinePanel.IsVisible;
    }

    /// <summary>Closes the active drawing.</summary>
    public Task<bool> CloseActiveDrawingAsync() => CloseDrawingAsync(null);

    public void Quit() => Close();

    // ---- Gallebex browser connection ---------------------------------------

    /// <summary>Test seam — replaces the bridge's connector, so automated tests of
    /// an account's wanted state never dial the real website.</summary>
    internal static Func<IRemoteSocketConnector>? GallebexBrowserConnector { get; set; }

    internal RemoteBridge? GallebexBrowserBridge => gallebexBrowserBridge;

    /// <summary>The bridge's status — a never-dialed bridge reads as disconnected.</summary>
    internal RemoteBridgeStatus GallebexBrowserStatus
        => gallebexBrowserBridge?.Status ?? new RemoteBridgeStatus(RemoteBridgeState.Off, Strings.Old_DiscNot);

    /// <summary>Whether the current account wants the browser connection held open.</summary>
    internal bool GallebexBrowserWanted
    {
        get
        {
            var account = LicenseSession?.Account?.Id;
            // An account without an id never wants the connection.
            return account is { Length: > 0 } && _options.GallebexBrowserAccounts.Contains(account);
        }
    }

    /// <summary>Whether the account gets the browser connection brought up
    /// automatically during sign-in.</summary>
    internal bool GallebexBrowserAutoStart
    {
        get
        {
            var account = LicenseSession?.Account?.Id;
            return account is { Length: > 0 } && _options.GallebexBrowserAutoStart.Contains(account);
        }
    }

    /// <summary>Persists the current account's auto-start flag.</summary>
    internal void SetGallebexBrowserAutoStart(bool value)
    {
        var account = LicenseSession?.Account?.Id;
        // A null or empty account id persists nothing.
        if (account is not { Length: > 0 })
            return;
        // Enabling reports a change only when the account is absent, and disabling reports one
        // only when Remove finds it. The list never gains a duplicate, and settings are saved only
        // on a real change.
        bool changed = value
            ? !_options.GallebexBrowserAutoStart.Contains(account)
            : _options.GallebexBrowserAutoStart.Remove(account);
        if (value && changed)
            _options.GallebexBrowserAutoStart.Add(account);
        if (changed)
        {
            SaveOptions();
            AppLog.Info(Strings.Old_Bro + (value ? Strings.Old_Enabled : Strings.NO) + Strings.Old_ForP);
        }
    }

    /// <summary>Why holding the browser connection would not be productive right
    /// now, or <c>null</c> while it is.</summary>
    internal string? GallebexBrowserBlock()
    {
        if (!OperatingSystem.IsWindows())
            return Strings.Old_BroWin;
        if (!IsSignedIn || LicenseSession?.Account is null)
            return Strings.Old_Bro1;
        // A restricted result takes precedence over the session's last result. The connection is
        // blocked unless whichever applies is released.
        var result = _licenseStatus ?? LicenseSession?.Last;
        if (result is null || !result.IsReleased)
            return Strings.Old_BroR;
        return null;
    }

    /// <summary>Shows the window for bringing the browser connection up for a
    /// signed-in account.</summary>
    public Task GallebexBrowserAsync()
    {
        // Only one connection window exists at a time, and a second request brings it forward.
        var existing = gallebexBrowserWindow;
        if (existing is not null)
        {
            existing.Activate();
            return Task.CompletedTask;
        }
        var window = new GallebexBrowserWindow(Strings.Old_ClaBako)
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        var bridge = gallebexBrowserBridge;
        // The window shows the connection as on only when the account wants it and the bridge is
        // actually running.
        window.SetState(GallebexBrowserWanted && bridge is { IsRunning: true },
            GallebexBrowserStatus, GallebexBrowserBlock());
        window.SetAutoStart(GallebexBrowserAutoStart, LicenseSession?.Account is not null);
        window.ToggleRequested += OnGallebexBrowserToggleRequested;
        window.AutoStartRequested += SetGallebexBrowserAutoStart;
        window.Closed += OnGallebexBrowserWindowClosed;
        gallebexBrowserWindow = window;
        window.Show(this);
        return Task.CompletedTask;
    }

    /// <summary>Reconciles the browser connection with the account's wanted state —
    /// connecting and replaying is idempotent.</summary>
    private void ReconcileGallebexBrowser()
    {
        bool running = gallebexBrowserBridge is { IsRunning: true };
        bool productive = GallebexBrowserBlock() is null;
        // The account flag is set only once a non-empty id is seen, so a pass without an account
        // id tries again later. Afterwards, GallebexBrowserAccounts membership mirrors the
        // auto-start flag for this account.
        if (productive && !gallebexBrowserAccountRecorded)
        {
            // The first productive pass records the current account under its
            // auto-start flag, so its next sign-in brings the connection up.
            var account = LicenseSession?.Account?.Id;
            if (account is { Length: > 0 })
            {
                gallebexBrowserAccountRecorded = true;
                bool autoStart = GallebexBrowserAutoStart;
                bool changed = autoStart
                    ? !_options.GallebexBrowserAccounts.Contains(account)
                    : _options.GallebexBrowserAccounts.Remove(account);
                if (autoStart && changed)
                    _options.GallebexBrowserAccounts.Add(account);
                if (changed)
                    SaveOptions();
            }
        }
        // A start needs every condition at once. A stop happens only when the connection is
        // running and has become unproductive.
        if (!running && productive && GallebexBrowserWanted && OperatingSystem.IsWindows())
            BackgroundWork.Run(Strings.Old_ConToClauBrowser, StartRemoteBridgeAsync);
        else if (running && !productive)
            BackgroundWork.Run(Strings.Old_ConToClauBrowser, StopRemoteBridgeAsync);
    }

    /// <summary>Pushes the bridge status onto the command line's indicator and
    /// tooltip — a running call's title replaces the bridge status outright.</summary>
    internal void RefreshGallebexBrowserIndicator()
    {
        if (Indicator is null)
            return;
        var status = GallebexBrowserStatus;
        var current = gallebexBrowserBridge?.Calls.Current;
        // A wrong-instance state stays visible only while the account wants the connection.
        // Otherwise, the indicator shows only while the bridge is running.
        bool shown = gallebexBrowserBridge is { IsRunning: true }
            || status.State == RemoteBridgeState.Refused && GallebexBrowserWanted;
        Indicator.IsVisible = shown;
        CliAutomationIndicator.IsVisible = current is not null;
        IndicatorText.Text = current is not null
            ? Strings.Old_Args4
            : status.State switch
            {
                RemoteBridgeState.Connecting => Strings.Old_KonMakind,
                RemoteBridgeState.Refused => Strings.Old_MakInd,
                _ => Strings.Old_Qu,
            };
        ToolTip.SetTip(Indicator, current is not null ? Strings.Old_Tex3 + current.Title + Strings.Old_Ibentonken : status.Text);
        // A null key clears the foreground, so the text falls back to the theme's brush.
        var key = current is not null ? "TkForegroundBrush"
            : status.State switch
            {
                RemoteBridgeState.Connected or RemoteBridgeState.Refused => "TkWidgetActiveForegroundBrush",
                _ => null,
            };
        // The lookup uses the actual theme variant, so the brush matches the current light or dark
        // theme.
        if (key is not null && this.TryFindResource(key, ActualThemeVariant, out var resource)
            && resource is IBrush brush)
            IndicatorText.Foreground = brush;
        else
            IndicatorText.ClearValue(TextBlock.ForegroundProperty);
        IndicatorText.FontWeight = current is null ? FontWeight.Normal : FontWeight.SemiBold;
    }

    /// <summary>Brings the main window forward, restoring it when minimized, and
    /// then its companion window.</summary>
    internal void ActivateForCall()
    {
        // The window is restored first, because activating a minimised window doesn't bring it
        // into view.
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
        _assistantWindow?.Activate();
    }

    /// <summary>Opens the browser connection window.</summary>
    private void OnGallebexBrowserClick(object? sender, RoutedEventArgs? e)
        => _ = GallebexBrowserAsync();

    /// <summary>Breaks the running call's wait — the caller gets a cancellation and
    /// moves on. Cancelling between calls is a no-op (the button is only visible
    /// during one).</summary>
    internal void CancelGallebexCall()
    {
        // The cursor is reset even when no call is running.
        SetTextCursor();
        var calls = gallebexBrowserBridge?.Calls;
        if (calls?.Current is not null)
        {
            calls.StopAll();
            WriteLine(Strings.Old_UseCanElApp);
        }
    }

    private void OnGallebexBrowserCancelClick(object? sender, RoutedEventArgs? e) => CancelGallebexCall();

    // ---- command line ----------------------------------------------------

    public int CommandLineOpacity
    {
        get => commandLineOpacity;
        set
        {
            // Values outside the range are clamped, not rejected, and the appearance is reapplied
            // each time.
            commandLineOpacity = Math.Clamp(value, minimumCommandLineOpacity, 100);
            ApplyCommandLineAppearance();
        }
    }

    /// <summary>How many recent command-history lines the floating command line
    /// shows above the prompt; <c>0</c> hides the history. The docked command
    /// line always shows the recent lines, whatever this is.</summary>
    public int CliPromptLines
    {
        get => cliPromptLines;
        set
        {
            // Zero is allowed and hides the floating history.
            cliPromptLines = Math.Clamp(value, 0, MaximumCliPromptLines);
            ApplyCommandLineAppearance();
        }
    }

    /// <summary>Returns the floating command line's width for the viewport's width.</summary>
    public static double FloatingCommandWidth(double area)
        => Math.Min(Math.Clamp(area * 0.48, 360d, 760d), Math.Max(area - 8d, 0d));

    public IReadOnlyList<CommandSuggestion> Suggestions => suggestions;

    public int SuggestionIndex => suggestionIndex;

    public bool IsCommandLineDocked { get; private set; }

    /// <summary>The command-line color overrides; a missing color keeps the
    /// theme's.</summary>
    internal (Color? Background, Color? Foreground) CommandLineColors
    {
        get => commandLineColors;
        set
        {
            commandLineColors = value;
            ApplyCommandLineAppearance();
        }
    }

    private void BindCommandLine()
    {
        GBO.TextChanged += OnCommandTextChanged;
        _processor.ActiveCommandChanged += OnActiveCommandChanged;

        // A transparent command captures the interrupted prompt and restores it
        // when it ends.
        var promptStack = new Stack<CanvasInput>();
        // A stack keeps nested transparent commands restoring in reverse order of interruption.
        // TryPop makes an end event with no matching start a no-op.
        _processor.TransparentStarted += (_, _) => promptStack.Push(CanvasInput.Capture());
        _processor.TransparentEnded += (_, _) =>
        {
            if (promptStack.TryPop(out var prompt))
                prompt.Restore();
        };

        // Without display settings in the profile, this defaults to 85% opacity and 3 lines.
        // Stored values are clamped like the property setters.
        commandLineOpacity = Math.Clamp(_settings.Display?.CommandLineOpacity ?? 85, minimumCommandLineOpacity, 100);
        cliPromptLines = Math.Clamp(_settings.Display?.CliPromptLines ?? 3, 0, MaximumCliPromptLines);
        ViewportHost.SizeChanged += OnSizeChanged;
        ActualThemeVariantChanged += OnWindowThemeVariantChanged;
        InitializeRecentHistoryFade();

        // Default to the floating history overlay; restore the docked layout
        // only when the layout was explicitly saved as docked.
        SetCommandLineDocked(_settings.Display?.CommandLineDocked ?? false, save: false);
        RefreshPrompt();
    }

    /// <summary>Applies the command line's colors, opacity and history layout.</summary>
    private void ApplyCommandLineAppearance()
    {
        bool docked = IsCommandLineDocked;
        // The input row's font size, taken from the style resource; it's the unit
        // the history heights are measured in.
        double rowUnit = itfFloatingInputRowHeight;
        if (this.TryFindResource("itfCliFontSize", out var fontSizeResource) && fontSizeResource is double fontSize)
            rowUnit = fontSize;

        // The floating line shows the configured recent lines; the history toggle
        // and the docked view show the full list instead.
        bool expandedHistory = !docked && HistoryExpanded;
        // The docked layout always keeps 5 lines, whatever cliPromptLines says.
        int retainedLines = docked ? 5 : cliPromptLines;
        HistoryBorder.IsVisible = (retainedLines > 0 && RecentHistoryVisible) || expandedHistory;
        // Heights are measured in input-row units plus 4. For example, with a 12-point font, this
        // gives 64 normally and 244 when expanded.
        GBJ.Height = (expandedHistory ? 20 : 5) * rowUnit + 4;
        GBJ.IsVisible = docked || expandedHistory;
        // The floating layout shows DockedHistoryViewer, and the docked or expanded layouts show
        // the scroller instead.
        DockedHistoryViewer.IsVisible = !docked && !expandedHistory;
        UpdateHistoryLines();

        if (CommandLineColors.Foreground is { } foreground)
        {
            var swatch = new SolidColorBrush(foreground);
            TextElement.SetForeground(CommandLinePanel, swatch);
            GBO.Foreground = swatch;
        }
        else
        {
            CommandLinePanel.ClearValue(TextElement.ForegroundProperty);
            GBO.ClearValue(TemplatedControl.ForegroundProperty);
        }
        // The docked layout ignores opacity and stretches to its container. It returns before the
        // floating width and the alpha-blended fill are applied.
        if (docked)
        {
            // The docked strip stretches with the command line.
            CommandLinePanel.ClearValue(WidthProperty);
            if (CommandLineColors.Background is { } docked_background)
            {
                HistoryBorder.Background = new SolidColorBrush(docked_background);
                InputRowBorder.Background = new SolidColorBrush(docked_background);
            }
            else
            {
                HistoryBorder.ClearValue(Border.BackgroundProperty);
                InputRowBorder.ClearValue(Border.BackgroundProperty);
            }
            return;
        }

        // The width is 48% of the viewport, kept between 360 and 760 and never wider than the
        // viewport less 8. For example, 1000 gives 480 and 2000 gives 760, while 300 gives 292
        // because the 8-pixel margin wins over the 360 minimum. Before the viewport has been
        // measured, the window width stands in.
        CommandLinePanel.Width = FloatingCommandWidth(ViewportHost.Bounds.Width > 0 ? ViewportHost.Bounds.Width : Width);
        // The fallback order is the override, then the theme's CardColor resource, then a fixed
        // colour.
        var fill = CommandLineColors.Background
            ?? (this.TryFindResource("CardColor", ActualThemeVariant, out var cardFill) && cardFill is Color c
                    ? c
                    : Color.FromRgb((byte)0x34, (byte)0x3C, (byte)0x4A));
        // Opacity is a percentage, and 2.55 scales it to a byte alpha. For example, 85 gives
        // 216.75, which rounds to 217, and 100 gives 255.
        var alpha = (byte)Math.Round(commandLineOpacity * 2.55);
        var brush = new SolidColorBrush(Color.FromArgb(alpha, fill.R, fill.G, fill.B));
        HistoryBorder.Background = InputRowBorder.Background = brush;
    }

    /// <summary>Fills the floating overlay's <see cref="DockedHistoryViewer"/> with
    /// the latest history lines, and fades its top edge so older lines read as
    /// receding while the newest ones sit clear above the prompt. Does nothing
    /// while docked or while no recent lines are shown.</summary>
    private void UpdateHistoryLines()
    {
        if (IsCommandLineDocked || cliPromptLines == 0)
            return;
        // Only the newest cliPromptLines entries are shown. For example, with 10 history lines and
        // 3 prompt lines, 7 are skipped. With fewer lines than that, nothing is skipped.
        int skip = Math.Max(0, _commandHistory.Count - cliPromptLines);
        DockedHistoryViewer.Text = string.Join(Environment.NewLine, _commandHistory.Skip(skip));
        // The fade needs at least two visible lines. A single line stays fully opaque, so the
        // prompt's newest line is never dimmed.
        DockedHistoryViewer.OpacityMask = _commandHistory.Count - skip > 1
            ? new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops =
                [
                    new GradientStop(Color.FromArgb(0x60, 0x00, 0x00, 0x00), 0),
                    new GradientStop(Colors.Black, 1),
                ],
            }
            : null;
    }

    /// <summary>Whether the floating overlay's recent history has faded out after
    /// its hold time; the docked view keeps its history visible.</summary>
    public bool RecentHistoryFaded { get; private set; }

    /// <summary>The text-window listing, or <c>null</c> when closed.</summary>
    internal CommandHistoryWindow? HistoryWindow { get; private set; }

    private void InitializeRecentHistoryFade()
    {
        HistoryBorder.Transitions = new Transitions
        {
            new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(500) },
        };
        CommandLinePanel.PointerEntered += OnCommandLinePointerEntered;
        // History holds for 8 seconds and then fades over the 500 ms opacity transition.
        recentHistoryTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
        recentHistoryTimer.Tick += OnRecentHistoryTimerTick;
    }

    private void ShowRecentHistory()
    {
        RecentHistoryFaded = false;
        HistoryBorder.Opacity = 1;
        recentHistoryTimer?.Stop();
        // The hold timer runs only for the floating, collapsed layout, because the others never
        // fade.
        if (!IsCommandLineDocked && !HistoryExpanded)
            recentHistoryTimer?.Start();
    }

    internal void HideRecentHistoryAfterHold()
    {
        recentHistoryTimer?.Stop();
        // Docked or expanded history, or a pointer over the panel, keeps the history visible, and
        // RecentHistoryFaded stays false.
        if (IsCommandLineDocked || HistoryExpanded || CommandLinePanel.IsPointerOver)
            return;
        RecentHistoryFaded = true;
        HistoryBorder.Opacity = 0;
    }

    public bool HistoryExpanded { get; private set; }

    public void SetHistoryExpanded(bool expanded)
    {
        // The docked layout can never be expanded, so a request to expand is dropped there.
        expanded &= !IsCommandLineDocked;
        if (HistoryExpanded == expanded)
            return;
        HistoryExpanded = expanded;
        ApplyCommandLineAppearance();
        ShowRecentHistory();
        if (expanded)
        {
            recentHistoryTimer?.Stop();
            // The centring is queued at background priority, so it runs after the taller scroller
            // from the appearance change has been laid out.
            Dispatcher.UIThread.Post(CenterViewerOnLatest, DispatcherPriority.Background);
        }
    }

    /// <summary>Shows the listing — within the command line, or in its own window.</summary>
    public void ShowListing()
    {
        // While docked, the listing always opens in its own window.
        if (IsCommandLineDocked || _options.ListingInTextWindow)
            ShowHistoryWindow();
        else
            SetHistoryExpanded(true);
    }

    /// <summary>Opens the text-window listing, or just brings it to the front.</summary>
    public void ShowHistoryWindow()
    {
        // Only one listing window exists at a time.
        var existing = HistoryWindow;
        if (existing is not null)
        {
            existing.Activate();
            return;
        }
        var window = new CommandHistoryWindow();
        window.Refresh(_commandHistory);
        window.Closed += OnHistoryWindowClosed;
        HistoryWindow = window;
        window.Show(this);
    }

    private void RefreshPrompt()
    {
        // While the host asks something, the editor's override stands in for the prompt.
        var prompt = Editor?.PromptOverride ?? _processor.Prompt;
        GBO.Text = prompt;
        Indicators.Children.Clear();

        // The options pane hides during a prompt-less wait — there are no options
        // to show.
        bool waiting = prompt == Strings.NoActiveCommand_;
        Indicators.IsVisible = !waiting;
        GBO.Watermark = waiting ? Strings.MODEL_ : null;

        if (waiting)
        {
            // With no active command, a hot grip is cleared.
            GaW.ClearHotGrip();
            RefreshStatusBarToggles();
            NoteWaitingForCommand();
            return;
        }
        ForgetWaitingForCommand();

        foreach (var (text, isIndicator) in SplitPrompt(prompt))
        {
            if (!isIndicator)
            {
                Indicators.Children.Add(new TextBlock { Classes = { "command-prompt" }, Text = text });
                continue;
            }

            var indicator = new Button
            {
                Classes = { "command-indicator" },
                Content = text,
                Name = "Indicator_" + text,
                Focusable = false,
            };
            // Each foreach iteration has its own text variable, so every button selects its own
            // option.
            indicator.Click += delegate { SelectIndicator(text); };
            Indicators.Children.Add(indicator);
        }
    }
}
