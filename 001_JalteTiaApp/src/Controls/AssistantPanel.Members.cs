/*
 * Holds the assistant panel's shared state and many small handlers that route its UI events into
 * longer workflows. The state covers the controls it builds, the gates and flags for the current
 * turn, setup, voice and approvals, and the queued requests. Handlers either forward to another
 * method or start an async task without awaiting it. Events from the terminal process and from
 * setup are posted to the UI thread before they touch any control. When a turn closes
 * successfully, the first queued request is sent; the panel switches between chat, terminal,
 * setup, agent and script surfaces through ShowView and ShowPreferredSurface.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.App.Services;
using JalteTia.App.Services.Voice;
using JalteTia.Assistant;
using JalteTia.Assistant.GallebexCode;
using JalteTia.Assistant.Mcp;
using JalteTia.Assistant.Terminal;
using Avalonia.Threading;
using System.Text;

namespace JalteTia.App.Controls;

/// <summary>
/// Fields, small handlers and helper types the panel's other parts share.
/// </summary>
public sealed partial class AssistantPanel
{
    // ---- fields of the constructor's build (AssistantPanel.Constructor.cs) ----
    private IReadOnlyList<string> _pickedPaths;
    private List<AssistantAttachment> _scriptAttachments;
    private WrapPanel _scriptAttachmentPanel;
    private Control _scriptEditor;
    private string _scriptModel;
    private string _scriptEffort;
    private List<string> _turnFiles;
    private StackPanel _scriptSources;
    private TextBlock _scriptStatus;
    private ComboBox _scriptModelBox;
    private ToggleButton _gpuToggle;
    private TextBlock _contextCaption;
    private Border _contextPreview;
    private StackPanel _tabStrip;
    private StackPanel _tipsPanel;
    private Border _emptyState;
    private DockPanel _finishBar;
    private CheckBox _includeDrawingBox;
    private SemaphoreSlim _setupLock;
    private ComboBox _permissionBox;
    private StackPanel _transcriptPanel;
    private TextBlock _formatInfo;
    private StackPanel _usagePanel;
    private TextBox _scriptLog;
    private ProgressBar _progress;
    private SelectableTextBlock _thoughtText;
    private Expander _thoughtExpander;
    private TextBlock _commandLine;
    private TextBlock _questionHint;
    private TextBlock _keyHint;
    private TextBlock _summaryText;
    private StackPanel _issuesPanel;
    private ScrollViewer _diffScroller;
    private TextBlock _usageCaption;
    private Button _showFullButton;
    private WrapPanel _repairModes;
    private TextBlock _repairTitle;
    private TextBox _repairInput;
    private Button _startRepairButton;
    private Button _saveForLaterButton;
    private List<MenuItem> _historyItems;
    private TextBlock sessionTitle;
    private Button _errorButton;
    private ProgressBar _contextMeter;
    private TextBlock _contextLabel;
    private DockPanel _bottomBar;
    private string _lastPrompt;
    private string _lastReply;
    private Control _agentView;
    private Control _scriptView;
    private readonly Button _folderButton = new() { Name = "FolderButton" };
    private readonly Button _modeButton = new() { Name = "ModeButton" };
    private Icon _headerIcon;
    private MenuItem _createMacroItem;
    private MenuItem _restartItem;

    // ---- fields the other parts use ----
    private readonly SemaphoreSlim _approvalGate = new(1, 1);
    /// <summary>
    /// With a count of one and a maximum of one, this gate lets only one holder in at a time.
    /// </summary>
    private readonly SemaphoreSlim _questionGate = new(1, 1);
    private object? _attemptHistory;
    private IDisposable? _byok;
    private string? _engine;
    private bool _expectEditAutosave;
    private string? _handoffContext;
    private bool _lastRunWasByok;
    private string? _lastUndonePrompt;
    private string? _lastUndoneText;
    private bool _loaded;
    private CancellationTokenSource? loginCancellation;
    private object? _pendingPlanAdjust;
    private string? _pendingResume;
    private string? _pendingSessionId;
    private readonly List<AssistantAttachment> _sessionAttachments = new();
    private string? _sessionUsage;
    private Control? chatControls;
    private Control? chatActions;
    private readonly TextBlock cautionText = new() { TextWrapping = TextWrapping.Wrap, IsVisible = false };
    private string dictationBefore = string.Empty;
    private string dictationAfter = string.Empty;
    private bool enterDictation;
    private bool holdingKey;
    private readonly Button micButton = new() { Name = "MicButton", Content = new Icon { Kind = "Microphone" } };
    private readonly Control micRow = new Panel();
    private readonly Control planBadge = new TextBlock { Text = "PLAN", IsVisible = false };
    private readonly StackPanel sessions = new() { Spacing = 2 };
    private bool suppressModelEvents;
    private bool voiceAutoSend;
    private bool voicePushToTalk;
    private readonly DockPanel voiceBar = new() { IsVisible = false };
    private readonly ProgressBar voiceMeter = new() { Minimum = 0, Maximum = 1, Width = 80 };
    private readonly TextBlock voiceStatus = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// The null-forgiving operator assumes this fixed gesture text always parses.
    /// </summary>
    private KeyGesture voiceShortcut = VoiceShortcut.Parse("Ctrl+Space")!;
    private readonly StackPanel welcome = new();
    private readonly Control welcomeEmpty = new Panel();
    private readonly Control UndoOfferBar = new Panel { IsVisible = false };
    private readonly ToggleButton UndoFirstToggle = new() { IsVisible = false };
    private readonly Button? UsageButton = new() { IsVisible = false };
    /// <summary>
    /// Because this is a set, adding the same key again does nothing.
    /// </summary>
    private readonly HashSet<string> BoundSectionKeys = new();
    private readonly StackPanel OverlayRegion = new() { Spacing = 4, IsVisible = false };
    private readonly List<MenuItem> flyoutItems = new();
    private readonly MenuItem undockItem = new();
    private readonly MenuItem maximizeItem = new();
    private readonly string[] stepNames = { "Install", "Sign in", "Connect" };
    /// <summary>
    /// Holds the numeric weight of FontWeight.Normal, which is 400 in Avalonia.
    /// </summary>
    private readonly int normalWeight = (int)FontWeight.Normal;
    private Control? statusIcon;
    private readonly Ellipse historyNewsDot = new() { Width = 6, Height = 6, IsVisible = false };
    private Control? knowledgeView;
    private Control settingsView = new Panel { IsVisible = false };
    private readonly TextBlock tabTitle = new();
    /// <summary>
    /// Gives each of the four tabs the caption shown in the tab header.
    /// </summary>
    private readonly Dictionary<AssistantTab, string> tabTitles = new()
    {
        [AssistantTab.Chat] = "Chat",
        [AssistantTab.History] = "History",
        [AssistantTab.Knowledge] = "Knowledge",
        [AssistantTab.Settings] = "Settings",
    };
    private Border? tabHeader;
    private CancellationTokenSource? attachCancellation;
    private Button newChatButton = new();
    private Button terminalTabButton = new();
    private readonly Button attachButton = new() { Content = new Icon { Kind = "Attach" } };
    private Control? requestHeader;
    private Control? requestFooter;
    private Button approveAlwaysButton = new();
    private readonly TextBlock approvalHeading = new() { IsVisible = false };
    private readonly TextBlock approvalTitle = new() { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeight.SemiBold };
    private readonly TextBlock approvalHint = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock approvalPreviewText = new() { TextWrapping = TextWrapping.Wrap, IsVisible = false };
    private readonly WrapPanel approvalThumbnails = new() { IsVisible = false };
    private readonly ScrollViewer approvalScroll = new() { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
    private readonly TextBlock approvalSummary = new() { TextWrapping = TextWrapping.Wrap, IsVisible = false };
    private readonly StackPanel approvalStepsPanel = new() { Spacing = 2, IsVisible = false };
    private readonly TextBlock approvalBody = new() { TextWrapping = TextWrapping.Wrap, IsVisible = false };
    private Control? approvalTopBlock;
    private Control? approvalBottomBlock;
    private Control? pendingPlanCard;
    private readonly Button zoomGhostButton = new() { Content = new Icon { Kind = "Zoom" }, IsVisible = false };
    private readonly Button sendButton = new() { Name = "SendButton", Content = "Send" };
    private readonly Button jumpToNewest = new() { IsVisible = false };
    private Control? historyPane;
    private readonly TextBlock historyHeader = new();
    private readonly StackPanel historyList = new() { Spacing = 2 };
    private string? drawingKey;
    private string? drawingLabel;
    private bool suppressSave;
    /// <summary>
    /// Only a turn that sets this gets an undo button beside its copy button.
    /// </summary>
    private bool turnChanged;
    /// <summary>
    /// SetBusy writes this flag and also calls SetWorking, so the two always change together.
    /// </summary>
    private bool busy;
    private bool planningRequest;
    private string conversationModel;
    /// <summary>
    /// UseContext clamps the value into int range, and RefreshContext shows nothing while it is
    /// zero.
    /// </summary>
    private int contextTokens;
    private readonly CheckBox planToggle = new() { Content = "Plan" };
    private readonly Border hintBorder = new() { IsVisible = false };
    private readonly Border completionBorder = new() { IsVisible = false };
    private readonly ListBox completionList = new();
    private readonly DockPanel editorHeader = new();
    private readonly TextBlock editorBody = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock doingLine = new() { IsVisible = false, TextWrapping = TextWrapping.Wrap };
    private Button? lastCopyButton;
    private Control? suggestionChips;
    private Border? restoreCard;
    private bool suppressModeEvents;
    private Action? undockRequested;
    private Action? gallebexBrowserRequested;
    private Action? maximizeRequested;
    private bool floating;
    private Func<string>? undoLastRequest;
    private readonly Button cancelTurnButton = new() { Content = "Stop", IsVisible = false };
    private Action? chatStopRequested;
    private Action<string>? requestStarted;
    private Action? requestFinished;
    private bool isTyping;
    private int turnActionCount;
    private readonly List<string> turnActivities = new();
    private readonly StringBuilder turnAnswer = new();
    /// <summary>
    /// LogTurn records nothing while this is false, and CloseTurnSession clears it.
    /// </summary>
    private bool turnRecording;

    /// <summary>The transcript keeps at most this many rows; older ones are dropped.</summary>
    private const int MaxTranscript = 400;

    /// <summary>
    /// Lists the slash commands on one line, separated by two spaces.
    /// </summary>
    private const string HelpText = "/clear  /undo  /plan  /model  /stop  /help";

    private static class ChatItemKind
    {
        /// <summary>
        /// Kind tag given to the usage rows the transcript records.
        /// </summary>
        public const string Usage = "usage";
    }

    /// <summary>The model the next request runs on: the conversation's own pick, else the panel's.</summary>
    private string? EffectiveModel => conversationModel ?? selectedModel;

    /// <summary>Images that go with the next request to the model.</summary>
    private IEnumerable<AssistantAttachment> FeedImages => pendingAttachments.Where(a => a.IsImage);

    /// <summary>Images the current session has already seen.</summary>
    private IEnumerable<AssistantAttachment> VisionImages => _sessionAttachments.Where(a => a.IsImage);

    // ---- methods ----

    private void RemoveThinkingIndicator()
    {
        // Returns early when no indicator is shown; clearing the field afterwards makes a second
        // call a no-op.
        if (thinkingIndicator is null) return;
        messagesPanel.Children.Remove(thinkingIndicator);
        thinkingIndicator = null;
    }

    private void CopyTurnReply()
    {
        // Prefers the finished turn reply and falls back to the text gathered in replyBuffer so
        // far. The clipboard write is not awaited, and it is skipped when the panel has no top
        // level or clipboard.
        string text = turnReply ?? replyBuffer.ToString();
        TopLevel.GetTopLevel(this)?.Clipboard?.SetTextAsync(text);
    }

    /// <summary>The undo action beside the turn's copy button, offered only when the turn changed the drawing.</summary>
    private Button? UndoTurnButton()
    {
        // Both the undo delegate and a changed drawing are needed; if either is missing, no button
        // is returned.
        if (undoTurn is null || !turnChanged) return null;
        return CreateActionButton("UndoTurn", "Undo", false, () => undoTurn());
    }

    private void CloseCommandMenu()
    {
        completionBorder.IsVisible = false;
        completionOpen = false;
    }

    /// <summary>
    /// Alias; hiding the command bar only closes the completion menu.
    /// </summary>
    private void HideCommandBar() => CloseCommandMenu();

    /// <summary>
    /// Terminal output can arrive off the UI thread, so it is posted there. InvalidateVisual makes
    /// the view repaint the updated screen.
    /// </summary>
    private void OnTerminalOutput(string text) =>
        Dispatcher.UIThread.Post(() =>
        {
            terminalView.Screen.Feed(text);
            terminalView.InvalidateVisual();
        });

    private void TerminalExited(ConPtyProcess process, Task<int> exited)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Ignores a late exit from an earlier process once a newer terminal has replaced it.
            if (terminalProcess != process) return;
            // Result is read only after a successful completion, so it never blocks or throws. A
            // faulted or cancelled wait shows "?", and exit code 0 shows "Terminal exited (0)".
            terminalStatus.Text = "Terminal exited (" + (exited.IsCompletedSuccessfully ? exited.Result.ToString() : "?") + ")";
            StopTerminal();
        });
    }

    private void AppendSetupOutput(string? line)
    {
        // Null and empty lines are dropped, so the log gains no blank rows.
        if (string.IsNullOrEmpty(line)) return;
        // A null log text counts as empty, and every line ends with a newline.
        Dispatcher.UIThread.Post(() => setupLog.Text = (setupLog.Text ?? string.Empty) + line + Environment.NewLine);
    }

    private void RefreshState()
    {
        RenderSetup();
        // Only the Ready stage leaves setup for a working surface; every other stage stays on the
        // rendered setup view.
        if (Setup.Stage == SetupStage.Ready) ShowPreferredSurface();
    }

    private void OnSetupChanged() => Dispatcher.UIThread.Post(RefreshState);

    private void ShowPreferredSurface()
    {
        // Short-circuiting means StartTerminal runs only when the terminal is both preferred and
        // allowed. If it returns false, the chat is shown instead.
        if (PreferTerminal && environment.AllowTerminal && StartTerminal()) return;
        ShowChat();
    }

    private void CheckSetup(bool again)
    {
        // A repeated check clears the previous log first; the refresh task is started but not
        // awaited here.
        if (again) setupLog.Text = string.Empty;
        _ = Setup.RefreshAsync();
    }

    private void CheckAgain() => CheckSetup(true);

    private void Connect() => _ = ConnectAsync();

    private void Retry() => _ = ConnectAsync();

    /// <summary>
    /// Starts an install through WinGet; the task is not awaited.
    /// </summary>
    private void Install() => _ = InstallWhenNeededAsync(InstallMethod.WinGet);

    /// <summary>
    /// Same as Install, but uses the PowerShell install method.
    /// </summary>
    private void InstallManually() => _ = InstallWhenNeededAsync(InstallMethod.PowerShell);

    /// <summary>
    /// Passing false selects the regular sign-in; SignInManually passes true.
    /// </summary>
    private void SignIn() => _ = LoginAsync(false);

    private void SignInManually() => _ = LoginAsync(true);

    /// <summary>
    /// Does nothing when no sign-in is running, because the source is null then.
    /// </summary>
    private void CancelSignIn() => loginCancellation?.Cancel();

    /// <summary>
    /// Unlike Connect and Retry, which discard the task, this returns it so the caller can await
    /// the reconnect.
    /// </summary>
    private Task RetryAsync() => ConnectAsync();

    /// <summary>Shows one of the surfaces the constructor and the cards name.</summary>
    private void ShowView(Control view)
    {
        // Chat, terminal and setup views are switched through ShowSurface.
        if (view == chatView || view == terminalHost || view == setupView)
        {
            ShowSurface(view);
            return;
        }
        // For any other control, the agent, script and setup views each stay visible only if they
        // are the target, and the target is then shown.
        if (_agentView is not null) _agentView.IsVisible = view == _agentView;
        if (_scriptView is not null) _scriptView.IsVisible = view == _scriptView;
        if (setupView is not null) setupView.IsVisible = view == setupView;
        view.IsVisible = true;
    }

    private void OnMessagesScrollChanged(object? sender, ScrollChangedEventArgs e) => OnScrollChanged(sender, e);

    private void JumpToLatest() => JumpToNewest();

    // The workspace takes no permission mode, so the pick has nothing to pass on yet.
    private void OnPermissionModeChanged()
    {
    }

    private void OnSessionButtonClick() => _ = StartNewConversationAsync();

    private Button CreateHeaderButton(string name, string kind, string tooltip) => IconButton(name, kind, tooltip);

    /// <summary>
    /// Adds the shared menu items to a new flyout in the order they appear in flyoutItems.
    /// </summary>
    private MenuFlyout BuildMenuFlyout()
    {
        var flyout = new MenuFlyout();
        foreach (var item in flyoutItems) flyout.Items.Add(item);
        return flyout;
    }

    /// <summary>
    /// Runs the "macro" command, but only when a command runner is set.
    /// </summary>
    private void CreateMacro() => runCommand?.Invoke("macro");

    private void RestartSession()
    {
        // The field is cleared before disposal starts, so nothing picks up the session being torn
        // down. Disposal is not awaited, and the preferred surface is then chosen again.
        var old = session;
        session = null;
        if (old is not null) _ = old.DisposeAsync().AsTask();
        ShowPreferredSurface();
    }

    /// <summary>
    /// The agent view: the chat surface (request card and composer at the bottom; the constructor
    /// adds the transcript scroller once it exists) and the terminal surface, one shown at a time.
    /// </summary>
    private Control BuildAgentView()
    {
        // Docks are set before the children are added. DockPanel places children in order, so the
        // send button sits at the far right, the mic button to its left, and the last child, the
        // prompt box, fills what remains.
        DockPanel.SetDock(sendButton, Dock.Right);
        sendButton.Click += OnSendClicked;
        DockPanel.SetDock(micButton, Dock.Right);
        var input = new DockPanel { Children = { sendButton, micButton, promptBox } };
        // Stacks the composer top to bottom: activity line, completions, overlay cards,
        // attachments, voice bar, then the input row.
        var composer = new StackPanel
        {
            Margin = new Thickness(6, 2, 6, 4),
            Spacing = 4,
            Children = { doingLine, completionBorder, OverlayRegion, attachmentStrip, voiceBar, input },
        };
        // chatView must be a DockPanel, or the cast below throws. The composer is added first so
        // it takes the bottom edge, and the question border docks just above it.
        questionBorder.Child = BuildRequestArea();
        var chat = (DockPanel)chatView;
        DockPanel.SetDock(composer, Dock.Bottom);
        DockPanel.SetDock(questionBorder, Dock.Bottom);
        chat.Children.Add(composer);
        chat.Children.Add(questionBorder);
        // The composer's keys, completions, plan toggle, drop target and voice are wired as the
        // chat layout of the other parts wires them.
        WireComposer();
        WireEditLastShortcut();
        EnableDrop(chatView);
        BuildVoice();
        ((Panel)terminalHost).Children.Add(CreateTerminalView());
        // The Panel stacks chat and terminal in one cell, so the terminal starts hidden to leave
        // the chat showing.
        terminalHost.IsVisible = false;
        return new Panel { Children = { chatView, terminalHost } };
    }

    private Control BuildScriptView()
    {
        // The script controls must already be built before this runs, since they are added as they
        // are; the view starts hidden.
        var view = new StackPanel { Spacing = 6, IsVisible = false };
        view.Children.Add(_scriptModelBox);
        view.Children.Add(_scriptEditor);
        view.Children.Add(_scriptAttachmentPanel);
        view.Children.Add(_scriptSources);
        view.Children.Add(_scriptStatus);
        view.Children.Add(_scriptLog);
        return view;
    }

    /// <summary>
    /// Creates a multi-line editor that wraps text and is at least 80 units tall.
    /// </summary>
    private Control CreateScriptEditor() => new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 80 };

    private void HideEmptyState() => emptyText.IsVisible = false;

    /// <summary>
    /// The empty-state text shows only while the transcript has no rows.
    /// </summary>
    private void SyncEmpty() => emptyText.IsVisible = messagesPanel.Children.Count == 0;

    private void StopActiveRun() => _ = StopResponseAsync();

    /// <summary>
    /// A null engine gets the default label and the two known ids get display names; any other id
    /// is returned unchanged.
    /// </summary>
    private static string EngineDisplayName(string? engine) => engine switch
    {
        null => "默认",
        "codex" => "Codex",
        "gallebex" => "Gallebex",
        _ => engine,
    };

    /// <summary>
    /// With persistConversation false, only the panel's pick changes. With true, the pick is also
    /// stored on the conversation and saved; with no conversation, only the field is set.
    /// </summary>
    private void SetConversationModel(string? model, bool persistConversation)
    {
        conversationModel = model;
        if (persistConversation && conversation is not null)
        {
            conversation.Model = model;
            SaveConversation();
        }
    }

    private void SetBusy(bool value)
    {
        busy = value;
        SetWorking(value);
    }

    private void ApplyEngine(string? engine)
    {
        // An explicit engine wins over the effective model; without a session this does nothing.
        if (session is not null) session.Model = engine ?? EffectiveModel;
    }

    private void RefreshEngineHint() => ToolTip.SetTip(modelSelector, EffectiveModel);

    // The effort pick belongs to the script view; the chat session takes none.
    private void UpdateEffort()
    {
    }

    private void ResetComposer()
    {
        promptBox.Text = string.Empty;
        ResetAttachments();
        CloseCommandMenu();
    }

    private void ClearAttachments() => ResetAttachments();

    private void ClearRequestOverlays()
    {
        // Removes every overlay card and hides the now-empty region.
        OverlayRegion.Children.Clear();
        OverlayRegion.IsVisible = false;
    }

    private void HideEditsCard() => previewCleared?.Invoke();

    private void AssistantEdits(bool expected) => _expectEditAutosave = expected;

    /// <summary>
    /// A count of 1 gives the singular sentence; any other count, such as 3, gives "Veja os 3
    /// anexos.".
    /// </summary>
    private static string AttachmentOnlyPrompt(int count) =>
        count == 1 ? "Veja o anexo." : "Veja os " + count + " anexos.";

    private void AutoNameChatFromPrompt(string text)
    {
        // Only an untitled conversation is named, so the first prompt sets the title and later
        // prompts never rename it.
        if (conversation is not null && string.IsNullOrEmpty(conversation.Title))
        {
            conversation.Title = JalteTia.App.ViewModels.ChatConversation.TitleFrom(text);
            SaveConversation();
        }
    }

    private void Send(string text, IReadOnlyList<AssistantAttachment> attachments)
    {
        // The request waits in the queue until CloseTurnSession sends it after a successful turn.
        // The draft and pending attachments are then cleared so they are not sent twice.
        queuedRequests.Add(new QueuedRequest(text, attachments));
        promptBox.Text = string.Empty;
        TakePendingAttachments();
    }

    private Task<(string, List<AssistantAttachment>)> ExpandFolderPromptAsync(string text) =>
        BuildContextBlockAsync(text);

    private void EditLastRequest()
    {
        // Does nothing before the first prompt; otherwise the caret goes to the end of the
        // restored text.
        if (turnPrompt is null) return;
        promptBox.Text = turnPrompt;
        promptBox.CaretIndex = turnPrompt.Length;
        promptBox.Focus();
    }

    private void RefreshDraft() => placeholderShown = string.IsNullOrEmpty(promptBox.Text);

    /// <summary>
    /// A count of zero clears the label instead of showing zero tokens.
    /// </summary>
    private void RefreshContext() => usageText.Text = contextTokens > 0 ? FormatTokens(contextTokens) : string.Empty;

    private void UseContext(long tokens)
    {
        // Clamps to int range; for example, 5,000,000,000 tokens becomes 2,147,483,647.
        contextTokens = (int)Math.Min(int.MaxValue, tokens);
        RefreshContext();
    }

    private void ActivateChatTab() => ShowTab(AssistantTab.Chat);

    private void ScrollIntoView(Control target) => target.BringIntoView();

    private void NewConversation() => _ = StartNewConversationAsync();

    private void OnSettingsActionClick(object? sender, RoutedEventArgs e) => openSettings?.Invoke();

    private void OnMicClick(object? sender, RoutedEventArgs e) => _ = ToggleDictationAsync();

    private void OnCancelDownload(object? sender, RoutedEventArgs e) => CancelDictation();

    private void OnAnswerKeyDown(object? sender, KeyEventArgs e)
    {
        // Only a plain Enter submits the answer; Enter with modifiers is left to the box. Escape
        // cancels whatever modifiers are held.
        if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None)
        {
            e.Handled = true;
            CompleteQuestionAccepted();
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            CancelQuestion();
        }
    }

    /// <summary>
    /// A null draft is sent as an empty answer.
    /// </summary>
    private void CompleteQuestionAccepted() => AnswerQuestion(promptBox.Text ?? string.Empty);

    /// <summary>Puts a pick or question card in the overlay region above the composer.</summary>
    private void ShowOverlayCard(Control card)
    {
        // Cards are appended, so several cards stack in the order they were added.
        OverlayRegion.Children.Add(card);
        ShowView(OverlayRegion);
    }

    /// <summary>
    /// The "always approve" button shows only while an approval is pending.
    /// </summary>
    private void RefreshApprovalActions() => approveAlwaysButton.IsVisible = pendingApproval is not null;

    /// <summary>
    /// A button counts as confirming when it has the "primary" class or the class name that
    /// UiTaskScheduler.qd() returns.
    /// </summary>
    private bool IsConfirmButton(Button button) => button.Classes.Contains("primary") || button.Classes.Contains(UiTaskScheduler.qd());

    private void RemovePlanCard()
    {
        // Returns early when no plan card is shown; clearing the field makes repeated calls
        // harmless.
        if (pendingPlanCard is null) return;
        messagesPanel.Children.Remove(pendingPlanCard);
        pendingPlanCard = null;
    }

    /// <summary>"Change" on the plan card: the correction box opens in place of the buttons.</summary>
    private static void ShowPlanRefineBox(TextBox refineBox, Control buttons)
    {
        // Hides the buttons before showing and focusing the box, so the two are never visible
        // together.
        buttons.IsVisible = false;
        refineBox.IsVisible = true;
        refineBox.Focus();
    }

    /// <summary>
    /// Records the plan under the "plan" kind.
    /// </summary>
    private void FinishPlan(string record) => RecordItem("plan", record);

    private Task SendPromptAsync(string text, IReadOnlyList<AssistantAttachment>? attachments, bool plan)
    {
        // PlanMode is set before the send starts so that SendCoreAsync sees the chosen mode.
        PlanMode = plan;
        return SendCoreAsync(text, attachments);
    }

    /// <summary>The user confirmed the restore card: the drawing goes back to the checkpoint.</summary>
    private void RestoreConfirmed(object point)
    {
        HideRestoreConfirm();
        // Passes true to the restore delegate. A note is added only for a non-empty result; a
        // missing delegate or a null or empty result adds nothing.
        if (restoreSnapshot?.Invoke(point, true) is { Length: > 0 } result)
            AppendNote(result);
    }

    private void LogTurn(string label, string text)
    {
        // Notes are kept only while a turn is being recorded.
        if (!turnRecording) return;
        turnNotes.Add(label + ": " + text);
    }

    private void RecordTurn(bool success) => FinishTurn(success);

    private void CloseTurnSession(bool success)
    {
        // Stops recording first. The next queued request is sent only after a success; after a
        // failure the queue is kept as it is.
        turnRecording = false;
        if (queuedRequests.Count > 0 && success)
        {
            // Takes the oldest request at index 0, so requests go out in the order they were
            // queued.
            var next = queuedRequests[0];
            queuedRequests.RemoveAt(0);
            _ = SendCoreAsync(next.Text, next.Attachments);
        }
    }

    private void AddActivityFragment(string name, string input) => RecordToolCall(name, input);

    /// <summary>
    /// The status text is just the tool's name.
    /// </summary>
    private string ActivityStatus(ToolUse use) => use.Name;

    // The panel knows of no read-only drawing state to hold a tool use against, so nothing is flagged.
    private void FlagReadOnlyError(ToolUse use)
    {
    }

    private void SetLongMessage(Control content, bool expanded)
    {
        // Only a SelectableTextBlock body is limited: collapsed, it is capped at CollapsedHeight;
        // expanded, it has no limit. Other content stays as it is.
        if (content is SelectableTextBlock body)
            body.MaxHeight = expanded ? double.PositiveInfinity : CollapsedHeight;
    }

    private Control QuestionActionStrip()
    {
        var strip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        // Send is the confirming action and Cancel is not; they reuse the same accept and cancel
        // paths as the Enter and Escape keys.
        strip.Children.Add(CreateActionButton("QuestionSend", "Send", true, CompleteQuestionAccepted));
        strip.Children.Add(CreateActionButton("QuestionCancel", "Cancel", false, CancelQuestion));
        return strip;
    }

    /// <summary>
    /// With no clipboard reader set, returns an empty list instead of null.
    /// </summary>
    private Task<IReadOnlyList<string>> ReadClipboardFilesAsync() =>
        clipboardFiles is { } read ? read() : Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());

    /// <summary>
    /// With no image reader set, returns an empty byte array.
    /// </summary>
    private Task<byte[]> ReadClipboardImageAsync() =>
        clipboardImage is { } read ? read() : Task.FromResult(Array.Empty<byte>());
}

public sealed partial class AssistantPanel
{
    /// <summary>A snapshot card placed in the welcome area; while one shows, the draft is not focused.</summary>
    private sealed class InlineSnapshotCard : Border
    {
    }

    private static class ModuleQuestions
    {
        /// <summary>
        /// Joins with a comma and a space, so [".a", ".b"] becomes ".a, .b".
        /// </summary>
        public static string DescribeExtensions(IReadOnlyList<string> extensions) => string.Join(", ", extensions);
    }
}

/// <summary>
/// The comparison is ordinal, and a null text or a non-string Tag counts as empty. So a cell with
/// no Tag and empty text is not dirty, and a change of letter case makes it dirty.
/// </summary>
internal static class ReviewCellExtensions
{
    /// <summary>True once the cell's text differs from the value it was filled with (kept in its Tag).</summary>
    public static bool IsDirty(this TextBox cell) => !string.Equals(cell.Text ?? string.Empty, cell.Tag as string ?? string.Empty, StringComparison.Ordinal);
}
