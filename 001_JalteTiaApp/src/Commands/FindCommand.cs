namespace JalteTia.App.Commands;

/// <summary>
/// Localizar/Substituir — abre a janela de pesquisa e substituição nos textos do desenho.
/// </summary>
public sealed class FindCommand : CadCommand
{
    public override string Name => CadCommandNames.LocateFind;
    public override string LocalName => CadCommandNames.LocateFindLocalAlias;
    public override IReadOnlyList<string> Aliases => new[] { CadCommandNames.LocateFindLocalAlias };
    public override string Description => "Localizar/Substituir — pesquisa/substitui nos textos e nas entidades de texto.";

    /// <summary>
    /// The host's task is returned directly, so the command finishes when the window call
    /// completes.
    /// </summary>
    public override Task ExecuteAsync(CommandContext context) => context.Host.ShowFindReplaceAsync();
}
