/*
 * Imports and opens drawing files for the main window. ImportFileAsync refuses to start while the
 * `_updatingImport` flag is set. It resolves a path, either given or picked in a dialog, and
 * switches to a tab already showing that file. Otherwise it checks the project lock, converts the
 * file on a background thread, then takes the lock, loads the display list and writes timings and
 * a summary on the UI thread. Failures are handled by exception type. A damaged file may yield a
 * recovery path, which is opened only after the busy flag is cleared. OpenExternalFileAsync and
 * OpenPropertyProjectAsync both end in OpenFileAsync.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using JalteTia.App.Commands;
using JalteTia.App.Services;
using JalteTia.Core.Work;
using JalteTia.Geo.Cadastro;
using JalteTia.IO;
using JalteTia.IO.Project;

namespace JalteTia.App;

public partial class MainWindow : ICadHost
{
    /// <summary>Imports a drawing file (picked in a dialog when no path is given). A file already open in a tab just activates
    /// that tab; otherwise the file is converted in the background, shown, and a summary of the import is written to the output.</summary>
    public async Task ImportFileAsync(bool asReference, string? path = null)
    {
        // A second import while one is running is refused with a message rather than queued; the
        // flag is cleared only in the finally block.
        if (_updatingImport) { WriteLine(cpk.iqh.cFM()); return; }
        if (path == null)
        {
            var provider = StorageProvider;
            var options = new FilePickerOpenOptions
            {
                Title = asReference ? cpk.iqh.cIa() : cpk.iqh.cIA(),
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType(cpk.iqh.cIB()) { Patterns = [cpk.iqh.cIb(), cpk.iqh.cDw(), cpk.iqh.cDX()] },
                    new FilePickerFileType(cpk.iqh.cIC()) { Patterns = [cpk.iqh.cIb()] },
                    new FilePickerFileType(cpk.iqh.cIc()) { Patterns = [cpk.iqh.cDw()] },
                    new FilePickerFileType(cpk.iqh.cID()) { Patterns = [cpk.iqh.cDX()] },
                ]
            };
            IReadOnlyList<IStorageFile> files = await provider.OpenFilePickerAsync(options);
            // A cancelled picker gives an empty list and a file with no local path gives null, so
            // both cases end the call here without a message.
            path = files.FirstOrDefault()?.TryGetLocalPath();
            if (path == null) return;
        }
        // The open-tab check comes before the lock check, so an already-open file is never locked
        // or converted a second time.
        var openTab = FindOpenTab(path);
        if (openTab != null)
        {
            ActivateDrawing(openTab);
            WriteLine(cpk.iqh.BG() + openTab.Name + cpk.iqh.cId());
            return;
        }
        // A null result stops the import before the busy flag or status text change; the returned
        // path is what TakeProjectLock later receives.
        string? sourcePath = await EnsureProjectUnlockedAsync(path);
        if (sourcePath == null) return;
        _updatingImport = true;
        StatusText.Text = cpk.iqh.cIE() + Path.GetFileName(path) + cpk.iqh.anc();
        WriteLine(cpk.iqh.cIe() + path + cpk.iqh.cIF());
        // Only the damaged-file handler sets this, and it is opened after the finally block, so
        // the busy flag is already false by then.
        string? recovery = null;
        try
        {
            var stopwatch = Stopwatch.StartNew();
            AppLog.Info(cpk.iqh.cIf() + Path.GetFileName(path) + cpk.iqh.Mu());
            double readTime = 0, convertTime = 0, buildTime = 0, sceneTime = 0;
            JalteTia.IO.RecoveryResult? diagnostics = null;
            using var work = LongWork.Begin((asReference ? cpk.iqh.cIg() : cpk.iqh.cIG()) + cpk.iqh.BM() + Path.GetFileName(path), false);
            // The lambda captures the timing locals and diagnostics, so values the pipeline writes
            // through these refs are visible here after the await.
            var (result, displayList) = await Task.Run(() => RunImportPipeline(path, ref diagnostics, ref readTime, ref convertTime, ref buildTime, ref sceneTime));
            // Progress is set to 0.98 before the remaining UI-thread steps run.
            work.Step(cpk.iqh.cIH(), 0.98);
            TakeProjectLock(result.Document, sourcePath);
            // Imports reaching the threshold switch on simplified level of detail before the
            // display list is loaded.
            if (result.Report.TotalImported >= AutoSimplifyImportedThreshold) ApplySimplifyLod();
            // Status from scene-frame building is forwarded to the long-work progress indicator
            // while the display list loads.
            GaW.NextSceneFrame = status => work.Update(status);
            LoadDisplayList(result.Document, displayList);
            // Disposing here ends the progress indication before the summary is written; the using
            // declaration still covers exceptions thrown earlier.
            work.Dispose();
            AppLog.Info(string.Concat(
                cpk.iqh.cIh(), Invariant(stopwatch.Elapsed.TotalSeconds, cpk.iqh.Cga()),
                cpk.iqh.cII(), Invariant(readTime, cpk.iqh.K()),
                cpk.iqh.cIi(), Invariant(convertTime, cpk.iqh.K()),
                cpk.iqh.cIJ(), Invariant(buildTime, cpk.iqh.K()),
                cpk.iqh.cIj(), Invariant(sceneTime, cpk.iqh.K()),
                cpk.iqh.auj()));
            // Titlebar = the file (fresh open/import).
            UpdateTitle();
            if (diagnostics != null)
            {
                foreach (var m in diagnostics.Messages) WriteLine(m);
                foreach (var d in diagnostics.Repair?.Details ?? []) WriteLine(cpk.iqh.lS() + d);
            }
            var report = result.Report;
            // Only warnings accepted by ShowsImportWarning reach the output, while the log below
            // receives all of them.
            foreach (var w in report.Warnings.Where(ShowsImportWarning)) WriteLine(w);
            AppLog.Info(cpk.iqh.cIK() + report.ToSummary() + string.Join('\n', report.Warnings));
            WriteLine(string.Create(CultureInfo.InvariantCulture,
                $"{report.SourceFormat}{cpk.iqh.aG()}{report.TotalImported}{cpk.iqh.cIk()}{displayList.LeafCount}{cpk.iqh.cIL()}{_document.Layers.Count}{cpk.iqh.cIl()}{Invariant(stopwatch.Elapsed.TotalSeconds, cpk.iqh.Cga())}{cpk.iqh.cEK()}"));
            RefreshLayerControls();   // populates the Layers panel with this import's layers
            if (report.TotalUnsupported > 0)
            {
                var parts = report.UnsupportedByType.Select(kv => kv.Key + cpk.iqh.pC() + kv.Value);
                WriteLine(cpk.iqh.cIM() + string.Join(cpk.iqh.Bj(), parts) + cpk.iqh.cIm());
            }
            // The printed count adds suppressed warnings, so 3 kept plus 5 suppressed prints 8;
            // nothing prints when only suppressed warnings exist.
            if (report.Warnings.Count > 0) WriteLine((report.Warnings.Count + report.SuppressedWarnings) + cpk.iqh.cIN());
            if (!report.NotPreserved.IsEmpty)
            {
                // Counts are summed across items, so items of 2 and 3 entities report 5.
                int lostEnts = report.NotPreserved.Items.Sum(i => i.Count);
                WriteLine(cpk.iqh.cIn() + lostEnts + cpk.iqh.cIO() + cpk.iqh.cIo());
            }
        }
        catch (UnsupportedFileVersionException vex)
        {
            // A version error is logged as a warning, not an error, and is shown to the user.
            AppLog.Warn(vex.Message);
            WriteLine(vex.Message);
            await ShowInfo(cpk.iqh.cIP(), vex.Message);
        }
        catch (DalrodorDamagedException dex)
        {
            AppLog.Error(cpk.iqh.cIp() + path, dex);
            WriteLine(dex.Message);
            // The returned path, if any, is opened only after the finally block has reset the
            // import state.
            recovery = await RecoverFromBackupAsync(path, dex.Message);
        }
        catch (CadImportException ex)
        {
            AppLog.Error(cpk.iqh.cIQ() + path, ex);
            WriteLine(ex.Message);
            await ShowInfo(cpk.iqh.cIq(), ex.Message);
        }
        catch (Exception ex)
        {
            AppLog.Error(cpk.iqh.cIR() + path, ex);
            WriteLine(cpk.iqh.cIr() + ex.Message);
            await ShowInfo(cpk.iqh.cIS(), ex.Message);
        }
        finally
        {
            // This reset runs for every outcome, including failures, so later imports are not
            // blocked.
            _updatingImport = false;
            StatusText.Text = string.Empty;
            UpdateProperties();
        }
        if (recovery != null) await OpenFileAsync(recovery);

        // Invariant culture keeps the decimal separator in timings the same whatever the system
        // locale.
        static string Invariant(double value, string format) => value.ToString(format, CultureInfo.InvariantCulture);
    }

    /// <summary>Brings the window to the front (restoring it when minimized) and opens the given file.</summary>
    public async Task OpenExternalFileAsync(string path)
    {
        // The window is restored before Activate so a minimized window becomes visible.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        await OpenFileAsync(path);
    }

    /// <summary>Opens the project file linked to a property and returns the message describing the outcome.</summary>
    private async Task<string> OpenPropertyProjectAsync(CadProperty property)
    {
        // A blank or whitespace-only project and a missing file each return a different message
        // and open nothing.
        if (property.Project.Trim().Length == 0 || !File.Exists(property.Project))
        {
            return property.Project.Trim().Length != 0
                ? cpk.iqh.cIs() + property.Project
                : $"{cpk.iqh.BG()}{property.Name}{cpk.iqh.cIT()}{property.Origin}{cpk.iqh.cIt()}";
        }
        // Projects with this ending are reported but not opened.
        if (property.Project.EndsWith(cpk.iqh.BIg(), StringComparison.OrdinalIgnoreCase))
            return cpk.iqh.BG() + property.Name + cpk.iqh.cIU() + property.Project;
        await OpenFileAsync(property.Project);
        return cpk.iqh.cIu() + Path.GetFileName(property.Project);
    }
}
