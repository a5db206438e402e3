/*
 * Helpers for a lot-subdivision tool. They gather parcel geometries from document layers and draw
 * traced outlines. They erase lots whose interior point lies in no parcel, with each edit wrapped
 * in one undoable transaction. They also store and read a style as JSON in a hidden block
 * attribute and build the tool's JSON schema definition. Small numeric helpers fold angles into
 * [0,180), match parcels by area and interior point, pick a median area, and read JSON numbers
 * with a zero fallback. Per-document state sits in ConditionalWeakTables, and per-flow totals sit
 * in an AsyncLocal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Threading;
using Localization;
using Schemas;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Mcp;
using JalteTia.Assistant.Mcp.Tools;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Editor.Lots;
using Geometry = NetTopologySuite.Geometries.Geometry;
using Polygon = NetTopologySuite.Geometries.Polygon;
using Polyline = JalteTia.Core.Entities.Polyline;

namespace Subdivision2;

internal static partial class PolylineTools
{
    private static readonly CultureInfo NumberCulture = CultureInfo.GetCultureInfo(StringTable.kc());

    private static readonly string[] lotStyleNames =
    {
        StringTable.alQ(), StringTable.alX(), StringTable.alx(), StringTable.alY(), StringTable.abb(), StringTable.aly(),
        StringTable.alZ(), StringTable.alz(), StringTable.aMA(), StringTable.aMa(), StringTable.aMB(), StringTable.aMb(),
        StringTable.aMC(), StringTable.aMc(), StringTable.Kr(), StringTable.KS(),
    };

    private static readonly string[] labelFieldNames =
    {
        StringTable.vN(), StringTable.Uj(), StringTable.GetString268(), StringTable.aMD(), StringTable.aMd(), StringTable.aME(),
    };

    internal static readonly string[] AllowedStyles =
    {
        StringTable.pO(), StringTable.aMe(), StringTable.alM(), StringTable.aMF(), StringTable.aMf(), StringTable.KN(),
    };

    private static readonly string[] layerNames = { StringTable.Nf(), StringTable.NP(), StringTable.Nq(), StringTable.NS() };

    /// <summary>
    /// ConditionalWeakTable holds the Document key weakly, so a cached entry lives only as long as
    /// its document and keeps no closed document alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Document, CacheKey> cacheKeysByDocument = new();

    private static readonly ConditionalWeakTable<Document, CachedRunSet> DocumentCache = new();

    /// <summary>
    /// Each async flow sees its own dictionary reference, and child flows inherit the reference
    /// current when they start; mutating that dictionary is visible to every flow sharing it, while
    /// assigning a new one is not.
    /// </summary>
    private static readonly AsyncLocal<Dictionary<string, double>> asyncTotals = new();

    private static readonly string[] defaultToolNames = { StringTable.aGu(), StringTable.aLs(), StringTable.aLT(), StringTable.aLr() };

    internal static readonly string[] AllowedModes = { StringTable.all(), StringTable.alh(), StringTable.aLO(), StringTable.aLP(), StringTable.alI() };

    private static readonly CultureInfo numberCulture = CultureInfo.GetCultureInfo(StringTable.kc());

    private static readonly int[] lotSizes = { 31, 51, 131, 171, 211, 61, 91, 151, 41, 111 };

    private static readonly int[] frontageSizes = { 51, 31, 171 };

    /// <summary>
    /// Reads polylines from two fixed layers plus every BlockSubdivisionTool layer name,
    /// deduplicated case-insensitively so a name listed twice is read once, then keeps only
    /// geometries that intersect the boundary.
    /// </summary>
    private static List<Geometry> GetParcelGeometries(Document document, Polygon boundary)
    {
        var source = new LayerPolylineSource { Document = document, Boundary = boundary };
        return new[] { StringTable.Nc(), StringTable.NC() }
            .Concat(BlockSubdivisionTool.LayerNames.Values)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .SelectMany(source.PolylinesOnLayer)
            .Select(DelegateCache2.Instance.PolylineToGeometry)
            .Where(source.IntersectsBoundary)
            .ToList();
    }

    /// <summary>
    /// Returns the summed length of all traced rings; when tracing yields nothing it returns 0
    /// without opening a transaction.
    /// </summary>
    private static double DrawLotOutlines(ToolContext context, Polygon boundary, PlanningParameters parameters)
    {
        Document document = context.Document;
        List<List<Vector3d>> rings = TraceSidewalks(boundary, GetParcelGeometries(document, boundary), BlockSubdivisionTool.GetGeometries(document), parameters);
        if (rings.Count == 0)
        {
            return 0d;
        }

        double total = 0d;
        using (Transaction transaction = document.StartTransaction(context.UndoName))
        {
            Layer layer = ToolCatalog3.ResolveLayer(context, transaction, StringTable.alO());
            foreach (List<Vector3d> ring in rings)
            {
                // A ring counts as closed only with more than three points and first and last
                // within 1e-6; a square traced as five points with a repeated start becomes four
                // vertices with IsClosed set, since the closed flag supplies the final edge.
                bool closed = ring.Count > 3 && (ring[0] - ring[ring.Count - 1]).Length < 1e-06;
                var polyline = new Polyline(layer, PolylineKind.Lightweight) { IsClosed = closed };
                IEnumerable<Vector3d> points = closed ? ring.Take(ring.Count - 1) : ring;
                polyline.Vertices.AddRange(points.Select(DelegateCache2.Instance.ToVertexOne));
                transaction.Add(polyline, null);
                // Length is measured on the full ring, closing point included, so a closed ring
                // contributes its whole perimeter.
                total += GeometryOps.Line(ring).Length;
            }

            // If anything throws before this commit, the transaction is disposed uncommitted and
            // no outline is kept.
            transaction.Commit();
            return total;
        }
    }

    private static string FormatTwoDecimals(double value)
        => BlockSubdivisionTool.FormatNumber(value, 2);

    /// <summary>
    /// Erases each lot on the second layer, together with its labels, when its interior point lies
    /// in none of the buffered parcels from the first layer; orphaned labels are erased afterwards
    /// in the same transaction.
    /// </summary>
    private static void EraseUnmatchedLots(Document document, string undoName)
    {
        using (Transaction transaction = document.StartTransaction(undoName))
        {
            List<Geometry> parcels = BlockSubdivisionTool.PolylinesOnLayer(document, StringTable.Nc())
                .Select(DelegateCache2.Instance.BufferedPolyline)
                .ToList();
            // ToList snapshots the lots before the loop erases from the document.
            foreach (Polyline lot in BlockSubdivisionTool.PolylinesOnLayer(document, StringTable.NC()).ToList())
            {
                var filter = new LotFilterContext
                {
                    Point = BlockSubdivisionTool.BuildValidPolygon(BlockSubdivisionTool.ReadClosedVertices(lot)).InteriorPoint,
                };
                if (!parcels.Exists(filter.ContainsSeedPoint))
                {
                    LotLabeling.RemoveLabels(document, transaction, lot);
                    transaction.Erase(lot, null);
                }
            }

            transaction.Erase(LotLabeling.Orphans(document), null);
            transaction.Commit();
        }
    }

    /// <summary>
    /// The style JSON is the default value of the first attribute definition in the style block; a
    /// missing block or attribute passes null to Parse.
    /// </summary>
    internal static LoteamentoStyle ReadStyleFromBlock(Document document)
    {
        BlockDefinition? block = document.Blocks[StringTable.alo()];
        string? json = block?.Entities.OfType<AttributeDefinition>().FirstOrDefault()?.DefaultValue;
        return LoteamentoStyle.Parse(json);
    }

    /// <summary>
    /// Every schema property is flagged false in the tuple's third slot, and execution goes to a
    /// handler that carries the lookup delegate for finding other tools.
    /// </summary>
    public static ToolDefinition CreateLotTool(Func<string, ToolDefinition> lookup)
    {
        var handler = new LoteamentoToolHandler { ToolLookup = lookup };
        return new ToolDefinition(
            StringTable.GetString756(),
            StringTable.alP(),
            StringTable.alp(),
            SchemaHelpers.BuildObject(new (string, JsonObject, bool)[]
            {
                (StringTable.alQ(), SchemaHelpers.EnumProperty(StringTable.alq(), LoteamentoStyle.Presets.Select(preset => preset.Item1).ToArray()), false),
                (StringTable.ago(), SchemaHelpers.EnumProperty(StringTable.alR(), LotLabelStyle.Kinds.Select(kind => kind.Item1).ToArray()), false),
                (StringTable.GetString32(), SchemaHelpers.BooleanProperty(StringTable.alr()), false),
                (StringTable.alS(), SchemaHelpers.BooleanProperty(StringTable.als()), false),
                (StringTable.sN(), SchemaHelpers.BooleanProperty(StringTable.alT()), false),
                (StringTable.alt(), SchemaHelpers.BooleanProperty(StringTable.alU()), false),
                (StringTable.GetString240(), SchemaHelpers.EnumProperty(StringTable.alu(), LoteamentoStyle.Colors.Select(color => color.Item1).ToArray()), false),
                (StringTable.alV(), SchemaHelpers.StringProperty(StringTable.alv()), false),
                (StringTable.GetString266(), new JsonObject
                {
                    [StringTable.GetString991()] = StringTable.GetString992(),
                    [StringTable.GetString1000()] = StringTable.alW(),
                }, false),
            }),
            ToolKind.Write,
            handler.ExecuteAsync,
            DelegateCache2.Instance.GetDefaultName);
    }

    /// <summary>
    /// Builds a new block whose single invisible attribute carries the style JSON as both default
    /// and value, then either swaps it for an existing block or adds it, recording matching undo
    /// and redo callbacks for each case.
    /// </summary>
    private static void WriteStyleBlock(Document document, Transaction transaction, LoteamentoStyle style)
    {
        var swapper = new BlockDefinitionSwapper
        {
            Document = document,
            Original = new BlockDefinition(StringTable.alo()) { Description = StringTable.alw() },
        };
        string json = style.ToJson().ToJsonString();
        swapper.Original.Entities.Add(new AttributeDefinition(document.Layers[StringTable.GetString17()] ?? document.DefaultLayer, StringTable.aHy(), Vector3d.Zero, 1d)
        {
            Prompt = StringTable.aHy(),
            DefaultValue = json,
            Value = json,
            Modes = AttributeModes.Invisible,
            Handle = document.AllocateHandle(),
        });
        swapper.Replacement = document.Blocks[StringTable.alo()];
        // The old block is removed before the new one is added, so two blocks with the same name
        // are never present at once.
        if (swapper.Replacement is not null)
        {
            document.Blocks.Remove(swapper.Replacement);
            transaction.Record(swapper.SwapToReplacement, swapper.SwapToOriginal, false);
            document.Blocks.Add(swapper.Original);
            return;
        }

        document.Blocks.Add(swapper.Original);
        transaction.Record(swapper.RemoveOriginal, swapper.AddOriginal, false);
    }

    /// <summary>
    /// C# % keeps the dividend's sign, so adding 180 and taking the remainder again maps any input
    /// into [0,180): -30 gives 150, and 390 gives 30.
    /// </summary>
    internal static double NormalizeAngle(double degrees)
        => (degrees % 180d + 180d) % 180d;

    /// <summary>
    /// Treats angles as undirected line directions: 10 and 170 differ by 160 after normalizing, and
    /// min(160, 20) returns 20.
    /// </summary>
    internal static double AngleDifference(double first, double second)
    {
        double difference = Math.Abs(NormalizeAngle(first) - NormalizeAngle(second));
        return Math.Min(difference, 180d - difference);
    }

    internal static string FormatAngleText(double value)
        => value.ToString(StringTable.agi(), NumberCulture);

    /// <summary>
    /// Missing fields read as 0, so the second term tops out at 40 and never goes negative. With a
    /// top-level count of 3, a divisor of 2 and a nested count of 5: 60*3/2 = 90, plus max(0,
    /// 40-20) = 20, gives 110.
    /// </summary>
    internal static double ComputeDurationMinutes(JsonObject summary, int divisor)
        => 60d * ((int?)summary[StringTable.aAz()]).GetValueOrDefault() / divisor
           + Math.Max(0, 40 - 4 * ((int?)summary[StringTable.mV()]?[StringTable.TK()]).GetValueOrDefault());

    /// <summary>
    /// Reverses the caller's list in place when the signed area is negative, so the output always
    /// winds with non-negative signed area before the arcs in the pair are reapplied.
    /// </summary>
    private static Polyline BuildClosedPolyline(List<Vector3d> ring, ref EntityArcPair pair)
    {
        if (GeometryOps.SignedArea(ring) < 0d)
        {
            ring.Reverse();
        }

        var polyline = new Polyline(pair.Entity.Layer, PolylineKind.Lightweight) { IsClosed = true };
        polyline.Vertices.AddRange(Subdivision.WithArcs(ring, pair.Arcs));
        return polyline;
    }

    /// <summary>
    /// Takes the upper median for even counts: sorted areas 1, 2, 3, 4 give index 2, so the result
    /// is 3; an empty input yields 0.
    /// </summary>
    internal static double MedianArea(IEnumerable<(Entity, Polygon)> list)
    {
        List<double> areas = list.Select(item => item.Item2.Area).Order().ToList();
        if (areas.Count != 0)
        {
            return areas[areas.Count / 2];
        }

        return 0d;
    }

    /// <summary>
    /// Divides the polygon's area by the area of its minimum bounding rectangle, so a rectangle
    /// scores 1 and a right triangle 0.5; the 1e-9 floor stops a degenerate shell from dividing by
    /// zero.
    /// </summary>
    internal static double ComputeFillRatio(Polygon polygon)
    {
        var (_, width, height, _) = GeometryOps.MinimumRectangle(polygon.Shell.Coordinates.Select(DelegateCache2.Instance.ToPlanarVector));
        return polygon.Area / Math.Max(1e-09, width * height);
    }

    /// <summary>
    /// Both the area difference and the interior-point distance must be under 0.01, so mirror-image
    /// lots of equal area are not matched.
    /// </summary>
    internal static bool AreSameParcel(Polygon first, Polygon second)
        => Math.Abs(first.Area - second.Area) < 0.01 && first.InteriorPoint.Distance(second.InteriorPoint) < 0.01;

    internal static List<Vector3d> GetEntityVertices(Entity entity)
        => PolygonMath.TessellateEntity(entity) ?? new List<Vector3d>();

    /// <summary>
    /// Anything other than a JSON value convertible to double, including null, yields 0, so a
    /// missing number cannot be told apart from a zero.
    /// </summary>
    internal static double ReadNumber(JsonNode? node)
    {
        if (node is not JsonValue value || !value.TryGetValue(out double number))
        {
            return 0d;
        }

        return number;
    }

    /// <summary>
    /// Requires |cos θ| &gt; 0.8, which means within about 36.87° of parallel or antiparallel; a
    /// vector of near-zero length never counts as parallel.
    /// </summary>
    internal static bool AreNearlyParallel(Vector3d first, Vector3d second)
        => first.Length > 1e-09 && second.Length > 1e-09
           && Math.Abs(Subdivision.Dot(first, second)) / (first.Length * second.Length) > 0.8;

    private sealed record CacheKey(string Key, ulong Seed, int Count, JsonObject Summary);

    /// <summary>
    /// Keeps the failing tool's name alongside the message so callers can report which tool failed.
    /// </summary>
    private sealed class ToolFailureException(string toolName, string message) : Exception(message)
    {
        public string Tool { get; } = toolName;
    }

    private sealed partial record AngleOption(string Id, string Title, double Degrees, JsonObject Args);
}
