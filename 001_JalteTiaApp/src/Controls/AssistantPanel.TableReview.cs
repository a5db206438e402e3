/*
 * Shows a table the assistant extracted as an editable card in the chat, waits for the user to
 * accept or rewrite it, and handles slash commands typed in the prompt box.
 * RequestTableReviewAsync builds a grid of text boxes from the request's columns, rows and
 * doubtful cells and parks a TaskCompletionSource in pendingTableReview. It also publishes
 * readTableReview and tableCells so code holding those fields can read the live edits. The card's
 * buttons, the cancellation token or a newer review resolve the wait; the card then turns
 * read-only and the shared fields are released. HandleCommandAsync empties the prompt box, runs
 * the named command, and returns text only for plan, which the caller sends on as a request.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.Text.Json;
using JalteTia.App.Services;
using JalteTia.Assistant;
using JalteTia.Assistant.GallebexCode;
using JalteTia.Assistant.Mcp;
using JalteTia.Assistant.Menus;
using JalteTia.Core;

namespace JalteTia.App.Controls;

public sealed partial class AssistantPanel : UserControl, IAsyncDisposable
{
    public async Task<TableReviewResult> RequestTableReviewAsync(
        TableReviewRequest request,
        CancellationToken cancellationToken = default)
    {
        // Only one review card can own the panel's single wait state.
        pendingTableReview?.TrySetResult(new TableReviewResult(false, Array.Empty<IReadOnlyList<string>>(), "已被新的表格走读取代"));
        // RunContinuationsAsynchronously keeps the awaiting caller's code from running inline
        // inside a button click handler or inside the TrySetResult call.
        var completion = new TaskCompletionSource<TableReviewResult>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        pendingTableReview = completion;
        if (!chatView.IsVisible)
        {
            ShowView(chatView);
        }

        var columnCount = request.Columns.Count;
        var cellGrid = new Grid { Name = "reviewGrid" };
        // A leading row-number column, then one per table column; every cell
        // column shares the width so the table reads as a spreadsheet.
        cellGrid.ColumnDefinitions = new ColumnDefinitions(
            "Auto," + string.Join(',', Enumerable.Repeat("*", columnCount)));
        // The loop runs Rows.Count + 1 times because row 0 holds the headers. For example, 3 data
        // rows give 4 auto-height row definitions.
        for (var r = 0; r <= request.Rows.Count; r++)
        {
            cellGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        }
        for (var c = 0; c < columnCount; c++)
        {
            var key = new TextBlock
            {
                Text = request.Columns[c]
            };
            key.Classes.Add("dim");
            key.Classes.Add("semibold");
            key.Margin = new Thickness(4, 0, 4, 2);
            // The header shifts right by one because column 0 is the row-number column. It stays
            // in grid row 0 by default.
            Grid.SetColumn(key, c + 1);
            cellGrid.Children.Add(key);
        }

        // Notes keyed by cell, so each flagged cell carries its reason.
        var notes = request.Doubtful.GroupBy(d => (d.Row, d.Column))
            .ToDictionary(g => g.Key, g => string.Join(" ", g.Select(n => n.Note)));
        var cells = new TextBox[request.Rows.Count, columnCount];
        for (var r = 0; r < request.Rows.Count; r++)
        {
            var index = new TextBlock
            {
                Text = (r + 1).ToString(System.Globalization.CultureInfo.InvariantCulture)
            };
            index.Classes.Add("dim");
            index.Classes.Add("small");
            index.VerticalAlignment = VerticalAlignment.Center;
            index.Margin = new Thickness(0, 0, 4, 0);
            Grid.SetRow(index, r + 1);
            cellGrid.Children.Add(index);
            for (var c = 0; c < columnCount; c++)
            {
                var cell = new TextBox
                {
                    Name = $"reviewCell{r}_{c}",
                    Text = request.Rows[r][c],
                    Tag = request.Rows[r][c]
                };
                cell.Classes.Add("review-field");
                cell.MinWidth = 64;
                cell.Margin = new Thickness(1);
                // Several notes for one cell were joined with spaces above. A cell whose joined
                // note is empty is still highlighted, but its tooltip has no detail.
                if (notes.TryGetValue((r, c), out var note))
                {
                    cell.Classes.Add("review-doubtful");
                    ToolTip.SetTip(cell, note.Length > 0 ? $"确认不了，请改正：{note}" : "确认不了，请改正");
                }
                Grid.SetRow(cell, r + 1);
                Grid.SetColumn(cell, c + 1);
                cellGrid.Children.Add(cell);
                cells[r, c] = cell;
            }
        }

        // This reads each box's current Text when it is called, so every button press returns the
        // latest edits. A null Text becomes an empty string, and the output always has Rows.Count
        // rows of columnCount strings.
        IReadOnlyList<IReadOnlyList<string>> CollectRows()
        {
            var rows = new List<IReadOnlyList<string>>(request.Rows.Count);
            for (var r = 0; r < request.Rows.Count; r++)
            {
                var row = new string[columnCount];
                for (var c = 0; c < columnCount; c++)
                {
                    row[c] = cells[r, c].Text ?? string.Empty;
                }
                rows.Add(row);
            }
            return rows;
        }

        // This hook yields a confirmed result built only from the cells, with no prompt text.
        readTableReview = () => new TableReviewResult(true, CollectRows());
        tableCells = cells;
        var prompt = new TextBox
        {
            Name = "reviewPrompt",
            Watermark = "修改方式，例如：金额第二行应为 38400.00，全文保持无衬线正文体"
        };
        prompt.Classes.Add("input");
        prompt.Margin = new Thickness(0, 4, 0, 0);

        // Distinct makes several notes on the same cell count once. For example, notes on (0,1),
        // (0,1) and (2,3) give 2.
        var doubtCount = request.Doubtful.Select(d => (d.Row, d.Column)).Distinct().Count();
        var hint = doubtCount != 0
            ? $"高亮的 {doubtCount} 格看不清，请修改；可直接编辑，或在下方写修改方式"
            : "可直接编辑任意格，或在下方写修改方式";
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        var card = new Border { Name = "tableReviewCard" };
        card.Classes.Add("composer");
        card.Child = new StackPanel
        {
            Spacing = 2,
            Children =
            {
                new TextBlock { Text = request.Title, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
                new TextBlock
                {
                    Text = string.IsNullOrEmpty(request.Source) ? string.Empty : $"源：{request.Source}",
                    IsVisible = !string.IsNullOrEmpty(request.Source),
                    Classes = { "dim", "small" },
                    TextWrapping = TextWrapping.Wrap
                },
                new TextBlock { Text = hint, Classes = { "dim", "small" }, TextWrapping = TextWrapping.Wrap },
                new ScrollViewer
                {
                    Content = cellGrid,
                    // A long table scrolls inside the panel instead of growing
                    // the card without bound.
                    MaxHeight = 320,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto
                },
                prompt,
                actions
            }
        };

        // This button resolves even when nothing was edited and the prompt is empty. TrySetResult
        // returns false once the wait has resolved, so later clicks do nothing.
        actions.Children.Add(CreateActionButton("Ctrl+Enter 重新整理", "↻", accent: true, () => completion.TrySetResult(new TableReviewResult(true, CollectRows(), prompt.Text ?? string.Empty))));
        actions.Children.Add(CreateActionButton("按此流水表生成", "✓", accent: false, () =>
        {
            // Cast flattens the two-dimensional array so that every box is checked for edits.
            if (string.IsNullOrWhiteSpace(prompt.Text) && !cells.Cast<TextBox>().Any(c => c.IsDirty()))
            {
                // Nothing added and nothing edited: there is nothing to
                // regenerate, and an empty comment must not consume the drawing.
                return;
            }
            completion.TrySetResult(new TableReviewResult(true, CollectRows(), prompt.Text ?? string.Empty));
        }));

        CloseBlocks();
        HideEmptyState();
        AppendMessage(card);

        // Disposing the registration when the method exits means a later cancellation of the token
        // no longer touches this completion. A cancelled wait throws OperationCanceledException at
        // the await.
        using var registration = cancellationToken.Register(() => completion.TrySetCanceled(cancellationToken));
        try
        {
            // A review superseded by a newer call arrives here with Confirmed false and shows the
            // interrupted label instead of throwing.
            var result = await completion.Task;
            actions.Children.Clear();
            actions.Children.Add(new TextBlock
            {
                Name = "tableReviewResult",
                Text = result.Confirmed ? "已按表生成" : "已中断",
                Classes = { "dim", "small" }
            });
            return result;
        }
        catch (OperationCanceledException)
        {
            actions.Children.Clear();
            actions.Children.Add(new TextBlock
            {
                Name = "tableReviewResult",
                Text = "表格走读已取消",
                Classes = { "dim", "small" }
            });
            // The exception is rethrown so the caller still sees the cancellation after the card
            // shows it.
            throw;
        }
        finally
        {
            // This runs on every exit path and freezes the card, so later typing cannot drift from
            // the rows already returned.
            foreach (var cell in cells)
            {
                cell.IsReadOnly = true;
            }
            prompt.IsReadOnly = true;
            // Clear the shared state only if it still belongs to this review. A newer call has
            // already replaced pendingTableReview with its own completion and resolved this one, so
            // clearing unconditionally would break the newer card's collect and table hooks.
            if (ReferenceEquals(pendingTableReview, completion))
            {
                pendingTableReview = null;
                readTableReview = null;
                tableCells = null;
            }
        }
    }

    /// <summary>
    /// The method returns null when the command is handled here. For plan it returns the argument,
    /// so the caller sends that text on as a request.
    /// </summary>
    public async Task<string?> HandleCommandAsync(string command, string argument)
    {
        // The prompt box is emptied before dispatch, so the typed text is discarded even for
        // unknown commands.
        promptBox.Text = string.Empty;
        switch (command)
        {
            case "clear":
                ShowHistory(false);
                await StartNewConversationAsync();
                AppendNote("已开始新对话。", false, "状态");
                return null;
            case "undo":
                // If UndoLastRequest is unset or returns null, a fixed status message is shown
                // instead.
                AppendNote(UndoLastRequest?.Invoke() ?? "已撤销 AI 生成的图。", false, "状态");
                return null;
            case "plan":
                // Only an empty argument shows the usage note, and IsPlanningRequest is set just
                // before the argument is returned.
                if (argument.Length == 0) { AppendNote("用法：/plan 先做什么", false, "状态"); return null; }
                IsPlanningRequest = true;
                return argument;
            case "model":
                if (argument.Length == 0)
                {
                    AppendNote($"当前模型引擎是 {EngineDisplayName(ConversationModel)}。用法：/model codex|gallebex", false, "状态");
                    return null;
                }
                // The folded argument maps to null for the default choice, to one of two engine
                // names, or to the unknown sentinel. A null value is passed on to
                // SetConversationModel as it is.
                var modelChoice = ChatComposer.Fold(argument) switch
                {
                    "default" or "默认" => null,
                    "codex" => "codex",
                    "gallebex" => "gallebex",
                    _ => "unknown"
                };
                // The sentinel stops an unrecognized name before it can change the conversation
                // model.
                if (modelChoice == "unknown") { AppendNote($"unknown model engine: {argument}", true, "状态"); return null; }
                SetConversationModel(modelChoice, persistConversation: true);
                return null;
            case "help":
                AppendNote(HelpText, false, "状态");
                return null;
            case "stop":
                // The stop note is appended after StopActiveRun returns, regardless of whether any
                // run was active.
                StopActiveRun();
                AppendNote("已停止。", false, "状态");
                return null;
            default:
                AppendNote($"未知命令 /{command}（输入 /help）", true, "状态");
                return null;
        }
    }
}
