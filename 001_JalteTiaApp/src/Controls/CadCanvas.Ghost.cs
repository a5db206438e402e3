namespace JalteTia.App.Controls;

public sealed partial class CadCanvas
{
    /// <summary>Returned by ShowAssistantGhost: disposing it removes that ghost (and no later one).</summary>
    private sealed class GhostHandle(CadCanvas canvas, AssistantGhost? ghost) : IDisposable
    {
        private bool disposed;

        public void Dispose()
        {
            if (disposed || ghost is null)
                return;
            disposed = true;
            canvas.ClearAssistantGhost(ghost);
        }
    }
}
