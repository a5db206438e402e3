/*
 * Runs lot validation on the session's document while the session is marked busy, prints the
 * report summary, then lists up to 30 issues labelled error or warning and counts the rest.
 */
using System.Linq;
using System.Threading.Tasks;
using JalteTia.Editor.Lots;

namespace JalteTia.Editor.Commands;

public sealed class CheckLotsCommand : EditorCommand
{
    public override string Name => "CHECKLOTS";
    public override string LocalName => "CHECKLOTS";
    public override string Description => "Validate terrain/service lot geometry and butt tables";

    public override async Task RunAsync(EditorSession s)
    {
        using var _ = await s.BusyAsync("Check Lots");

        var report = LotValidation.Check(s.Document, s.TextMeasurer);
        s.Ui.WriteLine(report.Summary);
        foreach (LotIssue issue in report.Issues.Take(30))
            s.Ui.WriteLine((issue.Error ? "error: " : "warning: ") + issue.Message);
        // With 35 issues, 30 are printed and this line reports "… 5 more issue(s) not shown."
        if (report.Issues.Count > 30)
            s.Ui.WriteLine($"… {report.Issues.Count - 30} more issue(s) not shown.");
    }
}
