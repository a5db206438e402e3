/*
 * Picks up to six drawing areas and renders each into one numbered PNG montage, so a model can
 * look at the spots that matter. CaptureAsync reads the arguments and scales the requested width
 * into model units. It takes tiles from explicit views if given; otherwise from clustered
 * annotation and subdivision findings; and failing those, from SuggestBoxes' heuristic spots. Each
 * tile is rendered through the host at a fixed 560×420 size and stitched by Montage. Per-tile
 * metadata numbered 1..n matches the badges drawn on the image.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using NetTopologySuite.Geometries;
using SkiaSharp;
using Localization;
using Schemas;

namespace Subdivision2;

/// <summary>
/// Renders drawing areas as numbered preview images so a vision-capable
/// model can inspect them. Areas come from requested views, from clustered
/// annotation and subdivision findings, or from suggested spots.
/// </summary>
internal static partial class PreviewTools
{
    public const int MaxShots = 6;

    private const int ScreenshotWidth = 560;
    private const int ScreenshotHeight = 420;
    private const double DefaultWidth = 100.0;

    /// <summary>
    /// Yields the single tool definition. The view-item schema needs a point and optionally takes a
    /// width and a reason. MaxShots is joined into the description texts so they follow the
    /// constant; the tool is registered as a read with CaptureAsync as its handler.
    /// </summary>
    public static IEnumerable<ToolDefinition> GetToolDefinitions()
    {
        var viewItem = new JsonObject
        {
            [StringTable.GetString991()] = StringTable.GetString1001(),
            [StringTable.GetString1003()] = SchemaHelpers.BuildObject(new (string, JsonObject, bool)[]
            {
                (StringTable.GetString216(), SchemaHelpers.PointSchema(StringTable.cjW()), true),
                (StringTable.GetString232(), SchemaHelpers.StringProperty(StringTable.cjw()), false),
                (StringTable.ago(), SchemaHelpers.ObjectProperty(StringTable.cjX()), false),
            }),
            [StringTable.GetString1000()] = StringTable.cjx() + MaxShots + StringTable.cjY(),
        };

        yield return new ToolDefinition(
            StringTable.cjt(),
            StringTable.cjU(),
            StringTable.cju() + MaxShots + StringTable.cjV() + StringTable.cjv(),
            SchemaHelpers.BuildObject(new (string, JsonObject, bool)[]
            {
                (StringTable.agF(), viewItem, false),
                (StringTable.GetString950(), SchemaHelpers.NumberProperty(StringTable.cjy() + MaxShots + StringTable.kR()), false),
                (StringTable.agE(), SchemaHelpers.StringProperty(StringTable.cjZ()), false),
            }),
            ToolKind.Read,
            CaptureAsync,
            null);
    }

    /// <summary>
    /// Runs synchronously and hands back completed tasks.
    /// </summary>
    private static Task<ToolOutcome> CaptureAsync(ToolContext ctx)
    {
        var doc = ctx.Document;
        var args = ctx.Args;
        // The shot count defaults to 4 and is clamped to 1..MaxShots. This keeps the montage to at
        // most three rows of two.
        var max = Math.Clamp(args.Int(StringTable.GetString950(), 4), 1, MaxShots);
        var width = args.Double(StringTable.agE(), DefaultWidth);
        if (width <= 0) throw new ToolArgumentException(StringTable.age());
        // The requested width is multiplied by the product of the default insert scale and the
        // paper scale. For example, width 100 with factors 1 and 0.5 gives a model width of 50.
        var screenWidthModelUnits = BlockTools.GetDefaultInsertScale(doc) * AnnotationExport.GetPaperScale(doc);
        var modelWidth = width * screenWidthModelUnits;

        List<PreviewTile> candidates;
        // Explicit views win even when the array is empty; then SuggestBoxes supplies the tiles.
        // The findingCount output is discarded here.
        if (args.Raw[StringTable.agF()] is JsonArray viewsArray)
            candidates = ParseViews(viewsArray, modelWidth);
        else
            candidates = FindingTiles(ctx, modelWidth, max, out _);

        // The source label is fixed before the SuggestBoxes fallback runs. So when there are no
        // views and no findings, it reports that no findings were found, even if suggested spots
        // end up filling the montage.
        var source = args.Raw[StringTable.agF()] is JsonArray
            ? StringTable.agg()
            : candidates.Count > 0 ? StringTable.agG() : StringTable.agf();
        if (candidates.Count == 0)
            candidates = SuggestBoxes(doc, modelWidth);

        // Explicit views can exceed max, up to MaxShots, so the cut applies to every source.
        candidates = candidates.Take(max).ToList();
        if (candidates.Count == 0)
            return Task.FromResult(ToolOutcome.Error(
                StringTable.agH()));

        var pngs = new List<byte[]>();
        foreach (var c in candidates)
        {
            // The box keeps the 560:420 pixel aspect, so its height is 0.75 × width. A tile 100
            // wide spans 75 vertically around its centre.
            var screenHeight = c.Width * ScreenshotHeight / ScreenshotWidth;
            var center = c.Center;
            var expandedBox = new BoundingBox3d(
                new Vector3d(center.X - c.Width / 2, center.Y - screenHeight / 2, 0),
                new Vector3d(center.X + c.Width / 2, center.Y + screenHeight / 2, 0));
            var png = ctx.Host.RenderPng(ScreenshotWidth, ScreenshotHeight, expandedBox);
            // A single failed render aborts the whole call, and any PNGs already made are dropped.
            if (png is null)
                return Task.FromResult(ToolOutcome.Error(StringTable.aEP()));
            pngs.Add(png);
        }

        var meta = new JsonArray();
        // Index i+1 is the same number Montage paints on tile i. Width is rounded to two decimals
        // for the report only.
        for (var i = 0; i < candidates.Count; i++)
            meta.Add(new JsonObject
            {
                [StringTable.GetString46()] = i + 1,
                [StringTable.pO()] = JsonExtensions.ToJsonArray(candidates[i].Center),
                [StringTable.pN()] = Math.Round(candidates[i].Width, 2),
                [StringTable.nG()] = candidates[i].Reason,
            });

        var payload = new JsonObject
        {
            [StringTable.agh()] = meta,
            [StringTable.lV()] = source,
        };
        // The width is formatted with the fixed NumberCulture, so the text does not depend on the
        // machine's locale.
        payload[StringTable.LZ()] = StringTable.agI()
            + width.ToString(StringTable.agi(), NumberCulture) + StringTable.agJ() + ScreenshotWidth + StringTable.agj();
        payload[StringTable.GetString181()] = candidates.Count + StringTable.agK() + source + StringTable.agk();
        return Task.FromResult(new ToolOutcome(payload.ToJsonString(AssistantJson.Options), false, Montage(pngs))
        {
            Summary = StringTable.agL()
                + candidates.Count
                + StringTable.agl(),
        });
    }

    // ------------ views ------------

    private static List<PreviewTile> ParseViews(JsonArray array, double fallbackWidth)
    {
        // Views are capped at MaxShots, and any excess is rejected rather than truncated. The
        // number in the error text is a literal and does not follow MaxShots.
        if (array.Count > MaxShots)
            throw new ToolArgumentException(
                StringTable.ku() + 6 + StringTable.agM());

        // Each view's width defaults to the already scaled fallback width. A width given
        // explicitly is used as is, in model units, without scaling.
        var boxes = new List<PreviewTile>();
        for (var i = 0; i < array.Count; i++)
        {
            // Error messages number views from 1 to match the montage.
            if (array[i] is not JsonObject obj)
                throw new ToolArgumentException(StringTable.agm() + (i + 1) + StringTable.agN());
            var a = new ToolArgs(obj);
            var width = a.Double(StringTable.GetString232(), fallbackWidth);
            if (width <= 0)
                throw new ToolArgumentException(StringTable.agn() + (i + 1) + StringTable.agO());
            boxes.Add(new PreviewTile(
                a.Point(StringTable.GetString216()), width,
                a.OptionalString(StringTable.ago()) ?? StringTable.agP()));
        }
        return boxes;
    }

    // ------------ finding-focused capture ------------

    private static List<PreviewTile> FindingTiles(
        ToolContext ctx, double width, int maxShots, out int findingCount)
    {
        var findings = new List<(Vector3d Position, string Reason)>();
        var report = AnnotationExport.BuildReport(ctx, new ToolArgs(new JsonObject
        {
            [StringTable.mX()] = new JsonArray(AnnotationExport.ValidOptions.Select(option => (JsonNode?)option).ToArray()),
        }));
        var groups = report[StringTable.mW()] as JsonObject ?? new JsonObject();
        foreach (var (key, value) in groups)
        {
            var items = value?[StringTable.TZ()] as JsonArray ?? new JsonArray();
            foreach (var item in items.OfType<JsonObject>())
            {
                // Items without a readable position are skipped silently. The group key serves as
                // the reason.
                if (ReadPoint(item[StringTable.EI()]) is { } position)
                    findings.Add((position, key));
            }
        }

        // The subdivision check only runs when the relevant layer holds polylines. Issues without
        // a reason text get a default label.
        if (BlockSubdivisionTool.PolylinesOnLayer(ctx.Document, StringTable.NC()).Any())
        {
            var check = BlockSubdivisionTool.RunSubdivisionCheck(ctx, new ToolArgs(new JsonObject()), true);
            var issues = check[StringTable.mV()] as JsonArray ?? new JsonArray();
            foreach (var issue in issues.OfType<JsonObject>())
            {
                if (ReadPoint(issue[StringTable.EI()]) is { } position)
                    findings.Add((position, (string?)issue[StringTable.ln()] ?? StringTable.GetString310()));
            }
        }

        findingCount = findings.Count;
        var clusters = new List<(Vector3d Position, List<string> Reasons)>();
        foreach (var (position, reason) in findings)
        {
            // A finding joins the first cluster within 0.35 × width in X and 0.25 × width in Y.
            // With width 100 that means 35 and 25. The cluster keeps its first finding's position
            // as its centre, so clusters do not drift.
            var index = clusters.FindIndex(cluster =>
                Math.Abs(cluster.Position.X - position.X) <= width * 0.35
                && Math.Abs(cluster.Position.Y - position.Y) <= width * 0.25);
            if (index < 0)
                clusters.Add((position, new List<string> { reason }));
            else
                clusters[index].Reasons.Add(reason);
        }

        // The sort is stable, so clusters with equal finding counts keep first-seen order. The
        // label counts repeated reasons: for reasons [a, a, b] it joins "2" + separator + "a" with
        // "1" + separator + "b".
        return clusters
            .OrderByDescending(cluster => cluster.Reasons.Count)
            .Take(maxShots)
            .Select(cluster => new PreviewTile(
                cluster.Position,
                width,
                string.Join(StringTable.by(), cluster.Reasons
                    .GroupBy(reason => reason)
                    .Select(group => group.Count() + StringTable.GetString170() + group.Key))))
            .ToList();
    }

    /// <summary>
    /// Only the first two entries are read and any Z is ignored. Returns null for a non-array, for
    /// fewer than two entries, or for entries that are not numbers.
    /// </summary>
    private static Vector3d? ReadPoint(JsonNode? node)
    {
        if (node is JsonArray array && array.Count >= 2
            && array[0] is JsonValue xValue && array[1] is JsonValue yValue
            && xValue.TryGetValue(out double x) && yValue.TryGetValue(out double y))
            return new Vector3d(x, y, 0);
        return null;
    }

    /// <summary>
    /// Builds heuristic spots in a fixed order: the polygon holding the most interior points, the
    /// sharpest corner of the largest polygon, its largest overlap, and the top-left of the target
    /// layer. Because the caller's Take(max) cuts from the end, the later spots are the first to be
    /// dropped. The whole extent is used only when none of these exist.
    /// </summary>
    private static List<PreviewTile> SuggestBoxes(Document doc, double width)
    {
        var holder = new PointHolder();
        var boxes = new List<PreviewTile>();
        // Points must be filled before WithPointCount is used below, since the counts read this
        // list.
        holder.Points = BlockSubdivisionTool.PolylinesOnLayer(doc, StringTable.NC())
            .Select(p => BlockSubdivisionTool.BuildValidPolygon(BlockSubdivisionTool.ReadClosedVertices(p)).InteriorPoint)
            .ToList();

        // holder.WithPointCount pairs each polygon with a count. Only positive counts are kept, and the highest
        // wins. A default tuple with a null Item1 means no match was found.
        var busiest = BlockSubdivisionTool.PolylinesOnLayer(doc, StringTable.Nc())
            .Select(p => BlockSubdivisionTool.BuildValidPolygon(BlockSubdivisionTool.ReadClosedVertices(p)))
            .Select(holder.WithPointCount)
            .Where(x => x.Item2 > 0)
            .OrderByDescending(x => x.Item2)
            .FirstOrDefault();
        if (busiest.Item1 is not null)
        {
            var point = busiest.Item1.InteriorPoint;
            boxes.Add(new PreviewTile(
                new Vector3d(point.X, point.Y, 0),
                width,
                StringTable.agp() + busiest.Item2 + StringTable.GetString922()));
        }

        var largest = BlockSubdivisionTool.PolylinesOnLayer(doc, StringTable.agQ())
            .Select(p => BlockSubdivisionTool.BuildValidPolygon(BlockSubdivisionTool.ReadClosedVertices(p)))
            .OrderByDescending(p => p.Area)
            .FirstOrDefault();
        if (largest is not null)
        {
            var ring = largest.ExteriorRing.Coordinates;
            // The exterior ring is closed, so its last coordinate repeats the first and is left
            // out. Neighbour indices wrap modulo count: for a square ring of 5 coordinates, count
            // is 4 and corner 0 sits between ring[3] and ring[1].
            var count = ring.Length - 1;
            var sharpest = Enumerable.Range(0, count)
                .MinBy(i => AngleAt(ring[(i + count - 1) % count], ring[i], ring[(i + 1) % count]));
            boxes.Add(new PreviewTile(new Vector3d(ring[sharpest].X, ring[sharpest].Y, 0), width, StringTable.agq()));

            var overlap = BlockSubdivisionTool.FindOverlappingLots(doc, largest)
                .Select(lot => lot.Item3)
                .Where(g => g.Area > 0)
                .MaxBy(g => g.Area);
            if (overlap is not null)
            {
                // The pole precision scales with the overlap's size and has a floor of 0.01. An
                // area of 10000 gives sqrt 100 / 100 = 1.
                var pole = GeometryOps.Pole(overlap, Math.Max(0.01, Math.Sqrt(overlap.Area) / DefaultWidth)).Item1;
                boxes.Add(new PreviewTile(pole, width, StringTable.agR()));
            }
        }

        var targets = doc.CurrentSpace.Entities
            .Where(e => string.Equals(e.Layer.Name, StringTable.aoD(), StringComparison.OrdinalIgnoreCase))
            .ToList();
        var targetExtents = targets.Count > 0 ? doc.ComputeExtents(targets, null) : BoundingBox3d.Empty;
        if (!targetExtents.IsEmpty)
            boxes.Add(new PreviewTile(
                new Vector3d(targetExtents.Min.X + width / 2, targetExtents.Max.Y - width * ScreenshotHeight / ScreenshotWidth / 2, 0),
                width,
                StringTable.agr()));

        if (boxes.Count == 0)
        {
            var ext = doc.ComputeExtents(null, doc.CurrentSpace);
            if (!ext.IsEmpty)
                boxes.Add(new PreviewTile((ext.Min + ext.Max) * 0.5, Math.Max(ext.Max.X - ext.Min.X, width), StringTable.agS()));
        }

        return boxes;
    }

    /// <summary>
    /// Returns the interior angle at point, in the range 0..π. A difference of direction angles
    /// greater than π is folded back as 2π minus it, so a right angle yields π/2 whichever way the
    /// ring winds.
    /// </summary>
    internal static double AngleAt(Coordinate previous, Coordinate point, Coordinate next)
    {
        double num = Math.Atan2(previous.Y - point.Y, previous.X - point.X);
        double num2 = Math.Atan2(next.Y - point.Y, next.X - point.X);
        double num3 = Math.Abs(num - num2);
        return (num3 > 3.1415926535897931) ? (6.2831853071795862 - num3) : num3;
    }

    // ------------ montage ------------

    private static byte[] Montage(List<byte[]> pngs)
    {
        // A single shot fills the canvas; otherwise two columns are used. For 5 shots that gives 3
        // rows and a canvas of 2·560+6 = 1126 by 3·420+12 = 1272 pixels.
        int cols = pngs.Count == 1 ? 1 : 2;
        int rows = (pngs.Count + cols - 1) / cols;
        const int gap = 6;
        var info = new SKImageInfo(cols * ScreenshotWidth + (cols - 1) * gap,
            rows * ScreenshotHeight + (rows - 1) * gap);

        using var surface = SKSurface.Create(info);
        var canvas = surface.Canvas;
        canvas.Clear(SKColors.Gray);
        using var pnt = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        using var font = new SKFont(SKTypeface.Default, 22, 1, 0);
        using var fontf = new SKPaint { Color = SKColors.White, IsAntialias = true };
        for (var i = 0; i < pngs.Count; i++)
        {
            using var bmp = SKBitmap.Decode(pngs[i]);
            var x = (i % cols) * (ScreenshotWidth + gap);
            var y = (i / cols) * (ScreenshotHeight + gap);
            // A PNG that fails to decode leaves its cell gray, but the cell still gets its number
            // badge so numbering stays aligned with the metadata.
            if (bmp is not null)
                canvas.DrawBitmap(bmp, new SKRect(x, y, x + ScreenshotWidth, y + ScreenshotHeight));
            // A 34×30 black badge in each cell's top-left corner, with the white 1-based index
            // drawn over it.
            canvas.DrawRect(new SKRect(x, y, x + 34, y + 30), pnt);
            canvas.DrawText((i + 1).ToString(CultureInfo.InvariantCulture), x + 10, y + 23, font, fontf);
        }

        using var snap = surface.Snapshot();
        using var data = snap.Encode(SKEncodedImageFormat.Png, 90);
        return data.ToArray();
    }

    /// <summary>
    /// Static readonly and initialised with the class, so it is ready before CaptureAsync formats
    /// the width.
    /// </summary>
    private static readonly CultureInfo NumberCulture = CultureInfo.GetCultureInfo(StringTable.kc());

    /// <summary>
    /// Centre and width are in model units, and Reason is the caption reported for the tile.
    /// </summary>
    private sealed record PreviewTile(Vector3d Center, double Width, string Reason);

    private sealed partial class PointHolder
    {
        /// <summary>
        /// Held in a field so that WithPointCount can serve as a method group inside the LINQ
        /// query.
        /// </summary>
        public List<NetTopologySuite.Geometries.Point> Points = new();

        // Pairs a polygon with the number of the points that fall inside it.
        public (NetTopologySuite.Geometries.Polygon, int) WithPointCount(NetTopologySuite.Geometries.Polygon polygon) =>
            (polygon, Points.Count(polygon.Contains));
    }
}
