/*
 * Passes the open editor to the host's plot routine; with no drawing open it writes a message and
 * returns a completed task instead.
 */
namespace JalteTia.App.Commands;

/// <summary>PLOT: export the current paper layout to PDF.</summary>
public sealed class PlotCommand : CadCommand
{
    public override string Name => "PLOT";
    public override string LocalName => "PLOT";
    /// <summary>
    /// PRINT also starts this command.
    /// </summary>
    public override IReadOnlyList<string> Aliases => new[] { "PRINT", "PLOT" };
    public override string Description => "Transfere o layout do papel para PDF.";
    public override Task ExecuteAsync(CommandContext context)
    {
        var editor = context.Host.Editor;
        if (editor is null) { context.WriteLine("No open drawing."); return Task.CompletedTask; }
        return context.Host.RunPlotAsync(editor);
    }
}
