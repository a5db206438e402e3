/*
 * Ties the assistant chat to per-drawing conversation history kept under the work folder, and
 * rebuilds the message timeline from stored items. RecordItem appends each question, answer,
 * action or note to the open conversation and saves it at once, but a conversation only comes into
 * being with a question. The history pane lists the current drawing's conversations with open,
 * rename and delete buttons. SetDrawing moves to another drawing's conversation only while the
 * chat is idle and shown. RenderItems replays stored items into the timeline, and ClearTimeline
 * resets the state it fills.
 */
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using JalteTia.Assistant.GallebexCode;
using JalteTia.App.Services;
using JalteTia.App.ViewModels;
using JalteTia.Assistant.Mcp;

namespace JalteTia.App.Controls;

// The Assistant dock's chat: conversation history per drawing, attachment thumbnails and the replayed timeline.
public sealed partial class AssistantPanel : UserControl, IAsyncDisposable
{
    // The preview picture for an attachment — null on file reading/format trouble.
    private static Bitmap? DecodeImage(string path, double targetWidth = 64)
    {
        // Only the listed exception types become null; any other exception propagates to the
        // caller.
        try
        {
            using var stream = File.OpenRead(path);
            // The decode width is clamped to at least 16 pixels, and the cast truncates, so a
            // target of 8 gives 16 and 64.7 gives 64.
            return Bitmap.DecodeToWidth(stream, (int)Math.Max(16, targetWidth), BitmapInterpolationMode.HighQuality);
        }
        catch (Exception e) when (
            e is IOException
            || e is UnauthorizedAccessException
            || e is ArgumentException
            || e is InvalidOperationException
            || e is NotSupportedException)
        { return null; }
    }

    // The chat store — lazily, under the work folder.
    private AssistantHistory History => history ??= new AssistantHistory(
        Path.Combine(environment.WorkFolder, "chat"));

    internal ChatConversation? CurrentConversation => conversation;
    internal AssistantHistory ConversationHistory => History;
    public Func<string>? UndoLastRequest { get => undoLastRequest; set => undoLastRequest = value; }

    /// <summary>Whether the chat history is currently shown.</summary>
    public bool IsHistoryVisible => historyPane?.IsVisible == true;

    /// <summary>The current drawing key + label, set by the main window on tab switching.</summary>
    public void SetDrawing(string key, string label)
    {
        drawingLabel = label;
        // The label is updated before this check, so a new label for the same drawing still
        // reaches the history header even though no switch happens.
        if (key == drawingKey) return;
        drawingKey = key;
        // Switch the open chat to the most recent conversation of the new drawing, else a blank one.
        if (conversation == null || IsBusy || chatView.IsVisible != true) return;
        var latest = History.List(key).FirstOrDefault();
        // The load is not awaited, so SetDrawing returns before the conversation is opened.
        if (latest != null) _ = OpenConversationAsync(latest.Id);
        else _ = StartNewConversationAsync();
    }

    // — the chat history pane —
    private Control BuildHistoryPane()
    {
        var close = new Button { Name = "ChatHistoryClose", Classes = { "wnav" }, Content = " ✕ " };
        // Closing goes back to the Chat tab through ShowTab instead of only hiding this pane.
        close.Click += (_, _) => ShowTab(AssistantTab.Chat);
        DockPanel.SetDock(close, Dock.Right);
        historyHeader.VerticalAlignment = VerticalAlignment.Center;
        historyHeader.TextWrapping = TextWrapping.Wrap;
        var header = new DockPanel { Children = { close, historyHeader } };
        // The pane starts hidden, and IsHistoryVisible reads its IsVisible; before this method
        // runs, historyPane is null and that property is false.
        var pane = new DockPanel { Name = "ChatHistoryPane", IsVisible = false, Margin = new Avalonia.Thickness(6) };
        var footer = new StackPanel { Spacing = 4, Children = { header } };
        DockPanel.SetDock(footer, Dock.Top);
        pane.Children.Add(footer);
        // The scroll viewer is the last child, so it fills the space under the top-docked header.
        // Disabling horizontal scrolling keeps rows at the pane width, where long titles trim with
        // an ellipsis.
        pane.Children.Add(new ScrollViewer { Content = historyList, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, Margin = new Avalonia.Thickness(0, 6, 0, 0) });
        historyPane = pane;
        return pane;
    }

