/*
 * Runs the host's publish manager and returns its task unchanged, so the command ends when that
 * call completes, with no drawing check here.
 */
namespace JalteTia.App.Commands;

/// <summary>PUBLISH: shows the publish manager for the session's sheets.</summary>
public sealed class PublishCommand : CadCommand
{
    public override string Name => "PUBLISH";
    public override string LocalName => "PUBLISH";
    public override IReadOnlyList<string> Aliases => ["PUBLISH"];
    public override string Description => "Publica as pranchas da sessão em PDF.";
    public override Task ExecuteAsync(CommandContext context) => context.Host.ShowPublishAsync();
}
