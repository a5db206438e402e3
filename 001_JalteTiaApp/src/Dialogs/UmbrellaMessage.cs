using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.App.Controls;
using JalteTia.Rendering.Settings;

namespace JalteTia.App.Dialogs;

/// <summary>
/// Themed message box.
/// </summary>
public sealed class UmbrellaMessage : UmbrellaWindow
{
    private readonly CheckBox? _rememberCheckBox;

    public UmbrellaMessage(MessageRequest request)
    {
        Request = request;
        // With no caller choices a single OK button is shown, so the list below always has at
        // least one element and toDisplay[^1] cannot throw.
        var toDisplay = request.Choices.Count > 0
            ? request.Choices
            : new[] { MessageChoice.Ok };

        // Result when the dialog is closed without a choice: the caller's Cancel choice, else the default choice, else the last button.
        var focusTarget = toDisplay.FirstOrDefault(c => c.IsCancel)
                          ?? toDisplay.FirstOrDefault(c => c.IsDefault)
                          ?? toDisplay[^1];
        // Closing the window without clicking any button returns this Id, so Result is never null;
        // Chosen stays null in that case, which is what keeps a window close from being recorded
        // as a remembered choice.
        Result = focusTarget.Id;

        Name = "UmbrellaMessageRoot";
        Title = request.Title;
        Width = 480;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        // Header + text
        var textPanel = new StackPanel { Spacing = 6 };
        var heading = new TextBlock
        {
            Name = "HeadingText",
            Text = request.Heading,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        // Bound to the resource rather than read once, so the size follows theme changes while the
        // dialog is open.
        heading.Bind(TextBlock.FontSizeProperty,
            heading.GetResourceObservable(ElementStyle.HeadingFontSizeKey));
        textPanel.Children.Add(heading);
        if (!string.IsNullOrWhiteSpace(request.Text))
        {
            textPanel.Children.Add(new TextBlock
            {
                Name = "BodyText",
                Text = request.Text,
                TextWrapping = TextWrapping.Wrap
            });
        }

        // Icon column
        var iconControl = BuildIcon(request.Icon);
        DockPanel.SetDock(iconControl, Dock.Left);

        // Content row
        var contentRow = new DockPanel();
        contentRow.Children.Add(iconControl);
        contentRow.Children.Add(textPanel);

        var stack = new StackPanel { Margin = new Avalonia.Thickness(16), Spacing = 12 };
        stack.Children.Add(contentRow);

        // Optional "Details" expander — error/exception text the user can expand.
        if (!string.IsNullOrWhiteSpace(request.Details))
            stack.Children.Add(BuildDetails(request.Details!));

        var buttonPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Button? firstDefault = null;
        foreach (var choice in toDisplay)
        {
            // Each button's click handler keeps its own choice through this variable.
            var captured = choice;
            var button = new Button
            {
                Name = "ChoiceBtn_" + captured.Id,
                Content = captured.Text,
                MinWidth = 80,
                IsDefault = captured.IsDefault,
                IsCancel = captured.IsCancel,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            if (captured.IsDefault)
            {
                button.Classes.Add("primary");
                // If more than one choice is marked default, the last one shown wins both this
                // assignment and the initial focus.
                firstDefault = button;
            }
            button.Click += (_, _) =>
            {
                Result = captured.Id;
                Chosen = captured;
                Close();
            };
            buttonPanel.Children.Add(button);
        }

        // "Don't show this again" — offered only when the caller supplies a dismissal key.
        if (request.RememberKey is not null)
        {
            _rememberCheckBox = new CheckBox
            {
                Name = "RememberCheckBox",
                Content = "Don't show this again",
                VerticalAlignment = VerticalAlignment.Center
            };
            // Docking the buttons right before adding the checkbox lets the checkbox, as last
            // child, fill the remaining space on the left.
            DockPanel.SetDock(buttonPanel, Dock.Right);
            var row = new DockPanel();
            row.Children.Add(buttonPanel);
            row.Children.Add(_rememberCheckBox);
            stack.Children.Add(row);
        }
        else
            stack.Children.Add(buttonPanel);
        Content = stack;

        // Set focus on first default choice once open
        Opened += (_, _) =>
        {
            // With no default choice, focus falls back to the first button in display order.
            var target = firstDefault
                ?? buttonPanel.Children.OfType<Button>().FirstOrDefault();
            target?.Focus();
        };
    }

    public MessageRequest Request { get; }
    public string Result { get; private set; }
    public MessageChoice? Chosen { get; private set; }

    /// <summary>True when the user asked never to be prompted about this message again.</summary>
    public bool RememberChoice => _rememberCheckBox?.IsChecked ?? false;

    public static async Task<string> ShowAsync(
        Window? owner, MessageRequest request,
        IDictionary<string, JalteTiaSettings.HiddenMessage>? hidden = null,
        Action? hiddenChanged = null)
    {
        // Dismissal suppression: if "don't show again" was chosen previously, honour it here and
        // return the remembered choice without presenting a dialog at all.
        if (request.RememberKey is { } key
            && hidden is not null
            && hidden.TryGetValue(key, out var rule)
            && request.Choices.Any(c => c.Id == rule.Choice && !c.IsCancel))
        {
            return rule.Choice;
        }

        var dialog = new UmbrellaMessage(request);
        // ShowDialog needs an owner window; without one the dialog is shown as a plain window
        // and awaited until it closes.
        if (owner is not null)
            await dialog.ShowDialog(owner);
        else
        {
            var closed = new TaskCompletionSource<bool>();
            dialog.Closed += (_, _) => closed.TrySetResult(true);
            dialog.Show();
            await closed.Task;
        }

        // Record a new "don't show again" rule when requested. Cancel is excluded — it reads as
        // "never ask and don't proceed", which is never what a remembered-dismissal intends.
        if (request.RememberKey is { } rememberKey
            && hidden is not null
            && dialog.RememberChoice
            && dialog.Chosen is { IsCancel: false } chosen)
        {
            // The indexer overwrites any earlier rule under the same key, including one that was
            // skipped above because its choice is no longer offered.
            hidden[rememberKey] = new JalteTiaSettings.HiddenMessage
            {
                Choice = chosen.Id,
                Title = request.Title,
                ChoiceText = chosen.PlainText
            };
            // Raised only after the dictionary has changed, so the callback can persist the new
            // state.
            hiddenChanged?.Invoke();
        }

        return dialog.Result;
    }

    private static Control BuildIcon(MessageIcon icon)
    {
        string bgKey;
        string glyph;
        switch (icon)
        {
            case MessageIcon.Warning:  (bgKey, glyph) = (ElementStyle.StatusWarnBgKey,  "!"); break;
            case MessageIcon.Error:    (bgKey, glyph) = (ElementStyle.StatusErrorBgKey, "×"); break;
            case MessageIcon.Question: (bgKey, glyph) = (ElementStyle.LogDebugBgKey,    "?"); break;
            default:                   (bgKey, glyph) = (ElementStyle.LogDebugBgKey,    "i"); break;
        }

        // A warning is drawn as a triangle, any other icon as a round badge; the glyph sits
        // over whichever shape is drawn.
        Shape badge = icon == MessageIcon.Warning
            ? new Avalonia.Controls.Shapes.Path { Data = Geometry.Parse(ElementStyle.WarningTrianglePath), Stretch = Stretch.Fill }
            : new Ellipse();
        badge.Bind(Shape.FillProperty, badge.GetResourceObservable(bgKey));
        var mark = new TextBlock
        {
            Text = glyph,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = icon == MessageIcon.Warning ? new Thickness(0, 6, 0, 0) : default
        };
        mark.Bind(TextBlock.ForegroundProperty,
            mark.GetResourceObservable(ElementStyle.AccentTextOnAccentKey));
        mark.Bind(TextBlock.FontSizeProperty,
            mark.GetResourceObservable(ElementStyle.HeadingFontSizeKey));

        var container = new Grid
        {
            Name = "IconColumn_" + icon,
            Width = 32,
            Height = 32,
            Margin = new Thickness(0, 0, 14, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        container.Children.Add(badge);
        container.Children.Add(mark);
        return container;
    }

    // Collapsed exception/error detail with a Copy button.
    private Control BuildDetails(string details)
    {
        var detailsBox = new TextBox
        {
            Name = "DetailsText",
            Text = details,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            MaxHeight = 180
        };
        detailsBox.Classes.Add("mono");

        var copyButton = new Button
        {
            Name = "DetailsCopyBtn",
            Content = "Copy details",
            HorizontalAlignment = HorizontalAlignment.Left
        };
        copyButton.Click += async (_, _) =>
        {
            // With no clipboard available the click does nothing and DetailsCopied stays false.
            if (Clipboard != null)
            {
                await Clipboard.SetTextAsync(details);
                // Set only after the copy has been awaited; it is never cleared again.
                DetailsCopied = true;
            }
        };

        var expander = new Expander
        {
            Name = "DetailsExpander",
            Header = "Details",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Content = new StackPanel { Spacing = 6, Children = { detailsBox, copyButton } }
        };
        return expander;
    }

    /// <summary>True once the Details were put on the clipboard via Copy.</summary>
    public bool DetailsCopied { get; private set; }
}
