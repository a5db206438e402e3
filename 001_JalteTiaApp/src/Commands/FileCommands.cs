using JalteTia.App.Controls;
using JalteTia.Core;

// Document commands delegate to the host so the ribbon buttons and the
// command line share one implementation (and one set of prompts/error reporting).
namespace JalteTia.App.Commands;

/// <summary>The OPEN command. It displays the Open file dialog and opens the chosen drawing.</summary>
public sealed class OpenCommand : CadCommand
{
    public override string Name => "Open";
    public override IReadOnlyList<string> Aliases => ["Óǿ"];
    public override string Description => "Displays the Open file dialog box.";

    public override Task ExecuteAsync(CommandContext context) =>
        context.Host.OpenFileAsync();
}

/// <summary>The file save commands. Name, save mode, description and aliases are
/// given per registration, and the host carries out the save.</summary>
public sealed class SaveCommand : CadCommand
{
    private readonly string _name;
    private readonly SaveMode _mode;
    private readonly string _description;
    private readonly string[] _aliases;

    /// <summary>
    /// One class serves several save commands. Each registration gives its own name, mode and
    /// aliases, and an empty alias list is allowed.
    /// </summary>
    public SaveCommand(string name, SaveMode mode, string description, params string[] aliases)
    {
        _name = name;
        _mode = mode;
        _description = description;
        _aliases = aliases;
    }

    public override string Name => _name;
    public override IReadOnlyList<string> Aliases => _aliases;
    public override string Description => _description;

    /// <summary>
    /// The mode chosen at registration decides how the host saves.
    /// </summary>
    public override Task ExecuteAsync(CommandContext context) =>
        context.Host.SaveAsync(_mode);
}

/// <summary>The NEW command. It opens a new drawing.</summary>
public sealed class NewCommand : CadCommand
{
    public override string Name => "New";
    public override IReadOnlyList<string> Aliases => ["ŠŴЅ"];
    public override string Description => "Opens a new drawing.";

    public override Task ExecuteAsync(CommandContext context) =>
        context.Host.NewDrawingAsync();
}

/// <summary>The CLOSE command. It closes the open drawing.</summary>
public sealed class CloseCommand : CadCommand
{
    public override string Name => "Close";
    public override string LocalName => "Clos";
    public override IReadOnlyList<string> Aliases => ["Clos"];
    public override string Description => "Closes the current drawing.";

    public override Task ExecuteAsync(CommandContext context) =>
        context.Host.CloseActiveDrawingAsync();
}

/// <summary>The CLOSEALL command. It closes all open drawings.</summary>
public sealed class CloseAllCommand : CadCommand
{
    public override string Name => "CloseAll";
    public override string LocalName => "CloseAll";
    public override IReadOnlyList<string> Aliases => ["CloseAll"];
    public override string Description => "Closes all open drawings.";

    public override Task ExecuteAsync(CommandContext context) =>
        context.Host.CloseAllDrawingsAsync();
}

/// <summary>The QUIT / EXIT command. It asks the host to quit the application.</summary>
public sealed class QuitCommand : CadCommand
{
    public override string Name => "Quit";
    public override string LocalName => "Quit";
    public override IReadOnlyList<string> Aliases => ["Quit", "Exit"];
    public override string Description => "Quits the JalteTia application.";

    public override Task ExecuteAsync(CommandContext context)
    {
        // Quit returns nothing, so a completed task is returned after asking the host to quit.
        context.Host.Quit();
        return Task.CompletedTask;
    }
}

/// <summary>The HELP command. It lists every command and system variable.</summary>
public sealed class HelpCommand : CadCommand
{
    public override string Name => "Help";
    public override IReadOnlyList<string> Aliases => ["Laś", "?"];
    public override string Description => "Lists all commands and system variable";

    public override Task ExecuteAsync(CommandContext context)
    {
        context.WriteLine("Commands:");
        // Ordinal sorting puts upper-case names before lower-case ones, so names differing only by
        // case sort in a fixed order whatever the culture.
        foreach (var command in context.Host.Commands.All.OrderBy(c => c.Name, StringComparer.Ordinal))
        {
            // The alias bracket is left out when a command has none, so such a line ends at the
            // name.
            var aliases = command.Aliases.Count > 0 ? $"  [{string.Join(" ", command.Aliases)}]" : string.Empty;
            context.WriteLine($"  {command.Name}{aliases} — {command.Description}");
        }
        // Variables are listed in the order the registry gives them, unsorted and all on one line.
        context.WriteLine("System variables: " +
                          string.Join(" ", context.Host.Variables.All.Select(v => v.Name)));
        return Task.CompletedTask;
    }
}
