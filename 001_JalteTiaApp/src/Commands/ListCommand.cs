using JalteTia.Assistant.Engineering;
using JalteTia.Editor;
using JalteTia.Editor.Input;

namespace JalteTia.App.Commands;

/// <summary>
/// AutoCAD's LIST: picks objects and writes their listing to the command line,
/// pausing after every page.
/// </summary>
public sealed class ListCommand : CadCommand
{
    public override string Name => "LIST";
    public override string LocalName => "LI";
    public override IReadOnlyList<string> Aliases => ["LI", "LS", "LI", "LIST"];
    public override string Description => "Lists geometry data (LI) — pick objects, get their full documented properties and coordinates.";

    /// <summary>
    /// Page size for the paged listing; a pause comes after every 18 lines.
    /// </summary>
    public const int PageLines = 18;

    public override async Task ExecuteAsync(CommandContext context)
    {
        var editor = context.Host.Editor;
        if (editor is null) { context.WriteLine("No open drawing."); return; }

        var outcome = await ObjectSelector.SelectAsync(
            editor, new SelectionOptions { AllowLockedLayers = true, Pick = PickFilters.Any });
        var entities = outcome.Entities;
        if (entities is not { Count: > 0 }) return;

        await PageAsync(context, editor, EntityListing.Lines(editor.Document, entities));
    }

    /// <summary>Streams the listing line by line; when it is long and the session is
    /// interactive, it prompts after every page — cancelling stops, any other answer
    /// shows a fresh page.</summary>
    internal static async Task PageAsync(CommandContext context, EditorSession editor, IEnumerable<string> lines)
    {
        context.Host.ShowListing();
        // The lines are materialised once so the count is known and a lazy sequence is not
        // enumerated twice.
        IReadOnlyList<string> all = lines as IReadOnlyList<string> ?? [.. lines];
        for (int i = 0; i < all.Count; i++)
        {
            context.WriteLine(all[i]);
            // Pause only after a full page that still has lines after it, and only when the
            // session is interactive; e.g. 36 lines give one pause, after line 18, and none after
            // line 36.
            if ((i + 1) % PageLines == 0 && i + 1 < all.Count && editor.Ui.IsInteractive)
            {
                var answer = await editor.GetStringAsync("Continuar? (S/N/spc=S/M=N)");
                // A cancelled prompt stops the listing, and lines past this page are never
                // written.
                if (answer.IsCancel) break;
                // Any answer other than a cancel clears the view and continues with the next page.
                context.Host.ShowListing(); // more lines: fresh page
            }
        }
    }
}

/// <summary>DBLIST: every object in the current space, with the same pagination.</summary>
public sealed class DbListCommand : CadCommand
{
    public override string Name => "DBLIST";
    public override string LocalName => "LIST";
    public override IReadOnlyList<string> Aliases => [];
    public override string Description => "Lists the geometry of every object in the drawing (LIST with no selection).";

    public override async Task ExecuteAsync(CommandContext context)
    {
        var editor = context.Host.Editor;
        if (editor is null) { context.WriteLine("No open drawing."); return; }
        var all = editor.Document.CurrentSpace.Entities;
        // An empty current space gets a message instead of an empty listing.
        if (all.Count == 0) { context.WriteLine("The drawing is empty."); return; }
        // The entity collection is copied into a list before it is listed.
        await ListCommand.PageAsync(context, editor, EntityListing.Lines(editor.Document, [.. all]));
    }
}