    /// <summary>Show/hide the chat history tab.</summary>
    public void ShowHistory(bool show) => ShowTab(show ? AssistantTab.History : AssistantTab.Chat);

    private void RefreshHistoryList()
    {
        // The list is rebuilt from scratch on each call, with rows numbered from 1 for their
        // control names.
        historyList.Children.Clear();
        var items = History.List(drawingKey);
        // For example, three conversations about "Plan A" give "● Conversations about “Plan A”
        // (3)".
        historyHeader.Text = items.Count == 0
            ? "● No conversations about “" + drawingLabel + "” yet"
            : "● Conversations about “" + drawingLabel + "” (" + items.Count + ")";
        for (int ii = 0; ii < items.Count; ii++) historyList.Children.Add(BuildHistoryRow(items[ii], ii + 1));
    }

    private Control BuildHistoryRow(ChatConversation c, int idx)
    {
        // The time is shown in local time with an English culture, so month abbreviations stay
        // English whatever the system culture is.
        var updIso = c.UpdatedUtc.ToLocalTime().ToString("d MMM yyyy HH:mm", System.Globalization.CultureInfo.GetCultureInfo("en"));
        // Only questions and answers count. Two of each plus five actions read "4 messages", and
        // the singular form is used only for exactly 1.
        var openN = c.Items.Count(it => it.Kind is "question" or "answer");
        var openBtn = new Button
        { Name = "ChatHistoryOpen" + idx, Classes = { "wlink" }, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left, Content = new StackPanel { Spacing = 1, Children =
            {
                new TextBlock { Text = c.Title, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis },
                new TextBlock { Text = updIso + " · " + openN + (openN == 1 ? " message" : " messages"), Classes = { "small", "dim" } },
            } } };
        // The "open" class marks the row of the conversation currently loaded in the chat.
        openBtn.Classes.Set("open", c.Id == conversation?.Id);
        ToolTip.SetTip(openBtn, "Open (continue) this conversation");
        openBtn.Click += async (_, _) => await OpenConversationAsync(c.Id);
        var rename = new Button { Name = "ChatHistoryRename" + idx, Classes = { "wlink", "wnav", "dim" }, Content = " 🏷 ", VerticalAlignment = VerticalAlignment.Center };
        // The handler passes the title as it was when the row was built.
        rename.Click += (_, _) => RenameConversation(c.Id, c.Title);
        var delete = new Button { Name = "ChatHistoryDelete" + idx, Classes = { "wlink", "wnav", "dim" }, Content = " 🗑 ", VerticalAlignment = VerticalAlignment.Center };
        delete.Click += (_, _) => DeleteConversation(c.Id);
        var rowActs = new StackPanel { Orientation = Orientation.Horizontal, Children = { rename, delete } };
        DockPanel.SetDock(rowActs, Dock.Right);
        var rowWrap = new DockPanel { Children = { rowActs, openBtn } };
        rowWrap.Name = "ChatHistoryRow" + idx;
        return rowWrap;
    }

    public void RenameConversation(string id, string title)
    {
        Guarded(() => History.Rename(id, title.Trim()));
        // The in-memory title is kept in step with the store because SaveConversation writes the
        // whole conversation object, which would otherwise bring back the old title.
        if (conversation?.Id == id) conversation.Title = title.Trim();
    }

    public void DeleteConversation(string id)
    {
        Guarded(() => History.Delete(id));
        // A new conversation is started after deleting the open one, because a later RecordItem
        // would otherwise save the deleted conversation again.
        if (conversation?.Id == id) _ = StartNewConversationAsync();
    }

