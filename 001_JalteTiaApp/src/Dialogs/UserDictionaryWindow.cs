/*
 * Shows the spell checker's user words in a sorted list and lets words be added or removed. Each
 * add or remove goes straight to the SpellChecker, and then Fill reads checker.UserWords again.
 * The Reload button only awaits the delegate passed in, and the OK footer closes the window.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using JalteTia.App.Controls;
using JalteTia.Editor.Spelling;

namespace JalteTia.App.Dialogs;

/// <summary>The user's own spelling words: add, remove, and reload the dictionaries.</summary>
public sealed class UserDictionaryWindow : Window
{
    private readonly SpellChecker checker;
    private readonly ListBox words = new() { Name = "UserDictionaryWords", Height = 220 };
    private readonly TextBox word = new() { Name = "UserDictionaryWord", Width = 200 };

    /// <summary>
    /// Pairs SpellChecker.None with a reload that completes at once, so the Reload button has no
    /// effect.
    /// </summary>
    public UserDictionaryWindow() : this(SpellChecker.None, () => Task.CompletedTask) { }

    /// <param name="checker">The checker whose user words are edited.</param>
    /// <param name="reload">Loads the dictionaries again (the Reload button).</param>
    public UserDictionaryWindow(SpellChecker checker, Func<Task> reload)
    {
        this.checker = checker;
        Name = "UserDictionaryWindow";
        Title = "User dictionary";
        Width = 320;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var add = new Button { Name = "UserDictionaryAdd", Content = "Add" };
        add.Click += (_, _) =>
        {
            // Null, empty or whitespace-only input is ignored; otherwise the trimmed word is
            // added, e.g. "  kerb " adds "kerb", and the box is cleared.
            if (word.Text?.Trim() is not { Length: > 0 } text) return;
            checker.AddUserWord(text);
            word.Text = string.Empty;
            Fill();
        };
        var remove = new Button { Name = "UserDictionaryRemove", Content = "Remove" };
        remove.Click += (_, _) =>
        {
            // Nothing happens without a selection; the selected item is one of the strings Fill
            // put into the list.
            if (words.SelectedItem is not string text) return;
            checker.RemoveUserWord(text);
            Fill();
        };
        var reloadButton = new Button { Name = "UserDictionaryReload", Content = "Reload" };
        // The window does not touch the checker here; it only awaits the caller's delegate.
        reloadButton.Click += async (_, _) => await reload();
        var footer = new DialogFooter("OK", showCancel: false);
        footer.Ok.Click += (_, _) => Close();

        Content = new StackPanel
        {
            Children =
            {
                new StackPanel
                {
                    Margin = new Avalonia.Thickness(12, 10), Spacing = 6,
                    Children =
                    {
                        words,
                        new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { word, add } },
                        new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { remove, reloadButton } },
                    },
                },
                footer,
            },
        };
        // Fills the list once at construction with the words the checker already holds.
        Fill();
    }

    /// <summary>
    /// Sorts case-insensitively by the current culture, so "apple" comes before "Banana". ToList
    /// builds a new list, so later changes to UserWords show only after the next Fill.
    /// </summary>
    private void Fill() => words.ItemsSource = checker.UserWords.OrderBy(w => w, StringComparer.CurrentCultureIgnoreCase).ToList();
}
