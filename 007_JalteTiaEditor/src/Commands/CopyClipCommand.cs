/*
 * Copy and cut commands that fill the shared clipboard, using the lower-left corner of the
 * selection's extents as the base point; cut then erases the selected objects.
 */
using System;
using System.Threading.Tasks;
using JalteTia.Core.Entities;
using Strings = aho.aqe;

namespace JalteTia.Editor.Commands
{
    /// <summary>O comando CopyClip — `COPYCLIP` direto na linha de comando.</summary>
    public sealed class CopyClipCommand : EditorCommand
    {
        public override string Name => Strings.RY();

        public override string LocalName => Strings.RY();

        public override string Description => Strings.Ry();

        public override async Task RunAsync(EditorSession s)
        {
            // Objects on locked layers may be copied; an empty or null selection ends the command
            // without touching the clipboard.
            var result = await ObjectSelector.SelectAsync(s, new SelectionOptions { AllowLockedLayers = true });
            var entities = result.Entities;

            if (entities is not { Count: > 0 })
            {
                return;
            }

            CadClipboard.Set(s.Document, entities, CadClipboard.LowerLeft(s.Document, entities));
        }
    }

    /// <summary>O comando CutClip — `CUTCLIP` direto na linha de comando.</summary>
    public sealed class CutClipCommand : EditorCommand
    {
        public override string Name => Strings.RZ();

        public override string LocalName => Strings.RZ();

        public override string Description => Strings.Rz();

        public override async Task RunAsync(EditorSession s)
        {
            var entities = await ObjectSelector.SelectAsync(s);

            if (entities is not { Count: > 0 })
            {
                return;
            }

            // The clipboard is filled before the erase transaction starts, so extraction reads the
            // entities while they are still in the document.
            CadClipboard.Set(s.Document, entities, CadClipboard.LowerLeft(s.Document, entities));

            // The erase is one transaction named after the command.
            using var t = s.StartTransaction(LocalName);
            t.Erase(entities);
            t.Commit();
        }
    }
}
