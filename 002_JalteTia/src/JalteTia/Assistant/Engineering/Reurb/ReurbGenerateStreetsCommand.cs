/*
 * Infers streets from the drawn lots, lets the user review the result and applies it in one undo
 * step, then reports it. The order is fixed: check the units, snapshot the drawing, compute a plan
 * in cancellable background work, review it in a form loop, apply it in a transaction, then
 * report. The form can fetch census names and show the form again, or keep only some streets.
 * Keeping some streets triggers a second compute that uses them as fixed axes. A cancel during any
 * background step ends the command before anything is applied.
 */
using System.Diagnostics;
using System.Globalization;
using Localization;
using JalteTia.Core.Model;
using JalteTia.Core.Work;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;
using JalteTia.Editor.Lots;

namespace JalteTia.Assistant.Engineering.Reurb;

/// <summary>
/// Infers the street layout from the drawn lots. The user can review the streets found, look up
/// their names in the census and keep a subset, and the result is applied in one undo step.
/// </summary>
public sealed class ReurbGenerateStreetsCommand : EditorCommand
{
    public override string Name => StringTable.GetString720();

    public override string LocalName => StringTable.ResolveText10879();

    public override string Description => StringTable.InferStreetsDescription();

    /// <summary>Computes the plan, lets the user review it and applies it in one undo step.</summary>
    public override async Task RunAsync(EditorSession s)
    {
        if (!await DrawingUnitsCheck.EnsureMetersAsync(s))
            return;

        var document = s.Document;
        var input = ReurbStreetGenerator.Snapshot(document, out var block);

        // A null snapshot comes with a message that explains why no plan can be made.
        if (input is null)
        {
            s.Ui.WriteLine(block!);
            return;
        }

        var started = Stopwatch.GetTimestamp();
        ReurbStreetGenerator.Plan plan;

        try
        {
            plan = await s.Ui.RunWorkAsync(StringTable.SearchingStreets(), cancellable: true,
            item => ReurbStreetGenerator.Compute(input, new Progress<double>(item.Report), item.Token));

            // The review runs only when streets were found and forms can be shown. Otherwise the
            // computed plan is applied directly.
            if (plan.Found.Count > 0 && ReurbForms.Available(s))
            {
                ReurbForms.StreetsState? state = null;

                // Each pass shows the form again, and the census lookup results carry over through
                // the saved state.
                while (true)
                {
                    var response = await s.Ui.ShowFormAsync(ReurbForms.Streets(input, plan, state));

                    if (response is null)
                    {
                        s.Ui.WriteLine(StringTable.CachedString16557());
                        return;
                    }

                    // The census lookup does not end the review. It stores the names with the
                    // current form values and shows the form again.
                    if (response.Action == StringTable.ResolveText10866())
                    {
                        var whole = response.All;
                        var found = plan.Found;
                        var scale = input.MetersPerUnit;

                        var names = await s.Ui.RunWorkAsync(StringTable.ConsultingIbge(), cancellable: true,
                        item => ReurbIbgeNames.Find(document, found, scale, item.Token));

                        s.Ui.WriteLine(StringTable.IbgeFixedUp() + names.Summary);
                        state = new ReurbForms.StreetsState(whole, names);
                        continue;
                    }

                    var kept = ReurbForms.StreetsKept(response, plan.Found, out var filtered);

                    // If the user did not narrow the list, the plan is applied as it was computed.
                    if (!filtered)
                        break;

                    // Searching is turned off so the second compute only plans around the existing
                    // axes plus the kept streets, each keyed by name with index 0.
                    var scan = input with { Search = ReurbStreetGenerator.Search.None };

                    scan = scan with
                    { Axes =
                    [
                        .. input.Axes,
                        .. kept.Select(d => new ReurbStreetGenerator.AxisInput(ReurbStreets.Key(d.Data.Name, 0), d.Data, d.Points))
                    ] };

                    var replanned = await s.Ui.RunWorkAsync(StringTable.PlanningStreets(), cancellable: true,
                    item => ReurbStreetGenerator.Compute(scan, new Progress<double>(item.Report), item.Token));

                    // The recomputed geometry is used, but the found list is limited to the
                    // streets the user kept.
                    plan = replanned with {Found = kept};
                    break;
                }

                // The clock restarts after the review, so the time reported counts from here to
                // the end of the apply step and not the time spent in the form.
                started = Stopwatch.GetTimestamp();
            }
        }
        catch (OperationCanceledException)
        {
            s.Ui.WriteLine(StringTable.Stopped());
            return;
        }

        ReurbGenerateResult result;

        using (var tx = s.StartTransaction(StringTable.ResolveText10879()))
        {
            result = ReurbStreetGenerator.Apply(document, tx, s.TextMeasurer, plan);

            // Nothing is committed when the apply step reports no change.
            if (result.Changed)
                tx.Commit();
        }

        var elapsed = Stopwatch.GetElapsedTime(started);
        ReurbStreetGenerator.Timed(document, elapsed);
        Report(s, result, elapsed);
    }

