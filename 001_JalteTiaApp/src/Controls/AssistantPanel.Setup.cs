using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.Assistant.GallebexCode;
using JalteTia.Assistant.Mcp;

namespace JalteTia.App.Controls;

/// <summary>
/// The assistant dock: an AI build chat plus a Gallebex Code terminal, switched
/// by a mode selector.
///
/// <para>Until <see cref="Setup"/> is ready, the panel shows the setup steps,
/// one action at a time, with the console's words underneath. Only once the
/// setup is ready does the chat or terminal behind them come to life.</para>
/// </summary>
public sealed partial class AssistantPanel : UserControl, IAsyncDisposable
{
    public AssistantSetup Setup => setup;

    /// <summary>
    /// The headless Gallebex Code session, or null while there is none.
    /// </summary>
    public HeadlessSession? Session => session;

    public event EventHandler? CloseRequested
    {
        add => closeRequested += value;
        remove => closeRequested -= value;
    }

    public event Action<AssistantMode>? ModeChanged
    {
        add => modeChanged += value;
        remove => modeChanged -= value;
    }

    /// <summary>
    /// Undoes everything the assistant changed.
    /// </summary>
    public Func<string>? UndoAll
    {
        get => workingDirectory;
        set => workingDirectory = value;
    }

    /// <summary>
    /// Which model the assistant is asked to use.
    /// </summary>
    public string? Model
    {
        get => selectedModel;
        set => selectedModel = value;
    }

    /// <summary>
    /// Whether the panel opens in the terminal rather than the chat.
    /// </summary>
    public bool PreferTerminal
    {
        get => terminalMode;
        set => terminalMode = value;
    }

    /// <summary>
    /// The chat transcript's words, on every kind of message, rounded to half
    /// points and kept between <see cref="MinChatFontSize"/> and <see cref="MaxChatFontSize"/>.
    /// <para>This never writes a file: whoever owns the settings picks the number up from <see cref="ChatFontSizeChanged"/>.</para>
    /// </summary>
    public double ChatFontSize
    {
        get => chatFontSize;
        set
        {
            // Rounds to the nearest half point before clamping, so 13.3 becomes 13.5 and 13.2
            // becomes 13.0. A value that rounds to the current size changes nothing and raises no
            // event.
            double next = Math.Clamp(Math.Round(value * 2) / 2, MinChatFontSize, MaxChatFontSize);
            if (next == chatFontSize) return;

            chatFontSize = next;
            // Sets the inherited font size on the transcript panel, so every message that does not
            // set its own size picks up the new one.
            TextElement.SetFontSize(messagesPanel, next);

            // Reads the derived long-message size and collapsed height once, after the new size is
            // stored, so each bubble gets values based on the new size.
            double longOutput = LongMessageFont;
            double collapsed = CollapsedHeight;
            // File lists and diffs are tagged "Files" or "Diff" and keep their own sizing. Every
            // other bordered bubble is resized.
            foreach (Border bubble in messagesPanel.Children.OfType<Border>().Where(b => !(b.Tag is "Files" or "Diff")))
            {
                // A bubble may wrap its stack in another panel (but not a StackPanel) whose first
                // child is the StackPanel. In that case the inner stack is used; otherwise the
                // bubble's own child is used.
                Control? content = bubble.Child is Panel { Children: [StackPanel inner, ..] } and not StackPanel
                    ? inner
                    : bubble.Child;
                // Only a stack whose first child is a selectable text body holds long output.
                // Other bubble shapes are left alone.
                if (content is StackPanel { Children: [SelectableTextBlock body, ..] })
                {
                    body.FontSize = longOutput;
                    // An infinite MaxHeight marks a body that is expanded. It stays unbounded, and
                    // only collapsed bodies take the new collapsed height.
                    if (!double.IsInfinity(body.MaxHeight))
                        body.MaxHeight = collapsed;
                }
            }

            // Raised only after the size and every bubble are updated, so a listener that saves
            // the size sees the panel already in its new state.
            chatFontSizeChanged?.Invoke(next);
        }
    }

    public event Action<double>? ChatFontSizeChanged
    {
        add => chatFontSizeChanged += value;
        remove => chatFontSizeChanged -= value;
    }

    public event Action? UndockRequested
    {
        add => undockRequested += value;
        remove => undockRequested -= value;
    }

    public event Action? GallebexBrowserRequested
    {
        add => gallebexBrowserRequested += value;
        remove => gallebexBrowserRequested -= value;
    }

    public event Action? MaximizeRequested
    {
        add => maximizeRequested += value;
        remove => maximizeRequested -= value;
    }

    public bool IsFloating
    {
        get => floating;
        set
        {
            floating = value;
            undockItem.Header = value ? AssistantStrings.DockBackItem : AssistantStrings.UndockMenuItem;
            maximizeItem.IsVisible = !value;
        }
    }

    public bool IsMaximized
    {
        get => maximized;
        set
        {
            maximized = value;
            maximizeItem.Header = value ? AssistantStrings.RestoreItem : AssistantStrings.MaximizeMenuItem;
        }
    }

