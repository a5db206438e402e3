using JalteTia.Core.Geometry;
using JalteTia.Core.Report;

namespace JalteTia.Core.Terrain;

/// <summary>
/// Walks a chain of planned drainage routes in order, carrying the downstream
/// tail from one route into the next.
/// </summary>
/// <remarks>
/// A route planned on its own always opens at its own ground: it has no notion of
/// what arrives at its head. This pass evaluates every feeding route before the
/// route it joins, hands each feeding tail to the joined route as an inflow, and
/// then checks every route against the water it ends in and the depression basin
/// at its pond point.
/// </remarks>
public static class DrainageNetworkEvaluator
{
    /// Smallest raise of an outfall route's bed, in metres, that is reported; also
    /// the share of a basin's volume that may stay behind without being reported.
    public const double BuriedTolerance = 0.05;

    /// <summary>
    /// Evaluates every route of <paramref name="plans"/> against <paramref name="model"/>
    /// and returns the results ordered by route number.
    /// </summary>
    public static IReadOnlyList<DrainageNetworkRoute> Evaluate(
        ISurfaceModel model, IReadOnlyList<DrainagePlanRoute> plans,
        DrainageStudy? study = null, DrainageEvaluationCache? cache = null)
    {
        // A later plan with the same number replaces an earlier one, so each number is walked
        // once.
        var byNumber = new Dictionary<int, DrainagePlanRoute>();
        foreach (var p in plans) byNumber[p.Number] = p;

        // Who feeds whom. A link that names itself, that names a number belonging to
        // no network, or that closes a loop is discarded here rather than being
        // allowed to stall the pass.
        var joins = byNumber.Values.ToDictionary(
            p => p.Number,
            p => p.Joins != p.Number && byNumber.ContainsKey(p.Joins) ? p.Joins : 0);
        foreach (var start in byNumber.Keys)
        {
            var seen = new HashSet<int> { start };
            var at = joins[start];
            while (at != 0)
            {
                // Revisiting a number means the chain loops; only the start's link is cut, and
                // every member of the loop is cut on its own turn, so the later depth walk always
                // ends.
                if (!seen.Add(at)) { joins[start] = 0; break; }
                at = joins[at];
            }
        }

        // Outfalls first, so every route's downstream water is known before it;
        // walked backwards, every route is evaluated once its feed is known.
        var order = byNumber.Keys.OrderBy(n => Depth(n)).ThenBy(n => n).ToList();
        // Depth counts links to the outfall: an outfall is 0, a route joining it is 1, one joining
        // that is 2.
        int Depth(int n) { var d = 0; for (var at = joins[n]; at != 0; at = joins[at]) d++; return d; }

        var geom = new Dictionary<int, List<(double X, double Y)>>();
        var join = new Dictionary<int, double>();
        foreach (var n in order)
        {
            var pts = byNumber[n].Points.ToList();
            if (joins[n] != 0)
            {
                // A single-point line has no segment to land on, so the link is dropped and the
                // route is handled as an outfall from here on.
                if (pts.Count >= 2 && geom[joins[n]].Count >= 2)
                {
                    // Land on the joined route's line, and remember where along it.
                    var (lx, ly, at) = Nearest(geom[joins[n]], pts[^1]);
                    // The last point is moved onto the joined line, so the stored geometry, not
                    // the plan's, decides where the route ends.
                    pts[^1] = (lx, ly); join[n] = at;
                }
                else joins[n] = 0;  // one of the two lines is a single point
            }
            geom[n] = pts;
        }

        var evaluated = new Dictionary<int, DrainageRoute>();
        // Walking deepest first means every feeding route is already in the evaluated map when the
        // route it joins is reached.
        for (var i = order.Count - 1; i >= 0; i--)
        {
            var n = order[i];
            // Every finished route that joins this one, at the place it joins.
            var feeding = new List<DitchInflow>();
            foreach (var m in order)
            {
                // A feeding route with no samples has no tail bottom to hand on and is left out of
                // the inflows.
                if (joins[m] == n && evaluated.TryGetValue(m, out var fed) && fed.Samples.Count > 0)
                {
                    feeding.Add(new DitchInflow(join[m], fed.Samples[^1].Bottom));
                }
            }
            // NaN in the plan means no fixed start level; the router then opens the route at its
            // own ground.
            double? start = double.IsNaN(byNumber[n].StartBottom) ? null : byNumber[n].StartBottom;
            evaluated[n] = cache == null
                ? DrainageRouter.Evaluate(model, geom[n], byNumber[n].Options, start, feeding)
                : cache.Evaluate(model, geom[n], byNumber[n].Options, start, feeding);
        }

        // Now that every route is finished, check each one against the water it
        // ends in, outfalls first, so the joined route's result is always known.
        var result = new Dictionary<int, DrainageNetworkRoute>();
        // Shallowest first, so the joined route's result is stored before any route that joins it
        // reads it.
        foreach (var n in order)
        {
            var route = evaluated[n];
            // The stored plan carries the snapped points and any link dropped above, not the links
            // as planned.
            var plan = byNumber[n] with { Points = geom[n], Joins = joins[n] };

            if (route.Samples.Count < 2)
            {
                // A single-sample length has no route to walk: report it as a
                // failure and skip the checks below.
                result[n] = new DrainageNetworkRoute
                {
                    Plan = plan, Route = route,
                    Flow = DrainageFlowStatus.Fail,
                    FlowReason = string.Join(Localized.Localization.NetworkReasonSeparator, route.Warnings),
                };
                continue;
            }

            var head = route.Samples[0];
            var tail = route.Samples[^1];

            var entering = double.NaN;
            double after;
            string? level = null;
            var broke = false;
            var lost = false;   // the downstream route itself failed or could not be walked
            if (joins[n] == 0)
            {
                // An outfall route: its bed must end at least the minimum depth
                // below the ground there.
                var buriedTo = Math.Max(tail.Bottom, tail.Ground - plan.Options.MinDepth);
                var moved = buriedTo - tail.Bottom;
                after = buriedTo;
                if (moved > BuriedTolerance)
                {
                    // Raising the end to within 0.02 m of the head leaves no fall along the route,
                    // which is graded as failing rather than shallow.
                    broke = buriedTo >= head.Bottom - 0.02;
                    level = broke
                        ? Localized.Localization.NetworkPondAbove(moved)
                        : Localized.Localization.NetworkPondShallow(moved);
                }
            }
            else
            {
                var downstream = result[joins[n]];
                entering = join[n];
                if (downstream.Route.Samples.Count < 2)
                {
                    // The downstream route has nothing to reach.
                    after = tail.Bottom;
                    lost = true;
                }
                else
                {
                    var pond = DrainageRouter.SampleAt(downstream.Route.Samples, entering);
                    after = downstream.LevelAfter(entering);
                    // Only a pond more than 0.02 m above the tail is reported; smaller gaps are
                    // treated as level.
                    if (pond.Bottom - tail.Bottom > 0.02)
                    {
                        broke = pond.Bottom >= head.Bottom - 0.02;
                        level = broke
                            ? Localized.Localization.NetworkJoinAbove(joins[n], pond.Bottom - tail.Bottom)
                            : Localized.Localization.NetworkJoinTagon(joins[n], pond.Bottom - tail.Bottom);
                    }
                    // A failed downstream route only marks this one as lost; it is reported only
                    // when no other reason applies.
                    lost = downstream.Flow == DrainageFlowStatus.Fail;
                }
            }

            // Water stands no lower than the route's crest or the level it drains into.
            var drain = Math.Max(route.Crest, after);

            // A depression at the pond point drains only the volume below the
            // height at which the route begins to take its water; what remains is
            // reported as left behind.
            double daylight = 0, left = 0;
            int drains = 0, leaves = 0;
            if (study != null && !double.IsNaN(plan.PondX))
            {
                var basin = study.Find(study.ItemAt(plan.PondX, plan.PondY));
                if (basin != null)
                {
                    var rim = DrainageNetworkEvaluator.Daylight(model, study, basin, route);
                    // A route that never touches the basin misses it entirely.
                    if (double.IsInfinity(rim))
                    {
                        leaves = basin.Id; left = basin.Volume;
                    }
                    else
                    {
                        drains = basin.Id;
                        // The basin drains no lower than its rim, so the drain level can only rise
                        // here.
                        drain = Math.Max(drain, rim);
                        daylight = DrainageRouter.DrainedVolume(study, basin, drain);
                        left = Math.Max(basin.Volume - daylight, 0);
                    }
                }
            }

            var reason = leaves != 0
                ? Localized.Localization.NetworkMissedDepression(leaves)
                : (drains != 0 && left > Math.Max(1, (daylight + left) * BuriedTolerance)
                    ? Localized.Localization.NetworkSpillsLifted(
                        Math.Floor(daylight / (daylight + left) * 100), drains, left)
                    : null);

            // A climb of less than 0.02 m above the head is not treated as failing.
            var climbs = route.Climbs && route.Crest >= head.Bottom + 0.02;
            DrainageFlowStatus flow;
            string flowReason;
            if (climbs || broke)
            {
                // Route warnings, the end-level reason and the basin reason are joined in that
                // order, empty ones dropped.
                flow = DrainageFlowStatus.Fail;
                flowReason = string.Join(Localized.Localization.NetworkReasonSeparator,
                    route.Warnings.Append(level).Append(reason).Where(s => !string.IsNullOrEmpty(s)));
            }
            else if (route.Stretches.Count > 0 || !route.WithinLimits || level != null)
            {
                flow = DrainageFlowStatus.Attention;
                flowReason = string.Join(Localized.Localization.NetworkReasonSeparator,
                    route.Warnings.Append(level).Append(reason).Where(s => !string.IsNullOrEmpty(s)));
            }
            else if (reason != null)
            {
                flow = DrainageFlowStatus.Attention;
                flowReason = reason;
            }
            else if (lost)
            {
                flow = DrainageFlowStatus.Attention;
                flowReason = Localized.Localization.NetworkMissedOutfall(joins[n]);
            }
            else
            {
                flow = DrainageFlowStatus.Ok;
                flowReason = Localized.Localization.NetworkReachesNoBoundary;
            }

            // A route that misses the basin or has no study keeps id 0 and drained volume 0.
            route = route with { AccumulationId = drains, DrainedVolume = daylight };
            // A joined route's destination names the route it joins and the station there.
            route = route with { Destination = joins[n] == 0
                ? plan.Destination
                : Localized.Localization.DestinationRoute(joins[n], DrainageRouter.StationLabel(join[n])) };
            result[n] = new DrainageNetworkRoute
            {
                Plan = plan, Route = route, JoinStation = entering,
                DrainLevel = drain, After = after, Left = left, Missed = leaves,
                Flow = flow, FlowReason = flowReason, EndFails = broke,
            };
        }
        // Results are returned by route number rather than in evaluation order.
        var evaluatedOrder = new List<DrainageNetworkRoute>();
        // The keys are distinct, so sorting by number alone gives a fixed order.
        evaluatedOrder.AddRange(from n in order orderby n select result[n]);
        return evaluatedOrder;
    }

