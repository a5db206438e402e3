using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using JalteTia.App.Services;
using JalteTia.App.Services.Voice;
using JalteTia.App.ViewModels;
using JalteTia.Assistant.BestPractices;
using JalteTia.Assistant.GallebexCode;
using JalteTia.Assistant.DxfRules;
using JalteTia.Assistant.Mcp;

namespace JalteTia.App.Controls
{
    public sealed partial class AssistantPanel : UserControl, IAsyncDisposable
    {
        /// <summary>
        /// Connection changes and general state changes both rebuild the panel through the same
        /// RefreshState call.
        /// </summary>
        private void OnStateChanged()
        {
            RefreshState();
        }

        private void OnConnectionChanged()
        {
            RefreshState();
        }

        private void OnRefreshRequested()
        {
            RefreshAsync();
        }

        private void OnInstallNativeClicked()
        {
            // The native install button passes the WinGet method, while the npm button below
            // passes PowerShell.
            InstallWhenNeededAsync(InstallMethod.WinGet);
        }

        private void OnInstallNpmClicked()
        {
            InstallWhenNeededAsync(InstallMethod.PowerShell);
        }

        private void OnCheckSetup()
        {
            // The first check passes false and the recheck handler below passes true, so
            // CheckSetup can tell a first check from a repeated one.
            CheckSetup(false);
        }

        private void OnRecheckSetup()
        {
            CheckSetup(true);
        }

        private void OnZoomToGhostClicked(object sender, RoutedEventArgs e)
        {
            ZoomToGhost?.Invoke();
        }

        private void OnSendClicked(object sender, RoutedEventArgs e)
        {
            SendInputAsync();
        }

        /// <summary>
        /// Growth of the input box and resizing of the whole panel both recompute the request
        /// area's maximum height, so either change keeps the limit current.
        /// </summary>
        private void OnInputSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateRequestAreaMaxHeight();
        }

