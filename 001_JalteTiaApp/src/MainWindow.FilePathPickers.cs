/*
 * Shows the platform's file dialogs for opening or saving a drawing and turns the user's choice
 * into a local file path. Both methods return null when the dialog is cancelled or the chosen item
 * has no local path, so callers must handle null.
 */
using System.Linq;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using JalteTia.Core;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.App.Commands;
using JalteTia.Core.Entities;
using JalteTia.Editor.Input;
using System.Threading.Tasks;
using JalteTia.IO.Pdf;
using JalteTia.Assistant.Engineering;
using JalteTia.App.Dialogs;
using JalteTia.Geo;
using JalteTia.Licensing;

namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost
{
    private async Task<string?> PickOpenFilePathAsync()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = LocalizedStrings.Dialog_DialogOpenDrawingTitle,
            AllowMultiple = false,
            FileTypeFilter = new[] { OpenDrawingsFilter }
        });
        // The picker returns an empty list on cancel, so FirstOrDefault yields null;
        // TryGetLocalPath also gives null for storage items without a file system path.
        return files.FirstOrDefault()?.TryGetLocalPath();
    }

    private async Task<string?> PickSaveFilePathAsync(string title)
    {
        var file = await StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
        {
            Title = title,
            FileTypeChoices = new[]
            {
                new Avalonia.Platform.Storage.FilePickerFileType(LocalizedStrings.Dialog_DialogFilterDrawing)
                { Patterns = new[] { "*.umbrella", "*.dxf", "*.dwg" } }
            }
        });
        // The save picker returns null when cancelled, which the null-conditional passes on as a
        // null path.
        return file?.TryGetLocalPath();
    }
}
