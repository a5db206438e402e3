using JalteTia.Assistant.Engineering.Division;

namespace JalteTia.App.Commands;

/// <summary>
/// The <c>UpdateDivisionVertices</c> command — stamps the stations the division
/// now passes through onto the perimeter vertices bordering those segments.
/// </summary>
public sealed class UpdateDivisionVerticesCommand : CadCommand
{
    public override string Name => "UpdateDivisionVertices";
    public override string Description =>
        "UpdateDivisionVertices — Marca os vértices do perímetro nas estações herdadas · Tag the perimeter vertices at the encountered stations";

    public override Task ExecuteAsync(CommandContext context)
    {
        var session = context.Host.Editor;
        if (session is null)
        {
            context.WriteLine(CommandResources.PromptNoDrawing);
            return Task.CompletedTask;
        }

        using var transaction = session.StartTransaction(Name);
        // Every tag change is made inside the one transaction named after the command.
        var updates = GeoDivision.UpdateVertices(session, transaction);

        // Committed even when nothing changed; the count is reported below.
        transaction.Commit();

        // With no updates only the none message is written, no per-vertex lines follow and the
        // listing stays closed.
        context.WriteLine(updates.Count == 0
            ? Res.DxUpdateDivisionVerticesNone
            : Res.DxUpdateDivisionVerticesTagged(updates.Count));

        foreach (var update in updates)
        {
            context.WriteLine($"  {update.Name}: {update.Before} → {update.After}");
        }

        if (updates.Count > 0)
        {
            context.Host.ShowListing();
        }
        return Task.CompletedTask;
    }
}