        private void OnPanelSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateRequestAreaMaxHeight();
        }

        private void OnDenyClicked()
        {
            Decide(ApprovalDecision.Reject);
        }

        private void OnApproveClicked()
        {
            Decide(ApprovalDecision.Approve);
        }

        private void OnApproveAlwaysClicked()
        {
            Decide(ApprovalDecision.ApproveAll);
        }

        /// <summary>
        /// The transcript and its scroller both report height changes to UpdateOnHeightChange,
        /// which receives the size arguments.
        /// </summary>
        private void OnTranscriptSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateOnHeightChange(e);
        }

        private void OnScrollerSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateOnHeightChange(e);
        }

        /// <summary>
        /// Returns null when the row is not a Border or no Answer is registered for it in
        /// answerByBorder.
        /// </summary>
        private Answer AnswerFor(Control row)
        {
            if (row is not Border border || !answerByBorder.TryGetValue(border, out var answer))
                return null;
            return answer;
        }

        /// <summary>
        /// Scrolls to the bottom only while followOutput is set, so a reader who scrolled away
        /// stays where they are.
        /// </summary>
        private void ScrollToEndIfFollowing()
        {
            if (followOutput)
                messagesScroll.ScrollToEnd();
        }

        /// <summary>
        /// Turns one transcript control into its text lines; most rows give one line, and an
        /// actions block gives its summary followed by each logged item.
        /// </summary>
        private IEnumerable<string> TranscriptLines(Control row)
        {
            switch (row)
            {
                case Border border:
                    // Named rows are checked before the generic bubble case, so answer and user
                    // rows use their stored text rather than whatever child they show.
                    if (border.Name == "AnswerRow" && AnswerFor(border) is { } answer)
                        return [answer.Text];
                    if (border.Name == "UserRow" && border.Tag is string sent)
                        return ["You: " + sent];
                    // An unnamed Border with a selectable text child is also treated as a user
                    // message and gets the "You: " prefix.
                    if (border.Child is SelectableTextBlock bubble)
                        return ["You: " + bubble.Text];
                    return [string.Empty];
                case DockPanel dock:
                    if (dock.Name == "StageRow")
                        return [dock.Children.OfType<TextBlock>().FirstOrDefault()?.Text ?? string.Empty];
                    return [string.Empty];
                case SelectableTextBlock block:
                    return [block.Text ?? string.Empty];
                // An expander maps to lines only when ActionsFor finds a block for it; any other
                // expander falls to the default empty line.
                case Expander expander when ActionsFor(expander) is { } actions:
                    return actions.Lines;
                default:
                    return [string.Empty];
            }
        }

        /// <summary>
        /// Picks the word form from the count: 1 gives "1 file", while 0 and 3 give "0 files" and
        /// "3 files".
        /// </summary>
        internal static string CountLabel(int count, string singular, string plural)
        {
            if (count != 1)
                return $"{count} {plural}";
            return "1 " + singular;
        }

        private void OnNewConversationClicked(object sender, RoutedEventArgs e)
        {
            NewConversation();
            // After the conversation is reset, the chat view is brought into view so the empty
            // chat shows.
            ScrollIntoView(chatView);
        }

        private void OnChatTabClicked(object sender, RoutedEventArgs e)
        {
            ShowTab(AssistantTab.Chat);
        }

        private void OnHistoryTabClicked(object sender, RoutedEventArgs e)
        {
            // The History button toggles, so pressing it while History is open returns to Chat.
            ShowTab(activeTab == AssistantTab.History ? AssistantTab.Chat : AssistantTab.History);
        }

        private void OnOptionsClicked(object sender, RoutedEventArgs e)
        {
            OpenOptions?.Invoke();
        }

        private void OnDictationClicked(object sender, RoutedEventArgs e)
        {
            ToggleDictationAsync();
        }

        private void OnCancelDictationClicked(object sender, RoutedEventArgs e)
        {
            CancelDictation();
        }

        private void OnAttached(object sender, VisualTreeAttachmentEventArgs e)
        {
            topLevel = TopLevel.GetTopLevel(this);
            // The handlers tunnel from the top level and pass true for handled events, so the
            // panel sees key presses before any child control and even after a child marks them
            // handled.
            topLevel?.AddHandler(InputElement.KeyDownEvent, OnInputKey, RoutingStrategies.Tunnel, true);
            topLevel?.AddHandler(InputElement.KeyUpEvent, OnInputKeyUp, RoutingStrategies.Tunnel, true);
        }

        private void OnDetached(object sender, VisualTreeAttachmentEventArgs e)
        {
            // Removes the same handlers added on attach, so a detached panel stops reacting to
            // window keys.
            topLevel?.RemoveHandler(InputElement.KeyDownEvent, OnInputKey);
            topLevel?.RemoveHandler(InputElement.KeyUpEvent, OnInputKeyUp);
            topLevel = null;
            // Cancels any work started for the attachment, so it does not continue after the panel
            // leaves the visual tree.
            attachCancellation?.Cancel();
        }

        /// <summary>
        /// Holds a request's text and attachments together so it can be sent later as one unit.
        /// </summary>
        private sealed record QueuedRequest(string Text, IReadOnlyList<AssistantAttachment> Attachments);

        /// <summary>
        /// Builds a collapsible log of tool actions: each action first appears as an "OPEN"
        /// placeholder and is later replaced in place by its result line.
        /// </summary>
        private sealed class ActionsBlock
        {
            private readonly StackPanel _log;
            private readonly TextBlock _summary;
            private readonly SelectableTextBlock _details;
            private readonly Expander _detailsExpander;
            private readonly List<string> _detailLines = new();
            /// <summary>
            /// Pairs each placeholder's id with its text block, so a result can find and replace
            /// the matching placeholder.
            /// </summary>
            private readonly List<(string Id, SelectableTextBlock Item)> _pending = new();
            /// <summary>
            /// Error results raise _open, which the summary reports as reviews; Warning results
            /// raise _fail, reported as cautions; all other levels raise _done.
            /// </summary>
            private int _done, _fail, _open;

            public ActionsBlock(int number)
            {
                _log = new StackPanel { Spacing = 1 };
                _summary = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
                _details = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap };
                _details.Classes.Add(Controls.Theme.StageDetail);
                _details.Classes.Add(Controls.Theme.Muted);
                _detailsExpander = new Expander { Header = "Details", HorizontalAlignment = HorizontalAlignment.Stretch };
                _detailsExpander.Classes.Add(Controls.Theme.Muted);
                _detailsExpander.Classes.Add(Controls.Theme.StageDetailToggle);
                _detailsExpander.Content = _details;
                // The block number goes into both expander names, so each block's controls get
                // distinct names.
                _detailsExpander.Name = $"RevActionDetails{number}";

                var exp = new Expander { Name = $"RevActionsList{number}" };
                exp.Classes.Add(Controls.Theme.ActionsBlock);
                exp.Classes.Add(Controls.Theme.StageDetailToggle);
                exp.Header = _summary;
                exp.IsExpanded = false;
                var stack = new StackPanel { Spacing = 4 };
                stack.Children.Add(_log);
                stack.Children.Add(_detailsExpander);
                exp.Content = stack;
                View = exp;
            }

            public Expander View { get; }
            /// <summary>
            /// Counts only resolved results; placeholders still in _pending are not included.
            /// </summary>
            public int Count => _done + _open + _fail;

            /// <summary>
            /// All three prefixes are ten characters wide, so result texts line up in the log.
            /// </summary>
            public static string KindPrefix(ToolLevel kind) => kind switch
            {
                ToolLevel.Error => "! DANGER  ",
                ToolLevel.Warning => "* CAUTION ",
                _ => "> REVIEW  ",
            };

            /// <summary>
            /// Appends a placeholder at the end of the log, records it as pending and refreshes the
            /// summary so the newest open action shows there.
            /// </summary>
            public void Add(string id, string text)
            {
                var item = new SelectableTextBlock { Name = "RevActionItem", Text = "OPEN    " + text };
                item.Classes.Add(Controls.Theme.AssistantText);
                item.Classes.Add("RevActionOpen");
                _log.Children.Add(item);
                _pending.Add((id, item));
                Refresh();
            }

            public int PendingCount => _pending.Count;

            /// <summary>
            /// Drops every placeholder without adding result lines, so the counters and Count stay
            /// unchanged.
            /// </summary>
            public void ResolveAll()
            {
                foreach (var (_, item) in _pending)
                    _log.Children.Remove(item);
                _pending.Clear();
                Refresh();
            }

            public void Update(AssistantActivity activity)
            {
                // A result replaces the placeholder whose id equals its tool name; if none matches
                // and the tool name is empty, the oldest placeholder at index 0 is used instead.
                var replaceAt = _pending.FindIndex(p => p.Id == activity.ToolName);
                if (replaceAt < 0 && _pending.Count > 0 && activity.ToolName.Length == 0)
                    replaceAt = 0;

                var insertAt = -1;
                if (replaceAt >= 0)
                {
                    // The placeholder's position is kept so the result takes its place; with no
                    // placeholder, insertAt stays -1 and the result is appended at the end.
                    insertAt = _log.Children.IndexOf(_pending[replaceAt].Item);
                    _log.Children.RemoveAt(insertAt);
                    _pending.RemoveAt(replaceAt);
                }

                var prefix = KindPrefix(activity.Level);
                var cls = activity.Level switch
                {
                    ToolLevel.Error => Controls.Theme.DangerText,
                    ToolLevel.Warning => Controls.Theme.CautiousText,
                    _ => Controls.Theme.AssistantText,
                };
                switch (activity.Level)
                {
                    case ToolLevel.Error: _open++; break;
                    case ToolLevel.Warning: _fail++; break;
                    default: _done++; break;
                }

                var item = new SelectableTextBlock { Name = "RevActionDone", Text = prefix + activity.Text };
                item.Classes.Add(Controls.Theme.AssistantText);
                item.Classes.Add(cls);
                if (insertAt >= 0)
                    _log.Children.Insert(insertAt, item);
                else
                    _log.Children.Add(item);

                if (activity.Details is { } details)
                {
                    // Each detail entry is cut to 2000 characters plus "...", and only the last 60
                    // entries are shown, separated by blank lines.
                    _detailLines.Add(details.Length > 2000 ? details[..2000] + "..." : details);
                    _details.Text = string.Join("\n\n", _detailLines.TakeLast(60));
                }

                Refresh();
                // The block opens on its own once any Warning result is logged, so cautions are
                // not hidden in a collapsed list.
                if (_fail > 0)
                    View.IsExpanded = true;
            }

            private void Refresh()
            {
                // For example, two done, one Error and a pending "read" placeholder give "3
                // actions | OPEN    read | 1 review".
                var parts = new List<string> { $"{Count} actions" };
                if (_pending.Count > 0)
                    parts.Add(_pending[^1].Item.Text ?? string.Empty);
                if (_open > 0)
                    parts.Add($"{_open} review{(_open == 1 ? string.Empty : "s")}");
                if (_fail > 0)
                    parts.Add($"{_fail} caution{(_fail == 1 ? string.Empty : "s")}");
                _summary.Text = string.Join(" | ", parts);
                // Adds the caution style to the summary while any Warning result exists and
                // removes it otherwise.
                _summary.Classes.Set(Controls.Theme.CautiousText, _fail > 0);
            }

            /// <summary>
            /// Gives the summary first and then every log line, placeholders included, in on-screen
            /// order; TranscriptLines uses these lines for actions rows.
            /// </summary>
            public IEnumerable<string> Lines =>
                new[] { _summary.Text ?? string.Empty }.Concat(
                    _log.Children.OfType<SelectableTextBlock>().Select(i => i.Text ?? string.Empty));
        }

        // One answer = one transcript row.
        private sealed partial class Answer
        {
            private readonly StreamingMarkdown _markdown;
            private Func<string> _copyText;
            private readonly Border _row;
        }
    }
}
