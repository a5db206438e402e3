using JalteTia.App.Commands;

namespace JalteTia.App.Tests;

// The command line resolves typed names through this registry: it builds without a name clash
// (names are compared ignoring case), the editor's commands come in under their names and aliases,
// and an app command that took a name first keeps it.
public class BuiltInCommandsTests
{
    [Fact]
    public void Registry_builds_and_resolves_editor_commands_by_name_and_alias()
    {
        var registry = BuiltInCommands.CreateRegistry();

        Assert.True(registry.TryResolve("_erase", out var erase));
        Assert.True(registry.TryResolve("E", out var byAlias));
        Assert.Same(erase, byAlias);
        Assert.IsType<EditorCommandAdapter>(erase);
        Assert.True(registry.TryResolve("ZOOM", out var zoom));
        Assert.IsType<ZoomCommand>(zoom);
    }

    [Fact]
    public void Drainage3D_alias_resolves_to_the_drainage_command()
    {
        var registry = BuiltInCommands.CreateRegistry();

        Assert.True(registry.TryResolve(CadCommandNames.Drainage3D, out var command));
        Assert.IsType<Drainage3DCommand>(command);
    }

    [Fact]
    public void A_taken_alias_leaves_the_registry_unchanged_so_the_command_can_register_again()
    {
        var registry = BuiltInCommands.CreateRegistry();
        var count = registry.All.Count;

        Assert.Throws<InvalidOperationException>(() =>
            registry.Register(new EditorCommandAdapter(new JalteTia.Editor.Commands.QSelectCommand(), ["QQNEW", "E"], "QQTEST")));

        Assert.False(registry.Contains("QQTEST"));
        Assert.False(registry.Contains("QQNEW"));
        Assert.Equal(count, registry.All.Count);
        registry.Register(new EditorCommandAdapter(new JalteTia.Editor.Commands.QSelectCommand(), ["QQNEW"], "QQTEST"));
        Assert.True(registry.Contains("QQNEW"));
    }
}
