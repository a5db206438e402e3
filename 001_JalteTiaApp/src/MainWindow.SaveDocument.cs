/*
 * Applies a Cadastro technician to the open drawing in one editor transaction, asking first when
 * vertex renames would result, and reports the outcome to the output, status bar and geo panel. It
 * also offers a busy-flag wait, a confirmed wipe of the Cadastro database, and saving a document
 * in a chosen format. Saving sets `_saveInProgress` and the status text while it runs, then
 * updates recent files, the project lock, the title, the not-preserved badge and the thumbnail. It
 * returns null on success or the error message on a `CadSaveException`.
 */
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using JalteTia.App.Commands;
using JalteTia.App.Dialogs;
using JalteTia.App.Services;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Model;
using JalteTia.Geo.Cadastro;
using JalteTia.IO;
using JalteTia.Rendering;

namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost
{
    /// <summary>Applies one Cadastro technician to the open drawing.</summary>
    private async Task<string> ApplyCadastroTechnicianAsync(CadTechnician technician)
    {
        // Without both an open document and an editor, a fixed message is returned and nothing is
        // changed.
        if (_document is not { } d || _editor is not { } p) return cpk.iqh.cKp();

        var names = CadastroTechnicians.CredentialRenames(d, technician.Credential, null);
        // The dialog appears only when renames exist, so `proceed` is false both when there are
        // none and when the user declines.
        bool proceed = names.Count > 0 && await ConfirmVertexRenameAsync(names, technician.Credential);

        GeoPerimeter.EnsureReactor();
        string text;
        using (var tx = p.StartTransaction(cpk.iqh.Jp()))
        {
            // Every change `Apply` makes goes through this one transaction and is committed
            // together.
            var result = CadastroTechnicians.Apply(p, tx, technician, proceed);
            tx.Commit();
            text = $"{technician.Name}{cpk.iqh.cKQ()}{result.Changed}{cpk.iqh.cKq()}";
            if (result.Renames.Count > 0) text += $"{cpk.iqh.BM()}{result.Renames.Count}{cpk.iqh.chr()}{technician.Credential}{cpk.iqh.BBR()}";
            else if (names.Count > 0) text += cpk.iqh.cKR();
            if (result.Errors.Count + result.Notes.Count > 0) text += cpk.iqh.BM() + string.Join(cpk.iqh.BM(), result.Errors.Concat(result.Notes));
        }
        // The profile is recorded after the transaction has closed, from the updated document.
        RememberProfile(GeoPropertyData.ProfileOf(d));

        WriteLine(text);
        RefreshStatusBarToggles();
        _geoPanel?.Reload();
        return text;
    }

    private async Task WaitWhileBusyAsync()
    {
        // Polls every 15 ms with no timeout, so it waits for as long as `fileCommandBusy` stays
        // set.
        while (fileCommandBusy)
            await Task.Delay(15);
    }

    private async Task<string> WipeCadastroDatabaseAsync(Window owner)
    {
        var choice = await ShowMessageAsync(owner, new MessageRequest
        {
            Title = cpk.iqh.cKr(), Heading = cpk.iqh.cKS(), Text = cpk.iqh.cKs(),
            Icon = MessageIcon.Warning,
            Choices = [new MessageChoice(cpk.iqh.CFk(), cpk.iqh.cKT(), false, false), new MessageChoice(cpk.iqh.aaG(), cpk.iqh.qM(), true, true)],
        });
        // Any answer other than the first choice leaves the database untouched and only returns
        // its description.
        if (choice != cpk.iqh.CFk()) return CadastroService.Describe();

        CadastroService.Db.WipeAll();
        return cpk.iqh.cKt() + CadastroService.Describe();
    }

    // ---- file open / save / save as -------------------------------------------------------

    private async Task<string?> SaveDocumentAsync(Document document, string filePath, CadSaveFormat format)
    {
        string? originalPath = document.FilePath;
        // Lost items are counted only when saving to a path other than the document's current one.
        // For example, saving elsewhere in a format that drops 3 items gives 3, which is reported
        // further down.
        int notPreserved = originalPath is not null && !SamePath(filePath, originalPath)
            ? CadFileWriter.NotPreserved(document).CountLostIn(format) : 0;
        _saveInProgress = true;
        GaI.Text = cpk.iqh.cKU() + Path.GetFileName(filePath) + cpk.iqh.anc();
        try
        {
            // Project formats keep the document's existing path. Other formats adopt the target
            // path when the document has none or a different one.
            if (!format.IsProject && (originalPath is null || !SamePath(filePath, originalPath)))
                document.FilePath = filePath;

            // The option is read once into a local, so the save callback uses the value from the
            // start of the save.
            var backup = _options.CreateBackup;
            SaveReport report = await RunBusyAsync<SaveReport>(cpk.iqh.cKU() + Path.GetFileName(filePath), (_, _) => CadFileWriter.Save(document, filePath, format, backup));
            AddRecentFile(report.FilePath);
            // Moves the project lock from the original path to the path actually written.
            TransferProjectLock(originalPath, report.FilePath, format);
            string text = $"{cpk.iqh.cKu()}{report.FilePath}{cpk.iqh.fe()}{format.Id}{cpk.iqh.Py()}{report.Created}{cpk.iqh.cKV()}{report.Modified}{cpk.iqh.cKv()}{report.Erased}{cpk.iqh.cKW()}{report.Elapsed.TotalSeconds.ToString(cpk.iqh.Cga())}{cpk.iqh.cKw()}" +
                       (report.Warnings.Count > 0 ? cpk.iqh.Cg() + string.Join('\n', report.Warnings) : string.Empty);
            AppLog.Info(text);
            WriteLine(string.Create(CultureInfo.InvariantCulture, $"{cpk.iqh.cKX()}{report.FilePath}{cpk.iqh.baF()}{format.Description}{cpk.iqh.Bj()}{report.Elapsed.TotalSeconds.ToString(cpk.iqh.Cga(), CultureInfo.InvariantCulture)}{cpk.iqh.cEK()}"));
            if (format.IsLegacy)
            {
                foreach (string warning in report.Warnings) WriteLine(warning);
                if (format == CadSaveFormat.DxfR12)
                    WriteLine(cpk.iqh.cKx() + DrawingName + cpk.iqh.atY());
            }
            else if (report.Warnings.Count > 0)
            {
                WriteLine($"{report.Warnings.Count}{cpk.iqh.cKY()}");
            }
            if (notPreserved > 0)
            {
                WriteLine($"{cpk.iqh.cKy()}{notPreserved}{cpk.iqh.cKZ()}{Path.GetFileName(originalPath)}{cpk.iqh.cKz()}");
            }
            // A successful save clears the pending auto-save time.
            _nextAutoSaveUtc = null;
            UpdateTitle();

            UpdateNotPreservedBadge();
            // Report fresh extents only when the saved document's model space is the one on display.
            DisplayList? dy = GaW.DisplayList;
            if (dy is not null && ReferenceEquals(dy.Space, document.ModelSpace))
                CacheThumbnail(dy, report.FilePath);
            return null;
        }
        catch (CadSaveException cadSaveException)
        {
            // Only `CadSaveException` is handled here; other exceptions propagate after the
            // `finally` block runs.
            AppLog.Error(cpk.iqh.cKd() + filePath, cadSaveException);
            WriteLine(cadSaveException.Message);
            return cadSaveException.Message;
        }
        finally
        {
            // Runs on success and failure alike, so the in-progress flag and status text are
            // always reset.
            _saveInProgress = false;
            GaI.Text = string.Empty;
        }
    }
}
