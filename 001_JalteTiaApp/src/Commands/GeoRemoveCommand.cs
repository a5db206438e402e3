namespace JalteTia.App.Commands;

/// <summary>
/// GEOREMOVE — breaks the association between the drawing and its place. The
/// placement is undone: the drawing goes back to being an unlocalised model.
/// </summary>
public sealed class GeoRemoveCommand : CadCommand
{
    public override string Name => cpk.iqh.cAq();

    public override string Description => cpk.iqh.cAR();

    public override Task ExecuteAsync(CommandContext context)
    {
        var document = context.Host.Document;
        // A missing document and a drawing without a location get the same message and make no
        // change.
        if (document is null || document.Settings.Geo is null)
        {
            context.WriteLine(cpk.iqh.atc());
            return Task.CompletedTask;
        }

        // Passing null clears the location; Name is passed along with it as the command name.
        document.SetGeoLocation(null, Name);
        context.WriteLine(cpk.iqh.cAr());
        return Task.CompletedTask;
    }
}
