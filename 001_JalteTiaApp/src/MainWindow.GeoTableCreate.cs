/*
 * Adds two commands to the main window: one places analytic tables for gleba boundary polylines,
 * the other loads a publish list picked from disk. Table creation runs in a fixed order. It
 * collects the glebas, shows the model dialog, saves any edited models, asks for an insertion
 * point with a live stamp preview, then inserts the tables and reports the result. Each cancelled
 * or failed step ends the command, writing at most one message. The import returns null when no
 * local file is picked or the file fails to load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using JalteTia.App.Commands;
using JalteTia.App.Dialogs;
using JalteTia.App.Services;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Rendering;

namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost
{
    public async Task RunGeoTableCreateAsync(Document doc, EditorSession editor)
    {
        var glebas = GeoGlebas.All(doc);
        if (glebas.Count == 0)
        {
            WriteLine("Create Table: no gleba boundary closed polylines found in the drawing.");
            return;
        }

        var standard = GeoPerimeter.Read(doc);
        var models = GeoTableModels.Available(standard);
        var defaultModelId = GeoTableModels.Resolve(standard).Id;
        // The dialog's model preview is drawn from the first gleba only, whichever gleba is later
        // chosen.
        Func<GeoTableModel, Avalonia.Media.Imaging.Bitmap?> preview = ModelPreview(glebas[0]);

        // Handles are passed in the same order as glebas, so the index the dialog returns maps
        // straight back into that list.
        var setbackGlebas = glebas.ConvertAll(g => g.Polyline.Handle.ToString());
        var dialog = new AnalyticTableWindow(models, defaultModelId, preview,
            AnalyticTableWindow.Purpose.Insert,
            glebas: new System.Collections.ObjectModel.ReadOnlyCollection<string>(setbackGlebas));
        PrepareDialog(dialog);
        // When the AnalyticTableDialog delegate is set, it shows the dialog in place of the
        // window's own modal ShowDialog call.
        var accepted = AnalyticTableDialog is not null
            ? await AnalyticTableDialog(dialog)
            : await dialog.ShowDialog<bool>(this);
        GaW.Focus();
        if (!accepted)
        {
            return;
        }

        SaveEditedModels(dialog);
        var selected = dialog.Selected;
        // A dialog index narrows the run to one gleba only when in range. With 3 glebas, index 1
        // picks the second, while index 5 or no index keeps all three.
        IReadOnlyList<GeoGleba> chosen = dialog.Gleba is int index && index < glebas.Count
            ? new List<GeoGleba> { glebas[index] }
            : glebas;
        var space = doc.CurrentSpace;

        var handleScale = GeoAnalyticTable.ScaleFor(doc, space);
        var stampPreview = StackSamples(chosen, selected!);
        var handleSize = new Vector3d(handleScale, handleScale, handleScale);
        var point = await editor.GetPointAsync(new PointPrompt
        {
            Message = "Table insertion point (click to place)",
            Preview = cursor => InsertPreviewAt(cursor, stampPreview, handleScale, handleSize)
        });
        if (!point.IsOk)
        {
            return;
        }

        // The reactor is set up only after a point is confirmed, so cancelled runs never reach it.
        GeoPerimeter.EnsureReactor();
        var (created, error) = GeoAnalyticTable.InsertTables(editor, chosen, selected!,
            space, point.Point, drawingDefault: dialog.DrawingDefault);

        if (error is not null)
        {
            WriteLine(error);
            return;
        }

        // The note appears only when more items were created than glebas chosen, and it prints the
        // full created count.
        WriteLine($"{chosen.Count} tables ({selected!.Name}) in layout {doc.ActiveLayout?.Name ?? "<none>"}" +
            (created.Count > chosen.Count ? $" ({created.Count} additional stamp-only parcels.)" : string.Empty) +
            (dialog.DrawingDefault ? ", registered default" : string.Empty));
    }

    public async Task<PublishList?> ImportPublishListAsync()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = "Import publish list",
            AllowMultiple = false,
            FileTypeFilter = [new Avalonia.Platform.Storage.FilePickerFileType("JSON publish list") { Patterns = ["*.json"] }]
        });
        // Only the first file is used, and a file without a local path is handled like a cancelled
        // picker.
        var path = files.FirstOrDefault()?.TryGetLocalPath();
        if (path is null)
        {
            return null;
        }

        var list = JalteTia.App.Services.PublishList.Load(path);
        // A load failure is reported here, and the null list is still returned to the caller.
        if (list is null)
        {
            var fileName = System.IO.Path.GetFileName(path);
            WriteLine($"Error: {fileName} invalid & not published files list.");
        }

        return list;
    }
}
