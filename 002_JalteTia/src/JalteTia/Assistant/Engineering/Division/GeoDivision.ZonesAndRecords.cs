/*
 * Reads division input from JSON and from the drawing for the partial GeoDivision class, and finds
 * division records already stored in the document. Protected zones are built from explicit points,
 * from an entity outline or from a 32-point circle. Access rules pick sides of a GeoState by
 * case-insensitive name match plus 1-based indices. Division records are polylines that carry JSON
 * app data under RecordName, and Find looks them up by id, by matrix handle or through a picked
 * gleba's name.
 */
using System.Text.Json.Nodes;
using Localization;
using Subdivision2;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;

namespace JalteTia.Assistant.Engineering.Division;

public static partial class GeoDivision
{
    private static (Vector3d Start, Vector3d End)? FindLongestSide(Document doc, string sideName)
    {
        // States come from every gleba plus each record's virtual matrix; records whose matrix
        // gives null are dropped by OfType.
        var states = GeoGlebas.All(doc).Select(g => g.State)
            .Concat(All(doc).Select(r => VirtualMatrix(doc, r)?.State).OfType<GeoState>());

        (Vector3d, Vector3d)? best = null;
        double bestLen = 0;

        // Side i runs from vertex i to vertex (i+1) mod count, so the last side closes the ring.
        // Only a strictly longer side replaces the best, so among equal lengths the first one met
        // wins; the result is null if no non-empty side name contains sideName.
        foreach (var st in states)
            for (int i = 0; i < st.Vertices.Count; i++)
                if (!st.Sides[i].IsEmpty && st.Sides[i].Name.Contains(sideName, StringComparison.OrdinalIgnoreCase) && st.PlaneSideLength(i) > bestLen)
                {
                    bestLen = st.PlaneSideLength(i);
                    best = (st.Vertices[i].Position, st.Vertices[(i + 1) % st.Vertices.Count].Position);
                }

        return best;
    }

    private static List<ProtectedZone> ParseProtectedZones(Document doc, JsonNode? node, double scale)
    {
        if (node is not JsonArray items)
            return [];

        var zones = new List<ProtectedZone>();
        // The index only feeds the fallback name, 1-based, so an unnamed third item gets suffix 3;
        // skipped non-object items still use up an index.
        foreach (var (item, i) in items.Select((n, i) => (n, i)))
        {
            if (item is not JsonObject obj)
                continue;

            var name = (string?)obj[StringTable.GetString246()];
            var nm = string.IsNullOrEmpty(name) ? $"{StringTable.GetCachedString12553()}{i + 1}" : name.Trim();

            List<Vector3d> poly;
            // Sources are tried in order: a points array, then an entity handle, then a centre
            // with a positive radius; if none is present the zone is rejected with an exception.
            if (obj[StringTable.GetString224()] is JsonArray vs)
                poly = ReadPoints(doc, vs);
            else if ((string?)obj[StringTable.GetString1046()] is { Length: > 0 } id)
                poly = GetEntityOutline(doc, id);
            else if (obj[StringTable.GetString216()] is { } ce && Number(obj[StringTable.GetCachedString12554()]) is > 0 and var r)
            {
                var c = Point(doc, ce);
                // For r = 10 around (0,0), k = 8 gives angle Tau*8/32 = pi/2, so the vertex is
                // (0,10,0).
                poly = [.. Enumerable.Range(0, 32).Select(k =>
                {
                    var ang = System.Math.Tau * k / 32;
                    return new Vector3d(c.X + (r * System.Math.Cos(ang)), c.Y + (r * System.Math.Sin(ang)), 0);
                })];
            }
            else
            {
                throw new InvalidOperationException($"{StringTable.GetCachedString12555()}{nm}{StringTable.GetCachedString12556()}");
            }

            // A number is turned from 1-based to 0-based after rounding, so 2.6 gives index 2.
            // Empty strings, matching strings, numbers below 1 and missing values all give -1.
            var side = obj[StringTable.GetCachedString12557()] switch
            {
                JsonValue v when v.TryGetValue<string>(out var s) && (s.Contains(StringTable.GetCachedString12558(), StringComparison.OrdinalIgnoreCase) || s.Length == 0) => -1,
                JsonNode n when Number(n) is >= 1 and var d => (int)System.Math.Round(d) - 1,
                _ => -1
            };

            // A missing or non-numeric value defaults to 5.
            zones.Add(new(nm, poly, Number(obj[StringTable.GetCachedString12559()]) ?? 5, side));
        }

        return zones;
    }

