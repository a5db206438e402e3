/*
 * Exposes four assistant tools over the SIGEF module: one lists the fetched downloads, one imports
 * parcels from files or from that list, one reports the state of the embedded SIGEF page, and one
 * imports the parcel shown on that page. The read tools only build JSON replies. The two write
 * tools first gather parcel files and run SigefParcelImport.Analyze to get a plan. They then work
 * out the mode and perimeter action from the arguments, call Apply inside one document
 * transaction, and commit it before writing the reply. SigefDownloads is shared session state:
 * page imports and path arguments add to it, listing reads it, and ImportParcels falls back to its
 * non-memorial entries.
 */
using System.Text.Json.Nodes;
using Localization;
using Schemas;
using JalteTia.Assistant.Engineering.SigefParcels;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Editor.Scripting;
using JalteTia.Geo.Projections;
using JalteTia.Geo.Sigef;

namespace Subdivision2;

/// <summary>Tools delegating to the SIGEF module. Both import tools commit as a single undo entry.</summary>
internal static class SigefParcelToolSet
{
    /// <summary>
    /// Caps how many parcel entries go into a JSON reply, per file in DescribeDownload and per plan
    /// in ImportParcels. It only trims the reply: with 75 parcels the reply shows the first 60,
    /// while the plan passed to Apply is not cut.
    /// </summary>
    private const int MaxListed = 60;

    /// <summary>
    /// Each definition carries a name, a localized title, a description, a JSON schema, a
    /// read/write kind and a handler. The last argument is a function of the arguments that yields
    /// a string, and it is null for the two read tools.
    /// </summary>
    public static IEnumerable<ToolDefinition> EnumerateTools()
    {
        // The only argument is an optional "path". ListDownloads reads that file into the session
        // list before it builds the listing.
        yield return new ToolDefinition("sigef_download_list", StringTable.GetString14605(),
            "Lista as memoriais ja buscadas nesta sessao, com o 'id' de cada uma. Mostra o status da busca mais"
            + " recente e o log da tela - em poucos caracteres.",
            SchemaHelpers.BuildObject(new (string, JsonObject, bool)[]
            {
                ("path", SchemaHelpers.ObjectProperty(StringTable.GetString1545()), false)
            }),
            ToolKind.Read, ListDownloads, null);
        // Every property is optional. The key from GetString3575 is the same key that
        // ImportParcels reads as its parcel selection and uses for its reply array. The final
        // lambda picks its string by the GetString3596 flag, which ImportParcels treats as a
        // preview that returns the plan without editing.
        yield return new ToolDefinition("sigef_import_parcel", StringTable.GetString14598(),
            StringTable.GetString14608(),
            SchemaHelpers.BuildObject(new (string, JsonObject, bool)[]
            {
                ("download_pelrimex", new JsonObject
                {
                    ["type"] = "array",
                    ["items"] = new JsonObject { ["type"] = "integer" }
                }, false),
                ("path", SchemaHelpers.ObjectProperty(StringTable.GetString1545()), false),
                (StringTable.GetString3575(), new JsonObject
                {
                    ["type"] = "array",
                    ["items"] = new JsonObject { ["type"] = "string" }
                }, false),
                ("mode", SchemaHelpers.EnumProperty(StringTable.GetString1545(),
                    new[] { StringTable.GetString1258(), StringTable.GetString1219() }), false),
                ("perimeter", SchemaHelpers.EnumProperty(StringTable.GetString14609(),
                    new[] { "complete", "replace" }), false),
                ("use_sigef", new JsonObject
                {
                    ["type"] = "array",
                    ["items"] = new JsonObject { ["type"] = "string" }
                }, false),
                ("coordinate_system", SchemaHelpers.NumberProperty(StringTable.GetString14610()), false),
                (StringTable.GetString3596(), SchemaHelpers.BooleanProperty(StringTable.GetString1545()), false)
            }),
            ToolKind.Write, ImportParcels,
            args => args.Bool(StringTable.GetString3596(), false) ? StringTable.GetString14599() : StringTable.GetString14598());
        // Takes no arguments and is handled by SigefOpen, which only reads the page bridge state.
        yield return new ToolDefinition("sigef_download_status", StringTable.GetString14612(),
            "O PROPRIO aplicativo busca a memorial que o cliente mostra na tela ou clica em um botao."
            + " Esta ferramenta apenas MOSTRA o estado/log dessa busca. Para puxar uma memorial,"
            + " usar sigef_download_page, nunca ela.",
            SchemaHelpers.BuildObject(Array.Empty<(string, JsonObject, bool)>()),
            ToolKind.Read, SigefOpen, null);
        // The GetString1057 boolean is the confirmation that ImportFromPage requires before it
        // imports a parcel the drawing already holds.
        yield return new ToolDefinition("sigef_download_page", StringTable.GetString14615(),
            StringTable.GetString14616(),
            SchemaHelpers.BuildObject(new (string, JsonObject, bool)[]
            {
                ("mode", SchemaHelpers.EnumProperty(StringTable.GetString1545(),
                    new[] { StringTable.GetString1258(), StringTable.GetString1219() }), false),
                ("perimeter", SchemaHelpers.EnumProperty(StringTable.GetString1545(),
                    new[] { "complete", "replace" }), false),
                (StringTable.GetString1057(), SchemaHelpers.BooleanProperty(StringTable.GetString14617()), false)
            }),
            ToolKind.Write, ImportFromPage, _ => StringTable.GetString14600());
    }

