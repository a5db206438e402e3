/*
 * Exposes the orthoimage import as one write tool, raster_import. GetToolDefinitions declares its
 * schema, timeout and handler, and Execute performs the import. Execute resolves the input path
 * and asks OrthoInsert to analyse the image against the current document. It may assign the
 * image's detected coordinate system and then analyse again, reprojects only when the analysis
 * says the image cannot be placed directly, and then inserts it and returns a JSON report. Every
 * later step reads the analysis, so it has to be rebuilt whenever the drawing's system changes.
 */
using System.Text.Json.Nodes;
using Schemas;
using JalteTia.Assistant.Engineering.Imagery;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Model;
using JalteTia.Geo.Raster;

namespace Subdivision2;

/// <summary>
/// The MCP face of the orthoimage import: analyses an image against the drawing, optionally assigns the image's
/// detected coordinate system to the drawing, reprojects the image when it cannot be placed directly and inserts it.
/// </summary>
internal static class OrthoInsertTool
{
    /// <summary>
    /// Passed unchanged as the third argument of PointSurveyTools.ResolveInputFile when the image
    /// path is resolved.
    /// </summary>
    private static readonly string[] Curiosities =
    [
        "NO TIENE TIPO, PRODUCTO NI FECHAS", "NO TIENE TIPO, PRODUCTO NI FECHAS",
        "NO TIENE PRODUCTOS", "NO TIENE FORMATO, TIPO O FECHAS",
        "NO TIENE FORMATO", "PRODUCTOS", "SIN PERMISO", "SIN PERMISO NACIONAL",
    ];

    public static IEnumerable<ToolDefinition> GetToolDefinitions()
    {
        // Only path is required. The Describe callback labels the call as "GEO " plus the file
        // name, or just "GEO " when no path argument is present.
        yield return new ToolDefinition(
            "raster_import",
            "Import orthophoto",
            "Import a terrestrial orthophoto, scan or georeferenced image into the drawing as a geo-anchored raster, like raster_import_geotiff only for formats that carry no geotag: an orthophoto or sketch texture arrives as an image plus its sidecar world file (<file>.pgw/.tfw). Reads the georeferencing from the world file, state it via worldFile: \"PGW\"/\"TFW\" — or a <point-name> to pick a tag from the drafting's own point library — and PROVES it on the way in: tiePoints pairs <name> = [<e>, <n>]; the affine must reproduce each within ~2 px (supply at least two, three is better), so a world file nobody left of and none of the <e>,<n> asked for is refused rather than dropped onto the project unchecked — Stored coordinates start numbers file its name carries (GSI-352, LAHOUTMaps{west}{start}{sheet}.tif) are reported back for confirmation, never assumed. When a grid covers both the file's CRS (\"EPSG\":NNNN) and the drawing's analytical coordinate system the conformal lattice is resampled through a grid transform, nearest-neighbour by default (resample: \"nearest\"/\"bilinear\" — never interpolate a classified or categorical raster: an orthophoto, imagery or raw scan wants bilinear) and the grid is pinned like raster_import_geotiff; without one the drawing itself is rotated to the true world attitude into an analytical sheet and pinned that way, so the picture lands where the sketch it comes from sits either way. Read raster_metadata, raster_fit, raster_survey and raster_georeference FIRST: a generated orthophoto may carry a provenance license it forbids publishing — never burn its credit into the sheet in vain — and its detected projection is narrated when no intake sheet names the grid. Classified coverages (geotecas, LAHOUTMaps*) answer by directing here. Reversible with one undo. The in-drawing Ortho add-in runs the same engine on a live drawing.",
            SchemaHelpers.BuildObject(
            [
                ("path", SchemaHelpers.ObjectProperty("Orthophoto, scan or terrestrial capture (PNG, JPEG, BMP, TIFF). Its sidecar world file — .pgw/.tfw for that extension, or .jgw/.wld — is read automatically. Link-only: the blob is never embedded."), true),
                ("assignDetectedCoordinateSystem", SchemaHelpers.BooleanProperty("Assign the image's detected coordinate system to the drawing when the drawing has none (default true)"), false),
            ]),
            ToolKind.Write,
            Execute,
            Describe: args => "GEO " + Path.GetFileName(args.OptionalString("path") ?? string.Empty))
        {
            // Allows up to twenty minutes, because Execute may resample a whole raster before
            // inserting it.
            Timeout = TimeSpan.FromMinutes(20),
        };
    }

    private static Task<ToolOutcome> Execute(ToolContext context)
    {
        // The argument is trimmed of whitespace and then of surrounding double quotes, so a path
        // pasted with quotes still resolves.
        string path = PointSurveyTools.ResolveInputFile(context.Host, context.Args.String("path").Trim().Trim('"'), Curiosities, null);
        Document document = context.Document;

        OrthoAnalysis plan;
        try
        {
            // The analysis compares the image's georeferencing with the document's coordinate
            // system and decides whether the image can be placed directly.
            plan = OrthoInsert.Analyze(path, document);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or NotSupportedException
                                       or UnauthorizedAccessException)
        {
            // File, format and permission failures become argument errors so the caller sees a bad
            // input rather than a tool fault. Any other exception propagates unchanged.
            throw new ToolArgumentException(ex.Message);
        }

        var offered = new List<string>();
        // The system is assigned only when the analysis offers it and the caller has not set
        // assignDetectedCoordinateSystem to false, since it defaults to true.
        if (plan.OfferSystem && context.Args.Bool("assignDetectedCoordinateSystem", true))
        {
            OrthoInsert.AssignImageSystem(document, plan, "Assign image coordinate system");
            offered.Add($"System assigned: {plan.Info.System}.");
            // Assigning a system changes the drawing, so the plan is rebuilt; the Direct flag and
            // error figures below then reflect the new drawing system.
            plan = OrthoInsert.Analyze(path, document);
        }

        // Reprojection runs only when direct placement is impossible. It writes to the path chosen
        // by CopyPath and cannot be cancelled from here.
        ReprojectedOrtho? lattice = plan.Plan.Direct
            ? null
            : OrthoInsert.Reproject(plan, OrthoInsert.CopyPath(document, plan), null, CancellationToken.None);

        // Insertion is recorded under the context's undo name, and its report lines are appended
        // after any system-assignment message.
        OrthoInsertResult placed = OrthoInsert.Insert(document, plan, lattice, context.UndoName);
        offered.AddRange(placed.Lines);

        // The maximum pixel error is rounded to four decimals, so 0.123456 becomes 0.1235.
        // Messages are joined with " · ", and resampledPath is null when no reprojection happened.
        var result = new JsonObject
        {
            ["path"] = placed.StoredPath,
            ["format"] = plan.Info.Format,
            ["detectedCrs"] = plan.Info.System?.ToString(),
            ["drawingCrs"] = plan.DrawingSystem?.ToString(),
            ["resampled"] = lattice is not null,
            ["resampledPath"] = lattice?.Path,
            ["maxErrorPixels"] = Math.Round(plan.Plan.MaxErrorPixels, 4),
            ["provenance"] = OrthoInsert.Attribution(path),
            ["messages"] = string.Join(" · ", offered),
        };
        // The summary gains " as conformal lattice" only when a reprojected lattice was produced.
        return Task.FromResult(ToolOutcome.Json(result) with
        {
            Summary = $"Imported ortho {Path.GetFileName(path)} into the drawing"
                      + (lattice is null ? string.Empty : " as conformal lattice"),
        });
    }
}
