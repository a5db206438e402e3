/*
 * Find-and-replace dialog that runs search, replace, selection and zoom through four callbacks
 * supplied by its owner. Every search swaps the whole `matches` list and rebuilds the result list
 * from it in the same order, so list index i always names `matches[i]`. The list-selection zoom,
 * "Select all" and `ReplaceAll` all read that shared list. Both "Select all" and `ReplaceAll`
 * search again first, so they act on the current text and options rather than on an older result
 * set.
 */
namespace JalteTia.App.Dialogs;

using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using JalteTia.App.Controls;
using JalteTia.Core.Entities;
using JalteTia.Editor;

/// <summary>Modeless find-and-replace window over the open document's entities
/// and block-reference attribute text.</summary>
public sealed class FindReplaceWindow : UmbrellaWindow
{
    /// <summary>
    /// Takes the search text and options and returns the matches; the returned list becomes
    /// `matches`.
    /// </summary>
    private readonly Func<string, TextSearchOptions, List<TextMatch>> find;
    /// <summary>
    /// Gets the current matches, the find text, the replacement text and the options, and returns
    /// the count it reports as replaced.
    /// </summary>
    private readonly Func<IReadOnlyList<TextMatch>, string, string, TextSearchOptions, int> replace;
    private readonly Action<IReadOnlyList<Entity>> select;
    private readonly Action<Entity> zoomTo;
    /// <summary>
    /// Starts empty, so selecting in the list or pressing "Select all" before any search does
    /// nothing useful.
    /// </summary>
    private List<TextMatch> matches = new();

    /// <summary>The "Find" textbox.</summary>
    public TextBox FindText { get; }

    /// <summary>The "Replace" textbox.</summary>
    public TextBox ReplaceText { get; }

    /// <summary>The "Match case" toggle.</summary>
    public CheckBox MatchCase { get; }

    /// <summary>The "Whole words" toggle.</summary>
    public CheckBox WholeWords { get; }

    /// <summary>The "Text strings in attributes" toggle.</summary>
    public CheckBox Attributes { get; }

    /// <summary>The match-result list.</summary>
    public ListBox Results { get; }

    /// <summary>The match-count / replaced-count status line.</summary>
    public TextBlock Status { get; }

    /// <summary>
    /// With these no-op callbacks, a search always finds nothing and a replace always reports 0.
    /// </summary>
    public FindReplaceWindow()
        : this((_, _) => new List<TextMatch>(), (_, _, _, _) => 0, _ => { }, _ => { })
    {
    }

