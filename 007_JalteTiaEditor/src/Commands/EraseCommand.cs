/*
 * Prompts for a selection and erases those objects in a single transaction named after the
 * command.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace JalteTia.Editor.Commands;

public sealed class EraseCommand : EditorCommand
{
    public override string Name => "ERASE";
    public override string LocalName => "Erase";
    public override IReadOnlyList<string> Aliases => new[] { "E" };
    public override string Description => "Removes selected objects";

    public override async Task RunAsync(EditorSession s)
    {
        // A cancelled (null) or empty selection returns before any transaction is started.
        var selection = await ObjectSelector.SelectAsync(s); if (selection is null || selection.Count == 0) return;
        using var tx = s.StartTransaction(LocalName); tx.Erase(selection); tx.Commit();
    }
}
