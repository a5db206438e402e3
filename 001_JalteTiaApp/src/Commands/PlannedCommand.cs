/*
 * A placeholder command: it carries a name, aliases and a description with a fixed suffix
 * appended, and running it only writes its name followed by a fixed message.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using JalteTia.Core;

namespace JalteTia.App.Commands;

public sealed class PlannedCommand : CadCommand
{
    private readonly string _name;
    private readonly IReadOnlyList<string> _aliases;
    private readonly string _description;

    public PlannedCommand(string name, string description, params string[] aliases)
    {
        _name = name;
        // The params array is kept as given, so a caller that passes its own array shares it with
        // Aliases.
        _aliases = aliases;
        _description = description + cpk.iqh.aLa();
    }

    public override string Name => _name;
    public override IReadOnlyList<string> Aliases => _aliases;
    public override string Description => _description;

    public override Task ExecuteAsync(CommandContext context)
    {
        context.WriteLine(Name + cpk.iqh.cAK());
        return Task.CompletedTask;
    }
}
