namespace JalteTia.App.Commands;

/// <summary>
/// SHEETSET: creates a sheet set from the current drawing.
/// </summary>
public sealed class SheetSetCommand : CadCommand
{
    public override string Name => "SHEETSET";
    public override string Description => "Creates a sheet set from the current drawing and opens its ribbon — same as AutoCAD's SHEETSET.";

    /// <summary>
    /// All work is done by the host; this command only forwards to it.
    /// </summary>
    public override Task ExecuteAsync(CommandContext context) => context.Host.MakeSheetSetAsync();
}