    /// <summary>A bubble's image/file attachments: one row of thumbnails (composer cards when pending).</summary>
    private WrapPanel BuildAttachmentRow(IReadOnlyList<AssistantAttachment> attachments, bool pending)
    {
        var wrap = new WrapPanel { Orientation = Orientation.Horizontal };
        for (int ai = 0; ai < attachments.Count; ai++)
        {
            // The index is copied per iteration because a for-loop variable is shared, and the
            // click lambda would otherwise see its final value.
            int idx = ai;
            var att = attachments[idx];
            Button? remove = null;
            if (pending)
            {
                remove = IconButton($"ChatAttachmentRemove{idx}", "ActionChatAttachmentRemove", "✕");
                // The attachment is looked up by index in pendingAttachments when the click
                // happens, so a pending row must be built from that list in the same order.
                remove.Click += (_, _) => RemoveAttachment(pendingAttachments[idx]);
            }

            Control item;
            var imgPath = att.StoredPath;
            // The image is decoded at twice its display size. Non-images, a missing path or a
            // failed decode all fall through to the placeholder card.
            var preview = (att.IsImage && imgPath is not null) ? DecodeImage(imgPath, pending ? PendingImageSize * 2 : SentImageWidth * 2) : null;
            if (preview is not null)
            {
                double size = pending ? PendingImageSize : SentImageWidth;
                // Pending cards are cropped to a square with UniformToFill, while sent images keep
                // their aspect ratio within the max width and height.
                var image = pending
                    ? (Control)new Image { Source = preview, Width = size, Height = size, Stretch = Stretch.UniformToFill }
                    : new Image { Source = preview, MaxWidth = SentImageWidth, MaxHeight = SentImageHeight, Stretch = Stretch.Uniform };
                var thumb = new Border { ClipToBounds = true, CornerRadius = new CornerRadius(6), Child = image, Cursor = new Cursor(StandardCursorType.Hand) };
                thumb.PointerReleased += (_, _) => ShowImageFlyout(thumb, att);
                var anchor = new Panel { Children = { thumb } };
                if (remove is not null)
                {
                    remove.HorizontalAlignment = HorizontalAlignment.Right; remove.VerticalAlignment = VerticalAlignment.Top;
                    // The background is black at alpha 170 of 255, which keeps the ✕ readable over
                    // any picture.
                    remove.Background = new SolidColorBrush(Avalonia.Media.Color.FromArgb(170, 0, 0, 0));
                    remove.Foreground = Brushes.White; remove.CornerRadius = new CornerRadius(9);
                    remove.Margin = new Avalonia.Thickness(0, 2, 2, 0);
                    anchor.Children.Add(remove);
                }
                // Every sent thumbnail gets the same name, ChatSentImageThumb, while pending cards
                // are numbered.
                item = new Border
                {
                    Name = pending ? "ChatAttachmentCard" + idx : "ChatSentImageThumb",
                    Classes = { "imgcard", "imgthumb" },
                    Child = anchor,
                    Tag = att.Name,
                    Margin = new Avalonia.Thickness(0, 0, 6, 6),
                };
                ToolTip.SetTip(item, att.Name + " Ajax of a click — or the button in the viewer — downloads.");
            }
            else
            {
                // No renderer for non-image files: a placeholder with the kind mark.
                var fallback = new Border { Width = 32, Height = 32, Classes = { "thumb" }, Child = new TextBlock { Text = att.Kind, Classes = { "dim" },
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
                var body = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children =
                {
                    fallback,
                        new TextBlock { Text = att.Name, MaxWidth = 160, TextTrimming = TextTrimming.CharacterEllipsis,
                        VerticalAlignment = VerticalAlignment.Center, Classes = { "dim" } },
                } };
                if (remove is not null)
                {
                    // On file cards the remove button follows the name in the same row.
                    body.Children.Add(remove);
                }
                item = new Border
                {
                    Name = pending ? "ChatAttachmentCard" + idx : null,
                    Classes = { "imgcard" },
                    Child = body,
                    Tag = att.Name,
                    Margin = new Avalonia.Thickness(0, 0, 4, 4),
                };
                ToolTip.SetTip(item, att.Name);
            }
            wrap.Children.Add(item);
        }
        return wrap;
    }

    // A larger preview of an image attachment, shown in a flyout on its thumbnail.
    private static void ShowImageFlyout(Control anchor, AssistantAttachment attachment)
    {
        // The null-forgiving operator holds because thumbnails, the only callers, are built only
        // when StoredPath is non-null. A failed decode simply shows no flyout.
        var bitmap = DecodeImage(attachment.StoredPath!, 1200);
        if (bitmap is null) return;
        // A new flyout is created on every release. The picture is decoded at 1200 pixels wide and
        // shown at most 640×480.
        var flyout = new Flyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
        flyout.Content = new StackPanel { Spacing = 4, Children =
        {
            new Image { Name = "ChatImagePreview", Source = bitmap, MaxWidth = 640, MaxHeight = 480, Stretch = Stretch.Uniform },
            new TextBlock { Text = attachment.Name, Classes = { "dim", "small" }, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 640 },
        } };
        flyout.ShowAt(anchor);
    }

    // Replays a stored conversation into the timeline: questions, answers and grouped tool actions.
    private void RenderItems(IReadOnlyList<ChatItem> items)
    {
        // The block reference is cleared first, so replayed actions never join a block left from
        // earlier timeline content.
        currentActions = null;
        foreach (var item in items)
        {
            switch (item.Kind)
            {
                case "question":
                    // Only a question closes an action block. Actions separated by an answer or a
                    // note still update the same earlier block.
                    currentActions = null;
                    RemoveThinkingIndicator();
                    // Stored items carry only text, so replayed questions are shown without their
                    // attachments.
                    AppendMessage(item.Text, (IReadOnlyList<AssistantAttachment>?)null, true);
                    break;
                case "answer":
                    // The answer is filled and finished in one go, then registered in the same
                    // collections that ClearTimeline empties.
                    var answer = new Answer(this);
                    answer.Append(item.Text);
                    answer.Finish();
                    answerByBorder[answer.View] = answer;
                    answers.Add(answer);
                    AppendMessage(answer.View);
                    break;
                case "action":
                    // The severity comes from the first character, so "✗ failed" is an error and
                    // "⚠ slow" is a warning.
                    var level = item.Text.StartsWith('✗') ? ToolLevel.Error
                        : item.Text.StartsWith('⚠') ? ToolLevel.Warning
                        : ToolLevel.Normal;
                    if (currentActions == null)
                    {
                        // Blocks are numbered one past the count already in the map, so the first
                        // block of a fresh timeline is 1.
                        currentActions = new ActionsBlock(actionsByExpander.Count + 1);
                        actionsByExpander[currentActions.View] = currentActions;
                        AppendMessage(currentActions.View);
                    }
                    // The first two characters (mark and separator) are dropped, so "✗ failed"
                    // becomes "failed". Texts of two characters or fewer are kept whole.
                    currentActions.Update(new AssistantActivity(string.Empty, item.Text.Length > 2 ? item.Text.Substring(2) : item.Text, level, null));
                    break;
                default:
                    // Any kind other than question, answer or action is shown as a note.
                    AppendNote(item.Text, false, (string?)null);
                    break;
            }
        }
        RemoveThinkingIndicator();
        // Clearing the block here keeps live activity that follows the replay from extending the
        // last replayed block.
        currentActions = null;
    }

    private void ClearTimeline()
    {
        // Every reference into the old controls is dropped along with them, so no later update
        // writes into removed views.
        messagesPanel.Children.Clear();
        answerByBorder.Clear();
        answers.Clear();
        actionsByExpander.Clear();
        currentAnswer = null;
        currentActions = null;
        lastCopyButton = null;
        suggestionChips = null;
        pendingPlanCard = null;
    }

    // Records a chat item into the current conversation; a first question starts a new one.
    private void RecordItem(string kind, string text)
    {
        // Nothing is recorded while suppressSave is set, which keeps a replay from writing its own items
        // back into the store; empty text is never stored.
        if (suppressSave || text.Length == 0) return;
        if (conversation == null)
        {
            // Without an open conversation, answers, actions and notes are dropped. The new
            // conversation takes the current drawing key and a title derived from the question.
            if (kind != "question") return;
            conversation = new ChatConversation { Id = ConversationId, Drawing = drawingKey, Title = ChatConversation.TitleFrom(text) };
        }
        conversation.Items.Add(new ChatItem(kind, text));
        // The whole conversation is saved after every single item.
        SaveConversation();
    }

    private void SaveConversation()
    {
        // The field is copied to a local so the lambda gets a non-null value and the object
        // present at this call.
        var conversation = this.conversation;
        if (conversation != null) Guarded(() => History.Save(conversation));
    }
}
