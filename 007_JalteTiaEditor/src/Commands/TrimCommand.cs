/*
 * Two editor commands that take their names, alias and description from localized resource keys
 * and both pass the session to TrimExtendCore.RunAsync, differing only in the isExtend flag.
 */
namespace JalteTia.Editor.Commands;

public sealed class TrimCommand : EditorCommand
{
    public override string Name => Loc.Localize("EditorCommands.TrimCommand.Name");
    public override string LocalName => Loc.Localize("EditorCommands.TrimCommand.LocalName");
    /// <summary>
    /// Each read builds a new one-element array holding the single localized alias.
    /// </summary>
    public override IReadOnlyList<string> Aliases => new[] { Loc.Localize("EditorCommands.TrimCommand.Alias") };
    public override string Description => Loc.Localize("EditorCommands.TrimCommand.Description");

    public override Task RunAsync(EditorSession session)  => TrimExtendCore.RunAsync(session, isExtend: false);
}

public sealed class ExtendCommand : EditorCommand
{
    public override string Name => Loc.Localize("EditorCommands.ExtendCommand.Name");
    public override string LocalName => Loc.Localize("EditorCommands.ExtendCommand.LocalName");
    public override IReadOnlyList<string> Aliases => new[] { Loc.Localize("EditorCommands.ExtendCommand.Alias") };
    public override string Description => Loc.Localize("EditorCommands.ExtendCommand.Description");

    /// <summary>
    /// The core's task is returned directly, not awaited here.
    /// </summary>
    public override Task RunAsync(EditorSession session) => TrimExtendCore.RunAsync(session, isExtend: true);
}
