/*
 * Finds the polylines on the lots layer and, if there are any, passes their handles as a JSON
 * array to the loteamento tool inside one undo group. It then runs a listing step and reports how
 * many entries that step returned. With no polylines it only prints a message and opens no undo
 * group.
 */
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using AreaTracing;
using Localization;
using Schemas;
using Subdivision2;
using JalteTia.Core.Work;
using JalteTia.Editor;
using JalteTia.Editor.Commands;

namespace JalteTia.Assistant.Engineering.Loteamento;

/// <summary>
/// Automatic lot division: the polylines on the lots layer are handed to the loteamento
/// tool, then the follow-up step runs on the result. Everything runs as one undo group.
/// </summary>
public sealed class LoteamentoDivideCommand : EditorCommand
{
    public override string Name => StringTable.GetString750();

    public override string LocalName => StringTable.GetString750();

    public override string Description => StringTable.LoteamentoDivideCommandDescription();

    public override async Task RunAsync(EditorSession s)
    {
        var polylines = BlockSubdivisionTool.PolylinesOnLayer(s.Document, StringTable.LoteamentoDivideLayerName()).ToList();
        // Returning here, before RunInUndoGroup, means an empty layer starts no tool and leaves no
        // undo entry.
        if (polylines.Count == 0)
        {
            s.Ui.WriteLine(StringTable.LoteamentoDivideNothing());
            return;
        }

        await LoteamentoCommands.RunInUndoGroup(s, LocalName, async () =>
        {
            using var work = LongWork.Begin(StringTable.StringAt17435(), true);
            // Each handle becomes one string node, so three polylines give a three-element array
            // under the tool's single argument key.
            var handles = new JsonArray(polylines.Select(d => (JsonNode)JsonExtensions.ToInvariantString(d.Handle)).ToArray());
            // If the tool reports failure, the callback returns false and the listing step below
            // never runs.
            if (!await LoteamentoCommands.RunToolAsync(
                    s,
                    StringTable.ToolLoteamento(),
                    new JsonObject { [StringTable.GetString244()] = handles },
                    LocalName))
                return false;
            work.Step(StringTable.WorkStepLotsCreated(), double.NaN);

            var created = await ToolRunner.RunStepAsync<JsonArray>(
                s, LocalName, PolylineTools.ListLabelToolsAsync).ConfigureAwait(true);
            // The count line is written only when the step returned at least one entry.
            if (created.Count > 0)
                s.Ui.WriteLine(
                    $"{StringTable.StringAt17436()}{created.Count}{StringTable.StringAt17437()}");
            return true;
        });
    }
}
