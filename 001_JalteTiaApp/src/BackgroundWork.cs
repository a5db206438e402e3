using JalteTia.App.Services;

namespace JalteTia.App;

/// <summary>Supervised background work: a failure is written to the log under the work's name.</summary>
public static class BackgroundWork
{
    /// <summary>Raised with the work's name and the exception when supervised work fails.</summary>
    public static event Action<string, Exception>? Failed;

    /// <summary>Runs <paramref name="work"/>, logging a failure under <paramref name="name"/> and
    /// passing it on to whoever awaits; a cancellation is not a failure.</summary>
    public static async Task GuardAsync(string name, Func<Task> work)
    {
        try
        {
            await work();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            AppLog.Error("tarefa em segundo plano falhou: " + name, ex);
            Failed?.Invoke(name, ex);
            throw;
        }
    }

    /// <summary>Starts <paramref name="work"/> without holding up the caller: posted to the caller's
    /// synchronization context (the UI thread, so the work may touch controls), or to the thread
    /// pool when there is none (before the application runs). A failure is logged and ends there,
    /// so the returned task always completes.</summary>
    public static Task Run(string name, Func<Task> work)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        async void Start()
        {
            try
            {
                await GuardAsync(name, work);
            }
            catch (Exception)
            {
                // Already logged by GuardAsync.
            }
            finally
            {
                done.SetResult();
            }
        }
        if (SynchronizationContext.Current is { } context) context.Post(_ => Start(), null);
        else _ = Task.Run(Start);
        return done.Task;
    }
}