    public bool IsChatVisible => chatView.IsVisible;

    public bool IsTerminalVisible => terminalHost.IsVisible;

    /// <summary>
    /// Which surface is showing over the panel - the chat or the terminal.
    /// </summary>
    public AssistantMode Mode
    {
        // Clamped to 0 because SelectedIndex is -1 while nothing is selected, and that maps to the
        // first mode.
        get => (AssistantMode)Math.Max(0, modeSelector.SelectedIndex);
        set
        {
            // The flag is raised around the change so that the selection handler can tell a change
            // set through code from a user's pick. ChooseMode does not set it.
            suppressModeEvents = true;
            modeSelector.SelectedIndex = (int)value;
            suppressModeEvents = false;
        }
    }

    /// <summary>
    /// What the panel is waiting on, as a title and the object waited on: a plan,
    /// then an approval, a question, a table review, a running request and
    /// finally a result card. Null while nothing is pending.
    /// </summary>
    internal (string Title, object Waiting)? PendingCard =>
        pendingPlan is not null ? (AssistantStrings.PlanCardTitle, pendingPlan)
        : pendingApproval is not null ? (questionBorder.Classes.Contains("DeleteConfirm") ? AssistantStrings.ConfirmDeleteTitle : AssistantStrings.ConfirmMoveTitle, pendingApproval)
        : pendingQuestion is not null ? (AssistantStrings.QuestionCardTitle, pendingQuestion)
        : pendingTableReview is not null ? (AssistantStrings.TableReviewTitle, pendingTableReview)
        : turnCancellation is not null ? (AssistantStrings.AssistantBusy, turnCancellation)
        : restoreCard is not null ? (AssistantStrings.ResultCardTitle, restoreCard)
        : null;

    public void ChooseMode(AssistantMode mode)
    {
        modeSelector.SelectedIndex = (int)mode;
    }

    /// <summary>
    /// Puts the text in the status line, which shows only for a problem, and
    /// in the hover text of the status light.
    /// </summary>
    public void SetStatus(string text, bool problem = false)
    {
        terminalStatus.Text = text;
        // The text is always stored, but the line shows only for a problem. The tooltip still
        // carries ordinary messages when a status light exists.
        terminalStatus.IsVisible = problem;
        if (statusIcon is not null)
            ToolTip.SetTip(statusIcon, text);
    }

    /// <summary>
    /// The last thing <see cref="SetStatus"/> was asked to say.
    /// </summary>
    public string StatusText => terminalStatus.Text;

    /// <summary>
    /// The items of the panel's menu, in the order they were created.
    /// </summary>
    internal IReadOnlyList<MenuItem> MenuItems => flyoutItems;

    /// <summary>
    /// Clicks the menu item with the given name, if it is visible and enabled.
    /// </summary>
    internal void ClickMenuItem(string name)
    {
        // Throws if no item has that name. Names come from CreateMenuItem, so every menu item made
        // there can be found.
        MenuItem item = flyoutItems.First(m => m.Name == name);
        if (item.IsVisible && item.IsEnabled)
            item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
    }

    private MenuItem CreateMenuItem(string name, string header, Action action)
    {
        var item = new MenuItem { Name = name, Header = header };
        item.Click += (_, _) => action();
        // Kept in creation order, which is the order MenuItems reports.
        flyoutItems.Add(item);
        return item;
    }

    public Task RefreshAsync() => Setup.RefreshAsync(default);

    private void ShowSurface(Control surface)
    {
        setupView.IsVisible = surface == setupView;
        chatView.IsVisible = surface == chatView;
        terminalHost.IsVisible = surface == terminalHost;
        // The chat's input controls and actions follow the chat's visibility once they exist.
        // Before they are built, only the three surfaces are switched.
        if (chatControls is not null && chatActions is not null)
        {
            chatControls.IsVisible = chatView.IsVisible;
            chatActions.IsVisible = chatView.IsVisible;
        }
    }

    private Control BuildSetupView()
    {
        var intro = new TextBlock { Text = AssistantStrings.SetupIntro, TextWrapping = TextWrapping.Wrap };
        intro.Classes.Add(AssistantStrings.LeadClass);

        var scroller = new ScrollViewer
        {
            Name = AssistantStrings.SetupViewName,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };

        var column = new StackPanel { Margin = new Thickness(10, 8), Spacing = 10 };
        column.Children.Add(intro);
        column.Children.Add(setupPanel);
        column.Children.Add(setupTitle);
        column.Children.Add(setupProgress);
        column.Children.Add(setupSteps);
        column.Children.Add(setupDetails);
        column.Children.Add(setupInput);

        scroller.Content = column;
        return scroller;
    }

