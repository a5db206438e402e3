/*
 * Runs three stages under one busy indicator. It fills missing lot confrontants, counts the stored
 * gleba's edges that still have none, and prints the summary from the shared missing-items
 * routine. Because the count runs after the fill, it only includes edges the fill left unfronted.
 */
#nullable enable
using System.Threading.Tasks;
using Localization;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Editor;
using JalteTia.Editor.Commands;

namespace JalteTia.Assistant.Engineering.Loteamento;

/// <summary>
/// <c>LOTEAMENTO-MISSING</c> — assistente do Loteamento: preenche os
/// confrontantes faltantes dos lotes, conta na gleba gerida as arestas ainda
/// sem confrontante e mostra o resumo do que falta.
/// </summary>
public sealed class LoteamentoMissingCommand : EditorCommand
{
    /// <inheritdoc />
    public override string Name => StringTable.GetString763();

    /// <inheritdoc />
    public override string LocalName => StringTable.GetString763();

    /// <inheritdoc />
    public override string Description => StringTable.LOTEAMENTO_MISSING_DESC();

    /// <inheritdoc />
    public override async Task RunAsync(EditorSession s)
    {
        // The using declaration keeps the busy scope open until the method returns, across every
        // stage.
        using var work = await s.BusyAsync(StringTable.LOTEAMENTO_MISSING_BUSY()).ConfigureAwait(true);
        work.Step(StringTable.REURB_MISSING_BUSY_INFILL(), double.NaN);
        // The short delay yields before each synchronous stage, and ConfigureAwait(true) resumes
        // on the captured context.
        await Task.Delay(1).ConfigureAwait(true);
        // A null second argument is passed as the scope; the returned count is reported only when
        // positive.
        var filled = LoteamentoConfrontantFill.Apply(s.Document, null);
        if (filled > 0)
        {
            s.Ui.WriteLine(StringTable.LOTEAMENTO_MISSING_INFILLED() + filled + StringTable.LOTEAMENTO_MISSING_INFILLED_TAIL());
        }
        work.Step(StringTable.LOTEAMENTO_MISSING_BUSY_LOTS(), double.NaN);
        await Task.Delay(1).ConfigureAwait(true);
        var gleba = LoteamentoStore.Gleba(s.Document);
        // With no gleba the count stays 0, and no gleba line is printed below.
        var unfronted = gleba is null ? 0 : LoteamentoScene.CountUnfrontedEdges(s.Document, gleba);
        work.Step(StringTable.LOTEAMENTO_MISSING_BUSY_STREETS(), double.NaN);
        await Task.Delay(1).ConfigureAwait(true);
        // The summary text comes from the Reurb missing command's Toggle, with the same null
        // scope.
        s.Ui.WriteLine(ReurbMissingCommand.Toggle(s.Document, null, s.TextMeasurer));
        if (gleba is not null)
        {
            // A zero count prints the dedicated no-edges message instead of a count of 0.
            s.Ui.WriteLine(unfronted != 0
                ? StringTable.LOTEAMENTO_MISSING_UNFRONTED() + unfronted + StringTable.LOTEAMENTO_MISSING_UNFRONTED_TAIL()
                : StringTable.LOTEAMENTO_MISSING_UNFRONTED_NONE());
        }
    }
}
