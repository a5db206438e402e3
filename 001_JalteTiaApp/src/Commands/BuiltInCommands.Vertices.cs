/*
 * Registers the four vertex commands (parallel, intersection, projection and alignment), each as a
 * new instance on the given registry.
 */
namespace JalteTia.App.Commands;

public static partial class BuiltInCommands
{
    static partial void RegisterVertexCommands(CommandRegistry registry)
    {
        registry.Register(new ParallelVertexCommand());
        registry.Register(new IntersectionVertexCommand());
        registry.Register(new ProjectionVertexCommand());
        registry.Register(new AlignmentVertexCommand());
    }
}
