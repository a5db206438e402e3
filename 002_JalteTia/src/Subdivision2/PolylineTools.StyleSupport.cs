using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Linq;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Mcp;
using JalteTia.Assistant.Mcp.Tools;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Editor.Lots;
using Localization;
using NetTopologySuite.Geometries;
using Schemas;
using Geometry = NetTopologySuite.Geometries.Geometry;
using Polygon = NetTopologySuite.Geometries.Polygon;
using Polyline = JalteTia.Core.Entities.Polyline;

namespace Subdivision2;

internal static partial class PolylineTools
{
    /// <summary>Longest green strip, as a share of the plaza axis length.</summary>
    private const double MaxSegmentRatio = 0.5;

    /// <summary>Most lot outlines sent to the label tool in one call.</summary>
    private const int MinFrontage = 50;

    /// <summary>Size of the option preview images, as the other tool screenshots.</summary>
    private const int PlanWidth = 560;
    private const int PlanHeight = 420;

    /// <summary>Copies the listed keys that the source holds (deep clones); a null source gives an empty object.</summary>
    private static JsonObject CopyKeys(JsonObject? source, IEnumerable<string> keys)
    {
        var copy = new JsonObject();
        if (source is null)
            return copy;
        foreach (string key in keys)
        {
            if (source.TryGetPropertyValue(key, out JsonNode? value))
                copy[key] = value?.DeepClone();
        }
        return copy;
    }

    /// <summary>Runs another tool by name on the same document with the given arguments and
    /// returns its JSON result; a failed tool throws <see cref="ToolFailureException"/>.</summary>
    private static async Task<JsonObject> ApplyStyleAsync(ToolContext context, Func<string, ToolDefinition> toolLookup, string toolName, JsonObject args)
    {
        ToolDefinition tool = toolLookup(toolName);
        ToolOutcome outcome = await tool.Run(new ToolContext(context.Host, context.Document, new ToolArgs(args), context.Limits, context.Deadline, context.UndoName)).ConfigureAwait(true);
        if (outcome.IsError)
            throw new ToolFailureException(toolName, outcome.Text);
        return JsonNode.Parse(outcome.Text) as JsonObject ?? new JsonObject();
    }

    /// <summary>The call's arguments as the cache key: the run-control flags (trial, option id,
    /// previews) are left out so a trial and the real run it announces share one key.</summary>
    private static string ToCleanArgsJson(ToolArgs args)
    {
        var clean = (JsonObject)args.Raw.DeepClone();
        clean.Remove(StringTable.GetString3814());
        clean.Remove(StringTable.GetString3817());
        clean.Remove(StringTable.GetString1500());
        return clean.ToJsonString();
    }

    /// <summary>Whether a real run came out as its cached trial did: same lot and block counts.</summary>
    private static bool MatchesStyleKeys(JsonObject cached, JsonObject result)
        => JsonNode.DeepEquals(cached[StringTable.aAz()], result[StringTable.aAz()])
           && JsonNode.DeepEquals(cached[StringTable.aaA()], result[StringTable.aaA()]);

    /// <summary>A failed sub-tool ends the run as a warning: the work done so far stays.</summary>
    private static ToolOutcome BuildWarningOutcome(ToolFailureException ex)
        => ToolOutcome.Warning(ex.Message, ex.Tool + ": " + ex.Message);

    /// <summary>The small lambdas the tool methods pass to LINQ.</summary>
    private sealed class DelegateCache2
    {
        public static readonly DelegateCache2 Instance = new();

        internal Geometry PolylineToGeometry(Polyline polyline) => PolylineToPolygon(polyline);

        internal Polygon PolylineToPolygon(Polyline polyline) => BlockSubdivisionTool.BuildValidPolygon(BlockSubdivisionTool.ReadClosedVertices(polyline));

        /// <summary>A parcel grown by 1 mm, so points on its edge count as inside.</summary>
        internal Geometry BufferedPolyline(Polyline polyline) => PolylineToPolygon(polyline).Buffer(0.001);

        internal Geometry BufferEntity(Entity entity) => BlockSubdivisionTool.BuildValidPolygon(BlockSubdivisionTool.ReadClosedVertices(entity)).Buffer(0.001);

        internal PolylineVertex ToVertexOne(Vector3d point) => new(point);

        internal Vector3d ToPlanarVector(Coordinate c) => new(c.X, c.Y, 0);

