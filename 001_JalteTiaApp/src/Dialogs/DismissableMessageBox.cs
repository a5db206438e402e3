using Avalonia.Controls;

namespace JalteTia.App.Dialogs;

/// <summary>The answer to a yes / no / cancel question.</summary>
public enum MessageBoxResult
{
    Cancel,
    Yes,
    No,
}

/// <summary>Yes / no / cancel questions shown as the app's message window.</summary>
public static class DismissableMessageBox
{
    /// <summary>Asks <paramref name="question"/>; closing the window answers Cancel.</summary>
    public static async Task<MessageBoxResult> ShowYesNoCancel(Window owner, string title, string question)
    {
        var request = new MessageRequest
        {
            Title = title,
            Heading = question,
            Icon = MessageIcon.Question,
            Choices = [new MessageChoice("yes", "_Yes", IsDefault: true), new MessageChoice("no", "_No"), MessageChoice.Cancel],
        };
        return await UmbrellaMessage.ShowAsync(owner, request) switch
        {
            "yes" => MessageBoxResult.Yes,
            "no" => MessageBoxResult.No,
            _ => MessageBoxResult.Cancel,
        };
    }
}
