using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using JalteTia.App.Services;
using JalteTia.App.Services.Voice;
using JalteTia.Assistant.GallebexCode;

namespace JalteTia.App.Controls;

/// <summary>
/// The AI assistant's view.
/// </summary>
public sealed partial class AssistantPanel : UserControl, IAsyncDisposable
{
    // Model ids behind the picker entries, same order.
    private static readonly string?[] ModelIds =
        [null, "gallebex-sonnet-4-6", "gallebex-opus-4-8"];

    public static readonly string[] Examples =
        [string.Empty, string.Empty, string.Empty, string.Empty];

    /// <summary>What the knowledge tab lists: the bundled knowledge base, by topic.</summary>
    private static void FillKnowledge(StackPanel list)
    {
        var topics = KnowledgeTopics(AssistantKnowledge.Sources());
        list.Children.Add(new TextBlock
        {
            Name = "KnowledgeCount",
            Text = $"{topics.Count} topics, compiled into the app. Ask about any of them in plain language.",
            TextWrapping = TextWrapping.Wrap, Classes = { "dim" },
        });
        // Topic names are numbered from 1 in sorted order, so adding a topic renames the ones
        // after it.
        for (var i = 0; i < topics.Count; i++)
        {
            var (file, title, summary) = topics[i];
            list.Children.Add(new Border
            {
                Name = $"Topic{i + 1}", Classes = { "topic" },
                Child = new StackPanel { Spacing = 2, Children =
                {
                    new TextBlock { Text = title, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
                    new TextBlock { Text = summary, Classes = { "dim", "xs" }, TextWrapping = TextWrapping.Wrap },
                } },
            });
        }
    }

    /// <summary>
    /// The knowledge base's topics, sorted. Pure, so it's provable without an Avalonia UI
    /// session: one row per topic file, named by its "name:" line when it has one, else by
    /// its file name.
    /// </summary>
    internal static IReadOnlyList<(string File, string Title, string Summary)> KnowledgeTopics(
        IReadOnlyDictionary<string, string> sources)
    {
        var rows = new List<(string File, string Title, string Summary)>();
        foreach (var (name, text) in sources)
        {
            // Ordinal comparison, so only the exact lowercase prefix and extension match, whatever
            // the culture.
            if (!name.StartsWith("knowledge/topics/", StringComparison.Ordinal)
                || !name.EndsWith(".md", StringComparison.Ordinal))
                continue;
            string? title = null, aka = string.Empty;
            // Only the header block is scanned: the first line is skipped, and scanning ends at
            // the first line starting with '#'. CRLF files are handled by trimming '\r'.
            foreach (var line in text.Split('\n').Skip(1).Select(l => l.TrimEnd('\r'))
                .TakeWhile(l => !l.StartsWith('#')))
            {
                if (line.StartsWith("name:", StringComparison.Ordinal)) title = line[5..].Trim();
                else if (line.StartsWith("aka:", StringComparison.Ordinal)) aka = line[4..].Trim();
            }
            title ??= Path.GetFileNameWithoutExtension(name);
            // The summary comes from the first "# " heading anywhere in the file. Without one, the
            // title with its hyphens turned into spaces is used.
            var first = text.Split('\n').Select(l => l.TrimEnd('\r'))
                .FirstOrDefault(l => l.StartsWith("# ", StringComparison.Ordinal));
            var summary = first == null ? title.Replace('-', ' ') : first[2..].Trim();
            rows.Add((name, title, summary));
        }
        // Rows are sorted ordinally, so the order stays the same across machines and cultures.
        return rows.OrderBy(r => r.File, StringComparer.Ordinal).ToList();
    }

    private static readonly string[] modelTags = ["", "sonnet", "opus"];

    /// <summary>The page shown for each tab, by name.</summary>
    private static readonly Dictionary<AssistantTab, string> panelForTab = new()
    {
        [AssistantTab.Chat] = "ChatPage", [AssistantTab.History] = "HistoryPage",
        [AssistantTab.Knowledge] = "KnowledgePage", [AssistantTab.Settings] = "SettingsPage",
    };

    private Control Conversation()
    {
        var sessionsHeading = new TextBlock { Text = string.Empty, FontWeight = FontWeight.SemiBold };
        var sessionsHint = new TextBlock
        {
            Text = string.Empty, TextWrapping = TextWrapping.Wrap, Classes = { "dim", "xs" },
        };
        var action = new Button
        {
            Name = string.Empty, Classes = { string.Empty }, Content = string.Empty,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        ToolTip.SetTip(action, string.Empty);
        action.Click += OnSettingsActionClick;
        var modelHeading = new TextBlock { Text = string.Empty, FontWeight = FontWeight.SemiBold };
        var modelHint = new TextBlock
        {
            Text = string.Empty, TextWrapping = TextWrapping.Wrap, Classes = { "dim", "xs" },
        };
        modelSelector.HorizontalAlignment = HorizontalAlignment.Stretch;
        var fill = new ScrollViewer
        {
            Name = string.Empty,
            IsVisible = false,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new StackPanel
            {
                Margin = new Thickness(8), Spacing = 6,
                Children =
                {
                    sessionsHeading,
                    sessions,
                    sessionsHint,
                    new Separator { Margin = new Thickness(0, 4) },
                    modelHeading,
                    modelSelector,
                    modelHint,
                    new Separator { Margin = new Thickness(0, 4) },
                    action,
                },
            },
        };
        // The scroll viewer is kept in a field so other code can show it later; it starts hidden.
        settingsView = fill;
        return fill;
    }

    /// <summary>
    /// The dictation pipeline. Null disables voice entirely — no button, no key.
    /// </summary>
    public Dictation? Dictation
    {
        get => dictation;
        set
        {
            // Unsubscribe from the old pipeline before swapping it in, so a replaced Dictation can
            // no longer write into this panel.
            if (dictation is not null)
            {
                dictation.Changed -= OnDictationChanged;
                dictation.Transcribed -= OnTranscribed;
                dictation.Partial -= OnPartial;
            }
            dictation = value;
            if (value is not null)
            {
                value.Changed += OnDictationChanged;
                value.Transcribed += OnTranscribed;
                value.Partial += OnPartial;
            }
            // Visibility follows the pipeline, so with a null pipeline there is no button.
            // OnInputKey also returns early in that case, so the key does nothing either.
            micButton.IsVisible = value is not null;
            RefreshVoice();
        }
    }

    /// <summary>
    /// Send once, automatically, the moment an answer has been transcribed. Off by default:
    /// the answer is left in the box to be read first, which is what you want the first few
    /// times and almost never afterwards. A stop you asked for always sends regardless,
    /// because pressing the key is already the "I have finished" — a second click to confirm
    /// would be a second chance to say it.
    /// </summary>
    public bool VoiceAutoSend
    {
        get => voiceAutoSend;
        set { voiceAutoSend = value; RefreshVoiceTips(); }
    }

    /// <summary>
    /// Hold the key to talk and let go to transcribe, instead of pressing once to start and
    /// once to finish. The mode most voice entry works in, and the one you want when the
    /// answer is short: holding to talk means silences are free, so the end pause can be
    /// short without ending an answer early.
    /// </summary>
    public bool VoicePushToTalk
    {
        get => voicePushToTalk;
        set => voicePushToTalk = value;
    }

    /// <summary>
    /// The key that drives it, as the Options field reads it ("Ctrl+Space"). Parsed on
    /// assignment — not on every keystroke, and a nonsense value falls back to the default
    /// rather than leaving voice without any way to start it.
    /// </summary>
    public string VoiceShortcutText
    {
        get => voiceShortcut.ToString();
        set
        {
            // The fallback "Ctrl+Space" is assumed to parse, hence the null-forgiving operator.
            // This keeps voiceShortcut non-null after any assignment.
            voiceShortcut = VoiceShortcut.Parse(value) ?? VoiceShortcut.Parse("Ctrl+Space")!;
            RefreshVoiceTips();
        }
    }

    /// <summary>
    /// Status text for the voice bar, as API data. The ui-test style checker can only read
    /// elements by Avalonia Name, but the progress bar has none (it exists only while
    /// something is happening) and its label is plain inline text in the logical tree — so
    /// this is where a title-bar proof of a mid-session message gets its ground truth.
    /// </summary>
    public string? VoiceStatus => voiceBar.IsVisible ? voiceStatus.Text : null;

    private void BuildVoice()
    {
        // The button stays hidden until the Dictation setter makes it visible.
        micButton.IsVisible = false;    // till a pipeline arrives
        RefreshVoiceTips();
        micButton.Click += OnMicClick;

        var download = IconButton("DownloadSpeech", "Cancel", "Stop downloading speech recognition");
        download.Click += OnCancelDownload;
        DockPanel.SetDock(download, Dock.Right);
        DockPanel.SetDock(voiceMeter, Dock.Left);
        voiceMeter.Margin = new Thickness(0, 0, 8, 0);
        // Dock order matters. The button and meter take the right and left edges first, and the
        // status text, added last, fills the rest.
        voiceBar.Children.AddRange(new Control[] { download, voiceMeter, voiceStatus });

        AttachedToVisualTree += OnAttached;
        DetachedFromVisualTree += OnDetached;
    }

    /// <summary>
    /// The tooltip depends on AutoStop, VoiceAutoSend and the shortcut, so each setter of those
    /// calls this again.
    /// </summary>
    private void RefreshVoiceTips() =>
        ToolTip.SetTip(micButton,
            "Voice input: the first start downloads the speech recognition model" +
            (dictation?.AutoStop ?? false
                ? ". Just stop talking and it " + (VoiceAutoSend ? "sends" : "stops")
                : "" + (VoiceAutoSend ? ", then sends" : "") + "") +
            $". Press {VoiceShortcut.Describe(voiceShortcut)} to start and stop hands-free" +
            ". Esc cancels. It runs on your machine.");

    /// <summary>Press for a turn of dictation, exactly as clicking the button does.
    /// Nothing to do until a pipeline is wired.</summary>
    public Task ToggleDictationAsync() =>
        dictation is not null && micRow.IsVisible ? dictation.ToggleAsync() : Task.CompletedTask;

    /// <summary>Abandon a turn of dictation without keeping what has been recognised.
    /// What was already typed in the draft is left alone.</summary>
    public void CancelDictation()
    {
        // Read before Cancel, because cancelling moves the state back to Idle and the draft could
        // then no longer be restored.
        var stopping = dictating && dictation?.State is DictationState.Listening or DictationState.Transcribing;
        dictation?.Cancel();
        if (stopping)
        {
            // The partial text is mirrored into the box as it arrives; the final
            // transcript is thrown away, so put back what was already typed.
            promptBox.Text = dictationBefore + dictationAfter;
            // The caret goes back to where dictation started, which is the end of the text that
            // preceded it.
            promptBox.CaretIndex = dictationBefore.Length;
        }
        dictating = false;
        enterDictation = false;
        voiceBar.IsVisible = false;
    }

    private void OnInputKey(object? sender, KeyEventArgs e)
    {
        var d = dictation;
        // Keys are ignored while the panel is hidden or the mic row is hidden, so an off-screen
        // panel never starts recording.
        if (d is null || !IsEffectivelyVisible || !micRow.IsVisible) return;

        // Esc while the recorder is still listening throws the take away.
        if (e.Key == Key.Escape && d.State == DictationState.Listening)
        {
            CancelDictation();      // forget it — putting the old text back, not editing it
            e.Handled = true;
            return;
        }
        // Enter while the recorder is still listening ends the dictation, and what was
        // recognised sends once the model has finished with it. Only while the panel has the
        // keyboard, so a panel left open on screen cannot hijack a key meant elsewhere.
        if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None
            && d.State == DictationState.Listening && IsKeyboardFocusWithin)
        {
            enterDictation = true;
            e.Handled = true;
            // The returned task is not awaited, because the key handler has to return at once. The
            // transcript arrives later through Transcribed.
            d.StopAsync();
            return;
        }
        if (!VoiceShortcut.Matches(voiceShortcut, e.Key, e.KeyModifiers)) return;

        // Handled is set before the mode check, so the shortcut never reaches the TextBox in
        // either mode.
        e.Handled = true;       // don't also type a space / put a control character in the box
        if (VoicePushToTalk)
        {
            // Auto repeat says the key is down — which it is, and listening already — so only
            // the first press starts anything.
            if (!holdingKey && d.State == DictationState.Idle)
            {
                holdingKey = true;
                d.StartAsync(false);
            }
        }
        else d.ToggleAsync();
    }

    private void OnInputKeyUp(object? sender, KeyEventArgs e)
    {
        var d = dictation;
        // Only the key is compared, not the modifiers. Releasing Space while Ctrl is already up
        // still ends the hold.
        if (!VoicePushToTalk || !holdingKey || e.Key != voiceShortcut.Key || d is null) return;
        holdingKey = false;
        e.Handled = true;
        d.StopAsync();
    }

    /// <summary>
    /// Event handlers may run on any thread. All three marshal to the UI thread before touching
    /// controls.
    /// </summary>
    private void OnDictationChanged()
    {
        // Changed also fires from the recorder's worker thread; the Avalonia object model
        // only takes kindness from its own.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(RefreshVoice);
            return;
        }
        RefreshVoice();
    }

