/*
 * Registers one write tool for topographic surfaces in the drawing and routes its five actions.
 * GetToolDefinitions publishes the argument schema and hands RunAsync and DescribeTarget to the
 * tool host. RunAsync reads "action" and branches. The list, info and elevation branches build a
 * surface model with TerrainSurfaces.Model and report on it through Summary or per-point queries.
 * The style and create branches change the drawing inside a transaction named by the context's
 * undo name, and unknown actions throw.
 */
using System.Text.Json.Nodes;
using Schemas;
using JalteTia.Assistant.Engineering.Terrain;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Raster;
using JalteTia.Core.Terrain;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Scripting;

namespace Subdivision2;

/// <summary>Teren — powierzchnie topograficzne: lista, metadane, rzędne, styl i tworzenie.</summary>
internal static class TerrainToolRegistry
{
    public static IEnumerable<ToolDefinition> GetToolDefinitions()
    {
        // Only "action" is required in the schema; the other four properties are optional. The
        // definition is marked as a Write tool and carries a ten-minute Timeout.
        yield return new ToolDefinition("terrain_tool",
            "Teren — powierzchnie topograficzne",
            "Teren modeluje powierzchnie topograficzne — każda populacja punktów (geodezja) lub DEM z pliku (NMT/ASC) to powierzchnia: zakres, ~0,3 m/px, stok, interwał izolinii. Dostępne identyfikatory: przez argument `id` albo samą nazwą powierzchnii (case-insensitive match po segmencie nazwy). Linie: `⌇Nazwa` (generyczna, fallback do `~Nazwa`).",
            SchemaHelpers.BuildObject(
            [
                ("action", SchemaHelpers.EnumProperty(string.Empty, ["list", "create", "info", "elevation", "style"]), true),
                ("id", SchemaHelpers.ObjectProperty(string.Empty), false),
                ("path", SchemaHelpers.ObjectProperty("Plik punktów geodezji (create pomija auto-tworzenie Insert)"), false),
                ("points", SchemaHelpers.PointArraySchema(string.Empty), false),
                ("interval", SchemaHelpers.StringProperty(string.Empty), false),
            ]),
            ToolKind.Write,
            RunAsync,
            DescribeTarget)
        { Timeout = TimeSpan.FromMinutes(10) };
    }

    /// <summary>
    /// For create and style, the label ends with the given id, or with nothing when no id is
    /// passed. Every other action gets the generic "Teren" label.
    /// </summary>
    private static string DescribeTarget(ToolArgs args) => args.OptionalString("action") switch
    {
        "create" => "Nowa powierzchnia terenu " + (args.OptionalString("id") ?? string.Empty),
        "style" => "Styl terenu " + (args.OptionalString("id") ?? string.Empty),
        _ => "Teren",
    };

    /// <summary>
    /// Resolves the target surface. An explicit id must be found, or the error lists every surface
    /// name. Without an id, the drawing must hold exactly one surface: none or several throw. For
    /// example, surfaces A and B with no id end in "podaj id: A, B.". The full list is built first
    /// so both error messages can name the choices.
    /// </summary>
    private static TerrainSurface Selected(ToolContext ctx)
    {
        var all = TerrainSurfaces.All(ctx.Document).ToList();
        var id = ctx.Args.OptionalString("id");
        if (id is not null)
        {
            var surface = TerrainSurfaces.Find(ctx.Document, id);
            if (surface is null) throw new ToolArgumentException($"Brak powierzchni terenu \"{id}\" (dostępne: {string.Join(", ", all.Select(s => s.Name))}).");
            return surface;
        }

        return all.Count switch
        {
            0 => throw new ToolArgumentException("Brak powierzchni terenu w rysunku. Utwórz ją przez terrain_tool action=create albo linię ⌇NAZWA.geo."),
            1 => all[0],
            _ => throw new ToolArgumentException("W rysunku jest więcej powierzchni — podaj id: " + string.Join(", ", all.Select(s => s.Name)) + "."),
        };
    }

    /// <summary>
    /// Z statistics are rounded to 3 decimals and areas to 2. "kind" is "dem" only for
    /// TerrainKind.Raster definitions.
    /// </summary>
    private static JsonObject Summary(TerrainSurface surface, ISurfaceModel model)
    {
        var stats = model.Statistics;
        var json = new JsonObject
        {
            ["name"] = surface.Name,
            ["kind"] = surface.Definition.Kind == TerrainKind.Raster ? "dem" : "surface",
            ["points"] = stats.Points,
            ["triangles"] = stats.Triangles,
            ["minZ"] = Math.Round(stats.MinZ, 3),
            ["maxZ"] = Math.Round(stats.MaxZ, 3),
            ["meanZ"] = Math.Round(stats.MeanZ, 3),
            ["area2d"] = Math.Round(stats.Area2D, 2),
            ["area3d"] = Math.Round(stats.Area3D, 2),
            ["interval"] = surface.Definition.Style.Interval,
            ["majorEvery"] = surface.Definition.Style.MajorEvery,
            ["smooth"] = surface.Definition.Style.Smooth,
            ["outOfDate"] = surface.Definition.OutOfDate,
        };
        // The key is always written, holding null when the model is not a GridModel. Grid kinds
        // other than Dtm and Dsm report as point_grid.
        json["gridKind"] = model is GridModel grid
            ? grid.Kind switch { DemKind.Dtm => "DTM", DemKind.Dsm => "DSM", _ => "point_grid" }
            : null;
        return json;
    }

