/*
 * Part of an Avalonia user control for a chat assistant. This portion holds the panel's state and
 * the code that answers questions and picks raised from the assistant side, and that stages file
 * and image attachments. A question arrives through AskUserAsync, which moves to the UI thread and
 * parks a TaskCompletionSource in pendingQuestion. AnswerQuestion, ChooseOption, CancelQuestion or
 * the caller's token later complete it, and the field is cleared once the await ends. Picks run a
 * caller-supplied delegate under a linked token kept in pickCancellation, so CancelPick can stop
 * them. Attachments go through a lazily created AssistantAttachments store keyed by
 * ConversationId, collect in pendingAttachments, and each change rebuilds the attachment strip.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using JalteTia.App.Services;
using JalteTia.Assistant;
using JalteTia.Assistant.Mcp;
using JalteTia.Core;
using JalteTia.Core.Model.Editing;
using JalteTia.Assistant.GallebexCode;
using JalteTia.Assistant.Terminal;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace JalteTia.App.Controls;

public sealed partial class AssistantPanel : UserControl, IAsyncDisposable
{
    public const double PendingImageSize = 56;
    public const double SentImageWidth = 200;
    public const double SentImageHeight = 140;

    private readonly AssistantEnvironment environment;
    private readonly AssistantWorkspace workspace;
    /// <summary>
    /// A binary semaphore: the initial and maximum counts of 1 admit at most one holder at a time.
    /// </summary>
    private readonly SemaphoreSlim sessionLock = new(1, 1);
    private readonly SemaphoreSlim sendLock;

    private readonly ComboBox modeSelector = new();

    private readonly StackPanel setupPanel = new();

    private readonly TextBlock setupTitle = new();

    private readonly StackPanel setupSteps = new();

    private readonly TextBox setupInput = new();

    private readonly ProgressBar setupProgress = new();

    private readonly SelectableTextBlock setupLog = new();

    private readonly Expander setupDetails = new();

    private readonly TextBlock pickText = new();

    public const string Disclaimer = "A IA pode errar. Confira o resultado no desenho.";

    private readonly Control disclaimerView = new TextBlock { Text = Disclaimer, TextWrapping = TextWrapping.Wrap };

    private readonly StackPanel messagesPanel;
    private readonly ScrollViewer messagesScroll;
    private bool followOutput;
    private readonly Border questionBorder;
    private readonly TextBlock questionText = new();
    private readonly TextBlock questionDetail = new();

    private readonly TextBlock questionTitle;
    private readonly StackPanel optionsPanel = new();
    private readonly TextBlock optionsHint = new();

    private JalteTia.App.ViewModels.AssistantHistory history;
    private JalteTia.App.ViewModels.ChatConversation conversation;

    private Control lastMessageControl;

    private string turnPrompt;
    private string turnReply;
    private string turnError;
    private string turnSessionId;

    private bool turnRunning;

    private readonly Stopwatch turnStopwatch = new Stopwatch();

    private readonly List<string> turnToolNames;

    private int turnToolCount;
    private int turnEditCount;
    private readonly List<string> turnNotes = new List<string>();

    private readonly StringBuilder replyBuffer;

    private TurnUsage turnUsage;
    private bool turnCancelled;

    private string turnStatus;

    private DispatcherTimer elapsedTimer;

    private Control thinkingIndicator;

    private readonly StackPanel statusPanel = new();

    private readonly TextBlock statusText;

    /// <summary>
    /// Options of the pending question. AnswerQuestion matches typed text against them
    /// case-insensitively, and ChooseOption indexes into them.
    /// </summary>
    private IReadOnlyList<string> pendingOptions;

    /// <summary>
    /// Non-null only while ShowQuestionAsync is awaiting an answer. IsQuestionPending reports
    /// exactly this.
    /// </summary>
    private TaskCompletionSource<JalteTia.Assistant.Mcp.UserAnswer> pendingQuestion;

    /// <summary>
    /// The linked source of the running pick. It is set on the UI thread before the pick delegate
    /// starts and cleared after it ends, so IsPickPending and CancelPick see only the current pick.
    /// </summary>
    private CancellationTokenSource pickCancellation;

    /// <summary>
    /// Attachments staged for the next message. TakePendingAttachments hands them off, and
    /// RemoveAttachment also deletes them from the store.
    /// </summary>
    private readonly List<AssistantAttachment> pendingAttachments = new();

    private readonly WrapPanel attachmentStrip = new();

    private AssistantAttachments attachments;

    private string conversationId;

    private Func<Task<IReadOnlyList<string>>> pickFiles;

    private Func<Task<byte[]>> clipboardImage;

    private Func<Task<IReadOnlyList<string>>> clipboardFiles;

    private IReadOnlyList<CompletionItem> completionItems;

    private CompletionQuery completionQuery;

    private int completionIndex;

    private bool completionOpen;

    private bool suppressCompletion;

    private Func<ChatMention, Task<MentionContext>> resolveMention;

    private Func<MentionKind, IReadOnlyList<string>> mentionCandidates;

    private bool historyBrowsing;

    private string historyDraft;

    private int historyIndex;

    private bool placeholderShown;

    private const string InputHint =
        "Escreva ou fale o que você quer fazer no desenho. Enter envia.";

    private bool creditShown;

    public const string Credit =
        "Funciona com o Gallebex Code, da Anthropic.";

    private const int MaxInputHeight = 400;

    private Func<string> drawingSummary;

    private Action<AssistantTurnReport> turnReported;

    public const int LongContextTokens = 100000;

    /// <summary>
    /// The text ends with a blank line, so anything appended after it starts as its own paragraph.
    /// </summary>
    public const string PlanPrefix =
        "[Modo planejar] Antes de qualquer alteração no desenho, chame "
        + "propose_plan com as etapas, as quantidades estimadas e os "
        + "parâmetros, e espere a aprovação.\n\n";

    private readonly ComboBox modelSelector = new();

    private readonly TextBlock modelHint = new();

    private readonly Border inputBorder = new();

    private readonly StackPanel queuePanel = new();

    private readonly StackPanel suggestionPanel = new();

    private readonly Border suggestionBorder = new();

    private readonly DockPanel inputDock = new();

    private readonly List<QueuedRequest> queuedRequests;

    private readonly List<AssistantAttachment> queuedAttachments = new();

    private readonly ScrollViewer terminalScroll = new();

    private readonly TextBlock terminalHeader = new();

    private readonly WrapPanel chipPanel = new();

    private readonly TextBlock emptyText = new();

    private Control setupView;

    private Control loginView;

    private readonly TextBox promptBox = new();

    private readonly Control chatView = new DockPanel();

    private Icon sendIcon;

    private readonly AssistantTerminalView terminalView;

    private readonly Control terminalHost = new Panel();

    private readonly TextBlock terminalStatus = new();

    private TaskCompletionSource<ApprovalDecision> pendingApproval;

    private Answer currentAnswer;

    private ActionsBlock currentActions;

    private HeadlessSession session;

    private ConPtyProcess terminalProcess;

    private CancellationTokenSource turnCancellation;

    private bool disposed;

    private bool starting;

    private readonly AssistantSetup setup;

    private EventHandler closeRequested;

    private Action<AssistantMode> modeChanged;

    private Func<string> workingDirectory;

    private string selectedModel;

    private bool terminalMode;

    public const double MinChatFontSize = 10;

    public const double MaxChatFontSize = 20;

    private double chatFontSize;

    private Action<double> chatFontSizeChanged;

    private Action openSettings;

    private Action openHelp;

    private Action collapseRequested;

    private bool collapsed;

    private bool maximized;

    public const double MinMessagesHeight = 48;

    private Control splitter;

    private Control messagesArea;

    private Action focusDrawing;

    private Action<string> runCommand;

    private Action undoTurn;

    private readonly List<Answer> answers;

    public const int LongMessageChars = 280;

    public const int LongMessageLines = 5;

    private readonly Dictionary<Border, Answer> answerByBorder;

    private readonly Dictionary<Expander, ActionsBlock> actionsByExpander;

    private Func<TrialChanges, IDisposable> previewChanges;

    private Action previewCleared;

    private bool planMode;

    private TaskCompletionSource<PlanDecision> pendingPlan;

    private PlanProposal currentPlan;

    private Func<object> captureSnapshot;

    private Func<object, RestoreCheck> checkRestore;

    private Func<object, bool, string> restoreSnapshot;

    private int checkpointCount;

    private Border tableReviewBorder;

    private TaskCompletionSource<TableReviewResult> pendingTableReview;

    private Func<TableReviewResult> readTableReview;

    private TextBox[,] tableCells;

    private readonly List<TabEntry> tabs;

    private readonly Avalonia.Controls.Shapes.Ellipse activityDot;

    private Control tabStrip;

    private Control newTabButton;

    private AssistantTab activeTab;

    private Action tabsChanged;

    private readonly TextBlock usageText = new();

    private Border usageBorder;

    private readonly ProgressBar usageBar = new();

    private readonly TextBlock contextText = new();

    private readonly DockPanel footerDock = new();

    private JalteTia.App.Services.Voice.Dictation dictation;

    private KeyGesture dictationGesture;

    private bool dictating;

    private bool dictationStarting;

    private bool dictationAvailable;

    private string? dictationModelPath;

    private string? dictationLanguage;

    private TopLevel? topLevel;

    private bool keyHooked;

    private bool pushToTalkHeld;

    public bool IsQuestionPending => pendingQuestion is not null;

    public bool IsPickPending => pickCancellation is not null;

    public void AnswerQuestion(string text)
    {
        // Works on a local copy of the source, so the completion below targets the same question
        // even if the field is cleared or replaced meanwhile. Blank text is ignored and leaves the
        // question open.
        TaskCompletionSource<JalteTia.Assistant.Mcp.UserAnswer> tcs = pendingQuestion;
        if (tcs is null || string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        text = text.Trim();
        // The trimmed text is matched against the options ignoring case. With options ["Sim",
        // "Não"] and input " sim ", idx is 0 and the answer carries the option's own spelling
        // "Sim" with index 0. Unmatched text goes back as free text with a null index.
        // TrySetResult ignores every call after the first completion.
        int idx = pendingOptions.ToList().FindIndex(o => string.Equals(o, text, StringComparison.OrdinalIgnoreCase));
        tcs.TrySetResult(idx >= 0
            ? new JalteTia.Assistant.Mcp.UserAnswer(true, pendingOptions[idx], idx)
            : new JalteTia.Assistant.Mcp.UserAnswer(true, text, null));
    }

    public bool ChooseOption(int index)
    {
        // Returns false when no question is open or the index is out of range. Otherwise it goes
        // through AnswerQuestion with the option text, which then reports the first option equal
        // to it ignoring case.
        if (pendingQuestion is null || index < 0 || index >= pendingOptions.Count)
        {
            return false;
        }

        AnswerQuestion(pendingOptions[index]);
        return true;
    }

    public void CancelQuestion()
    {
        // Resolves the question as declined, with false, empty text and no index. It does nothing
        // when no question is pending.
        pendingQuestion?.TrySetResult(new JalteTia.Assistant.Mcp.UserAnswer(false, string.Empty, null));
    }

    public void CancelPick()
    {
        // Signals the linked token passed to the pick delegate. It does nothing when no pick is
        // running.
        pickCancellation?.Cancel();
    }

    public async Task<UserAnswer> AskUserAsync(UserQuestion question, CancellationToken cancellationToken)
    {
        if (question is null)
        {
            throw new ArgumentNullException(nameof(question));
        }

        // ShowQuestionAsync touches UI fields, so it runs on the UI thread. InvokeAsync with a
        // task-returning function also awaits that inner task, so the caller receives the final
        // answer.
        return await Dispatcher.UIThread.InvokeAsync(() => ShowQuestionAsync(question, cancellationToken));
    }

    private async Task<UserAnswer> ShowQuestionAsync(UserQuestion question, CancellationToken cancellationToken)
    {
        await EnsureLoadedAsync();

        // RunContinuationsAsynchronously keeps the awaiting continuation from running inline
        // inside whichever call completes the source, such as AnswerQuestion on the UI thread.
        TaskCompletionSource<JalteTia.Assistant.Mcp.UserAnswer> tcs = new TaskCompletionSource<JalteTia.Assistant.Mcp.UserAnswer>(TaskCreationOptions.RunContinuationsAsynchronously);
        using CancellationTokenRegistration registration = cancellationToken.Register(delegate
        {
            // Cancellation resolves the question as declined instead of throwing. The using
            // declaration removes the registration when the method returns.
            tcs.TrySetResult(new JalteTia.Assistant.Mcp.UserAnswer(false, string.Empty, null));
        });

        // Publishing the source lets AnswerQuestion, ChooseOption and CancelQuestion reach it.
        pendingQuestion = tcs;
        try
        {
            return await tcs.Task;
        }
        finally
        {
            // Clears the field only if it still holds this source, so a newer question that
            // replaced it is not wiped out.
            if (ReferenceEquals(pendingQuestion, tcs))
            {
                pendingQuestion = null;
            }
        }
    }

    public async Task<UserPickResult> ShowPickAsync(
        UserPickRequest request,
        Func<CancellationToken, Task<UserPickResult>> pick,
        CancellationToken cancellationToken)
    {
        using CancellationTokenSource linked =
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        // The field is written on the UI thread, where CancelPick and IsPickPending read it.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            pickCancellation = linked;
        });

        try
        {
            // The delegate runs on the caller's context and stops when either the caller's token
            // or CancelPick cancels the linked source. Its result or exception passes through
            // unchanged.
            return await pick(linked.Token);
        }
        finally
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // The same identity check as for questions: a later pick that replaced this one
                // keeps its source.
                if (ReferenceEquals(pickCancellation, linked))
                {
                    pickCancellation = null;
                }
            });
        }
    }

    /// <summary>
    /// Builds a short text for a finished pick. Entity and window picks use a fixed singular text
    /// when exactly one entity was picked, and otherwise embed the entity count between text
    /// fragments. Any other kind reports the number of points.
    /// </summary>
    private static string DescribePick(JalteTia.Assistant.Mcp.UserPickKind kind, JalteTia.Assistant.Mcp.UserPickResult result)
    {
        return kind switch
        {
            JalteTia.Assistant.Mcp.UserPickKind.Point => cpk.iqh.aaU(),
            JalteTia.Assistant.Mcp.UserPickKind.Entity => result.Entities.Count == 1 ? cpk.iqh.aaV() : $"{result.Entities.Count}{cpk.iqh.aau()}",
            JalteTia.Assistant.Mcp.UserPickKind.Window => result.Entities.Count == 1 ? cpk.iqh.aaw() : $"{cpk.iqh.aav()}{result.Entities.Count}{cpk.iqh.aaW()}",
            _ => $"{cpk.iqh.aaX()}{result.Points.Count}{cpk.iqh.Uy()}",
        };
    }

    public string ConversationId
    {
        get
        {
            return conversationId;
        }
        private set
        {
            conversationId = value;
        }
    }

    public Func<Task<IReadOnlyList<string>>> PickFiles
    {
        get
        {
            return pickFiles;
        }
        set
        {
            pickFiles = value;
        }
    }

    public Func<Task<byte[]>> ClipboardImage
    {
        get
        {
            return clipboardImage;
        }
        set
        {
            clipboardImage = value;
        }
    }

    public Func<Task<IReadOnlyList<string>>> ClipboardFiles
    {
        get
        {
            return clipboardFiles;
        }
        set
        {
            clipboardFiles = value;
        }
    }

    /// <summary>
    /// Created on first access, rooted in the workspace's attachments folder.
    /// </summary>
    internal AssistantAttachments Attachments => attachments ??= new(workspace.AttachmentsFolder);

    internal string AttachmentsFolder => workspace.AttachmentsFolder;

    internal IReadOnlyList<AssistantAttachment> PendingAttachments => pendingAttachments;

    private static string NewConversationId()
    {
        // Combines the local time, formatted with the invariant culture, a separator, and the
        // first six characters of a fresh GUID. Two ids made within the same formatted time
        // therefore still differ with high probability.
        return DateTime.Now.ToString(cpk.iqh.lF(), CultureInfo.InvariantCulture)
            + cpk.iqh.Nl()
            + Guid.NewGuid().ToString(cpk.iqh.Fv()).Substring(0, 6);
    }

    private void EnableDrop(Control target)
    {
        DragDrop.SetAllowDrop(target, true);
        // A drag shows the copy effect only when it carries files. Both handlers listen to direct
        // and bubbled events, so a drop on a child of the target also counts.
        target.AddHandler(
            DragDrop.DragOverEvent,
            (_, e) => e.DragEffects = e.Data.Contains(DataFormats.Files) ? DragDropEffects.Copy : DragDropEffects.None,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        target.AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // The Tunnel phase lets OnInputKeyDown see keys in the prompt box before the TextBox
        // handles them itself.
        promptBox.AddHandler(InputElement.KeyDownEvent, OnInputKeyDown, RoutingStrategies.Tunnel);
    }

    public void AttachFiles(IEnumerable<string> paths)
    {
        foreach (string path in paths)
        {
            try
            {
                // Each path is added to the store under the current conversation. A failure of one
                // of the listed kinds becomes an error note and the loop continues with the
                // remaining paths. Other exceptions propagate and skip the strip refresh.
                pendingAttachments.Add(Attachments.Add(ConversationId, path));
            }
            catch (Exception ex) when (ex is InvalidOperationException
                or IOException
                or UnauthorizedAccessException
                or InvalidDataException
                or System.Xml.XmlException)
            {
                AppendNote(cpk.iqh.aax() + ex.Message, true, null);
            }
        }

        // The strip is rebuilt once, after all paths have been tried.
        RefreshAttachmentStrip();
    }

    public void AttachImage(byte[] png)
    {
        try
        {
            // The image bytes are stored under the current conversation, stamped with the current
            // local time. A failure of the listed kinds only adds a note.
            pendingAttachments.Add(Attachments.AddImage(ConversationId, png, DateTime.Now));
        }
        catch (Exception ex) when (ex is InvalidOperationException
            or IOException
            or UnauthorizedAccessException)
        {
            AppendNote(cpk.iqh.aaY() + ex.Message, true, null);
        }

        RefreshAttachmentStrip();
    }

    public void RemoveAttachment(AssistantAttachment attachment)
    {
        // The attachment leaves the staged list before deletion is attempted, so it is not sent
        // even if deleting its stored copy fails.
        pendingAttachments.Remove(attachment);
        try
        {
            Attachments.Remove(attachment);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppendNote(cpk.iqh.aay() + ex.Message, true, null);
        }

        RefreshAttachmentStrip();
    }

    private List<AssistantAttachment> TakePendingAttachments()
    {
        // Copies the list before clearing it, so the caller owns its list and later staging cannot
        // change it.
        List<AssistantAttachment> taken = pendingAttachments.ToList();
        pendingAttachments.Clear();
        RefreshAttachmentStrip();
        return taken;
    }

    private void ResetAttachments()
    {
        // Iterates over a copy because RemoveAttachment edits pendingAttachments. Each call also
        // deletes the stored item and refreshes the strip.
        foreach (AssistantAttachment attachment in pendingAttachments.ToList())
        {
            RemoveAttachment(attachment);
        }

        // A new id is assigned after clearing, so attachments added later belong to a fresh
        // conversation.
        ConversationId = NewConversationId();
    }

    private void RefreshAttachmentStrip()
    {
        // The strip is rebuilt from scratch on every call and hidden when nothing is staged.
        attachmentStrip.Children.Clear();
        if (pendingAttachments.Count > 0)
        {
            attachmentStrip.Children.Add(BuildAttachmentRow(pendingAttachments, true));
        }

        attachmentStrip.IsVisible = pendingAttachments.Count > 0;
    }
}
