using System.Collections.Generic;
using System.Threading.Tasks;
using JalteTia.Core.Model;

namespace JalteTia.Editor.Commands;

/// <summary>
/// MS — stands in model space by making the active layout's default viewport
/// current. While a viewport is already current the verb only reports it.
/// </summary>
public sealed class ModelSpaceCommand : EditorCommand
{
    public override string Name => Strings.R("E200_Cmd_MS_Name");
    public override string LocalName => Strings.R("E200_Cmd_MS_Name");
    public override IReadOnlyList<string> Aliases => new[] { Strings.R("E200_Cmd_MS_Info") };
    public override string Description => Strings.R("E200_Cmd_MS_Description");

    public override Task RunAsync(EditorSession s)
    {
        Document doc = s.Document;
        Core.Model.Layout? pap = doc.ActiveLayout;
        if (pap is null)
        {
            s.WriteLine(Strings.R("E209_NoActiveLayout"));
            return Task.CompletedTask;
        }

        // Running MS again inside a viewport must not swap the current viewport for the default
        // one.
        if (doc.ActiveViewport is not null)
        {
            s.WriteLine(Strings.R("E201_InsideViewport"));
            return Task.CompletedTask;
        }

        // A layout may lack a default viewport, in which case paper space stays current and the
        // user is told.
        Core.Entities.PaperViewport? land = pap.DefaultViewport;
        if (land is not null)
            doc.SetActiveViewport(land);
        else
            s.WriteLine(Strings.R("E202_NoModelViewport"));
        return Task.CompletedTask;
    }
}
