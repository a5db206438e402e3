using System.Text;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;

namespace JalteTia.App.Controls;

/// <summary>
/// Renders the assistant's Markdown replies as Avalonia blocks: headings (#), fenced code (```),
/// bullet and numbered list items, and paragraphs with **bold**, *italic* and `code` spans.
/// </summary>
public static class MarkdownView
{
    private const string Fence = "```";

    /// <summary>A StackPanel with one block per Markdown block of <paramref name="markdown"/>.</summary>
    public static Control Build(string markdown)
    {
        var panel = new StackPanel { Spacing = 4 };
        var lines = markdown.Replace("\r\n", "\n").Split('\n');
        var paragraph = new List<string>();
        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            var trimmed = line.TrimStart();
            if (trimmed.StartsWith(Fence, StringComparison.Ordinal))
            {
                Flush(panel, paragraph);
                var code = new List<string>();
                // An unclosed fence runs to the end of the text.
                for (i++; i < lines.Length && !lines[i].TrimStart().StartsWith(Fence, StringComparison.Ordinal); i++)
                    code.Add(lines[i]);
                panel.Children.Add(new Border
                {
                    Classes = { "code" },
                    Padding = new Avalonia.Thickness(6, 4),
                    Child = new SelectableTextBlock { Text = string.Join('\n', code), FontFamily = new FontFamily("monospace") },
                });
                continue;
            }
            if (trimmed.Length == 0) { Flush(panel, paragraph); continue; }
            int level = trimmed.TakeWhile(c => c == '#').Count();
            if (level is > 0 and <= 6 && trimmed.Length > level && trimmed[level] == ' ')
            {
                Flush(panel, paragraph);
                var heading = Inline(trimmed[(level + 1)..]);
                heading.FontWeight = FontWeight.SemiBold;
                heading.FontSize = Math.Max(13, 20 - 2 * level);
                panel.Children.Add(heading);
                continue;
            }
            if (ListMarker(trimmed) is { } marker)
            {
                Flush(panel, paragraph);
                var item = Inline(marker.Bullet + " " + trimmed[marker.Length..].TrimStart());
                item.Margin = new Avalonia.Thickness(12 + (line.Length - trimmed.Length) * 4, 0, 0, 0);
                panel.Children.Add(item);
                continue;
            }
            paragraph.Add(trimmed);
        }
        Flush(panel, paragraph);
        return panel;
    }

    /// <summary>The text as one selectable, wrapping block, with no Markdown read.</summary>
    public static Control PlainText(string text) =>
        new SelectableTextBlock { Text = text, TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// Length of the leading part of a streamed reply whose blocks can no longer change: up to the
    /// last blank line that is outside a code fence (or the end of a closed fence).
    /// </summary>
    public static int StableLength(string markdown)
    {
        int stable = 0, at = 0;
        bool inFence = false;
        while (at < markdown.Length)
        {
            int end = markdown.IndexOf('\n', at);
            // The last line has no newline yet, so it may still grow.
            if (end < 0) break;
            var line = markdown[at..end].Trim();
            if (line.StartsWith(Fence, StringComparison.Ordinal))
            {
                inFence = !inFence;
                if (!inFence) stable = end + 1;
            }
            else if (!inFence && line.Length == 0)
                stable = end + 1;
            at = end + 1;
        }
        return stable;
    }

    /// <summary>Half-arrived Markdown made whole for display: an open code fence is closed and an open ** or ` span is ended.</summary>
    public static string Tolerant(string markdown)
    {
        var text = new StringBuilder(markdown);
        int fences = 0;
        foreach (var line in markdown.Split('\n'))
            if (line.TrimStart().StartsWith(Fence, StringComparison.Ordinal)) fences++;
        if (fences % 2 == 1) return text.Append('\n').Append(Fence).ToString();
        var last = markdown[(markdown.LastIndexOf('\n') + 1)..];
        if (Count(last, "**") % 2 == 1) text.Append("**");
        if (Count(last.Replace("**", ""), "`") % 2 == 1) text.Append('`');
        return text.ToString();
    }

    private static int Count(string text, string token)
    {
        int n = 0;
        for (int i = text.IndexOf(token, StringComparison.Ordinal); i >= 0; i = text.IndexOf(token, i + token.Length, StringComparison.Ordinal)) n++;
        return n;
    }

    private static (string Bullet, int Length)? ListMarker(string line)
    {
        if (line.Length > 1 && line[0] is '-' or '*' or '+' && line[1] == ' ') return ("•", 1);
        int digits = line.TakeWhile(char.IsDigit).Count();
        if (digits > 0 && line.Length > digits + 1 && line[digits] is '.' or ')' && line[digits + 1] == ' ')
            return (line[..(digits + 1)], digits + 1);
        return null;
    }

    private static void Flush(StackPanel panel, List<string> paragraph)
    {
        if (paragraph.Count == 0) return;
        panel.Children.Add(Inline(string.Join(' ', paragraph)));
        paragraph.Clear();
    }

    /// <summary>A wrapping block with the line's **bold**, *italic* and `code` spans as inlines.</summary>
    private static SelectableTextBlock Inline(string text)
    {
        var block = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap, Inlines = new InlineCollection() };
        var run = new StringBuilder();
        bool bold = false, italic = false;
        void Emit()
        {
            if (run.Length == 0) return;
            block.Inlines!.Add(new Run(run.ToString())
            {
                FontWeight = bold ? FontWeight.Bold : FontWeight.Normal,
                FontStyle = italic ? FontStyle.Italic : FontStyle.Normal,
            });
            run.Clear();
        }
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '`' && text.IndexOf('`', i + 1) is var close and > 0)
            {
                Emit();
                block.Inlines!.Add(new Run(text[(i + 1)..close]) { FontFamily = new FontFamily("monospace") });
                i = close;
            }
            else if (text[i] == '*' && i + 1 < text.Length && text[i + 1] == '*') { Emit(); bold = !bold; i++; }
            else if (text[i] is '*' or '_' && (i == 0 || !char.IsLetterOrDigit(text[i - 1]) || italic)) { Emit(); italic = !italic; }
            else run.Append(text[i]);
        }
        Emit();
        return block;
    }
}
