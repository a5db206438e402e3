/*
 * Shared helpers back the Loteamento command set. An undo-group wrapper rolls back its steps on
 * cancellation. A gleba picker reuses a stored boundary polyline or finds one and moves it to the
 * gleba layer. A tool runner reports a tool's outcome and turns it into a success flag.
 * EnsureRegistered hands the fixed command list to the editor at most once. The parameters command
 * shows a form in a loop and passes the form's values to a tool as arguments.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using AreaTracing;
using Localization;
using Subdivision2;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Loteamento;

/// <summary>
/// Comandos do menu Loteamento. Cada etapa chama uma ferramenta do
/// motor de loteamento e reporta o resultado ao operador.
/// </summary>
public static class LoteamentoCommands
{
    /// <summary>
    /// Flag swapped by EnsureRegistered: 0 before the first registration, 1 after it.
    /// </summary>
    private static int registered;

    public static IReadOnlyList<EditorCommand> All => commands;

    internal static async Task<bool> RunInUndoGroup(EditorSession s, string groupName, Func<Task<bool>> body)
    {
        var doc = s.Document;
        // A group is opened only when none is open, so nested calls join the outer group and only
        // the call that opened it closes it.
        var openedGroup = !doc.Undo.IsGroupOpen;
        if (openedGroup)
            doc.Undo.BeginGroup(groupName);
        try
        {
            return await body().ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // On cancellation, steps are undone one at a time until the open group is empty or an
            // undo fails. Cancellation is then reported and false is returned instead of
            // rethrowing.
            while (doc.Undo.OpenGroupStepCount > 0 && doc.Undo.UndoLastInGroup())
            {
            }
            s.Ui.WriteLine(groupName + StringTable.CancelledSuffix());
            return false;
        }
        finally
        {
            if (openedGroup)
                doc.Undo.EndGroup();
        }
    }

    internal static void WriteStringList(EditorSession s, JsonObject result)
    {
        // A missing or non-array items entry writes nothing, and null entries are dropped by
        // OfType.
        var items = result[StringTable.ItemsKey()] as JsonArray ?? new JsonArray();
        foreach (var item in items.Select(n => (string)n).OfType<string>())
            s.Ui.WriteLine(StringTable.ListItemPrefix() + item);
    }

    public static void EnsureRegistered()
    {
        if (Interlocked.Exchange(ref registered, 1) == 0)
            EditorCommands.Register(All);
    }

    internal static async Task<Polyline?> PickLotPolylineAsync(EditorSession s, string transactionName)
    {
        var doc = s.Document;
        // A gleba already stored for the document wins, with no search or prompt.
        var gleba = LoteamentoStore.Gleba(doc);
        if (gleba is not null)
            return gleba;

        // Polylines on the block subdivision tool's layers or the four fixed names are never
        // candidates; names match case-insensitively.
        var excludedLayers = new HashSet<string>(BlockSubdivisionTool.LayerNames.Values, StringComparer.OrdinalIgnoreCase)
        {
            StringTable.ExcludedLayerName1(),
            StringTable.ExcludedLayerName2(),
            StringTable.ExcludedLayerName3(),
            StringTable.ExcludedLayerName4(),
        };
        // A candidate must form a lot outline at 0.01 tolerance and measure at least 2000, so a
        // polyline measuring 1999 is rejected.
        var candidates = doc.CurrentSpace.Entities
            .OfType<Polyline>()
            .Where(p => !excludedLayers.Contains(p.Layer.Name)
                && LotOutline.FromPolyline(p, 0.01) is not null
                && BlockSubdivisionTool.GetEntityMeasure(p) >= 2000d)
            .ToList();
        if (candidates.Count == 0)
        {
            s.Ui.WriteLine(StringTable.NoGlebaCandidates());
            return null;
        }

        Polyline? picked;
        if (candidates.Count == 1)
        {
            picked = candidates[0];
            // The measure is divided by 10000 for the hectare report, so 60000 is shown as 6.
            var hectares = BlockSubdivisionTool.GetEntityMeasure(picked) / 10000d;
            s.Ui.WriteLine(StringTable.GlebaDetectedPrefix()
                + hectares.ToString(StringTable.HectareFormat(), CultureInfo.GetCultureInfo(StringTable.AreaCultureName()))
                + StringTable.HectareSuffix());
        }
        else
        {
            // With several candidates the user picks through the region filter, so the pick is not
            // limited to the candidate list. Cancelling or picking a non-polyline returns null.
            var hit = await ObjectSelector.PickOneAsync(s, regionFilter, StringTable.PickGlebaPrompt(), false);
            picked = hit?.Item1 as Polyline;
            if (picked is null)
                return null;
        }

        using (var transaction = s.StartTransaction(transactionName))
        {
            // The gleba layer is reused if present or created otherwise, and the layer change is
            // committed in its own named transaction.
            picked.Layer = doc.Layers[StringTable.GlebaLayerName()]
                ?? doc.Layers.Add(new Layer(StringTable.GlebaLayerName()));
            transaction.Commit();
            return picked;
        }
    }

    internal static async Task<string?> GetGlebaHandleAsync(EditorSession s)
    {
        // Unlike PickLotPolylineAsync, this never searches or prompts; it only reports that no
        // gleba is stored.
        var handle = LoteamentoStore.GlebaHandle(s.Document);
        if (handle is not null)
            return handle;
        s.Ui.WriteLine(StringTable.GlebaNotDefined());
        return null;
    }

    private static void ReportOutcome(EditorSession s, ToolOutcome outcome)
    {
        var summary = outcome.Summary;
        if (!string.IsNullOrEmpty(summary))
        {
            s.Ui.WriteLine(summary);
            return;
        }
        // Without a summary, raw text is shown only when it is 1 to 399 characters long.
        if (outcome.Text.Length > 0 && outcome.Text.Length < 400)
            s.Ui.WriteLine(outcome.Text);
    }

    internal static async Task<bool> RunToolAsync(EditorSession s, string toolName, JsonObject arguments, string localName)
    {
        try
        {
            var outcome = await ToolRunner.RunToolAsync(s, toolName, arguments, localName).ConfigureAwait(true);
            ReportOutcome(s, outcome);
            // Success needs both no error flag and a level other than Error.
            return !outcome.IsError && outcome.Level != ToolLevel.Error;
        }
        catch (ToolArgumentException ex)
        {
            s.Ui.WriteLine(ex.Message);
            return false;
        }
        catch (Exception ex) when (ex is InvalidOperationException || ex is FormatException)
        {
            s.Ui.WriteLine(ex.Message);
            return false;
        }
    }

    private static readonly IReadOnlyList<EditorCommand> commands = new System.Collections.ObjectModel.ReadOnlyCollection<EditorCommand>(new EditorCommand[]
    {
        new LoteamentoParamsCommand(),
        new LoteamentoGlebaCommand(),
        new LoteamentoTraceCommand(),
        new LoteamentoDivideCommand(),
        new LoteamentoNumberCommand(),
        new LoteamentoAreasCommand(),
        new LoteamentoTableCommand(),
        new LoteamentoCheckCommand(),
        new LoteamentoRunCommand(),
        new LoteamentoStyleCommand(),
        new LoteamentoConfrontantsCommand(),
        new LoteamentoMissingCommand(),
        new LoteamentoDocsCommand(),
    });

    /// <summary>
    /// Accepts the same polylines as the gleba candidate test's outline check, at the same 0.01
    /// tolerance.
    /// </summary>
    internal static readonly PickFilter regionFilter = PickFilters.Regions(
        StringTable.LotRegionsFilterName(),
        e => e is Polyline p && LotOutline.FromPolyline(p, 0.01) is not null,
        e => StringTable.CachedString16591() + e.Layer.Name);

    internal static readonly PickFilter lineFilter = PickFilters.Lines(
        StringTable.LotLinesFilterName(),
        e => e is Polyline || e is Line,
        e => (e is Line ? StringTable.LineLabel() : StringTable.GetCachedString12629())
            + StringTable.LayerLabelSeparator() + e.Layer.Name);
}

/// <summary>Formulário Loteamento (10.5.17) com os valores do
/// PLP e os args de operação do papel (quando há).</summary>
public sealed class LoteamentoParamsCommand : EditorCommand
{
    public override string Name => "LPLOTEAMENTO";
    public override string LocalName => "LPLOTEAMENTO";
    public override string Description =>
        "Parâmetros do loteamento (PLP/tipo/diretriz) e execução "
        + "do papel: loteamento_params.";

    public override async Task RunAsync(EditorSession s)
    {
        var doc = s.Document;
        // The command stops unless the drawing units are confirmed as meters.
        if (!await DrawingUnitsCheck.EnsureMetersAsync(s))
            return;
        if (!LoteamentoForms.Available(s))
        {
            s.Ui.WriteLine(
                "Formulário de loteamento indisponível; diga a ação em "
                + "linguagem natural (ex.: 'crie o loteamento de 60000 m² "
                + "em lotes de 1000 m²').");
            return;
        }
        // Loop em vez de recursão: se a execução do papel falha, o form
        // reabre para nova tentativa.
        while (true)
        {
            var result = await s.Ui.ShowFormAsync(LoteamentoForms.Params(doc)).ConfigureAwait(true);
            // A null form result ends the command with the saved message and no tool run.
            if (result is null)
            {
                s.Ui.WriteLine(
                    "Parâmetros salvos no PLP (papel executado a pedido).");
                return;
            }
            // Form values become the tool's arguments, and the command's local name is passed to
            // the runner.
            if (await LoteamentoCommands.RunToolAsync(s, StringTable.GetString746(),
                LoteamentoForms.ArgsFrom(result), LocalName)
                .ConfigureAwait(true))
            {
                return;
            }
        }
    }
}
