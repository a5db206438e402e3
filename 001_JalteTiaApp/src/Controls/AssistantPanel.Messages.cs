/*
 * Builds and maintains the assistant chat transcript: user messages, streamed answers, notes,
 * action groups, and the approval prompt for pending changes. Session events arrive at
 * OnSessionChat, which sends text deltas into a streaming Answer, tool uses and activities into
 * ActionsBlock groups, and a finished turn through CloseBlocks and then MarkExchanges. Transcript
 * blocks are added through AppendMessage(Control), which trims the panel to MaxTranscript and
 * removes evicted controls from answerByBorder and actionsByExpander. The followOutput flag is
 * shared between OnScrollChanged, which sets it from scrolling, and ScrollToEnd, which either
 * follows the newest message or shows the jump-to-newest button.
 */
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using DrawingPoint = System.Drawing.Point;
using JalteTia.App.Services;
using JalteTia.Assistant;
using JalteTia.Assistant.GallebexCode;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Compiler;
using JalteTia.Core.Model.Editing;
using JalteTia.Core.Scripting;
using JalteTia.Rendering;
using JalteTia.Rendering.Gpu;
using JalteTia.Localization;

namespace JalteTia.App.Controls;

// The assistant chat panel: the conversation surface. It owns the chat messages
// (text blocks and collapsible action groups) and the input box with its send button.
public sealed partial class AssistantPanel : UserControl, IAsyncDisposable
{
    /// <summary>
    /// Fills the approval area for one request. With more than one step, the title is replaced by a
    /// change count and grouped step rows are shown under a summary, while the full detail sits in
    /// the hidden body. With one step or none, the detail is shown directly and the step panel is
    /// hidden.
    /// </summary>
    private void ShowApproval(ApprovalRequest request)
    {
        string target = request.Remote ? Strings.Get(LocalizationManager.CodingKeys.Mcp_FromRemote) : Strings.Get(LocalizationManager.CodingKeys.Mcp_FromLocal);
        this.approvalTitle.Text = target + Strings.Get(LocalizationManager.CodingKeys.Mcp_ApprovalWantsTo) + request.Title;

        // The part heading is always built but only shown from part 2 on, so a one-part request
        // shows no part label.
        this.approvalHeading.Text = $"{Strings.Get(LocalizationManager.CodingKeys.Mcp_Part)}{request.Part})";
        this.approvalHeading.IsVisible = request.Part > 1;

        // Cleared first so rows from the previous request never remain under a new title.
        this.approvalStepsPanel.Children.Clear();
        IReadOnlyList<ApprovalStep> steps = request.Steps;
        if (steps is { Count: > 1 })
        {
            // For example, three steps give the target, the wants-to-run text, "3" and the changes
            // text joined with no separators.
            this.approvalTitle.Text = $"{target}{Strings.Get(LocalizationManager.CodingKeys.Mcp_WantsToRun)}{steps.Count}{Strings.Get(LocalizationManager.CodingKeys.Mcp_Changes)}";
            this.approvalSummary.Text = ApprovalSummary.Describe(steps);
            this.approvalSummary.IsVisible = true;
            this.approvalBody.IsVisible = false;
            this.approvalBody.Text = request.Detail;
            IReadOnlyList<ApprovalGroup> groups = ApprovalSummary.Group(steps);
            for (int i = 0; i < groups.Count; i++)
            {
                // Groups start expanded only when there is exactly one group of at most six steps.
                // With two groups, or one group of seven steps, every expander starts collapsed.
                // The index is one-based and becomes part of each row's control name.
                this.approvalStepsPanel.Children.Add(ApprovalRow(groups[i], i + 1, groups.Count == 1 && groups[i].Count <= 6));
            }
            this.approvalStepsPanel.IsVisible = true;
        }
        else
        {
            this.approvalSummary.IsVisible = false;
            this.approvalBody.Text = request.Detail;
            this.approvalBody.IsVisible = true;
            this.approvalStepsPanel.IsVisible = false;
        }

        // Resets the scroll so each new request is read from its top.
        this.approvalScroll.Offset = default;
    }

