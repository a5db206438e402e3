using JalteTia.Editor;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Threading;
using JalteTia.App.Commands;
using JalteTia.App.Dialogs;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Colors;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Rendering;
using JalteTia.Rendering.Settings;

namespace JalteTia.App;

public partial class MainWindow : Window, ICadHost
{
    // GEOGEOREFIMAGE's per-reference dialog.
    public Func<GeoImageGeorefWindow, System.Threading.Tasks.Task<bool>> GeoImageGeorefDialog
    {
        get => _geoImageGeorefDialog;
        set => _geoImageGeorefDialog = value;
    }

    // The property Data window's dialog.
    public Func<GeoPropertyDataWindow, System.Threading.Tasks.Task<bool>> GeoPropertyDataDialog
    {
        get => _geoPropertyDataDialog;
        set => _geoPropertyDataDialog = value;
    }

    // The GEO settings profile held in the options, as a copy; null when there is none.
    // Setting it stores a copy and saves, unless nothing changed.
    internal System.Collections.Generic.Dictionary<string, string> GeoProfileSnapshot
    {
        // Each read hands out a fresh copy with ordinal keys, so callers can't change the stored
        // profile in place.
        get => _options.GeoProfile is null
            ? null
            : new System.Collections.Generic.Dictionary<string, string>(_options.GeoProfile, System.StringComparer.Ordinal);
        set
        {
            System.Collections.Generic.Dictionary<string, string> profile = _options.GeoProfile;
            // Unchanged means the same key count and every stored pair found in the new value;
            // with equal counts that covers every key, so no save happens when nothing differs.
            bool unchanged = profile is null
                ? value is null
                : value is not null && profile.Count == value.Count &&
                  !profile.Except(value).Any();
            if (unchanged)
            {
                return;
            }
            // A copy is stored so later edits to the caller's dictionary can't reach the options
            // behind the save.
            _options.GeoProfile = value is null
                ? null
                : new System.Collections.Generic.Dictionary<string, string>(value, System.StringComparer.Ordinal);
            SaveOptions();
        }
    }

    // GEO fields set from the panel or the command line: the ones that change merge
    // into the profile; the rest stand. A change that equals what stands is no change.
    internal void ApplyGeoSettings(System.Collections.Generic.IReadOnlyDictionary<string, string> changed)
    {
        System.Collections.Generic.Dictionary<string, string> existing = _options.GeoProfile;
        // The merge works on a copy, so the stored profile is replaced whole and only when
        // something changed.
        var next = new System.Collections.Generic.Dictionary<string, string>(
            existing ?? new System.Collections.Generic.Dictionary<string, string>(),
            System.StringComparer.Ordinal);
        bool modified = false;
        // Entries whose value GeoSettingsSection.IsValue rejects are skipped, so they never
        // overwrite or add a key.
        foreach ((string key, string value) in changed
            .Where(entry => GeoSettingsSection.IsValue(entry.Value)))
        {
            // A value equal to what stands is no change; only real differences mark the profile
            // modified and cost a save.
            if (!next.TryGetValue(key, out string current) || current != value)
            {
                next[key] = value;
                modified = true;
            }
        }
        if (modified)
        {
            _options.GeoProfile = next;
            SaveOptions();
        }
    }

    // Removes the given keys from the profile — nothing else is touched.
    internal void ClearGeoSettings(System.Collections.Generic.IReadOnlyCollection<string> keys)
    {
        System.Collections.Generic.Dictionary<string, string> existing = _options.GeoProfile;
        // With no profile, or none of the keys present, there is nothing to remove and nothing is
        // saved.
        if (existing is null || !keys.Any(existing.ContainsKey))
        {
            return;
        }
        // Removing from a copy leaves the stored profile untouched until the new one replaces it.
        var next = new System.Collections.Generic.Dictionary<string, string>(
            existing, System.StringComparer.Ordinal);
        foreach (string key in keys)
        {
            next.Remove(key);
        }
        _options.GeoProfile = next;
        SaveOptions();
    }

    // Answers GEOSHEET's questions in place of the message dialog when set.
    public Func<string, System.Threading.Tasks.Task<string>> GeoSheetQuestion
    {
        get => _geoSheetQuestion;
        set => _geoSheetQuestion = value;
    }

