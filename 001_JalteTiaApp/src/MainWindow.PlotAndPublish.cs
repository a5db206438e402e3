/*
 * Handles picking a GEO table, plotting one layout, editing GEO property data and publishing
 * several sheets. Plotting and publishing both fill a PlotBatch with one sheet per layout and page
 * setup, then hand it to a job that writes the output. PlotAsync stores the running job in
 * LastPlotJob and clears LastPlotFiles before the job starts. The GEO data editor loads the
 * drawing's data into a dialog, writes accepted changes inside one undo transaction, then
 * refreshes the window and the GEO panel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using JalteTia.App.Commands;
using JalteTia.App.Dialogs;
using JalteTia.App.Services;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Editor.Input;
using JalteTia.Rendering.Plotting;
namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost
{
    /// <summary>
    /// Returns a table without prompting when the pending table is still in the drawing, or when
    /// the selection holds exactly one table. Otherwise it repeats an interactive pick until the
    /// user chooses a GEO table, and returns null if the user cancels.
    /// </summary>
    private async Task<Insert?> PickGeoTableAsync(Document doc, EditorSession session)
    {
        // The pending table is read and cleared before any return, so a stale choice cannot carry
        // over into a later call.
        var pending = _pendingGeoTable;
        _pendingGeoTable = null;
        var picked = GeoAnalyticTable.Tables(doc);
        if (pending is not null && picked.Any(p => p.Insert == pending))
            return pending;      // "Select in drawing" picked it: one table, no click needed
        var inSel = GaW.Selection.Where(e => e is Insert ins && GeoAnalyticTable.IsGeoTable(ins))
            .Cast<Insert>().ToList();
        // Selected inserts are grouped by the Id of their placed table's data, so several inserts
        // of one table count as one. Ids A, A, A return the first insert, while A, B fall through
        // to the pick.
        if (inSel.Count > 0 && inSel.Select(i => GeoAnalyticTable.PlacedIn(doc, i).Data.Id).Distinct().Count() == 1)
            return inSel[0];             // every selected GEO table is one table — no pick needed
        // With no GEO tables in the drawing, the method reports this and returns null instead of
        // starting a pick that cannot succeed.
        if (picked.Count == 0) { WriteLine(CommandStrings.MgrNoGeoTable); return null; }
        while (true)
        {
            var pick = await ObjectSelector.PickOneAsync(session,
                PickFilters.Of<Insert>(CommandStrings.PickGeoTablePrompt, GeoAnalyticTable.IsGeoTable,
                    ins => GeoAnalyticTable.PlacedIn(doc, ins).Data.Id, CommandStrings.NotAGeoTable),
                CommandStrings.PickGeoTableHint, false);
            if (pick is null) return null;
            if (pick.Value.Entity is Insert { } i && GeoAnalyticTable.IsGeoTable(i)) return i;
            // After a non-table pick, the method writes a message and prompts again.
            WriteLine(CommandStrings.NotAGeoTable);       // refused, not a silent reselect
        }
    }

    private async Task PlotAsync(PlotRequest request, Document doc, Layout? layout, string? outputPath)
    {
        var page = request.Page;
        if (page.Device == CommandStrings.PlotDeviceNone)
        {
            WriteLine(CommandStrings.PlotNoDevice);
            return;
        }
        // For example, a file "site.dwg" plotted on layout "A1" gives "site" + separator + "A1".
        // An unsaved drawing uses the untitled name, and a null layout uses the model space name.
        var jobName = (doc.FilePath is { } path ? Path.GetFileNameWithoutExtension(path) : CommandStrings.UntitledDrawing)
            + CommandStrings.PlotJobSeparator + (layout?.Name ?? CommandStrings.ModelSpaceName);
        var pdf = page.Device == CommandStrings.PlotDevicePdf;
        // A null outputPath means the user is asked for a file. The job receives this flag so it
        // knows whether the path came from the dialog.
        var askedForPath = outputPath is null;
        if (page.IsFileDevice)
        {
            outputPath ??= await PlotFileDialog(
                PlotFiles.SafeName(jobName) + (pdf ? CommandStrings.PlotPdfExtension : CommandStrings.PlotImageExtension), pdf);
            // If the file dialog is cancelled, nothing is plotted.
            if (outputPath is null) return;
        }
        var batch = new PlotBatch(DisplayListBuilderFor(false));
        batch.Add(doc, layout, page, PlotBatch.Options(page, LoadPlotStyleTable(page), request.Transparency,
            PlotWindowExtents(), request.Review ? ReviewLayerNames : null));
        WriteLine(page.IsFileDevice
            ? CommandStrings.PlottingTo + outputPath + CommandStrings.PlottingToEnd
            : CommandStrings.PlottingTo + page.Device + CommandStrings.PlottingToEnd);
        // This only warns; the plot still runs with transparency off.
        if (!request.Transparency && GeoAnalyticTable.Tables(doc).Any(NeedsTransparency))
            WriteLine(CommandStrings.PlotGeoTablesOpaque);
        // The list is cleared before the job starts, so callers never read the previous run's
        // files as this run's.
        LastPlotFiles = Array.Empty<string>();
        // A progress window is created only for file devices while the main window is visible. Its
        // Token lets the job be cancelled; without the window the job gets CancellationToken.None.
        var progress = page.IsFileDevice && IsVisible
            ? new PlotProgressWindow(layout?.Name ?? CommandStrings.ModelSpaceName, batch.Sheets.Count)
            : null;
        if (progress is not null)
        {
            progress.Show(this);
            PlotProgressOpened?.Invoke(progress);
        }
        var token = progress?.Token ?? CancellationToken.None;
        // In background mode the job runs on the thread pool and the method returns at once.
        // Callers can still await LastPlotJob.
        if (request.Background)
        {
            LastPlotJob = Task.Run(() => RunPlotJobAsync(request, batch, jobName, outputPath, pdf, askedForPath, progress, token));
            return;
        }
        LastPlotJob = RunPlotJobAsync(request, batch, jobName, outputPath, pdf, askedForPath, progress, token);
        await LastPlotJob;
    }

    private async Task EditGeoPropertyDataAsync(string? focusKey)
    {
        var doc = _document;
        if (doc is null || _editor is not { } session)
        {
            WriteLine(CommandStrings.NoDrawingOpen);
            return;
        }
        var dialog = new GeoPropertyDataWindow(GeoPropertyData.Read(doc), _options.GeoProfile, focusKey);
        // When the GeoPropertyDataDialog delegate is set, it shows the dialog in place of
        // ShowDialog on this window.
        var accepted = GeoPropertyDataDialog is { } show
            ? await show(dialog)
            : await dialog.ShowDialog<bool>(this);
        GBO.Focus();
        if (!accepted) return;
        if (dialog.Changes.Count == 0)
        {
            WriteLine(CommandStrings.GeoDataNoChanges);
            return;
        }
        GeoPerimeter.EnsureReactor();
        int written;
        List<string> messages;
        using (var transaction = session.StartTransaction(CommandStrings.UndoGeoData))
        {
            (written, messages) = GeoPropertyData.Write(session, transaction,
                dialog.Changes.Select(NormalizeGeoChange),
                name => ResolveGeoName(doc, name), name => ResolveGeoLabel(doc, name));
            // The transaction is committed only when at least one value was written; otherwise it
            // is disposed without Commit.
            if (written > 0) transaction.Commit();
        }
        foreach (var message in messages)
            WriteLine(message);
        RememberProfile(GeoPropertyData.ProfileOf(doc));
        // If no change matches, the default tuple's Item2 is null, so the follow-up below is
        // skipped.
        var changed = dialog.Changes.FirstOrDefault(IsFollowedGeoChange).Item2;
        if (changed is { Length: > 0 })
            await FollowGeoChangeAsync(doc, session, changed);
        var missing = GeoPropertyData.Missing(doc).Count;
        WriteLine($"{CommandStrings.GeoDataWrittenPrefix}{written}{CommandStrings.GeoDataWrittenSuffix}"
            + (missing > 0
                ? CommandStrings.GeoDataMissingPrefix + GeoPropertyData.MissingText(missing) + CommandStrings.GeoDataMissingSuffix
                : CommandStrings.GeoDataComplete));
        RefreshAfterGeoEdit();
        _geoPanel?.Reload();
    }

    private async Task<IReadOnlyList<string>> PublishAsync(PublishList list, IProgress<string>? progress)
    {
        // Case-insensitive keys, so entries whose keys differ only in case resolve to the same
        // cached Document.
        var docs = new Dictionary<string, Document>(StringComparer.OrdinalIgnoreCase);
        var batch = new PlotBatch(DisplayListBuilderFor(false));
        var names = new List<string>();
        foreach (var entry in list.Sheets)
        {
            // Entries that cannot be resolved are skipped, which keeps names aligned one-to-one
            // with the batch's sheets.
            if (ResolvePublishSheet(entry, docs, progress) is not { } sheet) continue;
            var (doc, layout, page) = sheet;
            batch.Add(doc, layout, page, PlotBatch.Options(page, LoadPlotStyleTable(page), false, null, null));
            names.Add(entry.SheetName);
        }
        if (batch.Sheets.Count == 0)
        {
            // No job owns the batch on this path, so it is disposed before the exception is
            // thrown.
            batch.Dispose();
            throw new InvalidOperationException(CommandStrings.PublishNoSheets);
        }
        var output = list.Output.Trim();
        var multiPage = list.MultiPage;
        // Output and multiPage are read into locals first, and the files are written on the thread
        // pool.
        var files = await Task.Run(() => PublishBatch(batch, names, output, multiPage, progress));
        // A single file is reported with its path and sheet count; zero or several files are
        // reported only by count.
        WriteLine(files.Count != 1
            ? $"{CommandStrings.PublishedFilesPrefix}{files.Count}{CommandStrings.PublishedFilesSuffix}"
            : $"{CommandStrings.PublishedFilePrefix}{files[0]}{CommandStrings.PublishedFileSheets}{names.Count}{CommandStrings.PublishedFileSuffix}");
        return files;
    }
}
