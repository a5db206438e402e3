using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using JalteTia.App.Controls;

namespace JalteTia.App.Dialogs;

/// <summary>Naming prompt for a new page setup: an editable name plus the
/// option to start from.</summary>
public sealed class NewPageSetupWindow : UmbrellaWindow
{
    readonly TextBox Name;
    readonly ListBox Start;
    readonly TextBlock Hint;
    readonly System.Func<string, string?> Validate;

    public NewPageSetupWindow()
        : this(name: "Setup1",
            starts: new List<string> { "<None>" },
            validate: SuggestedName => null) { }

    /// <summary>Seeded prompt: the suggested name, the offered start options,
    /// and a validation probe (null ⇒ valid, else the reason) that is asked
    /// when OK is pressed and whose reason is shown in the hint.</summary>
    public NewPageSetupWindow(
        string name,
        IReadOnlyList<string> starts,
        System.Func<string, string?> validate)
    {
        Hint = PageSetupWindow.Hint();
        Validate = validate;
        Name = new TextBox { Text = name };
        Start = new ListBox { ItemsSource = starts, SelectedIndex = 0, Height = 140 };

        Width = 340;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var ok = new Button { Content = "OK", MinWidth = 80, IsDefault = true };
        var cancel = new Button { Content = "Cancel", MinWidth = 80, IsCancel = true, Margin = new(8, 0, 0, 0) };
        ok.Click += (_, _) =>
        {
            // Reading Choice runs the probe and may update the hint, so OK closes only when the
            // name is accepted and otherwise leaves the dialog open.
            var c = Choice;
            if (c is not null) Close(c.Value);
        };
        // Null result tells the caller the prompt was cancelled.
        cancel.Click += (_, _) => Close(null);

        Content = new StackPanel
        {
            Margin = new(16), Spacing = 6,
            Children =
            {
                new TextBlock { Text = "Page setup name:" },
                Name,
                new TextBlock { Text = "Start from:" },
                Start,
                Hint,
                new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { ok, cancel },
                },
            },
        };
    }

    /// <summary>Returns the trimmed name and the chosen start-option index
    /// once the validation probe accepts the name; otherwise shows the
    /// reason in the hint and returns null.</summary>
    public (string Name, int StartIndex)? Choice
    {
        get
        {
            // Trims first so the probe and the returned name see the same text; surrounding spaces
            // never reach the caller, and a null Text counts as empty.
            var t = (Name.Text ?? string.Empty).Trim();
            var reason = Validate(t);
            if (reason is not null)
            {
                // The hint stays visible with the last reason until a later press succeeds and
                // closes the window; it is never cleared here.
                Hint.Text = reason;
                Hint.IsVisible = true;
                return null;
            }
            // SelectedIndex is -1 when nothing is selected; clamping to 0 always returns a usable
            // index, so an empty selection falls back to the first start option.
            return (t, System.Math.Max(0, Start.SelectedIndex));
        }
    }
}
