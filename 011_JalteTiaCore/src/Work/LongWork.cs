namespace JalteTia.Core.Work;

/// <summary>
/// The long operations running now, innermost last. Code deep inside a computation reports progress
/// and checks for cancellation through <see cref="Current"/> without being handed the item; the
/// window that shows the busy indicator listens to <see cref="Started"/> and <see cref="Finished"/>.
/// </summary>
public static class LongWork
{
    private static readonly object Gate = new();
    private static readonly List<WorkItem> Active = new();

    /// <summary>Raised when an outermost work item begins.</summary>
    public static event Action<WorkItem>? Started;

    /// <summary>Raised when an outermost work item ends.</summary>
    public static event Action<WorkItem>? Finished;

    /// <summary>The innermost running work item, or null when nothing long is running.</summary>
    public static WorkItem? Current
    {
        get { lock (Gate) return Active.Count > 0 ? Active[^1] : null; }
    }

    /// <summary>The cancellation token of the running work, or none.</summary>
    public static CancellationToken Token => Current?.Token ?? CancellationToken.None;

    /// <summary>Begins a work item; disposing it ends it. A nested item shares its outer item's cancellation.</summary>
    public static WorkItem Begin(string title, bool cancellable = false, bool reportProgress = true)
    {
        WorkItem item;
        bool outermost;
        lock (Gate)
        {
            var outer = Active.Count > 0 ? Active[^1] : null;
            item = new WorkItem(title, cancellable, reportProgress, outer);
            Active.Add(item);
            outermost = outer is null;
        }
        if (outermost)
            Started?.Invoke(item);
        return item;
    }

    /// <summary>Begins a work item that cannot be cancelled.</summary>
    public static WorkItem Enter(string title) => Begin(title, false);

    /// <summary>Names the running work's current step; <paramref name="fraction"/> NaN leaves the progress open.</summary>
    public static void Step(string text, double fraction = double.NaN) => Current?.Step(text, fraction);

    /// <summary>Throws <see cref="OperationCanceledException"/> when the running work was cancelled.</summary>
    public static void ThrowIfCancelled() => Current?.ThrowIfCancelled();

    internal static void End(WorkItem item)
    {
        bool outermost;
        lock (Gate)
        {
            if (!Active.Remove(item))
                return;
            outermost = item.Outer is null;
        }
        if (outermost)
            Finished?.Invoke(item);
    }
}
