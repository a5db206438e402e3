namespace JalteTia.App;

/// <summary>The busy overlay shown above native child windows while long work runs (Windows only):
/// it posts its updates through <c>post</c> to the UI thread and goes away when disposed.</summary>
internal sealed class BusyOverlay(Action<Action> post, object? owner) : IDisposable
{
    private bool _disposed;

    public void Dispose() => _disposed = true;
}
