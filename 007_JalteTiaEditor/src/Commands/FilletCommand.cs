namespace JalteTia.Editor.Commands;

/// <summary>FILLET: rounds the corner between two objects; the flow stands in <see cref="EditFilletCommand"/>.</summary>
public sealed class FilletCommand : EditorCommand
{
    public override string Name => "FILLET";
    public override string LocalName => "Fillet";
    public override IReadOnlyList<string> Aliases => new[] { "F" };
    public override string Description => "Rounds the corner between two objects";

    public override Task RunAsync(EditorSession session) => new EditFilletCommand(session, chamfer: false).RunAsync();
}

/// <summary>CHAMFER: bevels the corner between two lines; the flow stands in <see cref="EditFilletCommand"/>.</summary>
public sealed class ChamferCommand : EditorCommand
{
    public override string Name => "CHAMFER";
    public override string LocalName => "Chamfer";
    public override IReadOnlyList<string> Aliases => new[] { "CHA" };
    public override string Description => "Bevels the corner between two lines";

    public override Task RunAsync(EditorSession session) => new EditFilletCommand(session, chamfer: true).RunAsync();
}
