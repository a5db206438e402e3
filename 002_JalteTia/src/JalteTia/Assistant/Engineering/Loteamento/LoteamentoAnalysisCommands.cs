/*
 * Three editor commands run a subdivision workflow through named tools called by
 * LoteamentoCommands.RunToolAsync. The analysis command first checks that the source layer has a
 * polyline and lists the lot tools. It then sends the handles of the gleba-layer polylines to an
 * areas tool. Last, it prints green and institutional areas beside the minimum percentages in the
 * stored lot parameters. The table command needs a stored gleba handle and polyline, plus
 * polylines on the table layer. The check command runs an audit tool and then a report tool, one
 * after the other.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using AreaTracing;
using Localization;
using Schemas;
using Subdivision2;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Work;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Loteamento;

public sealed class LoteamentoAreasCommand : EditorCommand
{
    public override string Name => "LOTEAMENTO_ANALISAR";
    public override string LocalName => "LOTEAMENTO_ANALISAR";
    public override string Description =>
        "Calcula as areas de area verde publica e area institucional necessarias para um loteamento "
      + "(PLIP10 DF ou convencional) conforme percentuais exigidos, e oferece para desenhar a tabela nos layouts.";

    public override async Task RunAsync(EditorSession s)
    {
        var doc = s.Document;
        // One polyline on the source layer is enough to treat the document as usable, so
        // FirstOrDefault stops the enumeration at the first one.
        if (BlockSubdivisionTool.PolylinesOnLayer(doc, StringTable.AreasSourceLayer()).FirstOrDefault() == null)
        {
            s.Ui.WriteLine("Documento vazio. Abra ou crie um desenho antes de usar este comando.");
            return;
        }

        // The core work runs through RunInUndoGroup under LocalName, with RunCoreAsync's result
        // passed back through the delegate.
        await LoteamentoCommands.RunInUndoGroup(s, LocalName, () => RunCoreAsync(s, doc));
    }

    private async Task<bool> RunCoreAsync(EditorSession s, Document doc)
    {
        using var work = LongWork.Begin(StringTable.StringAt17439(), true);

        JsonArray tools;
        // A ToolArgumentException while listing tools prints its message and returns false. Any
        // other exception propagates to the caller.
        try
        {
            tools = await ToolRunner.RunStepAsync<JsonArray>(s, LocalName, PolylineTools.ListLotToolsAsync).ConfigureAwait(true);
        }
        catch (ToolArgumentException ex)
        {
            s.Ui.WriteLine(ex.Message);
            return false;
        }

        var glebas = BlockSubdivisionTool
            .PolylinesOnLayer(doc, BlockSubdivisionTool.LayerNames[StringTable.GlebaLayerKey()])
            .ToList();
        // With no gleba-layer polylines the areas tool is skipped, but the summary below still
        // prints if LoteamentoStore already holds a gleba.
        if (glebas.Count > 0)
        {
            // The scale comes from ReadNumericAttribute and falls back to the document's default
            // insert scale when that returns null.
            var payload = new JsonObject
            {
                ["glebas"] = new JsonArray(glebas.Select(g => (JsonNode)JsonExtensions.ToInvariantString(g.Handle)).ToArray()),
                [StringTable.GetString270()] = StringTable.AreasModeValue(),
                [StringTable.ScaleKey()] = BlockSubdivisionTool.ReadNumericAttribute(doc) ?? BlockTools.GetDefaultInsertScale(doc),
                [StringTable.GetString238()] = BlockSubdivisionTool.LayerNames[StringTable.GlebaLayerKey()],
                [StringTable.GetString240()] = StringTable.GetString972(),
                [StringTable.OptionKey()] = StringTable.OptionValue()
            };
            await LoteamentoCommands.RunToolAsync(s, StringTable.AreasToolName(), payload, LocalName);
        }

        // The summary needs both a stored gleba and stored lot parameters; if either is null the
        // method returns true without printing.
        var gl = LoteamentoStore.Gleba(doc);
        if (gl != null)
        {
            var rec = BlockSubdivisionTool.ReadLotParameters(doc);
            if (rec != null)
            {
                var report = BlockSubdivisionTool.BuildReport(doc, gl);
                // A missing or null report entry becomes 0 through GetValueOrDefault, so the
                // summary prints zero instead of throwing.
                var verde = ((double?)report[StringTable.GreenAreaKey()]).GetValueOrDefault();
                var inst = ((double?)report[StringTable.InstitutionalAreaKey()]).GetValueOrDefault();
                // Areas and percentages use a fixed culture and format from StringTable, so the
                // output does not depend on the machine's culture.
                var culture = CultureInfo.GetCultureInfo(StringTable.CultureName());
                var fmt = StringTable.NumberFormat();
                // tools.Count is the number of entries returned by ListLotToolsAsync, even if the
                // areas tool above did not run.
                s.Ui.WriteLine($"{StringTable.StringAt17440()}{tools.Count}{StringTable.StringAt17441()}" +
                    $"{verde.ToString(fmt, culture)}{StringTable.StringAt17442()}{rec.GreenMinPct.ToString(fmt, culture)}" +
                    $"{StringTable.StringAt17443()}{inst.ToString(fmt, culture)}{StringTable.StringAt17442()}" +
                    $"{rec.InstitutionalMinPct.ToString(fmt, culture)}{StringTable.SummaryTail()}");
            }
        }
        return true;
    }
}

public sealed class LoteamentoTableCommand : EditorCommand
{
    public override string Name => "LOTEAMENTO_TABELA";
    public override string LocalName => "LOTEAMENTO_TABELA";
    public override string Description =>
        "Desenha a tabela de areas de area verde e institucional em cada layout existente usando textos com estilo POCO 2.5 mm titulo.";

    public override async Task RunAsync(EditorSession s)
    {
        var doc = s.Document;
        var handle = LoteamentoStore.GlebaHandle(doc);
        // Both the stored handle and the resolved polyline must be present, because the handle
        // goes into the tool payload and the polyline fixes the table position.
        if (handle == null || LoteamentoStore.Gleba(doc) is not { } gl)
        {
            s.Ui.WriteLine("Nenhuma analise recente encontrada. Execute LOTEAMENTO_ANALISAR primeiro.");
            return;
        }
        if (!BlockSubdivisionTool.PolylinesOnLayer(doc, StringTable.AreasTableLayer()).Any())
        {
            s.Ui.WriteLine("Nao ha itens de area verde ou institucional. Execute LOTEAMENTO_ANALISAR ou LOTEAMENTO_DIVIDIR.");
            return;
        }

        // The outline is built with a 0.01 tolerance. If FromPolyline returns null, the empty
        // vertex list makes maxX and maxY both 0, which puts the origin at (10, 0).
        var verts = JalteTia.Editor.Lots.LotOutline.FromPolyline(gl, 0.01)?.Vertices ?? Array.Empty<Vector3d>();
        double maxX = verts.Count > 0 ? verts.Max(v => v.X) : 0.0;
        double maxY = verts.Count > 0 ? verts.Max(v => v.Y) : 0.0;
        // Example: vertices with largest X 250 and largest Y 80 give an origin of (260, 80), 10
        // units right of the gleba's rightmost point, at its top height.
        var origin = new Vector3d(maxX + 10.0, maxY, 0.0);
        var p = new JsonObject
        {
            [StringTable.GetString1031()] = handle,
            ["inserirLayout"] = (JsonNode)new JsonArray(origin.X, origin.Y),
            ["desenharEspacoModelo"] = true,
            ["desenharPapel"] = true
        };
        // The busy indicator is held until the table tool finishes and is disposed when the method
        // ends.
        using var item = await s.BusyAsync("Analise de Loteamento: Desenhando tabela de areas");
        await LoteamentoCommands.RunToolAsync(s, "LOTEAMENTO_TABELA_EXECUTAR", p, LocalName);
    }
}

public sealed class LoteamentoCheckCommand : EditorCommand
{
    public override string Name => "LOTEAMENTO_CHECAR";
    public override string LocalName => "LOTEAMENTO_CHECAR";
    public override string Description =>
        "Fase 3: confirma os parâmetros legais do loteamento (PDF) por citação e gera relatório .md persistente.";

    public override async Task RunAsync(EditorSession s)
    {
        var doc = s.Document;
        // With no stored gleba handle, the audit tool receives an empty object.
        JsonObject p = LoteamentoStore.GlebaHandle(doc) is string gh
            ? new JsonObject { [StringTable.GetString1031()] = gh }
            : new JsonObject();
        using var busy = await s.BusyAsync("Analise de Loteamento: Confirmando parâmetros fase 3");
        await LoteamentoCommands.RunToolAsync(s, "LOTEAMENTO_AUDITAR_TUDO", p, LocalName);
        const string step = "Fase 3 — Confirmação e Entrega";
        // The step label is set with NaN as its value before the report tool runs. The 1 ms delay
        // yields once and resumes on the captured context.
        busy.Step(step, double.NaN);
        await Task.Delay(1).ConfigureAwait(true);
        await LoteamentoCommands.RunToolAsync(s, StringTable.ReportToolName(), new JsonObject(), LocalName);
    }
}
