using Avalonia.Threading;

namespace JalteTia.App.Controls;

public sealed partial class AssistantPanel
{
    /// <summary>Brings the panel forward: the draft takes focus once the panel is laid out, as on activation.</summary>
    public Task ActivateAsync()
    {
        Dispatcher.UIThread.Post(FocusDraftIfIdle, DispatcherPriority.Background);
        return Task.CompletedTask;
    }
}