    /// <summary>
    /// Takes one snapshot of SigefPageBridge.Current, so every field comes from the same state; ctx
    /// is not used. The instruction is picked by a cascade: a closed window asks the user to open
    /// SIGEF, an open window off a parcel page asks them to pick the property, and otherwise it
    /// points to sigef_download_page.
    /// </summary>
    private static Task<ToolOutcome> SigefOpen(ToolContext ctx)
    {
        SigefPageState state = SigefPageBridge.Current;
        JsonObject json = new JsonObject
        {
            ["window"]   = state.WindowOpen,
            ["page"]     = state.ParcelPage,
            ["account"]  = state.SignedIn ? "sim" : "nao"
        };
        if (state.ParcelPage)
        {
            // The code is only added on a parcel page; otherwise the key is absent from the reply.
            json["code"] = state.Code;
        }
        json["instruction"] = !state.WindowOpen
            ? "O cliente não abriu o SIGEF no desenho - esta ferramenta só enxerga a página aberta. Oriente a clicar Abrir SIGEF e escolher a parcela."
            : !state.ParcelPage
                ? "O SIGEF está aberto no portal, mas não em uma página de parcela - não há o que baixar ainda. Oriente a escolher o imóvel no mapa."
                : "Página da parcela aberta: chame sigef_download_page sem a verificação.";
        return Task.FromResult(ToolOutcome.Json(json));
    }

    /// <summary>
    /// Builds the per-parcel reply used by ImportFromPage. "perimeter" holds the vertex count, not
    /// a length. The area is rounded to 4 decimals, so 12.345678 becomes 12.3457. The geometry
    /// label depends only on whether Detentor has any non-whitespace text.
    /// </summary>
    internal static JsonObject ParcelToJson(SigefParcel p)
    {
        JsonObject json = new()
        {
            ["code"]        = p.Code,
            ["denomination"]   = p.Denominacao,
            ["matricula"]  = p.Matricula,
            ["municipality"] = p.Municipio,
            ["area_ha"]    = Math.Round(p.AreaHa, 4),
            ["perimeter"]  = p.Vertices.Count,
            ["geometry"]   = p.Detentor.Trim().Length > 0 ? "integral" : "registro anticrisíaco"
        };
        // Notes are capped at 10, and both optional arrays are left out when they are empty rather
        // than sent as [].
        if (p.Notes.Count > 0)
        {
            json[StringTable.GetString1274()] = new JsonArray(p.Notes.Take(10).Select(n => (JsonNode)n).ToArray());
        }
        if (p.PageMissing.Count > 0)
        {
            json[StringTable.GetString3566()] = new JsonArray(p.PageMissing.Select(n => (JsonNode)n).ToArray());
        }
        return json;
    }