    /// <summary>Builds the window over the command callbacks: <paramref name="find"/>
    /// runs a scan, <paramref name="replace"/> applies the replacements,
    /// <paramref name="select"/> shows the current match set, <paramref name="zoomTo"/>
    /// zooms one match.</summary>
    public FindReplaceWindow(Func<string, TextSearchOptions, List<TextMatch>> find,
        Func<IReadOnlyList<TextMatch>, string, string, TextSearchOptions, int> replace,
        Action<IReadOnlyList<Entity>> select, Action<Entity> zoomTo)
    {
        FindText = new TextBox { Name = ControlNames.FindReplaceFindText, Width = 260 };
        ReplaceText = new TextBox { Name = ControlNames.FindReplaceReplaceText, Width = 260 };
        MatchCase = new CheckBox { Name = ControlNames.FindReplaceMatchCase, Content = DialogText.MatchCase };
        WholeWords = new CheckBox { Name = ControlNames.FindReplaceWholeWords, Content = DialogText.WholeWords };
        // Checked at start, so attribute text is searched unless the user clears it.
        Attributes = new CheckBox { Name = ControlNames.FindReplaceAttributes, Content = DialogText.AttributeText, IsChecked = true };
        Results = new ListBox { Name = ControlNames.FindReplaceResults, Height = 150 };
        Status = new TextBlock { Name = ControlNames.FindReplaceStatus, Classes = { "status-bar" } };
        this.find = find;
        this.replace = replace;
        this.select = select;
        this.zoomTo = zoomTo;
        Name = ControlNames.FindReplace;
        Title = DialogText.FindReplaceTitle;
        HelpCommand = AppText.CommandFindReplace;
        Width = 460;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // IsDefault makes Enter run a search, and IsCancel on the close button makes Escape close
        // the window.
        var find2 = new Button { Name = ControlNames.FindReplaceFind, Content = DialogText.Find, MinWidth = 90, IsDefault = true };
        var selectAll = new Button { Name = ControlNames.FindReplaceSelectAll, Content = DialogText.SelectAllMatches, MinWidth = 90 };
        var replaceAll = new Button { Name = ControlNames.FindReplaceReplaceAll, Content = DialogText.ReplaceAll, MinWidth = 90 };
        var close = new Button { Name = ControlNames.FindReplaceClose, Content = DialogText.Close, MinWidth = 80, IsCancel = true };
        find2.Click += (_, _) => Search();
        selectAll.Click += (_, _) =>
        {
            // Search runs first so the selection reflects the current text and options. Distinct
            // passes an entity with more than one match only once, and then the window closes.
            Search();
            select(matches.Select(m => m.Entity).Distinct().ToList());
            Close();
        };
        replaceAll.Click += (_, _) => ReplaceAll();
        close.Click += (_, _) => Close();
        Results.SelectionChanged += (_, _) =>
        {
            // The index is -1 when nothing is selected, for example after a search replaces the
            // items. The upper bound keeps the index inside `matches`.
            if (Results.SelectedIndex >= 0 && Results.SelectedIndex < matches.Count)
            {
                zoomTo(matches[Results.SelectedIndex].Entity);
            }
        };
        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(16),
            Spacing = 6,
            Children =
            {
                PageSetupWindow.Labelled(DialogText.FindLabel, FindText),
                PageSetupWindow.Labelled(DialogText.ReplaceLabel, ReplaceText),
                PageSetupWindow.Section(DialogText.Options),
                MatchCase,
                WholeWords,
                Attributes,
                PageSetupWindow.Section(DialogText.Results),
                Results,
                Status,
                new DockPanel
                {
                    Margin = new Avalonia.Thickness(0, 8, 0, 0),
                    Children =
                    {
                        new StackPanel
                        {
                            Orientation = Avalonia.Layout.Orientation.Horizontal,
                            Spacing = 6,
                            Children = { find2, selectAll, replaceAll },
                        },
                        new StackPanel
                        {
                            Orientation = Avalonia.Layout.Orientation.Horizontal,
                            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                            Children = { close },
                        },
                    },
                },
            },
        };
    }

    /// <summary>
    /// Built fresh on each call. A checkbox whose IsChecked is null counts as unchecked.
    /// </summary>
    private TextSearchOptions Options =>
        new(MatchCase.IsChecked ?? false, WholeWords.IsChecked ?? false, Attributes.IsChecked ?? false);

    /// <summary>Runs the scan and fills the result list.</summary>
    public void Search()
    {
        // A null textbox value is passed to the find callback as an empty string.
        matches = find(FindText.Text ?? string.Empty, Options);
        // Each row shows the match kind and a shortened value. The rows keep the order of
        // `matches`, which the selection handler depends on.
        Results.ItemsSource = matches.Select(m => m.Kind + ": " + Summary(m.Value)).ToList();
        // The count is joined directly to the suffix text. For example, 3 matches give "3"
        // followed by `DialogText.MatchesFound`.
        Status.Text = matches.Count == 0
            ? DialogText.NoMatches
            : $"{matches.Count}{DialogText.MatchesFound}";
    }

    /// <summary>Re-searches, replaces every match, then searches again.</summary>
    public void ReplaceAll()
    {
        // The first search makes the replace callback work on matches for the current text and
        // options. It also gets the same options as the search.
        Search();
        int n = replace(matches, FindText.Text ?? string.Empty, ReplaceText.Text ?? string.Empty, Options);
        // Refreshes the list after the replace callback has run.
        Search();
        // This has to come after the second Search, because Search overwrites Status.Text.
        Status.Text = $"{n}{DialogText.ReplacedSuffix}";
    }

    private static string Summary(string value)
    {
        // Line endings become ↩ so each result fits on one row. A 75-character value keeps its
        // first 60 characters plus the ellipsis, while a value of exactly 60 characters is kept
        // whole.
        string singleLine = value.ReplaceLineEndings("↩");
        return singleLine.Length <= 60 ? singleLine : singleLine[..60] + DialogText.Ellipsis;
    }
}
