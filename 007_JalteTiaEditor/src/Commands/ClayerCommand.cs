/*
 * Changes the drawing's current layer: it prompts with the present layer's name, looks up the
 * typed name in the document's layers and, if the layer exists and is not frozen, writes that name
 * into the settings inside a transaction that records how to restore the old name and reapply the
 * new one.
 */
namespace JalteTia.Editor.Commands;

using System.Threading.Tasks;

using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor.IO;

/// <summary>Set Current Layer. Missing or frozen layers are refused.</summary>
public sealed class ClayerCommand : EditorCommand
{
    public override string Name => Commands.SetCurrentLayer;
    public override string LocalName => Commands.SetCurrentLayer;
    public override string Description => CommandString.ChangesTheCurr;

    public override async Task RunAsync(EditorSession s)
    {
        DrawingSettings set = s.Document.Settings;
        PromptResult res = await s.GetStringAsync(
            CommandString.Resource(CommandString.CurrentLayer) + s.Document.CurrentLayer.Name +
            Strings.Resource.Commands.NewCurrentLayerRequired);
        if (!res.IsOk || res.Text.Length == 0)
            return;

        // Only double quotes at the two ends are stripped, so "Walls" typed with quotes finds the
        // layer Walls.
        string name = res.Text.Trim('"');
        Layer? layer = s.Document.Layers[name];
        if (layer is null || layer.IsFrozen)
        {
            s.WriteLine(CommandString.ContainerIsFroze);
            s.WriteLine(CommandString.Intersection);
            return;
        }

        // Captured before the assignment so the undo action can put back the previous name.
        string before = set.CurrentLayerName;
        using Transaction tr = s.StartTransaction(LocalName);
        {
            set.CurrentLayerName = layer.Name;
            tr.Record(() => set.CurrentLayerName = before, () => set.CurrentLayerName = layer.Name);
            tr.Commit();
        }
    }
}
