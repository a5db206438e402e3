using Avalonia.Controls;
using Avalonia.Input;
using JalteTia.App.Controls;
using JalteTia.App.Dialogs;
using JalteTia.Assistant.Engineering;

namespace JalteTia.App;

/// <summary>MainWindow members its parts call and no part declares (names M–Z and the _ fields), written from their callers.</summary>
public partial class MainWindow
{
    // --- joins: the same thing under the name other parts use ---
    private static RibbonItem RibbonButton(string label, string command, string icon, string? tip) => Item(icon, command, label, tip);
    private bool ShowBusy(BusyWindow busy) => a(busy);
    private static BusyWindow ShowBusy(string text, bool cancellable) => a(text, cancellable);
    private static BusyWindow ShowBusyWindow(string text, bool cancellable) => a(text, cancellable);
    private static BusyWindow OpenBusyWindow(string text, bool cancellable) => a(text, cancellable);
    internal Task<T> RunBusy<T>(BusyWindow busy, Func<IProgress<WorkProgress>, CancellationToken, T> work) => RunBusyAsync(busy, work);

    /// <summary>The option values and theme keys the assistant settings are read under.</summary>
    private static class Settings
    {
        public const string AssistantModeDefault = nameof(AssistantModeDefault);
        public const string AssistantModeSama = nameof(AssistantModeSama);
        public const string AssistantModeCustom = nameof(AssistantModeCustom);
        public const string KeyAssistantGhostColorReplace = nameof(KeyAssistantGhostColorReplace);
        public const string KeyAssistantGhostColorCreate = nameof(KeyAssistantGhostColorCreate);
        public const string KeyAssistantGhostColorAdd = nameof(KeyAssistantGhostColorAdd);
    }

    /// <summary>A context-menu entry that runs <paramref name="action"/>, showing its shortcut and icon.</summary>
    private static MenuItem MenuCommand(string header, Action action, string? gesture, string? icon)
    {
        var item = new MenuItem { Header = header };
        if (gesture is not null) item.InputGesture = KeyGesture.Parse(gesture);
        if (icon is not null) item.Icon = new Icon { Kind = icon };
        item.Click += (_, e) =>
        {
            e.Handled = true;
            action();
        };
        return item;
    }
}