    /// <summary>Lista kodów z argumentu typu "CODE1,CODE2" — null = żaden kod.</summary>
    private static List<string> Codes(string? text) =>
        text is null ? [] : text.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    /// <summary>
    /// Every branch runs synchronously and returns through Task.FromResult. EnsureReactor is called
    /// before any action is read.
    /// </summary>
    private static Task<ToolOutcome> RunAsync(ToolContext ctx)
    {
        TerrainSurfaces.EnsureReactor();
        var action = ctx.Args.String("action");
        var document = ctx.Document;

        if (action == "list")
        {
            var nodes = new JsonArray();
            foreach (var surface in TerrainSurfaces.All(document))
            {
                // A surface whose model fails to build is still listed, by name with its warnings
                // joined by "; ". One broken surface therefore does not fail the whole list.
                var built = TerrainSurfaces.Model(document, surface.Insert);
                nodes.Add(built.Model is null
                    ? new JsonObject { ["name"] = surface.Name, ["warnings"] = string.Join("; ", built.Warnings) }
                    : Summary(surface, built.Model));
            }
            return Task.FromResult(ToolOutcome.Json(new JsonObject { ["surfaces"] = nodes })
                with { Summary = $"{nodes.Count} powierzchni terenu." });
        }

        if (action == "info")
        {
            var surface = Selected(ctx);
            var built = TerrainSurfaces.Model(document, surface.Insert);
            var json = built.Model is null
                ? new JsonObject { ["name"] = surface.Name }
                : Summary(surface, built.Model);
            // Only the first ten warnings are returned, and the key is present even when the list
            // is empty.
            json["warnings"] = new JsonArray(built.Warnings.Take(10).Select(warning => (JsonNode?)warning).ToArray());
            return Task.FromResult(ToolOutcome.Json(json) with { Summary = $"Info terenu {surface.Name}" });
        }

        if (action == "elevation")
        {
            var surface = Selected(ctx);
            var built = TerrainSurfaces.Model(document, surface.Insert);
            // Unlike info, elevation needs a built model, so a surface that fails to build is an
            // error here.
            var model = built.Model ?? throw new ToolArgumentException("Brak siatki terenu.");
            // Only the first 1000 points are evaluated; any beyond that are dropped without
            // notice.
            var points = ctx.Args.Points("points", 1).Take(1000);
            var nodes = new JsonArray();
            foreach (var point in points)
            {
                var z = model.ElevationAt(point.X, point.Y);
                var slope = model.SlopeAt(point.X, point.Y);
                // A NaN elevation (point off the surface) becomes null. The azimuth turns
                // DownhillDirection, read as a radian angle from +X, into compass degrees
                // clockwise from north: 90 − deg, normalized into [0, 360). For example, π gives
                // 90 − 180 = −90, then −90 % 360 = −90, +360 = 270, % 360 = 270. The azimuth is
                // omitted when the slope is at most 1e-9, where direction is undefined.
                nodes.Add(new JsonObject
                {
                    ["x"] = point.X, ["y"] = point.Y,
                    ["z"] = double.IsNaN(z) ? null : Math.Round(z, 3),
                    ["slopePercent"] = slope is { } s ? Math.Round(s.Percent, 2) : null,
                    ["downhillAzimuthDeg"] = slope is { Slope: > 1e-9 } sp
                        ? Math.Round(((90 - sp.DownhillDirection * 180 / Math.PI) % 360 + 360) % 360, 1) : null,
                });
            }
            return Task.FromResult(ToolOutcome.Json(new JsonObject { ["surface"] = surface.Name, ["points"] = nodes })
                with { Summary = $"{nodes.Count} punktów sprawdzonych." });
        }

        if (action == "style")
        {
            var surface = Selected(ctx);
            var style = surface.Definition.Style;

            // Only the interval can change, and only to a positive value. A missing, zero or
            // negative value keeps the current one, and MajorEvery and Smooth are carried over
            // unchanged.
            var interval = style with { };
            if (ctx.Args.OptionalDouble("interval") is { } interv && interv > 0) interval = interval with { Interval = interv };
            style = interval;

            var session = ctx.Session(new ScriptEditorUi());
            using var trx = document.StartTransaction(ctx.UndoName);
            // The whole definition is written back with just the style replaced, and the change is
            // kept only once Commit runs.
            TerrainSurfaces.Update(session, trx, surface.Insert, surface.Definition with { Style = style });
            trx.Commit();
            return Task.FromResult(ToolOutcome.Json(new JsonObject
            {
                ["name"] = surface.Name,
                ["interval"] = style.Interval,
                ["majorEvery"] = style.MajorEvery,
                ["smooth"] = style.Smooth,
            }) with { Summary = $"Zaktualizowano terenu {surface.Name} (interw. = {style.Interval} m)." });
        }

        if (action == "create")
        {
            var session = ctx.Session(new ScriptEditorUi());
            var name = TerrainSurfaces.UniqueName(document, ctx.Args.OptionalString("id"));
            // Surrounding whitespace and quotes are stripped, so a pasted quoted path still
            // matches an extension.
            var path = (ctx.Args.OptionalString("path") ?? string.Empty).Trim().Trim('"');
            var fileExtensions = new[] { ".asc", ".dem", ".geo", ".txt", ".dxf", ".dwg" };

            TerrainDefinition definition;
            List<SurfacePoint>? adHocPoints = null;

            // The extension check runs on the raw argument. Anything without one of these endings
            // is treated as a code list rather than a file.
            var fromFile = fileExtensions.Any(ext => path.EndsWith(ext, StringComparison.OrdinalIgnoreCase));
            if (fromFile)
            {
                path = PointSurveyTools.ResolveInputFile(ctx.Host, path, fileExtensions, null);
                // .asc and .dem files become a raster definition that stores only the resolved
                // path; the file is not read in this branch.
                if (path.EndsWith(".asc", StringComparison.OrdinalIgnoreCase) ||
                    path.EndsWith(".dem", StringComparison.OrdinalIgnoreCase))
                {
                    definition = new TerrainDefinition
                    {
                        Name = name,
                        Kind = TerrainKind.Raster,
                        Raster = new TerrainRasterSource { Path = path },
                    };
                }
                else
                {
                    // Other files are read as text lines, their format is detected and they are
                    // parsed. Fewer than three points are rejected, since no triangle can be
                    // formed. The parsed points go to Create as adHocPoints, while the definition
                    // carries only the name.
                    var lines = File.ReadLines(path).ToList();
                    var parsed = TerrainPointFile.Parse(lines, TerrainPointFile.Detect(lines));
                    if (parsed.Points.Count < 3)
                        throw new ToolArgumentException($"Za mało punktów w pliku ({parsed.Format}).");
                    adHocPoints = parsed.Points;
                    definition = new TerrainDefinition { Name = name };
                }
            }
            else
            {
                // The path argument is reused as a comma- or semicolon-separated filter. For
                // example, "layers=GEO,BR,-KR" yields layers [GEO], codes [BR] and excluded codes
                // [KR]; code[7..] drops the seven-character "layers=" prefix. An empty argument
                // gives empty lists.
                var args = Codes(path);
                var layers = args.Where(code => code.StartsWith("layers=", StringComparison.OrdinalIgnoreCase)).Select(code => code[7..]).ToList();
                var codes2 = args.Where(code => !code.StartsWith("layers=", StringComparison.OrdinalIgnoreCase)).ToList();
                definition = new TerrainDefinition
                {
                    Name = name,
                    Points = new TerrainPointSource
                    {
                        Codes = [.. codes2.Where(code => !code.StartsWith('-'))],
                        ExcludeCodes = [.. codes2.Where(code => code.StartsWith('-')).Select(code => code[1..])],
                        Layers = layers,
                    },
                };
            }

            // As in style, only a positive interval overrides the definition's default style.
            if (ctx.Args.OptionalDouble("interval") is { } ival && ival > 0)
                definition = definition with { Style = definition.Style with { Interval = ival } };

            using var trx = document.StartTransaction(ctx.UndoName);
            // The new surface is built before commit. If no model results, the transaction is
            // aborted so no surface is left behind, and the error text carries the joined
            // warnings.
            var insert = TerrainSurfaces.Create(session, trx, definition, adHocPoints, null);
            var built = TerrainSurfaces.Model(document, insert);
            if (built.Model is not { } model) { trx.Abort(); throw new ToolArgumentException(string.Join("; ", built.Warnings)); }
            trx.Commit();

            // The summary uses the definition read back from the created insert instead of the
            // local one.
            var json = Summary(new(insert, TerrainSurfaces.Read(insert)), model);
            json["warnings"] = new JsonArray(built.Warnings.Take(10).Select(warning => (JsonNode?)warning).ToArray());
            return Task.FromResult(ToolOutcome.Json(json) with { Summary = $"Utworzono powierzchnię terenu \"{name}\"." });
        }

        // Reached only when "action" matches none of the five names.
        throw new ToolArgumentException("Nieznana akcja. Dostępne: list, create, info, elevation, style.");
    }
}
