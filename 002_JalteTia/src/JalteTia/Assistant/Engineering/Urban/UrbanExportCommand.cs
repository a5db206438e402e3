/*
 * Exports the active document's urban files: RunAsync hands the document and the folder that
 * UrbanExport.Folder picks for it to UrbanExport.Write, then prints each returned file path to the
 * editor output.
 */
using JalteTia.Editor;
using JalteTia.Editor.Commands;

namespace JalteTia.Assistant.Engineering.Urban;

/// <summary>
/// Writes the urban property's documents into the folder beside the drawing.
/// </summary>
public sealed class UrbanExportCommand : EditorCommand
{
    public override string Name => Localization.StringTable.GetString830();
    public override string LocalName => Localization.StringTable.GetString835();
    public override string Description => Localization.StringTable.biN();

    public override Task RunAsync(EditorSession session)
    {
        var files = UrbanExport.Write(session.Document, UrbanExport.Folder(session.Document), true);
        foreach (var file in files) session.Ui.WriteLine(file);
        return Task.CompletedTask;
    }
}
