/*
 * Checks how FormWindow orders its asynchronous work, using Recalculate and PictureEdit callbacks
 * that return tasks the test completes by hand. After each completion the test runs the UI
 * dispatcher's queued jobs, so the window acts on the result before the test checks whether it
 * closed or which gestures reached PictureEdit.
 */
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

        // A recalculation is pending when OK is pressed, and a picture edit starts after OK, so
        // the close has to wait for work begun after it as well.
        _ = window.RecalculateAsync("name");
        window.Accept();
        _ = window.EditPictureAsync(new FormPictureGesture(0, 0, 5, 5, FormPictureGesturePhase.Move));
        recalculated.SetResult([]);
        Dispatcher.UIThread.RunJobs();
        // Only the recalculation has answered; the edit is still pending, so the window must still
        // be open.
        Assert.False(closed);
        edited.SetResult([]);
        Dispatcher.UIThread.RunJobs();

        Assert.True(closed);
    }

    [AvaloniaFact]
    public void Move_of_a_new_drag_runs_after_a_drop_chained_behind_a_slow_edit()
    {
        var slow = new TaskCompletionSource<IReadOnlyList<FormUpdate>>();
        var seen = new List<FormPictureGesturePhase>();
        var window = new FormWindow(new FormRequest
        {
            Name = "Lot", Title = "Lot",
            Fields = [new FormField { Key = "name", Label = "Name", Value = "A" }],
            Picture = (_, _) => [],
            PictureEdit = (_, _, gesture) =>
            {
                seen.Add(gesture.Phase);
                // Only the first call, the Move, gets the slow task; later calls answer at once,
                // so a gesture overtaking another would show in seen.
                return seen.Count == 1 ? slow.Task : Task.FromResult<IReadOnlyList<FormUpdate>>([]);
            },
        });
        window.Show();

        _ = window.EditPictureAsync(new FormPictureGesture(0, 0, 5, 5, FormPictureGesturePhase.Move));
        _ = window.EditPictureAsync(new FormPictureGesture(0, 0, 6, 6, FormPictureGesturePhase.Drop));
        _ = window.EditPictureAsync(new FormPictureGesture(9, 9, 10, 10, FormPictureGesturePhase.Move));
        slow.SetResult([]);
        Dispatcher.UIThread.RunJobs();

        // The new drag's Move must not reach PictureEdit ahead of the Drop queued behind the slow
        // first edit.
        Assert.Equal([FormPictureGesturePhase.Move, FormPictureGesturePhase.Drop, FormPictureGesturePhase.Move], seen);
    }

    [AvaloniaFact]
    public void Field_on_the_row_of_an_unlabelled_caption_keeps_its_value()
    {
        var window = new FormWindow(new FormRequest
        {
            Name = "Lot", Title = "Lot",
            Fields =
            [
                new FormField { Key = "hint", Label = "", Kind = FormFieldKind.Info, Value = "Lot name:" },
                new FormField { Key = "name", Label = "Name", Value = "A", SameRow = true },
            ],
        });

        Assert.Equal("A", window.Values.Text("name"));
    }
}
