/*
 * Builds, in code, a fixed-width dialog that lets the user switch a listener on or off, opt into
 * starting it with the application, and copy a connection address to the clipboard. The window
 * never starts or stops anything itself. Checkbox clicks are forwarded as ToggleRequested and
 * AutoStartRequested, and the owner pushes the actual state back through SetState and
 * SetAutoStart. Those two methods raise the shared _updating flag while they write the checkboxes,
 * so the change handlers can tell those writes apart from user clicks and do not report them as
 * new requests.
 */
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using JalteTia.App.Controls;
using JalteTia.Assistant.Mcp.Remote;

namespace JalteTia.App.Dialogs;

/// <summary>
/// The "Gallebex in the browser" window. One on/off switch, a second opt-in to start it
/// automatically, the connection address with a copy button, and an explanation.
/// </summary>
public sealed class GallebexBrowserWindow : UmbrellaWindow
{
    /// <summary>The manual topic the window's help button opens.</summary>
    public const string ManualTopic = "Usar o JalteTia pelo Gallebex no navegador";

    private readonly TextBox _addressBox;
    private readonly TextBlock _statusText;
    private readonly TextBlock _blockerText;
    private readonly TextBlock _copiedText;
    private readonly CheckBox _enabledCheck;
    private readonly CheckBox _autoStartCheck;
    private readonly Button _copyButton;
    /// <summary>
    /// True only while SetState or SetAutoStart assign a checkbox. Both IsCheckedChanged handlers
    /// read it to drop the events caused by those assignments.
    /// </summary>
    private bool _updating;

    /// <summary>Raised when the listener is asked on or off.</summary>
    public event Action<bool>? ToggleRequested;

    /// <summary>Raised when the start with the application changes.</summary>
    public event Action<bool>? AutoStartRequested;

