/*
 * Provides two assistant tools over map imagery: one reports, hides or switches the live basemap,
 * and the other renders a georeferenced raster of part of the plan and returns it as an image with
 * a coordinate grid. Both depend on the drawing's georeference. Before the basemap tool changes
 * the map it runs a zone check. That check compares the UTM zone taken from the drawing's
 * projection with zones worked out from the gleba's stored meridian and from a geocoded place, and
 * any problem it finds stops the change. The imagery tool resolves an area, builds a pixel grid
 * around it, renders through the host's imagery source and stores a snapshot in the document.
 * Provider error texts from both paths go through one helper that turns them into a note and a
 * list of fixes.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Localization;
using Schemas;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Imagery;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Editor;
using JalteTia.Geo;
using JalteTia.Geo.Projections;
using JalteTia.Rendering;

namespace Subdivision2;

/// <summary>
/// Satellite imagery around the plan, and the basemap the assistant sets per drawing,
/// checked against the drawing's UTM zone.
/// </summary>
internal static class MapToolSupport
{
    /// <summary>
    /// Allowed values of the mode argument, in schema order; ModeOf(string) maps the second to
    /// fourth to Street, Hybrid and Terrain, and any other value, including the first, falls
    /// through to Aerial.
    /// </summary>
    private static readonly string[] BasemapModes =
    {
        StringTable.zL(),
        StringTable.ZN(),
        StringTable.Zn(),
        StringTable.ZO()
    };
    /// <summary>
    /// A fixed culture, used only to format the metres-per-pixel figure in the imagery tool's
    /// message text; machine-readable numbers elsewhere use the invariant culture.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo(StringTable.kc());

    /// <summary>Every imagery tool, registered by the loop's catalogue.</summary>
    public static IEnumerable<ToolDefinition> GetToolDefinitions()
    {
        // The last argument picks one of two strings per call: cfo() when the FN argument equals
        // Bnq(), otherwise cfO(), with a missing FN counted as BnQ().
        yield return new ToolDefinition(StringTable.cGk(), StringTable.cGL(), StringTable.cGl(),
            SchemaHelpers.BuildObject(new (string, JsonObject, bool)[]
            {
                (StringTable.FN(), SchemaHelpers.EnumProperty(StringTable.os(), new[] { StringTable.BnQ(), StringTable.Bnq(), StringTable.cfQ() }), false),
                (StringTable.GetString991(), SchemaHelpers.EnumProperty(StringTable.os(), BasemapModes), false),
                (StringTable.BIP(), SchemaHelpers.NumberProperty(StringTable.cGM()), false),
                (StringTable.cfp(), SchemaHelpers.ObjectProperty(StringTable.cGm()), false)
            }),
            ToolKind.View, Basemap, args => (args.OptionalString(StringTable.FN()) ?? StringTable.BnQ()) == StringTable.Bnq() ? StringTable.cfo() : StringTable.cfO());
        // The imagery tool is registered as a read tool with no per-call selector, unlike the
        // basemap tool.
        yield return new ToolDefinition(StringTable.cGN(), StringTable.cGn(), StringTable.cGO(),
            SchemaHelpers.BuildObject(new (string, JsonObject, bool)[]
            {
                (StringTable.cGo(), SchemaHelpers.EnumProperty(StringTable.os(), new[] { StringTable.GetString1031(), StringTable.ll(), StringTable.zh() }), false),
                PerimeterCommands.GlebaParameter,
                (StringTable.nJ(), SchemaHelpers.WindowSchema(StringTable.os()), false),
                (StringTable.cGP(), SchemaHelpers.BooleanProperty(StringTable.os()), false),
                (StringTable.cGp(), SchemaHelpers.NumberProperty(StringTable.cGQ()), false)
            }),
            ToolKind.Read,
            SatelliteImagery,
            null);
    }

    /// <summary>
    /// Parses a mode argument; null or unmatched text gives Aerial, so a missing mode never fails.
    /// </summary>
    private static MapKind ModeOf(string? mode)
    {
        if (mode == StringTable.ZN())
            return MapKind.Street;
        if (mode == StringTable.Zn())
            return MapKind.Hybrid;
        if (mode == StringTable.ZO())
            return MapKind.Terrain;
        return MapKind.Aerial;
    }

    /// <summary>Shows, hides or changes the basemap.</summary>
    private static async Task<ToolOutcome> Basemap(ToolContext ctx)
    {
        ToolArgs raw = ctx.Args;
        // Missing host imagery is reported as an argument error before any argument is examined.
        IAssistantImagery imagery = ctx.Host.Imagery ?? throw new ToolArgumentException(StringTable.cfP());
        // FN selects the branch: cfQ() only reports the current state, Bnq() turns the map off,
        // and anything else, including the BnQ() default, goes on to the zone check and a change.
        string consent = raw.OptionalString(StringTable.FN()) ?? StringTable.BnQ();
        MapKind mode = ModeOf(raw.OptionalString(StringTable.GetString991()));
        // The zone check runs on every call, even the report and off branches, so that the
        // reported state can carry the known zones.
        ZoneResolution basemap = await BasemapFor(ctx, raw.OptionalString(StringTable.cfp()));
        // Report only: the current mode and opacity are returned unchanged, along with a status
        // line built from them.
        if (consent == StringTable.cfQ())
        {
            JsonObject posed = Posed(imagery.Mode, imagery.Opacity, basemap);
            posed[StringTable.GetString181()] = imagery.Mode != MapKind.Off
                ? $"{StringTable.cfq()}{ModeOf(imagery.Mode)}{StringTable.cfR()}{imagery.Opacity}{StringTable.cfr()}"
                : StringTable.cfS();
            return ToolOutcome.Json(posed);
        }
        // Turning off ignores zone problems and passes a zero wait, since no tiles need to load.
        if (consent == StringTable.Bnq())
        {
            await imagery.SetAsync(MapKind.Off, null, TimeSpan.Zero);
            return ToolOutcome.Json(new JsonObject
            {
                [StringTable.wW()] = StringTable.ZP(),
                [StringTable.GetString181()] = StringTable.cfS()
            }) with { Summary = StringTable.cfs() };
        }
        // A zone problem ends the call as a warning, not an error, and SetAsync is not called, so
        // the map is left as it was. The current state is attached for context.
        if (basemap.Problem is { } problem)
        {
            JsonObject posed = Posed(imagery.Mode, imagery.Opacity, basemap);
            return new ToolOutcome(new JsonObject
            {
                [StringTable.GetString200()] = problem,
                [StringTable.ev()] = basemap.Fix,
                [StringTable.aaQ()] = posed
            }.ToJsonString(AssistantJson.Options), IsError: false)
            { Level = ToolLevel.Warning, Summary = problem };
        }
        // Opacity is passed only when the argument is present, so SetAsync can keep the current
        // value; values outside the range are clamped, for example 140 becomes 100 and -5 becomes
        // 0.
        int? opacity = raw.Has(StringTable.BIP())
            ? Math.Clamp(raw.Int(StringTable.BIP(), 100), 0, 100)
            : null;
        // The wait is read from cfT() with a default of 25 seconds and clamped to 1–90 seconds, so
        // 0 waits 1 second and 300 waits 90.
        BasemapStatus status = await imagery.SetAsync(mode, opacity, TimeSpan.FromSeconds(
            Math.Clamp(raw.Double(StringTable.cfT(), 25), 1, 90)));
        // When loading is not ready, the provider error (or cft() when it is null) is turned into
        // a note and fixes, and the tile counts loaded, wanted and failed are returned with the
        // error.
        if (!status.Ready)
        {
            (string failureNote, string[] fixes) = GetProviderInfo(status.Error ?? StringTable.cft());
            JsonObject posed = Posed(status.Mode, status.Opacity, basemap);
            posed[StringTable.cfU()] = $"{status.Loaded}{StringTable.te()}{status.Wanted}{StringTable.cfu()}{status.Failed}{StringTable.cfV()}";
            return new ToolOutcome(new JsonObject
            {
                [StringTable.GetString201()] = failureNote,
                [StringTable.cfv()] = new JsonArray(fixes.Select(JsonNode (f) => f).ToArray()),
                [StringTable.cfQ()] = posed
            }.ToJsonString(AssistantJson.Options), IsError: true)
            { Summary = StringTable.cfW() + failureNote };
        }
        // On success the loaded tile count is stored as a number here, while the status line and
        // summary repeat it as text.
        JsonObject done = Posed(status.Mode, status.Opacity, basemap);
        done[StringTable.cfU()] = status.Loaded;
        done[StringTable.GetString181()] = $"{StringTable.cfw()}{ModeOf(status.Mode)}{StringTable.cfX()}{status.Loaded}{StringTable.cfx()}{status.Opacity}{StringTable.aOw()}";
        return ToolOutcome.Json(done) with
        {
            Summary = $"{StringTable.cfY()}{ModeOf(status.Mode)}{StringTable.cfy()}{status.Loaded}{StringTable.cfZ()}"
        };
    }

    /// <summary>
    /// Formats a mode for output; Aerial and any unlisted value fall to Zp().
    /// </summary>
    private static string ModeOf(MapKind mode) => mode switch
    {
        MapKind.Hybrid => StringTable.Zn(),
        MapKind.Street => StringTable.Zo(),
        MapKind.Terrain => StringTable.ZO(),
        MapKind.Off => StringTable.ZP(),
        _ => StringTable.Zp()
    };

    /// <summary>
    /// Builds the state object shared by every basemap reply: mode text, opacity, and only those
    /// zones that were resolved, so unknown zones are left out instead of written as null.
    /// </summary>
    private static JsonObject Posed(MapKind mode, int opacity, ZoneResolution basemap)
    {
        JsonObject posed = new()
        {
            [StringTable.wW()] = ModeOf(mode),
            [StringTable.ZQ()] = opacity
        };
        // A zone key exists only when that source produced a zone.
        if (basemap.DrawingZone is { } drawing)
            posed[StringTable.Zq()] = drawing;
        if (basemap.TableZone is { } table)
            posed[StringTable.ZR()] = table;
        if (basemap.PlaceZone is { } placeZone)
            posed[StringTable.Zr()] = placeZone;
        return posed;
    }

    /// <summary>The drawing's zone, compared with the SIGEF table's and the looked-up place's.</summary>
    private static async Task<ZoneResolution> BasemapFor(ToolContext ctx, string? place)
    {
        Document document = ctx.Document;
        string? drawingZone = null;
        double? drawingLatitude = null, drawingLongitude = null;
        // The drawing zone and centre are known only when the document has geo settings and a
        // georeference can be built from them; without both, drawingZone stays null and the check
        // reports a problem.
        if (document.Settings.Geo is { } located && DrawingGeoreference.Create(located) is { } georeference)
        {
            drawingZone = DrawingZone(georeference.System);
            // The centre is the midpoint of the model-space extents, for example min (0,0) and max
            // (200,100) give (100,50); an empty drawing falls back to the design point.
            BoundingBox3d content = document.ComputeExtents(document.ModelSpace.Entities, null);
            (double centreLatitude, double centreLongitude) = georeference.ToLatLong(
                content.IsEmpty ? located.DesignPoint : (content.Min + content.Max) * 0.5);
            drawingLatitude = centreLatitude;
            drawingLongitude = centreLongitude;
        }
        // Uses the gleba chosen with no name, that is the active one or else the first outer one;
        // no gleba or no property leaves the stored zone null.
        SigefProperty? property = ResolveGleba(document, null)?.State.Settings.Property;
        string? sigefZone = null;
        // The stored meridian must be an integer that sits on a zone's central meridian: -45 gives
        // (-45+183)/6 = 23, while -44 fails the modulo test and yields no zone. A hemisphere
        // starting with 'N' picks vx(), anything else ZS().
        if (property is not null && int.TryParse(property.Meridiano.Trim(), NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture, out int sigefMeridian) && ((sigefMeridian + 183) % 6) == 0)
            sigefZone = $"{(sigefMeridian + 183) / 6}{(property.Hemisferio.Trim().StartsWith('N') ? StringTable.vx() : StringTable.ZS())}";

        string? lookupZone = null;
        double? latitude = null, longitude = null;
        // A place is looked up only when it is non-empty and the host has a maps client; otherwise
        // the lookup zone and coordinates stay null.
        if (place is { Length: > 0 }
            && ctx.Host.MapsClient is { } maps)
        {
            try
            {
                // Only the first geocoding result is used. Exceptions of the client's exception
                // type are swallowed, which leaves the lookup unresolved instead of failing the
                // tool.
                GeocodeResult? found = (await maps.GeocodeAsync(place)).FirstOrDefault();
                if (found is not null)
                {
                    latitude = found.Latitude;
                    longitude = found.Longitude;
                    // The zone is the standard 6° band from longitude: -46.6 gives
                    // floor(133.4/6)+1 = 23. A negative latitude takes the ZS() suffix, matching
                    // the suffix the drawing check uses for a positive false northing.
                    lookupZone = $"{(int)Math.Floor((found.Longitude + 180) / 6) + 1}{(found.Latitude < 0 ? StringTable.ZS() : StringTable.vx())}";
                }
            }
            catch (GoogleMapsException)
            {
            }
        }

        // The place lookup takes priority over the stored table zone as the zone to compare
        // against.
        string? zone = lookupZone ?? sigefZone;
        // No drawing zone is always a problem. The fix text suggests the comparison zone and its
        // code when one is known, and names the place when the lookup supplied it.
        if (drawingZone is null)
        {
            string fail = zone is not null
                ? $"{StringTable.cfz()}{ConvertSirgasUtm(zone)}{StringTable.cGA()}{zone}{(lookupZone is not null ? StringTable.cGB() + place : StringTable.cGa())}{StringTable.cGb()}{zone}{StringTable.cGC()}"
                : StringTable.cGc();
            return new ZoneResolution(null, sigefZone, lookupZone, StringTable.cGD(), fail);
        }
        // Zones are compared as exact ordinal strings, so all three derivations must format the
        // same number and suffix.
        if (zone is not null && !string.Equals(zone, drawingZone, StringComparison.Ordinal))
        {
            string forms = lookupZone is not null ? $"{place}{StringTable.cGE()}{lookupZone}" : $"{StringTable.cGd()}{sigefZone}";
            return new ZoneResolution(drawingZone, sigefZone, lookupZone,
                $"{StringTable.cGe()}{drawingZone}{StringTable.GetString323()}{forms}{StringTable.GetString165()}",
                $"{StringTable.cGF()}{drawingZone}{StringTable.cGf()}{zone}{StringTable.cGG()}{ConvertSirgasUtm(zone)}" +
                (sigefZone is not null && sigefZone != zone ? StringTable.cGg() + zone : string.Empty)
                + StringTable.cGH());
        }
        // Reached only when the comparison zone matches the drawing or is absent, so this catches
        // a stored table zone that differs while the looked-up place agrees.
        if (sigefZone is not null && sigefZone != drawingZone)
            return new ZoneResolution(drawingZone, sigefZone, lookupZone, $"{StringTable.cGe()}{drawingZone}{StringTable.cGh()}{sigefZone}{StringTable.GetString165()}", StringTable.cGI());

        // Even with matching zones, a looked-up place farther than 150,000 from the drawing
        // centre, as measured by GeoMapPlanner.Distance, is a problem. The distance is shown
        // divided by 1000.
        if (latitude is { } clatA && longitude is { } clonA && drawingLatitude is { } cdyA && drawingLongitude is { } cdxA
            && GeoMapPlanner.Distance(clatA, clonA, cdyA, cdxA) > 150_000)
            return new ZoneResolution(drawingZone, sigefZone, lookupZone,
                $"{StringTable.cGi()}{(GeoMapPlanner.Distance(clatA, clonA, cdyA, cdxA) / 1000).ToString(StringTable.GetString17())}{StringTable.cGJ()}{place}{StringTable.cGj()}", StringTable.cGK());
        return new ZoneResolution(drawingZone, sigefZone, lookupZone, null, null);
    }

    /// <summary>The UTM zone a drawing is georeferenced in.</summary>
    private static string? DrawingZone(CoordinateSystem system)
    {
        // Only a transverse Mercator system with scale 0.9996 (within 1e-9) and false easting
        // 500,000 counts as UTM; any other projection gives null.
        if (system is not TransverseMercatorSystem utm
            || !(Math.Abs(utm.Projection.Scale - 0.9996) < 1e-9)
            || utm.Projection.FalseEasting != 500_000)
            return null;
        // Converts the central meridian from radians to a zone number: -45° gives (-45+183)/6 =
        // 23. A positive false northing marks the ZS() hemisphere.
        return $"{(int)Math.Round((utm.Projection.CentralMeridian * 180 / Math.PI + 183) / 6)}{(utm.Projection.FalseNorthing > 0 ? StringTable.ZS() : StringTable.vx())}";
    }

    /// <summary>Plain words and the fixes to try for an imagery provider's error.</summary>
    internal static (string, string[]) GetProviderInfo(string error)
    {
        // Matching is done on a lowercased copy and the first matching group wins, so the order of
        // the checks decides which note applies when a text matches several.
        string value = error.ToLowerInvariant();
        if (value.Contains(StringTable.Zs(), StringComparison.Ordinal))
            return (StringTable.ZT(), new[] { StringTable.Zt(), StringTable.ZU(), StringTable.Zu() });
        if (value.Contains(StringTable.ZV(), StringComparison.Ordinal)
            || value.Contains(StringTable.Zv(), StringComparison.Ordinal)
            || value.Contains(StringTable.ZW(), StringComparison.Ordinal))
            return (StringTable.Zw(), new[] { StringTable.ZX(), StringTable.Zx(), StringTable.ZY() });
        if (value.Contains(StringTable.Zy(), StringComparison.Ordinal)
            || value.Contains(StringTable.ZZ(), StringComparison.Ordinal)
            || value.Contains(StringTable.Eu(), StringComparison.Ordinal))
            return (StringTable.Zz(), new[] { StringTable.zA(), StringTable.za() });
        // This note embeds the original error text with its trailing periods removed.
        if (value.Contains(StringTable.zB(), StringComparison.Ordinal)
            || value.Contains(StringTable.zb(), StringComparison.Ordinal))
            return (StringTable.zC() + error.TrimEnd('.') + StringTable.kR(), new[] { StringTable.zc(), StringTable.zD() });
        if (value.Contains(StringTable.zd(), StringComparison.Ordinal)
            || value.Contains(StringTable.zE(), StringComparison.Ordinal)
            || value.Contains(StringTable.ze(), StringComparison.Ordinal))
            return (StringTable.zF(), new[] { StringTable.zf(), StringTable.za() });
        if (value.Contains(StringTable.zG(), StringComparison.Ordinal))
            return (error, new[] { StringTable.zg(), StringTable.za() });
        // Unrecognised errors are returned as they are, with a single general fix.
        return (error, new[] { StringTable.zH() });
    }

    /// <summary>The named gleba, or else the active one, or else the first outer one.</summary>
    internal static GeoGleba? ResolveGleba(Document document, string? name)
    {
        // A given name must resolve; otherwise an argument error lists every gleba as number and
        // name so the caller can retry.
        if (name is { Length: > 0 })
        {
            return GeoGlebas.Pick(document, name)
                ?? throw new ToolArgumentException(
                    $"{StringTable.GetString1033()}{name}{StringTable.GetString1034()}{string.Join(StringTable.GetString205(), GeoGlebas.All(document).Select(g => $"{g.Number}{StringTable.GetString170()}{g.Name}"))}{StringTable.GetString165()}");
        }
        List<GeoGleba> all = GeoGlebas.All(document);
        var active = GeoGlebas.Active(document);
        // Prefers the gleba whose polyline is the active one, then the first that is not internal;
        // returns null when neither exists.
        return all.FirstOrDefault(g => g.Polyline == active)
            ?? all.FirstOrDefault(g => !g.Internal);
    }

    private static BoundingBox3d ResolveArea(ToolContext ctx, string region, out GeoGleba? gleba)
    {
        Document document = ctx.Document;
        gleba = null;
        // The region argument chooses the area: zh() needs a window argument, ll() covers every
        // gleba, and any other value uses a single gleba. Only the single-gleba case sets the out
        // parameter.
        if (region == StringTable.zh())
            return ctx.Args.OptionalWindow(StringTable.nJ()) ?? throw new ToolArgumentException(StringTable.zI());
        if (region == StringTable.ll())
        {
            List<GeoGleba> all = GeoGlebas.All(document);
            if (all.Count == 0)
                throw new ToolArgumentException(StringTable.zi());
            // The box spans all vertices of every gleba, internal ones included.
            return BoundingBox3d.FromPoints([.. all.SelectMany(g => g.State.Vertices.Select(v => v.Position))]);
        }
        gleba = ResolveGleba(document, ctx.Args.OptionalString(StringTable.GetString1031())) ?? throw new ToolArgumentException(StringTable.zi());
        return BoundingBox3d.FromPoints([.. gleba.State.Vertices.Select(v => v.Position)]);
    }

    internal static (IImagerySource, GeoToLatLong) CreateImagerySource(ToolContext ctx, MapKind mode)
    {
        IAssistantImagery imagery = ctx.Host.Imagery ?? throw new ToolArgumentException(StringTable.zJ());
        // Both host imagery and a working georeference are required; without either the call fails
        // before any provider is asked.
        if (ctx.Document.Settings.Geo is not { } located || DrawingGeoreference.Create(located) is not { } georeference)
            throw new ToolArgumentException(StringTable.zj());
        // When the provider cannot supply a source, its reason (or zK() when it gives none) is
        // turned into a note and fixes inside the argument error.
        IImagerySource? source = imagery.Source(mode, out string? reason);
        if (source is null)
        {
            (string note, string[] fixes) = GetProviderInfo(reason ?? StringTable.zK());
            throw new ToolArgumentException(StringTable.zk() + note + StringTable.GetString170() + string.Join(StringTable.GetString170(), fixes));
        }
        // The returned delegate converts drawing coordinates to latitude and longitude for the
        // renderer.
        return (source, new GeoToLatLong(georeference.ToLatLong));
    }

    /// <summary>The imagery tool.</summary>
    private static async Task<ToolOutcome> SatelliteImagery(ToolContext ctx)
    {
        ToolArgs args = ctx.Args;
        Document document = ctx.Document;

        // With no region argument, the region defaults to GetString1031().
        BoundingBox3d box = ResolveArea(ctx, args.OptionalString(StringTable.cGo()) ?? StringTable.GetString1031(), out var gleba);

        var (imagery, to) = CreateImagerySource(ctx, ModeOf(args.OptionalString(StringTable.GetString991())));
        // The margin (default 0.1) is clamped to 0–2 and the size (default 1400) to 256–2000; for
        // example 3000 becomes 2000 and 100 becomes 256.
        RasterGrid grid = RasterGrid.Around(box,
            Math.Clamp(args.Double(StringTable.aSh(), 0.1), 0, 2),
            1e-9, Math.Clamp(args.Int(StringTable.cGp(), 1400), 256, 2000));
        GeoRaster raster = await imagery.RenderAsync(to, grid);
        // Zero coverage means no usable pixels, so the tool returns an error. Partial coverage
        // with an error goes on and is reported as a warning further down.
        if (raster.Coverage <= 0)
        {
            (string note, string[] fixes) = GetProviderInfo(raster.Error ?? StringTable.cGq());
            return ToolOutcome.Error(StringTable.cGR() + note + StringTable.GetString170() + string.Join(StringTable.GetString170(), fixes));
        }

        bool underPlan = args.Bool(StringTable.cGP(), true);
        byte[] png = raster.ToPng();
        // By default the plan is drawn over the imagery; if the host returns null, the plain
        // raster PNG is kept.
        if (underPlan)
        {
            MapUnderlay underlay = ImagerySnapshot.Underlay(raster, out var band);
            // The band produced with the underlay is disposed once the overlay render has finished
            // with it.
            using (band)
                png = ctx.Host.RenderOverMap(grid.Width, grid.Height, grid.Box, underlay) ?? png;
        }

        // One cell step is shared by the gridded image, the stored snapshot and the reply, so all
        // three describe the same grid.
        double cell = ImagerySnapshot.Step(grid);
        byte[] inspectable = ImagerySnapshot.WithGrid(png, grid, cell, raster.Attribution);
        // The snapshot is stored in the document, and its Id is what the reply and summary point
        // to.
        ImagerySnapshotInfo saved = ImagerySnapshot.Remember(document, grid, raster, underPlan, cell);

        // Converts drawing units to metres, so the pixel size is reported both in drawing units
        // and in metres.
        double unit = PaperUnits.MetersPerUnit(document);
        JsonObject view = new()
        {
            [StringTable.cGr()] = saved.Id,
            [StringTable.Qr()] = raster.Source,
            [StringTable.aBQ()] = raster.Attribution,
            [StringTable.cGS()] = new JsonArray(grid.Width, grid.Height),
            [StringTable.cGs()] = new JsonArray(Math.Round(grid.MinX, 3), Math.Round(grid.MaxY, 3)),
            [StringTable.cGT()] = Math.Round(grid.PixelSize, 4),
            [StringTable.cGt()] = Math.Round(grid.PixelSize * unit, 3),
            [StringTable.cGU()] = Math.Round(raster.SourceMetersPerPixel, 2),
            [StringTable.oC()] = raster.Zoom,
            [StringTable.cGu()] = StringTable.CXo()
                + grid.MinX.ToString(StringTable.aJH(), CultureInfo.InvariantCulture)
                + StringTable.cGV()
                + grid.PixelSize.ToString(StringTable.GetString211(), CultureInfo.InvariantCulture)
                + StringTable.cGv()
                + grid.MaxY.ToString(StringTable.aJH(), CultureInfo.InvariantCulture)
                + StringTable.cGW()
                + grid.PixelSize.ToString(StringTable.GetString211(), CultureInfo.InvariantCulture),
            [StringTable.aRt()] = cell,
            [StringTable.cGw()] = Math.Round(raster.Coverage, 3),
            [StringTable.cGX()] = underPlan,
            [StringTable.GetString181()] =
                $"{StringTable.cGx()}{saved.Id}{StringTable.GetString167()}{grid.Width}{StringTable.Lp()}{grid.Height}{StringTable.cGY()}{(grid.PixelSize * unit).ToString(StringTable.kB(), Culture)}{StringTable.bYG()}{(underPlan ? StringTable.cGZ() : StringTable.cGy())}{StringTable.GetString165()}"
        };
        // A raster that has some coverage but also an error still succeeds, and the error is added
        // as a warning field.
        if (raster.Error is { } warning)
            view[StringTable.GetString200()] = StringTable.cGz() + warning;

        return new ToolOutcome(view.ToJsonString(AssistantJson.Options), false, inspectable)
        {
            Summary = $"{StringTable.cgA()}{saved.Id}{StringTable.GetString1043()}{grid.Width}{StringTable.Lp()}{grid.Height}{StringTable.cga()}"
        };
    }

    /// <summary>The SIRGAS 2000 UTM code of a zone such as "23S", or a placeholder.</summary>
    internal static string ConvertSirgasUtm(string zone) =>
        JalteTia.Geo.Points.PointCoordinates.SirgasUtm(
            int.Parse(zone.Substring(0, zone.Length - 1), CultureInfo.InvariantCulture), zone[^1] == 'S')?.ToString(CultureInfo.InvariantCulture)
        ?? StringTable.GetString310();

    /// <summary>
    /// Problem is null when the zones agree; Fix accompanies it with the suggested correction.
    /// </summary>
    private sealed record ZoneResolution(string? DrawingZone, string? TableZone, string? PlaceZone,
        string? Problem, string? Fix);
}
