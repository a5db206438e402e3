/*
 * Opens the loteamento palette for LOTEAMENTO or its alias lot by passing true to the host,
 * finishing synchronously with a completed task.
 */
namespace JalteTia.App.Commands;

/// <summary>LOTEAMENTO: open the palette.</summary>
public sealed class LoteamentoPaletteCommand : CadCommand
{
    public override string Name => "LOTEAMENTO"; public override string LocalName => "lot";
    public override IReadOnlyList<string> Aliases => ["lot"];
    public override string Description => "Abre a paleta de loteamento.";
    public override Task ExecuteAsync(CommandContext context) { context.Host.ShowLoteamento(true); return Task.CompletedTask; }
}
