/*
 * Runs the main window's export commands: a PDF report of document changes, a quick PDF plot of
 * the active layout, a CSV export of survey points, a saved copy in one of several formats, and an
 * export of technicians protected by a key. Most commands stop early when there is no active
 * drawing or no licence, and they report through WriteLine or by returning a status line. Where a
 * path callback property is set, it supplies the target path in place of the save dialog.
 * ExportDocumentAsync marks the window busy while it works and clears that flag in a finally
 * block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Microsoft.Data.Sqlite;
using JalteTia.App.Commands;
using JalteTia.App.Controls;
using JalteTia.App.Dialogs;
using JalteTia.App.Services;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Geo.Cadastro;
using JalteTia.Geo.Points;
using JalteTia.IO;
using JalteTia.IO.Project;
using JalteTia.Licensing;

namespace JalteTia.App
{
    public partial class MainWindow : Window, ICadHost
    {
        /// <summary>Builds the change list of the active drawing's documents and writes it as a PDF report to a path
        /// the user picks.</summary>
        private async Task ExportChangesReportAsync()
        {
            Document document = ActiveDocument;
            if (document == null) return;

            // The state is read once under this key and passed to both DocBuilder.Build and
            // DocChanges.Of, so the document list and the change list use the same state.
            DocState state = DocState.Read(document, "dalrodor-doc-state");
            DocSet docs = DocBuilder.Build(document, state, null);
            if (docs.Documents.Count == 0)
            {
                WriteLine("The drawing holds no documents to report on.");
                return;
            }

            // The title comes from the first document marked primary, or from the first document
            // if none is marked. For example, documents A and B with B primary give "Changes -
            // B.pdf".
            string title = docs.Documents.FirstOrDefault(static doc => doc.IsPrimary)?.Title ?? docs.Documents[0].Title;
            string suggestedName = "Changes - " + title + ".pdf";

            string path;
            // When ChangesReportPath is set, it is called with the suggested name and its result
            // is used in place of the save dialog.
            if (ChangesReportPath is { } pickPath)
            {
                path = await pickPath(suggestedName);
            }
            else
            {
                IStorageFile file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = "Save changes report",
                    SuggestedFileName = suggestedName,
                    DefaultExtension = "pdf",
                    FileTypeChoices = [new FilePickerFileType("PDF document") { Patterns = ["*.pdf"] }]
                });
                // A cancelled dialog gives a null file, and TryGetLocalPath can also give null, so
                // both cases end at the null check below.
                path = file?.TryGetLocalPath();
            }
            if (path == null) return;

            // The changes are computed only after a path is chosen, so a cancelled dialog skips
            // that work.
            IReadOnlyList<DocChange> changes = DocChanges.Of(docs, state, null);
            await File.WriteAllBytesAsync(path,
                DocChangeReport.Pdf(changes, DocumentsPanel.CompareColors(this, ActualThemeVariant), title, DateTime.Now));
            WriteLine($"Changes report written to {path}: {changes.Count} change(s).");
        }

        /// <summary>Plots the active layout. Without an output path the user first sees a preview and must confirm it.</summary>
        private async Task QuickPlotAsync(bool monochrome, string outputPath)
        {
            if (!CheckLicense(LicenseArea.Plotting, "Plotting"))
                return;

            Document document = ActiveDocument;
            if (document == null) { WriteLine("Open a drawing first."); return; }

            var layout = GaW.Layout?.Layout;
            // The Device override is applied to the result of Clone rather than to the page setup
            // object itself.
            var settings = EffectivePageSetup(document, layout).Clone();
            settings.Device = "PDF";

            // A layout named "Sheet1" plotted in monochrome gives "Sheet1 (monochrome)". With no
            // layout the name is "Model".
            string title = (layout?.Name ?? "Model") + (monochrome ? " (monochrome)" : string.Empty);
            // The preview runs only when no output path was given. The page is passed as a lambda,
            // so rendering happens when the preview asks for it.
            if (outputPath == null
                && !await ConfirmPlotPreviewAsync([new PlotPreviewPage(title, () => RenderPlotPreview(document, layout, settings, monochrome))], title, "Plot"))
            {
                WriteLine("Cancelled.");
                return;
            }

            await PlotAsync(new PlotRequest(settings, 1, false, false, false, 200d, monochrome), document, layout, outputPath);
        }

        /// <summary>Exports the selected point blocks, or every survey point of the drawing, with the default point profile.</summary>
        private async Task ExportSurveyPointsAsync()
        {
            if (!CheckLicense(LicenseArea.DataIo, "Point export"))
                return;

            Document document = ActiveDocument;
            if (document == null) { WriteLine("Open a drawing first."); return; }

            // Only Insert objects in the selection count. An empty selection passes null rather
            // than an empty list.
            List<Insert> selected = GaW.Selection.OfType<Insert>().ToList();
            PointProfile profile = PointProfiles.Default;
            List<SurveyPoint> points = PointSurvey.ForExport(document, profile, selected.Count > 0 ? selected : null);
            if (points.Count == 0) { WriteLine("No points to export."); return; }

            // For a DrawingName of "site.dwg" this suggests "site-points.csv".
            string suggestedName = Path.GetFileNameWithoutExtension(DrawingName) + "-points.csv";
            string path = ExportPointsPath != null
                ? await ExportPointsPath(suggestedName)
                : await PickPointsExportPathAsync(suggestedName);
            if (path == null) return;

            try
            {
                // The same profile drives both the text layout and its byte encoding. Only IO and
                // access errors are caught here; any other exception reaches the caller.
                File.WriteAllBytes(path, PointWriter.Encode(PointWriter.Write(points, profile), profile));
                WriteLine($"{points.Count} points exported to {path} with profile {profile.Name}.");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                WriteLine("Point export failed: " + ex.Message);
            }
        }

        /// <summary>Saves a copy of the document in the given export format and returns the status line to show.</summary>
        private async Task<string> ExportDocumentAsync(string path, string format, Document document)
        {
            // The busy flag and text are set before the try, and the finally block clears them on
            // every exit, including the exceptions thrown below.
            _isBusy = true;
            BusyStatusText.Text = "Exporting...";
            try
            {
                // Let the busy text render before the export blocks the UI thread.
                await Dispatcher.UIThread.InvokeAsync(static () => { }, DispatcherPriority.Background);

                // The path is made absolute before extensions are adjusted, so the target check
                // and the returned message show the full path.
                string target = Path.GetFullPath(path);
                switch (format)
                {
                    case "dwg":
                    {
                        target = EnsureExtension(target, ".dwg");
                        CheckExportTarget(document, target);
                        CadFileWriter.SaveCopy(document, target, CadSaveFormat.Dwg2013);
                        // Referenced files are copied next to the target. The count is added to
                        // the message only when it is above zero.
                        int copied = DalrodorPackage.CopyReferencedFiles(document, target);
                        return $"Saved a copy to {target} ({CadSaveFormat.Dwg2013.ShortName})."
                            + (copied > 0 ? $" {copied} referenced file(s) were copied next to it." : string.Empty)
                            + " The open drawing is still "
                            + DrawingName
                            + ".";
                    }
                    case "dxf-r12":
                    {
                        target = EnsureExtension(target, ".dxf");
                        CheckExportTarget(document, target);
                        SaveReport report = CadFileWriter.SaveCopy(document, target, CadSaveFormat.DxfR12);
                        // Warnings from the DXF R12 save go to the log as one entry and are also
                        // appended to the status line, one per line.
                        if (report.Warnings.Count > 0)
                            AppLog.Info($"Export {target}, {CadSaveFormat.DxfR12.Id}:\n" + string.Join('\n', report.Warnings));
                        return $"Saved a copy to {target} ({CadSaveFormat.DxfR12.ShortName}). Older formats drop what they cannot hold; the open drawing is still {DrawingName}."
                            + string.Concat(report.Warnings.Select(static warning => "\n" + warning));
                    }
                    case "dalrodor-clean":
                    {
                        target = EnsureExtension(target, ".dalrodor");
                        CheckExportTarget(document, target);
                        // The returned count is what the message reports as personal items
                        // removed.
                        int removed = DalrodorPackage.ExportWithoutPersonalData(document, target);
                        return $"Saved a shareable copy to {target}: {removed} personal item(s) removed. "
                            + "Author names, file history and local paths are not included in the copy.";
                    }
                    case "extract":
                    {
                        // Extraction reads the project file on disk, not the open document, which
                        // is why a modified drawing gets the note that unsaved changes are left
                        // out.
                        string source = document.FilePath;
                        if (source == null || !CadSaveFormat.IsProjectPath(source))
                            throw new InvalidOperationException("Only a drawing saved as a project can be extracted.");
                        IReadOnlyList<string> files = DalrodorPackage.ExtractAll(source, target);
                        return $"{files.Count} file(s) extracted to {target} from the last saved state of the project."
                            + (document.IsModified ? " Unsaved changes are not included." : string.Empty);
                    }
                    default:
                        // This exception, like those from CheckExportTarget, is not caught here
                        // and reaches the caller after the finally block has cleared the busy
                        // state.
                        throw new InvalidOperationException("Unknown export format '" + format + "'.");
                }
            }
            finally
            {
                _isBusy = false;
                BusyStatusText.Text = string.Empty;
            }
        }

        /// <summary>Asks for a target file and key, then exports the given technicians; returns the status line to show.</summary>
        private async Task<string> ExportTechniciansAsync(Window owner, IReadOnlyList<CadTechnician> technicians)
        {
            try
            {
                string path = await PickSavePathAsync("Export technicians", owner);
                string key;
                // The key is asked for only after a path was chosen, because the ||
                // short-circuits. A null from either step returns "Cancelled.".
                if (path == null || (key = await AskCadastroPassword(owner, true)) == null)
                    return "Cancelled.";

                CadastroTechnicians.ExportFile(technicians, path, key);
                return $"{technicians.Count} technician(s) exported to {path}.";
            }
            catch (Exception ex) when (ex is CadastroException or IOException or UnauthorizedAccessException or SqliteException)
            {
                return "Export failed: " + ex.Message;
            }
        }
    }
}
