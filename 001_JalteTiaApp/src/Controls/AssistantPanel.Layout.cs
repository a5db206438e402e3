/*
 * Builds the assistant panel's visual tree in code and keeps the approval area's height in check.
 * BuildLayout assembles a four-row grid. The rows hold a tab header that starts hidden, an overlay
 * panel of message, history and knowledge views, the approval area from BuildRequestArea, and the
 * composer footer. It also wires clicks, a tunneling key handler and size-change handlers. Both
 * builders store the header, footer and approval blocks in fields that UpdateRequestAreaMaxHeight
 * later measures. ShowChat either hands off to a terminal or shows the chat view, seeding an empty
 * transcript with a greeting and example buttons.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.App.Services;
using JalteTia.Assistant.GallebexCode;
using JalteTia.IO;

namespace JalteTia.App.Controls;

/// <summary>
/// The Assistant side panel: a multi-tab chat page driving Gallebex Code.
/// </summary>
public sealed partial class AssistantPanel : UserControl, IAsyncDisposable
{
    /// <summary>
    /// Builds a stretched button with centred content, adding one extra style class when accent is
    /// true; the click handler drops the sender and args and just invokes onClick.
    /// </summary>
    private static Button CreateListButton(string name, string text, bool accent, Action onClick)
    {
        Button result = new Button()
        {
            Name = name,
            Content = text,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        if (accent)
            result.Classes.Add(UiTaskScheduler.qd());
        result.Click += (_, _) => onClick();
        return result;
    }

    private Task ConnectAsync()
    {
        // Passes AppendSetupOutput as the callback for each output line, with a default token that
        // never signals cancellation.
        return this.Setup.ConnectAsync(new Action<string?>(this.AppendSetupOutput), default(CancellationToken));
    }

    private void ShowChat()
    {
        // Hidden before the terminal check, so the setup input stays hidden whichever surface ends
        // up shown.
        setupInput.IsVisible = false;
        // The terminal replaces the chat only when it is preferred, allowed by the environment and
        // StartTerminal reports success; a false result falls through to the chat view.
        if (this.PreferTerminal && this.environment.AllowTerminal && this.StartTerminal())
        {
            return;
        }
        ShowSurface(this.chatView);
        // Only an empty transcript gets the greeting and examples, so showing the chat again does
        // not add them twice.
        if (this.messagesPanel.Children.Count == 0)
        {
            string text = UiTaskScheduler.aDX();
            string? authDescription = this.Setup.AuthDescription;
            // The auth description is wrapped between two extra strings only when it is non-null;
            // otherwise the greeting text is used alone.
            AppendNote(text + ((authDescription != null) ? (UiTaskScheduler.aDx() + authDescription + UiTaskScheduler.eR()) : string.Empty), false,
                UiTaskScheduler.aDY());
            AddExamples();
        }
        this.promptBox.Focus();
    }

    private void AddExamples()
    {
        // The caption and every example button go into one stack that is appended as a single
        // transcript entry.
        StackPanel stackPanel = new StackPanel()
        {
            Name = UiTaskScheduler.aDy(),
            Margin = new Avalonia.Thickness(0d, 4d, 0d, 6d)
        };
        stackPanel.Children.Add(new TextBlock()
        {
            Text = UiTaskScheduler.aDZ(),
            Classes =
            {
                UiTaskScheduler.Qq(),
                UiTaskScheduler.Pc()
            },
            Margin = new Avalonia.Thickness(2d, 0d, 0d, 4d)
        });
        for (int i = 0; i < Examples.Length; i++)
        {
            // Copied to a per-iteration local so each click handler sends its own example rather
            // than a shared loop value.
            string text = Examples[i];
            Icon icon = new Icon()
            {
                Kind = UiTaskScheduler.aDz(),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Avalonia.Thickness(8d, 0d, 0d, 0d)
            };
            DockPanel.SetDock(icon, Dock.Right);
            Button button = new Button()
            {
                Name = UiTaskScheduler.adA()
                     + (i + 1),
                Classes =
                {
                    UiTaskScheduler.ada()
                }
            };
            DockPanel content = new DockPanel();
            content.Children.Add(icon);
            content.Children.Add(new TextBlock()
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            });
            button.Content = content;
            Button button2 = button;
            ToolTip.SetTip(button2, UiTaskScheduler.aBt());
            button2.Click += delegate
            {
                // The send is started without awaiting, so the prompt is cleared and refocused at
                // once while sending continues.
                _ = this.SendAsync(text);
                this.promptBox.Text = string.Empty;
                this.promptBox.Focus();
            };
            stackPanel.Children.Add(button2);
        }
        AppendMessage(stackPanel);
    }

    private void SetDoing(string? text)
    {
        // Only the status text is stored here; RefreshDoingLine decides what the indicator shows,
        // and DoingText reports this value only while the indicator is visible.
        this.turnStatus = text;
        RefreshDoingLine();
    }

    /// <summary>What Gallebex is doing right now, or null while the indicator is hidden.</summary>
    public string? DoingText => this.doingLine.IsVisible ? this.turnStatus : null;

    /// <summary>
    /// Keeps the last maxLength characters, e.g. "abcdef" with 3 gives "def"; text no longer than
    /// the limit is returned unchanged. A negative maxLength makes Substring throw.
    /// </summary>
    private static string Tail(string text, int maxLength)
    {
        if (text.Length > maxLength)
            return text.Substring(text.Length - maxLength);
        return text;
    }

    private Control BuildLayout()
    {
        // Tab buttons must exist before the First lookups below, which throw if no entry for
        // History or Chat was created.
        CreateTabButtons();
        newChatButton = IconButton(UiTaskScheduler.adB(),
            UiTaskScheduler.adb(),
            UiTaskScheduler.hL());
        newChatButton.Click += OnNewConversationClicked;
        this.terminalTabButton = this.tabs.First((TabEntry t) => t.Tab == AssistantTab.History).Button;
        Button chatTabButton = this.tabs.First((TabEntry t) => t.Tab == AssistantTab.Chat).Button;
        DockPanel dockPanel = new DockPanel();
        dockPanel.Children.Add(chatTabButton);
        dockPanel.Children.Add(this.tabTitle);
        DockPanel content = dockPanel;
        DockPanel.SetDock(chatTabButton, Dock.Left);
        // The header holds the chat tab button docked left, with the title filling the rest, and
        // starts hidden.
        this.tabHeader = new Border()
        {
            Name = UiTaskScheduler.adC(),
            Classes = { UiTaskScheduler.adc() },
            Child = content,
            IsVisible = false
        };
        this.questionBorder.Child = this.BuildRequestArea();
        // Same object as tabHeader, later stored as requestHeader so its height counts toward the
        // reserved space.
        Border border = this.tabHeader;
        this.zoomGhostButton.Click += this.OnZoomToGhostClicked;
        this.sendButton.Click += this.OnSendClicked;
        this.attachButton.Click += (_, _) => _ = PickAttachmentsAsync();
        this.WireComposer();
        this.WireEditLastShortcut();
        // Tunnel routing lets OnInputKeyDown see keys before the text box itself handles them;
        // events already marked handled are skipped.
        this.promptBox.AddHandler(KeyDownEvent, this.OnInputKeyDown, RoutingStrategies.Tunnel, handledEventsToo: false);
        var leftButton = IconButton(UiTaskScheduler.adD(),
            UiTaskScheduler.@add(), UiTaskScheduler.adE());
        leftButton.Click += OnOptionsClicked;
        var leftGroup = new StackPanel()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2d,
            Children = { leftButton, modelHint }
        };
        DockPanel.SetDock(leftGroup, Dock.Left);
        this.chipPanel.Margin = new Avalonia.Thickness(6d, 0d);
        var stackPanel = new StackPanel()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6d
        };
        stackPanel.Children.Add(attachButton);
        stackPanel.Children.Add(sendButton);
        DockPanel.SetDock(stackPanel, Dock.Right);
        // As the last child, the chip panel fills whatever width remains between the options group
        // on the left and the attach/send buttons on the right.
        var dockPanel2 = new DockPanel()
        {
            Children = { leftGroup, stackPanel, this.chipPanel }
        };
        Border inputBorder = new Border()
        {
            Name = UiTaskScheduler.ade(),
            Classes =
            {
                UiTaskScheduler.adF()
            },
            Child = new StackPanel()
            {
                Spacing = 2d,
                Children =
                {
                    this.promptBox,
                    dockPanel2
                }
            }
        };
        TextBlock textBlock = new TextBlock()
        {
            Name = UiTaskScheduler.adf(),
            Text = UiTaskScheduler.adG(),
            Classes =
            {
                UiTaskScheduler.Qq(),
                UiTaskScheduler.Pc()
            },
            TextWrapping = TextWrapping.Wrap,
            Margin = new Avalonia.Thickness(2d, 0d)
        };
        var stackPanel2 = new StackPanel()
        {
            Name = UiTaskScheduler.adg(),
            Margin = new Avalonia.Thickness(6d, 2d, 6d, 4d),
            Spacing = 4d
        };
        // Children stack top to bottom in this order, so the hint, status, queue, attachments and
        // completion sit above the input border, with the caption text below it.
        stackPanel2.Children.Add(this.hintBorder);
        stackPanel2.Children.Add(this.doingLine);
        stackPanel2.Children.Add(this.queuePanel);
        stackPanel2.Children.Add(this.attachmentStrip);
        stackPanel2.Children.Add(this.completionBorder);
        stackPanel2.Children.Add(this.editorHeader);
        stackPanel2.Children.Add(this.suggestionBorder);
        stackPanel2.Children.Add(this.planToggle);
        stackPanel2.Children.Add(inputBorder);
        stackPanel2.Children.Add(textBlock);
        StackPanel content3 = stackPanel2;
        EnableDrop(content3);
        BuildVoice();
        // Stored so UpdateRequestAreaMaxHeight can subtract the header and footer heights.
        this.requestHeader = border;
        this.requestFooter = content3;
        Grid content4 = new Grid()
        {
            Name =
            UiTaskScheduler.adH(),
            RowDefinitions = new RowDefinitions(UiTaskScheduler.Rb()),
            ClipToBounds = true
        };
        // All children overlap in one cell, later ones drawn over earlier ones, so which view
        // shows depends on visibility set elsewhere.
        Panel content5 = new Panel()
        {
            ClipToBounds = true,
            Children =
            {
                this.messagesScroll,
                this.jumpToNewest,
                Conversation(),
                BuildHistoryPane(),
                CreateKnowledgeView()
            }
        };
        // Row order is header, content, approval area, footer; the row sizes come from the
        // RowDefinitions string above.
        Grid.SetRow(border, 0);
        Grid.SetRow(content5, 1);
        Grid.SetRow(questionBorder, 2);
        Grid.SetRow(content3, 3);
        content4.Children.Add(border);
        content4.Children.Add(content5);
        content4.Children.Add(questionBorder);
        content4.Children.Add(content3);
        // Grid size changes and footer size changes both go to handlers that can recompute the
        // approval area's limit.
        content4.SizeChanged += OnPanelSizeChanged;
        content3.SizeChanged += OnInputSizeChanged;
        return content4;
    }

    private void UpdateRequestAreaMaxHeight()
    {
        // Before the first layout pass the chat view has zero height, and the method leaves the
        // current limit unchanged.
        double available = chatView.Bounds.Height;
        if (available <= 0d)
            return;
        double headerHeight = ((requestHeader?.Bounds.Height) ?? 0d);
        double footerHeight = ((requestFooter?.Bounds.Height) ?? 0d);
        double margins = (questionBorder.Margin.Top + questionBorder.Margin.Bottom);
        double chrome = (questionBorder.Padding.Top + questionBorder.Padding.Bottom
                       + questionBorder.BorderThickness.Top + questionBorder.BorderThickness.Bottom + 2d);
        // Reserved space counts the header, footer and the approval border's outer margins. Chrome
        // adds its padding, borders and 2 px of slack.
        double reserved = headerHeight + footerHeight + margins;
        double blocksHeight = chrome + ((approvalTopBlock?.Bounds.Height) ?? 0d)
                           + ((approvalBottomBlock?.Bounds.Height) ?? 0d);
        double minHeight = blocksHeight + 28d;
        // Worked example: available 800, reserved 208 and MinMessagesHeight 120 give min(472, 480)
        // = 472. The second bound keeps the area at or below 60% of the chat view.
        double maxHeight = System.Math.Min(available - reserved - MinMessagesHeight, available * 0.6);
        // The floor wins over the cap: with chrome 12 and blocks 100 the floor is 140. The heading
        // and buttons plus 28 px of scroll room always fit, even if the messages get less space.
        questionBorder.MaxHeight = System.Math.Max(minHeight, maxHeight);
    }

    private Control BuildRequestArea()
    {
        Button button = CreateActionButton(UiTaskScheduler.adh(), UiTaskScheduler.adI(), true, new Action(this.OnApproveClicked));
        Button cancelButton = CreateActionButton(UiTaskScheduler.adi(), UiTaskScheduler.adJ(), false, new Action(this.OnDenyClicked));
        // Unlike approve and deny, this button is kept in a field and carries one more style class
        // and a tooltip.
        this.approveAlwaysButton = CreateActionButton(UiTaskScheduler.adj(), UiTaskScheduler.adK(), false, new Action(this.OnApproveAlwaysClicked));
        this.approveAlwaysButton.Classes.Add(UiTaskScheduler.rb());
        ToolTip.SetTip(approveAlwaysButton, UiTaskScheduler.adk());
        DockPanel dockPanel = new DockPanel();
        DockPanel.SetDock(this.approvalHeading, Dock.Right);
        this.approvalHeading.VerticalAlignment = VerticalAlignment.Top;
        this.approvalHeading.Margin = new Avalonia.Thickness(6d, 1d, 0d, 0d);
        dockPanel.Children.Add(this.approvalHeading);
        dockPanel.Children.Add(this.approvalTitle);
        StackPanel stackPanel = new StackPanel()
        {
            Spacing = 2d
        };
        stackPanel.Children.Add(dockPanel);
        stackPanel.Children.Add(this.approvalHint);
        // Heading row and hint form the top block; the approve/deny/always buttons with thumbnails
        // and preview form the bottom block.
        StackPanel requirementBlock = stackPanel;
        DockPanel dockPanel2 = new DockPanel();
        dockPanel2.Children.Add(this.zoomGhostButton);
        dockPanel2.Children.Add(this.approvalPreviewText);
        DockPanel actionRow2 = dockPanel2;
        DockPanel.SetDock(zoomGhostButton, Dock.Right);
        this.zoomGhostButton.Margin = new Avalonia.Thickness(6d, 0d, 0d, 0d);
        this.zoomGhostButton.VerticalAlignment = VerticalAlignment.Top;
        WrapPanel content = new WrapPanel()
        {
            Name = UiTaskScheduler.adL(),
            Margin = new Avalonia.Thickness(0d, 4d, 0d, 0d),
            Children = { button, cancelButton, approveAlwaysButton }
        };
        StackPanel content2 = new StackPanel()
        {
            Spacing = 2d,
            Children = { approvalThumbnails, actionRow2, content }
        };
        StackPanel buttonBlock = content2;
        approvalSummary.Margin = new Avalonia.Thickness(6d, 4d);
        // The shared scroller holds the summary, steps and body, and sits between the two blocks.
        ScrollViewer content3 = this.approvalScroll;
        StackPanel content4 = new StackPanel()
        {
            Children =
            {
                this.approvalSummary,
                this.approvalStepsPanel,
                this.approvalBody
            }
        };
        content3.Content = content4;
        Border scrollBorder = new Border()
        {
            Classes =
            {
                UiTaskScheduler.adl()
            },
            Child = this.approvalScroll
        };
        // These two blocks are the ones UpdateRequestAreaMaxHeight measures to build its minimum
        // height.
        this.approvalTopBlock = requirementBlock;
        this.approvalBottomBlock = buttonBlock;
        requirementBlock.SizeChanged += OnTranscriptSizeChanged;
        buttonBlock.SizeChanged += OnScrollerSizeChanged;
        // Top and bottom blocks are docked first; the scroll border is added last so it fills the
        // space left between them.
        DockPanel content5 = new DockPanel();
        DockPanel.SetDock(requirementBlock, Dock.Top);
        DockPanel.SetDock(buttonBlock, Dock.Bottom);
        content5.Children.Add(requirementBlock);
        content5.Children.Add(buttonBlock);
        content5.Children.Add(scrollBorder);
        return content5;
    }

    /// <summary>
    /// Width-only changes are ignored because the limit depends only on heights.
    /// </summary>
    private void UpdateOnHeightChange(SizeChangedEventArgs e)
    {
        if (e.HeightChanged)
            UpdateRequestAreaMaxHeight();
    }

    /// <summary>
    /// Action buttons share one style class, a 72 px minimum width and a 6 px right margin that
    /// spaces them inside the wrap panel; accent adds one more class.
    /// </summary>
    private static Button CreateActionButton(string name, string text, bool accent, Action onClick)
    {
        Button result = new Button()
        {
            Name = name,
            Content = text,
            Classes =
            {
                UiTaskScheduler.qE()
            },
            Margin = new Avalonia.Thickness(0d, 0d, 6d, 2d),
            MinWidth = 72d,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        if (accent)
            result.Classes.Add(UiTaskScheduler.qd());
        result.Click += delegate
        {
            onClick();
        };
        return result;
    }
}
