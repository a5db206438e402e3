/*
 * Runs several async operations of the main window. The cadastral one matches the active drawing's
 * perimeter against a cadastral database and, once a dialog confirms, applies the accepted matches
 * in one transaction. Others write an auto-save copy, let the user pick a spelling dictionary or
 * export target, relink an external image reference, and run work behind a busy window. Auto-save
 * shares state across calls: _autoSaving blocks overlapping saves, and _nextAutoSaveUtc,
 * LastAutoSavePath and the tab's AutoSaveFile record the outcome. Results and failures are
 * reported to the command line through WriteLine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using JalteTia.App.Commands;
using JalteTia.App.Controls;
using JalteTia.App.Dialogs;
using JalteTia.App.Services;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Spelling;
using JalteTia.Geo.Cadastro;
using JalteTia.IO;

namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost
{
    private async Task CadastroBoundaryAsync(long? referenceId)
    {
        // Without an active document and session nothing is looked up or changed.
        if (!TryGetActiveSession(out var doc, out var session, true))
        {
            return;
        }

        var perimeter = GeoPerimeter.Read(doc!, (JalteTia.Core.Entities.Polyline?)null);
        // A drawing with no readable perimeter ends the command silently.
        if (perimeter is null) return;

        var tolerance = CadastroService.Tolerance;
        List<BoundaryMatch> found;
        try
        {
            // Only the listed exception types are caught here; any other error from the lookup
            // propagates to the caller.
            found = CadastroBoundary.Find(doc!, perimeter, CadastroService.Db, tolerance, referenceId);
        }
        catch (Exception exception) when (exception is CadastroException or IOException or UnauthorizedAccessException
            or Microsoft.Data.Sqlite.SqliteException)
        {
            WriteLine($"Cadastro: {exception.Message}");
            return; // off-line sem base local: falha clara, sem tocar o desenho
        }

        // Only unambiguous matches reach the dialog. For example, three matches with none
        // unambiguous print "3 correspondência(s)…" and change nothing.
        var matches = found.Where(match => match.Unambiguous).ToList();
        if (matches.Count == 0)
        {
            WriteLine(found.Count > 0
                ? $"{found.Count} correspondência(s), mas nenhuma inequívoca; nada definido no desenho."
                : $"Cadastro: nenhuma correspondência a {CadastroBoundary.Meters(tolerance)} m.");
            return;
        }

        var dialog = new CadastroBoundaryWindow(matches, CadastroService.ToleranceWarning(tolerance));
        // When the CadastroBoundaryDialog delegate is set, it decides the answer instead of
        // showing the modal window.
        var confirmed = CadastroBoundaryDialog is { } ask
            ? await ask(dialog)
            : await dialog.ShowDialog<bool>(this);
        // Focus goes back to the command line whether or not the user confirmed.
        CommandLine.Focus();
        // A cancel, or a confirm with no accepted rows, leaves both the drawing and the cadastral
        // data untouched.
        if (!confirmed || dialog.Accepted.Count == 0)
        {
            WriteLine("A base cadastral não foi alterada.");
            return;
        }

        int created;
        List<string> fields;
        using (var transaction = doc!.StartTransaction("Limite cadastral"))
        {
            (created, fields) = CadastroBoundary.Apply(session!, transaction, perimeter, dialog.Accepted);
            // Commit is reached only when Apply returns normally.
            transaction.Commit();
        }

        // Each returned field is printed on its own indented line after the count of added points.
        WriteLine($"{created} ponto(s) acrescentados ao limite cadastral fechado.{(fields.Count > 0 ? Environment.NewLine + "  " + string.Join(Environment.NewLine + "  ", fields) : string.Empty)}");
        // The points panel is optional and is reloaded only when it exists.
        _pointsPanel?.Reload();
    }

    private async Task<string?> AutoSaveAsync()
    {
        var document = _document;
        // The flag is set before the first await, so a second call arriving during the save
        // returns null instead of writing the same file twice.
        if (document == null || _autoSaving)
        {
            return null;
        }

        var path = AutoSavePath(document);
        _autoSaving = true;
        StatusText.Text = Strings.SavingChanges;
        try
        {
            // The snapshot is consolidated on the UI thread at background priority before the file
            // is written. The lambda reads the local captured above, so the document saved is the
            // one consolidated even when another is switched in while this awaits.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(
                () => document.IntegrityGuardian.ConsolidateForSnapshot(),
                Avalonia.Threading.DispatcherPriority.Background);
            // The auto-save folder is created on demand, so the first save also works when it does
            // not exist yet.
            Directory.CreateDirectory(AutoSaveFolder);
            var format = CadFileWriter.DefaultFormat(document);
            var report = CadFileWriter.SaveCopy(document, path, format);
            LastAutoSavePath = path;
            // The tab is found by reference identity, because _document may already point to
            // another drawing by now.
            var tab = _drawings.FirstOrDefault(candidate => ReferenceEquals(candidate.Document, document));
            if (tab is not null)
            {
                tab.AutoSaveFile = path;
            }
            // A successful save clears any retry time set by an earlier failure.
            _nextAutoSaveUtc = null;
            AppLog.Info($"auto-save of {path} ({format.Id}) in {report.Elapsed.TotalSeconds:F2}s");
            WriteLine($"  Saved to {path}.");
            return path;
        }
        catch (Exception exception) when (exception is CadSaveException
            or IOException or UnauthorizedAccessException)
        {
            AppLog.Error($"automatic save failed: {path}", exception);
            WriteLine($"  {exception.Message}");
            // Sem base onde gravar: o documento segue inteiro em memória; a próxima tentativa espera o período devido.
            _nextAutoSaveUtc = _autoSaveMinutes <= 0 ? null : DateTime.UtcNow.AddMinutes(_autoSaveMinutes);
            return null;
        }
        finally
        {
            // The flag and status text are reset on success, on a handled failure, and on an error
            // that propagates.
            _autoSaving = false;
            StatusText.Text = string.Empty;
        }
    }

    private async Task<SpellChecker?> ChooseSpellingDictionaryAsync()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Strings.SpellingDictionaryTitle,
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType(Strings.SpellingDictionaryFileType) { Patterns = [Strings.SpellingDictionaryPattern] }]
        });
        // A cancelled picker or any count other than one gives null.
        if (files is not { Count: 1 })
        {
            return null;
        }

        var path = files[0].TryGetLocalPath();
        // Items that have no local file path, such as non-local storage, also give null.
        if (path is null)
        {
            return null;
        }

        return await SetSpellDictionaryAsync(path);
    }

    private async Task RelinkExternalReferenceAsync(ExternalReference reference)
    {
        var document = _document;
        if (document is null)
        {
            return;
        }

        var chosen = await PickFileAsync(string.Concat(Strings.RelinkReferenceTitle, reference.Name), Strings.ImageFileType,
            ImageAttachCommand.Patterns);
        if (chosen is null)
        {
            return;
        }

        // The new path keeps the style of the stored one. A fully qualified SavedPath gets an
        // absolute path; otherwise the path is made relative to the document.
        var path = Path.IsPathFullyQualified(reference.SavedPath)
            ? Path.GetFullPath(chosen)
            : ExternalReferences.Relative(document, chosen);
        RewriteImagePaths(document, reference, path);
        WriteLine($"{Strings.ReferenceRelinked}{reference.Name}{Strings.ReferenceRelinkedTo}{path}{Strings.SentenceEnd}");
        _reportPanel?.Refresh();
    }

    private async Task<string?> ChooseExportTargetAsync(bool singleFile, string suggestedPath)
    {
        // A single file is chosen with a save picker; several files go to a folder picked by the
        // user.
        if (singleFile)
        {
            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = Strings.ExportFileTitle,
                SuggestedFileName = Path.GetFileName(suggestedPath),
                DefaultExtension = Strings.ExportFileExtension,
                FileTypeChoices = [new FilePickerFileType(Strings.ExportFileType) { Patterns = [Strings.ExportFilePattern] }]
            });
            return file?.TryGetLocalPath();
        }

        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Strings.ExportFolderTitle,
            AllowMultiple = false
        });
        // Both branches give null on cancel or when the choice has no local path.
        return folders.FirstOrDefault()?.TryGetLocalPath();
    }

    private async Task<T?> RunWithProgressAsync<T>(string status, Func<IProgress<WorkProgress>, CancellationToken, T> action)
        where T : class
    {
        var busy = OpenBusyWindow(status, true);
        try
        {
            // Resuming on the UI thread keeps WriteLine and CloseBusyWindow on the thread that
            // owns the controls.
            return await RunBusyAsync(busy, action).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Trailing dots and ellipses are trimmed, so "Exporting…" becomes "Exporting" followed
            // by the cancel text. The null result tells the caller the work was cancelled.
            WriteLine(string.Concat(status.TrimEnd('.', '…'), Strings.Canceled));
            return null;
        }
        finally
        {
            // The busy window is closed on success, on cancel, and on any other exception.
            CloseBusyWindow(busy);
        }
    }
}
