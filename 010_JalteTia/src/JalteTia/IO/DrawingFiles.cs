using JalteTia.Core.Model;

namespace JalteTia.IO;

/// <summary>Whole-drawing reads and writes by path, for callers that only need the document (or a
/// write's error text) — the import and the save themselves are <see cref="CadFileImporter"/> and
/// <see cref="CadFileWriter"/>.</summary>
public static class DrawingFiles
{
    /// <summary>The drawing at <paramref name="path"/>.</summary>
    public static Document Read(string path) => CadFileImporter.Import(path).Document;

    /// <summary>The drawing at <paramref name="path"/> with its import report.</summary>
    public static ImportResult ReadResult(string path) => CadFileImporter.Import(path);

    /// <summary>Writes <paramref name="document"/> to <paramref name="path"/> as a copy, in the format
    /// the path's extension names; <c>null</c> when written, else why it was not.</summary>
    public static string? Write(Document document, string path)
    {
        try
        {
            CadFileWriter.SaveCopy(document, path, CadSaveFormat.ForExisting(path, null));
            return null;
        }
        catch (Exception ex) when (ex is CadSaveException or IOException or UnauthorizedAccessException)
        {
            return ex.Message;
        }
    }
}
