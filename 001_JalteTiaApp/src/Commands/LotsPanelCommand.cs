namespace JalteTia.App.Commands;

/// <summary>
/// Desenho de Lotes — exibe o painel de lotes.
/// </summary>
public sealed class LotsPanelCommand : CadCommand
{
    public override string Name => CadCommandNames.Lots;
    public override string Description => "Alterna o painel de desenho de lotes (entrada por teclado e atalhos de mouse no canvas).";

    public override Task ExecuteAsync(CommandContext context)
    {
        // Passes true, so the panel is shown rather than toggled, whatever the description says.
        context.Host.ShowLotsPanel(true);
        return Task.CompletedTask;
    }
}
