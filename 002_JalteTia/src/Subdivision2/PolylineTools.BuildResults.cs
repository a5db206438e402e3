/*
 * Allocates required green and institutional area inside a boundary polygon by choosing closed
 * polylines on one layer and, where one is too large, splitting it to size. Each stage takes the
 * boundary area times a percentage from the planning parameters, subtracts what existing
 * overlapping lots of the matching kinds already provide, and works through candidate polylines
 * until that shortfall is used up. Selected or split entities are passed to ApplyToolAsync with a
 * kind string, and all stages share one AllocationContext for the outline, the processed-entity
 * set and the placed institutional polygons. The mode string key2 picks the candidate ordering for
 * the green stages, and the shared result array is returned at the end.
 */
using System.Text.Json.Nodes;
using Localization;
using NetTopologySuite.Geometries;
using JalteTia.Assistant;
using JalteTia.Assistant.Mcp;
using JalteTia.Assistant.Engineering;
using JalteTia.Core.Entities;
using JalteTia.Core.Geometry;

namespace Subdivision2;

internal static partial class PolylineTools
{
    /// <summary>
    /// Runs in a fixed order: an optional aligned green stage, the institutional stage, the main
    /// green stage, then a leftover fill or a frontage-only pick depending on key2.
    /// </summary>
    private static async Task<JsonArray> BuildResultsAsync(ToolContext context, Func<string, ToolDefinition?> makeDefinition, Polygon boundary, string name, PlanningParameters settings, JsonObject arguments, string key2)
    {
        // Every predicate and selector helper below reads its shared state from this context, so
        // all fields are set before any query runs.
        var lotGroup = new AllocationContext();
        lotGroup.Outline = boundary;
        lotGroup.Tool2 = context;
        lotGroup.ToolLookup = makeDefinition;
        lotGroup.Label = name;
        lotGroup.Rules = settings;
        lotGroup.Document = lotGroup.Tool2.Document;
        lotGroup.ResultLog = new JsonArray();

        // Despite its name, minX is the boundary area that every percentage target below is taken
        // from.
        var minX = lotGroup.Outline.Area;
        // Each street entry is a tuple whose Item1 is compared with kind strings and whose Item3
        // geometry supplies the area already counted toward a target.
        lotGroup.Streets = BlockSubdivisionTool.FindOverlappingLots(lotGroup.Document, lotGroup.Outline);

        // Pairs each polyline on the layer with a polygon built from its closed vertices and keeps
        // only pairs that pass ContainsInterior.
        var entityPolygons = BlockSubdivisionTool.PolylinesOnLayer(lotGroup.Document, StringTable.GetString1357())
            .Select(p => ((Entity)p, BlockSubdivisionTool.BuildValidPolygon(BlockSubdivisionTool.ReadClosedVertices(p))))
            .Where(lotGroup.ContainsInterior)
            .ToList();

        lotGroup.ProcessedEntities = new HashSet<Entity>(ReferenceEqualityComparer.Instance);
        lotGroup.Polygons = new List<Polygon>();

        // Records how much green the aligned first stage places, so the main green stage can
        // subtract it later.
        var minY = 0d;
        // Green shortfall is the required percentage minus existing lots of one kind, minus
        // another kind capped at its own percentage; for example area 100000, 10% and 3% with 2000
        // and 5000 existing gives 10000 − 2000 − min(5000, 3000) = 5000.
        var maxX = minX * lotGroup.Rules.GreenMinPct / 100d
            - lotGroup.Streets.Where(z => z.Item1 == StringTable.alN()).Sum(z => z.Item3.Area)
            - Math.Min(
                lotGroup.Streets.Where(z => z.Item1 == StringTable.aln()).Sum(z => z.Item3.Area),
                minX * lotGroup.Rules.GreenAppMaxPct / 100d);

        // The 0.001 tolerance treats a near-zero remainder as already met; this stage runs only in
        // the mode tested here.
        if (maxX > 0.001 && key2 == StringTable.GetString3924())
        {
            var candidates = entityPolygons.Where(lotGroup.IsNotProcessed).ToList();
            // With one candidate or none there is nothing to line up, so the stage is skipped and
            // minY stays 0.
            if (candidates.Count > 1)
            {
                // The axis comes from the main direction of the largest candidate, and the
                // reference is the candidate closest to the outline centroid across that axis.
                var polygonIndex = new AxisProjector();
                polygonIndex.Owner = lotGroup;
                polygonIndex.Axis = Subdivision.MainDirection(candidates.MaxBy(e => e.Item2.Area).Item2);
                polygonIndex.Direction = Subdivision.Perp(polygonIndex.Axis);
                polygonIndex.Origin = new Vector3d(lotGroup.Outline.Centroid.X, lotGroup.Outline.Centroid.Y, 0d);
                polygonIndex.Reference = candidates.MinBy(polygonIndex.AbsDirectionalOffset);

                // Keeps candidates that IsAlignedWithReference accepts and orders them by distance
                // along the axis, so cells are filled in one line.
                var ordered = candidates
                    .Where(polygonIndex.IsAlignedWithReference)
                    .OrderBy(polygonIndex.AbsAxisOffset)
                    .ToList();

                // cellWidth counts down the green area still to place in this stage.
                var cellWidth = maxX;
                Geometry? previousPolygon = null;
                foreach (var currentEntry in ordered)
                {
                    // Stops when the target is met or when the count of entity polygons minus
                    // processed entities has dropped to one.
                    if (cellWidth <= 0.001 || entityPolygons.Count - lotGroup.ProcessedEntities.Count <= 1)
                        break;

                    // Allows 2% overshoot before a polygon counts as too big to take whole.
                    var fits = currentEntry.Item2.Area <= cellWidth * 1.02;
                    var split = !fits
                        ? lotGroup.SplitEntity(currentEntry.Item1, currentEntry.Item2, cellWidth * 1.01, previousPolygon ?? lotGroup.Outline.Centroid)
                        : null;

                    // When splitting fails, a polygon up to 20% over the remainder is still
                    // accepted whole instead of ending the stage.
                    if (!fits && split is null && currentEntry.Item2.Area <= cellWidth * 1.2)
                        fits = true;

                    // An oversized polygon that cannot be split ends the line, since later entries
                    // lie further along the axis.
                    if (!fits && split is null)
                        break;

                    var cellHeight = split is not null
                        ? BlockSubdivisionTool.BuildValidPolygon(BlockSubdivisionTool.ReadClosedVertices(split)).Area
                        : currentEntry.Item2.Area;

                    // Continuations resume on the captured context after each ApplyToolAsync call.
                    await lotGroup.ApplyToolAsync(split ?? currentEntry.Item1, StringTable.GetString3926()).ConfigureAwait(true);

                    cellWidth -= cellHeight;
                    previousPolygon = currentEntry.Item2;
                }

                // Area actually placed, which can exceed maxX by the overshoot tolerances.
                minY = maxX - cellWidth;
            }
        }

        // After the aligned stage, that mode continues as the mode tested here for the main green
        // stage.
        if (key2 == StringTable.GetString3924())
            key2 = StringTable.GetString1640();

        // Institutional shortfall: required percentage minus the area of existing lots of the
        // institutional kind.
        var institutionalShortfall = minX * lotGroup.Rules.InstitutionalMinPct / 100d
            - lotGroup.Streets.Where(z => z.Item1 == StringTable.alm()).Sum(z => z.Item3.Area);

        if (institutionalShortfall > 0.001 && entityPolygons.Count > 1)
        {
            var clipState = new AreaDistanceFilter();
            clipState.Owner = lotGroup;

            // Each argument value that parses as a hexadecimal handle and resolves to an entity
            // becomes an anchor line; a failed parse gives 0 before the lookup, and the first
            // resolved entity wins.
            var anchor = arguments
                .Select(kv => ulong.TryParse(kv.Value?.ToString(), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out ulong handle) ? handle : 0UL)
                .Select(lotGroup.FindEntityByHandle)
                .OfType<Entity>()
                .Select(CoordinateTransformTool.ToLineGeometry)
                .FirstOrDefault();

            // Without an anchor the outline centroid is the point that distance ordering and
            // splitting aim at.
            clipState.Other = anchor ?? lotGroup.Outline.Centroid;
            clipState.MinArea = institutionalShortfall * 1.01;

            var pendingEntries = entityPolygons
                .Where(lotGroup.IsNotYetProcessed)
                .OrderBy(clipState.DistanceToOther)
                .ToList();

            // Nearest single polygon large enough for the whole shortfall, with the handle
            // breaking distance ties so the choice is repeatable; the default tuple has a null
            // Item1 when none qualifies.
            var best = pendingEntries
                .Where(clipState.HasMinArea)
                .OrderBy(clipState.DistanceToOtherSelector)
                .ThenBy(e => e.Item1.Handle)
                .FirstOrDefault();

            // Only polygons more than 1.6 times the target are split; smaller ones are taken whole
            // even though that overshoots.
            var bestSplit = best.Item1 is not null && best.Item2.Area > clipState.MinArea * 1.6
                ? lotGroup.SplitEntity(best.Item1, best.Item2, clipState.MinArea, clipState.Other)
                : null;

            if (bestSplit is not null)
            {
                await lotGroup.ApplyToolAsync(bestSplit, StringTable.GetString3925()).ConfigureAwait(true);
            }
            else if (best.Item1 is not null)
            {
                await lotGroup.ApplyToolAsync(best.Item1, StringTable.GetString3925()).ConfigureAwait(true);
            }
            else if (clipState.MinArea > 2.5 * MedianArea(pendingEntries) && pendingEntries.Count > 8)
            {
                // No single polygon is big enough and the lots are many and small, so several are
                // gathered until the shortfall is covered.
                var remainingEntries = lotGroup.FilterSmallRegions(pendingEntries);
                var cellWidth = clipState.MinArea;

                // Same stop rules as the green loops: remainder near zero or one unprocessed
                // polygon left.
                while (cellWidth > 0.001 && entityPolygons.Count - lotGroup.ProcessedEntities.Count > 1)
                {
                    var pending = remainingEntries.Where(lotGroup.IsPending).ToList();
                    if (pending.Count == 0)
                        break;

                    // The first pick is the nearest pending polygon; later picks are those
                    // farthest from everything already placed, which spreads the lots out.
                    var currentEntry = lotGroup.Polygons.Count != 0
                        ? pending.MaxBy(lotGroup.MinDistanceToPolygons)
                        : pending[0];

                    var currentEntity = currentEntry.Item2.Area > cellWidth * 1.3
                        ? lotGroup.SplitEntity(currentEntry.Item1, currentEntry.Item2, cellWidth, clipState.Other)
                        : null;

                    // Dropping an oversized polygon that cannot be split from the working list
                    // makes sure the loop still progresses.
                    if (currentEntity is null && currentEntry.Item2.Area > cellWidth * 1.3)
                    {
                        remainingEntries.Remove(currentEntry);
                        continue;
                    }

                    await lotGroup.ApplyToolAsync(currentEntity ?? currentEntry.Item1, StringTable.GetString3925()).ConfigureAwait(true);

                    // The whole polygon's entity and shape are recorded even when only a split
                    // part was applied, so later distance checks and the main green stage see it.
                    lotGroup.ProcessedEntities.Add(currentEntry.Item1);
                    cellWidth -= currentEntity is not null
                        ? BlockSubdivisionTool.BuildValidPolygon(BlockSubdivisionTool.ReadClosedVertices(currentEntity)).Area
                        : currentEntry.Item2.Area;
                    lotGroup.Polygons.Add(currentEntry.Item2);
                }
            }
            else
            {
                // Fallback: the largest of the four nearest pending polygons is applied whole,
                // then one more is picked to cover what is left.
                var gridCell = new GridCell();
                gridCell.Owner = clipState;
                gridCell.Reference = pendingEntries.Take(4).MaxBy(e => e.Item2.Area);

                await lotGroup.ApplyToolAsync(gridCell.Reference.Item1, StringTable.GetString3925()).ConfigureAwait(true);

                // The remaining need can be zero or negative when the reference alone covers the
                // target.
                gridCell.MinArea = clipState.MinArea - gridCell.Reference.Item2.Area;

                // Among qualifying polygons, the one fewest street widths from the reference wins,
                // and the larger area breaks ties.
                var next = pendingEntries
                    .Where(gridCell.IsUnprocessedAndLarge)
                    .OrderBy(gridCell.StreetWidthsAway)
                    .ThenByDescending(e => e.Item2.Area)
                    .FirstOrDefault();

                if (next.Item1 is not null)
                {
                    // Splits toward the reference polygon so the second part lies next to the
                    // first.
                    var nextSplit = next.Item2.Area > gridCell.MinArea * 1.6
                        ? lotGroup.SplitEntity(next.Item1, next.Item2, gridCell.MinArea, gridCell.Reference.Item2)
                        : null;

                    await lotGroup.ApplyToolAsync(nextSplit ?? next.Item1, StringTable.GetString3925()).ConfigureAwait(true);
                }
            }
        }

        var altArea = lotGroup.Streets.Where(z => z.Item1 == StringTable.aln()).Sum(z => z.Item3.Area);

        // Same green formula as before, less minY, the area already placed by the aligned stage.
        var maxY = minX * lotGroup.Rules.GreenMinPct / 100d
            - lotGroup.Streets.Where(z => z.Item1 == StringTable.alN()).Sum(z => z.Item3.Area)
            - Math.Min(altArea, minX * lotGroup.Rules.GreenAppMaxPct / 100d)
            - minY;

        var geometries = lotGroup.Streets
            .Where(z => z.Item1 == StringTable.aln())
            .Select(z => z.Item3)
            .ToList();

        // This mode turns off green placement but still runs the frontage stage check below.
        if (key2 == StringTable.GetString1066())
            maxY = 0d;

        // Because && binds tighter than ||, the geometry-count check applies only to the last
        // mode.
        var placeGreen = maxY > 0.001
            && (key2 == StringTable.GetString1640()
                || key2 == StringTable.GetString3961()
                || key2 == StringTable.GetString3962() && geometries.Count > 0);

        if (placeGreen)
        {
            var overlapChecker = new ClusterSplitter();
            overlapChecker.Owner = lotGroup;

            var remaining = entityPolygons.Where(lotGroup.IsRemaining).ToList();
            overlapChecker.Target = lotGroup.Outline.Centroid;

            var medianArea = MedianArea(remaining);
            // Many small lots means the need is more than 2.5 times the median remaining area and
            // more than eight polygons remain; a median of 0 turns this off.
            var manySmall = medianArea > 0d && maxY > 2.5 * medianArea && remaining.Count > 8;

            // One mode spreads green over 2 to 4 areas, about one per 3000 units; for example 7000
            // rounds to 2 and 12000 to 4.
            var resultCount = key2 == StringTable.GetString3961()
                ? Math.Clamp((int)Math.Round(maxY / 3000d), 2, 4)
                : 1;
            // With many small lots that count is raised to cover the need; for example 5000 at
            // median 400 gives ceil(12.5) = 13.
            if (manySmall && key2 == StringTable.GetString3961())
                resultCount = Math.Max(resultCount, (int)Math.Ceiling(maxY / medianArea));

            overlapChecker.Candidates = new List<(Entity, Polygon)>();

            if (manySmall && key2 == StringTable.GetString1640())
            {
                var large = lotGroup.FilterSmallRegions(remaining);
                // For example 5000 at median 400 gives round(4.375) = 4 nearest large lots first,
                // clamped to 1..4.
                var firstCount = Math.Clamp((int)Math.Round(0.35 * maxY / medianArea), 1, 4);
                overlapChecker.Candidates.AddRange(large.OrderBy(overlapChecker.TargetDistance).Take(firstCount));

                // Number of median-sized lots still needed after the nearest group; it may be zero
                // or negative.
                var extraCount = (int)Math.Ceiling((maxY - overlapChecker.Candidates.Sum(e => e.Item2.Area)) / medianArea);

                // Adds one nearby lot for each placed institutional polygon while extra lots are
                // still needed.
                foreach (var placed in lotGroup.Polygons)
                {
                    var item = new ClusterItemContext();
                    item.Owner = overlapChecker;
                    item.Boundary = placed;

                    var closest = large
                        .Where(item.IsCloseUnclaimedFrontage)
                        .OrderBy(item.MeasureDistance)
                        .ThenBy(overlapChecker.TargetDistanceSecondary)
                        .FirstOrDefault();

                    if (extraCount > 0 && closest.Item1 is not null)
                    {
                        overlapChecker.Candidates.Add(closest);
                        extraCount--;
                    }
                }

                // The remaining lots are those farthest from the chosen ones, added while any
                // unchosen large lot exists.
                while (extraCount-- > 0 && large.Exists(overlapChecker.IsNotCandidateAgain))
                {
                    overlapChecker.Candidates.Add(large
                        .Where(overlapChecker.IsNotCandidate)
                        .MaxBy(overlapChecker.MinDistanceToCandidates));
                }
            }
            else if (key2 == StringTable.GetString3961())
            {
                var first = remaining.MinBy(overlapChecker.TargetDistanceTertiary);
                overlapChecker.Candidates.Add(first);

                // Stops at resultCount or when adding one more would leave at most one remaining
                // polygon unchosen.
                while (overlapChecker.Candidates.Count < resultCount && remaining.Count > overlapChecker.Candidates.Count + 1)
                {
                    overlapChecker.Candidates.Add(remaining
                        .Where(overlapChecker.IsNotCandidateOnce)
                        .MaxBy(overlapChecker.MinDistanceToCandidatesAgain));
                }
            }
            else
            {
                var selector = new TargetDistanceSelector();
                selector.Target = key2 == StringTable.GetString3962()
                    ? GeometryOps.Union(geometries)
                    : overlapChecker.Target;
                // Otherwise the six polygons nearest the centroid, or nearest the union of the
                // matched street geometries, are taken in order.
                overlapChecker.Candidates.AddRange(remaining.OrderBy(selector.DistanceToTarget).Take(6));
            }

            var cellWidth = maxY;
            foreach (var candidate in overlapChecker.Candidates)
            {
                if (cellWidth <= 0.001 || entityPolygons.Count - lotGroup.ProcessedEntities.Count <= 1)
                    break;

                // In the spread mode each area gets at least an equal share; for example 6000 over
                // 2 gives 3000, and a leftover of 4000 with one candidate left gives 4000.
                var target = key2 == StringTable.GetString3961()
                    ? Math.Max(maxY / resultCount, cellWidth / Math.Max(1, overlapChecker.Candidates.Count - overlapChecker.Candidates.IndexOf(candidate)))
                    : cellWidth;

                var reference = key2 == StringTable.GetString3962()
                    ? GeometryOps.Union(geometries)
                    : overlapChecker.Target;

                // Splitting starts above 10% over the target, and a polygon more than 25% over
                // that cannot be split is skipped.
                var split = candidate.Item2.Area > target * 1.1
                    ? lotGroup.SplitEntity(candidate.Item1, candidate.Item2, target * 1.01, reference)
                    : null;

                if (split is null && candidate.Item2.Area > target * 1.25)
                    continue;

                var cellHeight = split is not null
                    ? BlockSubdivisionTool.BuildValidPolygon(BlockSubdivisionTool.ReadClosedVertices(split)).Area
                    : candidate.Item2.Area;

                await lotGroup.ApplyToolAsync(split ?? candidate.Item1, StringTable.GetString3926()).ConfigureAwait(true);

                cellWidth -= cellHeight;
            }

            // Green still unplaced after the candidates moves on to the fill stage.
            maxY = cellWidth;
        }

        if (maxY > 0.001 && key2 != StringTable.GetString3963())
        {
            // Fills any leftover from unclaimed polygons nearest the outline centroid, using the
            // same split and skip thresholds as the institutional cluster loop.
            var unclaimed = entityPolygons
                .Where(lotGroup.IsUnclaimed)
                .OrderBy(lotGroup.DistanceToOutlineCentroid)
                .ToList();

            foreach (var entry in unclaimed)
            {
                if (maxY <= 0.001 || entityPolygons.Count - lotGroup.ProcessedEntities.Count <= 1)
                    break;

                var split = entry.Item2.Area > maxY * 1.3
                    ? lotGroup.SplitEntity(entry.Item1, entry.Item2, maxY * 1.01, lotGroup.Outline.Centroid)
                    : null;

                if (split is null && entry.Item2.Area > maxY * 1.3)
                    continue;

                var allocated = split is not null
                    ? BlockSubdivisionTool.BuildValidPolygon(BlockSubdivisionTool.ReadClosedVertices(split)).Area
                    : entry.Item2.Area;

                await lotGroup.ApplyToolAsync(split ?? entry.Item1, StringTable.GetString3926()).ConfigureAwait(true);

                maxY -= allocated;
            }
        }

        // In this mode, only whole polygons that IsFrontageCandidate accepts are used, with no
        // splitting.
        if (maxY > 0.001 && key2 == StringTable.GetString3963())
        {
            var areaCalculator = new AreaCalculator();
            areaCalculator.Owner = lotGroup;
            areaCalculator.Street = lotGroup.Outline.Boundary;

            // Sorting from smallest to largest lets the greedy pass below reach the need with
            // small lots first.
            var frontage = entityPolygons
                .Where(areaCalculator.IsFrontageCandidate)
                .OrderBy(e => e.Item2.Area)
                .ToList();

            var chosen = new List<(Entity, Polygon)>();
            var total = 0d;
            foreach (var entry in frontage)
            {
                // The processed-count check also counts polygons chosen so far, since none are
                // applied until after selection.
                if (total >= maxY || entityPolygons.Count - lotGroup.ProcessedEntities.Count - chosen.Count <= 1)
                    break;

                chosen.Add(entry);
                total += entry.Item2.Area;
            }

            // Drops the largest lots first whenever the rest still meet the need; for example 100,
            // 200 and 500 against 650 removes only 100, leaving 700.
            foreach (var entry in chosen.OrderByDescending(e => e.Item2.Area).ToList())
            {
                if (total - entry.Item2.Area >= maxY)
                {
                    chosen.Remove(entry);
                    total -= entry.Item2.Area;
                }
            }

            foreach (var entry in chosen)
            {
                await lotGroup.ApplyToolAsync(entry.Item1, StringTable.GetString3926()).ConfigureAwait(true);
            }
        }

        // Returns the ResultLog array created at the start; this method never writes to it
        // directly.
        return lotGroup.ResultLog;
    }
}
