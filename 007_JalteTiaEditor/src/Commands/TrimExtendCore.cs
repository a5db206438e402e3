namespace JalteTia.Editor.Commands;

/// <summary>The routine TRIM and EXTEND share; the flow stands in <see cref="TrimExtendCommand"/>.</summary>
internal static class TrimExtendCore
{
    public static Task RunAsync(EditorSession session, bool isExtend) =>
        new TrimExtendCommand(session, isExtend).ExecuteAsync();
}
