/*
 * Leaves the current viewport so that work goes to the active layout's sheet, and only reports a
 * message when no layout is active or no viewport is current.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using JalteTia.Core.Model;

namespace JalteTia.Editor.Commands;

/// <summary>
/// PS — stands in paper space, the sheet before any viewport takes it.
/// </summary>
public sealed class PaperSpaceCommand : EditorCommand
{
    public override string Name => Strings.R("E203_Cmd_PS_Name");
    public override string LocalName => Strings.R("E203_Cmd_PS_Name");
    public override IReadOnlyList<string> Aliases => new[] { Strings.R("E203_Cmd_PS_Aliases") };
    public override string Description => Strings.R("E203_Cmd_PS_Description");

    public override Task RunAsync(EditorSession s)
    {
        Document doc = s.Document;
        if (doc.ActiveLayout is null)
        {
            s.WriteLine(Strings.R("E209_NoActiveLayout"));
            return Task.CompletedTask;
        }

        // With no viewport current the document is already in paper space, so this reports the
        // fact and does not clear again.
        if (doc.ActiveViewport is null)
        {
            s.WriteLine(Strings.R("E204_AlreadyPaperSpace"));
            return Task.CompletedTask;
        }

        // Passing null clears the current viewport, the reverse of the MS verb setting the
        // layout's default viewport.
        doc.SetActiveViewport(null);
        return Task.CompletedTask;
    }
}
