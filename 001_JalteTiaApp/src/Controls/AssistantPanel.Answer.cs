/*
 * Builds one assistant answer bubble, with a streaming markdown view filling the space beside a
 * copy button that stays hidden at first. Text arrives through Append and the stream closes with
 * Finish. EnableCopy then shows the button and can supply the copied text.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using JalteTia.App.Services;
using JalteTia.Assistant;
using JalteTia.Assistant.GallebexCode;
using JalteTia.Assistant.Mcp;
using JalteTia.Geo;

namespace JalteTia.App.Controls;

public sealed partial class AssistantPanel : UserControl, IAsyncDisposable
{
  private sealed partial class Answer
  {
    /// <summary>
    /// Hidden until EnableCopy runs, and CanCopy reports its visibility.
    /// </summary>
    private readonly Button _copyButton;

    public Answer(AssistantPanel owner) {
      _markdown = new StreamingMarkdown(true);
      _copyButton = new Button { Name = "AskCopyResponse", Classes = { "icon", "quiet" }, Content = new Icon { Kind = IconKind.CopyToClipboard },
        VerticalAlignment = VerticalAlignment.Bottom, IsVisible = false };
      ToolTip.SetTip(_copyButton, "Copy response");
      _copyButton.Click += async (_, _) => {
        // The clipboard is looked up from the owner's top level at click time. When that yields
        // null, the click does nothing.
        var clipboard = TopLevel.GetTopLevel(owner)?.Clipboard;
        if (clipboard != null)
          await clipboard.SetTextAsync(CopyText);
      };
      // DockPanel fills leftover space with its last child, so the markdown view, added last,
      // takes the rest.
      DockPanel.SetDock(_copyButton, Dock.Right);
      var content = new DockPanel();
      content.Children.Add(_copyButton);
      content.Children.Add(_markdown.View);
      _row = new Border { Name = "AskAssistant", Classes = { "answerBubble" }, Child = content };
    }

    /// <summary>
    /// Uses the delegate from EnableCopy if one is set. When that delegate is unset or returns
    /// null, it falls back to the trimmed markdown text.
    /// </summary>
    public string CopyText => _copyText?.Invoke() ?? Text;

    public bool CanCopy => _copyButton.IsVisible;

    public void EnableCopy(Func<string> copyText) {
      // A later call replaces the earlier delegate.
      _copyText = copyText;
      _copyButton.IsVisible = true;
    }

    public Border View => _row;

    public string Text => _markdown.Text.Trim();

    public StreamingMarkdown Markdown => _markdown;

    public void Append(string text) => _markdown.Append(text); public void Finish() => _markdown.Finish();
  }

  /// <summary>One assistant tab in the tab bar: its tab, button and label.</summary>
  private sealed record TabEntry(AssistantTab Tab, Button Button, TextBlock Label);
}
