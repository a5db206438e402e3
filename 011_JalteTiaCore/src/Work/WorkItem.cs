using System.Diagnostics;

namespace JalteTia.Core.Work;

/// <summary>One running long operation: its title, current step, progress and cancellation.</summary>
public sealed class WorkItem : IDisposable
{
    private readonly CancellationTokenSource _cancel;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private bool _disposed;

    internal WorkItem(string title, bool cancellable, bool reportProgress, WorkItem? outer)
    {
        Title = title;
        Text = title;
        Cancellable = cancellable || (outer?.Cancellable ?? false);
        ReportsProgress = reportProgress;
        Outer = outer;
        _cancel = outer is null ? new CancellationTokenSource() : CancellationTokenSource.CreateLinkedTokenSource(outer.Token);
    }

    public string Title { get; }

    /// <summary>The text of the current step (the title until a step is named).</summary>
    public string Text { get; private set; }

    /// <summary>Progress 0..1, or NaN while it is not known.</summary>
    public double Fraction { get; private set; } = double.NaN;

    public bool Cancellable { get; }

    /// <summary>False where the work shows no progress fraction.</summary>
    public bool ReportsProgress { get; }

    internal WorkItem? Outer { get; }

    public TimeSpan Elapsed => _clock.Elapsed;

    public CancellationToken Token => _cancel.Token;

    public CancellationToken Cancellation => _cancel.Token;

    public bool IsCancellationRequested => _cancel.IsCancellationRequested;

    public void Cancel() => _cancel.Cancel();

    public void ThrowIfCancelled() => _cancel.Token.ThrowIfCancellationRequested();

    /// <summary>Names the current step; a NaN fraction keeps the progress as it was.</summary>
    public void Step(string text, double fraction = double.NaN)
    {
        Text = text;
        if (!double.IsNaN(fraction))
            Report(fraction);
    }

    /// <summary>Replaces the current step's text, leaving the progress as it is.</summary>
    public void Update(string text) => Text = text;

    /// <summary>Sets the progress, clamped to 0..1.</summary>
    public void Report(double fraction)
    {
        if (ReportsProgress && !double.IsNaN(fraction))
            Fraction = Math.Clamp(fraction, 0, 1);
    }

    /// <summary>Sets the progress to <paramref name="done"/> of <paramref name="total"/>.</summary>
    public void Report(long done, long total)
    {
        if (total > 0)
            Report((double)done / total);
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        LongWork.End(this);
        _cancel.Dispose();
    }
}
