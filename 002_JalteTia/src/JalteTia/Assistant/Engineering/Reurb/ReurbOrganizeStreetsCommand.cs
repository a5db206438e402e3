/*
 * Runs the Reurb street organizer inside one transaction, committing only when the result reports
 * a change, then prints the report through ReurbCommandSupport.
 */
using AreaTracing;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Editor.Commands;

namespace JalteTia.Assistant.Engineering.Reurb;

public sealed class ReurbOrganizeStreetsCommand : EditorCommand
{
    public override string Name => "REURB_ORGANIZE_STREETS";
    public override string LocalName => ReurbStrings.OrganizarRuas;
    public override string Description => ReurbStrings.OrganizarRuasDescricao;

    public override Task RunAsync(EditorSession session)
    {
        using Transaction t = session.StartTransaction(ReurbStrings.OrganizarRuas);
        ReurbOrganizeResult result = ReurbStreetOrganizer.Organize(session.Document, t, session.TextMeasurer, null);

        // An unchanged result is never committed; the report below is written either way.
        if (result.Changed) 
            t.Commit();

        ReurbCommandSupport.ReportOrganizeResult(session, result);
        
        // All work above is synchronous, so a completed task is returned.
        return Task.CompletedTask;
    }
}
