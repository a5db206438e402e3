/*
 * Runs the editor's OSNAP command-line routine on the host's current editor session, or writes a
 * message and finishes when there is no session.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using JalteTia.Core;
using JalteTia.Editor.Commands;

namespace JalteTia.App.Commands;

/// <summary>
/// OSNAP invocation in command-line form.
/// </summary>
public sealed class CommandLineOsnapCommand : CadCommand
{
    public override string Name => cpk.iqh.aTp();

    public override IReadOnlyList<string> Aliases => new[] { cpk.iqh.cAJ() };

    public override string Description => cpk.iqh.cAj();

    public override Task ExecuteAsync(CommandContext context)
    {
        var session = context.Host.Editor;
        // A null session ends the command at once with a completed task instead of reaching
        // OsnapCommand.
        if (session is null) { context.WriteLine(cpk.iqh.UJ()); return Task.CompletedTask; }
        return OsnapCommand.RunCommandLineAsync(session);
    }
}
