using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using JalteTia.App.Dialogs;
using JalteTia.Editor.Input;

namespace JalteTia.App.Tests;

// A close asked for while the system is still answering is carried out once every answer is in.
public class FormWindowTests
{
    [AvaloniaFact]
    public void Ok_pressed_while_answering_closes_after_an_edit_started_meanwhile()
    {
        var recalculated = new TaskCompletionSource<IReadOnlyList<FormUpdate>>();
        var edited = new TaskCompletionSource<IReadOnlyList<FormUpdate>>();
        var window = new FormWindow(new FormRequest
        {
            Name = "Lot", Title = "Lot",
            Fields = [new FormField { Key = "name", Label = "Name", Value = "A" }],
            Picture = (_, _) => [],
            PictureEdit = (_, _, _) => edited.Task,
            Recalculate = (_, _) => recalculated.Task,
        });
        var closed = false;
        window.Closed += (_, _) => closed = true;
        window.Show();

        _ = window.RecalculateAsync("name");
        window.Accept();
        _ = window.EditPictureAsync(new FormPictureGesture(0, 0, 5, 5, FormPictureGesturePhase.Move));
        recalculated.SetResult([]);
        Dispatcher.UIThread.RunJobs();
        Assert.False(closed);
        edited.SetResult([]);
        Dispatcher.UIThread.RunJobs();

        Assert.True(closed);
    }
}
