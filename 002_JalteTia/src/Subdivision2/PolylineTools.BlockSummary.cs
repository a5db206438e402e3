/*
 * Supports a block subdivision tool. It runs the subdivision check on a patch and tags some of the
 * resulting polylines, and it collects polylines that lie inside a polygon. It also assembles a
 * JSON summary from the lot, plan, count and commercial results, and reads the mode, label and
 * hatch options from the tool arguments. MarkEnclosedPolylines looks up the reported handles in
 * the current space only after the check has run, so it sees the entities the check produced.
 * ReadModeArgument returns a mode that ReadLabelArgument and BuildHatchOptions then branch on.
 */
namespace Subdivision2;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Localization;
using NetTopologySuite.Geometries;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using JalteTia.Core.Model;

internal static partial class PolylineTools
{
    /// <summary>Runs the subdivision check for the given patch and tags the lot
    ///  outlines that are not also classified as commercial/amenity.</summary>
    private static void MarkEnclosedPolylines(ToolContext ctx, string patchJson)
    {
        var doc = ctx.Document;
        JsonObject result;
        try
        {
            // The patch and a false flag are passed under fixed keys, with true as the third
            // argument.
            result = BlockSubdivisionTool.RunSubdivisionCheck(ctx, new ToolArgs(new JsonObject
            {
                [StringTable.GetString1031()] = patchJson,
                [StringTable.aLR()] = false,
            }), true);
        }
        catch (ToolArgumentException)
        {
            // A ToolArgumentException from the check ends the method quietly, and no entity is
            // tagged.
            return;
        }
        // Keyed by handle, so it reflects the space after the check has run; ToDictionary throws
        // if two entities share a handle.
        var newEntities = doc.CurrentSpace.Entities.ToDictionary(e => e.Handle);
        // Both sets compare by reference, so two distinct polyline objects are never merged even
        // if they compare equal.
        var addedIds = new HashSet<Entity>(ReferenceEqualityComparer.Instance);
        var pendingLot = new HashSet<Entity>(ReferenceEqualityComparer.Instance);
        var entries = result[StringTable.mV()] as JsonArray ?? new JsonArray();
        foreach (var entry in entries.OfType<JsonObject>())
        {
            // Only the first handle of each entry is used. Entries with a missing or empty handle
            // array, or a null first element, are skipped.
            if (entry[StringTable.GetString244()] is not JsonArray arr || arr.Count == 0) continue;
            var handle = (string?)arr[0];
            if (handle is null) continue;
            var cached = newEntities.GetValueOrDefault(ToolArgs.ParseHandle(handle));
            // Handles that resolve to nothing, to a non-Polyline, or to a polyline on another
            // layer are ignored.
            if (cached is not Polyline newPl) continue;
            if (newPl.Layer.Name != StringTable.NC()) continue;
            var category = (string?)entry[StringTable.ln()];
            // Two categories mark a polyline as pending and three others mark it as excluded.
            // Exclusion is applied after the loop, so order does not matter. For example, a
            // polyline listed first as pending and later as excluded lands in both sets and is not
            // tagged.
            if (category == StringTable.aLr() || category == StringTable.aLS())
            {
                pendingLot.Add(newPl);
                continue;
            }
            if (category == StringTable.aGu() || category == StringTable.aLs() || category == StringTable.aLT())
            {
                addedIds.Add(newPl);
            }
        }
        foreach (var ent in pendingLot.Where(e => !addedIds.Contains(e)))
        {
            // Only pending polylines that were never excluded get this app-data tag.
            ent.SetAppData(StringTable.aLt(), StringTable.aLU());
        }
    }

    /// <summary>Polylines of the document whose interior lies inside the given polygon.</summary>
    private static HashSet<Entity> FindPolylinesInside(Document doc, Polygon poly)
    {
        // Keeps only the polylines on the layer whose interior the filter reports as inside the
        // region.
        var filter = new PolygonContainsFilter { Region = poly };
        return new HashSet<Entity>(
            BlockSubdivisionTool.PolylinesOnLayer(doc, StringTable.Nc()).Where(filter.ContainsPolylineInterior),
            ReferenceEqualityComparer.Instance);
    }

