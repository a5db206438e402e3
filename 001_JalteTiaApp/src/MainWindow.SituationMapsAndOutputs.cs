/*
 * Fetches situation map images for the geographic block and the active urban item, copies chosen
 * layouts from another drawing file, generates the current REURB single documents, and exports the
 * SIGEF sheet as an ODS file. Each flow runs from the UI and reports problems through WriteLine or
 * dialogs rather than throwing for expected failures. After each await, the code re-checks that
 * _document is still the same document before writing to it, because the user may switch documents
 * meanwhile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using JalteTia.App.Commands;
using JalteTia.App.Services;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Assistant.Engineering.Urban;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Geo;
using JalteTia.Geo.Sigef;
using JalteTia.IO;
using JalteTia.Licensing;

namespace JalteTia.App;

/// <summary>
/// The application's main window.
/// </summary>
public partial class MainWindow : Window, ICadHost
{

    /// <summary>
    /// The result holds either an image or a refusal text. Without a key, no client is built and
    /// nothing is requested. Only the listed exception types become a refusal; any other exception
    /// propagates to the caller.
    /// </summary>
    private async Task<(string? image, string? refusal)> DownloadGeoSituationMapAsync(Document document, GeoBlockOptions options)
    {
        string? key = GoogleMapsKey;
        if (key == null) return (null, cpk.iqh.cfj());
        try { return (await GeoSituationMap.DownloadAsync(document, options, GoogleMapsClientFactory(key)), null); }
        catch (Exception ex) when (ex is GoogleMapsException or InvalidOperationException or System.IO.IOException or UnauthorizedAccessException)
        { return (null, GeoSituationMap.Failed(ex.Message)); }
    }
    private async Task DownloadUrbanSituationMapAsync(string mapType)
    {
        string? refusal = null;
        Document? document = _document;
        // With no document or no active urban item, the method returns without any message.
        if (document is null || UrbanStore.Active(document) is not { } item) return;
        // A situation map needs a sheet frame, or the _quietScope state, before it can download.
        if (_quietScope is null && GeoSheetBlocks.Frame(document) is null)
        {
            WriteLine(cpk.iqh.cfK());
            await ShowProjectSetupAsync();
            // The setup dialog can end without a frame, or with another document open, so both are
            // checked again before downloading.
            if (_document != document || GeoSheetBlocks.Frame(document) is null) { WriteLine(cpk.iqh.cfk()); return; }
        }
        // A missing key sets a refusal and skips the try, so the refusal is reported at the end.
        if (GoogleMapsKey is not { } key) refusal = cpk.iqh.cfL();
        else try
        {
            WriteLine(cpk.iqh.cfl());
            string img = await UrbanSituationMap.DownloadAsync(document, item, mapType, GoogleMapsClientFactory(key));
            // The item is looked up again by id because the download awaited. If the document
            // changed or the item is gone, the image is dropped without a message.
            if (_document == document && UrbanStore.ById(document, item.Data.Id) is { } fresh)
            {
                fresh.Data.SituationMap = mapType;
                fresh.Data.SituationImage = img;
                using Transaction tx = document.StartTransaction(cpk.iqh.CZg());
                UrbanStore.Write(tx, fresh.Entity, fresh.Data, true);
                tx.Commit();
                WriteLine(cpk.iqh.cfM() + UrbanSituationMap.Label(mapType) + cpk.iqh.cfm());
            }
            // The success path returns here, so only a refusal reaches the reporting below.
            return;
        }
        catch (Exception ex) when (ex is GoogleMapsException or InvalidOperationException or System.IO.IOException
            or UnauthorizedAccessException or System.Net.Http.HttpRequestException or TaskCanceledException)
        { refusal = ex is InvalidOperationException ? ex.Message : cpk.iqh.cfN() + ex.Message.TrimEnd('.') + cpk.iqh.cfn(); }
        WriteLine(refusal);
        // The refusal goes both to the output line and to an info dialog.
        await ShowInfo(cpk.iqh.cfO(), refusal);
    }
    private async Task InsertLayoutsFromFileAsync()
    {
        IReadOnlyList<IStorageFile> picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = cpk.iqh.cfo(), AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType(cpk.iqh.cfP()) { Patterns = [cpk.iqh.cfp(), cpk.iqh.cDw(), cpk.iqh.cDX()] }]
        });
        // The path is null when the picker is cancelled or the file has no local path.
        string? path = picked.FirstOrDefault()?.TryGetLocalPath();
        if (path is null) return;
        // A null result means the file could not be read as a drawing.
        Document? source = DrawingFiles.Read(path);
        if (source is null) { WriteLine(cpk.iqh.cfQ() + path + cpk.iqh.atY()); return; }
        List<string> names = source.OrderedLayouts.Select(r => r.Name).ToList();
        if (names.Count == 0) { WriteLine(cpk.iqh.BG() + Path.GetFileName(path) + cpk.iqh.cfq()); return; }
        IReadOnlyList<string>? chosen = await new JalteTia.App.Dialogs.InsertLayoutsWindow(Path.GetFileName(path), names)
            .ShowDialog<IReadOnlyList<string>?>(this);
        // A cancelled dialog (null) or an empty selection imports nothing.
        if (chosen is { Count: > 0 }) ImportLayouts(source, chosen);
    }
    private async Task GenerateReurbSingleDocumentsAsync()
    {
        if (_editor is null || _documentsPanel?.CurrentSingle is not { } single) return;
        // Any running command is cancelled before the documents are generated.
        if (_processor.IsCommandActive) _processor.Cancel();
        try
        {
            // A null result ends the method without opening anything.
            if (await ReurbDocumentsCommand.GenerateSingleAsync(_editor, single) is not { } generated) return;
            var (result, openFile) = generated;
            // The first .docx file, compared case-insensitively, is preferred; otherwise the first
            // file is used.
            string target = result.Files.FirstOrDefault(f => Path.GetExtension(f).Equals(".docx", StringComparison.OrdinalIgnoreCase))
                ?? result.Files[0];
            // When openFile is false, the folder containing the target is opened instead of the
            // file.
            OpenGeneratedPath(openFile ? target : Path.GetDirectoryName(target));
        }
        catch (Exception ex)
        {
            AppLog.Error(cpk.iqh.cfR(), ex);
            WriteLine(cpk.iqh.Bvd() + ex.Message);
        }
    }

    private async Task ExportSigefOdsAsync()
    {
        if (!CheckLicense(LicenseArea.Sigef, cpk.iqh.cfr())) return;
        Document? document = _document;
        if (document is null)
        {
            WriteLine(cpk.iqh.UJ());
            return;
        }
        // The zone is asked before the sheet is read.
        await AskSigefZoneAsync();
        var sheet = SigefSheet.Read(document, (GeoState?)null);
        // A null State means there is no SIGEF data to export.
        if (sheet.State is null)
        {
            WriteLine(cpk.iqh.cfS());
            return;
        }

        SigefReport report = sheet.Report;
        // A report that is not clean makes ods true. The user is then asked, and the flag also
        // shapes the file name and the final message.
        bool ods = !report.Clean;
        if (ods)
        {
            // When SigefOdsQuestion is set, it answers in place of the ShowMessage dialog.
            string choice = await (SigefOdsQuestion ?? new Func<JalteTia.App.Dialogs.MessageRequest, Task<string>>(ShowMessage!)).Invoke(new JalteTia.App.Dialogs.MessageRequest
            {
                Title = cpk.iqh.cfs(),
                Heading = cpk.iqh.cfT() + report.Summary + cpk.iqh.eR(),
                Text = cpk.iqh.cft(),
                Icon = JalteTia.App.Dialogs.MessageIcon.Warning,
                Choices =
                [
                    new JalteTia.App.Dialogs.MessageChoice(cpk.iqh.aUa(), cpk.iqh.cfU(), IsDefault: true),
                    new JalteTia.App.Dialogs.MessageChoice(cpk.iqh.cfu(), cpk.iqh.cfV()),
                    new JalteTia.App.Dialogs.MessageChoice(cpk.iqh.aaG(), cpk.iqh.qM(), IsCancel: true)
                ]
            });
            // The first choice opens the table at the next problem and does not export.
            if (choice == cpk.iqh.aUa())
            {
                ShowSigefTable(true);
                _sigefTablePanel?.NextProblem();
                return;
            }
            // Only the second choice continues; cancelling or any other answer ends the export.
            if (choice != cpk.iqh.cfu()) return;
        }

        string name = SigefOds.FileName(sheet, ods);
        // When SigefOdsPath is set, it supplies the path instead of the picker; a null path ends
        // the export.
        string? destination = await (SigefOdsPath is null ? PickExportPathAsync(name) : SigefOdsPath(name));
        if (destination is null) return;
        string fileName = Path.GetFileName(destination);
        if (!SigefFileName.IsValid(fileName))
        {
            string safe = SigefFileName.Safe(fileName);
            string overwrite = cpk.iqh.BMy();
            string edit = cpk.iqh.cdJ();
            string save = await (SigefOdsQuestion ?? new Func<JalteTia.App.Dialogs.MessageRequest, Task<string>>(ShowMessage!)).Invoke(new JalteTia.App.Dialogs.MessageRequest
            {
                Title = cpk.iqh.cfs(),
                Heading = cpk.iqh.cfv() + fileName + cpk.iqh.atY(),
                Text = cpk.iqh.cfW() + safe + cpk.iqh.atY(),
                Icon = JalteTia.App.Dialogs.MessageIcon.Warning,
                Choices =
                [
                    new JalteTia.App.Dialogs.MessageChoice(overwrite, cpk.iqh.cfw() + safe + cpk.iqh.BG(), IsDefault: true),
                    new JalteTia.App.Dialogs.MessageChoice(edit, cpk.iqh.cfX()),
                    new JalteTia.App.Dialogs.MessageChoice(cpk.iqh.aaG(), cpk.iqh.qM(), IsCancel: true)
                ]
            });
            // This choice keeps the folder and swaps the file name for the safe one. The edit
            // choice keeps the name as typed, and any other answer stops.
            if (save == overwrite)
            {
                // For a path with no directory part, the parent is empty, so the result is just
                // the safe name.
                string parent = Path.GetDirectoryName(destination) ?? string.Empty;
                destination = Path.Combine(parent, safe);
            }
            else if (save != edit) return;
        }
        // The option is read before the background work starts.
        var sigefColors = _options.GeoSigefOriginalColors;
        try
        {
            string? saved = await RunWithProgressAsync(cpk.iqh.cfx(), (p, tok) =>
            {
                File.WriteAllBytes(destination, SigefOds.Generate(sheet, sigefColors));
                return destination;
            });
            // A null result ends the method without a success message.
            if (saved is null) return;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are reported here; other exceptions propagate.
            WriteLine(cpk.iqh.cfY() + ex.Message);
            return;
        }
        // A clean report gives a plain success message. Otherwise, the report summary is added to
        // the message.
        WriteLine(!ods
            ? cpk.iqh.cfy() + destination + cpk.iqh.cfZ()
            : cpk.iqh.cfz() + destination + cpk.iqh.baF() + report.Summary + cpk.iqh.cGA());
    }
}