    private System.Threading.Tasks.Task<string> Ask(MessageRequest request)
    {
        Func<string, System.Threading.Tasks.Task<string>> question = GeoSheetQuestion;
        if (question is null)
        {
            return ShowMessageAsync(request)!;
        }
        // The replacement gets only the request's heading, not the whole request.
        return question(request.Heading);
    }

    internal static string Joined(System.Collections.Generic.IReadOnlyList<string> numbers) =>
        Words.Str(11194) + string.Join(Words.Str(11195), numbers) + Words.Str(11196);

    // Cleans the sheet masks when the drawing has pages and its masks are dirty.
    internal void CleanSheetMasks()
    {
        JalteTia.Core.Model.Document doc = _document;
        JalteTia.Editor.EditorSession eq = _editor;
        // Nothing runs without a document and session, on a drawing with no pages, or when the
        // masks are already clean.
        if (doc is null || eq is null || GeoSheet.Pages(doc).Count == 0 || GeoSheetMasks.IsClean(doc))
        {
            return;
        }
        // The perimeter reactor must be in place before the transaction edits the drawing.
        GeoPerimeter.EnsureReactor();
        int cleaned;
        using (Transaction tx = eq.StartTransaction(Words.Str(11207)))
        {
            cleaned = GeoSheetMasks.Clean(tx, doc);
            tx.Commit();
        }
        // With nothing cleaned the message differs from the count text.
        WriteLine(cleaned > 0 ? GeoSheetMasks.CleanedText(cleaned) : Words.Str(11208));
    }

    // Cleans repeated label leaders when the drawing has glebas and repeated labels.
    internal void CleanRepeatedLabels()
    {
        JalteTia.Core.Model.Document doc = _document;
        JalteTia.Editor.EditorSession eq = _editor;
        // Nothing runs without a document and session, without glebas, or when no leader is
        // repeated.
        if (doc is null || eq is null || GeoGlebas.All(doc).Count == 0 || !LabelLeaders.Repeated(doc).Any())
        {
            return;
        }
        GeoPerimeter.EnsureReactor();
        int cleaned;
        using (Transaction tx = eq.StartTransaction(Words.Str(11539)))
        {
            cleaned = LabelLeaders.CleanRepeated(tx, doc);
            tx.Commit();
        }
        WriteLine(LabelLeaders.CleanedText(cleaned));
    }

    // GEOSTAMP's picker: the available library, with the drawing's model added even if
    // it isn't there.
    private static System.Collections.Generic.List<GeoStampModel> AvailableStampModels(
        JalteTia.Core.Model.Document doc, GeoStampModel drawing)
    {
        GeoStampModel drawnWith = GeoSheet.StampModelOf(doc);
        System.Collections.Generic.List<GeoStampModel> available = GeoStampModels.Available(drawing);
        // The drawing's own model joins the list only when no model with its id is there, so it
        // never shows twice.
        if (drawnWith is not null && available.All(m => m.Id != drawnWith.Id))
        {
            available.Add(drawnWith);
        }
        return available;
    }

    // The drawing's stamp context for the picker's preview; null without glebas.
    private static GeoStampContext PreviewContext(JalteTia.Core.Model.Document doc)
    {
        if (doc is null || GeoGlebas.All(doc).Count == 0)
        {
            return null;
        }
        System.ValueTuple<string, bool, int>? chosen = GeoSheet.Chosen(doc);
        // The page is the sheet page matching the active layout by tab number or name; with no
        // active layout or no match it is page 1.
        int page = doc.ActiveLayout is { } layout
            ? GeoSheet.Pages(doc).FirstOrDefault(p => p.Number == layout.TabOrder || p.Layout.Name == layout.Name)?.Number ?? 1
            : 1;
        // The page count is at least 1, so a drawing with glebas but no pages still gives a valid
        // "page 1 of 1".
        return GeoStamp.Context(doc, chosen?.Item3 ?? 0, page, Math.Max(1, GeoSheet.Pages(doc).Count), null);
    }

    // The dialog's preview image of a stamp model in the drawing's context.
    internal System.Func<GeoStampModel, Avalonia.Media.Imaging.Bitmap> PreviewRenderer(JalteTia.Core.Model.Document doc)
    {
        GeoStampContext context = PreviewContext(doc);
        // The picker's rasterizer: the model's sample stamp in this context, drawn like the other
        // samples at twice the list's 180 x 96 thumbnail.
        GeoStampWindow.DefaultPreview = model => new Avalonia.Media.Imaging.Bitmap(new MemoryStream(RenderDocument(
            GeoStamp.Sample(model, context), 360, 192)));
        return model => GeoStampWindow.StampImage(model, context);
    }

