/*
 * Shows a list of manual topic titles beside a scrollable detail pane. Selecting a title renders
 * that topic's Markdown body as plain text through PlainText. The constructor projects the topic
 * titles into the list in order, so a list index is also an index into Shown. Setting
 * SelectedIndex at the end triggers the first Show.
 */
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.App.Controls;
using JalteTia.App.Services;

namespace JalteTia.App.Dialogs;

/// <summary>
/// In-app reader for the manual. Reads <see cref="TitleSearch.ManualTopics"/>, so the searchbar
/// and this window can never drift apart. OK/Esc dismisses.
/// </summary>
public sealed partial class ManualTopicWindow : UmbrellaWindow
{
    private readonly ListBox Topics;
    private readonly TextBlock TitleBlock;
    private readonly SelectableTextBlock Body;
    /// <summary>
    /// Same list and order as the titles in Topics, so Topics.SelectedIndex can index it directly.
    /// </summary>
    private readonly IReadOnlyList<ManualTopic> Shown;

    public ManualTopicWindow()
        : this(TitleSearch.ManualTopics, null)
    {
    }

    public ManualTopicWindow(IReadOnlyList<ManualTopic> topics, string? title)
    {
        Name = "ManualTopic";
        Title = "Manual TerraCAD";
        AllowMaximize = true;
        Width = 860;
        Height = 600;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Shown = topics;

        Topics = new ListBox { Name = "Topics", Width = 260 };
        TitleBlock = new TextBlock
        {
            Name = "TopicTitle",
            FontWeight = FontWeight.SemiBold,
            FontSize = 15,
            TextWrapping = TextWrapping.Wrap,
        };
        Body = new SelectableTextBlock { Name = "TopicBody", TextWrapping = TextWrapping.Wrap };
        Topics.ItemsSource = topics.Select(t => t.Title).ToList();
        Topics.SelectionChanged += (_, _) => Show(Topics.SelectedIndex);

        var ok = new Button
        {
            Name = "Ok",
            Content = "OK",
            MinWidth = 80,
            IsCancel = true,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        // IsCancel makes Esc activate this button as well, so both OK and Esc end in Close.
        ok.Click += (_, _) => Close();

        var detail = new ScrollViewer
        {
            Content = new StackPanel
            {
                Spacing = 8,
                Margin = new Thickness(16, 0, 8, 0),
                Children = { TitleBlock, Body },
            },
        };
        var grid = new Grid
        {
            Margin = new Thickness(12),
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("*,Auto"),
            Children = { Topics, detail, ok },
        };
        Grid.SetColumn(detail, 1);
        Grid.SetRow(ok, 1);
        Grid.SetColumnSpan(ok, 2);
        ok.Margin = new Thickness(0, 8, 0, 0);
        Content = grid;

        // A null title starts at the first topic; a title that is not found gives -1 from
        // FindIndex, which Math.Max raises to 0; an empty list yields -1, and Show then blanks the
        // pane.
        int start = title is null
            ? 0
            : topics.ToList().FindIndex(t => t.Title == title);
        Topics.SelectedIndex = topics.Count == 0 ? -1 : Math.Max(start, 0);
    }

    /// <summary>
    /// Init-only, so the width of the topic list can be set only while the window is being
    /// constructed.
    /// </summary>
    public double TopicsWidth { get => Topics.Width; init => Topics.Width = value; }

    public string TopicTitle => TitleBlock.Text ?? string.Empty;

    public string TopicText => Body.Text ?? string.Empty;

    private void Show(int index)
    {
        // Selection can be -1 (cleared or empty list), so out-of-range indices blank both texts
        // instead of throwing.
        if (index < 0 || index >= Shown.Count)
        {
            TitleBlock.Text = string.Empty;
            Body.Text = string.Empty;
            return;
        }
        TitleBlock.Text = Shown[index].Title;
        Body.Text = PlainText(Shown[index].Body);
    }

    /// <summary>
    /// Markdown → display text without a renderer: pictures are dropped (the window shows text),
    /// link syntax keeps its label and drops the path, list bullets become "·".
    /// </summary>
    public static string PlainText(string markdown)
    {
        // Splitting on '\n' and trimming a trailing '\r' handles both LF and CRLF text.
        var lines = markdown.Split('\n').Select(l => l.TrimEnd('\r'));
        // Steps in order: drop lines that are only an image, reduce links to their label
        // ("[Guia](a.md)" → "Guia"), remove every occurrence of InlineCodeOpen and
        // InlineCodeClose, and turn "- " or "* " bullets into "· " while keeping their
        // indentation.
        var kept = lines
            .Where(l => !ImageRe().IsMatch(l))
            .Select(l => LinkRe().Replace(l, "$1"))
            .Select(l => l.Replace(InlineCodeOpen, string.Empty).Replace(InlineCodeClose, string.Empty))
            .Select(l => BulletRe().Replace(l, "$1· "));
        // Runs of three or more newlines collapse to one blank line, so dropped image lines do not
        // leave tall gaps; leading and trailing whitespace is trimmed.
        return Regex.Replace(string.Join('\n', kept), "\n{3,}", "\n\n").Trim();
    }

    /// <summary>
    /// Matches only when the whole line, apart from surrounding whitespace, is image syntax.
    /// </summary>
    [GeneratedRegex(@"^\s*!\[.*\]\(.*\)\s*$")]
    private static partial Regex ImageRe();

    /// <summary>
    /// Group 1 is the link label; the label may not contain ']' and the target may not contain ')'.
    /// </summary>
    [GeneratedRegex(@"\[([^\]]+)\]\([^)]+\)")]
    private static partial Regex LinkRe();

    /// <summary>
    /// Group 1 keeps the leading indentation; only '-' or '*' followed by a space counts as a
    /// bullet, so numbered items stay unchanged.
    /// </summary>
    [GeneratedRegex(@"^(\s*)[-*] ")]
    private static partial Regex BulletRe();
}
