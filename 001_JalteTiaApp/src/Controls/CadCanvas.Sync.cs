using Avalonia.Threading;
using JalteTia.Rendering;

namespace JalteTia.App.Controls;

public sealed partial class CadCanvas
{
    /// <summary>Completes once the canvas has drawn what it holds now.</summary>
    internal Task SyncAsync(DisplayList list) => Dispatcher.UIThread.InvokeAsync(InvalidateScene, DispatcherPriority.Render).GetTask();
}
