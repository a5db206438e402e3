/*
 * Checks the document's lots and public areas and writes the results to the session UI. Stale
 * labels are refreshed and committed in a transaction before the check context is built, so the
 * check sees current labels.
 */
using Localization;
using JalteTia.Core.Work;
using JalteTia.Editor;
using JalteTia.Editor.Commands;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>
/// Validates the catalogued project and lists the problems found.
/// </summary>
public sealed class ReurbCheckCommand : EditorCommand
{
    public override string Name => StringTable.GetString709();
    public override string LocalName => StringTable.GetLocalCheck();
    public override string Description => StringTable.GetCheckDescription();

    public override async Task RunAsync(EditorSession s)
    {
        var document = s.Document;
        // The busy indicator stays active until the method returns.
        using var o = await s.BusyAsync(StringTable.GetCheckingProgress());

        if (ReurbOps.LabelsStale(document))
            using (var tx = s.StartTransaction(StringTable.GetLocalCheck()))
            {
                ReurbOps.RefreshLabels(document, tx, s.TextMeasurer);
                tx.Commit();
            }

        var context = ReurbContext.Of(document);
        List<ReurbIssue> issues = context.Check();

        // Every issue that is not an error counts as a warning, so 5 issues with 2 errors report 2
        // errors and 3 warnings.
        int errors = issues.Count(d => d.Error);
        s.Ui.WriteLine($"{ReurbText.Lots(context.Lots.Count)}{StringTable.GetString205()}{ReurbText.PublicAreas(context.Areas.Count)}{StringTable.GetString167()}{ReurbText.Issues(errors, issues.Count - errors)}{StringTable.GetString165()}");
        foreach (ReurbIssue d in issues.Take(40))
            s.Ui.WriteLine((d.Error ? StringTable.GetErrorPrefix() : StringTable.GetWarningPrefix()) + d.Text);
        // With 55 issues, 40 are listed and this line reports 15 more.
        if (issues.Count > 40)
            s.Ui.WriteLine(StringTable.GetAndPrefix() + (issues.Count - 40) + StringTable.GetMoreOmitted());
    }
}