    /// <summary>
    /// A one-step group becomes a single bullet line. A larger group becomes an expander headed by
    /// the group label, with one bullet per step. Newlines in step text are replaced by spaces so
    /// each step stays on one bullet, which still wraps.
    /// </summary>
    private static Control ApprovalRow(ApprovalGroup group, int index, bool expanded)
    {
        if (group.Count == 1)
        {
            return new SelectableTextBlock
            {
                Name = $"{Controls.Name.ApprovalStep}{index}",
                Text = "\u2022  " + group.Steps[0].Text.Replace('\n', ' '),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Classes = { Controls.Class.PreviewModifiedRow },
                Margin = new Avalonia.Thickness(8, 3)
            };
        }
        StackPanel content = new() { Spacing = 1 };
        foreach (ApprovalStep step in group.Steps)
        {
            content.Children.Add(new SelectableTextBlock
            {
                Text = "\u2022  " + step.Text.Replace('\n', ' '),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Classes = { Controls.Class.PreviewModifiedRow }
            });
        }
        return new Expander
        {
            Name = $"{Controls.Name.ApprovalStep}{index}",
            Classes = { Controls.Class.RelationsBlock },
            Header = group.Label,
            IsExpanded = expanded,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            Content = content
        };
    }

    /// <summary>Whether the transcript keeps scrolling to the newest message.</summary>
    public bool IsFollowingConversation => this.followOutput;