    private static List<Vector3d> GetEntityOutline(Document doc, string handle)
    {
        var id = ToolArgs.ParseHandle(handle);
        var e = doc.ModelSpace.Entities.FirstOrDefault(x => x.Handle == id)
                ?? throw new InvalidOperationException($"{StringTable.GetCachedString12560()}{handle}{StringTable.GetCachedString12561()}");

        // Tessellation needs at least three points. Otherwise the entity's extents rectangle is
        // used, listed counter-clockwise from the min corner with Z set to 0.
        if (PolygonMath.TessellateEntity(e) is { Count: >= 3 } poly)
            return [.. poly.Select(p => new global::JalteTia.Core.Geometry.Vector3d(p.X, p.Y, 0))];

        var qe = doc.ComputeExtents([e]);
        if (qe.IsEmpty)
            throw new InvalidOperationException($"{StringTable.GetCachedString12560()}{handle}{StringTable.GetCachedString12562()}");

        return
        [
            new(qe.Min.X, qe.Min.Y, 0),
            new(qe.Max.X, qe.Min.Y, 0),
            new(qe.Max.X, qe.Max.Y, 0),
            new(qe.Min.X, qe.Max.Y, 0)
        ];
    }

    private static AccessRule ParseAccessRule(GeoState state, JsonNode? node)
    {
        // A missing or non-object node yields null.
        if (node is not JsonObject obj)
            return null!;

        var sideName = ((string?)obj[StringTable.GetSideNameKey()] ?? string.Empty).Trim();
        // Name matching is a substring test, so one name can select several sides. Indices from
        // the array are 1-based and are appended after the name matches; Distinct removes repeats
        // later.
        var sides = sideName.Length == 0 ? [] : Enumerable.Range(0, state.Vertices.Count).Where(i => state.Sides[i].Name.Contains(sideName, StringComparison.OrdinalIgnoreCase)).ToList();
        if (obj[StringTable.GetSideIndicesKey()] is JsonArray xs)
            sides.AddRange(xs.Select(x => (int)x! - 1));

        if (sides.Count == 0)
            throw new InvalidOperationException(sideName.Length == 0 ? StringTable.GetCachedString12564() : $"{StringTable.GetCachedString12563()}{sideName}{StringTable.GetString199()}");

        // Fixed sides become 0-based and entries below 1 are dropped; an absent array gives null
        // rather than an empty list.
        IReadOnlyList<int>? fixedSides = obj[StringTable.GetFixedSidesKey()] is JsonArray sx ? [.. sx.Select(s => (int)s! - 1).Where(i => i >= 0)] : null;

        return new(
            [.. sides.Distinct()],
            Number(obj[StringTable.GetCachedString12566()]) ?? 0,
            fixedSides,
            sideName.Length > 0 ? state.Sides[sides[0]].Name : StringTable.GetCachedString12565()
        );
    }

    /// <summary>
    /// Null when the layer does not exist.
    /// </summary>
    public static bool? MatrixShown(Document d) =>
        d.Layers[StringTable.GetMatrixLayerName()]?.IsOn;

    public static void ShowMatrix(Transaction tr, Document d, bool on)
    {
        // Nothing is changed or recorded when the layer is absent or already in the wanted state,
        // so no empty undo step is added.
        if (d.Layers[StringTable.GetMatrixLayerName()] is { IsOn: var u } lo && u != on)
        {
            lo.IsOn = on;
            tr.Record(() => lo.IsOn = on, () => lo.IsOn = u, true);
        }
    }

    public static DivisionPlan Plan(DivisionSetup setup, CancellationToken ct = default) =>
        setup.Params[StringTable.GetLotsKey()] is JsonArray lots && lots.Count > 0
            ? ComputePlan(setup, lots)
            : AreaDivider.Plan(setup.Request, ct);

    /// <summary>
    /// Polylines without this app data, or whose data is not a JSON object, are skipped.
    /// </summary>
    public static List<DivisionRecord> All(Document d) =>
        [.. d.ModelSpace.Entities.OfType<Polyline>().Select(p => p.GetAppData(RecordName) is string raw && JsonNode.Parse(raw) is JsonObject o ? new DivisionRecord(p, o) : null).OfType<DivisionRecord>()];

    public static DivisionRecord? Find(Document d, string key)
    {
        // A blank key returns the last record in entity order.
        var records = All(d);
        if (string.IsNullOrWhiteSpace(key))
            return records.LastOrDefault();

        var k = key.Trim();
        // Lookup order: record id, then matrix handle text, then a gleba picked by the key, whose
        // name selects the last matching record.
        var found = records.FirstOrDefault(r => r.Id == k)
                    ?? records.FirstOrDefault(r => r.Matrix.Handle.ToString() == k);
        if (found is null)
        {
            if (GeoGlebas.Pick(d, k) is not { } g)
                return null;
            found = records.LastOrDefault(r => r.MatrixName == g.Name);
        }

        return found;
    }
}