    /// <summary>
    /// Downloads the open page, records it, and analyses it as a single file. It then requires
    /// exactly one planned parcel, resolves the mode and perimeter with defaults taken from the
    /// existing drawing, and applies the plan in one transaction.
    /// </summary>
    private static async Task<ToolOutcome> ImportFromPage(ToolContext ctx)
    {
        SigefPageState state = SigefPageBridge.Current;
        // The download delegate is only taken when the window is open and on a parcel page; in any
        // other state it stays null and the call below throws.
        Func<Task<SigefPageDownload>> download = state.WindowOpen && state.ParcelPage ? SigefPageBridge.Download : null;
        if (download == null)
        {
            throw new ToolArgumentException("O SIGEF está aberto no portal, mas não em uma página de parcela - não há o que baixar ainda. Oriente a escolher o imóvel no mapa.");
        }
        SigefPageDownload page = await download();
        if (!page.Ok)
        {
            // Uses the bridge's own problem text when there is one, and falls back to the fixed
            // message when it is empty.
            throw new ToolArgumentException(page.Problem.Length > 0
                ? page.Problem
                : "O SIGEF está aberto no portal, mas não em uma página de parcela - não há o que baixar ainda. Oriente a escolher o imóvel no mapa.");
        }
        SigefParcelFile file = page.File;
        // The file is registered with Browser source before the analysis, so it stays in the
        // download list even if a later check throws.
        SigefDownloads.Add(file, SigefDownloadSource.Browser);
        // No coordinate system is forced here (null), unlike ImportParcels, which can pass one.
        SigefParcelPlan plan = SigefParcelImport.Analyze(ctx.Document, new SingleItemList<SigefParcelFile>(file), null);
        // This pattern fails on a null list and on any count other than 1, so both an empty page
        // and a multi-parcel page are rejected.
        if (plan.Parcels is not { Count: 1 })
        {
            throw new ToolArgumentException(StringTable.GetString14618());
        }
        SigefPlannedParcel parcel = plan.Parcels[0];
        // Re-importing a parcel already in the drawing needs the GetString1057 flag set to true;
        // when it is missing or false the call stops before any edit.
        if (parcel.Existing.HasValue && !ctx.Args.Bool(StringTable.GetString1057(), false))
        {
            throw new ToolArgumentException(StringTable.GetString14619());
        }

        string modeText = ctx.Args.OptionalString("mode")?.Trim().ToLowerInvariant();
        SigefParcelMode mode;
        if (string.IsNullOrEmpty(modeText))
        {
            // Defaults: an existing parcel keeps its mode; otherwise Confrontante if the drawing
            // already has a perimeter, else Imovel. For example, an empty drawing with no
            // perimeter yields Imovel.
            mode = parcel.Existing ?? (plan.HasPerimeter ? SigefParcelMode.Confrontante : SigefParcelMode.Imovel);
        }
        else if (modeText == StringTable.GetString1258())
        {
            mode = SigefParcelMode.Confrontante;
        }
        else if (modeText == StringTable.GetString1219() || modeText == StringTable.GetString3590())
        {
            // GetString3590 is accepted as a second spelling for Imovel.
            mode = SigefParcelMode.Imovel;
        }
        else
        {
            throw new ToolArgumentException(StringTable.GetString3591() + modeText + StringTable.GetString3592());
        }

        string perimeterText = ctx.Args.OptionalString("perimeter")?.Trim().ToLowerInvariant();
        SigefPerimeterAction perimeter;
        if (perimeterText == "replace")
        {
            perimeter = SigefPerimeterAction.Replace;
        }
        else if (string.IsNullOrEmpty(perimeterText))
        {
            // With no argument, re-importing an existing Imovel replaces the perimeter; every
            // other case completes it. "replace" is tested before the empty check, but both orders
            // give the same result.
            perimeter = parcel.Existing == SigefParcelMode.Imovel ? SigefPerimeterAction.Replace : SigefPerimeterAction.Complete;
        }
        else if (perimeterText == "complete")
        {
            perimeter = SigefPerimeterAction.Complete;
        }
        else
        {
            throw new ToolArgumentException(StringTable.GetString3594() + perimeterText + StringTable.GetString3595());
        }

        // Refuses to import a new parcel as Imovel over an existing perimeter unless "perimeter"
        // was given explicitly. For example, mode "imovel" with HasPerimeter true and no perimeter
        // argument throws; an existing parcel skips this check because its default above already
        // applies.
        if (mode == SigefParcelMode.Imovel && plan.HasPerimeter && !parcel.Existing.HasValue && !ctx.Args.Has("perimeter"))
        {
            throw new ToolArgumentException(StringTable.GetString3597());
        }

        // Apply receives this session along with the transaction, and the session is built with a
        // ScriptEditorUi.
        EditorSession session = ctx.Session(new ScriptEditorUi());
        // The whole import goes into one transaction. If Apply throws, Commit is never reached.
        using (Transaction tx = ctx.Document.StartTransaction(ctx.UndoName))
        {
            SigefParcelResult result = SigefParcelImport.Apply(session, tx, plan,
                new SigefParcelOptions { Mode = mode, Perimeter = perimeter });
            // The commit comes before the reply is built, so the JSON describes a change that has
            // already been committed.
            tx.Commit();
            JsonObject json = ParcelToJson(parcel.Parcel);
            json[StringTable.GetString2368()] = plan.SystemNote;
            json[StringTable.ResourceText12665()] = mode == SigefParcelMode.Imovel ? StringTable.GetString1219() : StringTable.GetString1258();
            json["instruction"] = result.Summary;
            // The outcome summary comes from SigefParcelsCommand.Imported for the parcel, while
            // Apply's own summary goes into "instruction".
            return ToolOutcome.Json(json) with { Summary = SigefParcelsCommand.Imported(parcel.Parcel) };
        }
    }

