using JalteTia.Core.Model;

namespace JalteTia.App;

/// <summary>New drawings: from a template drawing file when the name is one, else empty.</summary>
internal static class DrawingTemplates
{
    /// <summary>A new, untitled drawing made from <paramref name="template"/>.</summary>
    public static Document Create(string template)
    {
        if (!File.Exists(template))
        {
            return new Document();
        }
        Document document = JalteTia.IO.DrawingFiles.Read(template);
        document.FilePath = null;
        return document;
    }
}
