/*
 * Copies a selection to the shared clipboard relative to a base point that the user picks.
 */
using System.Threading.Tasks;
using Strings = aho.aqe;

namespace JalteTia.Editor.Commands
{
    /// <summary>O comando CopyBase — `COPYBASE`.</summary>
    public sealed class CopyBaseCommand : EditorCommand
    {
        public const string BasePrompt = "Especificar ponto base:";

        public override string Name => Strings.rA();

        public override string LocalName => Strings.rA();

        public override string Description => Strings.ra();

        public override async Task RunAsync(EditorSession s)
        {
            // The pick-first selection is taken before the base-point prompt. Only when it is
            // empty does the command ask for objects afterwards, with pick-first off and locked
            // layers allowed.
            var preselection = s.Ui.TakePickFirstSelection();

            var basePoint = await s.GetPointAsync(new PointPrompt { Message = Strings.Tx() });

            if (!basePoint.IsOk)
            {
                return;
            }

            var entities = preselection;

            if (entities.Count == 0)
            {
                var result = await ObjectSelector.SelectAsync(s, new SelectionOptions
                {
                    UsePickFirst = false,
                    AllowLockedLayers = true,
                });

                var outcome = result.Entities;

                // A cancelled or empty selection leaves the clipboard unchanged.
                if (outcome is not { Count: > 0 })
                {
                    return;
                }

                entities = outcome;
            }

            // The entities are stored relative to the chosen point.
            CadClipboard.Set(s.Document, entities, basePoint.Point);
        }
    }
}
