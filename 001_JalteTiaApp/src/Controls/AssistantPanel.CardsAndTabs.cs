/*
 * Builds and drives the panel's interactive pieces: approval thumbnails, an embedded terminal,
 * plan decisions, restore-point buttons with a confirmation card, table review edits and the tab
 * strip. Pending user decisions are held in pendingApproval, pendingPlan and pendingTableReview,
 * and the public methods answer them through TrySetResult, so an answer given when nothing is
 * pending does nothing. Restore handling depends on three delegates set from outside:
 * CaptureRestorePoint makes a point when a button is built, CheckRestorePoint counts the steps
 * that would be undone, and RestoreToPoint performs the restore and returns the note text. Tab
 * selection records activeTab and switches which view is visible.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using JalteTia.App.Services;
using JalteTia.Assistant.Mcp;
using JalteTia.Assistant.Terminal;

namespace JalteTia.App.Controls;

public sealed partial class AssistantPanel : UserControl, IAsyncDisposable
{
    private void ShowApprovalThumbnails(IReadOnlyList<byte[]> thumbnails)
    {
        // Clearing first makes each call replace the previous set; a null list counts as empty and
        // leaves the strip hidden.
        approvalThumbnails.Children.Clear();
        foreach (var png in thumbnails ?? Array.Empty<byte[]>())
        {
            // Each PNG is shown in a 96 by 68 box, and Uniform stretch keeps its aspect ratio
            // inside that box.
            var image = new Image
            {
                Width = 96,
                Height = 68,
                Stretch = Stretch.Uniform,
                Source = new Bitmap(new MemoryStream(png))
            };
            var frame = new Border
            {
                Child = image,
                Margin = new Thickness(0, 0, 4, 4),
                BorderThickness = new Thickness(1)
            };
            // Binding to resource observables, rather than assigning brushes once, lets the frame
            // colours follow later resource changes.
            frame.Bind(Border.BackgroundProperty, frame.GetResourceObservable(cpk.iqh.VI()));
            frame.Bind(Border.BorderBrushProperty, frame.GetResourceObservable(cpk.iqh.rD()));
            approvalThumbnails.Children.Add(frame);
        }
        // The strip is visible only when at least one thumbnail was added.
        approvalThumbnails.IsVisible = approvalThumbnails.Children.Count > 0;
    }

    public int ApprovalThumbnailCount => approvalThumbnails.Children.Count;

    public bool IsApprovalPending => pendingApproval != null;

    /// <summary>
    /// With no approval pending this does nothing, and once a decision is set, later calls cannot
    /// change it.
    /// </summary>
    public void Decide(ApprovalDecision decision) => pendingApproval?.TrySetResult(decision);

    private Control CreateTerminalView()
    {
        var back = new Button
        {
            Name = cpk.iqh.aEd(),
            Content = cpk.iqh.aEE()
        };
        back.Classes.Add(cpk.iqh.rb());
        // Back only switches the surface to the chat; it does not stop the terminal process.
        back.Click += (_, _) => ShowSurface(chatView);
        var hint = SetupHint(cpk.iqh.aEe());
        var header = new StackPanel
        {
            Margin = new Thickness(6, 2),
            Spacing = 2
        };
        header.Children.Add(back);
        header.Children.Add(hint);
        var view = new DockPanel
        {
            Name = cpk.iqh.aEF()
        };
        // The header is docked to the top and the terminal frame is added last, so it fills the
        // remaining space.
        DockPanel.SetDock(header, Avalonia.Controls.Dock.Top);
        view.Children.Add(header);
        var frame = new Border
        {
            Child = terminalView
        };
        frame.Classes.Add(cpk.iqh.aEf());
        view.Children.Add(frame);
        return view;
    }

    private bool StartTerminal()
    {
        // The terminal needs Windows and a configured path; false tells the caller that no
        // terminal was shown.
        if (!OperatingSystem.IsWindows() || Setup.GallebexPath is not { } path)
            return false;
        try
        {
            workspace.Prepare();
            // The pseudo console starts with the view's current grid size, so its columns and rows
            // match what is drawn.
            var process = ConPtyProcess.Start(path, workspace.TerminalArguments(), workspace.Folder, terminalView.Screen.Columns, terminalView.Screen.Rows);
            terminalProcess = process;
            process.Output += OnTerminalOutput;
            terminalView.Input = process.Write;
            terminalView.GridResized += ResizeTerminal;
            // The continuation runs on the default scheduler rather than the UI thread, and it
            // passes the process so TerminalExited knows which run ended.
            process.Exited.ContinueWith(exited => TerminalExited(process, exited), TaskScheduler.Default);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or Win32Exception)
        {
            AppendNote(cpk.iqh.aEG() + ex.Message, true, null);
            return false;
        }
        // The surface switches and takes focus only after a successful start.
        ShowSurface(terminalHost);
        terminalView.Focus();
        return true;
    }

    private void ResizeTerminal(int columns, int rows)
    {
        if (OperatingSystem.IsWindows())
            terminalProcess?.Resize(columns, rows);
    }

    private void StopTerminal()
    {
        var process = terminalProcess;
        // A null process means no terminal is running or it has already been stopped, so repeated
        // calls return early.
        if (process == null || !OperatingSystem.IsWindows())
            return;
        // The field and the input hook are cleared before disposal so the view stops writing to,
        // or resizing, a disposed process.
        terminalProcess = null;
        terminalView.Input = null;
        terminalView.GridResized -= ResizeTerminal;
        process.Dispose();
    }

    public bool IsPlanPending => pendingPlan != null;

    public void ApprovePlan()
    {
        // When there are alternatives, approving picks the recommended one or else the first
        // alternative's Id. For example, with no recommendation and alternatives A and B, A is
        // chosen.
        if (currentPlan is { Alternatives.Count: > 0 } plan)
        {
            ChoosePlan(plan.Recommended ?? plan.Alternatives[0].Id);
            return;
        }
        pendingPlan?.TrySetResult(new PlanDecision(PlanChoice.Approve, null, null));
    }

    public void CancelPlan() => pendingPlan?.TrySetResult(new PlanDecision(PlanChoice.Cancel, null, null));

    public void ChoosePlan(string alternative) => pendingPlan?.TrySetResult(new PlanDecision(PlanChoice.Approve, null, alternative));

    public void AdjustPlan(string text)
    {
        var pending = pendingPlan;
        // Blank text is ignored and the plan stays pending; other text is trimmed before it is
        // passed on.
        if (pending != null && !string.IsNullOrWhiteSpace(text))
            pending.TrySetResult(new PlanDecision(PlanChoice.Adjust, text.Trim(), null));
    }

    /// <summary>
    /// Returns null instead of throwing when the bytes cannot be read as an image.
    /// </summary>
    private static Bitmap? LoadBitmap(byte[] data)
    {
        try
        {
            using var stream = new MemoryStream(data);
            return new Bitmap(stream);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException)
        {
            return null;
        }
    }

    public Func<object>? CaptureRestorePoint
    {
        get => captureSnapshot;
        set => captureSnapshot = value;
    }

    public Func<object, RestoreCheck?>? CheckRestorePoint
    {
        get => checkRestore;
        set => checkRestore = value;
    }

    public Func<object, bool, string>? RestoreToPoint
    {
        get => restoreSnapshot;
        set => restoreSnapshot = value;
    }

    private Button? CreateRestoreButton()
    {
        var point = CaptureRestorePoint?.Invoke();
        // No button is made when nothing was captured or no restore delegate is set. The counter
        // advances only when a button is made, so names are numbered 1, 2, 3 without gaps.
        if (point == null || RestoreToPoint == null)
            return null;
        var index = ++checkpointCount;
        var content = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 4
        };
        content.Children.Add(new Icon
        {
            Kind = cpk.iqh.aEH(),
            Width = 12, Height = 12
        });
        content.Children.Add(new TextBlock
        {
            Text = cpk.iqh.aEh(),
            VerticalAlignment = VerticalAlignment.Center
        });
        var button = new Button
        {
            Name = $"{cpk.iqh.aEg()}{index}",
            Content = content,
            Tag = point
        };
        button.Classes.Add(cpk.iqh.rb());
        button.Classes.Add(cpk.iqh.qE());
        button.Classes.Add(cpk.iqh.Pc());
        ToolTip.SetTip(button, cpk.iqh.aEI());
        button.Click += (_, _) => RequestRestore(point);
        return button;
    }

    /// <summary>
    /// Collects the Tag of every Button under messagesPanel whose Tag is set, in logical tree
    /// order, so any such button in the messages counts as a restore point.
    /// </summary>
    internal IReadOnlyList<object> RestorePoints
        => [.. messagesPanel.GetLogicalDescendants().OfType<Button>().Where(b => b.Tag != null).Select(b => b.Tag!)];

    public bool IsRestoreConfirmPending => restoreCard != null;

    public void RequestRestore(object point)
    {
        // Any earlier confirmation card is removed first, so at most one is shown.
        HideRestoreConfirm();
        if (IsBusy)
        {
            AppendNote(cpk.iqh.aEi(), false, cpk.iqh.aEJ());
            return;
        }
        var check = CheckRestorePoint?.Invoke(point);
        // Without a check result, the restore runs at once with no prompt; if RestoreToPoint is
        // also missing, a fixed note is shown instead.
        if (check == null)
        {
            AppendNote(RestoreToPoint?.Invoke(point, false) ?? cpk.iqh.aEj(), false, cpk.iqh.aEJ());
            return;
        }
        // When no user steps would be lost, the restore runs without asking, whatever the
        // assistant step count.
        if (check.UserSteps == 0)
        {
            AppendNote(RestoreToPoint!.Invoke(point, false), false, cpk.iqh.aEJ());
            return;
        }
        // Counts other than 1 become the number plus a suffix, and exactly 1 uses a fixed text.
        // For example, 3 assistant steps give "3" followed by the suffix. The assistant part is
        // added to the question only when that count is above zero.
        var assistantSteps = check.AssistantSteps != 1 ? $"{check.AssistantSteps}{cpk.iqh.aEK()}" : cpk.iqh.aEk();
        var userSteps = check.UserSteps != 1 ? $"{check.UserSteps}{cpk.iqh.aEL()}" : cpk.iqh.aEl();
        var question = cpk.iqh.aEM() + userSteps
            + (check.AssistantSteps > 0 ? cpk.iqh.aEm() + assistantSteps : string.Empty)
            + cpk.iqh.aEN();
        // The true flag marks this as the confirming button, which ConfirmRestore finds through
        // IsConfirmButton.
        var yes = CreateActionButton(cpk.iqh.aEn(), cpk.iqh.aEO(), true, () => RestoreConfirmed(point));
        var no = CreateActionButton(cpk.iqh.aEo(), cpk.iqh.qM(), false, HideRestoreConfirm);
        var buttons = new WrapPanel();
        buttons.Children.Add(yes);
        buttons.Children.Add(no);
        var body = new StackPanel
        {
            Spacing = 4
        };
        body.Children.Add(new TextBlock
        {
            Name = cpk.iqh.aEp(),
            Text = question,
            TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeight.SemiBold
        });
        body.Children.Add(buttons);
        var card = new Border
        {
            Name = cpk.iqh.aEP(),
            Child = body
        };
        card.Classes.Add(cpk.iqh.aCQ());
        card.Classes.Add(cpk.iqh.aDb());
        restoreCard = card;
        CloseBlocks();
        AppendMessage(restoreCard);
    }

    public void ConfirmRestore(bool yes)
    {
        if (restoreCard == null)
            return;
        // Raising Click on the matching button runs the same handler as a real click; First throws
        // if no button matches.
        var button = restoreCard.GetLogicalDescendants().OfType<Button>().First(b => IsConfirmButton(b) == yes);
        button.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
    }

    private void HideRestoreConfirm()
    {
        var card = restoreCard;
        if (card != null)
        {
            messagesPanel.Children.Remove(card);
            restoreCard = null;
        }
    }

    public bool IsTableReviewPending => pendingTableReview != null;

    public void ConfirmTable()
    {
        // Confirming needs readTableReview; without it the review stays pending.
        var read = readTableReview;
        if (read != null)
            pendingTableReview?.TrySetResult(read());
    }

    public bool EditTableCell(int row, int column, string value)
    {
        var cells = tableCells;
        // Out-of-range or missing cells return false instead of throwing; the bounds come from the
        // two-dimensional array.
        if (cells == null || row < 0 || column < 0 || row >= cells.GetLength(0) || column >= cells.GetLength(1))
            return false;
        cells[row, column].Text = value;
        return true;
    }

    public IReadOnlyList<IReadOnlyList<string>> TableCells
        => readTableReview?.Invoke().Rows ?? Array.Empty<IReadOnlyList<string>>();

    /// <summary>
    /// A cancelled review reports false with no rows, plus the optional comment.
    /// </summary>
    public void CancelTable(string? comment = null)
        => pendingTableReview?.TrySetResult(new TableReviewResult(false, Array.Empty<IReadOnlyList<string>>(), comment));

    public Action? OpenOptions
    {
        get => openSettings;
        set => openSettings = value;
    }

    public AssistantTab CurrentTab => activeTab;

    public bool HasHistoryNews => historyNewsDot.IsVisible;

    private void CreateTabButtons()
    {
        var chat = new Button
        {
            Name = cpk.iqh.aEQ(),
            Content = cpk.iqh.aEq()
        };
        chat.Classes.Add(cpk.iqh.rb());
        chat.Classes.Add(cpk.iqh.qE());
        ToolTip.SetTip(chat, cpk.iqh.aEE());
        chat.Click += (_, _) => ShowTab(AssistantTab.Chat);
        tabs.Add(new TabEntry(AssistantTab.Chat, chat, new TextBlock()));

        var glyph = new Panel();
        glyph.Children.Add(new Icon
        {
            Kind = cpk.iqh.aEr()
        });
        // The news dot shares a Panel with the icon, and its right alignment and negative margin
        // place it at the icon's top-right corner.
        glyph.Children.Add(historyNewsDot);
        var history = new Button
        {
            Name = cpk.iqh.aER(),
            Content = glyph
        };
        history.Classes.Add(cpk.iqh.PC());
        history.Classes.Add(cpk.iqh.Pc());
        historyNewsDot.HorizontalAlignment = HorizontalAlignment.Right;
        historyNewsDot.Margin = new Thickness(0, -2, -3, 0);
        ToolTip.SetTip(history, cpk.iqh.aES());
        history.Click += (_, _) => ShowTab(AssistantTab.History);
        tabs.Add(new TabEntry(AssistantTab.History, history, new TextBlock()));
        // Chat is the tab selected at start.
        SelectTab(AssistantTab.Chat);
    }

    private void SelectTab(AssistantTab tab)
    {
        activeTab = tab;
        foreach (var entry in tabs)
            entry.Button.Classes.Set(cpk.iqh.aEs(), entry.Tab == tab);
        // tabTitles must have an entry for every tab passed here, or the indexer throws.
        tabTitle.Text = tabTitles[tab];
        if (tabHeader != null)
            tabHeader.IsVisible = tab != AssistantTab.Chat;
    }

    public void ShowTab(AssistantTab tab)
    {
        // The history list is rebuilt on every visit, and the visit clears the news dot.
        if (tab == AssistantTab.History)
        {
            RefreshHistoryList();
            historyNewsDot.IsVisible = false;
        }
        // The knowledge list is filled on first display only; if filling adds nothing, it is tried
        // again on the next visit.
        if (tab == AssistantTab.Knowledge
            && knowledgeView is ScrollViewer { Content: StackPanel list }
            && list.Children.Count == 0)
        {
            FillKnowledge(list);
        }
        SelectTab(tab);
        messagesScroll.IsVisible = tab == AssistantTab.Chat;
        // The jump-to-newest button belongs to the chat scroll, so it is hidden on the other tabs.
        if (tab != AssistantTab.Chat)
            jumpToNewest.IsVisible = false;
        if (historyPane != null)
            historyPane.IsVisible = tab == AssistantTab.History;
        if (knowledgeView != null)
            knowledgeView.IsVisible = tab == AssistantTab.Knowledge;
        if (settingsView != null)
            settingsView.IsVisible = tab == AssistantTab.Settings;
    }

    private void ShowHistoryNews()
    {
        // The dot is raised only when the history tab is not already being viewed.
        if (activeTab != AssistantTab.History)
            historyNewsDot.IsVisible = true;
    }

    private Control CreateKnowledgeView()
    {
        var list = new StackPanel
        {
            Name = cpk.iqh.aEt(),
            Margin = new Thickness(8),
            Spacing = 6
        };
        var view = new ScrollViewer
        {
            Name = cpk.iqh.aET(),
            IsVisible = false,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = list
        };
        // Keeping the view lets ShowTab find its inner StackPanel through pattern matching.
        knowledgeView = view;
        return view;
    }
}
