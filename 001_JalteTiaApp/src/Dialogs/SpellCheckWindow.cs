using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using JalteTia.App.Controls;
using JalteTia.Core.Entities;
using JalteTia.Editor.Spelling;

namespace JalteTia.App.Dialogs;

/// <summary>
/// The spell checker.  Shows NOT IN DICTIONARY, a REPLACEMENT WORD with
/// suggestions, and the buttons: IGNORE, IGNORE ALL, ADD TO DICTIONARY, CHANGE,
/// CHANGE ALL.
///
/// The window drives a scan and asks the application for two things: zooming to
/// an entity and making a replacement.
/// </summary>
public sealed partial class SpellCheckWindow : UmbrellaWindow
{
    private readonly SpellChecker checker;
    private readonly Func<int, List<SpellingIssue>> scan;
    private readonly Func<SpellingIssue, string, IReadOnlyList<SpellingIssue>, bool> replace;
    private readonly Action<Entity> zoomTo;
    private readonly Action openDictionaries;
    private List<SpellingIssue> issues = new();
    private int index;
    private bool started;

    /// <summary>What to check, the WORDS command's first prompt.</summary>
    public static readonly string[] Scopes = new[]
    {
        L.T(Lang.SpellScopeAll),
        L.T(Lang.SpellScopeCurrentLayout),
        L.T(Lang.SpellScopeSelection),
    };

    /// <summary>What to check, in the order of <see cref="Scopes"/>.</summary>
    public ComboBox Scope { get; }

    /// <summary>The word the spell checker is unsure of.</summary>
    public TextBox NotInDictionary { get; }

    /// <summary>The word to put in its place.</summary>
    public TextBox Replacement { get; }

    /// <summary>The replacements the dictionaries would suggest.</summary>
    public ListBox Suggestions { get; }

    /// <summary>Where the word is, for the words around it.</summary>
    public TextBlock Context { get; }

    /// <summary>What was last done.</summary>
    public TextBlock Status { get; }

    /// <summary>How many words were changed.</summary>
    public int Changed { get; private set; }

    /// <summary>The word being looked at, <c>null</c> until there is one.</summary>
    /// <returns>An issue, or <c>null</c>.</returns>
    public SpellingIssue? Current =>
        this.index < this.issues.Count ? this.issues[this.index] : null;

    /// <summary>Builds the window with nothing to check – for design and for tests.</summary>
    public SpellCheckWindow()
        : this(SpellChecker.None, _ => new List<SpellingIssue>(), (_, _, _) => false, _ => { }, () => { })
    {
    }

