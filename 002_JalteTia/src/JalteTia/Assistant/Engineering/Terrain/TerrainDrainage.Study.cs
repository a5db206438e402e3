using System.Runtime.CompilerServices;
using JalteTia.Core.Entities;
using JalteTia.Core.Model;
using JalteTia.Core.Terrain;

namespace JalteTia.Assistant.Engineering.Terrain;

public static partial class TerrainDrainage
{
    /// <summary>The colour natural water (courses and ponds the study leaves alone) is shown in, as red, green, blue.</summary>
    public static readonly (byte, byte, byte) NaturalRgb = (46, 134, 222);

    /// <summary>The plan a drawn route was laid out along: its stored plan points (else the polyline's), options, level and joins.</summary>
    public static DrainagePlanRoute PlanOf(DrainageRouteEntity route)
    {
        var data = route.Data;
        IReadOnlyList<(double X, double Y)> points = data.Plan is { Length: >= 4 } plan
            ? [.. Enumerable.Range(0, plan.Length / 2).Select(i => (plan[2 * i], plan[2 * i + 1]))]
            : [.. route.Polyline.GetVerticesWcs().Select(v => (v.X, v.Y))];
        return new DrainagePlanRoute
        {
            Number = data.Number,
            Points = points,
            Options = data.Ditch,
            StartBottom = data.StartBottom,
            Joins = data.Joins,
            Destination = data.Destination,
        };
    }

    /// <summary>
    /// Whether a point falls inside a closed outline on one of <paramref name="layers"/> (pads, pools:
    /// what water cannot cross). The outlines are copied now, so the test can run off the document.
    /// </summary>
    public static Func<double, double, bool> Blocked(Document d, IReadOnlyList<string> layers)
    {
        var names = new HashSet<string>(layers ?? [], StringComparer.OrdinalIgnoreCase);
        var rings = d.ModelSpace.Entities.OfType<Polyline>()
            .Where(p => p.IsClosed && names.Contains(p.Layer.Name))
            .Select(p => p.GetVerticesWcs().Select(v => (v.X, v.Y)).ToArray())
            .Where(r => r.Length >= 3)
            .ToList();
        return (x, y) => rings.Any(r => Inside(r, x, y));
    }

    static bool Inside((double X, double Y)[] ring, double x, double y)
    {
        // Even-odd crossing count along a ray to +x.
        bool inside = false;
        for (int i = 0, j = ring.Length - 1; i < ring.Length; j = i++)
            if ((ring[i].Y > y) != (ring[j].Y > y)
                && x < (ring[j].X - ring[i].X) * (y - ring[i].Y) / (ring[j].Y - ring[i].Y) + ring[i].X)
                inside = !inside;
        return inside;
    }

    sealed record StudyCache(string? HydrographyKey, DrainageStudy Study);

    /// <summary>The last study worked out for each surface model (by the viewer or a command).</summary>
    static readonly ConditionalWeakTable<ISurfaceModel, StudyCache> studies = new();

    /// <summary>Keeps <paramref name="study"/> as the surface's current one (the viewer's, after it recomputed).</summary>
    public static void Remember(ISurfaceModel model, DrainageStudy study) =>
        studies.AddOrUpdate(model, new StudyCache(null, study));

    /// <summary>
    /// The drainage study of a surface: the water analysis on the surface's grid, classed with the
    /// settings' options and decisions and the hydrography. A study kept for the same model with the
    /// same options, decisions and hydrography is answered again without touching the ground.
    /// </summary>
    public static DrainageStudy Study(ISurfaceModel model, TerrainDrainageSettings settings,
        Func<double, double, string?> hydrography, string hydrographyKey, CancellationToken token = default)
    {
        if (studies.TryGetValue(model, out var kept) && kept.HydrographyKey == hydrographyKey
            && kept.Study.Options == settings.Study && kept.Study.Decisions().SequenceEqual(settings.Decisions))
            return kept.Study;
        var analysis = WaterAnalysis.Compute(WaterGrid.From(model, DrainageStudy.GridCells, 0, token), token);
        var study = DrainageStudy.Compute(analysis, settings.Study, hydrography!, settings.Decisions);
        studies.AddOrUpdate(model, new StudyCache(hydrographyKey, study));
        return study;
    }
}
