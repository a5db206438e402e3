/*
 * Covers several main-window actions. It opens the Cadastro technicians dialog, wiring its
 * callbacks back into this window. It writes the urban DWG and opens the first file produced. It
 * shows save or open pickers chosen by a kind string. It finds a card block insert from a pending
 * value, the current selection or an interactive pick, and reads a block file's attribute tags.
 * When CadastroFilePrompt or TechniciansDialog is set, it replaces the matching interactive UI.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using JalteTia.App.Commands;
using JalteTia.App.Dialogs;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Editor.Input;
using JalteTia.Geo.Cadastro;

namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost
{
    /// <summary>
    /// Opens the modal Cadastro technicians window.
    /// </summary>
    public async Task OpenCadastroTechniciansAsync(Window? owner = null)
    {
        EnsureCadastroLoaded();
        // Declared as null first so the callback lambdas can capture the variable. They run only
        // once the dialog is live, after it has been assigned.
        CadastroTechniciansWindow? window = null;
        window = new CadastroTechniciansWindow(
            new CadastroTechnicianActions
            {
                Use = _document == null ? (Func<CadTechnician, Task<string>>?)null : ApplyCadastroTechnicianAsync,
                Export = technicians => ExportCadastroTechniciansAsync(technicians, window!),
                Import = () => ImportCadastroTechniciansAsync(window!),
                Confirm = message => ConfirmCadastroAsync(window!, message),
                PickSignature = () => PickSignatureImageAsync(window!),
                CropSignature = path => CropSignatureImageAsync(window!, path),
            });
        // When set, the hook takes over display, and both ShowDialog and the focus return to GaW
        // are skipped.
        var hook = TechniciansDialog;
        if (hook != null)
        {
            await hook(window);
            return;
        }
        await window.ShowDialog(owner ?? this);
        ((InputElement)GaW).Focus();
    }

    private async Task WriteUrbanDwgAsync()
    {
        var doc = _document;
        if (doc == null) return;
        // Opens nothing if no file was written; otherwise it opens only the first entry of the
        // returned list.
        var written = UrbanDwgCommand.Write(doc, true, WriteLine);
        if (written.Count == 0) return;
        await OpenFileAsync(written[0]);
        WriteLine(cpk.iqh.cIX());
    }

    private async Task<string?> PickCadastroFileAsync(string kind, Window owner)
    {
        var prompt = CadastroFilePrompt;
        // A set prompt replaces the storage pickers, and its answer is returned as is.
        if (prompt != null) return prompt(kind);

        var storage = owner.StorageProvider;
        // Kinds with this prefix use a save picker. The suggested name joins fixed parts with the
        // current local time, formatted by the returned pattern.
        if (kind.StartsWith(cpk.iqh.axK(), StringComparison.Ordinal))
        {
            bool isAlternate = kind == cpk.iqh.cfi();
            var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = isAlternate ? cpk.iqh.cIx() : cpk.iqh.bfQ(),
                SuggestedFileName = $"{(isAlternate ? cpk.iqh.cIy() : cpk.iqh.cIY())}{cpk.iqh.cIZ()}{DateTime.Now.ToString(cpk.iqh.OS())}{cpk.iqh.cIz()}",
                DefaultExtension = cpk.iqh.cIz(),
                FileTypeChoices = [new FilePickerFileType(cpk.iqh.ciA()) { Patterns = [cpk.iqh.cia()] }],
            });
            // Null when cancelled or when the chosen file has no local path.
            return file != null ? file.TryGetLocalPath() : null;
        }

        bool isBackup = kind == cpk.iqh.CFg();
        // Starts in the backup folder only for the backup kind, and only if that folder exists;
        // otherwise no start location is given.
        IStorageFolder? start = isBackup && Directory.Exists(CadastroService.Db.BackupFolder)
            ? await storage.TryGetFolderFromPathAsync(CadastroService.Db.BackupFolder)
            : null;
        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = isBackup ? cpk.iqh.ciC() : kind == cpk.iqh.cHV() ? cpk.iqh.cib() : cpk.iqh.ciB(),
            AllowMultiple = false,
            SuggestedStartLocation = start,
            FileTypeFilter = !isBackup
                ? [new FilePickerFileType(cpk.iqh.ciA()) { Patterns = [cpk.iqh.cia()] }]
                : [new FilePickerFileType(cpk.iqh.cic()) { Patterns = [cpk.iqh.ciD()] }],
        });
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    private async Task<Insert?> PickCardBlockAsync(Document doc, EditorSession session)
    {
        // The pending insert is used once: it is cleared before checking, and returned only if it
        // is still a card block present in model space.
        var pending = _pendingCardInsert;
        _pendingCardInsert = null;
        if (pending != null && IsCardBlockEntity(pending) && doc.ModelSpace.Entities.Contains(pending))
            return pending;

        // Used only when exactly one card-block entity is selected; zero or several fall through
        // to the interactive pick.
        var selected = GaW.Selection.Where(IsCardBlockEntity).ToList();
        if (selected != null && selected.Count == 1 && selected[0] is Insert selectedInsert)
            return selectedInsert;

        // Repeats until a card block insert is picked; a cancelled pick returns null, and any
        // other pick prints a message and asks again.
        while (true)
        {
            var pick = await ObjectSelector.PickOneAsync(session,
                PickFilters.Of<Insert>(cpk.iqh.cid(), IsCardBlockInsert, DescribeTable, cpk.iqh.ciE()),
                cpk.iqh.cie(), false);
            if (!pick.HasValue) return null;
            if (pick.Value.Item1 is Insert picked && IsCardBlockEntity(picked))
                return picked;
            WriteLine(cpk.iqh.ciE());
        }
    }

    private async Task<CardStyleWindow.BlockChoice?> PickCardBlockFileAsync()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = cpk.iqh.ciF(),
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType(cpk.iqh.cDW()) { Patterns = [cpk.iqh.cDw(), cpk.iqh.cDX()] }],
        });
        // Null on cancel, when there is no local path, or when the document fails to load.
        var path = files.FirstOrDefault()?.TryGetLocalPath();
        if (path == null) return null;
        var doc = LoadBlockDocument(path);
        if (doc == null) return null;
        // Tags are deduplicated without regard to case, keeping the first spelling seen: "LOT"
        // then "lot" yields just "LOT".
        var tags = doc.ModelSpace.Entities.OfType<AttributeDefinition>()
            .Select(d => d.Tag)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        return new CardStyleWindow.BlockChoice(BlockNameFromPath(path), tags, path);
    }
}
