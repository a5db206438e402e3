using JalteTia.Editor.Commands;

namespace JalteTia.App.Commands;

/// <summary>
/// Exposes a core-editor <see cref="EditorCommand"/> through the application's
/// <see cref="CadCommand"/> registry, so it gets name/alias resolution, the
/// command palette and help like any platform command.
/// </summary>
public sealed class EditorCommandAdapter : CadCommand
{
    private readonly EditorCommand _command;
    private readonly string? _name;
    private readonly IReadOnlyList<string> _aliases;

    /// <summary>
    /// The aliases list is stored as given and returned unchanged; name, when given, replaces the
    /// editor command's own name.
    /// </summary>
    public EditorCommandAdapter(EditorCommand command, IReadOnlyList<string> aliases, string? name = null)
    {
        _command = command;
        _name = name;
        _aliases = aliases;
    }

    public override string Name => _name ?? _command.Name;

    /// <summary>
    /// A local name is only exposed when the registry name comes from the wrapped command, so an
    /// override never pairs with a mismatched local name.
    /// </summary>
    public override string? LocalName => _name is null ? _command.LocalName : null;

    public override IReadOnlyList<string> Aliases => _aliases;

    public override string Description => _command.Description;

    public override async Task ExecuteAsync(CommandContext context)
    {
        var s = context.Host.Editor;
        if (s is null)
        {
            context.WriteLine(cpk.iqh.UJ());
            return;
        }

        // Reset in the finally block, so an exception or cancellation inside the command never
        // leaves the editor in command-line form.
        s.CommandLineForm = context.CommandLineForm;
        // Disposed after the finally block runs, so entity defaults stay in effect for the whole
        // command run.
        using var _ = s.UseEntityDefaults();
        try
        {
            await _command.RunAsync(s);
        }
        finally
        {
            s.CommandLineForm = false;
        }
    }
}