    /// <summary>
    /// The lowest height at which <paramref name="basin"/> begins to drain to
    /// <paramref name="route"/>: the lowest ground of the route's samples inside the
    /// basin, and of its corridor banks there, never below the bed. Infinite when the
    /// route never touches the basin.
    /// </summary>
    private static double Daylight(ISurfaceModel c, DrainageStudy study, AccumulationItem basin,
        DrainageRoute route)
    {
        var grid = study.Grid;
        var id = study.Analysis.DepressionOf;
        var samples = route.Samples;

        var best = double.PositiveInfinity;
        // Banks are sampled at most once per cell, and at least every 0.5 m when cells are finer.
        var span = Math.Max(grid.Cell, 0.5);
        var last = double.NegativeInfinity;
        for (var i = 0; i < samples.Count; i++)
        {
            var s = samples[i];
            var cell = grid.CellAt(s.X, s.Y);
            if (cell < 0 || id[cell] != basin.Id) continue;
            // Every sample inside the basin counts for the ground minimum, even one skipped for
            // bank sampling.
            best = Math.Min(best, s.Ground);
            if (s.Station - last < span && i != 0) continue;
            last = s.Station;

            // At either end the neighbour is the sample itself, so the direction comes from one
            // side only.
            var p = samples[Math.Max(i - 1, 0)];
            var n = samples[Math.Min(i + 1, samples.Count - 1)];
            var ddx = n.X - p.X; var ddy = n.Y - p.Y;
            var len = Math.Sqrt(ddx * ddx + ddy * ddy);
            // Coincident neighbours give no direction, so no bank can be placed.
            if (len <= 1e-9) continue;

            var half = route.Options.TopWidth(s.Depth) / 2;
            foreach (var side in new[] { 1.0, -1.0 })
            {
                var e = c.ElevationAt(
                    s.X - side * ddy / len * half,
                    s.Y + side * ddx / len * half);
                // Where elevation is missing the bank has no height to offer.
                if (!double.IsNaN(e))
                    best = Math.Min(best, Math.Max(e, s.Bottom));
            }
        }
        return best;
    }

