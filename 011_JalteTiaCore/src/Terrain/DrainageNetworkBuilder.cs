namespace JalteTia.Core.Terrain;

/// <summary>What the automatic router laid out: the evaluated routes and what it could not route.</summary>
public sealed record DrainageNetworkResult(IReadOnlyList<DrainageNetworkRoute> Routes, IReadOnlyList<string> Warnings);

/// <summary>
/// The automatic router: one ditch from each accumulation marked to be drained, along the way the
/// water takes out of it (or straight to the chosen target), evaluated as one network.
/// </summary>
public static class DrainageNetworkBuilder
{
    /// <summary>
    /// Routes the drained accumulations of <paramref name="study"/> (only the ids in
    /// <paramref name="onlyIds"/> when given). A route that crosses a <paramref name="blocked"/>
    /// point is not laid; a warning says so.
    /// </summary>
    public static DrainageNetworkResult Build(DrainageStudy study, DitchOptions ditch, ISurfaceModel model,
        Func<double, double, bool>? blocked = null, IReadOnlyList<int>? onlyIds = null,
        CancellationToken token = default, DrainageTarget? target = null)
    {
        target ??= DrainageTarget.Auto;
        var warnings = new List<string>();
        var plans = new List<DrainagePlanRoute>();
        foreach (var item in study.All.Where(g => g.Drain && (onlyIds is null || onlyIds.Contains(g.Id))))
        {
            token.ThrowIfCancellationRequested();
            List<(double X, double Y)> points;
            if (target.Kind == DrainageTargetKind.Point)
                points = [(item.X, item.Y), (target.X, target.Y)];
            else if (target.Kind == DrainageTargetKind.Larger)
            {
                // A given id is that accumulation; otherwise the nearest larger one that is not negligible.
                var into = target.AccumulationId > 0
                    ? study.Find(target.AccumulationId)
                    : study.All.Where(g => g.Id != item.Id && g.Volume > item.Volume && g.Class != AccumulationClass.Negligible)
                        .MinBy(g => Math.Pow(g.X - item.X, 2) + Math.Pow(g.Y - item.Y, 2));
                if (into is null || into.Id == item.Id)
                {
                    warnings.Add($"#{item.Id}: no larger accumulation to drain into.");
                    continue;
                }
                points = [(item.X, item.Y), (into.X, into.Y)];
            }
            else
                // The way the water leaves the accumulation, to the edge of the surface.
                points = DrainageRouter.Simplify(study.Analysis.PathFrom(item.X, item.Y), study.Grid.Cell / 2);

            if (points.Count < 2)
            {
                warnings.Add($"#{item.Id}: the water has no way out of it.");
                continue;
            }
            if (blocked is not null && points.Any(p => blocked(p.X, p.Y)))
            {
                warnings.Add($"#{item.Id}: the way out crosses a blocked area.");
                continue;
            }
            plans.Add(new DrainagePlanRoute
            {
                Number = plans.Count + 1,
                Points = points,
                Options = ditch,
                StartBottom = item.BottomZ - ditch.MinDepth,
                Destination = target.Describe(),
            });
        }
        IReadOnlyList<DrainageNetworkRoute> routes = plans.Count == 0 ? [] : DrainageNetworkEvaluator.Evaluate(model, plans, study);
        return new DrainageNetworkResult(routes, warnings);
    }
}
