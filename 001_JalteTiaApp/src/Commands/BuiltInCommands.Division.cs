/*
 * Registers the division-vertex update command on the registry it is given.
 */
namespace JalteTia.App.Commands;

public static partial class BuiltInCommands
{
    static partial void RegisterDivisionCommands(CommandRegistry registry)
    {
        registry.Register(new UpdateDivisionVerticesCommand());
    }
}
