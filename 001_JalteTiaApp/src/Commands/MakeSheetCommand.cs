namespace JalteTia.App.Commands;

/// <summary>Resumo dos lotes — gera pelo host o resumo dos lotes do desenho.</summary>
public sealed class MakeSheetCommand : CadCommand
{
    public override string Name => CadCommandNames.MakeSheet;
    public override string Description => "Resumo dos lotes (nome do lote em função do segmento/Comentário 1, área de cada lote + a área total em CL/QUADRA/DESENHO/DATA da planta), gerado em um TextEntity no grid padrão do CAD Store.";

    /// <summary>
    /// The host's task is returned directly, so the command completes when the summary is
    /// generated.
    /// </summary>
    public override Task ExecuteAsync(CommandContext context) => context.Host.MakeSheetAsync();
}
