using cpk;

namespace JalteTia.App.Commands;

/// <summary>
/// Inserts an orthophoto into the drawing.
/// </summary>
public sealed class OrthoInsertCommand : CadCommand
{
    /// <summary>
    /// Fixed at construction; it selects the name, aliases, description and whether a path is asked
    /// for.
    /// </summary>
    private readonly bool commandLine;

    public OrthoInsertCommand(bool commandLine = false)
    {
        this.commandLine = commandLine;
    }

    /// The ribbon entry (a folder pick) or the command line one (a path typed).
    public override string Name => commandLine ? iqh.cAx() : iqh.cAX();

    /// <summary>
    /// Each variant has its own alias, so both forms can be registered side by side.
    /// </summary>
    public override IReadOnlyList<string> Aliases => commandLine ? [iqh.cAy()] : [iqh.cAY()];

    public override string Description => commandLine ? iqh.cAz() : iqh.cAZ();

    public override async Task ExecuteAsync(CommandContext context)
    {
        // the command line variant types the file right away
        string? path = null;
        if (commandLine)
        {
            string? typed = await context.GetStringAsync(iqh.cON());
            // Trims spaces, then quotes, so a pasted quoted path works; a blank or cancelled reply
            // ends the command.
            path = typed?.Trim().Trim('"');
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
        }

        // no path -> the panel's own file/folder picker; with one -> straight to the chooser
        await context.Host.InsertOrthophotoAsync(path, context.GetStringAsync);
    }
}
