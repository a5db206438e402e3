/*
 * Tracks one assistant turn in the chat panel. BeginTurn clears the per-turn counters, drops the
 * previous suggestion chips and starts a one-second timer that redraws the progress line.
 * RecordToolCall adds to the call count and the tool-name list while the turn runs. FinishTurn
 * settles the turn once per BeginTurn, guarded by turnRunning: it appends a footer with the
 * summary and buttons, raises TurnCompleted with a snapshot report, and offers follow-up chips
 * built from the tool names. The static formatting and suggestion helpers need no panel state, and
 * the rest of the file exposes composer properties and wires the composer's controls and key
 * handlers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using JalteTia.App.Services;
using JalteTia.App.ViewModels;
using JalteTia.Assistant.GallebexCode;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using JalteTia.Core;

namespace JalteTia.App.Controls;

public sealed partial class AssistantPanel : UserControl, IAsyncDisposable
{
    /// <summary>
    /// Runs a filesystem action, logging an I/O or access failure instead of
    /// letting it escape.
    /// </summary>
    private static void Guarded(Action action)
    {
        // The filter catches only IOException and UnauthorizedAccessException; any other exception
        // still reaches the caller.
        try
        {
            action.Invoke();
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            AppLog.Warn("storage write failed: " + ex.Message);
        }
    }

    /// <summary>Resets the per-turn state and starts the progress timer for a new request.</summary>
    private void BeginTurn(string request)
    {
        // Kept for the turn report, and its being non-null is what lets OnComposerUpKey recall a
        // request.
        turnPrompt = request;
        // Restart zeroes the clock, so the summary and report measure only this turn; FinishTurn
        // stops it again.
        turnStopwatch.Restart();
        turnToolNames.Clear();
        turnToolCount = 0;
        turnEditCount = 0;
        turnNotes.Clear();
        replyBuffer.Clear();
        turnUsage = null;
        // Arms FinishTurn, which returns without building a footer while this is false.
        turnRunning = true;
        // Suggestions from the previous turn are removed from the transcript so they cannot be
        // picked for the new request.
        if (suggestionChips != null)
        {
            messagesPanel.Children.Remove(suggestionChips);
            suggestionChips = null;
        }
        // Only the most recent footer keeps a visible copy button; FinishTurn replaces this
        // reference with the new footer's button.
        if (lastCopyButton != null)
        {
            lastCopyButton.IsVisible = false;
        }
        // Created on the first turn and reused afterwards; each background-priority tick calls
        // RefreshDoingLine, so the elapsed seconds advance even when no new status arrives.
        elapsedTimer ??= new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => RefreshDoingLine());
        elapsedTimer.Start();
    }

    /// <summary>Counts one tool call of the running turn and records its name(s).</summary>
    private void RecordToolCall(string name, string argumentsJson)
    {
        // The count grows by one per call, while the name list may grow by several; the progress
        // line shows the count and SuggestNextSteps reads the names.
        turnToolCount++;
        turnToolNames.AddRange(ExpandToolNames(name, argumentsJson));
    }

    /// <summary>
    /// The short name of a tool call, plus the names listed in its arguments
    /// when the call is the one that carries several.
    /// </summary>
    internal static List<string> ExpandToolNames(string name, string argumentsJson)
    {
        // When the marker from cpk.iqh.aBN() occurs, everything up to two characters past its last
        // occurrence is dropped; otherwise the whole name is kept.
        string shortName = name.Contains(cpk.iqh.aBN(), StringComparison.Ordinal)
            ? name.Substring(name.LastIndexOf(cpk.iqh.aBN(), StringComparison.Ordinal) + 2)
            : name;
        List<string> names = [shortName];
        // Only the one short name equal to cpk.iqh.aBn() has its arguments read, and only when
        // they are not blank; every other call yields just its own short name.
        if (shortName != cpk.iqh.aBn() || string.IsNullOrWhiteSpace(argumentsJson))
        {
            return names;
        }
        try
        {
            // A missing property or a non-array value adds nothing, and OfType drops null entries.
            // Malformed JSON or a non-string element throws one of the exceptions caught below.
            if (JsonNode.Parse(argumentsJson)?[cpk.iqh.aBO()] is JsonArray inner)
            {
                names.AddRange(inner.Select(node => node?.GetValue<string>()).OfType<string>());
            }
        }
        catch (Exception ex) when (ex is JsonException || ex is InvalidOperationException || ex is FormatException)
        {
            // A failure is logged at info level and the names gathered so far are still returned.
            AppLog.Info(cpk.iqh.aBo() + ex.Message);
        }
        return names;
    }

    /// <summary>
    /// Settles the running turn once: stores the session id, adds the summary
    /// footer, raises <see cref="TurnCompleted"/> and offers next-step chips.
    /// </summary>
    private void FinishTurn(bool completed)
    {
        // These run before the guard, so a repeated call still clears the progress line, the
        // indicator and the timer.
        SetDoing(null);
        RemoveThinkingIndicator();
        elapsedTimer?.Stop();
        // Makes the rest of FinishTurn happen once per BeginTurn; a second call returns here.
        if (!turnRunning)
        {
            return;
        }
        turnRunning = false;
        turnStopwatch.Stop();
        ChatConversation conversation = this.conversation;
        if (conversation != null)
        {
            string sessionId = session?.SessionId;
            // Saves only when the session reports an id that differs from the stored one, so an
            // unchanged id causes no write.
            if (sessionId != null && conversation.SessionId != sessionId)
            {
                conversation.SessionId = sessionId;
                SaveConversation();
            }
        }
        currentActions?.ResolveAll();
        turnChanged = turnEditCount > 0;
        // The summary is built from the outcome, the elapsed time, the edit count and the usage
        // total when usage is known.
        string summary = FormatTurnSummary(completed, turnStopwatch.Elapsed, turnEditCount, turnUsage?.Total);

        var footer = new DockPanel
        {
            Name = cpk.iqh.aBP(),
            Margin = new Thickness(0, 0, 0, 2),
        };
        var copyButton = new Button
        {
            Name = cpk.iqh.aBp(),
            Classes = { cpk.iqh.rb(), cpk.iqh.qE(), cpk.iqh.Pc() },
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Children =
                {
                    new Icon { Kind = cpk.iqh.aBQ(), Width = 12, Height = 12 },
                    new TextBlock { Text = cpk.iqh.aBq(), VerticalAlignment = VerticalAlignment.Center },
                },
            },
        };
        ToolTip.SetTip(copyButton, cpk.iqh.aBR());
        copyButton.Click += (_, _) => CopyTurnReply();
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        actions.Children.Add(copyButton);
        // UndoTurnButton may return null. When it returns a button, inserting it at index 0 places
        // it to the left of the copy button.
        Button extra = UndoTurnButton();
        if (extra != null)
        {
            actions.Children.Insert(0, extra);
        }
        // The actions are docked right, and the summary text is added last so the DockPanel gives
        // it the remaining width to wrap in.
        DockPanel.SetDock(actions, Dock.Right);
        footer.Children.Add(actions);
        footer.Children.Add(new TextBlock
        {
            Name = cpk.iqh.aBr(),
            Text = summary,
            Classes = { cpk.iqh.Qq(), cpk.iqh.Pc() },
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        });
        AppendMessage(footer);
        // Remembered so the next BeginTurn can hide it.
        lastCopyButton = copyButton;
        RecordItem(cpk.iqh.aBS(), summary);
        ScrollToEndIfFollowing();

        // The spread expressions copy the notes and names into new collections, so the next
        // BeginTurn's Clear calls leave the report unchanged; a null prompt is reported as empty.
        turnReported?.Invoke(new AssistantTurnReport(
            turnPrompt ?? string.Empty,
            completed,
            turnStopwatch.Elapsed,
            turnEditCount,
            [.. turnNotes],
            [.. turnToolNames],
            replyBuffer.ToString().Trim(),
            turnUsage,
            EffectiveModel));

        // Passing turnEditCount > 0 as anyCompleted means the final suggestion rule fires only
        // after a turn with edits.
        IReadOnlyList<string> nextSteps = SuggestNextSteps(turnToolNames, turnEditCount > 0);
        if (nextSteps.Count > 0)
        {
            var chips = new WrapPanel
            {
                Name = cpk.iqh.aBs(),
                Margin = new Thickness(0, 2, 0, 6),
            };
            // Chip names are numbered from 1, so three suggestions produce suffixes 1, 2 and 3.
            for (int i = 0; i < nextSteps.Count; i++)
            {
                string step = nextSteps[i];
                var chip = new Button
                {
                    Name = $"{cpk.iqh.aBT()}{i + 1}",
                    Content = step,
                    Classes = { cpk.iqh.Pc() },
                    Margin = new Thickness(0, 0, 4, 4),
                };
                ToolTip.SetTip(chip, cpk.iqh.aBt());
                // Clicking a chip puts its text in the composer and focuses it without sending;
                // step is declared inside the loop, so each chip keeps its own text.
                chip.Click += (_, _) =>
                {
                    promptBox.Text = step;
                    promptBox.Focus();
                };
                chips.Children.Add(chip);
            }
            AppendMessage(chips);
            // Stored so BeginTurn can remove these chips when the next turn starts.
            suggestionChips = chips;
        }
    }

    /// <summary>Raised once per settled assistant turn.</summary>
    public event Action<AssistantTurnReport> TurnCompleted
    {
        add => turnReported += value;
        remove => turnReported -= value;
    }

    /// <summary>The one-line footer text: outcome, duration, tool-call count and, when known, tokens.</summary>
    internal static string FormatTurnSummary(bool completed, TimeSpan elapsed, int toolCalls, long? tokens = null)
    {
        // The time is rounded, not truncated: 89.6 s becomes 90, which is shown as 1 minute and 30
        // seconds. Under 60 s only seconds are shown.
        int seconds = (int)Math.Round(elapsed.TotalSeconds);
        string duration = seconds >= 60
            ? $"{seconds / 60}{cpk.iqh.aBU()}{seconds % 60}{cpk.iqh.Hr()}"
            : $"{seconds}{cpk.iqh.Hr()}";
        // Zero and one have fixed texts; two or more are written as the number followed by a
        // suffix.
        string calls = toolCalls switch
        {
            0 => cpk.iqh.aBu(),
            1 => cpk.iqh.aBV(),
            _ => $"{toolCalls}{cpk.iqh.aBv()}",
        };
        // A null, zero or negative token total leaves the token part out.
        string tokenText = tokens is long total && total > 0
            ? cpk.iqh.ah() + FormatTokens(total) + cpk.iqh.aBW()
            : string.Empty;
        return $"{(completed ? cpk.iqh.aBX() : cpk.iqh.aBw())}{cpk.iqh.Mv()}{duration}{cpk.iqh.ah()}{calls}{tokenText}";
    }

    /// <summary>A compact token count: plain below a thousand, then thousands, then millions.</summary>
    internal static string FormatTokens(long tokens)
    {
        // Examples: 999 stays "999". 2500 divides to 2.5, and Math.Round's default to-even
        // rounding gives 2 plus the thousands suffix. 999600 rounds to 1000 in thousands, not
        // millions, because the millions branch starts at 1000000.
        if (tokens < 1000)
        {
            return tokens.ToString(CultureInfo.CurrentCulture);
        }
        if (tokens < 1000000)
        {
            return Math.Round(tokens / 1000d).ToString(CultureInfo.CurrentCulture) + cpk.iqh.aBx();
        }
        return (tokens / 1e6).ToString(cpk.iqh.aBY(), CultureInfo.CurrentCulture) + cpk.iqh.aBy();
    }

    /// <summary>Follow-up suggestions derived from the tools a turn used and whether any call completed.</summary>
    internal static IReadOnlyList<string> SuggestNextSteps(IReadOnlyCollection<string> toolNames, bool anyCompleted)
    {
        // A set with ordinal comparison, so duplicate names count once and matching is
        // case-sensitive.
        HashSet<string> used = toolNames.ToHashSet(StringComparer.Ordinal);
        var suggestions = new List<string>();

        void Suggest(string label) => suggestions.Add(label);

        // Each rule suggests a step when a tool was used but its follow-up was not, and
        // suggestions keep rule order. The first rules chain: names {aBZ} yield abA, while {aBZ,
        // aBz} yield abB instead.
        if (used.Contains(cpk.iqh.aBZ()) && !used.Contains(cpk.iqh.aBz()))
        {
            Suggest(cpk.iqh.abA());
        }
        if (used.Contains(cpk.iqh.aBz()) && !used.Contains(cpk.iqh.aba()))
        {
            Suggest(cpk.iqh.abB());
        }
        if (used.Overlaps([cpk.iqh.aba(), cpk.iqh.abb(), cpk.iqh.abC()]) && !used.Contains(cpk.iqh.abc()))
        {
            Suggest(cpk.iqh.abD());
        }
        if (used.Contains(cpk.iqh.abc()) && !used.Contains(cpk.iqh.abd()))
        {
            Suggest(cpk.iqh.abE());
        }
        if (used.Contains(cpk.iqh.abd()) && !used.Contains(cpk.iqh.abe()))
        {
            Suggest(cpk.iqh.abF());
        }
        if (used.Overlaps([cpk.iqh.abf(), cpk.iqh.abG()]) && !used.Contains(cpk.iqh.abg()))
        {
            Suggest(cpk.iqh.abH());
        }
        if (used.Overlaps([cpk.iqh.abC(), cpk.iqh.abb()]) && !used.Overlaps([cpk.iqh.abh(), cpk.iqh.abI(), cpk.iqh.abc()]))
        {
            Suggest(cpk.iqh.abi());
        }
        if (used.Contains(cpk.iqh.abg()) && !used.Contains(cpk.iqh.abJ()))
        {
            Suggest(cpk.iqh.abj());
        }
        if (used.Overlaps([cpk.iqh.abh(), cpk.iqh.abI(), cpk.iqh.abc(), cpk.iqh.abK()]) && !used.Contains(cpk.iqh.abk()))
        {
            Suggest(cpk.iqh.abL());
        }
        if (used.Overlaps([cpk.iqh.abl(), cpk.iqh.abM()]) && !used.Contains(cpk.iqh.abm()))
        {
            Suggest(cpk.iqh.abN());
        }
        // With no tool names, only this rule can fire, and only when anyCompleted is true;
        // otherwise the result is empty.
        if (anyCompleted && !used.Overlaps([cpk.iqh.abn(), cpk.iqh.abe()]))
        {
            Suggest(cpk.iqh.abO());
        }
        return suggestions;
    }

    /// <summary>Up on an empty composer, while idle, recalls the last request for editing.</summary>
    private void OnComposerUpKey(object sender, KeyEventArgs e)
    {
        // All five conditions must hold. Marking the key handled keeps the TextBox from also
        // processing Up.
        if (e.Key == Key.Up && e.KeyModifiers == KeyModifiers.None && string.IsNullOrEmpty(promptBox.Text) && turnPrompt != null && !IsBusy)
        {
            e.Handled = true;
            EditLastRequest();
        }
    }

    private void WireEditLastShortcut()
    {
        // The tunnel strategy lets this handler see Up before the TextBox's own key handling moves
        // the caret.
        promptBox.AddHandler(InputElement.KeyDownEvent, new EventHandler<KeyEventArgs>(OnComposerUpKey), RoutingStrategies.Tunnel, false);
    }

    /// <summary>Refreshes the progress line: the status text, prefixed by the call count and followed by the elapsed time while a turn runs.</summary>
    internal void RefreshDoingLine()
    {
        // A null status hides the line whether or not a turn is running.
        if (turnStatus == null)
        {
            doingLine.IsVisible = false;
            return;
        }
        string line = turnStatus;
        // The call-count prefix appears only from the first tool call of a running turn.
        if (turnRunning && turnToolCount > 0)
        {
            line = $"{cpk.iqh.abo()}{turnToolCount}{cpk.iqh.ah()}{line}";
        }
        // Truncated, unlike the rounded footer time: 75.9 s shows as 1 minute 15 seconds, and
        // nothing is appended before the first full second.
        int seconds = (int)turnStopwatch.Elapsed.TotalSeconds;
        if (turnRunning && seconds >= 1)
        {
            line += seconds >= 60
                ? $"{cpk.iqh.ah()}{seconds / 60}{cpk.iqh.aBU()}{seconds % 60}{cpk.iqh.Hr()}"
                : $"{cpk.iqh.ah()}{seconds}{cpk.iqh.Hr()}";
        }
        doingLine.Text = line;
        doingLine.IsVisible = true;
    }

    /// <summary>The progress line's text, or null while it is hidden.</summary>
    public string DoingLine => doingLine.IsVisible ? doingLine.Text : null;

    /// <summary>Optional caller-wired resolver that turns a mention into context for the prompt.</summary>
    public Func<ChatMention, Task<MentionContext>> ResolveMention
    {
        get => resolveMention;
        set => resolveMention = value;
    }

    /// <summary>Optional caller-wired source of names offered for a mention kind.</summary>
    public Func<MentionKind, IReadOnlyList<string>> MentionNames
    {
        get => mentionCandidates;
        set => mentionCandidates = value;
    }

    public bool IsPlanningRequest
    {
        get => planningRequest;
        private set => planningRequest = value;
    }

    public bool PlanMode
    {
        // A null IsChecked reads as false.
        get => planToggle.IsChecked.GetValueOrDefault();
        set => planToggle.IsChecked = value;
    }

    public string ConversationModel
    {
        get => conversationModel;
        private set => conversationModel = value;
    }

    public int ContextTokens
    {
        get => contextTokens;
        private set => contextTokens = value;
    }

    /// <summary>The texts of the requests waiting to be sent.</summary>
    public IReadOnlyList<string> QueuedRequests => [.. queuedRequests.Select(request => request.Text)];

    /// <summary>The open editor panel's completions; empty while no panel is shown.</summary>
    public IReadOnlyList<string> Completions
    {
        get
        {
            // Stale items are ignored while the panel is hidden.
            if (!completionBorder.IsVisible)
            {
                return [];
            }
            return [.. completionItems.Select(item => item.Label)];
        }
    }

    public bool IsBusy => busy;

    /// <summary>Wires the mode pickers, builds the editor panel chrome and hooks the composer's events.</summary>
    private void WireComposer()
    {
        ToolTip.SetTip(modelSelector, cpk.iqh.abP());
        modelSelector.SelectionChanged += OnModelSelected;
        ToolTip.SetTip(planToggle, cpk.iqh.abp());
        planToggle.IsCheckedChanged += OnPlanModeChanged;

        var doneButton = new Button
        {
            Name = cpk.iqh.abQ(),
            Content = cpk.iqh.gS(),
            Classes = { cpk.iqh.qE(), cpk.iqh.Pc() },
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 4, 0, 0),
        };
        // The done button only hides the hint panel.
        doneButton.Click += (_, _) => hintBorder.IsVisible = false;
        hintBorder.Child = new StackPanel
        {
            Children =
            {
                new TextBlock
                {
                    Name = cpk.iqh.abq(),
                    TextWrapping = TextWrapping.Wrap,
                    Classes = { cpk.iqh.Pc() },
                },
                doneButton,
            },
        };
        completionBorder.Child = completionList;

        // Docked right so the title and editorBody stack fills the rest of editorHeader.
        Button closeButton = IconButton(cpk.iqh.abR(), cpk.iqh.oR(), cpk.iqh.abr());
        closeButton.Click += (_, _) => CloseCommandMenu();
        DockPanel.SetDock(closeButton, Dock.Right);
        editorHeader.Children.Add(closeButton);
        editorHeader.Children.Add(new StackPanel
        {
            Children =
            {
                new TextBlock
                {
                    Text = cpk.iqh.abS(),
                    Classes = { cpk.iqh.Pc(), cpk.iqh.pO() },
                },
                editorBody,
            },
        });

        // Call once: each call subscribes these handlers again and adds another close button and
        // title stack. OnInputKey uses tunnel routing, so it runs before the TextBox handles the
        // key.
        promptBox.TextChanged += OnInputTextChanged;
        promptBox.PropertyChanged += OnInputPropertyChanged;
        promptBox.AddHandler(InputElement.KeyDownEvent, new EventHandler<KeyEventArgs>(OnInputKey), RoutingStrategies.Tunnel, false);
        // Losing focus closes the command menu.
        promptBox.LostFocus += (_, _) => CloseCommandMenu();
    }
}