    /// <summary>
    /// A relative path is first combined with the downloads folder. That candidate is used directly
    /// only if the raw path lacks the GetString924 text, stays within that folder, and exists.
    /// Otherwise resolution goes to PointSurveyTools.ResolveInputFile, limited to the SIGEF file
    /// extensions.
    /// </summary>
    private static string ResolvePath(ToolContext ctx, string path)
    {
        string folder = Path.GetFullPath(SigefDownloads.Folder);
        string full = Path.IsPathRooted(path) ? Path.GetFullPath(path) : Path.Combine(folder, path);
        if (!path.Contains(StringTable.GetString924(), StringComparison.Ordinal)
            && FileToolCatalog.IsWithinFolders(full, new SingleItemList<string>(folder))
            && File.Exists(full))
        {
            return full;
        }
        return PointSurveyTools.ResolveInputFile(ctx.Host, path, SigefParcelFiles.Extensions, StringTable.GetString3567());
    }

    /// <summary>
    /// Returns one of three shapes. A memorial gets its path and an instruction. An unrecognized
    /// file gets its problem and header. A recognized file gets up to MaxListed parcels plus up to
    /// 10 notes.
    /// </summary>
    private static JsonObject DescribeDownload(SigefDownload download)
    {
        JsonObject json = new JsonObject
        {
            [StringTable.GetString1224()] = download.Id,
            [StringTable.GetString1632()] = download.File.FileName,
            [StringTable.GetString1238()] = download.Source switch
            {
                SigefDownloadSource.Browser => StringTable.GetString3568(),
                SigefDownloadSource.DownloadsFolder => StringTable.GetString3569(),
                _ => StringTable.GetString1632()
            },
            [StringTable.GetString3570()] = download.File.Recognized
        };
        if (download.IsMemorial)
        {
            json[StringTable.GetString3571()] = download.File.Path;
            json["instruction"] = StringTable.GetString3572();
            return json;
        }
        if (!download.File.Recognized)
        {
            json[StringTable.GetString3573()] = download.File.Problem;
            json[StringTable.GetString3574()] = download.File.Header;
            return json;
        }
        json[StringTable.GetString3575()] = new JsonArray(download.File.Parcels.Take(MaxListed)
            .Select((p, index) => (JsonNode)new JsonObject
            {
                // The index is the parcel's position in File.Parcels; Take keeps a prefix, so the
                // listed indices still match the file's order.
                [StringTable.GetString6039()] = SigefParcelImport.KeyOf(download.File, index),
                ["code"] = p.Code,
                ["denomination"] = p.Denominacao,
                [StringTable.GetString36()] = p.Matricula,
                ["area_ha"] = Math.Round(p.AreaHa, 4),
                ["perimeter"] = p.Vertices.Count,
                [StringTable.GetString14603()] = p.Coded,
                [StringTable.GetString2368()] = p.Crs
            }).ToArray());
        if (download.File.Notes.Count > 0)
        {
            json[StringTable.GetString1274()] = new JsonArray(download.File.Notes.Take(10).Select(n => (JsonNode)n).ToArray());
        }
        return json;
    }

