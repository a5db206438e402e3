/*
 * Routes chat input into an assistant session and shows in-panel request cards that block an
 * ongoing turn until the user picks in the drawing or answers a question. SendCoreAsync decides
 * where typed text goes, in this order: an open question, an open plan revision, a `/command`, the
 * busy queue, or a new turn. A new turn creates the headless session on first use, resuming
 * `_pendingResume` once. The pick and question cards each record their current request in a field
 * (`pickCancellation`, `pendingQuestion`) and clear it on exit only if no newer request replaced
 * it. StartNewConversationAsync drops the pending resume and resets per-conversation state so the
 * next send starts fresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using JalteTia.App.Services;
using JalteTia.App.Services.Picking;
using JalteTia.Assistant.GallebexCode;
using JalteTia.Assistant.Commands;
using JalteTia.Assistant.Mcp;
using JalteTia.Core;
using JalteTia.Core.Licensing;
using JalteTia.Editor;
using JalteTia.Rendering;
using JalteTia.UI.Components.Controls;
using JalteTia.UI.Theme;

namespace JalteTia.App.Controls;

public sealed partial class AssistantPanel : UserControl, IAsyncDisposable
{
    private async Task SendCoreAsync(string text, IReadOnlyList<AssistantAttachment>? newAttachments)
    {
        // Trimming makes whitespace-only input empty, so "   " neither switches tabs nor counts as
        // an answer or a plan revision.
        text = text.Trim();
        if (text.Length > 0 && activeTab != AssistantTab.Chat)
            ShowTab(AssistantTab.Chat);

        // A pending AI-asked question: the user's input (typed or a
        // clicked quick answer) goes back as the answer.
        if (pendingQuestion is not null && text.Length > 0)
        {
            promptBox.Text = string.Empty;
            AppendMessage(text, [], false);
            AnswerQuestion(text);
            return;
        }

        // A pending step-approval card: typed text is a revision
        // to the plan, in place of a normal request.
        if (_pendingPlanAdjust is not null && text.Length > 0)
        {
            promptBox.Text = string.Empty;
            AdjustPlan(text);
            return;
        }

        HideCommandBar();
        // PLAN is a per-request mode - folded into the prompt below
        // instead of persisting as a launch flag.
        var planRequest = PlanMode;

        // Turn the composer's `/command` snippets into their final prompt first.
        if (ChatComposer.ParseCommand(text) is var (command, args))
        {
            // While a turn runs, only `import` is expanded at once; every other command is queued
            // unexpanded through Send, with fresh attachments ahead of staged ones.
            if (IsBusy && command != "import")
            {
                // Busy: queue the raw `/cmd` text with its attachments.
                Send(text, [.. newAttachments ?? [], .. pendingAttachments]);
                return;
            }
            IsPlanningRequest = false;
            // HandleCommandAsync yields the final prompt text, or null when the command needs
            // nothing sent, which ends this send.
            text = await HandleCommandAsync(command, args);
            if (text is null)
                return;
            planRequest = true; // commands always run as a plan draft
        }

        // Fresh attachments come first; for example, 2 fresh and 1 staged give 3 entries, so an
        // empty busy send is queued with AttachmentOnlyPrompt(3).
        List<AssistantAttachment> queued = [.. newAttachments ?? [], .. pendingAttachments];
        if (IsBusy && (text.Length > 0 || queued.Count > 0))
        {
            // A busy send with attachments but no text still gets a generated prompt, so the
            // queued entry is never empty. Fresh attachments are queued before the staged ones.
            Send(text.Length > 0 ? text : AttachmentOnlyPrompt(queued.Count), queued);
            return;
        }
        // This return covers an empty send, one made while busy, or one with no configured
        // Gallebex path; when the path exists, the pattern binds it to `gallebex` for session
        // creation.
        if (text.Length == 0 && queued.Count == 0
            || IsBusy
            || Setup.GallebexPath is not { } gallebex)
            return;
        // The catch below resets this flag if the prompt never reaches the session.
        _expectEditAutosave = true;

        // Referenced context and the PLAN flag travel only with the prompt, so
        // the transcript keeps the clean typed text.
        List<AssistantAttachment> all;
        if (newAttachments is { Count: > 0 } fresh)
        {
            all = [.. fresh, .. pendingAttachments];
        }
        else
        {
            all = [.. pendingAttachments];
        }
        if (text.Length == 0)
            text = AttachmentOnlyPrompt(all.Count);

        // Undo-first counts only if the offer bar and its toggle are both visible and checked; it
        // is read before the next line hides the bar.
        var undoFirst = UndoOfferBar.IsVisible && UndoFirstToggle.IsVisible &&
                        UndoFirstToggle.IsChecked is true;
        UndoOfferBar.IsVisible = false;
        promptBox.Text = string.Empty;
        ShowHistory(false);
        ClearRequestOverlays();
        ClearAttachments();
        HideEditsCard();
        // The undo result is skipped when no handler is set or the handler returns null; otherwise
        // its text is shown as a note.
        if (undoFirst && UndoLastRequest?.Invoke() is { } undoneText)
            AppendNote(undoneText);

        // Folder references in the prompt add extra context text and attachments; the attachments
        // join `all`, so they are stored for the session, shown in the bubble and listed in the
        // prompt suffix.
        var (promptContext, referenced) = await ExpandFolderPromptAsync(text);
        all.AddRange(referenced);
        _sessionAttachments.AddRange(all);
        AppendMessage(text, all, true);
        AutoNameChatFromPrompt(text);

        IsPlanningRequest = planRequest;
        // The plan preamble is added only to the outgoing prompt; the bubble and RequestStarted
        // get the typed text without it.
        var prompt = (planRequest ? PlanPrefix : string.Empty) +
            text + promptContext + AssistantAttachments.PromptSuffix(all);
        _handoffContext = null;
        if (session is null)
        {
            // The session is created lazily on the first real send. A pending resume is cleared
            // before it is awaited, so it is consumed only once.
            session = new HeadlessSession(environment.Runner, gallebex, workspace);
            // The session raises its events on its reader thread; the panel handles them on the UI thread.
            session.Event += e => Avalonia.Threading.Dispatcher.UIThread.Post(() => OnSessionChat(e));
            if (_pendingResume is { } pendingSession)
            {
                _pendingResume = null;
                await session.ResumeAsync(pendingSession);
            }
        }
        // The model is set on every turn, so a change between turns applies to the next request.
        session.Model = EffectiveModel;
        SetBusy(true);
        BeginTurn(text);
        turnRecording = true;
        requestStarted?.Invoke(text);

        // Only these four exception types are handled here; each one undoes the busy state, raises
        // requestFinished to pair with requestStarted, and shows a plain error note. Any other
        // exception propagates.
        try
        {
            await session.SendAsync(prompt);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException
                or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            _expectEditAutosave = false;
            SetBusy(false);
            requestFinished?.Invoke();
            AppendNote(PlainErrors.FromGallebex(exception.Message), isError: true);
            AssistantEdits(false);
        }
    }

    /// <summary>
    /// Returns at most one path, and an empty list when no storage provider exists, the picker is
    /// dismissed, or the choice has no existing local directory.
    /// </summary>
    private async Task<IReadOnlyList<string>> PickFolderAsync(IReadOnlyList<string> extensions)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel?.StorageProvider is not { } storage)
            return [];

        // A single empty extension means any folder will do, so [""] gives the title "Select a
        // folder".
        var title = extensions.Count == 1 && extensions[0].Length == 0
            ? "Select a folder"
            : "Select a folder with " + ModuleQuestions.DescribeExtensions(extensions);

        var options = new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false
        };
        var folders = await storage.OpenFolderPickerAsync(options);
        return folders is { Count: > 0 } && folders[0].TryGetLocalPath() is { } path &&
               Directory.Exists(path)
            ? [path]
            : [];
    }

    private async Task<UserPickResult> RequestPickAsync(
        UserPickRequest request,
        Func<CancellationToken, Task<UserPickResult>> resolve,
        CancellationToken cancellationToken)
    {
        // Any earlier pick is cancelled first. The linked source also cancels when the caller's
        // token does, and `using` disposes it when this method ends.
        pickCancellation?.Cancel();
        using var cancelOwner = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        pickCancellation = cancelOwner;
        if (!OverlayRegion.IsVisible)
            ShowView(OverlayRegion);
        var instruction = request.Kind switch
        {
            UserPickKind.Point => "Pick a point in the drawing...",
            UserPickKind.Entity => "Pick an object in the drawing...",
            UserPickKind.Polygon => "Pick an area in the drawing...",
            _ => "Pick in the drawing..."
        };

        var rows = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        // Until the pick resolves, this row holds just the Cancel button wired to CancelPick;
        // afterwards the button is replaced by the result summary.
        rows.Children.Add(CreateListButton("Pick point", "Cancel", false, CancelPick));

        var hint = new TextBlock { Text = instruction + " Click or press Enter to cancel.", TextWrapping = TextWrapping.Wrap };
        hint.Classes.Add(AssistantTypography.TextBlockCaption);
        hint.Classes.Add(AssistantTypography.TextBlockMuted);

        var panel = new Border { Name = "PickPanel" };
        panel.Classes.Add("RequestCard");
        panel.Child = new StackPanel
        {
            Spacing = 2,
            Children =
            {
                new SelectableTextBlock { Text = request.Message, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
                hint,
                rows
            }
        };
        ClearRequestOverlays();
        HideEditsCard();
        ShowOverlayCard(panel);
        SetStatus("Pick point · Esc or Enter cancels");
        try
        {
            // If resolve throws, the summary is not added, but the finally block still runs.
            var result = await resolve(cancelOwner.Token);
            rows.Children.Clear();
            var summary = new TextBlock
            {
                Name = "PickResult",
                Text = result.Done
                    ? "Picked " + DescribePick(request.Kind, result)
                    : result.Problem ?? "Pick ended",
                TextWrapping = TextWrapping.Wrap
            };
            summary.Classes.Add(AssistantTypography.TextBlockCaption);
            summary.Classes.Add(AssistantTypography.TextBlockMuted);
            rows.Children.Add(summary);
            return result;
        }
        finally
        {
            // The field is cleared only if it still holds this pick's source, so a newer pick that
            // replaced it stays cancellable.
            if (ReferenceEquals(pickCancellation, cancelOwner))
                pickCancellation = null;
            // This restores the working status, which the pick overwrote, while the turn is still
            // running.
            if (IsBusy)
                SetStatus(AssistantStrings.Working);
        }
    }

    private async Task<UserAnswer> RequestUserAnswerAsync(UserQuestion question, CancellationToken ct)
    {
        // RunContinuationsAsynchronously stops the code that completes the waiter from running the
        // rest of this method inline.
        var waiter = new TaskCompletionSource<UserAnswer>(TaskCreationOptions.RunContinuationsAsynchronously);
        pendingQuestion = waiter;
        pendingOptions = question.Options;
        if (!OverlayRegion.IsVisible)
            ShowView(OverlayRegion);

        var row = new WrapPanel { Name = "QuestionOptions", Margin = new Thickness(0, 4, 0, 0) };
        for (var i = 0; i < question.Options.Count; i++)
        {
            // Copying `i` gives each chip's lambda its own index; all lambdas capturing the shared
            // loop variable would see its final value.
            var optionIndex = i;
            var chip = CreateListButton($"QuestionOption{i}", question.Options[i], false, () => ChooseOption(optionIndex));
            chip.MinWidth = 0;
            chip.Classes.Add("QuestionChip");
            row.Children.Add(chip);
        }

        // When free text is not allowed, the box stays hidden and the Send button below is not
        // added, so only the option chips and Cancel remain.
        var answerInput = new TextBox
        {
            Name = "QuestionAnswerText",
            Watermark = question.Options.Count > 0
                ? "Choose an option or type your answer..."
                : "Type your answer...",
            Classes = { "InputText" },
            IsVisible = question.AllowText,
            Margin = new Thickness(0, 4, 0, 0)
        };
        answerInput.KeyDown += OnAnswerKeyDown;

        var controls = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 4, 0, 0)
        };
        if (question.AllowText)
            controls.Children.Add(CreateListButton("QuestionSend", "Send", true, CompleteQuestionAccepted));
        controls.Children.Add(CreateListButton("QuestionCancel", "Cancel", false, CancelQuestion));

        var panel = new Border { Name = "QuestionPanel" };
        panel.Classes.Add("RequestCard");
        panel.Child = new StackPanel
        {
            Spacing = 2,
            Children =
            {
                new SelectableTextBlock { Text = question.Question, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
                row,
                answerInput,
                controls
            }
        };
        ClearRequestOverlays();
        HideEditsCard();
        ShowOverlayCard(panel);
        SetStatus("Question - answer in chat or Esc");
        sendButton.Content = "Send";
        // Cancelling the caller's token cancels the waiter; the registration is removed when the
        // method returns.
        using var registration = ct.Register(() => waiter.TrySetCanceled(ct));
        try
        {
            var answer = await waiter.Task;
            AppendNote(answer.Answered ? "Your answer: " + answer.Text : "The question ended without an answer.");
            return answer;
        }
        catch (OperationCanceledException)
        {
            AppendNote("Question cancelled.");
            // The cancellation is rethrown after the note so the caller sees the question was
            // cancelled.
            throw;
        }
        finally
        {
            // The input is frozen so the card remains as a read-only record. The pending fields
            // are reset only if a newer question has not replaced them.
            answerInput.IsReadOnly = true;
            if (ReferenceEquals(pendingQuestion, waiter))
            {
                pendingQuestion = null;
                pendingOptions = [];
            }
            // Busy state is re-applied because the question card changed the status text and the
            // send button label.
            if (IsBusy)
                SetBusy(true);
        }
    }

    private async Task StartNewConversationAsync()
    {
        // Dropping the pending resume keeps the next send from reopening the previous
        // conversation.
        _pendingResume = null;
        // With no session yet, only local state is reset; the next send creates a new session.
        if (session is not null)
            await session.NewConversationAsync();

        CloseCommandMenu();
        _attemptHistory = null;
        _lastUndoneText = null;
        _sessionAttachments.Clear();
        RefreshHistoryList();
        SetConversationModel(null, false);
        RefreshEngineHint();
        UpdateEffort();
    }
}
