using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;
using JalteTia.Core.Model.Editing;
using JalteTia.Geo.Points;

namespace JalteTia.Assistant.Engineering;

/// <summary>One parcel reconstituted from the points stamped by <see cref="GeoRings.Tag"/>.</summary>
public sealed record GeoRing(
    string Key,
    string Label,
    /// <summary>Vertex positions in definition order.</summary>
    IReadOnlyList<Vector3d> Positions);

/// <summary>
/// Per-parcel reconstitution through the <b>ownership chain</b>: each imported point
/// carries a <see cref="RecordName"/> record (JSON array — a point can belong to several
/// parcels). Rings are formed here from the survey points.
/// </summary>
public static class GeoRings
{
    /// <summary>XData record stamped on each imported point.</summary>
    public const string RecordName = "UMB_GEO_ANEL";

    /// <summary>Import-batch key base (UTC ordering + session disambiguation).</summary>
    public static string NewBatch()
        => DateTime.UtcNow.ToString("yyyyMMddHH:mm:ss", CultureInfo.InvariantCulture)
           + Guid.NewGuid().ToString("N")[..4];

    /// <summary>Stamp one parcel's ordered points (label replicated per point).
    /// Accumulates with other parcels.</summary>
    /// <param name="ordered">Points in definition order (index = occurrence order).</param>
    public static void Tag(
        Transaction tr,
        string batch,
        int index,
        string label,
        IReadOnlyList<Insert> ordered)
    {
        // The parcel key joins batch and index with "|", so index 2 of batch B becomes "B|2" and
        // differs from every other parcel in the same batch.
        var key = batch + "|" + index.ToString(CultureInfo.InvariantCulture);
        for (var i = 0; i < ordered.Count; i++)
        {
            var p = ordered[i];
            var arr = ParseArray(p);
            // a re-stamp of the same parcel (same key) replaces its entry; entries of
            // other parcels and batches stay
            foreach (var old in arr.OfType<JsonObject>()
                                   .Where(o => (string?)o["k"] == key)
                                   .ToList())
                arr.Remove(old);
            // "i" is the position in the ordered list; All sorts vertices by it, so the list order
            // here fixes the ring order.
            arr.Add(new JsonObject
            {
                ["k"] = key,
                ["l"] = label,
                ["i"] = i,
            });
            // Modify must come before SetAppData so the change is recorded inside the transaction.
            tr.Modify(p);
            p.SetAppData(RecordName, arr.ToJsonString());
        }
    }

    /// <summary>Reconstitute every parcel traced with Geo.</summary>
    public static List<GeoRing> All(global::JalteTia.Core.Model.Document d)
    {
        // Ordinal sorting keeps the output order stable: batches sort by their time prefix, then
        // by index text.
        var rings = new SortedDictionary<string, (string Label,
                                                     SortedDictionary<int, Vector3d>)>(
            StringComparer.Ordinal);
        foreach (var (insert, _) in PointSurvey.Points(d))
        {
            foreach (var o in ParseArray(insert).OfType<JsonObject>())
            {
                var key = (string?)o["k"];
                if (string.IsNullOrEmpty(key)) continue;
                // Entries with a missing or non-integer index are skipped rather than guessed, so
                // one corrupt record never shifts the other vertices.
                if (o["i"] is not JsonValue iv || !iv.TryGetValue<int>(out var idx)) continue;
                if (!rings.TryGetValue(key, out var g))
                {
                    g = ((string?)o["l"] ?? string.Empty, new SortedDictionary<int, Vector3d>());
                    rings[key] = g;
                }
                // TryAdd keeps the first point seen for a duplicate index; later points claiming
                // the same slot are dropped. Z is flattened to 0.
                g.Item2.TryAdd(idx, new Vector3d(insert.InsertPoint.X, insert.InsertPoint.Y, 0));
            }
        }
        // Parcels with fewer than three distinct indices cannot enclose an area and are left out.
        return rings
            .Where(kv => kv.Value.Item2.Count >= 3)
            .Select(kv => new GeoRing(kv.Key, kv.Value.Label,
                                      new System.Collections.ObjectModel.ReadOnlyCollection<Vector3d>(kv.Value.Item2.Values.ToArray())))
            .ToList();
    }

    /// <summary>XData JSON array of a point's insert — always a fresh array
    /// (<see cref="JsonArray"/> has a single parent).</summary>
    private static JsonArray ParseArray(Insert p)
    {
        try
        {
            return (p.GetAppData(RecordName) is { } txt
                    ? JsonNode.Parse(txt) as JsonArray
                    : null)
                   ?? new JsonArray();
        }
        catch (JsonException)
        {
            // Unreadable XData counts as an empty record, so a re-stamp overwrites it instead of
            // failing.
            return [];
        }
    }
}