    private void RenderSetup()
    {
        int step = Setup.Step;
        // A failure at install or at a later step marks the current step as broken rather than
        // current.
        bool failed = Setup.Stage is SetupStage.InstallFailed or SetupStage.Failed;

        setupPanel.Children.Clear();
        // Three steps are numbered from 1. Steps below the current one show as done, and steps
        // above it are muted.
        for (int i = 1; i <= 3; i++)
        {
            bool done = step > i;
            bool broken = failed && step == i;

            var badge = new Border
            {
                Child = new TextBlock
                {
                    Text = done ? AssistantStrings.DoneMark
                        : broken ? AssistantStrings.FailedMark
                        : i.ToString(CultureInfo.InvariantCulture),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            badge.Classes.Add(AssistantStrings.StepBadgeClass);
            badge.Classes.Set(AssistantStrings.DoneClass, done);
            badge.Classes.Set(AssistantStrings.FailedClass, broken);
            badge.Classes.Set(AssistantStrings.CurrentClass, step == i && !broken);

            var label = new TextBlock
            {
                Text = stepNames[i - 1],
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = step == i ? FontWeight.SemiBold : (FontWeight)normalWeight,
            };
            if (step < i)
                label.Classes.Add(AssistantStrings.MutedClass);

            setupPanel.Children.Add(new StackPanel
            {
                Name = $"{AssistantStrings.StepNamePrefix}{i}",
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children = { badge, label },
            });
        }

        setupTitle.Text = Setup.Message;
        setupTitle.Classes.Set(AssistantStrings.ErrorClass, failed);
        setupProgress.IsVisible = Setup.IsBusy;
        setupProgress.IsIndeterminate = Setup.IsBusy;
        setupLog.Text = Setup.Details;
        // Details are offered only when present and once work has stopped, and the expander always
        // starts closed after each render.
        setupDetails.IsVisible = Setup.Details != null && !Setup.IsBusy;
        setupDetails.IsExpanded = false;

        setupSteps.Children.Clear();
        switch (Setup.Stage)
        {
            case SetupStage.NotInstalled:
            case SetupStage.InstallFailed:
                AddInstallActions();
                break;
            case SetupStage.SignedOut:
                AddSignInActions();
                break;
            case SetupStage.SigningIn:
                setupSteps.Children.Add(CreateListButton(AssistantStrings.SigningInActionName, AssistantStrings.SigningInActionText, false, CancelSignIn));
                break;
            case SetupStage.NotConnected:
                setupSteps.Children.Add(CreateListButton(AssistantStrings.ConnectButtonName, AssistantStrings.ConnectButtonText, true, Connect));
                setupSteps.Children.Add(SetupHint(AssistantStrings.ConnectHint));
                break;
            case SetupStage.Failed:
                // A general failure repeats the actions of the step it happened on. Past sign-in,
                // that means retrying the connection.
                if (step == 1)
                    AddInstallActions();
                else if (step == 2)
                    AddSignInActions();
                else
                    setupSteps.Children.Add(CreateListButton(AssistantStrings.ConnectButtonName, AssistantStrings.ConnectButtonText, true, Retry));
                break;
            case SetupStage.Ready:
                // Setup is ready: the setup view is left as it is, and the preferred surface is
                // shown only if neither the chat nor the terminal is already up.
                if (!chatView.IsVisible && !terminalHost.IsVisible)
                    ShowPreferredSurface();
                // Returns early so that no "check again" button is added and the visible surface
                // is not replaced by the setup view.
                return;
        }

        bool working = Setup.Stage is SetupStage.Checking or SetupStage.Installing or SetupStage.SigningIn or SetupStage.Connecting;
        // While a step is running, no "check again" button is offered.
        if (!working)
            setupSteps.Children.Add(CreateListButton(AssistantStrings.CheckAgainName, AssistantStrings.CheckAgainText, false, CheckAgain));

        // Any stage other than ready takes the panel back to the setup view, even if a chat or
        // terminal was showing.
        if (chatView.IsVisible || terminalHost.IsVisible)
            ShowSurface(setupView);
    }

    private void AddInstallActions()
    {
        setupSteps.Children.Add(CreateListButton(AssistantStrings.InstallButtonName, AssistantStrings.InstallButtonText, true, Install));
        setupSteps.Children.Add(CreateListButton(AssistantStrings.InstallManuallyName, AssistantStrings.InstallManuallyText, false, InstallManually));
        setupSteps.Children.Add(SetupHint(AssistantStrings.InstallHint));
    }

    private void AddSignInActions()
    {
        setupSteps.Children.Add(CreateListButton(AssistantStrings.SignInButtonName, AssistantStrings.SignInButtonText, true, SignIn));
        setupSteps.Children.Add(CreateListButton(AssistantStrings.SignInManuallyName, AssistantStrings.SignInManuallyText, false, SignInManually));
        setupSteps.Children.Add(SetupHint(AssistantStrings.SignInHint));
    }

    private static TextBlock SetupHint(string text)
    {
        var hint = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        hint.Classes.Add(AssistantStrings.MutedClass);
        hint.Classes.Add(AssistantStrings.HintClass);
        return hint;
    }
}
