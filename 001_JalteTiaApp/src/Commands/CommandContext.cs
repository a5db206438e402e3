/*
 * Wraps an ICadHost and a CommandProcessor for a command. Prompts go through the processor's
 * RecordAsync, while output and the editor session come from the host.
 */
using System.Threading.Tasks;

namespace JalteTia.App.Commands;

public sealed class CommandContext
{
    private readonly CommandProcessor _processor;
    private readonly ICadHost _host;
    private readonly bool _commandLineForm;

    internal CommandContext(ICadHost host, CommandProcessor processor)
    {
        _host = host;
        _processor = processor;
    }

    public ICadHost Host => _host;

    /// <summary>
    /// This property can be set only in an object initializer and is false unless its creator sets
    /// it.
    /// </summary>
    public bool CommandLineForm
    {
        get => _commandLineForm;
        init => _commandLineForm = value;
    }

    public Task<string?> GetStringAsync(string prompt) => _processor.RecordAsync(prompt);

    public void WriteLine(string text) => _host.WriteLine(text);

    /// <summary>The editor session the command works in.</summary>
    public JalteTia.Editor.EditorSession? ExplicitSession => _host.Editor;
}
