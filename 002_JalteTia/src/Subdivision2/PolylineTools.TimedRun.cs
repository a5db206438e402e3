/*
 * Tries every candidate subdivision option inside its own throwaway trial, renders a plan preview
 * of each, ranks them by lot count against the best one, caches the whole set and returns a JSON
 * ranking. The second method cuts corridor rings out of lot polylines that lie inside a boundary.
 * It rebuilds the large leftovers as new lots and turns the cut-out parts into green-area
 * outlines. Each outline is styled and then erased. The cache state is shared through
 * DocumentCache and cacheKeysByDocument.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Localization;
using NetTopologySuite.Operation.Overlay;
using Schemas;
using JalteTia.Assistant.Engineering;
using JalteTia.Assistant.Mcp;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;
using NtsPolygon = NetTopologySuite.Geometries.Polygon;
using Geometry = NetTopologySuite.Geometries.Geometry;

namespace Subdivision2;

internal static partial class PolylineTools
{
    internal static async Task<ToolOutcome> RunTimedAsync(ToolContext context, Func<string, ToolDefinition> definitions, Stopwatch timer)
    {
        var document = context.Document;
        // Each option below opens its own trial on this same document, so the method refuses to
        // start while a trial is already open.
        if (document.Trial is not null)
            throw new ToolArgumentException(StringTable.clF());
        // The handle seed and entity count are read before any trial runs and stored with the
        // cached set, recording the document state the previews came from.
        var handleSeed = document.HandleSeed;
        var entityCount = document.CurrentSpace.Entities.Count;
        var env = BlockSubdivisionTool.BuildValidPolygon(
            BlockSubdivisionTool.ReadClosedVertices(
                BlockSubdivisionTool.ResolveSingleEntity(context, StringTable.GetString1031()))).EnvelopeInternal;
        // The preview frame pads the target's envelope by 5% of its larger side on every edge. For
        // example, a 200 x 80 envelope gets a margin of 10 and a 220 x 100 frame.
        var margin = Math.Max(env.Width, env.Height) * 0.05;
        var bounds = new BoundingBox3d(
            new Vector3d(env.MinX - margin, env.MinY - margin, 0),
            new Vector3d(env.MaxX + margin, env.MaxY + margin, 0));
        var previews = new List<(AngleOption Trial, JsonObject Meta, byte[] Png)>();
        var errors = new JsonArray();
        foreach (var option in BuildLabelEntries(context))
        {
            // The trial context keeps the host, limits, deadline and undo name but swaps in this
            // option's own arguments.
            var trialContext = new ToolContext(context.Host, document,
                new ToolArgs(option.Args), context.Limits, context.Deadline, context.UndoName);
            var trial = document.BeginTrial(context.UndoName);
            try
            {
                var meta = await BuildSubdivisionArgsAsync(trialContext, definitions).ConfigureAwait(true);
                // The PNG is rendered while the trial is still open, so the image shows this
                // option's result.
                previews.Add((option, meta, context.Host.RenderFreshPng(PlanWidth, PlanHeight, bounds)));
            }
            catch (ToolFailureException failure)
            {
                // Only ToolFailureException is turned into an error line; any other exception
                // still runs the finally block and then propagates.
                errors.Add($"{option.Id}{StringTable.GetString1043()}{option.Title}{StringTable.clf()}{failure.Tool}{StringTable.GetString167()}{failure.Message}");
            }
            finally { trial.Finish(); }
        }
        // When every option failed, a warning outcome is returned that carries all the error lines
        // joined together.
        if (previews.Count == 0)
            return BuildWarningOutcome(new ToolFailureException(StringTable.GetString754(),
                StringTable.clG() + string.Join(StringTable.mg(), errors.Select(node => (string)node!))));
        // A missing lot count counts as 1, and the maximum is floored at 1 so the division below
        // cannot be by zero. For example, counts of 12 and 9 score 100 and 75.
        int maxLots = Math.Max(1, previews.Max(p => p.Meta[StringTable.mV()]?[StringTable.TK()]?.GetValue<int>() ?? 1));
        var scored = previews.Select(p => (p.Trial, p.Meta, p.Png,
            Score: 100.0 * (p.Meta[StringTable.mV()]?[StringTable.TK()]?.GetValue<int>() ?? 1) / maxLots)).ToList();
        // On a tied score, MaxBy keeps the first option in enumeration order.
        var best = scored.MaxBy(p => p.Score);
        DocumentCache.AddOrUpdate(document, new CachedRunSet(handleSeed, entityCount,
            scored.Select(p => new CachedItem(p.Trial.Id, p.Trial.Title, p.Meta, p.Png)).ToList()));
        // Every scored option is cached, not only the best one, and any key recorded for this
        // document is dropped.
        cacheKeysByDocument.Remove(document);
        var rows = new JsonArray();
        foreach (var (option, meta, _, score) in scored)
        {
            // The meta values are deep-cloned because a JsonNode can belong to only one parent,
            // and the meta objects also live on in the cache.
            rows.Add(new JsonObject
            {
                [StringTable.lO()] = option.Id,
                [StringTable.Qj()] = option.Title,
                [StringTable.clg()] = Math.Round(option.Degrees, 1),
                [StringTable.aAz()] = meta[StringTable.aAz()]?.DeepClone(),
                [StringTable.aaA()] = meta[StringTable.aaA()]?.DeepClone(),
                [StringTable.ala()] = meta[StringTable.ala()]?.DeepClone(),
                [StringTable.alc()] = meta[StringTable.alc()]?.DeepClone(),
                [StringTable.mV()] = meta[StringTable.mV()]?[StringTable.TK()]?.DeepClone(),
                [StringTable.clH()] = Math.Round(score, 1)
            });
        }
        var payload = new JsonObject
        {
            [StringTable.clh()] = true,
            [StringTable.clI()] = rows,
            [StringTable.Pp()] = best.Trial.Id,
            [StringTable.cli()] = StringTable.clJ(),
            [StringTable.GetString181()] = $"{previews.Count}{StringTable.clj()}{best.Trial.Id}{StringTable.GetString1043()}{best.Trial.Title}{StringTable.GetString167()}{(int?)best.Meta[StringTable.aAz()]}{StringTable.clK()}{(int?)best.Meta[StringTable.mV()]?[StringTable.TK()]}{StringTable.clk()}" + StringTable.clL(),
            [StringTable.cll()] = Math.Round(timer.Elapsed.TotalSeconds, 1)
        };
        // The errors array is attached only when at least one option failed.
        if (errors.Count > 0) payload[StringTable.clM()] = errors;
        return ToolOutcome.Json(payload) with { Summary = $"{previews.Count}{StringTable.clm()}{best.Trial.Id}" };
    }

    internal static async Task<JsonArray> BuildGreenAreaAsync(ToolContext context, Func<string, ToolDefinition> definitions,
        NtsPolygon boundary, string targetId, PlanningParameters parameters, JsonArray input)
    {
        var document = context.Document;
        var output = new JsonArray();
        foreach (var entry in input.OfType<JsonObject>())
        {
            // The kind is normalised: any value other than the first recognised one falls back to
            // the second.
            var kind = (string)entry[StringTable.Un()] == StringTable.alm() ? StringTable.alm() : StringTable.alN();
            var ring = ParseRing(entry[StringTable.clN()]);
            // Rings with fewer than three points cannot form a polygon and are skipped.
            if (ring.Count < 3) continue;
            var corridor = GeometryOps.Valid(GeometryOps.Polygon(ring, null));
            // A polyline on the layer is a candidate when its interior point lies inside the
            // boundary and it touches the corridor.
            var pairs = BlockSubdivisionTool.PolylinesOnLayer(document, StringTable.Nc())
                .Select(p => (Polyline: p, Polygon: GeometryOps.Polygon(BlockSubdivisionTool.ReadClosedVertices(p), null)))
                .Where(s => boundary.Contains(s.Polygon.InteriorPoint) && s.Polygon.Intersects(corridor))
                .ToList();
            if (pairs.Count == 0) continue;
            var greenParts = new List<Geometry>();
            var transaction = document.StartTransaction(context.UndoName);
            try
            {
                foreach (var (polyline, polygon) in pairs)
                {
                    // The part of each lot inside the corridor becomes green. Leftover pieces with
                    // an area of 0.1 or less are discarded.
                    greenParts.Add(GeometryOps.Overlay(polygon, corridor, SpatialFunction.Intersection));
                    var remaining = GeometryOps.Regions(GeometryOps.Overlay(polygon, corridor, SpatialFunction.Difference))
                        .Where(r => r.Area > 0.1).ToList();
                    // Corner arcs are read before the polyline is erased so they can be re-applied
                    // to the rebuilt lots.
                    List<CornerArc> arcs = polyline is null ? [] : Subdivision.Arcs(polyline.Vertices);
                    transaction.Erase(polyline, null);
                    foreach (var region in remaining)
                    {
                        // A leftover smaller than twice AreaMin, or one with holes, joins the
                        // green area by its shell alone. With AreaMin 300, a 550 piece turns green
                        // while a 700 piece becomes a lot.
                        if (region.Area < 2 * parameters.AreaMin || region.Holes.Count > 0) { greenParts.Add(GeometryOps.Polygon(region.Shell, null)); continue; }
                        var shell = region.Shell.ToList();
                        // The shell is reversed when needed so every new lot winds with a positive
                        // signed area.
                        if (GeometryOps.SignedArea(shell) < 0) shell.Reverse();
                        var lot = new Polyline(polyline!.Layer, PolylineKind.Lightweight) { IsClosed = true };
                        lot.Vertices.AddRange(Subdivision.WithArcs(shell, arcs));
                        transaction.Add(lot, null);
                    }
                }
                // All erasures and new lots for this corridor are committed together in one
                // transaction.
                transaction.Commit();
            }
            finally { transaction?.Dispose(); }
            // The union merges touching green pieces, and slivers of 0.1 or less are dropped.
            var greenRegions = GeometryOps.Regions(GeometryOps.Union(greenParts)).Where(r => r.Area > 0.1);
            foreach (var region in greenRegions)
            {
                Polyline greenArea;
                var addTransaction = document.StartTransaction(context.UndoName);
                try
                {
                    greenArea = new Polyline(pairs[0].Polyline.Layer, PolylineKind.Lightweight) { IsClosed = true };
                    greenArea.Vertices.AddRange(region.Shell.Select(v => new PolylineVertex(v)));
                    addTransaction.Add(greenArea, null);
                    addTransaction.Commit();
                }
                finally { addTransaction?.Dispose(); }
                // The committed outline's handle is passed to the style tool together with the
                // kind.
                await ApplyStyleAsync(context, definitions, StringTable.eh(), new JsonObject
                {
                    [StringTable.GetString1031()] = targetId,
                    [StringTable.akm()] = new JsonArray(new JsonObject
                    {
                        [StringTable.GetString1046()] = JsonExtensions.ToInvariantString(greenArea.Handle),
                        [StringTable.Un()] = kind
                    })
                }).ConfigureAwait(true);
                // The temporary outline is erased after styling. Only its kind label and its area,
                // formatted to two decimals, are reported.
                var eraseTransaction = document.StartTransaction(context.UndoName);
                try { eraseTransaction.Erase(greenArea, null); eraseTransaction.Commit(); }
                finally { eraseTransaction?.Dispose(); }
                output.Add(new JsonObject
                {
                    [StringTable.ln()] = kind + StringTable.cln(),
                    [StringTable.GetString32()] = BlockSubdivisionTool.FormatNumber(region.Area, 2)
                });
            }
        }
        return output;
    }
}