    private static JsonObject BuildBlockSummary(
        JsonObject lotsResult, JsonObject planResult, JsonObject countResult, JsonObject commercialResult,
        JsonArray adjustments, JsonArray warnings, double area, int skipped, int iterations)
    {
        var rows = lotsResult[StringTable.aaA()] as JsonArray ?? new JsonArray();
        // Each record is a tuple. Item1 is counted distinct, Item3 picks the smallest and largest
        // record, and Item4 gives the min to max range.
        var lots = rows.OfType<JsonObject>()
            .SelectMany(row => DelegateCache2.Instance.ReadVertexRecords(row))
            .ToList();
        var counts = new JsonObject();
        var samples = new JsonArray();
        var countMap = countResult[StringTable.aLu()] as JsonObject ?? new JsonObject();
        foreach (var (kind, value) in countMap)
        {
            // A missing or null count becomes 0.
            counts[kind] = ((int?)value).GetValueOrDefault();
        }
        var entries = countResult[StringTable.mV()] as JsonArray ?? new JsonArray();
        foreach (var entry in entries.OfType<JsonObject>())
        {
            var category = (string?)entry[StringTable.ln()] ?? StringTable.GetString310();
            // Samples are capped at five across both loops. Here the first available text field is
            // used, falling back to the category and then to a default.
            if (samples.Count < 5)
            {
                samples.Add((string?)entry[StringTable.GetString181()] ?? (string?)entry[StringTable.nG()] ?? category);
            }
        }
        var groups = commercialResult[StringTable.mW()] as JsonObject ?? new JsonObject();
        foreach (var (kind, group) in groups)
        {
            // A group count replaces any same-kind count read from the count map rather than
            // adding to it.
            counts[kind] = ((int?)group?[StringTable.TJ()]).GetValueOrDefault();
            var items = group?[StringTable.TZ()] as JsonArray ?? new JsonArray();
            foreach (var item in items.OfType<JsonObject>())
            {
                var handles = item[StringTable.GetString244()] as JsonArray ?? new JsonArray();
                var handleText = string.Join(StringTable.GetString205(), handles.Select(h => (string?)h));
                var name = (string?)item[StringTable.nG()] ?? (string?)item[StringTable.GetString181()];
                var label = $"{kind}{StringTable.GetString167()}{name}{StringTable.aLV()}{handleText}{StringTable.aLv()}";
                // The reason suffix is added only when the item carries an extra object with a
                // string reason.
                var note = item[StringTable.mU()] is JsonObject extra && (string?)extra[StringTable.Ej()] is string reason
                    ? StringTable.aLW() + reason
                    : string.Empty;
                var text = label + note;
                // Duplicate texts are dropped. Because the cap is shared, five count entries leave
                // no room for commercial samples.
                if (samples.Count < 5 && !samples.Any(n => (string?)n == text))
                {
                    samples.Add(text);
                }
            }
        }
        // The total sums every count after the overwrites, with null values counted as 0.
        var total = counts.Sum(kv => ((int?)kv.Value).GetValueOrDefault());
        var styles = new JsonObject();
        var styleRows = planResult[StringTable.EB()] as JsonArray ?? new JsonArray();
        foreach (var style in styleRows.OfType<JsonObject>())
        {
            // Rows without a name fall back to a default key, and a later row with the same name
            // overwrites an earlier one.
            styles[(string?)style[StringTable.ZE()] ?? StringTable.GetString310()] =
                (string?)style[StringTable.GetString32()] + StringTable.aLw() + (string?)style[StringTable.aLX()] + StringTable.aLx();
        }
        var summary = new JsonObject();
        var headline =
            $"{StringTable.aLY()}{lots.Count}{StringTable.aLy()}{lots.Select(l => l.Item1).Distinct().Count()}{StringTable.aLZ()}" +
            $"{Math.Round(area).ToString(StringTable.GetString17(), CultureInfo.InvariantCulture)}{StringTable.GetString208()}";
        // The total suffix appears only when the total is non-zero; otherwise alternative text is
        // appended.
        summary[StringTable.GetString181()] = headline + (total != 0 ? $"{total}{StringTable.aLz()}" : StringTable.alA());
        summary[StringTable.aaA()] = lots.Select(l => l.Item1).Distinct().Count();
        summary[StringTable.aAz()] = lots.Count;
        summary[StringTable.vJ()] = styles;
        // The plan node is cloned because a JsonNode can have only one parent, and planResult
        // keeps its own copy.
        summary[StringTable.ala()] = planResult[StringTable.ala()]?.DeepClone();
        if (lots.Count > 0)
        {
            // On ties, MinBy and MaxBy return the first matching record. The guard leaves all
            // three range fields out when there are no lots.
            var smallest = lots.MinBy(l => l.Item3);
            var largest = lots.MaxBy(l => l.Item3);
            summary[StringTable.alB()] =
                $"{smallest.Item1}{StringTable.Pq()}{smallest.Item2}{StringTable.GetString167()}" +
                $"{BlockSubdivisionTool.FormatNumber(smallest.Item3, 2)}{StringTable.alb()}{BlockSubdivisionTool.FormatNumber(smallest.Item4, 2)}";
            summary[StringTable.alC()] =
                $"{largest.Item1}{StringTable.Pq()}{largest.Item2}{StringTable.GetString167()}" +
                $"{BlockSubdivisionTool.FormatNumber(largest.Item3, 2)}{StringTable.alb()}{BlockSubdivisionTool.FormatNumber(largest.Item4, 2)}";
            summary[StringTable.alc()] =
                BlockSubdivisionTool.FormatNumber(lots.Min(l => l.Item4), 2) + StringTable.KP() +
                BlockSubdivisionTool.FormatNumber(lots.Max(l => l.Item4), 2);
        }
        if (adjustments.Count > 0)
        {
            summary[StringTable.alD()] = adjustments;
        }
        // A zoning object present in the lot result is cloned whole. Otherwise two keys are
        // copied, plus a point count when a point array exists, and the result is stored only if
        // non-empty.
        if (lotsResult[StringTable.ald()] is JsonObject zoning)
        {
            summary[StringTable.aBf()] = zoning.DeepClone();
        }
        else
        {
            var zoningInfo = CopyKeys(lotsResult, new[] { StringTable.alE(), StringTable.ale() });
            if (lotsResult[StringTable.alF()] is JsonArray points)
            {
                zoningInfo[StringTable.alf()] = points.Count;
            }
            if (zoningInfo.Count > 0)
            {
                summary[StringTable.aBf()] = zoningInfo;
            }
        }
        summary[StringTable.mV()] = new JsonObject
        {
            [StringTable.TK()] = total,
            [StringTable.aLu()] = counts,
            [StringTable.aGD()] = samples,
        };
        // The caller's warnings array is appended to and then embedded as is, so the caller sees
        // these additions.
        var planWarning = planResult[StringTable.GetString200()];
        if (planWarning is not null)
        {
            warnings.Add((string?)planWarning);
        }
        if (skipped > 0)
        {
            warnings.Add($"{StringTable.alG()}{skipped}{StringTable.alg()}");
        }
        // Warnings appear in the summary only when at least one exists.
        if (warnings.Count > 0)
        {
            summary[StringTable.alH()] = warnings;
        }
        summary[StringTable.VC()] = iterations;
        return summary;
    }

