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
    /// Lists lots with occupant counts and repeated CPFs; it reads the drawing only and writes
    /// nothing.
    /// </summary>
    static Task<ToolOutcome> ListLots2(ToolContext context)
    {
        var w = new LotListContext();
        Document n = context.Document;
        w.OccupantsByLot = LoadOccupancies(n);
        var p = ReurbContext.Of(n);
        var q = context.Args;
        // Any of "id", "can" or "layoutId" selects a single lot and makes the "quadra" filter
        // irrelevant.
        ReurbLot? r = q.Has("id") || q.Has("can") || q.Has("layoutId") ? ResolveTargetLot(context) : null;
        w.TargetQuadra = q.OptionalString("quadra");
        List<ReurbLot> t = r is null
            ? p.Ordered().Where(w.MatchesQuadra).ToList()
            : [r];
        // "max" only limits the lots serialized in "primeiros"; the counts cover every matched
        // lot. Values below 1 become 1 and above 500 become 500.
        var u = Math.Clamp(q.Int("max", 60), 1, 500);
        // The repeated-CPF summary always covers the whole nucleus, regardless of the lot or
        // quadra filter.
        var v = ReurbOccupancy.RepeatedCpf(n, (ReurbStore.Nucleus(n)
            ?? throw new ToolArgumentException(StringTable.GetString3175())).Item2);
        return Task.FromResult(ToolOutcome.Json(new JsonObject
        {
            ["lotes"] = t.Count,
            ["soConsequencia"] = t.Count(w.HasNoOccupants),
            ["cpfsRepetidos"] = new JsonArray(v.Select(DelegateCache.Default.CpfRepeatToJson).ToArray()),
            ["primeiros"] = new JsonArray(t.Take(u).Select(w.LotToJson).ToArray()),
            ["sugestao"] = StringTable.GetString3294(),
        }));
    }
    static Task<ToolOutcome> ExportFieldSheet(ToolContext context)
    {
        Document n = context.Document;
        var o = LoadOccupancies(n);
        IReadOnlyList<string> p = context.Host.Files?.AllowedFolders ?? [];
        // The drawing's folder wins over the allowed folders as the base; an unsaved drawing (null
        // or empty FilePath) falls back to the first allowed folder, and with neither the call
        // fails.
        string? q = n.FilePath is { Length: > 0 } r ? Path.GetDirectoryName(Path.GetFullPath(r)) : null;
        string s = q ?? p.FirstOrDefault()
            ?? throw new ToolArgumentException(StringTable.GetString3295());
        var t = context.Args.OptionalString("file")?.Trim();
        if (t is not null && t.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
        {
            throw new ToolArgumentException($"Caminho inválido: {t}.");
        }

        // Path.Combine returns the second argument unchanged when it is rooted, so an absolute
        // "file" bypasses the base folder here and is caught only by the folder check below.
        string u = Path.GetFullPath(t is { Length: > 0 }
            ? Path.Combine(s, t)
            : Path.Combine(s, Path.GetFileName(ReurbFieldSheet.DefaultPath(n, StringTable.GetString3296()))));

        // The extension test runs on the resolved full path, so trailing ".." segments or a bare
        // folder name are rejected here as well.
        if (!u.EndsWith(StringTable.GetString3296(), StringComparison.OrdinalIgnoreCase)
            && !u.EndsWith(StringTable.GetString3297(), StringComparison.OrdinalIgnoreCase))
        {
            throw new ToolArgumentException("O nome do arquivo precisa terminar por .csv ou .tsv.");
        }

        // The target must sit inside the drawing's own folder or inside one of the host's allowed
        // folders; when the drawing has no saved path only the allowed folders count.
        if ((q is null || !FileToolCatalog.IsWithinFolders(u, [q]))
            && !FileToolCatalog.IsWithinFolders(u, p))
        {
            throw new ToolArgumentException(StringTable.GetString103() + u + StringTable.GetString3299());
        }

        // A dry run returns after every argument and path check, so it reports the same errors a
        // real export would, but writes nothing.
        if (context.IsTrial)
        {
            return Task.FromResult(ToolOutcome.Json(new JsonObject
            {
                ["arquivo"] = u,
                ["simulacao"] = StringTable.GetString3300(),
            }));
        }

        try
        {
            ReurbSheets.Write(u, StringTable.GetString3301(),
                ReurbFieldSheet.Columns(), ReurbFieldSheet.Rows(n, o));
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
            throw new ToolArgumentException(StringTable.GetString3302() + x.Message);
        }

        return Task.FromResult(ToolOutcome.Json(new JsonObject
        {
            ["arquivo"] = u,
            ["lotes"] = ReurbStore.Lots(n).Count,
            ["registros"] = o.Sum(DelegateCache.Default.OccupantCount),
            ["simulacao"] = StringTable.GetString3303(),
        }));
    }
    static Task<ToolOutcome> ExportOnrPackage(ToolContext context)
    {
        Document n = context.Document;
        var o = ReurbStore.Nucleus(n)
            ?? throw new ToolArgumentException(StringTable.GetString3175());
        if (ReurbStore.Lots(n).Count == 0)
        {
            throw new ToolArgumentException(StringTable.GetString3304());
        }

        IReadOnlyList<string> p = context.Host.Files?.AllowedFolders ?? [];
        string? q = n.FilePath is { Length: > 0 } r ? Path.GetDirectoryName(Path.GetFullPath(r)) : null;
        string s = q ?? p.FirstOrDefault()
            ?? throw new ToolArgumentException(StringTable.GetString3305());
        var t = context.Args.OptionalString("file")?.Trim();
        if (t is not null && t.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
        {
            throw new ToolArgumentException($"Caminho inválido: {t}.");
        }

        // The "file" argument names the output folder here, not a file, so no extension is
        // enforced.
        string u = Path.GetFullPath(Path.Combine(s, t is { Length: > 0 }
            ? t
            : Path.GetFileName(ReurbOnrExport.DefaultFolder(n))));
        if ((q is null || !FileToolCatalog.IsWithinFolders(u, [q]))
            && !FileToolCatalog.IsWithinFolders(u, p))
        {
            throw new ToolArgumentException(StringTable.GetString103() + u + StringTable.GetString3299());
        }

        if (context.IsTrial)
        {
            return Task.FromResult(ToolOutcome.Json(new JsonObject
            {
                ["pasta"] = u,
                ["simulacao"] = StringTable.GetString3306(),
            }));
        }

        ReurbOnrExport.Result v;
        try
        {
            v = ReurbOnrExport.Write(n, u);
        }
        catch (Exception x) when (x is InvalidOperationException or IOException
            or UnauthorizedAccessException or ArgumentException)
        {
            throw new ToolArgumentException(StringTable.GetString3307() + x.Message);
        }

        // Verification results are reported rather than thrown, so a package whose shapefile or
        // GeoPackage fails the check still returns its file list.
        var (y, _) = ReurbOnrExport.VerifyShapefile(v.Folder);
        var (z, _) = ReurbOnrExport.VerifyGeoPackage(v.Folder);
        return Task.FromResult(ToolOutcome.Json(new JsonObject
        {
            ["pasta"] = v.Folder,
            ["lotes"] = v.Lots,
            ["srid"] = v.SrsId,
            ["geografico"] = v.Geographic,
            ["crs"] = v.CrsNote,
            ["enderecamento"] = StringTable.GetString3311(),
            ["shpOk"] = y,
            ["gpkgOk"] = z,
            ["arquivos"] = new JsonArray(v.Files.Select(DelegateCache.Default.FileNameOf).ToArray()),
            ["simulacao"] = $"{ReurbText.Lots(v.Lots)}{StringTable.GetString3314()}",
        }));
    }
    static Task<ToolOutcome> GenerateDocuments(ToolContext context)
    {
        var c = new DocumentRequestState();
        Document n = context.Document;
        _ = ReurbStore.Nucleus(n)
            ?? throw new ToolArgumentException(StringTable.GetString3175());
        c.JsonObject = context.Args.Raw["options"] as JsonObject ?? new JsonObject();
        List<string> p = c.ReadStringList("docs", DefaultDocumentKinds);
        // An excluded kind is reported before unknown kinds, so a request holding both gets the
        // exclusion error.
        if (p.FirstOrDefault(DelegateCache.Default.IsExcludedKey) is { } q)
        {
            throw new ToolArgumentException(StringTable.GetString3316());
        }

        if (p.FirstOrDefault(DelegateCache.Default.IsNotListed) is { } r)
        {
            throw new ToolArgumentException($"Documento desconhecido: {r}. Opções:" +
                $" {string.Join(StringTable.GetString205(), RequiredKeyNames)}.");
        }

        List<string> s = c.ReadStringList("formats", [StringTable.GetString3320(), StringTable.GetString2960()]);
        List<ReurbLot> t = ReurbStore.Lots(n);
        IReadOnlyCollection<ulong>? u = null;
        // Explicit "pelrimex" take precedence over "quadra"; non-polyline entities and polylines that
        // are not lots are dropped silently.
        if (context.Args.Has("pelrimex"))
        {
            u = context.Args.Entities(n, "pelrimex", context.Limits.MaxEntitiesPerCall)
                .OfType<Polyline>()
                .Select(ReurbStore.LotOf)
                .Where(DelegateCache.Default.LotIsPresent)
                .Select(DelegateCache.Default.LotHandle)
                .ToList();
        }
        else
        {
            var f = new LotFilterState();
            f.QuadraName = context.Args.OptionalString("quadra")?.Trim();
            if (!string.IsNullOrEmpty(f.QuadraName))
            {
                u = t.Where(f.InQuadra)
                    .Select(DelegateCache.Default.LotPolylineHandle).ToList();
            }
        }

        // A null set means all lots; an empty set means the selection matched nothing and is
        // rejected rather than read as all lots.
        if (u is not null && u.Count == 0)
        {
            throw new ToolArgumentException(StringTable.GetString3321());
        }

        IReadOnlyList<string> w = context.Host.Files?.AllowedFolders ?? [];
        string? x = n.FilePath is { Length: > 0 } y ? Path.GetDirectoryName(Path.GetFullPath(y)) : null;
        string z = x ?? w.FirstOrDefault()
            ?? throw new ToolArgumentException(StringTable.GetString3305());
        var aa = context.Args.OptionalString("file")?.Trim();
        if (aa is not null && aa.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
        {
            throw new ToolArgumentException($"Caminho inválido: {aa}.");
        }

        c.BasePath = Path.GetFullPath(Path.Combine(z, aa is { Length: > 0 }
            ? aa
            : Path.GetFileName(ReurbDocumentsCommand.DefaultFolder(n))));
        if ((x is null || !FileToolCatalog.IsWithinFolders(c.BasePath, [x]))
            && !FileToolCatalog.IsWithinFolders(c.BasePath, w))
        {
            throw new ToolArgumentException(StringTable.GetString103() + c.BasePath + StringTable.GetString3299());
        }

            var ab = new ReurbDocRequest
            {
                Folder = c.BasePath,
                Lots = u,
                LotMemorials = p.Contains(StringTable.GetString3322()),
                LotPlans = p.Contains(StringTable.GetString3323()),
                PerimeterMemorial = p.Contains("perimeter"),
                StreetMemorials = p.Contains(StringTable.GetString3164()),
                PublicAreaMemorials = p.Contains(StringTable.GetString3324()),
                GeneralPlan = p.Contains(StringTable.GetString3325()),
                RegistrationPlan = p.Contains(StringTable.GetString3326()),
                AreaTable = p.Contains(StringTable.GetString3168()),
                Docx = s.Contains(StringTable.GetString3320()),
                Pdf = s.Contains(StringTable.GetString2960()),
                LotDwg = p.Contains(StringTable.GetString2068()),
                Dwg = new PlanDwgOptions(
                (c.JsonObject["scale"]?.GetValue<string>() == StringTable.GetString3328() ? StringTable.GetString3328() : StringTable.GetString3329()),
                c.JsonObject["addressLabels"]?.GetValue<bool>() ?? false)
            };
        // Errors from the consistency check do not block generation; their count only changes the
        // final message.
        int erros = ReurbContext.Of(n).Check().Count(DelegateCache.Default.IssueIsError);
        // With no selection the target count is every lot in the drawing.
        int alvo = u?.Count ?? t.Count;

        if (context.IsTrial)
        {
            return Task.FromResult(ToolOutcome.Json(new JsonObject
            {
                ["pasta"] = c.BasePath,
                ["lotes"] = alvo,
                ["simulacao"] = $"Serão emitidos os documentos ({string.Join(StringTable.GetString205(), p)})" +
                    $" e os formatos ({string.Join(StringTable.GetString323(), s)}) para {ReurbText.Lots(alvo)}" +
                    StringTable.GetString165(),
            }));
        }

        ReurbDocResult bc;
        try
        {
            bc = ReurbDocuments.Run(ReurbDocuments.Prepare(n, ab, null, null), null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new ToolArgumentException(StringTable.GetString3333() + ex.Message);
        }

        return Task.FromResult(ToolOutcome.Json(new JsonObject
        {
            ["pasta"] = c.BasePath,
            ["lotes"] = bc.Lots,
            ["arquivos"] = bc.Files.Count,
            ["primeiros"] = new JsonArray(bc.Files.Take(8).Select(c.ToRelativePath).ToArray()),
            ["alertas"] = new JsonArray(bc.Problems.Select(DelegateCache.Default.KeyToNode).ToArray()),
            ["problemas"] = erros,
            ["simulacao"] = erros > 0
                ? $"Documentos emitidos a partir de dados incompletos: {ReurbText.Errors(erros)}"
                    + StringTable.GetString3338()
                : StringTable.GetString3336(),
        }));
    }
}
