using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using JalteTia.App.Dialogs;

namespace JalteTia.App.Tests;

// The app's message window: closing it with the window's close button chooses nothing, so a
// yes / no / cancel question answers Cancel, not its default Yes.
public class UmbrellaMessageTests
{
    [AvaloniaFact]
    public async Task Closing_a_question_without_a_choice_answers_cancel()
    {
        var owner = new Window();
        owner.Show();
        var answer = DismissableMessageBox.ShowYesNoCancel(owner, "Save", "Save the drawing?");

        owner.OwnedWindows.Single().Close();

        Assert.Equal(MessageBoxResult.Cancel, await answer);
    }
}