    /// <param name="address">The connection address, shown and copied.</param>
    public GallebexBrowserWindow(string address)
    {
        Name = "GallebexBrowserWindow";
        Title = LanguageManager.Current.Lang["mcp.remote.title"];
        HelpCommand = "mcp-in-gallebex";
        HelpSection = ManualTopic;
        Width = 520;
        // With the width fixed at 520, sizing to content height lets the window grow when wrapped
        // text or the blocker line appears, even though the user cannot resize it.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;

        _addressBox = new TextBox
        {
            Name = "TbAddress",
            IsReadOnly = true,
            MinWidth = 320,
        };
        _addressBox.Text = address;

        _statusText = new TextBlock
        {
            Name = "TxtStatus",
            TextWrapping = TextWrapping.Wrap,
        };
        _blockerText = new TextBlock
        {
            Name = "TxtBlocker",
            TextWrapping = TextWrapping.Wrap,
            IsVisible = false,
        };
        // Binding to the resource observable, rather than reading the brush once, keeps the colour
        // in step if the resource changes while the window is open.
        _blockerText.Bind(TextBlock.ForegroundProperty, this.GetResourceObservable(UmbrellaWindow.ToastInfoFg));

        _copiedText = new TextBlock
        {
            Name = "TxtCopied",
            Text = LanguageManager.Current.Lang["mcp.remote.copied"],
            IsVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _copiedText.Bind(TextBlock.ForegroundProperty, this.GetResourceObservable(Validators.Valida));

        _enabledCheck = new CheckBox
        {
            Name = "ChkEnabled",
            Content = LanguageManager.Current.Lang["mcp.remote.toggle"],
            FontWeight = FontWeight.SemiBold,
        };
        // IsChecked == true maps both false and null (indeterminate) to false, so subscribers only
        // ever receive a plain on or off.
        _enabledCheck.IsCheckedChanged += (_, _) =>
        {
            if (!_updating)
                ToggleRequested?.Invoke(_enabledCheck.IsChecked == true);
        };

        _autoStartCheck = new CheckBox
        {
            Name = "ChkAutoStart",
            Content = LanguageManager.Current.Lang["mcp.remote.autostart"],
        };
        _autoStartCheck.IsCheckedChanged += (_, _) =>
        {
            if (!_updating)
                AutoStartRequested?.Invoke(_autoStartCheck.IsChecked == true);
        };

        _copyButton = new Button
        {
            Name = "BtCopy",
            Content = LanguageManager.Current.Lang["mcp.remote.copy"],
        };
        // Copies the address captured by the constructor, which is also the text of the read-only
        // box. If the window has no clipboard, the handler returns without showing the copied
        // note. Once shown, the note stays visible, because nothing in this class hides it again.
        _copyButton.Click += async (_, _) =>
        {
            var clipboard = Clipboard;
            if (clipboard is null)
                return;
            await clipboard.SetTextAsync(address);
            _copiedText.IsVisible = true;
        };

        var help = new Button
        {
            Name = "BtAjudaMencaoClau",
            Content = LanguageManager.Current.Lang["mcp.remote.helpButton"],
            Classes = { "secondary" },
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Avalonia.Thickness(0),
        };
        // Passes ManualTopic, the same value set as HelpSection, so the button and the window's
        // help command point at one topic.
        help.Click += (_, _) => HelpTopicRequested?.Invoke(this, ManualTopic);

        var disclaimer = new TextBlock
        {
            Name = "TxtDisclaimer",
            Text = LanguageManager.Current.Lang["mcp.remote.disclaimer"],
            TextWrapping = TextWrapping.Wrap,
        };
        disclaimer.Bind(TextBlock.ForegroundProperty, this.GetResourceObservable(Validators.Valida));

        var content = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = LanguageManager.Current.Lang["mcp.remote.blurb"], TextWrapping = TextWrapping.Wrap },
                _enabledCheck,
                _autoStartCheck,
                _statusText,
                _blockerText,
                new TextBlock { Text = LanguageManager.Current.Lang["mcp.remote.link"], Margin = new Avalonia.Thickness(0, 6, 0, 0) },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Children = { _addressBox, _copyButton, _copiedText },
                },
                help,
                disclaimer,
            },
        };

        // Shows no cancel button, so the footer's only action closes the window. Closing leaves
        // the listener and auto-start settings exactly as the events already requested them.
        var footer = new Controls.DialogFooter(LanguageManager.Current.Lang["mcp.remote.done"], LanguageManager.Current.Lang["mcp.remote.doneHint"], 88, showCancel: false);
        footer.Ok.Click += (_, _) => Close();

        // The footer is added first and docked to the bottom, so the padded Border added after it
        // fills the remaining space above.
        var dock = new DockPanel();
        DockPanel.SetDock(footer, Dock.Bottom);
        dock.Children.Add(footer);
        dock.Children.Add(new Border { Padding = new Avalonia.Thickness(16), Child = content });
        Content = dock;
    }

    /// <summary>Shows the current state without raising the toggle event.</summary>
    /// <param name="on">Whether the listener is running.</param>
    /// <param name="status">The listener's state.</param>
    /// <param name="blocker">The reason the switch cannot be on, when it cannot.</param>
    public void SetState(bool on, RemoteBridgeStatus status, string? blocker)
    {
        // Assigning IsChecked runs the change handler synchronously, so the flag must already be
        // set at that moment. The finally block clears it even if the assignment throws, which
        // keeps later user clicks from being silently ignored.
        _updating = true;
        try
        {
            _enabledCheck.IsChecked = on;
        }
        finally
        {
            _updating = false;
        }
        _statusText.Text = LanguageManager.Current.Lang["mcp.remote.status"] + status.Text;
        _blockerText.Text = blocker;
        // The reason is shown only when one is given and the switch is off. For example, with on =
        // true and a non-null blocker, the text is stored but stays hidden.
        _blockerText.IsVisible = blocker != null && !on;
    }

    /// <summary>Shows whether the application starts the listener again on its own.</summary>
    /// <param name="on">Whether it does.</param>
    /// <param name="enabled">Whether the choice can be made now.</param>
    public void SetAutoStart(bool on, bool enabled)
    {
        _updating = true;
        try
        {
            _autoStartCheck.IsChecked = on;
            // This also sits inside the guarded block. Disabling the checkbox only stops user
            // clicks, and the owner can still change it through this method.
            _autoStartCheck.IsEnabled = enabled;
        }
        finally
        {
            _updating = false;
        }
    }
}
