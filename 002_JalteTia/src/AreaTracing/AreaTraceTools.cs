/*
 * Exposes one assistant tool that traces an area boundary inside a chosen parcel, either from
 * rendered aerial imagery or from drawn shapes alone, and can list, preview, write or delete such
 * traced areas in the drawing. GetToolDefinitions registers the schema and hands RunAsync as the
 * handler. RunAsync merges options stored on an earlier area of the same name with the fresh
 * arguments, converts points and shapes into drawing coordinates, and runs AreaTracer. It then
 * either returns a preview with a thumbnail or writes the result inside one undoable transaction.
 * Thumbnail renders the photo, the traced outline and the parcel limit into a georeferenced PNG.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Localization;
using NetTopologySuite.Geometries;
using Schemas;
using SkiaSharp;
using Subdivision2;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Engineering.Imagery;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor;
using JalteTia.Geo;

namespace AreaTracing;

internal static class AreaTraceTools
{
    private static readonly CultureInfo _de = CultureInfo.GetCultureInfo(StringTable.GetString1097());
    /// <summary>
    /// Trace kinds offered in the schema enum; its first entry is also the default kind in
    /// RunAsync, and its last entry is the manual kind that needs no imagery.
    /// </summary>
    private static readonly string[] _koennen =
        [StringTable.GetString4607(), StringTable.GetString4608(), StringTable.GetString4609(), StringTable.GetString1925(), StringTable.GetString4610()];

    public static IEnumerable<ToolDefinition> GetToolDefinitions()
    {
        // All parameters are declared optional; RunAsync supplies the defaults (mode
        // GetString14962, kind GetString4607, numeric tracing defaults) when a key is absent.
        yield return new ToolDefinition(
            StringTable.GetString14966(),
            StringTable.GetString14967(),
            StringTable.GetString14968(),
            SchemaHelpers.BuildObject([
                (StringTable.GetString546(), SchemaHelpers.EnumProperty(StringTable.GetString14969(), [StringTable.GetString14962(), StringTable.GetString1534(), StringTable.GetString1537(), StringTable.GetString1059()]), false),
                PerimeterCommands.GlebaParameter,
                (StringTable.GetString2107(), SchemaHelpers.EnumProperty(StringTable.GetString14970(), _koennen), false),
                (StringTable.GetString246(), SchemaHelpers.ObjectProperty(StringTable.GetString14971()), false),
                (StringTable.GetString14179(), SchemaHelpers.ObjectProperty(StringTable.GetString14972()), false),
                (StringTable.GetString2851(), SchemaHelpers.PointArraySchema(StringTable.GetString14973()), false),
                (StringTable.GetString2887(), SchemaHelpers.PointArraySchema(StringTable.GetString14974()), false),
                (StringTable.GetString14975(), SchemaHelpers.StringProperty(StringTable.GetString14976()), false),
                (StringTable.GetString14977(), SchemaHelpers.NumberProperty(StringTable.GetString14978()), false),
                (StringTable.GetString14979(), SchemaHelpers.StringProperty(StringTable.GetString14980()), false),
                (StringTable.GetString14981(), SchemaHelpers.StringProperty(StringTable.GetString14982()), false),
                (StringTable.GetString14983(), SchemaHelpers.StringProperty(StringTable.GetString14984()), false),
                (StringTable.GetString14985(), SchemaHelpers.StringProperty(StringTable.GetString14986()), false),
                (StringTable.GetString14987(), SchemaHelpers.StringProperty(StringTable.GetString14988()), false),
                (StringTable.GetString14989(), SchemaHelpers.BooleanProperty(StringTable.GetString1545()), false),
                (StringTable.GetString2447(), ShapeArraySchema(StringTable.GetString14990()), false),
                (StringTable.GetString2446(), ShapeArraySchema(StringTable.GetString14991()), false),
                (StringTable.GetString2555(), SchemaHelpers.BooleanProperty(StringTable.GetString14992()), false),
                (StringTable.GetString14993(), SchemaHelpers.BooleanProperty(StringTable.GetString14994()), false),
                (StringTable.GetString238(), SchemaHelpers.ObjectProperty(StringTable.GetString14995()), false),
                (StringTable.GetString14175(), SchemaHelpers.NumberProperty(StringTable.GetString14996()), false),
            ]),
            ToolKind.Write,
            RunAsync,
            args =>
            {
                // Builds the short action text from the arguments: one form for mode GetString1059
                // carrying the requested name, another carrying the kind, which falls back to the
                // first _koennen entry.
                string mode = args.OptionalString(StringTable.GetString546()) ?? StringTable.GetString14962();
                return mode == StringTable.GetString1059()
                    ? StringTable.GetString14963() + args.OptionalString(StringTable.GetString246()) + StringTable.GetString103()
                    : StringTable.GetString14964() + (args.OptionalString(StringTable.GetString2107()) ?? StringTable.GetString4607()) + StringTable.GetString922();
            })
        {
            // Reports a dry run for exactly the two modes that RunAsync finishes before opening
            // any transaction: the listing mode and the preview mode.
            DryRun = args =>
            {
                string mode = args.OptionalString(StringTable.GetString546()) ?? StringTable.GetString14962();
                return mode == StringTable.GetString14962() || mode == StringTable.GetString1537();
            },
            Timeout = TimeSpan.FromMinutes(3),
        };
    }

    /// <summary>
    /// Builds the schema for an array of shape objects, where each item needs a point list and may
    /// carry a second property that ShapesOf reads as a radius in meters.
    /// </summary>
    private static JsonObject ShapeArraySchema(string description)
    {
        JsonObject schema = new();
        schema[StringTable.GetString991()] = StringTable.GetString1001();
        schema[StringTable.GetString1000()] = description + StringTable.GetString4605();
        schema[StringTable.GetString1003()] = SchemaHelpers.BuildObject([
            (StringTable.GetString224(), SchemaHelpers.PointArraySchema(StringTable.GetString1545()), true),
            (StringTable.GetString4606(), SchemaHelpers.StringProperty(StringTable.GetString1545()), false),
        ]);
        return schema;
    }

    /// <summary>
    /// Branches on mode: listing returns at once, deleting needs only the name, and every other
    /// mode traces. Of the tracing modes, the preview mode returns before any transaction and the
    /// remaining mode writes the result.
    /// </summary>
    private static async Task<ToolOutcome> RunAsync(ToolContext ctx)
    {
        ToolArgs a = ctx.Args;
        Document doc = ctx.Document;
        string mode = a.OptionalString(StringTable.GetString546()) ?? StringTable.GetString14962();
        // Meters per drawing unit; lengths in meters from the arguments are divided by it to get
        // drawing units, and drawing results are multiplied by it for reporting.
        double unit = PaperUnits.MetersPerUnit(doc);
        GeoToLatLong geo = GeoSgl.Converter(doc);

        if (mode == StringTable.GetString1537())
        {
            // Listing mode reads every existing image area and reports name, layer, hectares
            // rounded to four places, a flag from IsSingle, and the entity count, plus a joined
            // one-line summary.
            List<ImageArea> areas = ImageAreas.All(doc, geo, unit);
            JsonArray items = new JsonArray([.. areas.Select(static x => (JsonNode)new JsonObject
            {
                [StringTable.GetString1234()] = x.Name,
                [StringTable.GetString405()] = x.Layer,
                [StringTable.GetString1109()] = Math.Round(x.Hectares, 4),
                [StringTable.GetString1588()] = x.IsSingle ? StringTable.GetString1589() : StringTable.GetString1590(),
                [StringTable.GetString2188()] = x.Entities.Count,
            })]);
            return ToolOutcome.Json(new JsonObject
            {
                [StringTable.GetString2254()] = items,
                [StringTable.GetString181()] = areas.Count == 0
                    ? StringTable.GetString14997()
                    : string.Join(StringTable.GetString208(), areas.Select(static x => x.Name + StringTable.GetString167() + ImageAreas.FormatHa(x.Hectares) + (x.IsSingle ? StringTable.GetString7526() : string.Empty))),
            });
        }

        string kind = a.OptionalString(StringTable.GetString2107()) ?? StringTable.GetString4607();
        TraceKind art = ImageAreas.KindOf(kind);
        (string defaultName, int defaultNr, _) = ImageAreas.Defaults(art);
        string? requestedName = a.OptionalString(StringTable.GetString246());
        // A non-empty requested name is trimmed; otherwise the manual kind gets its own fixed name
        // and every other kind uses the default name for its TraceKind.
        string name = requestedName is { Length: > 0 }
            ? requestedName.Trim()
            : kind == StringTable.GetString4610() ? StringTable.GetString14998() : ImageAreas.DefaultName(art);

        if (mode == StringTable.GetString1059())
        {
            // Names match case-insensitively, and the entities of every matching area are
            // collected, so duplicates with the same name are all erased together.
            List<Entity> zuLoeschen = [.. ImageAreas.All(doc, null, unit).Where(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)).SelectMany(static x => x.Entities)];
            if (zuLoeschen.Count == 0)
                return ToolOutcome.Error(StringTable.GetString14999() + name + StringTable.GetString15000());
            using Transaction t = doc.StartTransaction(ctx.UndoName);
            t.Erase(zuLoeschen, doc.ModelSpace);
            t.Commit();
            return ToolOutcome.Json(new JsonObject
            {
                [StringTable.GetString1688()] = zuLoeschen.Count,
                [StringTable.GetString181()] = $"{StringTable.GetString103()}{name}{StringTable.GetString15001()}{zuLoeschen.Count}{StringTable.GetString15002()}",
            });
        }

        GeoGleba gleba = MapToolSupport.ResolveGleba(doc, a.OptionalString(StringTable.GetString1031()))
            ?? throw new ToolArgumentException(StringTable.GetString15003());
        Geometry limit = ImageAreas.Limit(gleba);

        // Unless the boolean GetString2555 is true, options stored on the first existing area of
        // the same name are reused, so a repeated call only needs to send what changes.
        JsonObject? opts = a.Bool(StringTable.GetString2555(), false) ? null
            : ImageAreas.All(doc, null, unit).FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))?.Options;
        JsonObject values = Merge(opts, a.Raw);

        ToolArgs all = new(values);
        string? underlay = all.OptionalString(StringTable.GetString14179());
        // When an underlay snapshot is named it must exist; its grid then defines the coordinate
        // frame of all incoming points.
        ImagerySnapshotInfo? keep = string.IsNullOrEmpty(underlay)
            ? null
            : ImagerySnapshot.Find(doc, underlay!) ?? throw new ToolArgumentException(StringTable.GetString15004() + underlay + StringTable.GetString15005());

        // Points arrive in the snapshot's grid frame when an underlay is set and are mapped into
        // drawing coordinates; without one they pass through unchanged.
        Vector3d ToInner(Vector3d point) => keep is null ? point : keep.Grid.ToDrawing(point.X, point.Y);
        List<Vector3d> PointsOf(string key) => all.Has(key)
            ? [.. all.Points(key, 0).Select(ToInner)] : [];
        // Reads shapes from the merged values, not the raw arguments, so appended shapes from
        // earlier runs are included. A shape needs either a positive radius or at least three
        // points. For example, a radius of 5 m at 0.001 m per unit becomes 5000 drawing units.
        List<TraceShape> ShapesOf(string key)
        {
            JsonArray shapes = values[key] as JsonArray ?? [];
            return [.. shapes.OfType<JsonObject>().Select(item =>
            {
                ToolArgs shape = new(item);
                List<Vector3d> pts = [.. shape.Points(StringTable.GetString224(), 1).Select(ToInner)];
                double r = shape.Double(StringTable.GetString4606(), 0) / unit;
                if (r <= 0 && pts.Count < 3) throw new ToolArgumentException(StringTable.GetString14965());
                return new TraceShape(pts, r);
            })];
        }

        List<TraceShape> areasIn = ShapesOf(StringTable.GetString2446());
        List<TraceShape> areasOut = ShapesOf(StringTable.GetString2447());
        // Samples under GetString2851 are marked true and those under GetString2887 false; both go
        // through ToInner.
        List<TraceSample> samples = [
            .. PointsOf(StringTable.GetString2851()).Select(static x => new TraceSample(x, true)),
            .. PointsOf(StringTable.GetString2887()).Select(static x => new TraceSample(x, false))];
        // Unset tracing options fall back to fixed defaults here: a 200 m² patch minimum, a 100 m²
        // hole maximum, zero open and close distances, and a simplify value of -1.
        TraceOptions opt = new()
        {
            Kind = art,
            Threshold = all.OptionalDouble(StringTable.GetString14975()),
            Samples = new ReadOnlyListView<TraceSample>(samples),
            Clusters = all.Int(StringTable.GetString14977(), 0),
            MinPatchM2 = all.Double(StringTable.GetString14979(), 200),
            MaxHoleM2 = all.Double(StringTable.GetString14981(), 100),
            OpenM = all.Double(StringTable.GetString14983(), 0),
            CloseM = all.Double(StringTable.GetString14985(), 0),
            SimplifyM = all.Double(StringTable.GetString14987(), -1),
            Smooth = all.Bool(StringTable.GetString14989(), false),
            Exclude = areasOut,
            Include = areasIn,
        };

        GeoRaster? raster = null;
        TraceResult result;
        if (kind == StringTable.GetString4610())
        {
            // The manual kind builds the area only from include and exclude shapes within the
            // limit, so it needs at least one include shape and renders no raster.
            if (areasIn.Count == 0) throw new ToolArgumentException(StringTable.GetString15006());
            result = AreaTracer.Manual(areasIn, areasOut, limit, unit);
        }
        else
        {
            (IImagerySource source, GeoToLatLong sourceGeo) = MapToolSupport.CreateImagerySource(ctx, MapKind.Aerial);
            // The raster size is clamped to 400–4000 with a default of 2400; a request of 5000
            // gives 4000.
            int size = Math.Clamp(all.Int(StringTable.GetString14175(), 2400), 400, 4000);
            raster = await source.RenderAsync(sourceGeo, ImageAreas.AnalysisGrid(limit, unit, size), default);
            // Zero coverage means the imagery provider returned nothing usable, so the call ends
            // with the provider's message and hints instead of tracing.
            if (raster.Coverage <= 0)
            {
                (string message, string[] hints) = MapToolSupport.GetProviderInfo(raster.Error ?? StringTable.GetString15007());
                return ToolOutcome.Error(StringTable.GetString15008() + message + StringTable.GetString170() + string.Join(StringTable.GetString170(), hints));
            }

            // Copies the raster into a non-nullable local so the lambda below captures a value
            // known to be set.
            GeoRaster scene = raster;
            try
            {
                // Tracing runs under the host's busy indicator with its cancellation token.
                // Argument errors from the tracer are rethrown as tool argument errors so they are
                // reported as bad input.
                result = await ctx.Host.BusyAsync(StringTable.GetString15009(), (_, ct) => AreaTracer.Trace(scene, limit, opt, unit, ct));
            }
            catch (ArgumentException ex)
            {
                throw new ToolArgumentException(ex.Message);
            }
        }

        (double ha, bool sgl) = ImageAreas.Hectares(result.Area, geo, unit);
        JsonObject detail = new()
        {
            [StringTable.GetString1234()] = name,
            [StringTable.GetString1031()] = !string.IsNullOrEmpty(gleba.Name) ? gleba.Name : gleba.Number.ToString(CultureInfo.InvariantCulture),
            [StringTable.GetString1109()] = Math.Round(ha, 4),
            [StringTable.GetString1588()] = sgl ? StringTable.GetString1589() : StringTable.GetString1590(),
            [StringTable.GetString1550()] = result.Parts,
            [StringTable.GetString2773()] = result.Method,
        };
        if (kind != StringTable.GetString4610())
        {
            detail[StringTable.GetString15010()] = Math.Round(result.Threshold, 3);
            detail[StringTable.GetString15011()] = Math.Round(result.Otsu, 3);
            // PixelSize is in drawing units, so multiplying by unit reports it in meters.
            detail[StringTable.GetString14183()] = Math.Round(result.PixelSize * unit, 3);
            detail[StringTable.GetString15012()] = result.RemovedPatches;
            detail[StringTable.GetString15013()] = result.FilledHoles;
        }
        if (areasOut.Count > 0) detail[StringTable.GetString15014()] = areasOut.Count;

        // An empty or zero-area result returns a warning with the details and writes nothing; no
        // thumbnail is made.
        if (result.Area.IsEmpty || result.Area.Area <= 0)
        {
            detail[StringTable.GetString181()] = StringTable.GetString15015();
            return ToolOutcome.Json(detail) with { Level = ToolLevel.Warning, Summary = StringTable.GetString15016() };
        }

        // In the manual kind raster is still null, so Thumbnail draws over a plain background on a
        // grid built around the limit.
        byte[] thumb = Thumbnail(raster, result.Area, limit);

        // Preview mode returns the details with the thumbnail attached and leaves the drawing
        // unchanged.
        if (mode == StringTable.GetString14962())
        {
            detail[StringTable.GetString181()] = $"{StringTable.GetString15017()}{name}{StringTable.GetString15018()}{ImageAreas.FormatHa(ha)}{(sgl ? StringTable.GetString7526() : string.Empty)}{StringTable.GetString2734()}{result.Parts}{StringTable.GetString15019()}";
            return new ToolOutcome(detail.ToJsonString(AssistantJson.Options), false, thumb) { Summary = StringTable.GetString15020() + ImageAreas.FormatHa(ha) };
        }

        // values is passed to ImageAreas.Write as its last argument, and removing the mode key
        // keeps it out of that set.
        values.Remove(StringTable.GetString546());
        using (Transaction t = doc.StartTransaction(ctx.UndoName))
        {
            double textHeight = BlockSubdivisionTool.ResolveTextSize(ctx, StringTable.GetString4135(), null);
            string? layer = all.OptionalString(StringTable.GetString238());
            (List<Entity> ents, int removed, _, _) = ImageAreas.Write(doc, t, result.Area, name, layer is { Length: > 0 } ? layer : defaultName, defaultNr, all.Bool(StringTable.GetString14993(), false), textHeight, geo, unit, values);
            t.Commit();

            // The reported layer comes from the first written entity, and handles are listed only
            // for the written polylines.
            detail[StringTable.GetString405()] = ents.FirstOrDefault()?.Layer.Name;
            detail[StringTable.GetString244()] = new JsonArray([.. ents.OfType<Polyline>().Select(static x => (JsonNode)JsonExtensions.ToInvariantString(x.Handle))]);
            if (removed > 0) detail[StringTable.GetString15021()] = removed;
        }

        // The thumbnail is queued on the context only in trial sessions; otherwise the written
        // result is reported as JSON alone.
        if (ctx.IsTrial) ctx.Thumbnails.Add(thumb);
        detail[StringTable.GetString181()] = $"{StringTable.GetString103()}{name}{StringTable.GetString2025()}{ImageAreas.FormatHa(ha)}{(sgl ? StringTable.GetString7526() : string.Empty)}{StringTable.GetString2734()}{result.Parts}{StringTable.GetString15022()}";
        return ToolOutcome.Json(detail) with { Summary = name + StringTable.GetString167() + ImageAreas.FormatHa(ha) };
    }

    /// <summary>
    /// Starts from a deep copy of the stored options, then applies the fresh arguments. The keys
    /// GetString2555 and GetString546 are skipped so they never carry over. The two shape arrays
    /// are appended rather than replaced when both sides hold arrays: two stored exclude shapes
    /// plus one new one give three. Every other key overwrites.
    /// </summary>
    private static JsonObject Merge(JsonObject? previous, JsonObject fresh)
    {
        JsonObject result = (previous?.DeepClone() as JsonObject) ?? new JsonObject();
        foreach ((string key, JsonNode? value) in fresh)
        {
            if (key == StringTable.GetString2555() || key == StringTable.GetString546()) continue;
            if (key == StringTable.GetString2447() || key == StringTable.GetString2446())
            {
                if (result[key] is JsonArray old && value is JsonArray add)
                {
                    // Nodes are deep-cloned because a System.Text.Json node can belong to only one
                    // parent, and the fresh arguments still own theirs.
                    foreach (JsonNode? node in add) old.Add(node?.DeepClone());
                    continue;
                }
            }
            result[key] = value?.DeepClone();
        }
        return result;
    }

    /// <summary>
    /// Renders the traced outline over the photo and returns a PNG carrying its own grid, so the
    /// image can be placed back in the drawing.
    /// </summary>
    private static byte[] Thumbnail(GeoRaster? raster, Geometry umriss, Geometry limit)
    {
        Envelope umrahmen = limit.EnvelopeInternal;
        RasterGrid grid = raster?.Grid ?? RasterGrid.Around(new BoundingBox3d(new Vector3d(umrahmen.MinX, umrahmen.MinY, 0), new Vector3d(umrahmen.MaxX, umrahmen.MaxY, 0)), 0.05, 1e-9, 1200);
        // Caps the longer side at 1400 pixels and never enlarges. A 2800×1400 grid gives scale 0.5
        // and a 1400×700 image; an 800×600 grid stays at scale 1.
        double scale = Math.Min(1, 1400d / Math.Max(grid.Width, grid.Height));
        int w = Math.Max(1, (int)Math.Round(grid.Width * scale)), h = Math.Max(1, (int)Math.Round(grid.Height * scale));
        using SKSurface s = SKSurface.Create(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Premul));
        SKCanvas c = s.Canvas;
        c.Clear(new SKColor(90, 90, 90));
        if (raster is not null)
        {
            using SKBitmap bmp = raster.ToBitmap();
            using SKPaint photoPaint = new() { FilterQuality = SKFilterQuality.Medium };
            // The whole raster is stretched onto the reduced canvas, which matches because w and h
            // follow the grid's aspect ratio.
            c.DrawBitmap(bmp, new SKRect(0, 0, w, h), photoPaint);
        }
        using SKPath p = ImageAreas.Path(umriss, grid, scale);
        using SKPath lim = ImageAreas.Path(limit, grid, scale);
        using SKPaint fill = new() { Color = new SKColor(255, 230, 0, 70), Style = SKPaintStyle.Fill, IsAntialias = true };
        using SKPaint stroke = new() { Color = new SKColor(255, 230, 0), Style = SKPaintStyle.Stroke, StrokeWidth = 2, IsAntialias = true };
        using SKPaint hatching = new() { Color = new SKColor(230, 40, 40), Style = SKPaintStyle.Stroke, StrokeWidth = 2.5f, IsAntialias = true };
        // The fill goes first and the outline stroke last, so the yellow contour stays on top of
        // the red limit line.
        c.DrawPath(p, fill);
        // Der erlaubte Bereich in Rot, deutlich breiter, damit auch er als eine Kontur zu sehen ist.
        c.DrawPath(lim, hatching);
        c.DrawPath(p, stroke);
        using SKImage img = s.Snapshot();
        using SKData png = img.Encode(SKEncodedImageFormat.Png, 100);
        byte[] image = png.ToArray();
        // Pixel size is divided by scale so the smaller image still covers the same ground. For
        // example, 0.2 units per pixel at scale 0.5 becomes 0.4 units per pixel.
        RasterGrid grossesBild = new(grid.MinX, grid.MaxY, grid.PixelSize / scale, w, h);
        // Without a raster, the attribution is empty.
        return ImagerySnapshot.WithGrid(image, grossesBild, ImagerySnapshot.Step(grossesBild), raster?.Attribution ?? string.Empty);
    }
}
