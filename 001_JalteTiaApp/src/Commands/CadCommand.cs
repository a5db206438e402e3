using System.Collections.Generic;
using System.Threading.Tasks;

namespace JalteTia.App.Commands;

/// <summary>
/// A single command. Commands ask for input through
/// <see cref="CommandContext.GetStringAsync"/>.
/// </summary>
public abstract class CadCommand
{
    public abstract string Name { get; }
    public abstract string Description { get; }
    public abstract Task ExecuteAsync(CommandContext context);

    /// <summary>
    /// The editor command's <i>local</i> name (<c>LINE</c>, not <c>A360LINE</c>).
    /// Null for commands that aren't an editor command.
    /// </summary>
    public virtual string? LocalName => null;

    /// <summary>Alternative names.</summary>
    public virtual IReadOnlyList<string> Aliases => System.Array.Empty<string>();
}
