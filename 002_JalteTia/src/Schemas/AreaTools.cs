/*
 * Exposes area lookups as four assistant tools: a catalogue listing, a search, an import and an
 * overlap check. Tools registers each one with its argument schema, kind and handler. The handlers
 * read their arguments from the ToolContext and validate them up front, throwing
 * ToolArgumentException on bad input. They then query the area web service through the shared
 * Client and answer with a JSON object that carries a short summary text. Search and overlap share
 * the same per-layer, per-state fetch loop and the span limit from AreaCell.MaxSpanDegrees(12),
 * and import is the only handler that changes the document, inside one transaction.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Areas;
using JalteTia.Assistant.Engineering.SigefParcels;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor.Scripting;
using JalteTia.Geo;
using JalteTia.Geo.Areas;
using L = Localization;

namespace Schemas;

/// <summary>Ferramentas MCP da consulta de áreas: <see cref="AreaClient"/>, <see cref="AreaCatalog"/> e
/// <see cref="AreaWfs"/>.</summary>
internal static class AreaTools
{
    public const string OpenWindowHint = "Abra a janela Consultar áreas e aproxime do lugar";

    /// <summary>Cliente do WFS — injetável; sem substituto, o real.</summary>
    private static readonly Lazy<AreaClient> Live = new(() => new AreaClient());
    /// <summary>
    /// When set, this replaces the live client for every later handler call, because Client reads
    /// it on each access. Setting it back to null returns to the real client, which is created
    /// lazily on first use.
    /// </summary>
    internal static AreaClient? ClientOverride { get; set; }
    private static AreaClient Client => ClientOverride ?? Live.Value;

    /// <summary>A extensão do desenho, em graus, com margem de 10% (no mínimo 0,002°). Sem
    /// georreferência ou sem extensão, nula.</summary>
    internal static GeoBox? ComputeDocumentBounds(Document document)
    {
        // GeoSgl.Converter returns a function from drawing coordinates to a tuple; below, the
        // tuple's second item becomes the longitude and its first item the latitude.
        var toGeo = GeoSgl.Converter(document);
        var extents = document.ComputeExtents();
        // Either a missing converter or an empty drawing yields null, and callers turn that into
        // their own argument error.
        if (toGeo is null || extents.IsEmpty) return null;

        // All four corners are converted, not just min and max, so the box still encloses the
        // drawing if the conversion skews the rectangle. GeoBox.Of then bounds all four points.
        var corners = new[] { extents.Min, new Vector3d(extents.Max.X, extents.Min.Y, 0), extents.Max,
                              new Vector3d(extents.Min.X, extents.Max.Y, 0) }
            .Select(v => toGeo(v))
            .Select(x => new LonLat(x.Item2, x.Item1))
            .ToList();
        var box = GeoBox.Of(corners);
        // Example: a box 0.05° wide and 0.03° high gives a pad of 0.005°. A 0.01° box would give
        // 0.001°, so the 0.002° floor applies instead.
        double pad = Math.Max(Math.Max(box.Width, box.Height) * 0.1, 0.002);
        return box.Grow(pad);
    }

    /// <summary>As ferramentas: catálogo, busca, importação e sobreposição.</summary>
    public static IEnumerable<ToolDefinition> Tools()
    {
        // Catalogue tool: it takes no arguments and is read-only.
        yield return new ToolDefinition(
            L.StringTable.CWc(), L.StringTable.CWD(), L.StringTable.CWd(),
            SchemaHelpers.BuildObject([]),
            ToolKind.Read,
            CatalogAsync,
            null);

        // Search tool: a code string, a list of layer ids and a themes flag, all optional.
        // SearchAsync enforces that the flag needs the code.
        yield return new ToolDefinition(
            L.StringTable.CWE(), L.StringTable.CWe(), L.StringTable.CWF(),
            SchemaHelpers.BuildObject([
                (L.StringTable.kh(), SchemaHelpers.ObjectProperty(L.StringTable.os()), false),
                (L.StringTable.dV(), new JsonObject
                {
                    [L.StringTable.GetString991()] = L.StringTable.GetString1001(),
                    [L.StringTable.GetString1003()] = new JsonObject { [L.StringTable.GetString991()] = L.StringTable.GetString998() },
                }, false),
                (L.StringTable.kG(), SchemaHelpers.BooleanProperty(L.StringTable.os()), false),
            ]),
            ToolKind.Read,
            SearchAsync,
            null);

        // Import tool, the only write tool. The list of codes is the single required argument
        // (flag true), followed by the mode and perimeter enums, the replace flag, the numeric
        // limit and the theme list. The last constructor argument is a function that returns one
        // fixed text whatever it is given.
        yield return new ToolDefinition(
            L.StringTable.GZ(), L.StringTable.CWf(), L.StringTable.CWG(),
            SchemaHelpers.BuildObject([
                (L.StringTable.adc(), new JsonObject
                {
                    [L.StringTable.GetString991()] = L.StringTable.GetString1001(),
                    [L.StringTable.GetString1003()] = new JsonObject { [L.StringTable.GetString991()] = L.StringTable.GetString998() },
                }, true),
                (L.StringTable.aia(), SchemaHelpers.EnumProperty(L.StringTable.os(), [L.StringTable.ais(), L.StringTable.MF(), L.StringTable.ll()]), false),
                (L.StringTable.GetString39(), SchemaHelpers.EnumProperty(L.StringTable.os(), [L.StringTable.aic(), L.StringTable.aDr()]), false),
                (L.StringTable.GetString1057(), SchemaHelpers.BooleanProperty(L.StringTable.os()), false),
                (L.StringTable.aGo(), SchemaHelpers.NumberProperty(L.StringTable.CWg()), false),
                (L.StringTable.kG(), new JsonObject
                {
                    [L.StringTable.GetString991()] = L.StringTable.GetString1001(),
                    [L.StringTable.GetString1003()] = new JsonObject { [L.StringTable.GetString991()] = L.StringTable.GetString998() },
                }, false),
            ]),
            ToolKind.Write,
            ImportAsync,
            _ => L.StringTable.Cvz());

        // Overlap tool: entity handles, layer ids and the numeric threshold, all optional.
        yield return new ToolDefinition(
            L.StringTable.gA(), L.StringTable.CWH(), L.StringTable.CWh(),
            SchemaHelpers.BuildObject([
                (L.StringTable.GetString244(), new JsonObject
                {
                    [L.StringTable.GetString991()] = L.StringTable.GetString1001(),
                    [L.StringTable.GetString1003()] = new JsonObject { [L.StringTable.GetString991()] = L.StringTable.GetString998() },
                }, false),
                (L.StringTable.dV(), new JsonObject
                {
                    [L.StringTable.GetString991()] = L.StringTable.GetString1001(),
                    [L.StringTable.GetString1003()] = new JsonObject { [L.StringTable.GetString991()] = L.StringTable.GetString998() },
                }, false),
                (L.StringTable.aGo(), SchemaHelpers.NumberProperty(L.StringTable.os()), false),
            ]),
            ToolKind.Read,
            OverlapAsync,
            null);
    }

    /// <summary>Uma sobreposição: a feição, a área comum e os percentuais sobre o polígono e sobre a feição.</summary>
    internal static JsonObject OverlapItemToJson(AreaOverlapItem item)
    {
        // Starts from the common feature shape, so overlap rows carry the same fields as search
        // and import rows.
        var n = FeatureToJson(item.Feature);
        n[L.StringTable.kD()] = Math.Round(item.OverlapHa, 4);
        // Shares are fractions turned into percentages with two decimals; for example, 0.1234
        // becomes 12.34.
        n[L.StringTable.kd()] = Math.Round(item.PolygonShare * 100d, 2);
        n[L.StringTable.kE()] = Math.Round(item.FeatureShare * 100d, 2);
        // The sliver flag and the mean width are written only for slivers, so a missing flag marks
        // a normal overlap.
        if (item.Sliver)
        {
            n[L.StringTable.ke()] = true;
            n[L.StringTable.kF()] = Math.Round(item.MeanWidthM, 2);
        }
        return n;
    }

    /// <summary>As fontes e as listas de temas do catálogo.</summary>
    private static Task<ToolOutcome> CatalogAsync(ToolContext ctx)
    {
        // This is the same limit that SearchAsync and OverlapAsync enforce on box width and
        // height; here it is reported rounded to three decimals.
        double maxSpan = AreaCell.MaxSpanDegrees(12);
        var catalog = new JsonObject
        {
            [L.StringTable.dV()] = new JsonArray(AreaCatalog.Layers.Select(l => (JsonNode)new JsonObject
            {
                [L.StringTable.lO()]  = l.Id,
                [L.StringTable.lT()]  = l.Name,
                [L.StringTable.ZE()]  = l.Description,
                [L.StringTable.CWA()] = l.MinZoom,
                [L.StringTable.CWa()] = L.StringTable.lA() + ScaleForZoom(l.MinZoom).ToString(L.StringTable.aqP(), CultureInfo.GetCultureInfo(L.StringTable.kc())),
                [L.StringTable.CWB()] = l.MaxFeatures,
                [L.StringTable.CWb()] = l.PerState,
                [L.StringTable.CWC()] = l.DrawingLayer,
            }).ToArray()),
            [L.StringTable.kf()] = Math.Round(maxSpan, 3),
            [L.StringTable.kG()] = new JsonArray(AreaCatalog.Themes.Themes.Select(t => (JsonNode)new JsonObject
            {
                [L.StringTable.lO()]  = t.Id,
                [L.StringTable.lT()]  = t.Name,
                [L.StringTable.ZE()]  = t.Description,
                [L.StringTable.CWC()] = t.DrawingLayer,
            }).ToArray()),
            [L.StringTable.kg()] = 10,
            [L.StringTable.GetString181()] = L.StringTable.kH(),
        };
        return Task.FromResult(ToolOutcome.Json(catalog));
    }

    /// <summary>As camadas pedidas — sem o argumento, todas as do catálogo.</summary>
    private static IReadOnlyCollection<string> Codigos(ToolContext ctx)
    {
        // A missing argument means every catalogue layer. A present but empty list yields an empty
        // set, so no layer is queried.
        if (!ctx.Args.Has(L.StringTable.dV()))
            return [.. AreaCatalog.Layers.Select(l => l.Id)];
        // Ids are trimmed, lower-cased and kept in an ordinal set, so repeats collapse. The first
        // id the catalogue does not know aborts the whole call.
        var codigos = ctx.Args.Strings(L.StringTable.dV())
            .Select(c => c.Trim().ToLowerInvariant())
            .ToHashSet(StringComparer.Ordinal);
        string? unknown = codigos.FirstOrDefault(c => AreaCatalog.Find(c) is null);
        if (unknown is not null)
            throw new ToolArgumentException(L.StringTable.kK() + unknown + L.StringTable.kk());
        return codigos;
    }

    /// <summary>"camada:código" ou só o código, cuja camada é reconhecida pelo formato.</summary>
    private static (string LayerId, string Code) ParseCode(string text)
    {
        string trimmed = text.Trim();
        // The text is split only at a colon after at least one character, and only when the text
        // before the colon names a catalogue layer. Otherwise the whole text, colon included, goes
        // to format recognition.
        int colon = trimmed.IndexOf(':', StringComparison.Ordinal);
        // The returned layer id comes from the catalogue entry, and the code after the colon is
        // trimmed again.
        if (colon > 0 && AreaCatalog.Find(trimmed.Substring(0, colon)) is { } layer)
            return (layer.Id, trimmed.Substring(colon + 1).Trim());

        // Without a layer prefix, the code's format picks the layer. Text read as a name, or
        // matching no layer, is rejected here.
        string? layerId = AreaSearch.LayerFor(trimmed);
        if (layerId is null || AreaSearch.Recognize(trimmed) == AreaSearchKind.Name)
            throw new ToolArgumentException(L.StringTable.GetString103() + text + L.StringTable.kL());
        return (layerId, trimmed);
    }

    /// <summary>Importa as áreas pedidas por código, com os temas escolhidos, numa só transação.</summary>
    private static async Task<ToolOutcome> ImportAsync(ToolContext ctx)
    {
        // Blank entries are dropped before parsing. Distinct compares the (layer, code) tuples by
        // value, so a prefixed code and a bare code recognised as the same layer count once.
        var wanted = ctx.Args.Strings(L.StringTable.adc())
            .Where(c => c.Trim().Length > 0)
            .Select(ParseCode)
            .Distinct()
            .ToList();
        // Between 1 and 30 distinct codes are accepted; anything outside that range fails before
        // any request.
        if (wanted.Count == 0)
            throw new ToolArgumentException(L.StringTable.CWI());
        if (wanted.Count > 30)
            throw new ToolArgumentException(L.StringTable.CWi());

        // Mode matching is case-insensitive after trimming. A missing or empty mode means
        // Reference, and besides the schema values, two extra texts map to Reference and Imovel.
        string? modeText = ctx.Args.OptionalString(L.StringTable.aia())?.Trim().ToLowerInvariant();
        AreaImportMode mode;
        if (string.IsNullOrEmpty(modeText) || modeText == L.StringTable.ais() || modeText == L.StringTable.aiT())
            mode = AreaImportMode.Reference;
        else if (modeText == L.StringTable.MF())
            mode = AreaImportMode.Confrontante;
        else if (modeText == L.StringTable.ll() || modeText == L.StringTable.aiB())
            mode = AreaImportMode.Imovel;
        else
            throw new ToolArgumentException(L.StringTable.aib() + modeText + L.StringTable.CWJ());
        // Imovel mode needs exactly one code.
        if (mode == AreaImportMode.Imovel && wanted.Count != 1)
            throw new ToolArgumentException(L.StringTable.ResourceText12673());

        // Features are fetched one at a time. A code the service does not find, or a service
        // failure, aborts with an argument error before the document is touched.
        var found = new List<AreaFeature>();
        foreach (var (layerId, code) in wanted)
            try { found.Add(await Client.FindAsync(layerId, code) ?? throw new ToolArgumentException(AreaCatalog.Get(layerId).Name + L.StringTable.GetString170() + code + L.StringTable.CWj())); }
            catch (AreaServiceException e) { throw new ToolArgumentException(e.Message + L.StringTable.GetString165()); }

        var themes = new List<string>();
        if (ctx.Args.Has(L.StringTable.kG()))
        {
            // Theme names are trimmed and lower-cased, and blanks are dropped. One special entry
            // expands to every catalogue theme id, replacing the list given.
            var names = ctx.Args.Strings(L.StringTable.kG()).Select(n => n.Trim().ToLowerInvariant()).Where(n => n.Length > 0).ToList();
            themes = names.Contains(L.StringTable.Kk()) ? AreaCatalog.Themes.Themes.Select(t => t.Id).ToList() : names;
            string? unknown = themes.FirstOrDefault(n => AreaCatalog.Theme(n) is null);
            if (unknown is not null)
                throw new ToolArgumentException($"{L.StringTable.CWK()}{unknown}{L.StringTable.aSs()}{string.Join(L.StringTable.GetString205(), AreaCatalog.Themes.Themes.Select(t => t.Id))}{L.StringTable.CWk()}");

            // Only found features of one specific layer count as theme targets. A non-empty theme
            // list needs between 1 and 10 of them.
            int targets = found.Count(f => f.LayerId == L.StringTable.awG());
            if (themes.Count > 0 && targets == 0)
                throw new ToolArgumentException(L.StringTable.CWL());
            if (themes.Count > 0 && targets > 10)
                throw new ToolArgumentException(AreaThemeImport.TooMany + L.StringTable.GetString165());
        }

        // When the limit argument is absent, null reaches Analyze rather than a number.
        int? max = ctx.Args.Has(L.StringTable.aGo()) ? ctx.Args.Int(L.StringTable.aGo(), 0) : null;
        // Theme features are loaded even when the theme list is empty. Per-theme failures come
        // back as a separate map, which Analyze also receives.
        var (themeFeatures, errorsByTheme) = await AreaThemeImport.LoadAsync(found, themes,
            (code, ids, ct) => Client.ThemesAsync(code, ids, ct));
        var analysis = AreaImport.Analyze(ctx.Document, found, max, themeFeatures, errorsByTheme);
        // Areas already in the drawing need an explicit decision: supplying the replace argument,
        // with any value, lets the import go on.
        if (analysis.Areas.Any(a => a.Existing) && !ctx.Args.Has(L.StringTable.GetString1057()))
            throw new ToolArgumentException(L.StringTable.CWl() + string.Join(L.StringTable.GetString205(), analysis.Areas.Where(a => a.Existing).Select(a => a.Feature.Key)) + L.StringTable.CWM());
        // Likewise, Imovel mode over a drawing that already has a perimeter requires the perimeter
        // argument.
        if (mode == AreaImportMode.Imovel && analysis.HasPerimeter && !ctx.Args.Has(L.StringTable.GetString39()))
            throw new ToolArgumentException(L.StringTable.CWm());

        // The replace flag defaults to true. True leaves the skip set empty, so existing areas are
        // replaced; false puts their keys into Skip so they are left alone.
        bool replace = ctx.Args.Bool(L.StringTable.GetString1057(), true);
        var options = new AreaImportOptions
        {
            Mode      = mode,
            Perimeter = ctx.Args.OptionalString(L.StringTable.GetString39())?.Trim().ToLowerInvariant() == L.StringTable.aDr()
                      ? SigefPerimeterAction.Keep
                      : SigefPerimeterAction.Complete,
            Skip      = replace
                      ? new HashSet<string>(StringComparer.Ordinal)
                      : analysis.Areas.Where(a => a.Existing).Select(a => a.Feature.Key).ToHashSet(StringComparer.Ordinal),
        };
        var session = ctx.Session(new ScriptEditorUi());
        // Everything Apply writes goes into one undoable transaction named by the context. Commit
        // runs only if Apply returns, and the using statement disposes the transaction in either
        // case.
        using var tx = ctx.Document.StartTransaction(ctx.UndoName);
        var result = AreaImport.Apply(session, tx, analysis, options);
        tx.Commit();

        var outcome = new JsonObject
        {
            [L.StringTable.CWN()] = new JsonArray(result.Imported.Select(a => (JsonNode)FeatureToJson(a.Feature)).ToArray()),
            [L.StringTable.CWn()] = new JsonArray(result.Skipped.Select(a => (JsonNode)a.Feature.Key).ToArray()),
            [L.StringTable.CWO()] = mode switch
            {
                AreaImportMode.Confrontante => L.StringTable.MF(),
                AreaImportMode.Imovel       => L.StringTable.ll(),
                _                           => L.StringTable.ais(),
            },
            [L.StringTable.wO()]  = analysis.SystemNote,
            [L.StringTable.GetString181()] = result.Summary + L.StringTable.GetString165(),
        };
        // Imported theme features are grouped by theme id, summing their computed hectares (4
        // decimals) and their polygon counts. The drawing layer is taken from each group's first
        // entry.
        if (result.Themes.Count > 0)
            outcome[L.StringTable.kG()] = new JsonArray(result.Themes
                .GroupBy(t => t.Theme.Id)
                .Select(g => (JsonNode)new JsonObject
                {
                    [L.StringTable.ResourceText12678()] = g.Key,
                    [L.StringTable.ki()]  = Math.Round(g.Sum(t => t.Feature.ComputedAreaHa), 4),
                    [L.StringTable.oV()]  = g.Sum(t => t.Feature.Polygons.Count),
                    [L.StringTable.CWC()] = g.First().Theme.DrawingLayer,
                }).ToArray());
        if (result.ScaleNote.Length > 0)
            outcome[L.StringTable.CWo()] = result.ScaleNote;
        // The same summary is also set on the outcome record itself, not only inside the JSON.
        return ToolOutcome.Json(outcome) with { Summary = result.Summary };
    }

    /// <summary>Cruza o polígono do desenho (ou das entidades pedidas) com as camadas escolhidas.</summary>
    private static async Task<ToolOutcome> OverlapAsync(ToolContext ctx)
    {
        var codigos = Codigos(ctx);
        // Without entity handles, null lets FromDocument build the polygon from the whole drawing.
        var entities = ctx.Args.Has(L.StringTable.GetString244())
            ? ctx.Args.Entities(ctx.Document, L.StringTable.GetString244(), 50) : null;
        int? limiar = ctx.Args.Has(L.StringTable.aGo()) ? ctx.Args.Int(L.StringTable.aGo(), 0) : null;

        // A document that cannot be converted to geographic coordinates is rejected before any
        // polygon is built. The threshold is passed to both calls.
        if (AreaOverlap.ToGeo(ctx.Document, limiar) is null)
            throw new ToolArgumentException(L.StringTable.CWP());
        var drawing = AreaOverlap.FromDocument(ctx.Document, entities, out string? why, limiar);
        if (drawing is null)
            throw new ToolArgumentException(why ?? L.StringTable.ResourceText12739());

        // The polygon's bounds grow by 0.0005° before the span check and the query, so the fetch
        // box is slightly larger than the polygon.
        var box = drawing.Bounds.Grow(0.0005);
        double maxSpan = AreaCell.MaxSpanDegrees(12);
        if (box.Width > maxSpan || box.Height > maxSpan)
            throw new ToolArgumentException(L.StringTable.CWp());

        var features = new List<AreaFeature>();
        var errors  = new List<string>();
        var ignored = new List<string>();
        foreach (var layer in AreaCatalog.Layers.Where(l => codigos.Contains(l.Id)))
        {
            // Per-state layers are queried once for each state the box touches; other layers are
            // queried once with a null state.
            IEnumerable<string?> states = layer.PerState ? BrazilStates.Touched(box).Select(s => (string?)s) : [null];
            foreach (var uf in states)
            {
                try
                {
                    var got = await Client.FetchAsync(AreaWfs.InBox(layer, box, uf), layer, uf);
                    features.AddRange(got);
                    // A layer whose reply reaches its MaxFeatures cap is named in a separate
                    // field, since that reply may not hold every feature. Names can repeat per
                    // state and are deduplicated on output.
                    if (got.Count >= layer.MaxFeatures) ignored.Add(layer.Name);
                }
                catch (AreaServiceException e) { errors.Add(e.Message); }
            }
        }

        // Compute returns every intersection, slivers included; hits counts only the non-slivers.
        var items = AreaOverlap.Compute(drawing, features);
        int hits = items.Count(i => !i.Sliver);
        // At most 100 items are serialised, while the count field holds the full total. The
        // covered area comes from AreaOverlap over all items.
        var outcome = new JsonObject
        {
            [L.StringTable.aRq()] = new JsonObject
            {
                [L.StringTable.lT()] = drawing.Name,
                [L.StringTable.ki()] = Math.Round(drawing.AreaHa, 4),
            },
            [L.StringTable.CWQ()] = new JsonArray(items.Take(100).Select(i => (JsonNode)OverlapItemToJson(i)).ToArray()),
            [L.StringTable.TK()]  = items.Count,
            [L.StringTable.CWq()] = Math.Round(AreaOverlap.CoveredHa(drawing, items), 4),
        };
        if (errors.Count > 0)
            outcome[L.StringTable.yj()] = new JsonArray(errors.Distinct().Select(e => (JsonNode)e).ToArray());
        if (ignored.Count > 0)
            outcome[L.StringTable.CWR()] = new JsonArray(ignored.Distinct().Select(n => (JsonNode)n).ToArray());
        // The summary picks one of four cases: errors with no items, no items, only slivers, or
        // the hit count. Example: 5 items of which 2 are slivers give 3 hits, then the extra part
        // naming 2, then the closing text.
        outcome[L.StringTable.GetString181()] = errors.Count > 0 && items.Count == 0 ? L.StringTable.CWU()
            : items.Count == 0 ? L.StringTable.CWt()
            : hits == 0 ? L.StringTable.CWT()
            : $"{hits}{L.StringTable.CWr()}"
              + (items.Count > hits ? $"{L.StringTable.GetString323()}{items.Count - hits}{L.StringTable.CWS()}" : string.Empty)
              + L.StringTable.CWs();
        return ToolOutcome.Json(outcome);
    }

    /// <summary>A escala 1:N que o <paramref name="zoom"/> dá.</summary>
    internal static double ScaleForZoom(int zoom) =>
        Math.Round(4.0075016686e7 / WebMercator.WorldSize(zoom) / 0.0002646 / 1000.0) * 1000.0;

    /// <summary>
    /// Serialises a feature into the fields shared by search, import and overlap output. The area
    /// field prefers the hectares reported by the service and falls back to the computed ones. When
    /// the service value exists, the computed value is added under a second key, so the two can be
    /// compared.
    /// </summary>
    internal static JsonObject FeatureToJson(AreaFeature feature)
    {
        var n = new JsonObject
        {
            [L.StringTable.du()] = feature.LayerId,
            [L.StringTable.kh()] = feature.Code,
            [L.StringTable.kI()] = feature.Municipality,
            [L.StringTable.ki()] = Math.Round(feature.ServiceAreaHa ?? feature.ComputedAreaHa, 4),
            [L.StringTable.kJ()] = feature.Status,
        };
        if (feature.ServiceAreaHa is not null)
            n[L.StringTable.kj()] = Math.Round(feature.ComputedAreaHa, 4);
        return n;
    }

    /// <summary>Busca por código ou, sem ele, pela extensão do desenho; opcionalmente com os totais dos temas.</summary>
    private static async Task<ToolOutcome> SearchAsync(ToolContext ctx)
    {
        var codigos = Codigos(ctx);
        // The themes flag requires a code, and this is checked before any request is made.
        if (ctx.Args.Bool(L.StringTable.kG(), false))
        {
            string? required = ctx.Args.OptionalString(L.StringTable.kh());
            if (required is not { Length: > 0 })
                throw new ToolArgumentException(L.StringTable.CWu());
        }

        var features = new List<AreaFeature>();
        var errors  = new List<string>();
        var ignored = new List<string>();
        string? code = ctx.Args.OptionalString(L.StringTable.kh());
        if (code is { Length: > 0 })
        {
            // Codes recognised as nothing or as a name are rejected. The search then runs on the
            // trimmed code across the chosen layers.
            var kind = AreaSearch.Recognize(code);
            if (kind == AreaSearchKind.None || kind == AreaSearchKind.Name)
                throw new ToolArgumentException(L.StringTable.CWV());
            try
            {
                // A service error is kept in errors rather than thrown, so the call still answers,
                // with an empty list and the error.
                features.AddRange(await Client.SearchAsync(code.Trim(), codigos));
            }
            catch (AreaServiceException e) { errors.Add(e.Message); }
        }
        else
        {
            // Without a code, the search box is the drawing's padded extent from
            // ComputeDocumentBounds; no extra 0.0005° growth is added here.
            var box = ComputeDocumentBounds(ctx.Document)
                ?? throw new ToolArgumentException(L.StringTable.CWv());
            double maxSpan = AreaCell.MaxSpanDegrees(12);
            if (box.Width > maxSpan || box.Height > maxSpan)
                throw new ToolArgumentException(L.StringTable.CWW());

            foreach (var layer in AreaCatalog.Layers.Where(l => codigos.Contains(l.Id)))
            {
                // This is the same per-state loop as in OverlapAsync, with the same cap tracking
                // and the same error collection.
                IEnumerable<string?> states = layer.PerState ? BrazilStates.Touched(box).Select(s => (string?)s) : [null];
                foreach (var uf in states)
                {
                    try
                    {
                        var got = await Client.FetchAsync(AreaWfs.InBox(layer, box, uf), layer, uf);
                        features.AddRange(got);
                        if (got.Count >= layer.MaxFeatures) ignored.Add(layer.Name);
                    }
                    catch (AreaServiceException e) { errors.Add(e.Message); }
                }
            }
        }

        // Results are deduplicated by Key with ordinal comparison, keeping the first occurrence,
        // so a feature returned for several states appears once.
        var found = features.GroupBy(f => f.Key, StringComparer.Ordinal).Select(g => g.First()).ToList();
        // Only the first 200 become rows; the total count still reflects every deduplicated
        // feature.
        var rows = found.Take(200).Select(f => (Feature: f, Json: FeatureToJson(f))).ToList();

        if (ctx.Args.Bool(L.StringTable.kG(), false))
        {
            // Theme totals apply only to rows of one specific layer among those 200 rows. Finding
            // none aborts the call, and at most 10 are queried, one after another.
            var targets = rows.Where(r => r.Feature.LayerId == L.StringTable.awG()).ToList();
            if (targets.Count == 0)
                throw new ToolArgumentException(L.StringTable.CWu());

            var themes = AreaCatalog.Themes.Themes;
            foreach (var (feature, json) in targets.Take(10))
            {
                var result = await Client.ThemesAsync(feature.Code, [.. themes.Select(t => t.Id)]);
                // Themes that failed are left out, as are themes whose total has a zero second
                // item. The first item is the area, rounded to 4 decimals, and the second is
                // written as the count.
                json[L.StringTable.ResourceText12685()] = new JsonArray(themes
                    .Where(t => !result.Errors.ContainsKey(t.Id))
                    .Select(t => (Theme: t, Total: result.Total(t.Id)))
                    .Where(x => x.Total.Item2 > 0)
                    .Select(x => (JsonNode)new JsonObject
                    {
                        [L.StringTable.ResourceText12678()] = x.Theme.Id,
                        [L.StringTable.lT()] = x.Theme.Name,
                        [L.StringTable.ki()] = Math.Round(x.Total.Item1, 4),
                        [L.StringTable.oV()] = x.Total.Item2,
                    }).ToArray());
                // Per-theme errors join the general list and are deduplicated when written.
                errors.AddRange(result.Errors.Values);
            }
        }

        var outcome = new JsonObject
        {
            [L.StringTable.vJ()] = new JsonArray(rows.Select(r => (JsonNode)r.Json).ToArray()),
            [L.StringTable.TK()] = found.Count,
        };
        if (errors.Count > 0)
            outcome[L.StringTable.yj()] = new JsonArray(errors.Distinct().Select(e => (JsonNode)e).ToArray());
        if (ignored.Count > 0)
            outcome[L.StringTable.CWR()] = new JsonArray(ignored.Distinct().Select(n => (JsonNode)n).ToArray());
        // One text is used when anything was found; otherwise one of two texts is chosen,
        // depending on whether errors occurred.
        outcome[L.StringTable.GetString181()] = found.Count == 0
            ? errors.Count > 0 ? L.StringTable.CWx() : L.StringTable.CWX()
            : L.StringTable.CWw();
        return ToolOutcome.Json(outcome);
    }
}