    /// <summary>Builds the window.</summary>
    /// <param name="checker">The dictionaries look-ups and suggestions go through.</param>
    /// <param name="scan">Re-scans, given the scope index.</param>
    /// <param name="replace">Puts a word in its place, given the issue.</param>
    /// <param name="zoomTo">Zooms the view to an entity.</param>
    /// <param name="dictionaries">Opens the dictionary manager.</param>
    public SpellCheckWindow(SpellChecker checker, Func<int, List<SpellingIssue>> scan,
        Func<SpellingIssue, string, IReadOnlyList<SpellingIssue>, bool> replace, Action<Entity> zoomTo,
        Action dictionaries)
    {
        this.checker = checker;
        this.scan = scan;
        this.replace = replace;
        this.zoomTo = zoomTo;
        this.openDictionaries = dictionaries;

        this.Name = UmbrellaWindowChrome.Name(W.SpellCheck);
        this.Title = L.T(Lang.SpellCheckTitle);
        this.HelpCommand = HelpLink.Resolve(W.SpellCheck);
        this.Width = 480;
        this.SizeToContent = SizeToContent.Height;
        this.CanResize = false;
        this.ShowInTaskbar = false;
        this.WindowStartupLocation = WindowStartupLocation.CenterOwner;

        this.Scope = new ComboBox
        {
            Name = UmbrellaWindowChrome.Name(W.SpellCheck.Member(U.Field("Where", L.T(Lang.Where)))),
            ItemsSource = Scopes,
            SelectedIndex = 0,
            MinWidth = 200,
        };
        this.NotInDictionary = new TextBox
        {
            Name = UmbrellaWindowChrome.Name(W.SpellCheck.Member(U.Field("NotInDictionary", L.T(Lang.SpellNotInDictionary)))),
            IsReadOnly = true,
        };
        this.Replacement = new TextBox
        {
            Name = UmbrellaWindowChrome.Name(W.SpellCheck.Member(U.Field("ReplacementWord", L.T(Lang.SpellReplacementWord)))),
        };
        this.Suggestions = new ListBox
        {
            Name = UmbrellaWindowChrome.Name(W.SpellCheck.Member(U.ListOf("Suggestion", U.Field("ReplacementWord", L.T(Lang.SpellReplacementWord))))),
            Height = 120,
        };
        // Subscribed before the list is filled, so every refill that changes the selection runs
        // it.
        this.Suggestions.SelectionChanged += this.SuggestionPicked;
        this.Context = new TextBlock
        {
            Name = UmbrellaWindowChrome.Name(W.SpellCheck.Member(U.Field("Context", L.T(Lang.SpellContext)))),
            Classes = { UmbrellaWindowChrome.Warning },
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        };
        this.Status = new TextBlock
        {
            Name = UmbrellaWindowChrome.Name(W.SpellCheck.Member(U.Field("Still", L.T(Lang.SpellStill)))),
            Classes = { UmbrellaWindowChrome.Warning },
        };

        // ADD TO DICTIONARY, IGNORE, IGNORE ALL, CHANGE and CHANGE ALL.
        var buttons = new StackPanel
        {
            Spacing = 4,
            Margin = new Thickness(10, 0, 0, 0),
            Children =
            {
                Command(UmbrellaWindowChrome.Name(W.SpellCheck.Member(U.Button("AddToDictionary", L.T(Lang.SpellAddToDictionary)))), L.T(Lang.SpellAddToDictionary), this.AddToDictionary),
                Command(UmbrellaWindowChrome.Name(W.SpellCheck.Member(U.Button("Ignore", L.T(Lang.YesKeyword)))), L.T(Lang.SpellIgnore), this.Ignore),
                Command(UmbrellaWindowChrome.Name(W.SpellCheck.Member(U.Button("IgnoreAll", L.T(Lang.NoKeyword)))), L.T(Lang.SpellIgnoreAll), this.IgnoreAll),
                Command(UmbrellaWindowChrome.Name(W.SpellCheck.Member(U.Button("Change", L.T(Lang.SpellChange)))), L.T(Lang.SpellChange), this.Change),
                Command(UmbrellaWindowChrome.Name(W.SpellCheck.Member(U.Button("ChangeAll", L.T(Lang.SpellChangeAll)))), L.T(Lang.SpellChangeAll), this.ChangeAll),
            },
        };
        DockPanel.SetDock(buttons, Dock.Right);
        var close = new Button
        {
            Name = UmbrellaWindowChrome.Name(W.SpellCheck.Member(U.Button("Close", L.T(Lang.Cancel)))),
            Content = L.T(Lang.Cancel), MinWidth = 80, IsCancel = true,
        };
        close.Click += (_, _) => Close();
        var start = new Button
        {
            Name = UmbrellaWindowChrome.Name(W.SpellCheck.Member(U.Button("Start", L.T(Lang.Start)))),
            Content = L.T(Lang.Start), MinWidth = 80, IsDefault = true,
        };
        start.Click += (_, _) => Start();

        this.Content = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 6,
            Children =
            {
                new DockPanel
                {
                    Children =
                    {
                        Pin(start, Dock.Right),
                        PageSetupWindow.Pair(L.T(Lang.SpellWhere), this.Scope),
                    },
                },
                PageSetupWindow.Caption(L.T(Lang.SpellNotFound)),
                this.NotInDictionary,
                this.Context,
                PageSetupWindow.Caption(L.T(Lang.SpellSuggestions)),
                new DockPanel
                {
                    Children =
                    {
                        buttons,
                        new StackPanel
                        {
                            Spacing = 4, Children = { this.Replacement, this.Suggestions },
                        },
                    },
                },
                this.Status,
                new DockPanel
                {
                    Margin = new Thickness(0, 8, 0, 0),
                    Children =
                    {
                        Pin(new StackPanel { Orientation = Orientation.Horizontal, Children = { close } }, Dock.Right),
                        Command(UmbrellaWindowChrome.Name(W.SpellCheck.Member(U.Button("CustomDictionaries", L.T(Lang.SpellDictionaries)))), L.T(Lang.SpellDictionaries), () => this.openDictionaries()),
                    },
                },
            },
        };

