/*
 * Maps a set of point, geo and sheet commands onto host operations: each ExecuteAsync hands its
 * work to context.Host, either by returning the host's task directly or by calling a synchronous
 * Show method and returning a completed task. The four prompt-driven commands share one pattern.
 * Each builds its prompt from fixed text plus the keyword list's Display and awaits a reply. It
 * stops silently on null, takes the default key for blank input, and otherwise resolves the
 * trimmed text with Match, printing InvalidOption when nothing fits. GeoSheetCommand extends this
 * with a second prompt for two of its options and composes the final key before calling the host.
 */
namespace JalteTia.App.Commands;

/// <summary>
/// Importar pontos — importa pontos de um arquivo de texto para o desenho.
/// </summary>
public sealed class ImportPointsCommand : CadCommand
{
    public override string Name => CadCommandNames.ImportPoints;
    public override IReadOnlyList<string> Aliases => new[] { CadCommandNames.ImportPointsAlias };
    public override string Description => "Importa pontos de um arquivo de texto (placeholders ST/D/XD/ZD/NT/CL/PL).";

    /// <summary>
    /// The host's task is returned without awaiting, so the command finishes when the host's import
    /// does, and no state is kept here.
    /// </summary>
    public override Task ExecuteAsync(CommandContext context) => context.Host.ImportPointsAsync();
}

/// <summary>
/// Exportar pontos — exporta os pontos do desenho para um arquivo de texto.
/// </summary>
public sealed class ExportPointsCommand : CadCommand
{
    public override string Name => CadCommandNames.ExportPoints;
    public override string Description => "Exporta os pontos do desenho para um arquivo de texto (placeholders ST/D/XD/ZD/NT/CL/PL).";

    public override Task ExecuteAsync(CommandContext context) => context.Host.ExportPointsAsync();
}

/// <summary>Pontos — exibe a janela de pontos.</summary>
public sealed class PointsPanelCommand : CadCommand
{
    public override string Name => CadCommandNames.PointsPanel;
    public override string Description => "Abre a janela de pontos (estilo de texto, aviso, blocos, label e a grade Código/Descrição/Observação do painel do canvas).";

    public override Task ExecuteAsync(CommandContext context)
    {
        // Showing the panel is synchronous, so the method returns an already completed task to
        // satisfy the async contract.
        context.Host.ShowPointsPanel(true);
        return Task.CompletedTask;
    }
}

/// <summary>Georreferenciamento — exibe a janela de georreferenciamento.</summary>
public sealed class GeoPanelCommand : CadCommand
{
    public override string Name => CadCommandNames.PointsGeo;
    public override string Description => "Abre a janela de Georreferenciamento (X/Y/Z, EPSG, importar/converter e a grade de pontos do desenho).";

    public override Task ExecuteAsync(CommandContext context)
    {
        // This follows the same synchronous pattern as the points panel: the geo window is shown
        // and a completed task is returned.
        context.Host.ShowGeoPanel(true);
        return Task.CompletedTask;
    }
}

/// <summary>Cores dos confrontantes — pergunta Sim/Não (Enter usa o padrão), liga, desliga ou mantém
/// o estado conforme a resposta e informa o estado resultante.</summary>
public sealed class ConfrontanteColorsCommand : CadCommand
{
    /// <summary>
    /// The list is parsed once per type from the primary and local keyword sets and is shared by
    /// every run. Its Display text is spliced into the prompt, so the options listed there are the
    /// ones Match resolves.
    /// </summary>
    private static readonly JalteTia.Editor.Input.KeywordList Keywords =
        JalteTia.Editor.Input.KeywordList.Parse(CommandPrompts.ConfrontanteColorsKeywords, CommandPrompts.ConfrontanteColorsLocalKeywords);

    public override string Name => CadCommandNames.ConfrontanteColor;
    public override string Description => "Liga/desliga as cores dos confrontantes (seleção por confrontante como cor — QuickSelect.Color).";

    public override async Task ExecuteAsync(CommandContext context)
    {
        var input = await context.GetStringAsync(CommandPrompts.ConfrontanteColorsPrompt + ConfrontanteColorsCommand.Keywords.Display + CommandPrompts.ConfrontanteColorsPromptSuffix);
        // A null reply ends the command with no message and no host call.
        if (input is null) return;
        // Trimming decides both branches: a reply of only spaces becomes the default key, while "
        // x " is matched as "x".
        var key = input.Trim().Length == 0 ? CommandPrompts.ConfrontanteColorsDefault : ConfrontanteColorsCommand.Keywords.Match(input.Trim());
        if (key is null) { context.WriteLine(CommandPrompts.InvalidOption); return; }

        // Yes maps to true, No to false, and any other matched key to null. The printed message
        // follows the bool the host returns, not the requested value.
        var on = context.Host.SetConfrontanteColors(key == CommandPrompts.ConfrontanteColorsYes ? true : (key == CommandPrompts.ConfrontanteColorsNo ? false : default(bool?)));
        context.WriteLine(on ? CommandPrompts.ConfrontanteColorsOn : CommandPrompts.ConfrontanteColorsOff);
    }
}

/// <summary>Texto geo — pergunta a opção (Enter usa o padrão) e gera o texto geo pelo host.</summary>
public sealed class GeoCardCommand : CadCommand
{
    private static readonly JalteTia.Editor.Input.KeywordList Keywords =
        JalteTia.Editor.Input.KeywordList.Parse(CommandPrompts.GeoCardKeywords, CommandPrompts.GeoCardLocalKeywords);

    public override string Name => CadCommandNames.GeoCard;
    public override string Description => "Gera o texto geo (repositório URBANO, no canvas e ao criar CARTAGEO).";

