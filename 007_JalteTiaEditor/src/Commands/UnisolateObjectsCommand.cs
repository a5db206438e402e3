/*
 * Editor command that clears the document's isolation-hidden set, and reports separately when
 * nothing was hidden.
 */
#nullable enable

using System.Threading.Tasks;

namespace JalteTia.Editor.Commands;

/// <summary>
/// Clears the isolation, making every entity visible again.
/// </summary>
public sealed class UnisolateObjectsCommand : EditorCommand
{
    public override string Name => S.CmdUnisolateObjectsName;
    public override string LocalName => S.CmdUnisolateObjectsName;
    public override string Description => S.CmdUnisolateObjectsDescription;

    public override Task RunAsync(EditorSession s)
    {
        // With no hidden entities there is nothing to clear, so only a notice is written.
        if (s.Document.IsolationHidden.Count == 0)
        {
            s.WriteLine(S.CmdUnisolateObjectsNone);
            return Task.CompletedTask;
        }

        // An empty array replaces the whole hidden set.
        s.Document.SetIsolationHidden(System.Array.Empty<JalteTia.Core.Entities.Entity>());
        s.WriteLine(S.CmdUnisolateObjectsDone);
        return Task.CompletedTask;
    }
}
