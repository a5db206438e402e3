namespace JalteTia.App.Commands;

/// <summary>
/// Verificação Ortográfica — abre a janela de verificação dos textos do desenho.
/// </summary>
public sealed class SpellCommand : CadCommand
{
    public override string Name => CadCommandNames.LocateSpell;
    public override string LocalName => CadCommandNames.LocateSpellLocalAlias;
    /// <summary>
    /// Two aliases besides the local name reach the same spell-check window.
    /// </summary>
    public override IReadOnlyList<string> Aliases => new[] { CadCommandNames.LocateSpellLocalAlias, CadCommandNames.LocateSpellAlias };
    public override string Description => "Verificação ortográfica — verifica textos contra um repositório (LXA/LXS/LXE).";

    /// <summary>
    /// The host's task is returned as is, so awaiting the command awaits the spell-check window
    /// call.
    /// </summary>
    public override Task ExecuteAsync(CommandContext context) => context.Host.ShowSpellCheckAsync();
}

/// <summary>
/// Seleção por Confrontante — abre a janela de seleção rápida de pontos do desenho.
/// </summary>
public sealed class QuickSelectCommand : CadCommand
{
    public override string Name => CadCommandNames.QuickSelect;
    public override string Description => "Seleção por Confrontante — pontos do desenho por Plano/Código/Classe/Segmentos/Lote.";

    /// <summary>
    /// This command has no aliases or local name, so only its Name invokes it.
    /// </summary>
    public override Task ExecuteAsync(CommandContext context) => context.Host.ShowQuickSelectAsync();
}
