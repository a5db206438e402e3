/*
 * Computes the subdivision layout (roads, then lots) for the stored gleba and reports how many
 * trace lines and blocks the drawing ends up with. The gleba handle and saved lot parameters are
 * required before anything runs. When form UI is available, a layout preview is first computed and
 * shown for confirmation; returning without confirmation changes nothing. Both tools then run
 * inside one undo group, and trace-layer lines are counted before and after to report how many are
 * new.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using Localization;
using Subdivision2;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Core.Work;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;

namespace JalteTia.Assistant.Engineering.Loteamento;

/// <summary>COMANDO LOTEAMENTO_TRAÇAR: calcula o traçado (vias + lotes).
/// Com UI mostra antes uma prévia para confirmar; depois executa o traçado
/// num único grupo de desfazer e informa as linhas traçadas e as quadras.</summary>
public sealed class LoteamentoTraceCommand : EditorCommand
{
    public override string Name => StringTable.GetString748();
    public override string LocalName => StringTable.GetString748();
    public override string Description => StringTable.TraceCommandDescription();

    /// <summary>
    /// Counts only Line and Polyline entities on the trace layer, matching the layer name
    /// case-insensitively; other entity types on that layer are ignored.
    /// </summary>
    private static int CountTraceLines(Document document)
    {
        return document.ModelSpace.Entities.Count(entity =>
            entity.Layer.Name.Equals(StringTable.TraceLayerName(), StringComparison.OrdinalIgnoreCase)
            && (entity is Line || entity is Polyline));
    }

    public override async Task RunAsync(EditorSession s)
    {
        // Defesa em profundidade: cálculos geométricos em metros.
        if (!await DrawingUnitsCheck.EnsureMetersAsync(s).ConfigureAwait(true))
            return;

        string glebaHandle = await LoteamentoCommands.GetGlebaHandleAsync(s).ConfigureAwait(true);
        if (glebaHandle is null)
            return;

        // Only the presence of lot parameters is checked here; their values are not used by this
        // method.
        if (BlockSubdivisionTool.ReadLotParameters(s.Document) is null)
        {
            s.Ui.WriteLine(StringTable.TraceNeedsParameters());
            return;
        }

        // Taken before either tool runs so the summary can report lines added by this run.
        int linesBefore = CountTraceLines(s.Document);

        // Com UI: prévia do traçado para confirmar antes de executar.
        if (LoteamentoForms.Available(s))
        {
            var gleba = LoteamentoStore.Gleba(s.Document);
            if (gleba is null)
                return;
            WorkItem item = await s.BusyAsync(StringTable.WorkingTrace()).ConfigureAwait(true);
            // The preview only computes the layout and draws nothing, so the traced geometry comes
            // solely from the tools run later.
            var preview = BlockSubdivisionTool.ComputeBlockLayout(s.Document, gleba);
            item.Dispose();
            if (preview is null)
            {
                s.Ui.WriteLine(StringTable.GlebaMissing());
                return;
            }
            var (vias, lotes, area) = preview.Value;
            // A layout with no roads is treated as nothing to trace, so the confirmation form is
            // never shown.
            if (vias.Count == 0)
            {
                s.Ui.WriteLine(StringTable.PreviewEmpty());
                return;
            }
            var v = await s.Ui.ShowFormAsync(LoteamentoForms.TraceConfirm(
                s.Document, gleba, linesBefore,
                LoteamentoStore.QuadraCount(s.Document),
                vias, lotes, area)).ConfigureAwait(true);
            if (v is null)
            {
                s.Ui.WriteLine(StringTable.TraceNotShown());
                return;
            }
        }

        int linesTraced = 0;
        // Roads and lots share one undo group, so a single undo reverts both; a failed roads run
        // returns false and the lots tool is skipped.
        bool ok = await LoteamentoCommands.RunInUndoGroup(s, LocalName, async () =>
        {
            using (await s.BusyAsync(StringTable.StringAt17434()))
            {
                if (!await LoteamentoCommands.RunToolAsync(s, StringTable.TraceRoadsToolName(),
                    new JsonObject { [StringTable.GetString1031()] = glebaHandle }, LocalName))
                    return false;
                // Counted after the roads tool and before the lots tool, so lines added by the
                // lots step are not included in this figure.
                linesTraced = CountTraceLines(s.Document);
                return await LoteamentoCommands.RunToolAsync(s, StringTable.TraceLotsToolName(),
                    new JsonObject { [StringTable.GetString1031()] = glebaHandle }, LocalName);
            }
        }).ConfigureAwait(true);
        // On failure the summary is skipped; any error text is left to the helper that ran the
        // tool.
        if (!ok)
            return;

        // With 4 trace lines before and 10 after the roads step, this reports 10 lines, 6 of them
        // new, followed by the current block count.
        s.Ui.WriteLine(
            $"{StringTable.TraceSummaryPrefix()}{linesTraced}{StringTable.TraceSummaryNew()}{linesTraced - linesBefore}{StringTable.TraceSummaryBlocks()}{LoteamentoStore.QuadraCount(s.Document)}{StringTable.TraceSummarySuffix()}");
    }
}