    // The stamp layout rendered over white paper at the given pixel size, each stamp box
    // located back in the image.
    private GeoStampPreview RenderStampPreview(GeoStampModel model, JalteTia.Core.Model.Document doc,
        GeoStampLayout layout, int page, int names, System.Nullable<Rect2d> references = default)
    {
        // A stamp with no width or height has nothing to render.
        if (layout.Width <= 0 || layout.Height <= 0)
        {
            return null;
        }
        // The given region, or else the whole stamp layout.
        BoundingBox3d box = references is Rect2d region
            ? new(new Vector3d(region.MinX, region.MinY, 0), new Vector3d(region.MaxX, region.MaxY, 0))
            : new BoundingBox3d(new Vector3d(0, 0, 0), new Vector3d(layout.Width, layout.Height, 0));
        var options = new RenderOptions
        {
            Background = new RgbColor(255, 255, 255),
            Plotting = true,
            PlotTransparency = true
        };
        using (DisplayList list = DisplayListBuilderFor(false).Build(doc, null))
        {
            // Here page and names are passed as the image's pixel width and height; 0.04 is the
            // margin used for the zoom below.
            byte[] png = RenderThumbnailBytes(list, page, names, options, box, 0.04);
            if (png is null)
            {
                return null;
            }
            // Located back into the image.
            var view = new JalteTia.Rendering.Viewport();
            view.SetSize(page, names);
            view.ZoomToBox(box, 0.04);
            var boxes = new System.Collections.Generic.List<GeoStampPreviewBox>();
            foreach (GeoStampBox stampBox in layout.Boxes)
            {
                (int row, int cell) = CellIndex(model, stampBox);
                // Boxes whose cell isn't one of the model's cells (row -1) get no preview box.
                if (row >= 0)
                {
                    boxes.Add(new GeoStampPreviewBox(row, cell, GeoSheetRect(
                        stampBox.Box.MinX, stampBox.Box.MinY, stampBox.Box.MaxX, stampBox.Box.MaxY, view, box), stampBox.Content));
                }
            }
            // Image pixels per layout unit: image height over the stamp's height.
            Avalonia.Rect source = GeoSheetRect(0, 0, layout.Width, layout.Height, view, box);
            // For example, a stamp 50 units high that fills 400 pixels gives 8 pixels per unit.
            double scale = source.Height / layout.Height;
            return new GeoStampPreview(new Avalonia.Media.Imaging.Bitmap(new MemoryStream(png)), boxes, source, scale);
        }
    }

    /// <summary>
    /// Cells are matched by reference, so only the model's own cell objects are found; otherwise
    /// (-1, -1).
    /// </summary>
    private static (int row, int cell) CellIndex(GeoStampModel model, GeoStampBox box)
    {
        for (int r = 0; r < model.Rows.Count; r++)
        {
            for (int c = 0; c < model.Rows[r].Cells.Count; c++)
            {
                // Finds the first row and cell holding this exact object.
                if (ReferenceEquals(model.Rows[r].Cells[c], box.Cell))
                {
                    return (r, c);
                }
            }
        }
        return (-1, -1);
    }

