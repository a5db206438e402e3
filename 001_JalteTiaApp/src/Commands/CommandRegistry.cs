namespace JalteTia.App.Commands;

/// <summary>
/// Name/alias lookup for <see cref="CadCommand"/>s. Lookups are
/// case-insensitive by construction (dictionary comparer).
/// </summary>
public sealed class CommandRegistry
{
    private readonly Dictionary<string, CadCommand> _byName = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<CadCommand> _commands = new();

    /// <summary>Commands in registration order; aliases are not list entries.</summary>
    public IReadOnlyList<CadCommand> All => _commands;

    /// <summary>Registers a command under its name and all its aliases;
    /// a name or alias that is already taken by another command throws.</summary>
    public void Register(CadCommand command)
    {
        // The name and aliases are checked before anything is added, so a duplicate name or a taken
        // alias leaves the registry unchanged.
        if (_byName.ContainsKey(command.Name))
            throw new InvalidOperationException("Command registered twice: " + command.Name);
        foreach (var alias in command.Aliases)
            if (_byName.TryGetValue(alias, out var taken))
                throw new InvalidOperationException("Alias '" + alias + "' already registered to '" + taken.Name + "'.");

        _commands.Add(command);
        _byName[command.Name] = command;

        foreach (var alias in command.Aliases)
        {
            // A clash with another command's name or alias was refused above; an alias that repeats
            // the command's own name or alias is kept once.
            _byName.TryAdd(alias, command);
        }
    }

    /// <summary>True when the text is a registered name or alias.</summary>
    public bool Contains(string nameOrAlias) => _byName.ContainsKey(nameOrAlias);

    /// <summary>Strips surrounding blanks and any leading "_", ".", "'" or "-".</summary>
    public static string Normalize(string input) =>
        input.Trim().TrimStart('_', '.', '\'', '-').Trim();

    /// <summary>Resolves a name or alias, first keeping a leading "-" and
    /// then without it.</summary>
    public bool TryResolve(string input, out CadCommand command) =>
        _byName.TryGetValue(input.Trim().TrimStart('_', '.', '\'').Trim(), out command!) || _byName.TryGetValue(Normalize(input), out command!);
}
