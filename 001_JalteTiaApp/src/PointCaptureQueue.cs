using JalteTia.Editor;

namespace JalteTia.App;

/// <summary>What the program remembers about imported point files.</summary>
internal static class PointCaptureQueue
{
    /// <summary>Forgets the file (it is about to be deleted): no drawing keeps it as a point source.</summary>
    public static void EraseFacts(string file) => EditorSession.ForgetSourceFile(file);
}
