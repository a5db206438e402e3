/*
 * Exports the nucleus's lot rows and confrontant rows as two sheets of one spreadsheet file. The
 * command first makes sure a nucleus with occupancy data exists, possibly unlocking it. It then
 * proposes a default path, which the user can change through a form or a command-line prompt.
 * Finally it builds both row sets, writes the file, and prints a summary or the I/O error.
 */
using AreaTracing;
using Localization;
using JalteTia.Core.Entities;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>Writes the REURB cadastro sheets (lots and confrontants) to a spreadsheet file.</summary>
public sealed class ReurbSheetExportCommand : EditorCommand
{
    public override string Name => StringTable.GetString725();
    public override string LocalName => StringTable.Chr();
    public override string Description => StringTable.ChS();

    public override async Task RunAsync(EditorSession session)
    {
        var document = session.Document;
        // Later steps rely on this check having found a nucleus.
        if (!await ReurbCommandHelpers.CheckNucleusAsync(session))
        {
            return;
        }
        // The default path is built with the afK suffix, one of the two suffixes the form accepts.
        var path = ReurbFieldSheet.DefaultPath(document, StringTable.afK());
        if (ReurbForms.Available(session))
        {
            // The form validator accepts a path ending in afK or afk, ignoring case. It returns
            // null when the path is valid and the error text otherwise.
            var values = await session.Ui.ShowFormAsync(new FormRequest
            {
                Name = StringTable.DHz(), Title = StringTable.DhA(), HelpCommand = StringTable.Chr(), AcceptLabel = StringTable.bHd(),
                Intro = StringTable.Dha(), Width = 600, LabelWidth = 110, RowSpacing = 4,
                Fields = new[]
                {
                    new FormField { Key = StringTable.pK(), Label = StringTable.bnP(), Value = path, Tip = StringTable.DhB(), Note = StringTable.Dhb() }
                },
                Validate = values =>
                    values.Text(StringTable.pK()).EndsWith(StringTable.afK(), StringComparison.OrdinalIgnoreCase) ||
                    values.Text(StringTable.pK()).EndsWith(StringTable.afk(), StringComparison.OrdinalIgnoreCase)
                        ? null
                        : StringTable.DHZ()
            });
            if (values is null)
            {
                return;
            }
            path = values.Text(StringTable.pK());
        }
        else
        {
            var result = await session.GetStringAsync(StringTable.DhC() + path + StringTable.cVs(), true);
            if (result.IsCancel)
            {
                return;
            }
            // Whitespace and surrounding double quotes are stripped, and empty input keeps the
            // default path. Unlike the form path, this text is not checked against the suffixes.
            var text = result.Text.Trim().Trim('"');
            path = text is not null && text.Length > 0 ? text : path;
        }
        // The nucleus is not re-checked here, because the ! assumes the earlier check still holds.
        var edge = ReurbStore.Nucleus(document)!.Value.Item2;
        // If occupancy is missing, an empty collection is used, so the occupant total in the
        // summary is 0.
        var family = ReurbOccupancy.All(document, edge) ?? new();
        var sheet = ReurbFieldSheet.Rows(document, family);
        var ctx = ReurbContext.Of(document);
        var confinantes = ReurbConfrontantSheet.Rows(ctx, edge);
        try
        {
            // The casts make both tuples share one element type, so they fit in a single array of
            // sheet definitions.
            ReurbSheets.Write(path, new[]
            {
                (StringTable.afm(), (IReadOnlyList<ReurbColumn>)ReurbFieldSheet.Columns(), (IReadOnlyList<IReadOnlyList<string>>)sheet),
                (StringTable.ResolveText10775(), (IReadOnlyList<ReurbColumn>)ReurbConfrontantSheet.Columns(), (IReadOnlyList<IReadOnlyList<string>>)confinantes)
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and permission errors are caught, and the summary is skipped. Other
            // exceptions propagate.
            session.Ui.WriteLine($"{StringTable.afN()}{ex.Message}");
            return;
        }
        // The lot count covers every lot in the store. The occupant count adds up each family
        // entry's Value.Count, and the confrontant count is the number of rows written.
        session.Ui.WriteLine($"{StringTable.Dhc()}{path}{StringTable.GetString1043()}{ReurbText.Lots(ReurbStore.Lots(document).Count)}{StringTable.GetString205()}{ReurbText.Occupants(family.Sum(r => r.Value.Count))}{StringTable.GetString205()}{ReurbText.Count(confinantes.Count, StringTable.DhD(), StringTable.Dhd(), false)}{StringTable.DhE()}");
    }
}
