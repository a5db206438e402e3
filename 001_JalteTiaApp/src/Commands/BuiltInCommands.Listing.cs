/*
 * Registers the two listing commands on the given registry, in the order written.
 */
namespace JalteTia.App.Commands;

public static partial class BuiltInCommands
{
    static partial void RegisterListingCommands(CommandRegistry registry)
    {
        registry.Register(new ListCommand());
        registry.Register(new DbListCommand());
    }
}