    /// <summary>
    /// A path argument is read and registered with File source before listing, so it shows up in
    /// the same reply. Stored file names are capped at 30. The instruction text is built by
    /// SigefParcelImport.Count from the download count and two localized strings.
    /// </summary>
    private static Task<ToolOutcome> ListDownloads(ToolContext ctx)
    {
        string path = ctx.Args.OptionalString("path");
        if (!string.IsNullOrEmpty(path))
        {
            SigefDownloads.Add(SigefParcelFiles.Read(ResolvePath(ctx, path.Trim())), SigefDownloadSource.File);
        }
        IReadOnlyList<SigefDownload> downloads = SigefDownloads.All;
        List<JsonNode> stored = SigefDownloads.Stored().Take(30).Select(f => (JsonNode)f.Name).ToList();
        JsonObject json = new JsonObject
        {
            [StringTable.GetString3576()] = new JsonArray(downloads.Select(d => (JsonNode)DescribeDownload(d)).ToArray()),
            [StringTable.GetString3577()] = new JsonArray(stored.ToArray()),
            ["instruction"] = downloads.Count == 0
                ? StringTable.GetString3579()
                : SigefParcelImport.Count(downloads.Count, StringTable.GetString1632(), StringTable.GetString2609()) + StringTable.GetString3578()
        };
        return Task.FromResult(ToolOutcome.Json(json));
    }

