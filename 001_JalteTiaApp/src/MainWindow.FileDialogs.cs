/*
 * Wraps the window's Avalonia storage provider in dialog helpers that return a local path, or null
 * when the picker is cancelled or the chosen item has no local path. The save-as helper builds one
 * file type per project save format and maps both the picked type and the typed extension back to
 * a format. The open, export and recovery-save helpers take titles, filters and suggested names
 * from resource strings. Picking an insert loops the editor's object-picking mode until an insert
 * is clicked or picking is cancelled.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using JalteTia.Core.Model;
using JalteTia;
using JalteTia.Editor;
using JalteTia.Geo;
using JalteTia.IO;
using JalteTia.Core.Commands;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System.IO;
using JalteTia.App.Commands;
using JalteTia.Fonts;
using JalteTia.App.Dialogs;
using JalteTia.Licensing;
using JalteTia.Core.Diagnostics;
namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost
{
    /// <summary>
    /// Suggests the recovered drawing's base name plus a resource suffix, using the extension of
    /// the recovery item's path, and offers that one extension as the only file type.
    /// </summary>
    private async Task<string?> SaveFileLocLogAssist(RecoveryItem recoveryItem)
    {
        var ext = GetCadExtension(recoveryItem.Path);
        var sp = StorageProvider;
        var result = await sp.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = FCL.MainWindow_Text_Save_file_title,
            SuggestedFileName = Path.GetFileNameWithoutExtension(recoveryItem.Drawing) + FCL.MainWindow_Text_Save_file_suffix + ext,
            DefaultExtension = ext.TrimStart('.'),
            FileTypeChoices = [
                new FilePickerFileType(ext == FCL.MainWindow_Text_DWG_file ? FCL.MainWindow_Text_DWG_picker : FCL.MainWindow_Text_DXF_picker)
                { Patterns = [ FCL.MainWindow_Text_Save_file_pattern + ext] }
            ]
        });

        return result?.TryGetLocalPath();
    }
    private async Task<(string Path, CadSaveFormat? SelectedFormat)?> SaveFileAs(CadSaveFormat currentSaveFormat, string defaultPath)
    {
        var saveFormats = CadSaveFormat.WithProject;
        // The types carry descriptions only, and their order matches saveFormats, so a type's
        // position in this list is also the position of its format.
        var fileTypes = saveFormats.Select(f => new FilePickerFileType(f.Description)).ToList();
        // IndexOf yields -1 when the current format is not in the project list.
        var currentIndex = CadSaveFormat.WithProject.ToList().IndexOf(currentSaveFormat);

        var sp = StorageProvider;
        var saveOptions = new FilePickerSaveOptions
        {
            Title = FCL.MainWindow_Text_Save_as,
            SuggestedFileName = Path.GetFileNameWithoutExtension(defaultPath),
        };
        var defDir = Path.GetDirectoryName(defaultPath);
        // A suggested start folder is set only when the default path's directory still exists on
        // disk.
        if (defDir is not null && Directory.Exists(defDir))
        {
            var suggestedFolder = await sp.TryGetFolderFromPathAsync(defDir);
            saveOptions.SuggestedStartLocation = suggestedFolder;
        }
        saveOptions.DefaultExtension = currentSaveFormat.Extension;
        saveOptions.FileTypeChoices = fileTypes;
        // Clamping maps -1 to 0, so an unlisted current format suggests the first type instead of
        // throwing on a negative index.
        saveOptions.SuggestedFileType = fileTypes[Math.Max(currentIndex, 0)];
        saveOptions.ShowOverwritePrompt = true;

        var storageResult = await sp.SaveFilePickerWithResultAsync(saveOptions);
        var result = storageResult;

        var path = result.File?.TryGetLocalPath();
        // A cancelled picker, or a file without a local path, returns null and no format.
        if (path is null)
            return null;

        CadSaveFormat? selectedSaveFormat = null;
        var selectedType = result.SelectedFileType;
        if (selectedType is not null)
        {
            var typeIndex = fileTypes.IndexOf(selectedType);
            if (typeIndex >= 0)
                selectedSaveFormat = saveFormats[typeIndex];
        }
        // When the picker reports no type, or one not in the list, the caller's current format is
        // kept.
        selectedSaveFormat ??= currentSaveFormat;

        var fileExtension = Path.GetExtension(path);
        // The typed extension wins over the picker's type choice: a known extension (.dxf, .dwg,
        // .dalrodor by the resource strings) switches the format to match it, so a path like
        // "plan.dwg" saved with the DXF type selected is written as DWG.
        if (!string.Equals(fileExtension, selectedSaveFormat.Extension, StringComparison.OrdinalIgnoreCase))
        {
            selectedSaveFormat =
                string.Equals(fileExtension, FCL.MainWindow_Text_ext_dxf, StringComparison.OrdinalIgnoreCase) ? CadSaveFormat.Dxf2013
                : string.Equals(fileExtension, FCL.MainWindow_Text_ext_dwg, StringComparison.OrdinalIgnoreCase) ? CadSaveFormat.Dwg2013
                : string.Equals(fileExtension, FCL.MainWindow_Text_ext_dalrodor, StringComparison.OrdinalIgnoreCase) ? CadSaveFormat.Dalrodor
                : selectedSaveFormat;
            // An unrecognized typed extension keeps the chosen format and appends its extension,
            // so "plan.txt" becomes "plan.txt" followed by the format's extension; a name without
            // an extension gains one the same way.
            if (!string.Equals(fileExtension, selectedSaveFormat.Extension, StringComparison.OrdinalIgnoreCase))
                path += selectedSaveFormat.Extension;
        }
        return new(path, selectedSaveFormat);
    }


    private async Task<string?> OpenFileDialog()
    {
        var sp = StorageProvider;
        var files = await sp.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = FCL.MainWindow_OpenFileDialog_Title,
            FileTypeFilter = [TextFilter3]
        });

        // Only the first selected file is used.
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    private async Task<string?> SaveExportFileDialog(string suggestedFileName)
    {
        var sp = StorageProvider;
        var saveOptions = new FilePickerSaveOptions
        {
            Title = FCL.MainWindow_Text_Save_export_title,
            SuggestedFileName = suggestedFileName,
            DefaultExtension = FCL.MainWindow_Text_Export_default_extension,
            FileTypeChoices = [ExportFileFilter]
        };
        // The export dialog starts in the open document's folder; with no document or no saved
        // path, no start location is suggested.
        var currentPath = _document?.FilePath;
        var currentDir = currentPath is null ? null : Path.GetDirectoryName(currentPath);
        saveOptions.SuggestedStartLocation = currentDir is null ? null : await sp.TryGetFolderFromPathAsync(currentDir);

        var file = await sp.SaveFilePickerAsync(saveOptions);
        return file?.TryGetLocalPath();
    }

    private async Task<string?> OpenVizContrBinDialog()
    {
        var sp = StorageProvider;
        var files = await sp.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = FCL.MainWindow_Text_Open_Bin,
            FileTypeFilter =
            [
                BinFileFilter
            ]
            });
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    private async Task<string?> OpenAssistLogDialog(Window owner)
    {
        // When SignaturePrompt is set, its result replaces the picker entirely.
        if (SignaturePrompt is { } provider)
            return provider();

        // The owner window's storage provider is used, so the picker belongs to that window rather
        // than to the main one.
        var sp = owner.StorageProvider;
        var assistLogFilter = new FilePickerFileType(FCL.MainWindow_Text_Assist_Log_Files)
        {
            Patterns = [ AssistLogPath.FilePickerExtension, ".json", ".txt" ]
        };
        var files = await sp.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = FCL.MainWindow_Text_Open_Assist_Log,
            AllowMultiple = false,
            FileTypeFilter = [assistLogFilter]
        });

        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }
    internal async Task<Core.Entities.Insert?> PickInsertAsync(Document document, EditorSession editor)
    {
        // Each retry sets the picking mode and status prompt again, and the loop only ends on an
        // insert hit or a cancelled pick.
        while (true)
        {
            editor.SetMode(EditorMode.PickingObject);
            UpdateStatus(FCL.MainWindow_Text_Click_insert);
            if (await PickPointAsync() is not { } hit)
            {
                WriteLine(FCL.MainWindow_Text_No_insert);
                return null;
            }
            if (hit.PickedEntity is Core.Entities.Insert insert)
                return insert;
            // A hit on any other entity, or on empty space, reports the mismatch and asks again.
            WriteLine(FCL.MainWindow_Text_That_object_is_not_an_insert);
        }
    }
}