    /// <summary>
    /// The point of a polyline nearest to <paramref name="p"/>: its position, and
    /// where along it that is, in metres.
    /// </summary>
    public static (double X, double Y, double At) Nearest(
        IReadOnlyList<(double X, double Y)> line, (double X, double Y) p)
    {
        // With a single point there are no segments, and that point at station 0 is returned.
        var best = (X: line[0].X, Y: line[0].Y, At: 0.0);
        var bestDist = double.PositiveInfinity;
        var along = 0.0;
        for (var i = 0; i + 1 < line.Count; i++)
        {
            var (ax, ay) = line[i];
            var (bx, by) = line[i + 1];
            var dx = bx - ax; var dy = by - ay;
            var len2 = dx * dx + dy * dy;
            var len = Math.Sqrt(len2);
            // A zero-length segment projects to its start, avoiding a division by zero.
            var u = len2 <= 1e-18 ? 0 : Math.Clamp(((p.X - ax) * dx + (p.Y - ay) * dy) / len2, 0, 1);
            var qx = ax + u * dx; var qy = ay + u * dy;
            // Squaring rather than taking the root: only the ordering is needed,
            // and ties prefer the earlier point - at a corner the two adjacent
            // segments are the same point, and either's location is the right one.
            var d2 = (qx - p.X) * (qx - p.X) + (qy - p.Y) * (qy - p.Y);
            // Strict comparison keeps the earliest of equally near points.
            if (d2 < bestDist)
            {
                bestDist = d2;
                // The station is the summed length of earlier segments plus the part of this one
                // up to the projection.
                best = (qx, qy, along + len * u);
            }
            along += len;
        }
        return best;
    }
}
