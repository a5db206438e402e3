/*
 * Collects user picks for the main window: a door side for the active division session, a document
 * image, and file or folder paths through Avalonia's storage provider. The door handler awaits an
 * entity pick, writes the chosen side's endpoints into the session's JSON parameters, then
 * refreshes and marks geometry dirty. The image picker shows a dialog and passes rooted
 * certificate picks to the project stamp. The path pickers return a local path, or null on cancel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using JalteTia.Assistant.Engineering;
using JalteTia.App.Commands;
using JalteTia.App.Dialogs;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Editor.Input;
using JalteTia.Editor.Sheets;
using JalteTia.IO;

namespace JalteTia.App;

public partial class MainWindow : Window, Commands.ICadHost
{
    private async Task DivisionMoveDoorAsync()
    {
        // The handle is captured before the await so the ReferenceEquals check afterwards can drop
        // a pick whose session was closed or replaced meanwhile.
        var handle = _divisionSession;
        if (handle is null || GaW is null) return;
        var state = handle.Matrix.State;
        var clicked = await PickAnEntityAsync("PROMPT_SELECT_DIV_OPENING",
            JalteTia.Assistant.Engineering.GeoPickFilters.Sides(state), false);
        if (clicked is not { } click || !ReferenceEquals(_divisionSession, handle)) return;
        // A hit with a non-negative index names the side directly; otherwise the side nearest the
        // clicked point is used.
        int idx = click.Hit is { Index: >= 0 } h ? h.Index
            : DivisionPanel.NearestSide(state, click.Point);
        Vector3d v0 = state.Vertices[idx].Position;
        // The modulo closes the loop: with 4 vertices and idx 3, v1 is vertex 0.
        Vector3d v1 = state.Vertices[(idx + 1) % state.Vertices.Count].Position;
        // If "division" is missing or not an object, a new one with an empty doors array is
        // stored; the assignment expression yields that node, which the cast turns back into a
        // JsonObject.
        JsonObject divObj = handle.Params["division"] as JsonObject
                            ?? (JsonObject)(handle.Params["division"] =
                                new JsonObject { ["doors"] = new JsonArray() });
        // Stored as two [x, y] pairs; Z is dropped.
        divObj["doorsPos"] = new JsonArray(new JsonArray(v0.X, v0.Y), new JsonArray(v1.X, v1.Y));
        // The explicit position replaces any earlier doorsInside setting.
        divObj.Remove("doorsInside");
        GaW.Refresh();
        await MarkGeometryDirtyAsync();
    }

    private async Task<JalteTia.Assistant.Engineering.DocInsert?> PickDocImageAsync(
            JalteTia.Assistant.Engineering.DocInsert d)
    {
        var doc = _document;
        if (doc is null) return null;
        // Does this doc already own a certificate image?
        var dlg = new JalteTia.App.Dialogs.DocImageWindow(d,
            ProjectStamp.ImagePath(doc, "STAMP_FILE_IMAGE_CERT") is not null);
        // When the DocImageDialog delegate is set, it runs the dialog instead of showing it
        // modally over this window.
        var r = DocImageDialog is { } f ? await f(dlg) : await dlg.ShowDialog<JalteTia.Assistant.Engineering.DocInsert?>(this);
        // The certificate is project-owned: a picked hand-off adopts into the folder.
        if (r is not null && r.Path != "STAMP_PATH_CERT"
            && Path.IsPathRooted(r.Path))
        {
            // Only rooted paths other than the STAMP_PATH_CERT marker are adopted; anything else
            // is returned unchanged.
            try
            {
                return r with { Path = ProjectStamp.AdoptCertificate(
                    r.Path, doc.FilePath, copy: true) };
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
            {
                // The message is written out and null is returned, the same result as a cancelled
                // dialog.
                WriteLine(ex.Message);
                return null;
            }
        }
        return r;
    }

    private async Task<string?> PickNamedFileAsync(bool save, string name)
    {
        var type = new FilePickerFileType("Files")
        {
            Patterns = new[] { "*.dat" },
        };
        if (save)
        {
            var sp = StorageProvider;
            var opts = new FilePickerSaveOptions
            {
                Title = "Save " + name + "...",
                SuggestedFileName = name + ".dat",
                DefaultExtension = ".dat",
                FileTypeChoices = new[] { type },
            };
            var pick = await sp.SaveFilePickerAsync(opts);
            // TryGetLocalPath yields null for items without a local file path.
            return pick?.TryGetLocalPath();
        }
        var openSp = StorageProvider;
        var openOpts = new FilePickerOpenOptions
        {
            Title = "Open " + name + "...",
            AllowMultiple = false,
            FileTypeFilter = new[] { type },
        };
        var files = await openSp.OpenFilePickerAsync(openOpts);
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    private async Task<string?> PickSaveFileAsync(string title, string? guessPath = null,
            string? extension = null)
    {
        // A null guessPath gives a null directory, so no start location is suggested.
        var dir = Path.GetDirectoryName(guessPath);
        // The ".dalrodor" extension gets its own description; every other extension, null
        // included, gets the DWG 2013 one, and a null extension makes the pattern just "*".
        var type = new FilePickerFileType(extension == ".dalrodor" ? CadSaveFormat.Dalrodor.Description
                                                              : CadSaveFormat.Dwg2013.Description)
        {
            Patterns = new[] { "*" + extension },
        };
        var sp = StorageProvider;
        var opts = new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = Path.GetFileNameWithoutExtension(guessPath),
            SuggestedStartLocation = dir is not null && Directory.Exists(dir)
                ? await StorageProvider.TryGetFolderFromPathAsync(dir)
                : null,
            DefaultExtension = extension,
            FileTypeChoices = new[] { type },
            ShowOverwritePrompt = true,
        };
        var pick = await sp.SaveFilePickerAsync(opts);
        return pick?.TryGetLocalPath();
    }

    private async Task<string?> PickFolderAsync(string title)
    {
        var sp = StorageProvider;
        var opts = new FolderPickerOpenOptions { Title = title, AllowMultiple = false };
        var folders = await sp.OpenFolderPickerAsync(opts);
        // An empty result or a non-local folder yields null.
        return folders.FirstOrDefault()?.TryGetLocalPath();
    }
}
