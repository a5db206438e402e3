/*
 * Measures the sidewalks in the document's REURB context, asks the user for an insertion point,
 * and draws a sidewalk-length table into the model within one transaction. It stops with a message
 * when no sidewalks are found or none has a measured width, and stops silently if the point prompt
 * is not OK. After committing, it reports how many sidewalks were tabulated and how many are
 * narrower than the nucleus minimum.
 */
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Editor.Commands;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>Tabela de metragens das calçadas, pedindo o ponto de inserção em tela.</summary>
public sealed class ReurbSidewalkTableCommand : EditorCommand
{
    public override string Name => "REURB-CALÇADAS-TABELA";
    public override string LocalName => ReurbUi.tSidewalkTable;
    public override string Description => ReurbUi.dSidewalkTable;

    /// <summary>Mede as calçadas, pede o ponto e desenha a tabela no modelo.</summary>
    public override async Task RunAsync(EditorSession s)
    {
        var doc = s.Document;
        ReurbContext ctx = ReurbContext.Of(doc);
        List<ReurbSidewalk> sidewalks = ReurbSidewalks.Measure(ctx);
        if (sidewalks.Count == 0) { s.Ui.WriteLine(ReurbUi.mSidewalkEmpty); return; }
        // Nenhuma calçada com largura medida => nada a desenhar.
        if (sidewalks.TrueForAll(d => d.Width is null)) { s.Ui.WriteLine(ReurbUi.mSidewalkNothing); return; }

        PromptResult p = await s.GetPointAsync(new PointPrompt { Message = ReurbUi.pSidewalkTablePoint });
        // A cancelled prompt returns before any transaction starts, so the document is left
        // untouched.
        if (!p.IsOk) return;
        using Transaction tx = s.StartTransaction(ReurbUi.tSidewalkTable);
        ReurbTables.SidewalkTable(doc, tx, s.TextMeasurer, p.Point,
            ReurbTables.ModelK(doc), ctx, sidewalks, 0d);
        tx.Commit();
        // Without a nucleus, a default one supplies the minimum sidewalk width.
        ReurbNucleus n = ctx.Nucleus ?? new ReurbNucleus();
        // The 0.005 tolerance means a width counts as narrow only if it is more than 0.005 below
        // the minimum. For a minimum of 1.50, a width of 1.496 passes and 1.494 is narrow.
        // Sidewalks without a width are never counted.
        int narrow = sidewalks.Count(d => d.Width is { } lw && lw < n.MinSidewalk - 0.005);
        s.Ui.WriteLine(ReurbUi.mSidewalkTable + ReurbText.Lots(sidewalks.Count)
            + (narrow == 0 ? ReurbUi.mSidewalkAll
              : narrow == 1 ? ReurbUi.mSidewalkOne
              : ReurbUi.mSidewalkN + ReurbText.Number(narrow) + ReurbUi.mSidewalkNarrow));
    }
}