    /// <summary>
    /// Text is kept unchanged when it has no colon after its first character or is at most 160
    /// characters long. Otherwise it is cut before the first colon and a suffix is added; for
    /// example, a 200-character "Lot A: …" becomes "Lot A" plus the suffix.
    /// </summary>
    private static string ShortenLabel(string text)
    {
        var colon = text.IndexOf(':', StringComparison.Ordinal);
        if (colon <= 0 || text.Length <= 160)
        {
            return text;
        }
        return text.Substring(0, colon) + StringTable.GetString165();
    }

    /// <summary>
    /// Four known modes map to their own labels, and any other value gets the default label.
    /// </summary>
    internal static string ResolveModeLabel(string mode)
    {
        if (mode == StringTable.alh()) return StringTable.ali();
        if (mode == StringTable.aLO()) return StringTable.alJ();
        if (mode == StringTable.aLP()) return StringTable.alj();
        if (mode == StringTable.alI()) return StringTable.alK();
        return StringTable.alk();
    }

    /// <summary>
    /// The mode is trimmed and lower-cased before it is checked. An unknown mode throws with the
    /// allowed list joined into the message. With no mode given, the default depends on whether an
    /// object was supplied under the options key.
    /// </summary>
    private static string ReadModeArgument(ToolArgs args)
    {
        var mode = args.OptionalString(StringTable.aks())?.Trim().ToLowerInvariant();
        if (!string.IsNullOrEmpty(mode))
        {
            if (!AllowedModes.Contains(mode))
            {
                throw new ToolArgumentException(
                    StringTable.alL() + string.Join(StringTable.GetString205(), AllowedModes) + StringTable.GetString165());
            }
            return mode;
        }
        return args.Raw[StringTable.ako()] is JsonObject ? StringTable.alh() : StringTable.all();
    }

    private static string ReadLabelArgument(ToolArgs args, string mode)
    {
        var label = args.OptionalString(StringTable.akt());
        if (!string.IsNullOrEmpty(label))
        {
            return label;
        }
        // Without an explicit label, one mode gets its own default and every other mode gets a
        // shared one.
        return mode == StringTable.alI() ? StringTable.alM() : StringTable.pO();
    }

    private static JsonObject? BuildHatchOptions(ToolArgs args, string mode, Polygon parcel)
    {
        // Two modes never produce hatch options. For the others, a caller-supplied object is
        // returned as the same instance.
        if (mode == StringTable.all() || mode == StringTable.alI()) return null;
        var zp = args.Raw[StringTable.ako()] as JsonObject;
        if (zp is null)
        {
            zp = new JsonObject();
            // The default spacing depends on parcel area: for example, an area of 150000 gives 20
            // and one of 250000 gives 25.
            zp[StringTable.GetString232()] = parcel.Area >= 200000d ? 25 : 20;
            zp[StringTable.akp()] = 4;
            zp[StringTable.GetString246()] = StringTable.aLm();
        }
        return zp;
    }

    private static Polyline CreateClosedPolyline(Layer layer, IEnumerable<Vector3d> pts)
    {
        // Vertices are added in the order given, and the closed flag joins the last vertex back to
        // the first.
        var pl = new Polyline(layer, PolylineKind.Lightweight) { IsClosed = true };
        pl.Vertices.AddRange(pts.Select(p => new PolylineVertex(p)));
        return pl;
    }

    private static IEnumerable<LineString> ExtractLineStrings(Geometry geometry)
    {
        // Each part is visited; for a single LineString, GetGeometryN(0) returns the geometry
        // itself. Non-LineString parts are dropped, and so are lines that fail the length check.
        return Enumerable.Range(0, geometry.NumGeometries)
            .Select(i => geometry.GetGeometryN(i))
            .OfType<LineString>()
            .Where(ls => DelegateCache2.Instance.IsLongerThanEpsilon(ls));
    }
}