    private void RefreshVoice()
    {
        var d = dictation;
        if (d is null) { voiceBar.IsVisible = false; return; }

        var key = VoiceShortcut.Describe(voiceShortcut);
        // Only the first Listening notice after a turn starts takes the snapshot. Later Changed
        // events, such as level updates, must not re-split a box that already holds partial text.
        if (d.State == DictationState.Listening && !dictating)
        {
            // Hold back the text that was already in the box, so the transcript reads
            // where the cursor started rather than arriving at the end.
            var draft = promptBox.Text ?? string.Empty;
            // CaretIndex can lag behind a Text that was just replaced, so it is clamped to keep
            // both slices inside the draft. With "abcdef" and the caret at 3, the draft splits
            // into "abc" and "def".
            var cut = Math.Clamp(promptBox.CaretIndex, 0, draft.Length);
            dictationBefore = draft[..cut];
            dictationAfter = draft[cut..];
            dictating = true;
            promptBox.Focus();
        }
        else if (d.State == DictationState.Idle)
        {
            dictating = false;
            // A failed turn must not leave the Enter-to-send request armed, or a later, unrelated
            // transcript would send by itself.
            if (d.Problem is not null) enterDictation = false;
        }
        micButton.Classes.Set("recording", d.State == DictationState.Listening);

        // The meter is indeterminate only while transcribing, since no progress figure exists
        // then. The default branch clears the flag again explicitly.
        voiceMeter.IsIndeterminate = d.State == DictationState.Transcribing;
        switch (d.State)
        {
            case DictationState.Downloading:
                voiceMeter.IsVisible = true;
                voiceMeter.Value = d.DownloadProgress;
                // DownloadProgress is a 0..1 fraction; the format multiplies it by 100 and shows
                // no decimals, so 0.437 reads as "44%".
                voiceStatus.Text = $"Downloading speech recognition — {SpeechModels.ById(d.ModelId).Label.ToLowerInvariant()}, " +
                                   $"{d.DownloadProgress * 100:0}%. The first use only";
                voiceStatus.Classes.Set("error", false);
                voiceBar.IsVisible = true;
                break;
            case DictationState.Listening:
                voiceMeter.IsVisible = true;
                voiceMeter.Value = d.Level;
                voiceStatus.Text = VoicePushToTalk && holdingKey ? "Listening — let go of the key when you have finished"
                    : d.AutoStop ? "Listening — stops by itself when you pause. Use the key or button to end it now."
                    : $"Listening — press {key} when you have finished";
                voiceStatus.Classes.Set("error", false);
                voiceBar.IsVisible = true;
                break;
            case DictationState.Transcribing:
                voiceMeter.IsVisible = true;
                voiceStatus.Text = "Turning your speech into text";
                voiceStatus.Classes.Set("error", false);
                voiceBar.IsVisible = true;
                break;
            default:
                voiceMeter.IsIndeterminate = false;
                // When Idle carries a Problem, the bar stays up as an error message. With no
                // Problem, the bar hides.
                if (d.Problem is { } problem)
                {
                    voiceMeter.IsVisible = false;
                    voiceStatus.Text = problem;
                    voiceStatus.Classes.Set("error", true);
                    voiceBar.IsVisible = true;
                }
                else voiceBar.IsVisible = false;
                break;
        }
    }

