/*
 * Two main-window commands that turn the active drawing into layout sheets. GeoSheetAsync builds
 * sheet proposals in a cancellable busy run and shows them in a proposals window. It then either
 * hands off to a manual, precheck or link action, or asks about extra stamps, prepares the
 * situation map and builds the approved plan. SheetSetAsync alternates between a settings dialog
 * and a preview dialog until the user creates or cancels, then generates the sheet plan in one
 * transaction and can publish it. Both stop with a command-line message when no document or editor
 * is open, and SheetSetAsync keeps its last choice in _sheetSetRequest across runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using JalteTia.App.Dialogs;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Mcp;
using JalteTia.Editor.Lots;

namespace JalteTia.App;

public partial class MainWindow
{
    /// <summary>Proposes sheet layouts for the gleba and builds the one the user approves.</summary>
    public async Task GeoSheetAsync(string? targetLayout)
    {
        // Later steps use these locals, so the document or editor fields changing during an await
        // does not redirect the run.
        var document = ActiveDocument;
        var editor = _editor;
        if (document == null || editor == null) { WriteLine(AppStrings.cpk.Brda(181)); return; }
        // While a block is being edited the command refuses to run, before any proposal work
        // starts.
        if (document.EditingBlock != null)
        {
            WriteLine(AppStrings.cpk.Brda(8));
            return;
        }
        var glebas = GeoGlebas.All(document);
        if (glebas.Count == 0) { WriteLine(AppStrings.cpk.Bi(395)); return; }
        var settings = GeoPerimeter.Read(document)?.Settings.StampModel;
        var options = GeoSheet.Current(document);
        // With no stored sheet options, defaults are built here: the situation blocks enable map
        // use only when a GoogleMapsKey is set, and limit marks follow the perimeter's current
        // setting.
        if (options == null)
        {
            options = new GeoSheetOptions(AppStrings.cpk.Brda(183), null, 0, 0d, 0d, null, null)
            {
                Blocks = new GeoBlockOptions().WithSituationDefaults(_options.GeoSituation, GoogleMapsKey != null),
                LimitMarks = GeoPerimeter.LimitMarksOn(document),
            };
        }
        var busy = BusyEx(AppStrings.cpk.Brda(500), true);
        IReadOnlyList<GeoSheetProposal> proposals;
        try
        {
            // Cancelling ends the run with a message, and invalid-operation or argument errors are
            // reported by their message. Any other exception propagates, and the finally block
            // closes the busy indicator in every case.
            proposals = await RunBusyAsync(
                busy,
                (progress, token) => GeoSheetProposals.Build(editor, options, null, progress, token));
        }
        catch (OperationCanceledException)
        {
            WriteLine(AppStrings.cpk.Brda(96));
            return;
        }
        catch (Exception error) when (error is InvalidOperationException or ArgumentException)
        {
            WriteLine(error.Message);
            return;
        }
        finally
        {
            CloseBusy(busy);
        }

        // Precheck items come from the first proposal's plan, or from null when there are none.
        // The window can re-plan through the supplied callback, and each gleba is passed as the
        // list of its vertex positions.
        var window = new GeoSheetProposalsWindow(
            GeoSheetProposals.PrecheckItems(editor, proposals.FirstOrDefault()?.Plan),
            proposals,
            sheetOptions => GeoSheet.Plan(editor, sheetOptions),
            GeoSheet.Scales,
            glebas.Select(gleba => (IReadOnlyList<Core.Geometry.Vector3d>)gleba.State.Vertices.Select(v => v.Position).ToList()).ToList(),
            AvailableStampModels(document, settings),
            GeoTableModels.Available(GeoPerimeter.Read(document)));
        window.EditTexts = EditSheetTexts;
        // When GeoSheetProposalsDialog is set, it shows the window in place of ShowDialog. Either
        // way, the result is whether the user approved.
        var approved = GeoSheetProposalsDialog is { } dialog
            ? await dialog(window)
            : await window.ShowDialog<bool>(this);
        CommandLine.Focus();
        // A manual request opens the sheet dialog to set the sheet by hand, and its result
        // replaces this run's.
        if (window.ManualRequested)
        {
            await CmCapaGlebaAsync(GeoSheetCommands.Create);
            return;
        }
        if (window.LinkItem is { } linkItem)
        {
            await ApplyGeoPrecheckItemAsync(linkItem); return;
        }
        if (window.LinkRequested is { } linkScale)
        {
            SubmitText(linkScale); return;
        }
        // Building needs approval and both the chosen options and a plan from the window.
        if (!approved || window.Options is not { } options1 || window.Plan is not { } plan)
        {
            return;
        }

        var cadastral = await AskExtraStampsAsync(document);
        // A null answer means the stamp question was dismissed, so nothing is built.
        if (cadastral is not { } useCadastral)
        {
            return;
        }
        GeoPerimeter.EnsureReactor();
        (plan, var mapNote) = await GeoSituationMap.PrepareAsync(document, plan, GoogleMapsKey != null ? GoogleMapsClientFactory(GoogleMapsKey) : null);
        // BuildGeoSheet appends to this list, and its entries are printed as warnings after the
        // build.
        var notes = new List<string>();
        GeoSheetResult result;
        var busy1 = BusyEx(AppStrings.cpk.Brda(500), false);
        try
        {
            // Only InvalidOperationException is reported here, and other failures propagate after
            // the busy indicator is closed.
            result = await RunBusyAsync(
                busy1,
                new WorkProgress(AppStrings.cpk.Brda(503), 0, 0),
                BusyCancellation(),
                () => BuildGeoSheet(editor, plan, notes, useCadastral));
        }
        catch (InvalidOperationException error)
        {
            WriteLine(error.Message);
            return;
        }
        finally
        {
            CloseBusy(busy1);
        }
        // The first created layout is looked up by name and shown only if it is found.
        var created = document.FindLayout(result.Layouts[0]);
        if (created != null)
        {
            ShowLayout(created);
        }
        var modeName = window.Selected?.Title ?? string.Empty;
        // Plan notes and warnings are appended to the summary only when they are non-empty.
        WriteLine(AppStrings.cpk.Brda(271) + modeName + AppStrings.cpk.Brda(314) + plan.Summary + AppStrings.cpk.Brda(180) + string.Join(AppStrings.cpk.Brda(36), result.Layouts) + AppStrings.cpk.Brda(633) +
              (plan.Notes.Count > 0 ? AppStrings.cpk.Brda(633) + string.Join(AppStrings.cpk.Brda(633), plan.Notes) : string.Empty) +
              (plan.Warnings.Count > 0 ? AppStrings.cpk.Brda(633) + string.Join(AppStrings.cpk.Brda(633), plan.Warnings) : string.Empty));
        if (notes.Count > 0)
        {
            WriteLine(FormatWarnings(notes));
        }
        if (result.LeadersRemoved > 0)
        {
            WriteLine(LabelLeaders.CleanedText(result.LeadersRemoved));
        }
        if (mapNote is { })
        {
            WriteLine(mapNote);
        }
        Gar.Reload();
    }

    public async Task SheetSetAsync()
    {
        var document = ActiveDocument;
        var editor = _editor;
        if (document is null || editor is null)
        {
            WriteLine(AppStrings.cpk.Brda(181));
            return;
        }
        // Only labeled lots count, and with none there is nothing to put on sheets.
        var lots = LotLabeling.Labeled(document).Count();
        if (lots == 0)
        {
            WriteLine(AppStrings.cpk.Brda(466));
            return;
        }
        SheetSetChoice? choice;
        while (true)
        {
            // The dialog starts from the previous request, and a null choice ends the command.
            choice = await SheetSetDialog(_sheetSetRequest, document.Settings.Project.Clone(), lots, EditProjectDataAsync).ShowDialog<SheetSetChoice>(this);
            if (choice is null)
            {
                CommandLine.Focus();
                return;
            }
            _sheetSetRequest = choice;
            ShowLayout(null);
            // The busy indicator stays up only while the preview is computed, and a null preview
            // ends the command silently.
            var work = await editor.BusyAsync(AppStrings.cpk.Brda(472));
            var preview = SheetSetPreviews(document, editor, choice);
            work.Dispose();
            if (preview is not { } sheets)
            {
                return;
            }
            var created = await SheetSetPreviewDialog(sheets.Item1, sheets.Item2).ShowDialog<SheetSetPreviewChoice>(this);
            if (created == SheetSetPreviewChoice.Cancel)
            {
                WriteLine(AppStrings.cpk.Brda(76));
                CommandLine.Focus();
                return;
            }
            // Any preview choice other than Cancel or Create goes back to the settings dialog with
            // the last choice.
            if (created == SheetSetPreviewChoice.Create)
            {
                break;
            }
        }
        global::AreaTracing.SheetPlan result;
        try
        {
            // The layers are busy indicator, entity defaults, then transaction. The transaction
            // commits only after generation succeeds, so a ToolArgumentException leaves it
            // uncommitted.
            using (await editor.BusyAsync(AppStrings.cpk.Brda(471)))
            {
                using (editor.UseEntityDefaults())
                {
                    using var transaction = document.StartTransaction(AppStrings.cpk.Brda(1));
                    result = global::AreaTracing.SheetPlanner.GenerateSheetPlan(editor, transaction, new global::AreaTracing.SheetOptions(choice.Paper, choice.GeneralScale, choice.DetailScale, null, false));
                    transaction.Commit();
                }
            }
        }
        catch (ToolArgumentException error)
        {
            WriteLine(error.Message);
            return;
        }
        WriteLine(result.Sheets.Count + AppStrings.cpk.Brda(9) + result.Paper + AppStrings.cpk.Brda(49) + result.GeneralScale + AppStrings.cpk.Brda(265) + result.DetailScale + AppStrings.cpk.Brda(77) + result.LotsInDetail + AppStrings.cpk.Brda(53) + result.LotsTotal + AppStrings.cpk.Brda(98) + result.MinTextMm.ToString(AppStrings.cpk.Brda(317)) + AppStrings.cpk.Brda(93));
        foreach (var warning in result.Warnings) WriteLine(warning);
        // The first sheet's layout is shown if it exists in the document.
        var created5 = document.FindLayout(result.Sheets[0].Layout);
        if (created5 is not null) ShowLayout(created5);
        // Publishing runs only when the chosen request asked for it, using the callouts and notes
        // of the generated plan.
        if (choice.Publish)
        {
            await PublishDialog(CalloutsWithNotes(document, result), CreatePublishDialogContext());
        }
        CommandLine.Focus();
    }
}
