using cpk;

namespace JalteTia.App.Commands;

/// <summary>
/// EXTERNALREFERENCES — the External References palette, the name the toolbar documents.
/// </summary>
public sealed class ExternalReferencesCommand : CadCommand
{
    public override string Name => iqh.caA();

    public override IReadOnlyList<string> Aliases => [iqh.caa(), iqh.caB(), iqh.BgM(), iqh.cab(), iqh.caC(), iqh.BPI(), iqh.cac()];

    public override string Description => iqh.caD();

    /// <summary>
    /// Always asks to show the palette; it never hides it, so repeating the command leaves it open.
    /// </summary>
    public override Task ExecuteAsync(CommandContext context)
    {
        context.Host.ShowExternalReferences(true);
        return Task.CompletedTask;
    }
}
