using Avalonia.Controls;

namespace JalteTia.App.Services;

/// <summary>Draws the user to a window that asks something while another window has the focus.</summary>
public static class AttentionSignal
{
    /// <summary>Brings <paramref name="window"/> forward when it is not the active one.</summary>
    public static void StartIfUnfocused(Window window)
    {
        if (!window.IsActive) window.Activate();
    }
}
