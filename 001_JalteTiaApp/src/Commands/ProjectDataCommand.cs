/*
 * Delegates entirely to the host's project-data view, returning its task so the command ends when
 * that call completes.
 */
namespace JalteTia.App.Commands;

/// <summary>
/// PROJECTDATA: shows the project data.
/// </summary>
public sealed class ProjectDataCommand : CadCommand
{
    public override string Name => "PROJECTDATA";
    public override string Description => "Fills the project data fields and opens their ribbon — same as AutoCAD's PROJECTDATA.";
    public override Task ExecuteAsync(CommandContext context) => context.Host.ShowProjectDataAsync();
}