        // Shows the empty state; started is still false, so no status is written.
        this.Refresh();
    }

    /// <summary>Makes one of the dialog's action buttons.</summary>
    /// <param name="name">The button's name.</param>
    /// <param name="text">The button's caption.</param>
    /// <param name="action">What a click does.</param>
    /// <returns>The button.</returns>
    internal static Button Command(string name, string text, Action action)
    {
        var button = new Button
        {
            Name = name,
            Content = text,
            MinWidth = 140,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>Pins a control to a side of its dock panel.</summary>
    /// <param name="element">The control.</param>
    /// <param name="side">The side.</param>
    /// <returns>The same control.</returns>
    private static Control Pin(Control element, Dock side)
    {
        DockPanel.SetDock(element, side);
        return element;
    }

    /// <summary>Re-scans, in the scope chosen, and starts from the first word.</summary>
    public void Start()
    {
        // Without a dictionary every word would be unknown, so the scan is not run and the
        // previous list and position stay as they were.
        if (!this.checker.HasDictionary)
        {
            this.Status.Text = L.T(Lang.SpellNoDictionaries);
            return;
        }

        // A scope index of -1 (nothing selected) is treated as the first scope, everything.
        this.issues = this.scan(Math.Max(0, this.Scope.SelectedIndex));
        this.started = true;
        this.index = 0;
        this.Changed = 0;
        // The scan may return words that have since been added or ignored; skipping them here
        // means the first one shown really is unknown.
        this.SkipKnown();
        this.Refresh();
    }

    /// <summary>IGNORE – this word, once.</summary>
    public void Ignore()
    {
        // May pass the end of the list; Current then returns null and Refresh clears the fields.
        this.index++;
        this.SkipKnown();
        this.Refresh();
    }

    /// <summary>IGNORE ALL – every later occurrence of it.</summary>
    public void IgnoreAll()
    {
        var current = this.Current;
        if (current != null)
        {
            // Ignoring goes through the checker, so SkipKnown passes every later occurrence of the
            // word.
            this.checker.Ignore(current.Word);
        }

        this.Ignore();
    }

    /// <summary>ADD TO DICTIONARY – the word is right, and always will be.</summary>
    public void AddToDictionary()
    {
        var current = this.Current;
        if (current != null)
        {
            // Also advances, and SkipKnown then passes later occurrences now in the dictionary.
            this.checker.AddUserWord(current.Word);
        }

        this.Ignore();
    }

    /// <summary>CHANGE – replaces this occurrence with the replacement word.</summary>
    public void Change()
    {
        var current = this.Current;
        var word = this.Replacement.Text;
        // An empty replacement does nothing but move on; CHANGE then acts like IGNORE.
        if (current != null && word is { Length: > 0 })
        {
            if (this.replace(current, word, this.issues))
            {
                // Counts only replacements the application reports as made.
                this.Changed++;
            }
        }

        this.Ignore();
    }

    /// <summary>CHANGE ALL – this occurrence and every later one of the same spelling.</summary>
    public void ChangeAll()
    {
        var current = this.Current;
        var word = this.Replacement.Text;
        // Unlike CHANGE, an empty replacement or no current word leaves the position where it is.
        if (current is null || word is not { Length: > 0 })
        {
            return;
        }

        var spelling = current.Word;
        // Starts at the current index, so earlier occurrences already passed over with IGNORE are
        // left alone. The whole list is handed to replace each time so it can see the other issues
        // in the same text.
        for (var i = this.index; i < this.issues.Count; i++)
        {
            if (string.Equals(this.issues[i].Word, spelling, StringComparison.Ordinal)
                && this.replace(this.issues[i], word, this.issues))
            {
                this.Changed++;
            }
        }

        // The changed occurrences are dropped from the words still to look at.
        this.issues = new List<SpellingIssue>(this.issues.Take(this.index).Concat(this.issues.Skip(this.index).Where(k => !string.Equals(k.Word, spelling, StringComparison.Ordinal))));
        this.SkipKnown();
        this.Refresh();
    }

    /// <summary>Puts the suggestion in the replacement word box.</summary>
    /// <param name="sender">Unused.</param>
    /// <param name="e">Unused.</param>
    private void SuggestionPicked(object? sender, SelectionChangedEventArgs e)
    {
        // Clearing the selection gives a null item, which leaves the replacement word as typed.
        if (this.Suggestions.SelectedItem is string suggestion)
        {
            this.Replacement.Text = suggestion;
        }
    }

    /// <summary>Moves on past words that are in an attached dictionary.</summary>
    private void SkipKnown()
    {
        // Called after every move so words made known by ADD TO DICTIONARY or IGNORE ALL are
        // passed over without being shown again. Stops at the end of the list, leaving index equal
        // to Count so Current is null.
        while (this.index < this.issues.Count && this.checker.IsKnown(this.issues[this.index].Word))
        {
            this.index++;
        }
    }

    /// <summary>Refills everything for the current word, or the end of them.</summary>
    private void Refresh()
    {
        var current = this.Current;
        if (current is null)
        {
            this.NotInDictionary.Text = string.Empty;
            this.Replacement.Text = string.Empty;
            this.Suggestions.ItemsSource = null;
            this.Context.Text = string.Empty;
            // Before the first Start the status is left alone, so a "no dictionaries" message is
            // not overwritten.
            if (this.started)
            {
                // An empty scan reports it is done; a scan that found words reports how many were
                // changed, even when that number is zero.
                this.Status.Text = this.issues.Count == 0
                    ? L.T(Lang.SpellDone)
                    : $"{L.T(Lang.SpellChanged)} {this.Changed}{L.T(Lang.SpellWords)}";
            }

            return;
        }

        this.NotInDictionary.Text = current.Word;
        // At most eight suggestions.
        var suggestions = this.checker.Suggest(current.Word, 8);
        this.Suggestions.ItemsSource = suggestions;
        // Falls back to the word itself, so CHANGE with no suggestions replaces it with the same
        // spelling rather than with nothing.
        this.Replacement.Text = suggestions.FirstOrDefault() ?? current.Word;

        // The context is cut from the text as it is, where Start points, and only the cut piece
        // has its line endings made "\n".
        var whole = SpellingScan.ValueOf(current.Text);
        // Thirty characters either side of the word. A word at 50 of length 6 in a 200-character
        // text shows 20 to 86, with an ellipsis at both ends; clamping keeps the range inside the
        // string at either edge.
        var from = Math.Max(0, current.Start - 30);
        var to = Math.Min(whole.Length, current.Start + current.Length + 30);
        this.Context.Text = (from > 0 ? "…" : string.Empty) + whole[from..to].ReplaceLineEndings("\n") + (to < whole.Length ? "…" : string.Empty);
        // One-based position for the user, out of the whole list including words already passed.
        this.Status.Text = $"{this.index + 1} {L.T(Lang.SpellOf)} {this.issues.Count}";
        this.zoomTo(current.Owner);
    }
}