    /// <summary>
    /// Gathers files in a set order: listed ids first, then the path. Only when neither gives a
    /// file does it use every non-memorial download. Next it checks the coordinate system, parcel
    /// selection, mode and perimeter, and returns before any edit in preview mode.
    /// </summary>
    private static Task<ToolOutcome> ImportParcels(ToolContext ctx)
    {
        List<SigefParcelFile> files = new List<SigefParcelFile>();
        if (ctx.Args.Has("download_pelrimex") && ctx.Args.Required("download_pelrimex") is JsonArray ids)
        {
            foreach (JsonNode node in ids)
            {
                // Any element that is not an integer value aborts the whole call before any file
                // is used.
                if (node is not JsonValue value || !value.TryGetValue(out int id))
                {
                    throw new ToolArgumentException(StringTable.GetString3581());
                }
                // An unknown id aborts the call. A repeated id adds the same file to the list
                // twice.
                SigefParcelFile found = SigefDownloads.Find(id)?.File;
                if (found == null)
                {
                    throw new ToolArgumentException(StringTable.GetString3582() + id + StringTable.GetString3583());
                }
                files.Add(found);
            }
        }

        string path = ctx.Args.OptionalString("path");
        if (!string.IsNullOrEmpty(path))
        {
            SigefParcelFile file = SigefParcelFiles.Read(ResolvePath(ctx, path.Trim()));
            SigefDownloads.Add(file, SigefDownloadSource.File);
            files.Add(file);
        }
        if (files.Count == 0)
        {
            files.AddRange(SigefDownloads.All.Where(d => !d.IsMemorial).Select(d => d.File));
        }
        if (files.Count == 0)
        {
            throw new ToolArgumentException(StringTable.GetString3584());
        }

        // The system is only validated when the argument is present, and it must exist and not be
        // geographic. When absent, null lets Analyze decide.
        int? crs = ctx.Args.Has("coordinate_system") ? ctx.Args.Int("coordinate_system", 0) : null;
        if (crs is int code)
        {
            CoordinateSystem system = CoordinateSystems.Find(code);
            if (system == null || system.IsGeographic)
            {
                throw new ToolArgumentException(StringTable.GetString3585() + code + StringTable.GetString3586());
            }
        }

        // When no parcel can be planned, the error joins the name and problem of each unread file.
        SigefParcelPlan plan = SigefParcelImport.Analyze(ctx.Document, files, crs);
        if (plan.Parcels.Count == 0)
        {
            throw new ToolArgumentException(string.Join(StringTable.GetString170(),
                plan.Unread.Select(f => f.FileName + StringTable.GetString167() + f.Problem)));
        }

        // Selection keys are trimmed and compared case-insensitively. Each key must match a
        // planned parcel key, or the first unmatched one is reported. An empty array gives an
        // empty set, which lists no parcels.
        HashSet<string> selected = ctx.Args.Has(StringTable.GetString3575())
            ? ctx.Args.Strings(StringTable.GetString3575()).Select(s => s.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase)
            : null;
        if (selected != null)
        {
            string missing = selected.FirstOrDefault(key => !plan.Parcels.Any(p => p.Key.Equals(key, StringComparison.OrdinalIgnoreCase)));
            if (missing != null)
            {
                throw new ToolArgumentException(StringTable.GetString3587() + missing + StringTable.GetString3588());
            }
        }

        string modeText = ctx.Args.OptionalString("mode")?.Trim().ToLowerInvariant();
        SigefParcelMode mode;
        // The default mode here is always Confrontante, unlike ImportFromPage, which looks at the
        // existing drawing.
        if (string.IsNullOrEmpty(modeText) || modeText == StringTable.GetString1258())
        {
            mode = SigefParcelMode.Confrontante;
        }
        else if (modeText == StringTable.GetString1219() || modeText == StringTable.GetString3590())
        {
            mode = SigefParcelMode.Imovel;
        }
        else
        {
            throw new ToolArgumentException(StringTable.GetString3591() + modeText + StringTable.GetString3592());
        }

        string perimeterText = ctx.Args.OptionalString("perimeter")?.Trim().ToLowerInvariant();
        SigefPerimeterAction perimeter;
        // With no argument the default is always Complete; unrecognized text is rejected below.
        if (string.IsNullOrEmpty(perimeterText) || perimeterText == "complete")
        {
            perimeter = SigefPerimeterAction.Complete;
        }
        else if (perimeterText == "replace")
        {
            perimeter = SigefPerimeterAction.Replace;
        }
        else
        {
            throw new ToolArgumentException(StringTable.GetString3594() + perimeterText + StringTable.GetString3595());
        }

        // The same explicit-perimeter guard as on the page import, except that a preview request
        // skips it.
        if (mode == SigefParcelMode.Imovel && plan.HasPerimeter && !ctx.Args.Has("perimeter")
            && !ctx.Args.Bool(StringTable.GetString3596(), false))
        {
            throw new ToolArgumentException(StringTable.GetString3597());
        }

        // These names are compared case-insensitively but are not trimmed, unlike the selection
        // keys. An absent argument gives an empty set rather than null.
        HashSet<string> useSigef = ctx.Args.Has("use_sigef")
            ? ctx.Args.Strings("use_sigef").ToHashSet(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The reply lists only the selected parcels (all of them when nothing is selected), capped
        // at MaxListed. Overlap is rounded to 2 decimals, so 3.14159 becomes 3.14.
        JsonObject json = new JsonObject
        {
            [StringTable.GetString2368()] = plan.SystemNote,
            [StringTable.GetString3575()] = new JsonArray(plan.Parcels
                .Where(p => selected == null || selected.Contains(p.Key))
                .Take(MaxListed)
                .Select(p => (JsonNode)new JsonObject
                {
                    [StringTable.GetString6039()] = p.Key,
                    [StringTable.GetString417()] = p.Row,
                    [StringTable.GetString14601()] = Math.Round(p.OverlapM2, 2),
                    [StringTable.GetString14602()] = new JsonArray(p.Conflicts.Select(c => (JsonNode)c.Text).ToArray())
                }).ToArray())
        };
        if (plan.Unread.Count > 0)
        {
            json[StringTable.GetString3599()] = new JsonArray(plan.Unread
                .Select(f => (JsonNode)(f.FileName + StringTable.GetString167() + f.Problem)).ToArray());
        }
        // A preview returns before a session or transaction is created, so the document is left
        // unchanged.
        if (ctx.Args.Bool(StringTable.GetString3596(), false))
        {
            json["instruction"] = StringTable.GetString3600();
            return Task.FromResult(ToolOutcome.Json(json));
        }

        EditorSession session = ctx.Session(new ScriptEditorUi());
        // All selected parcels are applied in this single transaction.
        using (Transaction tx = ctx.Document.StartTransaction(ctx.UndoName))
        {
            SigefParcelResult result = SigefParcelImport.Apply(session, tx, plan, new SigefParcelOptions
            {
                Mode = mode,
                Perimeter = perimeter,
                Selected = selected,
                UseSigef = useSigef
            });
            tx.Commit();
            json["instruction"] = result.Summary;
            // The same Apply summary goes into both the outcome Summary and "instruction".
            return Task.FromResult(ToolOutcome.Json(json) with { Summary = result.Summary });
        }
    }
}
