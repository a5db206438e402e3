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
    private static Button CreateListButton(string name, string text, bool accent, Action onClick)
    {
        Button result = new Button()
        {
            Name = name,
            Content = text,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        // Only the accent button gets the extra style class.
        if (accent)
            result.Classes.Add(UiTaskScheduler.qd());
        result.Click += (_, _) => onClick();
        return result;
    }

    private Task ConnectAsync()
    {
        return this.Setup.ConnectAsync(new Action<string?>(this.F), default(CancellationToken));
    }

    private void ShowChat()
    {
        setupInput.IsVisible = false;
        // When a terminal is preferred, allowed and S() reports success, the chat view is not
        // shown at all.
        if (this.PreferTerminal && this.environment.AllowTerminal && this.S())
        {
            return;
        }
        a(this.chatView);
        // The greeting and example prompts are added only while the message list is empty, so
        // returning to chat does not duplicate them.
        if (this.messagesPanel.Children.Count == 0)
        {
            string text = UiTaskScheduler.aDX();
            string? authDescription = this.Setup.AuthDescription;
            // The auth description is appended only when it is known. A null description leaves
            // the greeting on its own.
            A(text + ((authDescription != null) ? (UiTaskScheduler.aDx() + authDescription + UiTaskScheduler.eR()) : string.Empty), false,
                UiTaskScheduler.aDY());
            AddExamples();
        }
        this.promptBox.Focus();
    }

    private void AddExamples()
    {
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
            // The text is copied into a loop-local variable so each button's handler sends its own
            // prompt, not the last one.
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
                // Clicking an example sends it right away and clears any draft left in the input
                // box.
                this.Setup.SendMessage(text);
                this.promptBox.Text = string.Empty;
                this.promptBox.Focus();
            };
            stackPanel.Children.Add(button2);
        }
        B(stackPanel);
    }

    private void SetDoing(string? text)
    {
        this.turnStatus = text;
        g();
    }

    /// <summary>What Gallebex is doing right now, or null while the indicator is hidden.</summary>
    public string? DoingText => this.fiU.IsVisible ? this.turnStatus : null;

    /// <summary>
    /// Keeps the last maxLength characters. For example, Tail("abcdef", 4) gives "cdef". Text no
    /// longer than the limit is returned unchanged.
    /// </summary>
    private static string Tail(string text, int maxLength)
    {
        if (text.Length > maxLength)
            return text.Substring(text.Length - maxLength);
        return text;
    }

    private Control BuildLayout()
    {
        U();
        fJg = A(UiTaskScheduler.adB(),
            UiTaskScheduler.adb(),
            UiTaskScheduler.hL());
        fJg.Click += d;
        // First throws if no tab of that kind exists, so the tab list must already hold a Term tab
        // and a Chat tab before this runs.
        this.fJG = this.tabs.First((TabEntry t) => t.Kind == TabKind.Term).Button;
        Button chatTabButton = this.tabs.First((TabEntry t) => t.Kind == TabKind.Chat).Button;
        DockPanel dockPanel = new DockPanel();
        dockPanel.Children.Add(chatTabButton);
        dockPanel.Children.Add(this.fjK);
        DockPanel content = dockPanel;
        // The chat tab is docked left, and the other last-added child fills the remaining width.
        DockPanel.SetDock(chatTabButton, Dock.Left);
        this.fjk = new Border()
        {
            Name = UiTaskScheduler.adC(),
            Classes = { UiTaskScheduler.adc() },
            Child = content,
            IsVisible = false
        };
        this.questionBorder.Child = this.BuildRequestArea();
        Border border = this.fjk;
        this.fJB.Click += this.E;
        this.fJe.Click += this.e;
        this.fJF.Click += this.F;
        this.G();
        this.H();
        // The key handler is registered for the tunnel phase, so it sees keys before the text box
        // handles them itself.
        this.promptBox.AddHandler(KeyDownEvent, this.B, RoutingStrategies.Tunnel, handledEventsToo: false);
        var leftButton = A(UiTaskScheduler.adD(),
            UiTaskScheduler.@add(), UiTaskScheduler.adE());
        leftButton.Click += f;
        var leftGroup = new StackPanel()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2d,
            Children = { leftButton, fjl }
        };
        DockPanel.SetDock(leftGroup, Dock.Left);
        this.fic.Margin = new Avalonia.Thickness(6d, 0d);
        var stackPanel = new StackPanel()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6d
        };
        stackPanel.Children.Add(fJF);
        stackPanel.Children.Add(fJe);
        DockPanel.SetDock(stackPanel, Dock.Right);
        var dockPanel2 = new DockPanel()
        {
            Children = { leftGroup, stackPanel, this.fic }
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
        stackPanel2.Children.Add(this.fiD);
        stackPanel2.Children.Add(this.fiU);
        stackPanel2.Children.Add(this.fid);
        stackPanel2.Children.Add(this.fjN);
        stackPanel2.Children.Add(this.fie);
        stackPanel2.Children.Add(this.fiF);
        stackPanel2.Children.Add(this.fIM);
        stackPanel2.Children.Add(this.fiC);
        stackPanel2.Children.Add(inputBorder);
        stackPanel2.Children.Add(textBlock);
        StackPanel content3 = stackPanel2;
        A(content3);
        W();
        // These references feed the header and footer heights into UpdateRequestAreaMaxHeight, so
        // they are set before the size handlers can fire.
        this.fJD = border;
        this.fJd = content3;
        Grid content4 = new Grid()
        {
            Name =
            UiTaskScheduler.adH(),
            RowDefinitions = new RowDefinitions(UiTaskScheduler.Rb()),
            ClipToBounds = true
        };
        Panel content5 = new Panel()
        {
            ClipToBounds = true,
            Children =
            {
                this.messagesScroll,
                this.fiW,
                E(),
                V(),
                v()
            }
        };
        // Row order is header, messages, request area, footer. It must match the row definitions
        // string given to the grid above.
        Grid.SetRow(border, 0);
        Grid.SetRow(content5, 1);
        Grid.SetRow(questionBorder, 2);
        Grid.SetRow(content3, 3);
        content4.Children.Add(border);
        content4.Children.Add(content5);
        content4.Children.Add(questionBorder);
        content4.Children.Add(content3);
        // Height changes of the whole grid and of the footer both change the space left for the
        // request area. Width-only changes are ignored by UpdateOnHeightChange.
        content4.SizeChanged += A;
        content3.SizeChanged += a;
        return content4;
    }

    private void UpdateRequestAreaMaxHeight()
    {
        double available = chatView.Bounds.Height;
        // Before the first layout pass the panel has no height, so a cap computed then would be
        // negative or zero and hide the area.
        if (available <= 0d)
            return;
        // The header and footer may not be built yet when this runs, so a missing one counts as
        // zero height.
        double headerHeight = ((fJD?.Bounds.Height) ?? 0d);
        double footerHeight = ((fJd?.Bounds.Height) ?? 0d);
        double margins = (questionBorder.Margin.Top + questionBorder.Margin.Bottom);
        // The extra 2 is added on top of padding and border so the floor does not cut off the last
        // pixel row of the blocks.
        double chrome = (questionBorder.Padding.Top + questionBorder.Padding.Bottom
                       + questionBorder.BorderThickness.Top + questionBorder.BorderThickness.Bottom + 2d);
        double reserved = headerHeight + footerHeight + margins;
        double blocksHeight = chrome + ((fJw?.Bounds.Height) ?? 0d)
                           + ((fJX?.Bounds.Height) ?? 0d);
        // The floor is the fixed requirement and button blocks plus 28 so at least a sliver of the
        // scrolling content shows between them.
        double minHeight = blocksHeight + 28d;
        // Caps the request area at 60% of the panel, and lower still when the header, the footer
        // and MinMessagesHeight need the rest. For example, with 800 available and 200 reserved,
        // this gives min(600 - MinMessagesHeight, 480).
        double maxHeight = System.Math.Min(available - reserved - MinMessagesHeight, available * 0.6);
        // The floor wins over the cap, so on a short panel the requirement and button blocks stay
        // fully visible even if the message area shrinks below MinMessagesHeight.
        questionBorder.MaxHeight = System.Math.Max(minHeight, maxHeight);
    }

    private Control BuildRequestArea()
    {
        Button button = CreateActionButton(UiTaskScheduler.adh(), UiTaskScheduler.adI(), true, new Action(this.ac));
        Button cancelButton = CreateActionButton(UiTaskScheduler.adi(), UiTaskScheduler.adJ(), false, new Action(this.aD));
        this.fJc = CreateActionButton(UiTaskScheduler.adj(), UiTaskScheduler.adK(), false, new Action(this.ad));
        this.fJc.Classes.Add(UiTaskScheduler.rb());
        ToolTip.SetTip(fJc, UiTaskScheduler.adk());
        DockPanel dockPanel = new DockPanel();
        // The dock is set before the child is added so it sits on the right, leaving the rest of
        // the row to the next child.
        DockPanel.SetDock(this.fiY, Dock.Right);
        this.fiY.VerticalAlignment = VerticalAlignment.Top;
        this.fiY.Margin = new Avalonia.Thickness(6d, 1d, 0d, 0d);
        dockPanel.Children.Add(this.fiY);
        dockPanel.Children.Add(this.fix);
        StackPanel stackPanel = new StackPanel()
        {
            Spacing = 2d
        };
        stackPanel.Children.Add(dockPanel);
        stackPanel.Children.Add(this.fJC);
        StackPanel requirementBlock = stackPanel;
        DockPanel dockPanel2 = new DockPanel();
        dockPanel2.Children.Add(this.fJB);
        dockPanel2.Children.Add(this.fJa);
        DockPanel actionRow2 = dockPanel2;
        DockPanel.SetDock(fJB, Dock.Right);
        this.fJB.Margin = new Avalonia.Thickness(6d, 0d, 0d, 0d);
        this.fJB.VerticalAlignment = VerticalAlignment.Top;
        WrapPanel content = new WrapPanel()
        {
            Name = UiTaskScheduler.adL(),
            Margin = new Avalonia.Thickness(0d, 4d, 0d, 0d),
            Children = { button, cancelButton, fJc }
        };
        StackPanel content2 = new StackPanel()
        {
            Spacing = 2d,
            Children = { fJb, actionRow2, content }
        };
        StackPanel buttonBlock = content2;
        fiy.Margin = new Avalonia.Thickness(6d, 4d);
        ScrollViewer content3 = this.fJA;
        StackPanel content4 = new StackPanel()
        {
            Children =
            {
                this.fiy,
                this.fiZ,
                this.fiz
            }
        };
        content3.Content = content4;
        Border scrollBorder = new Border()
        {
            Classes =
            {
                UiTaskScheduler.adl()
            },
            Child = this.fJA
        };
        this.fJw = requirementBlock;
        this.fJX = buttonBlock;
        // The floor depends on these two blocks, so the cap is recomputed whenever their height
        // changes (for example, when a requirement text wraps to more lines).
        requirementBlock.SizeChanged += B;
        buttonBlock.SizeChanged += b;
        DockPanel content5 = new DockPanel();
        // The docks are set before the children are added. The scroll border is added last so it
        // fills whatever height the top and bottom blocks leave.
        DockPanel.SetDock(requirementBlock, Dock.Top);
        DockPanel.SetDock(buttonBlock, Dock.Bottom);
        content5.Children.Add(requirementBlock);
        content5.Children.Add(buttonBlock);
        content5.Children.Add(scrollBorder);
        return content5;
    }

    private void UpdateOnHeightChange(SizeChangedEventArgs e)
    {
        // Skipping width-only changes keeps horizontal resizing from re-running the measurement.
        if (e.HeightChanged)
            UpdateRequestAreaMaxHeight();
    }

    /// <summary>
    /// Unlike list buttons, action buttons keep a minimum width and right/bottom margins so they
    /// wrap evenly in a WrapPanel.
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