    // The dialog's file rows: pick an image for the IMAGE slot, export / pick the model's JSON.
    internal static void WireStampFilePickers(Dialogs.GeoStampWindow window)
    {
        window.PickExport = async () =>
        {
            (Avalonia.Platform.Storage.IStorageFile file, string name) = await (GeoStampWindow.SaveFile?.Invoke(
                Words.Str(11197), Words.Str(11198), Words.Str(11199))
                ?? System.Threading.Tasks.Task.FromResult<(Avalonia.Platform.Storage.IStorageFile, string)>((null, null)));
            // The chosen path is given the model file's extension when it lacks it.
            return file is null ? null : GeoStampWindow.Dialogs.SaveStampModel(
                EnsureExtension(file.Path.LocalPath, Words.Str(11200)), name);
        };
        window.PickImport = async () =>
        {
            Avalonia.Platform.Storage.IStorageFile file = await (GeoStampWindow.PickFile?.Invoke(
                Words.Str(11201), Words.Str(11202), new[] { Words.Str(11203) })
                ?? System.Threading.Tasks.Task.FromResult<Avalonia.Platform.Storage.IStorageFile>(null));
            return file is null ? null : GeoStampWindow.Dialogs.LoadStampModel(file.Path.LocalPath, false);
        };
        window.PickImage = async current =>
        {
            Avalonia.Platform.Storage.IStorageFile file = await (GeoStampWindow.PickFile?.Invoke(
                Words.Str(11204), current is { Length: > 0 } ? Path.GetDirectoryName(current) : null, GeoStampWindow.ImageExtensions)
                ?? System.Threading.Tasks.Task.FromResult<Avalonia.Platform.Storage.IStorageFile>(null));
            return file?.Path.LocalPath;
        };
        window.CropImage = async (slot, current) =>
        {
            // The crop picker opens in the current image's folder, else in the settings directory.
            string start = current is { Length: > 0 } && Path.GetDirectoryName(current) is { Length: > 0 } folder
                ? folder : JalteTia.Rendering.Settings.SettingsDirectory.Path;
            Avalonia.Platform.Storage.IStorageFile file = await (GeoStampWindow.PickFile?.Invoke(
                Words.Str(11205) + slot.Label + Words.Str(11206), start, GeoStampWindow.ImageExtensions)
                ?? System.Threading.Tasks.Task.FromResult<Avalonia.Platform.Storage.IStorageFile>(null));
            return file?.Path.LocalPath;
        };
    }

    // The stamp model the drawing names — its sheet's, else its perimeter's, else the
    // user's default — as a list of at most one.
    private static System.Collections.Generic.IReadOnlyList<GeoStampModel> DrawingStampModels(JalteTia.Core.Model.Document doc)
    {
        // The id comes from the sheet's stamp model, else the perimeter settings, else the user
        // default.
        string id = doc is not null
            ? GeoSheet.StampModelOf(doc)?.Id ?? GeoPerimeter.Read(doc, null)?.Settings.StampModel?.Id
            : null;
        id ??= GeoStampModels.UserDefault;
        GeoStampModel drawnWith = doc is null ? null : GeoSheet.StampModelOf(doc);
        // At most one model is returned; an id missing from the available list yields an empty
        // list.
        return [.. GeoStampModels.Available(drawnWith).Where(model => model.Id == id).Take(1)];
    }

    // The user's models the dialog doesn't hold, then the dialog's own models.
    private static System.Collections.Generic.List<GeoStampModel> SplitStampModels(IEnumerable<GeoStampModel> all, GeoStampWindow window)
    {
        // User models whose id the dialog also holds are dropped, so the dialog's version wins.
        System.Collections.Generic.List<GeoStampModel> shown = all
            .Where(model => window.Models.All(m => m.Id != model.Id)).ToList();
        // The standard model is never saved among the user's models.
        shown.AddRange(window.Models.Where(model => model.Id != GeoStampModels.Standard.Id));
        return shown;
    }

    // The dialog gets its own copies to edit; what comes back replaces the user's models.
    private void RecordStampModels(GeoStampWindow window)
    {
        // With nothing edited or restored there is nothing to save.
        if (window.Edited.Count == 0 && window.Restored.Count == 0)
        {
            return;
        }
        System.Collections.Generic.List<GeoStampModel> saved = SplitStampModels(GeoStampModels.User, window);
        GeoStampModels.User = saved;
        _options.GeoStampModels = GeoStampModels.ToSettings(saved);
        SaveOptions();
    }

    // The placed sheet-block entries of a context menu, when any placed block applies.
    private void AddPlacedBlockItems(ItemCollection items)
    {
        JalteTia.Core.Model.Document doc = _document;
        // The entries appear only when at least one placed sheet block passes A.
        if (doc is null || !GeoSheetBlocks.Placed(doc).Any(IsSelectedMarker))
        {
            return;
        }
        items.Add(CreateCommandMenuItem(Words.Str(11209), Words.Str(11210), Words.Str(11211), Words.Str(11212)));
        items.Add(CreateCommandMenuItem(Words.Str(11213), Words.Str(11214), Words.Str(11215), Words.Str(11216)));
        // The separator parts these entries from the rest of the menu.
        items.Add(new Separator());
    }
}
