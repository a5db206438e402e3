using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;

namespace JalteTia.Editor.Commands;

/// <summary>Attaching another drawing as an external reference block.</summary>
internal static class XrefCommand
{
    /// <summary>
    /// Asks for a drawing file and adds it as an external reference block named after the file.
    /// False when no file was chosen, it could not be read, or the host reads no drawings.
    /// </summary>
    public static async Task<bool> PickXrefFileAsync(EditorSession s)
    {
        if (!s.Ui.HasFileDialog || s.ReadDrawing is null) return false;
        string? path = await s.Ui.PickFileAsync(nameof(XrefCommand), "DWG/DXF", ["*.dwg", "*.dxf"]);
        if (path is null) return false;
        Document source;
        try
        {
            source = s.ReadDrawing(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            s.WriteLine(ex.Message);
            return false;
        }
        string name = Path.GetFileNameWithoutExtension(path);
        if (!BlockSupport.Valid(name) || s.Document.Blocks[name] is not null) return false;
        using Transaction transaction = s.StartTransaction(nameof(XrefCommand));
        BlockSupport.RecordTableAdditions(transaction, s.Document, () =>
        {
            BlockDefinition block = DrawingExtractor.ImportAsBlock(s.Document, source, name);
            block.IsXref = true;
            return block;
        });
        transaction.Commit();
        return true;
    }
}