    private void OnPartial(string text)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            // The posted closure calls back into this method, and on the UI thread it then passes
            // the access check.
            Dispatcher.UIThread.Post(() => OnPartial(text));
            return;
        }
        // Partials that arrive after the turn has ended or been cancelled are dropped, so they
        // cannot overwrite the restored or final text.
        if (!dictating || dictation?.IsActive != true) return;
        ShowDictation(text);
    }

    /// <summary>Put the dictation so far between what was already in the box.</summary>
    private void ShowDictation(string recognised)
    {
        var before = dictationBefore;
        var after = dictationAfter;
        // A space is added only where the neighbouring text lacks whitespace. With "move" before,
        // "the door" recognised and "now" after, the result is "move the door now". An empty
        // recognition adds nothing at all, not even spaces.
        var joined = recognised.Length == 0 ? string.Empty
            : (before.Length > 0 && !char.IsWhiteSpace(before[^1]) ? " " : string.Empty) + recognised
              + (after.Length > 0 && !char.IsWhiteSpace(after[0]) ? " " : string.Empty);
        promptBox.Text = before + joined + after;
        // Park the cursor where the take ended, so a typed remark carries straight on.
        promptBox.CaretIndex = before.Length + joined.Length;
    }

    private void OnTranscribed(string sentence)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => OnTranscribed(sentence));
            return;
        }
        ShowDictation(sentence);
        dictating = false;
        voiceBar.IsVisible = false;

        // Enter during listening forces a send even when auto-send is off. The flag is cleared
        // before sending so it applies to this one transcript only.
        var send = VoiceAutoSend || enterDictation;
        enterDictation = false;
        if (send) SendAsync(promptBox.Text ?? string.Empty);
        else promptBox.Focus();
    }

    private void OnDrop(object? sender, DragEventArgs e)
    {
        // Only entries with a local path are kept. If none remain, the event is left unhandled for
        // other handlers.
        var paths = e.DataTransfer.TryGetFiles()?.Select(f => f.TryGetLocalPath()).OfType<string>().ToList()
                    ?? new List<string>();
        if (paths.Count > 0)
        {
            e.Handled = true;
            AttachFiles(paths);
        }
    }

    private void OnContextChanged(object? sender, EventArgs e) => RefreshContext();

    private void OnRetryClick(object? sender, RoutedEventArgs e) => RetryAsync();

    private void OnModelSelected(object? sender, SelectionChangedEventArgs e)
    {
        // SelectedIndex is -1 while nothing is selected. suppressModelEvents keeps programmatic
        // changes from being written back as a user choice.
        if (!suppressModelEvents && modelSelector.SelectedIndex >= 0)
            SetConversationModel(ModelIds[modelSelector.SelectedIndex], false);
    }

    private void OnPlanModeChanged(object? sender, RoutedEventArgs e)
    {
        planBadge.IsVisible = PlanMode;
        promptBox.Watermark = PlanMode ? string.Empty : string.Empty;
    }

    private void OnDiscardDraft(object? sender, RoutedEventArgs e)
    {
        welcomeEmpty.IsVisible = false;
        promptBox.Text = string.Empty;
    }

    private void OnInputTextChanged(object? sender, TextChangedEventArgs e) => RefreshDraft();

    private void OnInputPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == TextBox.CaretIndexProperty) RefreshDraft();
    }

    /// <summary>
    /// Posted at Background priority so the focus decision runs after activation has finished
    /// laying out and routing focus.
    /// </summary>
    private void OnPanelActivated(object? sender, RoutedEventArgs e) =>
        Dispatcher.UIThread.Post(FocusDraftIfIdle, DispatcherPriority.Background);

    private void FocusDraftIfIdle()
    {
        // The chat tab is not activated while the welcome area shows an InlineSnapshotCard, or
        // while the draft already has focus.
        if (!promptBox.IsFocused && !welcome.Children.OfType<Control>().Any(c => c is InlineSnapshotCard))
            ActivateChatTab();
    }

    private void OnEditLastClick(object? sender, RoutedEventArgs e) => EditLastRequest();

    private void CancelRequest() => turnCancellation?.Cancel();
}