    public override async Task ExecuteAsync(CommandContext context)
    {
        var input = await context.GetStringAsync(CommandPrompts.GeoCardPrompt + GeoCardCommand.Keywords.Display + CommandPrompts.GeoCardPromptSuffix);
        if (input is null) return;
        var key = input.Trim().Length == 0 ? CommandPrompts.GeoCardDefault : GeoCardCommand.Keywords.Match(input.Trim());
        if (key is null) { context.WriteLine(CommandPrompts.InvalidOption); return; }
        // The resolved key, whether default or matched, is passed to the host unchanged; this
        // command does no further interpretation.
        await context.Host.GeoCardAsync(key);
    }
}

/// <summary>Tabela analítica — pergunta a opção (Enter usa o padrão) e altera o texto pelo host.</summary>
public sealed class AnalyticTableCommand : CadCommand
{
    private static readonly JalteTia.Editor.Input.KeywordList Keywords =
        JalteTia.Editor.Input.KeywordList.Parse(CommandPrompts.AnalyticTableKeywords, CommandPrompts.AnalyticTableLocalKeywords);

    public override string Name => CadCommandNames.Analytic;
    public override string Description => "Altera o texto do perímetro para o maxrev do repositório jurídico (Simutânea/Sequêncial, escolha de tabela/MaxRevStore).";

    public override async Task ExecuteAsync(CommandContext context)
    {
        var input = await context.GetStringAsync(CommandPrompts.AnalyticTablePrompt + AnalyticTableCommand.Keywords.Display + CommandPrompts.AnalyticTablePromptSuffix);
        if (input is null) return;
        var key = input.Trim().Length == 0 ? CommandPrompts.AnalyticTableDefault : AnalyticTableCommand.Keywords.Match(input.Trim());
        if (key is null) { context.WriteLine(CommandPrompts.InvalidOption); return; }
        // As in GeoCardCommand, the key goes to the host as is. An invalid reply returns before
        // this call, so the host never receives a null key.
        await context.Host.AnalyticTableAsync(key);
    }
}

/// <summary>Quadro de lotes / planilha geo — pergunta a opção e, para duas delas, uma sub-opção
/// que é anexada à chave; a chave final vai para o host.</summary>
public sealed class GeoSheetCommand : CadCommand
{
    /// <summary>
    /// There are three lists: the main option list, and one sub-option list for each of the two
    /// options that need a second prompt.
    /// </summary>
    private static readonly JalteTia.Editor.Input.KeywordList GeoSheetKeywords =
        JalteTia.Editor.Input.KeywordList.Parse(CommandPrompts.GeoSheetKeywords, CommandPrompts.GeoSheetLocalKeywords);
    private static readonly JalteTia.Editor.Input.KeywordList GeoQuadroKeywords =
        JalteTia.Editor.Input.KeywordList.Parse(CommandPrompts.GeoQuadroKeywords, CommandPrompts.GeoQuadroLocalKeywords);
    private static readonly JalteTia.Editor.Input.KeywordList GeoPlanKeywords =
        JalteTia.Editor.Input.KeywordList.Parse(CommandPrompts.GeoPlanKeywords, CommandPrompts.GeoPlanLocalKeywords);

    public override string Name => CadCommandNames.GeoSheet;
    public override string Description => "Gera o texto do quadro de lotes ou da planilha do georreferenciamento (QUADRO / PLANILHAGEO-PLAN / PLANILHAGEO-SGL / PLANILHAGEO-FULANO).";

    public override async Task ExecuteAsync(CommandContext context)
    {
        var input = await context.GetStringAsync(CommandPrompts.GeoSheetPrompt + GeoSheetCommand.GeoSheetKeywords.Display + CommandPrompts.GeoSheetPromptSuffix);
        if (input is null) return;
        var key = input.Trim().Length == 0 ? CommandPrompts.GeoSheetDefault : GeoSheetCommand.GeoSheetKeywords.Match(input.Trim());
        if (key is null) { context.WriteLine(CommandPrompts.InvalidOption); return; }

        // The second prompt runs only when the first key equals the quadro option. Its sub-key is
        // appended with no separator, so option X with sub-key Y reaches the host as XY.
        if (key == CommandPrompts.GeoSheetQuadroOption)
        {
            var input2 = await context.GetStringAsync(CommandPrompts.GeoQuadroPrompt + GeoSheetCommand.GeoQuadroKeywords.Display + CommandPrompts.GeoQuadroPromptSuffix);
            if (input2 is null) return;
            var key2 = input2.Trim().Length == 0 ? CommandPrompts.GeoQuadroDefault : GeoSheetCommand.GeoQuadroKeywords.Match(input2.Trim());
            if (key2 is null) { context.WriteLine(CommandPrompts.InvalidOption); return; }
            key = CommandPrompts.GeoSheetQuadroOption + key2;
        }
        // This check runs after the quadro branch may have rewritten key, so it compares against
        // the possibly composed value. A null or invalid sub-reply stops the command before the
        // host call, just as at the first prompt.
        if (key == CommandPrompts.GeoSheetPlanOption)
        {
            var input2 = await context.GetStringAsync(CommandPrompts.GeoPlanPrompt + GeoSheetCommand.GeoPlanKeywords.Display + CommandPrompts.GeoPlanPromptSuffix);
            if (input2 is null) return;
            var key2 = input2.Trim().Length == 0 ? CommandPrompts.GeoPlanDefault : GeoSheetCommand.GeoPlanKeywords.Match(input2.Trim());
            if (key2 is null) { context.WriteLine(CommandPrompts.InvalidOption); return; }
            key = CommandPrompts.GeoSheetPlanOption + key2;
        }
        // Options other than the two handled above reach the host as the bare key from the first
        // prompt.
        await context.Host.GeoSheetAsync(key);
    }
}