        internal string GetDefaultName(ToolArgs args) => StringTable.alP();

        internal int GetLotCount(LoteamentoOption option) => option.Lots;

        internal bool IsOnLotLayer(Entity entity) => string.Equals(entity.Layer?.Name, StringTable.GetString14724(), StringComparison.OrdinalIgnoreCase);

        internal bool IsOnLotLayerCheck(Entity entity) => IsOnLotLayer(entity);

        internal bool IsNotOnLotLayer(Entity entity) => !IsOnLotLayer(entity);

        /// <summary>The block (quadra) name of a labelled lot.</summary>
        internal string LotQuadraName((Polyline, LotRecord) lot) => lot.Item2.Quadra ?? string.Empty;

        internal JsonNode GetLotHandleJson((Polyline, LotRecord) lot) => JsonExtensions.ToInvariantString(lot.Item1.Handle);

        internal bool IsLongerThanEpsilon(LineString line) => line.Length > 1e-06;
    
        internal ulong GetEntityHandle(Entity entity) => entity.Handle;

        /// <summary>Check entries of a kind a lot pass can mend by merging or cutting the lot.</summary>
        internal bool HasKnownKey(JsonObject entry) => (string?)entry[StringTable.ln()] is "UNDERSIZE" or "BAD_FRONT" or "DEPTH" or "NO_ACCESS" or "NO_BUILD_AREA";

        /// <summary>Kinds that a merge with a neighbour does not mend.</summary>
        internal bool IsSpecialLabel(string kind) => kind is "NO_ACCESS" or "NO_BUILD_AREA";

        internal (Polyline, Polygon) PairWithPolygon(Polyline polyline) => (polyline, PolylineToPolygon(polyline));

        internal (Polyline, Polygon) PolylineWithArea(Polyline polyline) => (polyline, PolylineToPolygon(polyline));

        /// <summary>A neighbour that shares some edge with the lot.</summary>
        internal bool HasOverlapArea((Polyline, double) neighbour) => neighbour.Item2 > 1e-06;

        internal double OverlapArea((Polyline, double) neighbour) => neighbour.Item2;

        internal bool HasArea(PlanarRegion region) => region.Area > 1e-06;

        internal PolylineVertex WrapVector(Vector3d point) => new(point);

        /// <summary>The lots of one block row of the dimensions result: block name, lot number,
        /// area and frontage.</summary>
        internal IEnumerable<(string, string, double, double)> ReadVertexRecords(JsonObject row)
        {
            string block = (string?)row[StringTable.nG()] ?? string.Empty;
            foreach (JsonObject lot in (row[StringTable.aAz()] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                yield return (block, lot[StringTable.GetString46()]?.ToString() ?? string.Empty,
                    ReadNumber(lot[StringTable.GetString32()]), ReadNumber(lot[StringTable.GetString2099()]));
        }
    }

    /// <summary>One pass of the lot check: the flagged lots, the parcels and what the pass used.</summary>
    private sealed class GroupState
    {
        public List<Polyline> UsedPolylines;
        public List<(Polyline, Polygon)> ParcelPolygons;
        public HashSet<Entity> UsedEntities;

        /// <summary>The parcel holding the lot's interior point; null when none does.</summary>
        internal Polyline? FindContainingParcel(Polyline lot)
        {
            var point = PolylineToPolygon(lot).InteriorPoint;
            return ParcelPolygons.FirstOrDefault(p => p.Item2.Buffer(0.001).Contains(point)).Item1;
        }

        /// <summary>Flagged neighbours rank first, so two flagged lots merge into one.</summary>
        internal int SortRank((Polyline, double) neighbour) => UsedPolylines.Contains(neighbour.Item1) ? 1 : 0;

        private static Polygon PolylineToPolygon(Polyline polyline) => BlockSubdivisionTool.BuildValidPolygon(BlockSubdivisionTool.ReadClosedVertices(polyline));
    }

    /// <summary>One parcel of a pass and the lots inside it.</summary>
    private sealed class GroupScope
    {
        public GroupState ParcelLookup;
        public Polygon ParcelPolygon;

        internal bool ParcelContainsInterior((Polyline, Polygon) l) => ParcelPolygon.Buffer(0.001).Contains(l.Item2.InteriorPoint);
    }

    private sealed partial class CandidateScope
    {
        public GroupScope ContainmentTest;
        public Polyline CandidateParcel;
    }
}
