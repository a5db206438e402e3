/*
 * A Find and Replace dialog that forwards each button press to an InPlaceTextEditor and shows the
 * outcome in a status line. The query, replacement text and both check boxes are read fresh on
 * every press, so nothing is cached between searches. An empty query never reaches the editor. The
 * controls are exposed as properties, so callers can fill them and call the action methods without
 * clicking.
 */
using Avalonia.Controls;
using JalteTia.App.Controls;

namespace JalteTia.App.Dialogs;

public sealed class TextFindWindow : UmbrellaWindow
{
    private readonly InPlaceTextEditor _editor;
    private readonly TextBox _find = new() { Name = "text-find-query", Width = 240 };
    private readonly TextBox _replace = new() { Name = "text-find-replace", Width = 240 };
    private readonly CheckBox _matchCase = new() { Name = "text-find-case", Content = "Match case" };
    private readonly CheckBox _wholeWords = new() { Name = "text-find-whole", Content = "Whole words" };
    private readonly TextBlock _status = new() { Name = "text-find-status", Classes = { "dim" } };

    /// <summary>
    /// Builds a new editor of its own, so searches act only on that instance.
    /// </summary>
    public TextFindWindow() : this(new InPlaceTextEditor()) { }

    public TextFindWindow(InPlaceTextEditor editor)
    {
        _editor = editor;
        Name = "text-find-dialog";
        Title = "Find and Replace";
        Width = 420;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // IsDefault lets Enter run Find Next, and IsCancel on Close lets Escape dismiss the
        // window.
        var find = new Button { Name = "text-find-next", Content = "Find Next", MinWidth = 110, IsDefault = true };
        var replace = new Button { Name = "text-replace", Content = "Replace", MinWidth = 90 };
        var all = new Button { Name = "text-replace-all", Content = "All", MinWidth = 90 };
        var close = new Button { Name = "text-find-close", Content = "Close", MinWidth = 80, IsCancel = true };
        find.Click += (_, _) => FindNext();
        replace.Click += (_, _) => Replace();
        all.Click += (_, _) => ReplaceAll();
        close.Click += (_, _) => Close();

        // Field initializers have already run, so the property getters used here return the
        // finished controls.
        Content = new StackPanel
        {
            Margin = new(16),
            Spacing = 6,
            Children =
            {
                PageSetupWindow.LabeledRow("Find", FindText),
                PageSetupWindow.LabeledRow("Replace", ReplaceText),
                MatchCase,
                WholeWords,
                Status,
                new DockPanel
                {
                    Margin = new(0, 8, 0, 0),
                    Children =
                    {
                        new StackPanel
                        {
                            Orientation = Avalonia.Layout.Orientation.Horizontal,
                            Spacing = 6,
                            Children = { find, replace, all }
                        },
                        new StackPanel
                        {
                            Orientation = Avalonia.Layout.Orientation.Horizontal,
                            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                            Children = { close }
                        }
                    }
                }
            }
        };
    }

    public TextBox FindText => _find;
    public TextBox ReplaceText => _replace;
    public CheckBox MatchCase => _matchCase;
    public CheckBox WholeWords => _wholeWords;
    public TextBlock Status => _status;
    /// <summary>
    /// A null Text counts as empty, which every action method treats as nothing to search for.
    /// </summary>
    private string Query => FindText.Text ?? string.Empty;

    public bool FindNext()
    {
        // IsChecked is nullable, so comparing with true treats an unset or indeterminate box as
        // off; an empty query short-circuits to false and shows "Not found".
        var found = Query.Length > 0 && _editor.FindNext(Query,
            MatchCase.IsChecked == true, WholeWords.IsChecked == true);
        // Success clears the status so an earlier "Not found" does not linger.
        Status.Text = found ? string.Empty : "Not found";
        return found;
    }

    public bool Replace()
    {
        var replaced = Query.Length > 0 && _editor.ReplaceNext(Query, ReplaceText.Text ?? string.Empty,
            MatchCase.IsChecked == true, WholeWords.IsChecked == true);
        Status.Text = replaced ? string.Empty : "Not found";
        return replaced;
    }

    public int ReplaceAll()
    {
        // An empty query yields 0 without calling the editor, so the status reads "0 replaced.".
        var count = Query.Length == 0 ? 0 : _editor.ReplaceAll(Query, ReplaceText.Text ?? string.Empty,
            MatchCase.IsChecked == true, WholeWords.IsChecked == true);
        Status.Text = $"{count} replaced.";
        return count;
    }
}
