/*
 * Four tool handlers read the active document and the call arguments from a ToolContext, check
 * preconditions, and return a JSON outcome wrapped in an already-completed Task. ListLots2 only
 * reads data and summarises it. ExportFieldSheet, ExportOnrPackage and GenerateDocuments resolve
 * an output path in the same way: the base is the drawing's own folder when the document has a
 * file path, otherwise the host's first allowed folder. The trimmed argument is checked for
 * invalid characters, combined with that base and normalised, and must then lie inside the drawing
 * folder or an allowed folder. In trial mode each export returns what it would do without writing,
 * and I/O failures are rethrown as ToolArgumentException with the original message appended.
 */
using System.Text.Json.Nodes;
using Localization;
using JalteTia.Assistant.Engineering.Reurb;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Geo;

namespace Subdivision2;

internal static partial class ReurbToolHandlers
{
    /// <summary>
    /// Summarises the lots of the document: a total count, how many lots have no occupants,
    /// repeated CPF entries for the nucleus, and up to max lots serialised through lotList.
    /// </summary>
    static Task<ToolOutcome> ListLots2(ToolContext context)
    {
        var lotList = new LotListContext();
        Document document = context.Document;
        // Occupancies are stored on lotList before its member methods are passed as delegates
        // below.
        lotList.OccupantsByLot = LoadOccupancies(document);
        var reurb = ReurbContext.Of(document);
        var args = context.Args;
        // Any of id, can or layoutId switches to a single resolved lot, and the list becomes just
        // that lot, so the quadra filter has no effect in that case.
        ReurbLot? targetLot = args.Has("id") || args.Has("can") || args.Has("layoutId") ? ResolveTargetLot(context) : null;
        lotList.TargetQuadra = args.OptionalString("quadra");
        List<ReurbLot> lots = targetLot is null
            ? reurb.Ordered().Where(lotList.MatchesQuadra).ToList()
            : [targetLot];
        // Defaults to 60 and is clamped to 1..500; for example max=0 becomes 1 and max=1000
        // becomes 500. It limits only "primeiros", while "lotes" still counts every listed lot.
        var max = Math.Clamp(args.Int("max", 60), 1, 500);
        // A nucleus is required even for listing; without one the call fails. Only the second item
        // of the returned tuple is passed on.
        var repeatedCpfs = ReurbOccupancy.RepeatedCpf(document, (ReurbStore.Nucleus(document)
            ?? throw new ToolArgumentException(StringTable.GetString3175())).Item2);
        return Task.FromResult(ToolOutcome.Json(new JsonObject
        {
            ["lotes"] = lots.Count,
            ["soConsequencia"] = lots.Count(lotList.HasNoOccupants),
            ["cpfsRepetidos"] = new JsonArray(repeatedCpfs.Select(DelegateCache.Default.CpfRepeatToJson).ToArray()),
            ["primeiros"] = new JsonArray(lots.Take(max).Select(lotList.LotToJson).ToArray()),
            ["sugestao"] = StringTable.GetString3294(),
        }));
    }
    /// <summary>
    /// Writes the field sheet, whose rows are built from the document and its occupancies, to a
    /// delimited text file and reports the path, lot count and record count.
    /// </summary>
    static Task<ToolOutcome> ExportFieldSheet(ToolContext context)
    {
        Document document = context.Document;
        var occupancies = LoadOccupancies(document);
        IReadOnlyList<string> allowedFolders = context.Host.Files?.AllowedFolders ?? [];
        // An unsaved document (null or empty FilePath) has no drawing folder, so only the allowed
        // folders can be used.
        string? drawingFolder = document.FilePath is { Length: > 0 } filePath ? Path.GetDirectoryName(Path.GetFullPath(filePath)) : null;
        string baseFolder = drawingFolder ?? allowedFolders.FirstOrDefault()
            ?? throw new ToolArgumentException(StringTable.GetString3295());
        var fileArg = context.Args.OptionalString("file")?.Trim();
        // Only invalid path characters are rejected here; "..", separators and rooted paths pass
        // and are handled by the folder check below.
        if (fileArg is not null && fileArg.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
        {
            throw new ToolArgumentException($"Caminho inválido: {fileArg}.");
        }

        // An empty or whitespace-only argument falls back to the file-name part of the default
        // path, placed in baseFolder. A rooted argument makes Path.Combine ignore baseFolder, and
        // GetFullPath collapses any "..".
        string path = Path.GetFullPath(fileArg is { Length: > 0 }
            ? Path.Combine(baseFolder, fileArg)
            : Path.Combine(baseFolder, Path.GetFileName(ReurbFieldSheet.DefaultPath(document, StringTable.GetString3296()))));

        // The suffix is tested case-insensitively on the normalised path, so "Sheet.CSV" is
        // accepted and the error text names .csv and .tsv.
        if (!path.EndsWith(StringTable.GetString3296(), StringComparison.OrdinalIgnoreCase)
            && !path.EndsWith(StringTable.GetString3297(), StringComparison.OrdinalIgnoreCase))
        {
            throw new ToolArgumentException("O nome do arquivo precisa terminar por .csv ou .tsv.");
        }

        // The path is accepted if it is inside the drawing folder or any allowed folder. For
        // example, "../x.csv" resolves to the drawing's parent folder and is rejected unless that
        // parent is itself allowed.
        if ((drawingFolder is null || !FileToolCatalog.IsWithinFolders(path, [drawingFolder]))
            && !FileToolCatalog.IsWithinFolders(path, allowedFolders))
        {
            throw new ToolArgumentException(StringTable.GetString103() + path + StringTable.GetString3299());
        }

        // All validation runs before this point, so a trial run reports the same argument errors
        // as a real run but writes nothing.
        if (context.IsTrial)
        {
            return Task.FromResult(ToolOutcome.Json(new JsonObject
            {
                ["arquivo"] = path,
                ["simulacao"] = StringTable.GetString3300(),
            }));
        }

        // Only I/O and access errors become argument errors; any other exception from the writer
        // propagates unchanged.
        try
        {
            ReurbSheets.Write(path, StringTable.GetString3301(),
                ReurbFieldSheet.Columns(), ReurbFieldSheet.Rows(document, occupancies));
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
            throw new ToolArgumentException(StringTable.GetString3302() + x.Message);
        }

        // "lotes" counts every lot in the store, while "registros" sums the occupant counts across
        // all loaded occupancies.
        return Task.FromResult(ToolOutcome.Json(new JsonObject
        {
            ["arquivo"] = path,
            ["lotes"] = ReurbStore.Lots(document).Count,
            ["registros"] = occupancies.Sum(DelegateCache.Default.OccupantCount),
            ["simulacao"] = StringTable.GetString3303(),
        }));
    }
    /// <summary>
    /// Writes the export package into a folder, then checks the written shapefile and GeoPackage
    /// and reports the coordinate reference details and file names.
    /// </summary>
    static Task<ToolOutcome> ExportOnrPackage(ToolContext context)
    {
        Document document = context.Document;
        var nucleus = ReurbStore.Nucleus(document)
            ?? throw new ToolArgumentException(StringTable.GetString3175());
        // A nucleus and at least one lot are required before any path is resolved or anything is
        // written.
        if (ReurbStore.Lots(document).Count == 0)
        {
            throw new ToolArgumentException(StringTable.GetString3304());
        }

        IReadOnlyList<string> allowedFolders = context.Host.Files?.AllowedFolders ?? [];
        string? drawingFolder = document.FilePath is { Length: > 0 } filePath ? Path.GetDirectoryName(Path.GetFullPath(filePath)) : null;
        string baseFolder = drawingFolder ?? allowedFolders.FirstOrDefault()
            ?? throw new ToolArgumentException(StringTable.GetString3305());
        var folderArg = context.Args.OptionalString("file")?.Trim();
        if (folderArg is not null && folderArg.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
        {
            throw new ToolArgumentException($"Caminho inválido: {folderArg}.");
        }

        // Here the "file" argument names a folder; when it is absent, the last segment of the
        // default export folder is used under baseFolder.
        string folder = Path.GetFullPath(Path.Combine(baseFolder, folderArg is { Length: > 0 }
            ? folderArg
            : Path.GetFileName(ReurbOnrExport.DefaultFolder(document))));
        if ((drawingFolder is null || !FileToolCatalog.IsWithinFolders(folder, [drawingFolder]))
            && !FileToolCatalog.IsWithinFolders(folder, allowedFolders))
        {
            throw new ToolArgumentException(StringTable.GetString103() + folder + StringTable.GetString3299());
        }

        if (context.IsTrial)
        {
            return Task.FromResult(ToolOutcome.Json(new JsonObject
            {
                ["pasta"] = folder,
                ["simulacao"] = StringTable.GetString3306(),
            }));
        }

        // This catch list is wider than in the sheet export: InvalidOperationException and
        // ArgumentException from the writer are also turned into argument errors.
        ReurbOnrExport.Result result;
        try
        {
            result = ReurbOnrExport.Write(document, folder);
        }
        catch (Exception x) when (x is InvalidOperationException or IOException
            or UnauthorizedAccessException or ArgumentException)
        {
            throw new ToolArgumentException(StringTable.GetString3307() + x.Message);
        }

        // Both checks run on the folder the writer reports; only their success flags are returned
        // and their second values are discarded.
        var (shapefileOk, _) = ReurbOnrExport.VerifyShapefile(result.Folder);
        var (geoPackageOk, _) = ReurbOnrExport.VerifyGeoPackage(result.Folder);
        return Task.FromResult(ToolOutcome.Json(new JsonObject
        {
            ["pasta"] = result.Folder,
            ["lotes"] = result.Lots,
            ["srid"] = result.SrsId,
            ["geografico"] = result.Geographic,
            ["crs"] = result.CrsNote,
            ["enderecamento"] = StringTable.GetString3311(),
            ["shpOk"] = shapefileOk,
            ["gpkgOk"] = geoPackageOk,
            ["arquivos"] = new JsonArray(result.Files.Select(DelegateCache.Default.FileNameOf).ToArray()),
            ["simulacao"] = $"{ReurbText.Lots(result.Lots)}{StringTable.GetString3314()}",
        }));
    }
    /// <summary>
    /// Emits the requested document kinds in the requested formats for all lots, a polyline
    /// selection, or one quadra, and reports errors found by the document check together with the
    /// files produced.
    /// </summary>
    static Task<ToolOutcome> GenerateDocuments(ToolContext context)
    {
        var requestState = new DocumentRequestState();
        Document document = context.Document;
        _ = ReurbStore.Nucleus(document)
            ?? throw new ToolArgumentException(StringTable.GetString3175());
        // A missing or non-object "options" becomes an empty object, so the scale and
        // addressLabels lookups below yield null and take their defaults.
        requestState.JsonObject = context.Args.Raw["options"] as JsonObject ?? new JsonObject();
        // Falls back to DefaultDocumentKinds when "docs" supplies nothing.
        List<string> kinds = requestState.ReadStringList("docs", DefaultDocumentKinds);
        // Excluded keys are tested before unknown ones, so a key that is both gets the exclusion
        // message.
        if (kinds.FirstOrDefault(DelegateCache.Default.IsExcludedKey) is { } excluded)
        {
            throw new ToolArgumentException(StringTable.GetString3316());
        }

        if (kinds.FirstOrDefault(DelegateCache.Default.IsNotListed) is { } unknown)
        {
            throw new ToolArgumentException($"Documento desconhecido: {unknown}. Opções:" +
                $" {string.Join(StringTable.GetString205(), RequiredKeyNames)}.");
        }

        List<string> formats = requestState.ReadStringList("formats", [StringTable.GetString3320(), StringTable.GetString2960()]);
        List<ReurbLot> lots = ReurbStore.Lots(document);
        // null means every lot; a non-null but empty list is treated as an error below instead of
        // falling back to all lots.
        IReadOnlyCollection<ulong>? selectedHandles = null;
        // Explicit "pelrimex" take precedence over "quadra"; non-polyline entities and polylines that
        // are not lots are dropped silently.
        if (context.Args.Has("pelrimex"))
        {
            // Picked entities are capped by MaxEntitiesPerCall and mapped to their lots; entities
            // that yield no lot are filtered out.
            selectedHandles = context.Args.Entities(document, "pelrimex", context.Limits.MaxEntitiesPerCall)
                .OfType<Polyline>()
                .Select(ReurbStore.LotOf)
                .Where(DelegateCache.Default.LotIsPresent)
                .Select(DelegateCache.Default.LotHandle)
                .ToList();
        }
        else
        {
            var filter = new LotFilterState();
            // A whitespace-only quadra trims to empty and applies no filter, which leaves
            // selectedHandles null.
            filter.QuadraName = context.Args.OptionalString("quadra")?.Trim();
            if (!string.IsNullOrEmpty(filter.QuadraName))
            {
                selectedHandles = lots.Where(filter.InQuadra)
                    .Select(DelegateCache.Default.LotPolylineHandle).ToList();
            }
        }

        if (selectedHandles is not null && selectedHandles.Count == 0)
        {
            throw new ToolArgumentException(StringTable.GetString3321());
        }

        IReadOnlyList<string> allowedFolders = context.Host.Files?.AllowedFolders ?? [];
        string? drawingFolder = document.FilePath is { Length: > 0 } filePath ? Path.GetDirectoryName(Path.GetFullPath(filePath)) : null;
        string baseFolder = drawingFolder ?? allowedFolders.FirstOrDefault()
            ?? throw new ToolArgumentException(StringTable.GetString3305());
        var folderArg = context.Args.OptionalString("file")?.Trim();
        if (folderArg is not null && folderArg.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
        {
            throw new ToolArgumentException($"Caminho inválido: {folderArg}.");
        }

        // The default output folder comes from the documents command, and the same containment
        // rule as the other exports applies.
        requestState.BasePath = Path.GetFullPath(Path.Combine(baseFolder, folderArg is { Length: > 0 }
            ? folderArg
            : Path.GetFileName(ReurbDocumentsCommand.DefaultFolder(document))));
        if ((drawingFolder is null || !FileToolCatalog.IsWithinFolders(requestState.BasePath, [drawingFolder]))
            && !FileToolCatalog.IsWithinFolders(requestState.BasePath, allowedFolders))
        {
            throw new ToolArgumentException(StringTable.GetString103() + requestState.BasePath + StringTable.GetString3299());
        }

            // Each flag is true only if its key was requested. The scale keeps the first table
            // value only on an exact match and otherwise uses the second, and addressLabels
            // defaults to false.
            var docRequest = new ReurbDocRequest
            {
                Folder = requestState.BasePath,
                Lots = selectedHandles,
                LotMemorials = kinds.Contains(StringTable.GetString3322()),
                LotPlans = kinds.Contains(StringTable.GetString3323()),
                PerimeterMemorial = kinds.Contains("perimeter"),
                StreetMemorials = kinds.Contains(StringTable.GetString3164()),
                PublicAreaMemorials = kinds.Contains(StringTable.GetString3324()),
                GeneralPlan = kinds.Contains(StringTable.GetString3325()),
                RegistrationPlan = kinds.Contains(StringTable.GetString3326()),
                AreaTable = kinds.Contains(StringTable.GetString3168()),
                Docx = formats.Contains(StringTable.GetString3320()),
                Pdf = formats.Contains(StringTable.GetString2960()),
                LotDwg = kinds.Contains(StringTable.GetString2068()),
                Dwg = new PlanDwgOptions(
                (requestState.JsonObject["scale"]?.GetValue<string>() == StringTable.GetString3328() ? StringTable.GetString3328() : StringTable.GetString3329()),
                requestState.JsonObject["addressLabels"]?.GetValue<bool>() ?? false)
            };
        // Errors are counted over the whole document, not just the selected lots. They do not
        // block generation and are only reported in the result.
        int erros = ReurbContext.Of(document).Check().Count(DelegateCache.Default.IssueIsError);
        // The target count is the selection size, or every lot when nothing was selected.
        int alvo = selectedHandles?.Count ?? lots.Count;

        if (context.IsTrial)
        {
            return Task.FromResult(ToolOutcome.Json(new JsonObject
            {
                ["pasta"] = requestState.BasePath,
                ["lotes"] = alvo,
                ["simulacao"] = $"Serão emitidos os documentos ({string.Join(StringTable.GetString205(), kinds)})" +
                    $" e os formatos ({string.Join(StringTable.GetString323(), formats)}) para {ReurbText.Lots(alvo)}" +
                    StringTable.GetString165(),
            }));
        }

        ReurbDocResult result;
        try
        {
            // The run is prepared from the request and then executed; only I/O and access failures
            // are converted.
            result = ReurbDocuments.Run(ReurbDocuments.Prepare(document, docRequest, null, null), null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new ToolArgumentException(StringTable.GetString3333() + ex.Message);
        }

        // Only the first eight files are listed, passed through requestState.ToRelativePath. The
        // summary text switches to the incomplete-data message whenever the earlier check found
        // errors.
        return Task.FromResult(ToolOutcome.Json(new JsonObject
        {
            ["pasta"] = requestState.BasePath,
            ["lotes"] = result.Lots,
            ["arquivos"] = result.Files.Count,
            ["primeiros"] = new JsonArray(result.Files.Take(8).Select(requestState.ToRelativePath).ToArray()),
            ["alertas"] = new JsonArray(result.Problems.Select(DelegateCache.Default.KeyToNode).ToArray()),
            ["problemas"] = erros,
            ["simulacao"] = erros > 0
                ? $"Documentos emitidos a partir de dados incompletos: {ReurbText.Errors(erros)}"
                    + StringTable.GetString3338()
                : StringTable.GetString3336(),
        }));
    }
}