    private void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        // Counts as at the end within 24 pixels of the bottom. For example, with extent 1000 and
        // viewport 400, any offset from 576 up counts.
        bool atEnd = this.messagesScroll.Offset.Y >= this.messagesScroll.Extent.Height - this.messagesScroll.Viewport.Height - 24;
        // Only an offset change decides whether to keep following. A change in content height or
        // viewport size alone, while following but no longer at the end, scrolls back down so
        // growth does not leave the view behind.
        if (e.OffsetDelta.Y != 0)
        {
            this.followOutput = atEnd;
        }
        else if ((e.ExtentDelta.Y != 0 || e.ViewportDelta.Y != 0) && this.followOutput && !atEnd)
        {
            this.messagesScroll.ScrollToEnd();
        }
        // While following, the jump button is never shown.
        if (this.followOutput)
        {
            this.jumpToNewest.IsVisible = false;
        }
    }

    /// <summary>Scrolls to the newest message and resumes following the conversation.</summary>
    private void JumpToNewest()
    {
        // The flag is set before scrolling, so later ScrollToEnd calls post scrolls instead of
        // reshowing the button.
        this.followOutput = true;
        this.jumpToNewest.IsVisible = false;
        this.messagesScroll.ScrollToEnd();
    }

    /// <summary>
    /// Builds a header-action button that shows only an icon, with the tooltip attached separately.
    /// </summary>
    private static Button IconButton(string name, string kind, string tooltip)
    {
        Button button = new()
        {
            Name = name,
            Classes = { Controls.Class.HeaderAction, Controls.Class.Icon },
            Content = new Icon { Kind = kind }
        };
        ToolTip.SetTip(button, tooltip);
        return button;
    }

    private void OnInputKeyDown(object? sender, KeyEventArgs e)
    {
        // Only a plain Enter sends. Shift+Enter and Alt+Enter fall through to the text box. Enter
        // is also ignored while emptyText is visible.
        if (e.Key != Avalonia.Input.Key.Enter || e.KeyModifiers.HasFlag(KeyModifiers.Shift)
            || e.KeyModifiers.HasFlag(KeyModifiers.Alt) || this.emptyText.IsVisible)
        {
            return;
        }
        // Marked handled before sending so the text box does not also act on the Enter. The send
        // task is not awaited.
        e.Handled = true;
        _ = this.SendAsync(this.promptBox.Text ?? string.Empty);
    }

    /// <summary>Sends <paramref name="text"/> as the user's message.</summary>
    public Task SendAsync(string text) => this.SendCoreAsync(text, null);

    /// <summary>
    /// Sends whatever is in the input box, treating a null text as empty.
    /// </summary>
    public Task SendInputAsync() => this.SendAsync(this.promptBox.Text ?? string.Empty);

    /// <summary>
    /// Places <paramref name="text"/> in the input without sending it.
    /// </summary>
    public void PasteInput(string text)
    {
        this.promptBox.Text = text;
        // Puts the caret after the pasted text.
        this.promptBox.CaretIndex = text.Length;
    }

    /// <summary>Stops the running response.</summary>
    public Task StopResponseAsync()
    {
        // Stop listeners are told first, then the session is asked to stop. With no session, an
        // already completed task is returned.
        this.chatStopRequested?.Invoke();
        return this.session?.StopAsync() ?? Task.CompletedTask;
    }

    /// <summary>
    /// The public events forward to private delegate fields, which the panel raises itself.
    /// </summary>
    public event Action? StopRequested
    {
        add => this.chatStopRequested += value;
        remove => this.chatStopRequested -= value;
    }

    public event Action<string>? RequestStarted
    {
        add => this.requestStarted += value;
        remove => this.requestStarted -= value;
    }

    public event Action? RequestFinished
    {
        add => this.requestFinished += value;
        remove => this.requestFinished -= value;
    }

    /// <summary>
    /// Only a count of exactly 1 takes the singular text; 0 and larger counts take the plural.
    /// </summary>
    private static string PluralActions(int count)
        => count == 1 ? Strings.Get(LocalizationManager.CodingKeys.Assistant_Change) : Strings.Get(LocalizationManager.CodingKeys.Assistant_Changes);

    /// <summary>
    /// Swaps the send button between a stop icon with a tooltip while working and an arrow with no
    /// tooltip otherwise. The thinking indicator, when present, takes the opposite visibility.
    /// </summary>
    private void SetWorking(bool working)
    {
        this.sendButton.Content = working ? new Icon { Kind = Icon.Stop } : new Icon { Kind = Icon.Arrow };
        ToolTip.SetTip(this.sendButton, working ? Strings.Get(LocalizationManager.CodingKeys.Common_Stop) : null);
        this.cancelTurnButton.IsVisible = working;
        if (this.thinkingIndicator is not null)
        {
            this.thinkingIndicator.IsVisible = !working;
        }
        this.SetStatus(working ? Strings.Get(LocalizationManager.CodingKeys.Assistant_Thinking) : null);
    }

    /// <summary>
    /// Dispatches one session event by its type. Event types not matched here are ignored.
    /// </summary>
    private void OnSessionChat(ChatEvent e)
    {
        switch (e)
        {
            case TextDelta delta:
                // The first text delta after a closed block opens a new answer. It is registered
                // in answerByBorder before it is shown so that eviction and copy lookups can find
                // it.
                if (this.currentAnswer is null)
                {
                    this.currentAnswer = new Answer(this);
                    this.answerByBorder[this.currentAnswer.View] = this.currentAnswer;
                    this.AppendMessage(this.currentAnswer.View);
                }
                this.currentAnswer.Append(delta.Text);
                this.SetStatus(Strings.Get(LocalizationManager.CodingKeys.Assistant_Writing));
                this.ScrollToEnd();
                return;

            case ToolUse use:
                // The streaming answer is closed first, so text arriving after a tool use starts a
                // new Answer below the action.
                this.CloseBlocks();
                this.AddActivityFragment(use.Name, use.Input);
                this.SetStatus(this.ActivityStatus(use));
                this.FlagReadOnlyError(use);
                return;
            case ContextUsage usage:
                this.UseContext(usage.Tokens);
                return;

            case TurnUsage usage:
                // Stored for later use, with nothing shown now.
                this.turnUsage = usage;
                return;

            case McpStatus mcp:
                // A connected server adds nothing; only a failed connection produces an error
                // note.
                if (!mcp.Connected)
                {
                    this.AppendNote($"{Strings.Get(LocalizationManager.CodingKeys.Mcp_Server)}{mcp.Detail}{Strings.Get(LocalizationManager.CodingKeys.Mcp_DidNotConnect)}", isError: true);
                }
                return;

            case Retrying retry:
                this.AppendNote($"{retry.Detail}{Strings.Get(LocalizationManager.CodingKeys.Assistant_Retrying)}", isError: false);
                return;

            case TurnFinished finished:
                this.isTyping = false;
                // The answer is closed before MarkExchanges so the turn's last answer is in the
                // answers list when Copy is assigned. The finish event is raised before any error
                // note is added and the turn is recorded.
                this.CloseBlocks();
                this.MarkExchanges();
                this.SetBusy(false);
                this.requestFinished?.Invoke();
                if (!finished.Success && finished.Error is not null)
                {
                    this.AppendNote(finished.Error, isError: true);
                }
                this.RecordTurn(finished.Success);
                this.CloseTurnSession(finished.Success);
                return;
        }
    }

    /// <summary>
    /// Adds one activity to the current action group, opening a new group when none is current.
    /// Opening or reusing a group first closes any streaming answer, so answers and actions never
    /// mix in one block.
    /// </summary>
    public void AddActivity(AssistantActivity activity)
    {
        this.CloseBlocks();
        if (this.currentActions is null)
        {
            // A new actions group is numbered from the count of live groups. Because eviction
            // removes groups from actionsByExpander, the number can repeat after the transcript has
            // been trimmed.
            this.currentActions = new ActionsBlock(this.actionsByExpander.Count + 1);
            this.actionsByExpander[this.currentActions.View] = this.currentActions;
            this.AppendMessage(this.currentActions.View);
        }
        this.currentActions.Update(activity);
        // Counts and text are kept only while a turn is being recorded, but the activity is always
        // written to the turn log.
        if (this.turnRecording)
        {
            this.turnActionCount++;
            this.turnActivities.Add(ActionsBlock.KindPrefix(activity.Level) + activity.Text);
        }
        this.LogTurn(Strings.Get(LocalizationManager.CodingKeys.Assistant_AppliedChange), ActionsBlock.KindPrefix(activity.Level) + activity.Text);
        this.ScrollToEnd();
    }

    /// <summary>
    /// Gives the last of the turn's finished answers a Copy action. Run at turn end.
    /// </summary>
    private void MarkExchanges()
    {
        // Takes only answers without Copy yet, then clears the list for the next turn. The lambda
        // captures the local list, so clearing the field does not change what Copy returns. For
        // example, answers A and B give the last one a Copy of A and B separated by a blank line.
        List<Answer> answers = [.. this.answers.Where(a => !a.CanCopy)];
        this.answers.Clear();
        if (answers.Count > 0)
        {
            Answer last = answers[^1];
            last.EnableCopy(() => string.Join(Environment.NewLine + Environment.NewLine, answers.Select(a => a.CopyText)));
        }
    }

    /// <summary>Finishes the streaming answer, if any, and records it for the turn.</summary>
    private void CloseBlocks()
    {
        // With no open answer, this only clears the field. An open answer is finished, queued for
        // MarkExchanges, logged, and added to the turn text followed by a blank line.
        Answer? answer = this.currentAnswer;
        if (answer is not null)
        {
            answer.Finish();
            this.answers.Add(answer);
            this.LogTurn(Strings.Get(LocalizationManager.CodingKeys.Assistant_Answer), answer.Text);
            if (this.turnRecording)
            {
                this.turnAnswer.AppendLine(answer.Text).AppendLine();
            }
        }
        this.currentAnswer = null;
    }

    /// <summary>The newest answer's text, for the panel's Copy action.</summary>
    internal string? LastAnswerCopyText => Enumerable.Reverse(this.messagesPanel.Children)
        .Select(this.AnswerFor)
        .FirstOrDefault(answer => answer is not null)?.CopyText;

    /// <summary>The answer being streamed, if any.</summary>
    internal StreamingMarkdown? StreamingAnswer => this.currentAnswer?.Markdown;

    /// <summary>
    /// Lays out a user message in one of three ways. With attachments, the attachment row sits
    /// above the text. Short text is shown as is. Otherwise the text is collapsed with a Show all
    /// button. Text counts as short when it is at most LongMessageChars long with fewer than five
    /// newlines, so six lines already count as long.
    /// </summary>
    private void AppendMessage(string text, IReadOnlyList<AssistantAttachment>? attachments = null,
        bool normalSpacing = true)
    {
        SelectableTextBlock content = new()
        {
            Name = Controls.Name.QuestionText,
            Text = text,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        };

        // The full text is kept in Tag.
        Border block = new()
        {
            Name = Controls.Name.QuestionRow,
            Classes = { Controls.Class.QuestionRow },
            Tag = text
        };
        if (attachments is { Count: > 0 })
        {
            block.Child = new StackPanel
            {
                Spacing = 4,
                Children =
                {
                    this.BuildAttachmentRow(attachments, false),
                    content
                }
            };
        }
        else if (text.Length <= AssistantPanel.LongMessageChars && text.Count(c => c == '\n') < 5)
        {
            block.Child = content;
        }
        else
        {
            block.Classes.Add(Controls.Class.LongMessage);
            // A collapsed message uses the smaller font and is clipped to CollapsedHeight until
            // Show all calls SetLongMessage.
            content.FontSize = this.LongMessageFont;
            content.MaxHeight = this.CollapsedHeight;
            content.ClipToBounds = true;
            Button showAll = new()
            {
                Name = Controls.Name.QuestionToggle,
                Classes = { Controls.Class.QuestionAction, Controls.Class.RelationsBlock },
                Content = Strings.Get(LocalizationManager.CodingKeys.MainWindow_ShowAll),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                Margin = new Avalonia.Thickness(0, 2, 0, 0)
            };
            showAll.Click += (_, _) => this.SetLongMessage(content, true);
            block.Child = new StackPanel
            {
                Children = { content, showAll }
            };
        }

        // The bubble is moved into a Panel with the action strip, which overlays its children. The
        // 14-pixel right margin leaves room for the strip.
        if (normalSpacing)
        {
            Control bubble = block.Child!;
            block.Child = null;
            bubble.Margin = new Avalonia.Thickness(0, 0, 14, 0);
            Panel rowWrapper = new();
            rowWrapper.Children.Add(bubble);
            rowWrapper.Children.Add(this.QuestionActionStrip());
            block.Child = rowWrapper;
        }
        this.AppendMessage(block);
        this.LogTurn(Strings.Get(LocalizationManager.CodingKeys.Assistant_You), text);
    }

    /// <summary>
    /// One point below the chat font, but never below MinChatFontSize.
    /// </summary>
    private double LongMessageFont => Math.Max(AssistantPanel.MinChatFontSize, this.chatFontSize - 1);

    /// <summary>
    /// Four lines at 1.35 times the font size, plus 2. For example, font 13 gives 13 * 1.35 * 4 =
    /// 70.2, rounded up to 71, so 73.
    /// </summary>
    private double CollapsedHeight => Math.Ceiling(this.LongMessageFont * 1.35 * 4) + 2;

    /// <summary>
    /// Error notes use the removed style and others the modified style. The read-only error note is
    /// shown but kept out of the turn log.
    /// </summary>
    private void AppendNote(string text, bool isError = false, string? name = null)
    {
        SelectableTextBlock block = new()
        {
            Text = text,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Margin = new Avalonia.Thickness(0, 2, 12, 2),
            Classes = { isError ? Controls.Class.PreviewRemoved : Controls.Class.PreviewModified }
        };
        if (name is not null)
        {
            block.Name = name;
        }
        this.AppendMessage(block);
        if (name != Controls.Name.AssistantReadOnlyError)
        {
            this.LogTurn(Strings.Get(LocalizationManager.CodingKeys.Assistant_Process), text);
        }
    }

    /// <summary>Lays a message out and scrolls to the newest one when following.</summary>
    private void AppendMessage(Control block)
    {
        this.messagesPanel.Children.Add(block);
        // Evicts from the front until the limit holds. Removing map entries for evicted Borders
        // and Expanders keeps later answer and action lookups from finding controls that are gone.
        // Other controls are simply removed.
        while (this.messagesPanel.Children.Count > MaxTranscript)
        {
            switch (this.messagesPanel.Children[0])
            {
                case Border evicted: this.answerByBorder.Remove(evicted); break;
                case Expander evicted: this.actionsByExpander.Remove(evicted); break;
            }
            this.messagesPanel.Children.RemoveAt(0);
        }
        this.ScrollToEnd();
    }

    private void ScrollToEnd()
    {
        if (this.followOutput)
        {
            // Posted at Background priority so it runs after layout has measured the new block.
            // Scrolling at once would use the old extent.
            Dispatcher.UIThread.Post(
                () => this.messagesScroll.ScrollToEnd(),
                DispatcherPriority.Background);
        }
        else
        {
            // When not following, the view stays where it is and the jump button signals new
            // content.
            this.jumpToNewest.IsVisible = true;
        }
    }

    /// <summary>The transcript as plain text, in order.</summary>
    public IReadOnlyList<string> Transcript
    {
        get
        {
            // Builds a fresh read-only snapshot on every get from each child's transcript lines,
            // so later messages do not change a list already returned.
            List<string> lines = [];
            lines.AddRange(this.messagesPanel.Children.SelectMany(TranscriptLines));
            return new ReadOnlyCollection<string>(lines);
        }
    }

    private Answer? AnswerFor(Border border) => this.answerByBorder.GetValueOrDefault(border);

    private ActionsBlock? ActionsFor(Expander expander) => this.actionsByExpander.GetValueOrDefault(expander);

    /// <summary>Shows a preview of the given changes until the returned handle is disposed.</summary>
    public Func<TrialChanges, IDisposable>? ShowGhost { get; set; }

    /// <summary>Brings the previewed changes into view.</summary>
    public Action? ZoomToGhost { get; set; }

    /// <summary>Whether previewed changes should be brought into view automatically.</summary>
    public bool AutoZoomPreview { get; set; }

    /// <summary>
    /// Adds one part for each non-empty category of added, modified and erased items, joined by
    /// commas. The result begins with a middle-dot separator and ends with the sentence ending.
    /// With all three empty, only the separator and the ending remain.
    /// </summary>
    internal static string Summarize(TrialChanges changes)
    {
        List<string> parts = [];
        if (changes.Added.Count > 0)
        {
            parts.Add(AssistantPanel.CountLabel(changes.Added.Count, Strings.Get(LocalizationManager.CodingKeys.Materials_Added), Strings.Get(LocalizationManager.CodingKeys.Materials_Added)) + Strings.Get(LocalizationManager.CodingKeys.Assistant_ThisAnswer));
        }
        if (changes.Modified.Count > 0)
        {
            parts.Add(AssistantPanel.CountLabel(changes.Modified.Count, Strings.Get(LocalizationManager.CodingKeys.Shapes_Modified), Strings.Get(LocalizationManager.CodingKeys.Shapes_Modified)) + Strings.Get(LocalizationManager.CodingKeys.Assistant_ThisAnswer));
        }
        if (changes.Erased.Count > 0)
        {
            parts.Add(AssistantPanel.CountLabel(changes.Erased.Count, Strings.Get(LocalizationManager.CodingKeys.Preview_Removed), Strings.Get(LocalizationManager.CodingKeys.Preview_Removed)) + Strings.Get(LocalizationManager.CodingKeys.Preview_ThisAnswer));
        }
        return " · " + string.Join(", ", parts) + CodingJoiner.Sentence;
    }
}