    /// <summary>Writes the totals, the crossings, the voids, the notes and the remaining warnings.</summary>
    public static void Report(EditorSession s, ReurbGenerateResult r, TimeSpan elapsed)
    {
        // The summary is always written. Everything after it is skipped when no streets (vias)
        // resulted.
        s.Ui.WriteLine(r.Summary());

        if (r.Vias == 0)
            return;

        // At most 30 crossings are listed. For example, with 42 crossings, 30 lines are written
        // and then a line for the other 12.
        foreach (var d in (r.Organized?.Crossings ?? []).Take(30))
        {
            // A crossing the street owns outright shows only its area. Otherwise the line names
            // the owning kind, the reason and the area.
            var line = d.Own
                    ? $"{StringTable.ListPrefix()}{d.Title}{StringTable.CrossingWhole()}{LotGeometry.SquareMeters(d.Area)}{StringTable.GetString165()}"
                    : $"{StringTable.ListPrefix()}{d.Title}{StringTable.CrossingOwnedBy()}{ReurbStreetKinds.WithArticle(d.Owner)}{StringTable.GetString1043()}{d.Reason}{StringTable.CrossingArea()}{LotGeometry.SquareMeters(d.Area)}{StringTable.GetString165()}";

            s.Ui.WriteLine(line);
        }

        if ((r.Organized?.Crossings.Count ?? 0) > 30)
            s.Ui.WriteLine(StringTable.MorePrefix() + ReurbText.Number(r.Organized!.Crossings.Count - 30) + StringTable.GetString165());

        var workspace = ReurbContext.Of(s.Document);

        // Voids are capped at 10 the same way, with a count of the rest.
        foreach (var v in r.Voids.Take(10))
            s.Ui.WriteLine(StringTable.ListPrefix() + ReurbStreetGenerator.VoidText(workspace, v));

        if (r.Voids.Count > 10)
            s.Ui.WriteLine(StringTable.MorePrefix() + ReurbText.Number(r.Voids.Count - 10) + StringTable.MoreVoidsSuffix());

        foreach (var note in r.Notes)
            s.Ui.WriteLine(StringTable.NotePrefix() + note);

        // Axes are counted once per distinct key, so several segments under one key count as a
        // single provisional axis.
        var provisional = workspace.Axes.Where(d => d.Data.Provisional).Select(d => d.Key).Distinct().Count();

        if (provisional > 0)
            s.Ui.WriteLine(provisional == 1 ? StringTable.AxisKeptProvisional() : StringTable.ListPrefix() + ReurbText.Number(provisional) + StringTable.AxesKeptProvisional());

        var overhangs = ReurbSidewalks.Check(workspace).Count(d => d.Kind == StringTable.GetString11016());

        // One overhang gets its own singular message, while more than one gets a numbered note.
        if (overhangs > 0)
            s.Ui.WriteLine(overhangs == 1 ? StringTable.OverhangNear() : StringTable.NotePrefix() + ReurbText.Number(overhangs) + StringTable.OverhangsNear());

        // The time is shown only when it reaches one second, formatted with the culture the string
        // table names.
        if (elapsed.TotalSeconds >= 1)
            s.Ui.WriteLine(StringTable.PlanTakes() + elapsed.TotalSeconds.ToString(StringTable.SecondsFormat(), CultureInfo.GetCultureInfo(StringTable.CultureName())) + StringTable.PlanTakesEnd());
    }
}
