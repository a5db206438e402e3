/*
 * Constructs the assistant panel in one pass: it creates every control, list and lock first, then
 * builds the workspace and setup objects from the supplied environment and bridge port. After that
 * it builds the agent, script and setup views, along with a header and a footer. The three views
 * are stacked in one panel, and the agent view is shown. The order of steps matters because the
 * Build* calls read fields assigned earlier, and the message scroller can only be added to the
 * chat view after BuildAgentView has produced it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.Assistant.GallebexCode;
using JalteTia.App.Services;
using JalteTia.App.Services.Voice;

namespace JalteTia.App.Controls;

/// <summary>
/// The assistant surface: a chat log with an embedded terminal, talking to the bridge
/// the workspace is set up for.
/// </summary>
public sealed partial class AssistantPanel : UserControl, IAsyncDisposable
{
    /// <summary>
    /// Internal, so the panel can only be created inside this assembly. The bridgePort is passed
    /// straight into the AssistantWorkspace built below.
    /// </summary>
    internal AssistantPanel(AssistantEnvironment environment, int bridgePort)
    {
        // A semaphore with one slot lets only one caller hold it at a time, and it can be awaited,
        // unlike a lock statement.
        sendLock = new SemaphoreSlim(1, 1);
        _pickedPaths = Array.Empty<string>();
        _scriptAttachments = new List<AssistantAttachment>();
        _scriptAttachmentPanel = new WrapPanel
        {
            Name = "",
            IsVisible = false
        };
        // This runs during construction, so CreateScriptEditor can only depend on the fields
        // assigned above it.
        _scriptEditor = CreateScriptEditor();
        _scriptModel = "";
        _scriptEffort = "";
        turnStopwatch = new Stopwatch();
        turnToolNames = new List<string>();
        _turnFiles = new List<string>();
        replyBuffer = new StringBuilder();
        _scriptSources = new StackPanel
        {
            Name = "",
            Spacing = 2
        };
        _scriptStatus = new TextBlock
        {
            Name = "",
            Classes = { "small" },
            TextWrapping = TextWrapping.Wrap
        };
        _scriptModelBox = new ComboBox
        {
            Name = "",
            ItemsSource = new[] { "", "", "" },
            SelectedIndex = 0,
            Classes = { "small" },
            MinWidth = 86
        };

        _gpuToggle = new ToggleButton
        {
            Name = "",
            Classes = { "link", "small" },
            IsVisible = false,
            HorizontalAlignment = HorizontalAlignment.Left,
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    new Icon
                    {
                        Kind = IconKind.GraphicsCard,
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    new TextBlock
                    {
                        Text = "Use GPU rendering",
                        VerticalAlignment = VerticalAlignment.Center
                    }
                }
            }
        };

        _contextCaption = new TextBlock
        {
            Name = "",
            Classes = { "dim", "tiny" },
            IsVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };

        _contextPreview = new Border
        {
            Name = "",
            Classes = { "aside" },
            IsVisible = false
        };

        _tabStrip = new StackPanel
        {
            Name = "",
            Spacing = 2,
            IsVisible = false
        };

        _tipsPanel = new StackPanel
        {
            Name = "",
            Spacing = 0
        };

        _emptyState = new Border
        {
            Name = "",
            Classes = { "aside" },
            IsVisible = false,
            Padding = new Thickness(2)
        };

        _finishBar = new DockPanel
        {
            Name = "",
            IsVisible = false
        };

        _includeDrawingBox = new CheckBox
        {
            Name = "",
            Classes = { "tiny" },
            Content = "Include current drawing JSON"
        };

        // The queued requests and pending attachments start empty rather than null, so later code
        // can add to them or count them without a null check.
        queuedRequests = new List<QueuedRequest>();
        pendingAttachments = new List<AssistantAttachment>();
        completionItems = Array.Empty<CompletionItem>();
        // This is a second one-slot semaphore, separate from sendLock, so holding one never blocks
        // callers of the other.
        _setupLock = new SemaphoreSlim(1, 1);
        _permissionBox = new ComboBox
        {
            Name = "",
            ItemsSource = new[] { "", "", "" },
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        _transcriptPanel = new StackPanel
        {
            Name = "",
            Spacing = 6
        };

        _formatInfo = new TextBlock
        {
            Name = "",
            TextWrapping = TextWrapping.Wrap
        };

        _usagePanel = new StackPanel
        {
            Name = "",
            Spacing = 6
        };

        _scriptLog = new TextBox
        {
            Name = "",
            IsReadOnly = true,
            Classes = { "small" },
            TextWrapping = TextWrapping.Wrap,
            Height = 120,
            IsVisible = false
        };

        _progress = new ProgressBar
        {
            Name = "",
            IsVisible = false,
            IsIndeterminate = false,
            MinHeight = 4
        };

        _thoughtText = new SelectableTextBlock
        {
            Name = "",
            Classes = { "small", "tiny" },
            TextWrapping = TextWrapping.Wrap
        };

        _thoughtExpander = new Expander
        {
            Name = "",
            IsVisible = false,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Header = "Last thought"
        };

        _commandLine = new TextBlock
        {
            Name = "",
            Classes = { "dim", "tiny", },
            IsVisible = false,
            TextTrimming = TextTrimming.CharacterEllipsis
        };

        messagesPanel = new StackPanel
        {
            Name = "",
            Spacing = 2,
            Margin = new Thickness(6)
        };

        jumpToNewest = new Button
        {
            Name = "",
            Classes = { "", "small" },
            IsVisible = false
        };
        // The panel starts with followOutput set to true, while the jump-to-newest button above
        // starts hidden.
        followOutput = true;

        questionBorder = new Border
        {
            Name = "",
            Classes = { "aside", },
            IsVisible = false,
        };

        questionTitle = new TextBlock
        {
            Name = "",
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };

        _questionHint = new TextBlock
        {
            Name = "",
            Classes = { "dim", "tiny" },
            IsVisible = false
        };

        _keyHint = new TextBlock
        {
            Name = "",
            Classes = { "small" },
            IsVisible = false,
            TextWrapping = TextWrapping.Wrap
        };

        _summaryText = new TextBlock
        {
            Name = "",
            Classes = { "small" },
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(6, 4)
        };

        _issuesPanel = new StackPanel
        {
            Name = "",
            Spacing = 1,
            IsVisible = false
        };

        _diffScroller = new ScrollViewer
        {
            Name = "",
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };

        _usageCaption = new TextBlock
        {
            Name = "",
            Classes = { "small", "tiny" },
            IsVisible = false,
            TextWrapping = TextWrapping.Wrap
        };

        _showFullButton = new Button
        {
            Name = "",
            Classes = { "link", "small" },
            Content = "Show full contents",
            IsVisible = false,
            HorizontalAlignment = HorizontalAlignment.Left
        };

        _repairModes = new WrapPanel
        {
            Name = "",
            IsVisible = false
        };

        _repairTitle = new TextBlock
        {
            Name = "",
            Classes = { "dim", },
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            IsVisible = false
        };

        _repairInput = new TextBox
        {
            Name = "",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MaxHeight = 120,
            MinHeight = 52,
            Watermark = "Type how this part should be repaired..."
        };

        _startRepairButton = new Button
        {
            Name = "",
            Content = "Start repair",
            Classes = { "primary", "small" }
        };

        _saveForLaterButton = new Button
        {
            Name = "",
            Content = "Save for later",
            Classes = { "small" },
            IsVisible = false
        };

        // The terminal view is created with default settings only; nothing is configured on it
        // here.
        _historyItems = new List<MenuItem>();
        terminalView = new AssistantTerminalView
        {
        };

        statusText = new TextBlock
        {
            Name = "",
            Classes = { "dim", "tiny" },
            TextWrapping = TextWrapping.Wrap
        };

        // This value is applied to the messages panel further down through the inherited font-size
        // property.
        chatFontSize = 12.5;
        answers = new List<Answer>();
        // Reference equality keys these maps by control identity, so each Border or Expander
        // instance maps to its own entry even if two instances compared equal under Equals.
        answerByBorder = new Dictionary<Border, Answer>(ReferenceEqualityComparer.Instance);
        actionsByExpander = new Dictionary<Expander, ActionsBlock>(ReferenceEqualityComparer.Instance);
        tabs = new List<TabEntry>();

        // The negative left margin shifts the dot 4 px left, over the edge of whatever sits before
        // it.
        activityDot = new Ellipse
        {
            Name = "",
            Classes = { "dot" },
            IsVisible = false,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(-4, 6, 0, 0)
        };

        sessionTitle = new TextBlock
        {
            Name = "",
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };

        _errorButton = new Button
        {
            Name = "",
            Classes = { "stroke", "tiny" },
            Content = new Icon { Kind = IconKind.AlertCircle }
        };

        // The meter's range is 0 to 1, so its value is a fraction: for example, 0.25 fills a
        // quarter of the 80 px bar, about 20 px.
        _contextMeter = new ProgressBar
        {
            Name = "",
            Minimum = 0,
            Maximum = 1,
            MinHeight = 4,
            Height = 4,
            Width = 80,
            VerticalAlignment = VerticalAlignment.Center
        };

        _contextLabel = new TextBlock
        {
            Name = "",
            Classes = { "tiny" },
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };

        _bottomBar = new DockPanel
        {
            Name = "",
            IsVisible = false,
        };

        // The Ctrl+Space shortcut is used only when the first Parse returns null. The
        // null-forgiving operator asserts that this second parse gives a value.
        voiceShortcut = VoiceShortcut.Parse("") ?? VoiceShortcut.Parse("Ctrl+Space")!;
        _lastPrompt = string.Empty;
        _lastReply = string.Empty;

        Name = "";
        this.environment = environment;
        // The workspace gets the environment's work folder and bridge path together with the port
        // passed in. The setup object built next receives this same workspace instance.
        workspace = new AssistantWorkspace(environment.WorkFolder, environment.BridgePath, bridgePort);
        // The field is assigned here, while the lines below go through the Setup member.
        setup = new AssistantSetup(environment.Runner, environment.Locator, environment.VerifySignature, workspace);
        var connectionTest = environment.ConnectionTest;
        // The connection test is only installed when the environment provides one; otherwise Setup
        // keeps whatever ConnectionTest it already has.
        if (connectionTest != null)
        {
            // The lambda captures the local copy, which was checked for null above.
            Setup.ConnectionTest = ct => connectionTest(ct);
        }
        // Every Changed event from setup is forwarded to OnSetupChanged.
        Setup.Changed += (_, _) => OnSetupChanged();

        _thoughtExpander.Content = _thoughtText;
        _permissionBox.SelectionChanged += (_, _) => OnPermissionModeChanged();
        ToolTip.SetTip(_permissionBox, "");

        // BuildAgentView runs before the scroller below is created, so it must not touch
        // messagesScroll.
        _agentView = BuildAgentView();
        messagesScroll = new ScrollViewer
        {
            Name = "",
            Content = messagesPanel,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        // The handler is attached after the scroller exists. BuildAgentView must not rely on it,
        // as the comment above notes.
        messagesScroll.ScrollChanged += OnMessagesScrollChanged;
        // The agent view left the chat's remaining space for the scroller; it fills it here.
        ((DockPanel)chatView).Children.Add(messagesScroll);

        jumpToNewest.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Children =
            {
                new Icon { Kind = IconKind.ArrowDown },
                new TextBlock
                {
                    Text = "",
                    VerticalAlignment = VerticalAlignment.Center
                }
            }
        };
        jumpToNewest.Click += (_, _) => JumpToLatest();
        // Font size is an inherited property, so messages added to this panel later render at 12.5
        // unless they set their own size.
        TextElement.SetFontSize(messagesPanel, chatFontSize);

        // These views are built after the agent view and the scroller, so they can read both.
        _scriptView = BuildScriptView();
        setupView = BuildSetupView();

        // The session and menu buttons are created here, but _folderButton and _modeButton are not
        // assigned in this constructor, so they must already be set before the header uses them.
        var sessionButton = CreateHeaderButton("", "", "");
        sessionButton.Click += (_, _) => OnSessionButtonClick();
        _createMacroItem = CreateMenuItem("", "", () => CreateMacro());
        _restartItem = CreateMenuItem("", "", () => RestartSession());
        var menuButton = CreateHeaderButton("", "", "");
        // The menu flyout is built after _createMacroItem and _restartItem exist, so it can
        // include them.
        menuButton.Flyout = BuildMenuFlyout();

        var headerBar = new DockPanel();
        var headerButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { _folderButton, _modeButton, menuButton, sessionButton }
        };
        // The buttons are docked right and added before the title, so the title stack takes the
        // space that remains.
        DockPanel.SetDock(headerButtons, Dock.Right);
        headerBar.Children.Add(headerButtons);
        _headerIcon = new Icon { Kind = IconKind.Robot };
        headerBar.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children =
            {
                _headerIcon,
                new TextBlock
                {
                    Classes = { "heading" },
                    Text = "Assistant"
                }
            }
        });
        var header = new Border
        {
            Classes = { "" },
            Child = headerBar
        };

        // The status line starts hidden inside the footer.
        statusText.IsVisible = false;
        var footer = new StackPanel
        {
            Margin = new Thickness(8, 2, 8, 4),
            Spacing = 2,
            Children =
            {
                statusText,
                new TextBlock
                {
                    Name = "",
                    Text = "Pick a working folder (top right) so the assistant can read and change your project's scripts and materials — or start chatting in Build Script mode now, which doesn't need one.",
                    Classes = { "dim", "tiny" },
                    TextWrapping = TextWrapping.Wrap
                }
            }
        };

        // The header and footer are docked and added first. As the last child, the view panel
        // fills the space left between them.
        var root = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(header);
        root.Children.Add(footer);
        // A plain Panel lays its children on top of each other. ShowView below decides which of
        // the three views is displayed, and clipping keeps oversized content inside the panel.
        root.Children.Add(new Panel
        {
            ClipToBounds = true,
            Children = { _agentView, _scriptView, setupView }
        });

        Content = root;
        ClipToBounds = true;
        // The agent view is shown first. RefreshState then runs once, after every field and view
        // exists.
        ShowView(_agentView);
        RefreshState();
    }
}
