using JalteTia.Core.Entities;
using JalteTia.Editor.Input;

namespace JalteTia.Editor.Commands;

/// <summary>
/// AutoCAD's 'SELECT' command. When a pick-first selection is pending, the
/// entities of it that are still in the current space become
/// <see cref="EditorSession.PreviousSelection"/> and their count is reported.
/// Otherwise the <see cref="ObjectSelector"/> asks the user to select objects.
/// </summary>
public sealed class SelectCommand : EditorCommand {
    public override string Name => JalteTia.Editor.Properties.Resources.SelectCommand_Name;
    public override string LocalName => JalteTia.Editor.Properties.Resources.SelectCommand_LocalName;
    public override string Description => JalteTia.Editor.Properties.Resources.SelectCommand_Description;

    public override async Task RunAsync(EditorSession s) {
        var pick = s.Ui.TakePickFirstSelection();
        if (pick.Count > 0) {
            // Membership is checked by reference, so a distinct entity that happens to compare
            // equal to a picked one does not keep it alive in the selection.
            var current = new HashSet<Entity>(s.Document.CurrentSpace.Entities, ReferenceEqualityComparer.Instance);
            // Picked entities no longer in the current space are dropped; an empty result still
            // replaces the previous selection.
            s.PreviousSelection = pick.Where(current.Contains).ToList();
            s.WriteLine($"{s.PreviousSelection.Count}{JalteTia.Editor.Properties.Resources.SelectCommand_DesprezadosPickfirstAusentesOuOcultosSelecaoAnterior}");
            return;
        }

        // Pick-first is off here because any pending pick-first set was already consumed above.
        await ObjectSelector.SelectAsync(s, new SelectionOptions {
            UsePickFirst = false,
            AllowLockedLayers = true,
        });
    }
}
