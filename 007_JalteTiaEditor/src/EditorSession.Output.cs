namespace JalteTia.Editor;

public sealed partial class EditorSession
{
    /// <summary>The folder the program writes its own outputs to (screenshots, capture log, exports).</summary>
    public static string OutputFiles() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalteTia", "output");
}
