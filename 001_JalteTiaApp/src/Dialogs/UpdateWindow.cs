/*
 * Builds a fixed-width update dialog and fills it from an UpdateInfo. The constructor creates the
 * controls, lays them out and calls Refresh, which sets every label and which optional parts are
 * visible. The check button, or StartCheck, runs an async check that shows "Checking..." and then
 * refreshes from the result. The action button sets ActionRequested and closes the window, so the
 * caller reads that flag after the window closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Interactivity;
using JalteTia.App.Controls;

namespace JalteTia.App.Dialogs;

public sealed class UpdateWindow : UmbrellaWindow
{
    /// <summary>
    /// Stays null when no check function is given, and then the check button is disabled.
    /// </summary>
    private readonly Func<Task<UpdateInfo>>? _check;
    private readonly TextBlock _installed, _mode, _last, _status, _notes, _notesText, _note;
    private readonly ScrollViewer _notesHost;
    private readonly Button _act, _checkButton;
    /// <summary>
    /// Becomes true only when the action button is clicked; Close does not reset it.
    /// </summary>
    public bool ActionRequested { get; private set; }

    public UpdateWindow(UpdateInfo info, Func<Task<UpdateInfo>>? check)
    {
        _installed = new TextBlock { Name = "updateInstalled" }; _mode = new TextBlock { Name = "updateMode", TextWrapping = TextWrapping.Wrap }; _last = new TextBlock { Name = "updateLastCheck" };
        _status = new TextBlock { Name = "updateStatus", TextWrapping = TextWrapping.Wrap }; _notes = new TextBlock { Name = "updateNotesTitle", FontWeight = FontWeight.SemiBold }; _notesText = new TextBlock { Name = "updateNotes", TextWrapping = TextWrapping.Wrap };
        _note = new TextBlock { Name = "updateNote", TextWrapping = TextWrapping.Wrap };
        _act = new Button { Name = "updateAction", Classes = { "Primary" } };
        _checkButton = new Button { Name = "updateCheck", Content = "Check Now" };
        _check = check;
        Name = "updateWindow";
        Title = "JalteTia Updates";
        Width = 520;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        HelpSection = "Updates.md";
        // Binding to the resource observable lets these brushes follow theme changes instead of
        // keeping the colour from construction time.
        foreach (var text in new[] { _mode, _last, _note }) text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("UmbrellaTextBrush"));
        _notesHost = new ScrollViewer { MaxHeight = 220, Content = new Border { Padding = new Thickness(10, 8), CornerRadius = new CornerRadius(4), Child = _notesText } };
        ((Border)_notesHost.Content!).Bind(Border.BackgroundProperty, this.GetResourceObservable("UmbrellaAltSurfaceBrush"));
        _checkButton.IsEnabled = check is not null;
        _checkButton.Click += OnCheckClick;
        _act.Click += (_, _) => { ActionRequested = true; Close(); };
        var close = new Button { Name = "updateClose", Content = "Close", MinWidth = 80, IsCancel = true };
        close.Click += (_, _) => Close();
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { _checkButton, _act, close } };
        var panel = new StackPanel { Margin = new Thickness(18), Spacing = 8, Children = { new TextBlock { Text = "Automatic Updates", FontWeight = FontWeight.SemiBold, FontSize = 18 }, _installed, _mode, _last, _status, _notes, _notesHost, _note, actions } };
        Content = panel;
        Refresh(info);
        // Puts focus on the action button when it is shown, otherwise on Close.
        Opened += (_, _) => (_act.IsVisible ? (Control)_act : close).Focus();
    }
    public void Refresh(UpdateInfo info)
    {
        _installed.Text = "Installed: " + info.Installed;
        _mode.Text = "Mode: " + info.Mode + " channel";
        _last.Text = "Last check: " + info.LastCheck;
        _status.Text = info.Status;
        // The notes area is shown whenever Notes is non-null, even if it is empty.
        _notes.IsVisible = _notesHost.IsVisible = info.Notes is not null;
        // Falls back to a title built from NewVersion, so NewVersion "2.1" gives "Release Notes -
        // 2.1".
        _notes.Text = info.NotesTitle ?? (info.NewVersion is { } version ? "Release Notes - " + version : "Release Notes");
        // A notes value of "" or only spaces is shown as the placeholder text.
        _notesText.Text = string.IsNullOrWhiteSpace(info.Notes) ? "No release notes were provided." : info.Notes;
        _note.IsVisible = info.Note is not null;
        _note.Text = info.Note;
        // The action button is hidden when there is no label.
        _act.IsVisible = info.ActionLabel is not null;
        _act.Content = info.ActionLabel;
    }
    /// <summary>
    /// Event handlers must return void, so this one is async void.
    /// </summary>
    private async void OnCheckClick(object? sender, RoutedEventArgs e)
    {
        if (_check is null) return;
        await RunCheckAsync(_check);
    }

    /// <summary>Runs the given check at once and shows its result.</summary>
    public async void StartCheck(UpdateChecker checker) => await RunCheckAsync(checker.CheckAsync);

    private async Task RunCheckAsync(Func<Task<UpdateInfo>> check)
    {
        // The check button stays disabled until Refresh has shown the result, which blocks
        // overlapping checks.
        _checkButton.IsEnabled = false;
        _status.Text = "Checking...";
        Refresh(await check());
        _checkButton.IsEnabled = true;
    }
}
