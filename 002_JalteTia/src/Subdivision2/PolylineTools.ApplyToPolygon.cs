/*
 * Places content around a clip polygon, then runs a repeated query-and-act cycle over entities.
 * Both steps send JSON argument objects through ApplyStyleAsync, using tools found via toolLookup.
 * ApplyToPolygonAsync places a first item from an anchor beside the polygon's bounding box and
 * copies the reply into payload. It then uses that payload to place a second block below the
 * first, with an optional third block left of the box. ProcessEntriesAsync requests a state,
 * gathers handles from its rows, acts on them and requests again, for at most four rounds, adding
 * a count line to result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Localization;
using Schemas;
using JalteTia.Core.Geometry;
using JalteTia.Assistant.Mcp;

namespace Subdivision2
{
    internal static partial class PolylineTools
    {
        internal static async Task ApplyToPolygonAsync(ToolContext context, Func<string, ToolDefinition> toolLookup, NetTopologySuite.Geometries.Polygon polygon, string text, PlanningParameters parcel, double scale, double elevation, JsonObject payload)
        {
            var clipDocument = context.Document;
            var args = context.Args;
            await ApplyStepAsync(StringTable.GetString14788(), 0.75).ConfigureAwait(true);

            var clipEnvelope = polygon.EnvelopeInternal;
            // Without an explicit point, the anchor sits 15 times scale right of the box's
            // top-right corner; with scale 2 and MaxX 100, X is 130 and Y is MaxY.
            var anchor = args.Has(StringTable.GetString3843()) ? args.Point(StringTable.GetString3843()) : new Vector3d(clipEnvelope.MaxX + 15 * scale, clipEnvelope.MaxY, 0);
            var placed = await ApplyStyleAsync(context, toolLookup, StringTable.GetString489(), new JsonObject
            {
                [StringTable.GetString1031()] = text,
                [StringTable.GetString226()] = JsonExtensions.ToJsonArray(anchor),
                [StringTable.GetString4226()] = true,
                [StringTable.GetString3853()] = args.Bool(StringTable.GetString3853(), true),
                [StringTable.GetString4230()] = StringTable.GetString4231()
            }).ConfigureAwait(true);
            // Each returned value is deep-cloned because a JsonNode can have only one parent; keys
            // already in payload are overwritten.
            foreach (var (key, value) in placed)
                payload[key] = value?.DeepClone();

            // ResolveMinimumSpacing reads payload, so the copy above must finish first.
            var top = ResolveMinimumSpacing(clipDocument, payload, anchor.Y);
            var title = new JsonObject
            {
                [StringTable.GetString2730()] = args.OptionalString(StringTable.GetString1078()) ?? StringTable.GetString764(),
                [StringTable.GetString2729()] = StringTable.GetString1196() + Math.Round(elevation).ToString(StringTable.GetString17(), CultureInfo.InvariantCulture),
                [StringTable.GetString2726()] = DateTime.Now.ToString(StringTable.GetString1846(), CultureInfo.InvariantCulture)
            };
            if (parcel.Municipality.Length > 0) title[StringTable.GetString3548()] = parcel.Municipality;
            // Extra entries are copied with upper-cased keys after the fixed ones, so a matching
            // key replaces them; a missing or non-object value adds nothing.
            foreach (var (k, v) in args.Raw[StringTable.GetString3846()] as JsonObject ?? new JsonObject())
                title[k.ToUpperInvariant()] = v?.DeepClone();
            // The block sits 120 times scale right of the anchor and 50 times scale below top;
            // with scale 1 and top 200, its Y is 150.
            await ApplyStyleAsync(context, toolLookup, StringTable.GetString447(), new JsonObject
            {
                [StringTable.GetString246()] = StringTable.GetString4722(),
                [StringTable.GetString226()] = JsonExtensions.ToJsonArray(new Vector3d(anchor.X + 120 * scale, top - 10 * scale - 40 * scale, 0)),
                [StringTable.GetString264()] = title,
                [StringTable.GetString1075()] = elevation,
                [StringTable.GetString238()] = StringTable.GetString2722()
            }).ConfigureAwait(true);
            // The third block is placed unless this flag is passed as false.
            if (args.Bool(StringTable.GetString3848(), true))
                await ApplyStyleAsync(context, toolLookup, StringTable.GetString447(), new JsonObject
                {
                    [StringTable.GetString246()] = StringTable.GetString1199(),
                    [StringTable.GetString226()] = JsonExtensions.ToJsonArray(new Vector3d(clipEnvelope.MinX - 15 * scale, clipEnvelope.MaxY - 12 * scale, 0)),
                    [StringTable.GetString1075()] = elevation,
                    [StringTable.GetString238()] = StringTable.GetString7024()
                }).ConfigureAwait(true);
        }

        internal static async Task<JsonObject> ProcessEntriesAsync(ToolContext context, Func<string, ToolDefinition> toolLookup, JsonArray result)
        {
            var document = context.Document;
            // The request payload lists every name in layerNames.
            var payload = new JsonObject { [StringTable.GetString1346()] = new JsonArray(layerNames.Select(name => (JsonNode?)name).ToArray()) };
            // Each call gets its own clone, so payload never joins another JSON tree and stays
            // reusable for later re-queries.
            var state = await ApplyStyleAsync(context, toolLookup, StringTable.GetString13255(), (JsonObject)payload.DeepClone()).ConfigureAwait(true);
            var pageIndex = 0;
            var pendingCount = 0;
            // The loop stops when the state's flag is true, after four rounds, or when a round
            // finds no handles; pageIndex only counts rounds.
            for (; pageIndex < 4 && state[StringTable.GetString1397()]?.GetValue<bool>() != true; pageIndex++)
            {
                // The lookup is rebuilt each round because the previous action can change the
                // entities; ToDictionary throws if two entities share a handle string.
                var entityByHandle = document.CurrentSpace!.Entities.ToDictionary(e => e.Handle.ToString(CultureInfo.InvariantCulture));
                var handles = new HashSet<string>();
                foreach (var (type, raw) in state[StringTable.GetString1344()] as JsonObject ?? new JsonObject())
                {
                    if (raw?[StringTable.GetString2026()] is not JsonArray rows) continue;
                    foreach (var row in rows.OfType<JsonObject>())
                    {
                        // For one row type the handle is the second item of a two-item array. For
                        // the other, it is the first path handle missing from the current
                        // entities, and a path whose handles all exist adds nothing.
                        if (type == StringTable.GetString1382() && row[StringTable.GetString244()] is JsonArray pair && pair.Count == 2 && pair[1]?.GetValue<string>() is { } directHandle)
                            handles.Add(directHandle);
                        else if (type == StringTable.GetString1363() && row[StringTable.GetString244()] is JsonArray path)
                        {
                            var latest = path.Select(p => p?.GetValue<string>()).OfType<string>().FirstOrDefault(h => !entityByHandle.ContainsKey(h));
                            if (latest is not null) handles.Add(latest);
                        }
                    }
                }
                if (handles.Count == 0) break;
                await ApplyStyleAsync(context, toolLookup, StringTable.GetString492(), new JsonObject { [StringTable.GetString244()] = new JsonArray(handles.Select(h => (JsonNode?)h).ToArray()) }).ConfigureAwait(true);
                pendingCount += handles.Count;
                // The state is requested again so the next round sees the effect of the action
                // above.
                state = await ApplyStyleAsync(context, toolLookup, StringTable.GetString13255(), (JsonObject)payload.DeepClone()).ConfigureAwait(true);
            }
            if (pendingCount > 0)
                result.Add($"{pendingCount}{StringTable.GetString14789()}");
            // If four rounds ran out, the returned state may still have its flag unset.
            return state;
        }
    }
}
