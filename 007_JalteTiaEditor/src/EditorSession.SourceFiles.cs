using System.Runtime.CompilerServices;
using JalteTia.Core.Model;

namespace JalteTia.Editor;

public sealed partial class EditorSession
{
    private static readonly ConditionalWeakTable<Document, HashSet<string>> SourceFilesOf = new();

    /// <summary>Remembers the files a drawing's imported points came from.</summary>
    public static void RecordSourceFiles(Document document, IEnumerable<string> files) =>
        SourceFilesOf.GetOrCreateValue(document).UnionWith(files);

    /// <summary>Forgets a point source file in every drawing.</summary>
    public static void ForgetSourceFile(string file)
    {
        foreach (var (_, files) in SourceFilesOf)
        {
            files.Remove(file);
        }
    }
}
