/*
 * Shows sheet-by-sheet progress for a publish run and exposes a cancellation token that the
 * running work can observe. Report updates the bar and text, while Cancel or closing the window
 * signals the token, and Finish closes the window without cancelling.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using JalteTia.App.Controls;
using JalteTia.App;
using System;
using System.Threading;

namespace JalteTia.App.Dialogs;

public sealed partial class PlotProgressWindow : UmbrellaWindow
{
    private readonly CancellationTokenSource _cts = new();
    private readonly TextBlock _text = new() { Name = "txtPlotProgress", TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    private readonly Button _cancel;
    private readonly ProgressBar _bar = new() { Name = "prgPlotProgress", Minimum = 0, Height = 8, Margin = new Avalonia.Thickness(0, 10, 0, 0) };
    private readonly string _title;
    private readonly int _count;
    private bool _finished;

    public PlotProgressWindow() : this(Loc.Plot, 1) { }

    public PlotProgressWindow(string title, int sheets)
    {
        _cancel = new Button { Name = "btnPlotProgressCancel", Content = "Cancel", MinWidth = 90, IsCancel = true };
        Name = "PlotProgressWindow";
        Title = "PDF Publish";
        Width = 380;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        _title = title;
        // At least one sheet, so the bar maximum and the "of" count are never zero.
        _count = Math.Max(1, sheets);
        _bar.Maximum = _count;
        _cancel.Click += (_, _) => Cancel();
        // Closing the window any way other than through Finish cancels the work.
        Closing += (_, e) => { if (!_finished) _cts.Cancel(); };
        Content = new StackPanel { Margin = new Avalonia.Thickness(14), Children = { _text, _bar, new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Margin = new Avalonia.Thickness(0, 14, 0, 0), Children = { _cancel } } } };
        Report(0);
    }

    public CancellationToken Token => _cts.Token;
    public string Text => _text.Text ?? string.Empty;

    public void Report(int done)
    {
        // The text names the sheet in progress: with 0 done it reads "1 of N", and it stays at N
        // once all are done.
        _bar.Value = Math.Clamp(done, 0, _count);
        _text.Text = _cts.IsCancellationRequested
            ? "Cancelled"
            : $"Publishing {_title}: {Math.Clamp(done + 1, 1, _count)} of {_count}";
    }

    public void Cancel()
    {
        _cts.Cancel();
        _cancel.IsEnabled = false;
        // Refreshes the text to "Cancelled" while keeping the bar where it was.
        Report((int)_bar.Value);
    }

    public void Finish()
    {
        // Set before Close so the Closing handler does not cancel a completed run.
        _finished = true;
        Close();
    }
}
