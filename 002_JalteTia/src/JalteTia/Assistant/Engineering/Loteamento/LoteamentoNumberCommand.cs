/*
 * Runs the numbering tool with an empty argument object inside one undo group. The lots'
 * confrontant legends are filled and counted only if that group reports success.
 */
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Localization;
using JalteTia.Core.Work;
using JalteTia.Editor.Commands;

namespace JalteTia.Assistant.Engineering.Loteamento;

/// <summary>
/// Lot numbering: runs the numbering tool as one undo group, then fills in the
/// confrontant legends of the lots.
/// </summary>
public sealed class LoteamentoNumberCommand : EditorCommand
{
    public override string Name => StringTable.GetString751();

    public override string LocalName => StringTable.GetString751();

    public override string Description => StringTable.LoteamentoNumberCommandDescription();

    public override async Task RunAsync(JalteTia.Editor.EditorSession s)
    {
        // A false result from the group, as when the tool fails, returns before the fill, so
        // legends are never filled after a failed numbering.
        if (!await LoteamentoCommands.RunInUndoGroup(s, LocalName, async () =>
        {
            using var work = LongWork.Begin(StringTable.StringAt17438(), reportProgress: false);
            if (!await LoteamentoCommands.RunToolAsync(
                    s,
                    StringTable.ToolLoteamentoNumeracao(),
                    new JsonObject(),
                    LocalName))
                return false;
            return true;
        }))
            return;

        // The fill runs after the undo group has closed, so it is outside that group. Its returned
        // count is printed only when above zero.
        int confrontantes = LoteamentoConfrontantFill.Apply(s.Document, null);
        if (confrontantes > 0)
            s.Ui.WriteLine($"{StringTable.LoteamentoConfrontantPrefix()}{confrontantes}{StringTable.LoteamentoConfrontantSuffix()}");
    }
}
