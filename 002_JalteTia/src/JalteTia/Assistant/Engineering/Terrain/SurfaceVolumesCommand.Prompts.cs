/*
 * Helpers for the volumes command that turn user input into a TerrainViewDefinition and then
 * produce the report. ShowDialogAsync reads one form, fills in the fields for the chosen method,
 * asks for a polyline when the method needs one, and asks for an insertion point; it returns null
 * as soon as any step is cancelled. PromptSurfaceAsync and PromptDistanceAsync serve the
 * command-line path and also return null on cancel. ExportAsync computes the volumes, inserts the
 * report inside a transaction, prints a summary and writes a PDF.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Localization;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Core.Work;
using JalteTia.Editor;
using JalteTia.Editor.Commands;
using JalteTia.Editor.Input;

namespace JalteTia.Assistant.Engineering.Terrain;

public sealed partial class SurfaceVolumesCommand
{
    private static async Task<TerrainViewDefinition?> ShowDialogAsync(EditorSession e, List<string> surfaces)
    {
        var doc = e.Document;
        // The form's default datum is the mean Z of the first surface's model, or 0 when that
        // surface has no model.
        var meanZ = TerrainSurfaces.Model(doc, TerrainSurfaces.Find(doc, surfaces[0])!.Insert).Model?.Statistics.MeanZ ?? 0;

        // A non-finite mean, such as NaN from an empty model, is replaced by 0 so the form gets a
        // usable number.
        var values = await e.Ui.ShowFormAsync(TerrainForms.Volumes(surfaces, double.IsFinite(meanZ) ? meanZ : 0));
        if (values is null)
        {
            return null;
        }

        // Fields shared by every method; each branch below copies this record with `with` and
        // overrides only what it needs.
        TerrainViewDefinition world = new()
        {
            Kind = StringTable.VolumesKind(),
            Alignment = string.Empty,
            Surfaces = [values.Text(StringTable.GetString250())],
            Exaggeration = 1,
            CutFactor = values.Number(StringTable.CutFactorField(), 1),
            FillFactor = values.Number(StringTable.FillFactorField(), 1),
        };

        // Any method text that matches none of the three named methods falls through to the
        // elevation-datum branch.
        var method = values.Text(StringTable.MethodField());
        if (method == StringTable.SurfaceMethod())
        {
            // Compare the second surface against the first, optionally over a square grid.
            world = world with
            {
                Surfaces = [values.Text(StringTable.GetString250()), values.Text(StringTable.ComparisonSurfaceField())],
                Method = StringTable.SurfaceMethod(),
                Cell = values.Check(StringTable.SquareGridField()) ? values.Number(StringTable.CellSizeField(), 1) : 0,
            };
        }
        else if (method == StringTable.AlignmentMethod())
        {
            // A cancelled pick, or a pick that is not a Polyline, ends the dialog with null, so
            // nothing is exported.
            var line = await ObjectSelector.PickOneAsync(
                e,
                PickFilters.Of<Polyline>(StringTable.AlignmentPolylineFilter()),
                StringTable.SelectAlignmentPolyline(),
                false);
            var alignment = line?.Item1 as Polyline;
            if (alignment is null)
            {
                return null;
            }

            // The alignment is stored as its handle formatted with the invariant culture; the
            // interval and both offsets default to 20 when the form has no value.
            world = world with
            {
                Surfaces = [values.Text(StringTable.GetString250()), values.Text(StringTable.ComparisonSurfaceField())],
                Method = StringTable.AlignmentMethod(),
                Alignment = alignment.Handle.ToString(StringTable.GetString923(), CultureInfo.InvariantCulture),
                Interval = values.Number(StringTable.StationIntervalField(), 20),
                Left = values.Number(StringTable.LeftField(), 20),
                Right = values.Number(StringTable.RightField(), 20),
            };
        }
        else if (method == StringTable.PolylineMethod())
        {
            // The predicate accepts only closed polylines, and open ones are rejected with the
            // not-closed message.
            var clip = await ObjectSelector.PickOneAsync(
                e,
                PickFilters.Of<Polyline>(StringTable.ClosedPolylineFilter(), _ => _.IsClosed, null, StringTable.NotClosedPolyline()),
                StringTable.SelectExtentPolyline(),
                false);
            if (clip?.Item1 is not Polyline extent)
            {
                return null;
            }

            // This method reuses the Alignment field to carry the extent polyline's handle and
            // keeps only the single reference surface.
            world = world with
            {
                Method = StringTable.PolylineMethod(),
                Alignment = extent.Handle.ToString(StringTable.GetString923(), CultureInfo.InvariantCulture),
                Elevation = values.Number(StringTable.Elevation(), 0),
            };
        }
        else
        {
            world = world with
            {
                Method = StringTable.Elevation(),
                Elevation = values.Number(StringTable.Elevation(), 0),
            };
        }

        // Any point result other than Ok returns null, so the caller skips the export.
        var origin = await e.GetPointAsync(new PointPrompt { Message = StringTable.InsertionPointPrompt() });
        return origin.IsOk
            ? world with { OriginX = origin.Point.X, OriginY = origin.Point.Y }
            : null;
    }

    /// <summary>Prompts for a surface by name; Enter takes the default.</summary>
    private static async Task<string?> PromptSurfaceAsync(EditorSession e, string prompt, string defaultName)
    {
        // The default name is shown in the prompt text between the two StringTable pieces.
        var picked = await e.GetStringAsync(prompt + StringTable.DefaultOpen() + defaultName + StringTable.DefaultClose(), true);
        if (picked.IsCancel)
        {
            return null;
        }

        // A blank answer means the default; any other answer is trimmed before the lookup.
        var asked = string.IsNullOrWhiteSpace(picked.Text) ? defaultName : picked.Text.Trim();
        var surface = TerrainSurfaces.Find(e.Document, asked);
        if (surface is null)
        {
            // An unknown name prints a message and yields null, which callers treat the same as a
            // cancel.
            e.WriteLine(StringTable.SurfaceNotFound() + asked + StringTable.GetString199());
        }

        return surface?.Name;
    }

    /// <summary>Prompts for a distance; Enter takes the default, cancel gives null.</summary>
    private static async Task<double?> PromptDistanceAsync(EditorSession e, string prompt, double defaultValue, bool requirePositive = false)
    {
        var result = await e.GetDistanceAsync(new DistancePrompt
        {
            Message = prompt,
            Default = defaultValue,
            RequirePositive = requirePositive,
        });
        if (result.IsCancel)
        {
            return null;
        }

        // A result that is neither a cancel nor Ok, such as plain Enter, falls back to the
        // default.
        return result.IsOk ? result.Value : defaultValue;
    }

    private static async Task ExportAsync(EditorSession e, TerrainViewDefinition view)
    {
        var document = e.Document;
        // The computation runs through WorkAsync; a null report prints the failure message and
        // ends before anything is inserted.
        var report = await e.WorkAsync<VolumeReport>(
            StringTable.ComputingVolumes(),
            _ => TerrainVolumes.Compute(document, view),
            true);
        if (report is null)
        {
            e.WriteLine(StringTable.VolumesFailed());
            return;
        }

        // The report entities are created inside one transaction. Commit runs only after
        // CreateAsync finishes, so an exception there skips it.
        using (var transaction = e.StartTransaction(StringTable.VolumeReportTransaction()))
        {
            await TerrainProfiles.CreateAsync(e, transaction, view, StringTable.VolumeReportTitle(), report);
            transaction.Commit();
        }

        // The header entry is printed as its value plus a suffix, and every other entry is printed
        // indented as label, separator, value.
        foreach (var (label, value) in TerrainVolumes.Summary(report))
        {
            e.WriteLine(label == StringTable.SummaryHeaderKey()
                ? value + StringTable.SummaryHeaderSuffix()
                : StringTable.SummaryIndent() + label + StringTable.GetString167() + value);
        }

        // A drawing with no file path writes to the user's Documents folder under the default
        // report name. A saved drawing writes beside its own file: a drawing named site gives site
        // plus the PDF suffix.
        var folder = string.IsNullOrEmpty(document.FilePath)
            ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            : Path.GetDirectoryName(document.FilePath);
        var name = string.IsNullOrEmpty(document.FilePath)
            ? StringTable.DefaultReportName()
            : Path.GetFileNameWithoutExtension(document.FilePath);
        var path = Path.Combine(folder!, name + StringTable.PdfSuffix());
        // Only IO and access errors are caught and reported; by then the report is already
        // committed to the drawing.
        try
        {
            TerrainVolumes.WritePdf(path, report, name);
            e.WriteLine(StringTable.PdfWritten() + path);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            e.WriteLine(StringTable.PdfFailed() + ex.Message);
        }
    }
}
