using Avalonia.Headless.XUnit;
using JalteTia.App.Commands;
using JalteTia.App.Controls;
using JalteTia.App.Editing;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;

namespace JalteTia.App.Tests;

// LINETYPE in the window runs through the shell's line type dialog: the dialog is offered the line
// type file beside the program, and the type ticked there is loaded into the drawing.
public class LineTypeDialogTests
{
    [AvaloniaFact]
    public async Task Linetype_loads_a_ticked_type_from_the_file_beside_the_program()
    {
        var host = System.Reflection.DispatchProxy.Create<ICadHost, CommandProcessorTests.Host>();
        string? offered = null;
        var ui = new AppEditorUi(new CommandProcessor(host), new CadCanvas(), _ => { })
        {
            LineTypeDialog = (state, read) =>
            {
                offered = state.DefaultFile;
                return Task.FromResult<LineTypeDialogResult?>(new(state.DefaultFile, ["DASHED"], state.Current, 1, 1));
            },
        };
        var document = new Document();
        var session = new EditorSession(document, ui, () => null!);

        await EditorCommands.Find(new LineTypeCommand().Name)!.RunAsync(session);

        Assert.True(File.Exists(offered));
        Assert.NotNull(document.LineTypes["DASHED"]);
    }
}
