/*
 * Shows a waiting window for a long task, with a progress bar and status text and an optional way
 * to cancel. The caller passes Token into the work, forwards each progress step to Report, and
 * calls Finish when the work ends. Until Finish runs, every attempt to close the window is vetoed;
 * if cancelling is allowed, the attempt becomes a cancel request instead. Lock disables cancelling
 * without signalling the token.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using JalteTia.App.Controls;
using JalteTia.Assistant.Engineering;

namespace JalteTia.App.Dialogs;

/// <summary>نافذة انتظار لعمل طويل: تعرض تقدّمه وتتيح إلغاءه.</summary>
public sealed class BusyWindow : UmbrellaWindow
{
    readonly CancellationTokenSource Stop = new();
    readonly TextBlock Status;
    readonly ProgressBar Bar;
    readonly Button CancelButton;
    readonly string HeadingText;
    /// <summary>
    /// Set only by Finish; it is the one condition that lets Closing go through.
    /// </summary>
    bool Finished;

    public BusyWindow() : this("جارٍ التنفيذ…", cancellable: true) { }

    public BusyWindow(string title, bool cancellable)
    {
        Status = new TextBlock { Name = "BusyStatus", TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        Bar = new ProgressBar { Name = "BusyProgress", Minimum = 0, Maximum = 1, Height = 8,
                                Margin = new Thickness(0, 10, 0, 0) };
        CancelButton = new Button { Name = "BusyCancel", Content = "إلغاء", MinWidth = 90, IsCancel = true };
        HeadingText = title;
        Name = "BusyWindow";
        Title = "تنفيذ";
        Width = 400;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        CancelButton.IsEnabled = cancellable;
        CancelButton.Click += (_, _) => Cancel();
        Closing += (_, e) =>
        {
            // Finish sets the flag before calling Close, so its own close is not vetoed.
            if (Finished) return;
            e.Cancel = true;                                 // لا يُغلق العمل الجاري من زر الإغلاق.
            if (CancelButton.IsEnabled) Cancel();
        };

        Content = new StackPanel
        {
            Margin = new Thickness(14),
            Children =
            {
                Status,
                Bar,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 14, 0, 0),
                    Children = { CancelButton }
                }
            }
        };
        // A zero total puts the bar in indeterminate mode and shows the heading alone until the
        // first real report.
        Report(new WorkProgress(string.Empty, 0, 0));
    }

    /// <summary>إشارة إلغاء، تُمرَّر لعمل المحرّك.</summary>
    public CancellationToken Token => Stop.Token;

    public string Heading => HeadingText;

    /// <summary>نص الحالة الحالي.</summary>
    public string Text => Status.Text ?? string.Empty;

    /// <summary>زر الإلغاء متاح.</summary>
    public bool CanCancel => CancelButton.IsEnabled;

    /// <summary>قيمة شريط التقدّم.</summary>
    public double Value => Bar.Value;

    /// <summary>خبر تقدّم من العمل: يحدّث الشريط ونص الحالة.</summary>
    public void Report(WorkProgress step)
    {
        // A zero or negative total means the amount of work is unknown. Done is clamped to the
        // range, so Done 12 of 10 shows 10 and Done -1 shows 0.
        Bar.IsIndeterminate = step.Total <= 0;
        if (step.Total > 0)
        {
            Bar.Maximum = step.Total;
            Bar.Value = Math.Clamp(step.Done, 0, step.Total);
        }
        var text = step.ToString();
        // After a cancel, later reports keep showing the cancelling text instead of progress.
        // Trailing dots and ellipses are trimmed from the heading so the text ends with a single
        // ellipsis.
        Status.Text = Stop.IsCancellationRequested
            ? "إلغاء…" + HeadingText.TrimEnd('.', '…') + "…"
            : text.Length == 0 ? HeadingText : $"{HeadingText} {text}";
    }

    /// <summary>يمنع الإلغاء من الآن.</summary>
    public void Lock()
    {
        CancelButton.IsEnabled = false;
    }

    public void Cancel()
    {
        Stop.Cancel();
        // Disabling the button also stops a later close attempt from calling Cancel a second time.
        Lock();
        Status.Text = "إلغاء…" + HeadingText.TrimEnd('.', '…') + "…";
    }

    /// <summary>العمل انتهى: يُغلق النافذة.</summary>
    public void Finish()
    {
        Finished = true;
        Close();
    }
}
